using BepInEx;
using UnityEngine;

namespace GuestMedic;

public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The Assassin is harder to detect while usable; enemies notice everyone else as usual.
    /// </summary>
    bool IsSnakeStealth(PlayerAvatar player) => IsGunKata(player) && native.CanUse(player);

    void ResetSnakeRecall()
    {
        snakeRecall.Reset();
        snakeExpression.Reset();
    }

    /// <summary>
    /// Closing the eyes (expression 4) arms a knife summon; opening them again arms a throw. The
    /// boombox guard and an open local menu block both.
    /// </summary>
    void ObserveSnakeRecall(PlayerAvatar owner)
    {
        bool closed = native.ExpressionActive(owner, 4);
        bool allowed = snakeExpression.Observe(BladerHoldingBoombox(owner), closed, Time.timeAsDouble)
            && native.CanUse(owner) && Time.timeScale > 0f && !(menuOpen && NativeContext.IsLocal(owner));
        snakeRecall.Observe(closed, allowed, Time.timeAsDouble);
    }

    /// <summary>
    /// A summon with the knife already out brings it back in front of the view; opening the eyes
    /// throws a knife that is following the view. Holding the knife cancels both.
    /// </summary>
    void TickSnakeRecall()
    {
        KataItem item = gunKataGun;
        bool ready = GunKataAuthority && !gunKataLeaving && gunKataOwner && item != null && item.Object
            && item.Ready && item.Presented && item.Phys;
        bool held = item != null && MedicEquipmentHeldByOwner(gunKataOwner, item.Phys);
        if (snakeRecall.Take(ready, held, Time.timeAsDouble))
        {
            RecallAssassinBladeToHand();
            Logger.LogInfo("Assassin dedicated knife recalled for " + native.Name(gunKataOwner));
            return;
        }
        if (snakeRecall.TakeLaunch(ready, assassinBladeFollowing, held, Time.timeAsDouble)) LaunchAssassinBlade();
    }
}
