// Stand-in for the game's items: attributes, batteries, equippables, weapons, mines, trackers, vehicles, upgrades.
using UnityEngine;

public class Item : MonoBehaviour
{
}

public class ItemAttributes : MonoBehaviour
{
}

public class ItemBattery : MonoBehaviour
{
}

public class ItemEquippable : MonoBehaviour
{
}

public class ItemMine : MonoBehaviour
{
    public enum States { Disarmed, Armed, Triggering, Triggered }
}

public class ItemMineTrigger : MonoBehaviour
{
}

public class ItemMelee : MonoBehaviour
{
}

public class ItemMeleeInflatableHammer : MonoBehaviour
{
}

public class ItemGun : MonoBehaviour
{
}

public class ItemGunRevolver : MonoBehaviour
{
}

public class ItemGunBullet : MonoBehaviour
{
}

public class ItemWalkieTalkie : MonoBehaviour
{
}

public class ItemWalkieBox : MonoBehaviour
{
}

public class ItemToggle : MonoBehaviour
{
}

public class ItemValuableBox : MonoBehaviour
{
}

public class ItemTracker : MonoBehaviour
{
}

public class ItemVehicle : MonoBehaviour
{
}

public class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
}

public class ItemVolume : MonoBehaviour
{
}

public class ItemLadder : MonoBehaviour
{
}

public class ItemHealthPack : MonoBehaviour
{
}

public class ItemDrone : MonoBehaviour
{
}

public class ChargingStation : MonoBehaviour
{
}

public class ValuableWizardStaff : MonoBehaviour
{
}
