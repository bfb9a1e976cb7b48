// Stand-in for REPOLib: the registries of items and valuables and the network-prefab spawner
// that the plugin calls.
using UnityEngine;

namespace REPOLib { public static class BepInExPlugin { public const string Guid = "REPOLib"; } }
namespace REPOLib.Modules
{
    public static partial class NetworkPrefabs
    {
        public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, byte group = 0, params object[] data)
            => prefab != null && prefab.IsValid() ? UnityEngine.Object.Instantiate(prefab.Prefab, position, rotation) : null;
    }
    public static partial class Items
    {
        /// <summary>Host: the registered items.</summary>
        public static readonly List<Item> AllItems = new();
        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation) => item ? NetworkPrefabs.SpawnNetworkPrefab(item.prefab, position, rotation) : null;
    }
    public static partial class Valuables
    {
        /// <summary>Host: the registered valuables.</summary>
        public static readonly List<PrefabRef> AllValuables = new();
    }
}
namespace REPOLib.Objects.Sdk { public class ItemContent { } }
namespace REPOLib.Extensions { public static class ItemExtensions { } }
