using System.IO;

namespace GuestMedic;

/// <summary>Carries legacy settings to the new file before BepInEx reads its identity-based default.</summary>
internal static class ConfigRename
{
    internal const string CurrentName = "Guest-Role.cfg";
    internal const string LegacyName = "local.bei.guesthealthpackgrant.cfg";

    /// <summary>
    /// Skips the move if the new file already exists, so newer settings are never overwritten.
    /// </summary>
    internal static bool MoveLegacy(string directory)
    {
        string current = Path.Combine(directory, CurrentName);
        string legacy = Path.Combine(directory, LegacyName);
        if (File.Exists(current) || !File.Exists(legacy)) return false;
        File.Move(legacy, current);
        return true;
    }
}
