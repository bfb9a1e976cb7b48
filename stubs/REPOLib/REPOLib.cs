// Stand-in for REPOLib: the registries of items and valuables and the network-prefab spawner
// that the plugin calls.
namespace REPOLib { public static class BepInExPlugin { public const string Guid = "REPOLib"; } }
namespace REPOLib.Modules
{
    public static partial class NetworkPrefabs { }
    public static partial class Items { }
    public static partial class Valuables { }
}
namespace REPOLib.Objects.Sdk { public class ItemContent { } }
namespace REPOLib.Extensions { public static class ItemExtensions { } }
