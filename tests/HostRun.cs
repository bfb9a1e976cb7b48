using System.Text;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GuestMedic.Tests;

/// <summary>Starts the plugin as the host example does, in a fresh working folder, and keeps what
/// it writes to standard output.</summary>
public sealed class HostRun : IDisposable
{
    readonly StringWriter output = new();
    readonly TextWriter console = Console.Out;
    readonly string previous = Directory.GetCurrentDirectory();
    public readonly string Folder = Directory.CreateTempSubdirectory("guest-role").FullName;
    public readonly Host.Host Host = new();

    public HostRun(Action<string> beforeStart = null)
    {
        Directory.SetCurrentDirectory(Folder);
        Console.SetOut(output);
        beforeStart?.Invoke(Path.Combine(Folder, "BepInEx", "config"));
        Host.Start();
    }

    public string ConfigFolder => Path.Combine(Folder, "BepInEx", "config");
    public string Log => output.ToString();

    /// <summary>Runs host commands, one a line, and returns what they wrote.</summary>
    public string Run(params string[] commands)
    {
        int start = output.GetStringBuilder().Length;
        foreach (var c in commands) Host.Run(c);
        return output.ToString()[start..];
    }

    /// <summary>Grants the role at that place of the panel's list to the player on that row (Host, then the
    /// others) with the panel's keys, as a user does; a second passes.</summary>
    public string Grant(int role, int row = 0) =>
        Run(new[] { "key F8" }.Concat(Enumerable.Repeat("key RightArrow", role)).Concat(Enumerable.Repeat("key DownArrow", row))
            .Concat(new[] { "key Return", "key Escape", "wait 1" }).ToArray());

    public void Dispose()
    {
        Host.Stop();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(previous);
        Directory.Delete(Folder, true);
    }
}
