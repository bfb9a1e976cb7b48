// The optional mod RoleShuffle (stand-in in stubs/RoleShuffle): loaded before the plugin when the
// host is started with `--mod RoleShuffle`, as BepInEx loads a soft dependency first.
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace GuestMedic.Host;

public sealed partial class Host
{
    /// <summary>Optional mods (assembly names) loaded at start, before the plugin.</summary>
    public List<string> Mods { get; } = new();

    /// <summary>BepInEx's part: each mod's plugin classes are added to a manager object.</summary>
    void LoadMods()
    {
        foreach (var name in Mods)
            foreach (var type in Assembly.Load(name).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
                new GameObject(name + " Manager").AddComponent(type);
    }

    /// <summary>`shuffle ROLE NAME`: RoleShuffle gives the player its role (Bodyguard, Mechanic, Engineer, Ninja).</summary>
    [Command("shuffle")] void Shuffle(string[] a)
    {
        var runtime = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "RoleShuffle" && Mods.Contains("RoleShuffle"))?.GetType("REPOJP.StageRoles.UtilityRoleRuntime");
        if (runtime == null) { Console.WriteLine("RoleShuffle is not loaded"); return; }
        ((Dictionary<PlayerAvatar, string>)runtime.GetField("Roles").GetValue(null))[Find(a[1])] = a[0];
        Frame();
    }

    /// <summary>`step NAME`: the player takes a footstep, a noise that nearby enemies investigate.</summary>
    [Command("step")] void Step(string[] a) { Find(a[0]).Footstep(); Frame(); }
}
