// Stand-in for the game's items: attributes, batteries, equippables, weapons, mines, trackers, vehicles, upgrades.
using UnityEngine;

public partial class Item : MonoBehaviour
{
}

public partial class ItemAttributes : MonoBehaviour
{
}

public partial class ItemBattery : MonoBehaviour
{
}

public partial class ItemEquippable : MonoBehaviour
{
}

public partial class ItemMine : MonoBehaviour
{
    public enum States { Disarmed, Armed, Triggering, Triggered }
}

public partial class ItemMineTrigger : MonoBehaviour
{
}

public partial class ItemMelee : MonoBehaviour
{
}

public partial class ItemMeleeInflatableHammer : MonoBehaviour
{
}

public partial class ItemGun : MonoBehaviour
{
}

public partial class ItemGunRevolver : MonoBehaviour
{
}

public partial class ItemGunBullet : MonoBehaviour
{
}

public partial class ItemWalkieTalkie : MonoBehaviour
{
}

public partial class ItemWalkieBox : MonoBehaviour
{
}

public partial class ItemToggle : MonoBehaviour
{
}

public partial class ItemValuableBox : MonoBehaviour
{
}

public partial class ItemTracker : MonoBehaviour
{
}

public partial class ItemVehicle : MonoBehaviour
{
}

public partial class ItemUpgradePlayerTumbleWingsLogic : MonoBehaviour
{
}

public partial class ItemVolume : MonoBehaviour
{
}

public partial class ItemLadder : MonoBehaviour
{
}

public partial class ItemHealthPack : MonoBehaviour
{
}

public partial class ItemDrone : MonoBehaviour
{
}

public partial class ChargingStation : MonoBehaviour
{
}

public partial class ValuableWizardStaff : MonoBehaviour
{
}
