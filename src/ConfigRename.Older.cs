namespace GuestMedic;

using System.IO;

// Renames the file and preserves the bindings already saved on this machine.
internal static class ConfigRename
{
    internal const string CurrentName = "Guest-Role.cfg";
    internal const string LegacyName = "local.dramerex.guesthealthpackgrant.cfg";

    internal static bool MoveLegacy(string directory)
    {
        string current = Path.Combine(directory, CurrentName);
        string legacy = Path.Combine(directory, LegacyName);
        // Never overwrites the current file. The legacy file is moved only when it alone exists.
        if (File.Exists(current) || !File.Exists(legacy)) return false;
        File.Move(legacy, current);
        return true;
    }
}
