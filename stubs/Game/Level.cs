// Stand-in for the game's run and level: managers, stats, shop, extraction points, helper functions.
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal }
}

public class StatsManager : MonoBehaviour
{
}

public class ShopManager : MonoBehaviour
{
}

public class ShopKeeper : MonoBehaviour
{
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Cancel }
}

public class ExtractionHalloweenContact : MonoBehaviour
{
}

public class ExtractionHalloweenTower : MonoBehaviour
{
}

public class SemiFunc : MonoBehaviour
{
    public enum itemVolume { small, medium, large, power }
}
public class PrefabRef
{
}
