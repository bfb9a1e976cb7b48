using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Items that can stand on a shop shelf: a prefab to spawn from and a shelf volume.
    /// </summary>
    static bool RestockShelfItem(Item item) =>
        item && RestockKey(item) != null && RestockShelfVolume(item.itemVolume);

    /// <summary>
    /// Puts one more item on each recorded shelf slot: a random pool item of the slot's volume that
    /// is not in the shop yet. A slot is used once. Returns how many items were added.
    /// </summary>
    int RestockNegotiatedShop()
    {
        int added = 0;
        foreach (var slot in restockSlots.ToArray())
        {
            var choices = restockPool.Where(i => RestockShelfItem(i) && i.itemVolume == slot.Volume &&
                !restockExisting.Contains(RestockKey(i))).Distinct().ToList();
            if (choices.Count == 0) continue;
            var item = choices[UnityEngine.Random.Range(0, choices.Count)];
            GameObject spawned = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, slot.Position, slot.Rotation, 0, null)
                : REPOLib.Modules.Items.SpawnItem(item, slot.Position, slot.Rotation);
            if (!spawned) continue;
            restockSlots.Remove(slot);
            restockExisting.Add(RestockKey(item));
            added++;
        }
        return added;
    }
}
