// Stand-in for the game's run and level: managers, stats, shop, extraction points, helper functions.
using UnityEngine;

public partial class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }
}

public partial class StatsManager : MonoBehaviour
{
}

public partial class ShopManager : MonoBehaviour
{
}

public partial class ShopKeeper : MonoBehaviour
{
}

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Cancel }
}

public partial class ExtractionHalloweenContact : MonoBehaviour
{
}

public partial class ExtractionHalloweenTower : MonoBehaviour
{
}

public partial class SemiFunc : MonoBehaviour
{
    public enum itemVolume { small, medium, large, power }
}
public partial class PrefabRef
{
}
