// Stand-in for the game's enemies: enemy, health, rigidbody, stun, vision, navigation and the kinds the plugin names.
using UnityEngine;

public partial class Enemy : MonoBehaviour
{
}

public partial class EnemyHealth : MonoBehaviour
{
}

public partial class EnemyRigidbody : MonoBehaviour
{
}

public partial class EnemyStateStunned : MonoBehaviour
{
}

public partial class EnemyTick : MonoBehaviour
{
}

public partial class EnemySlowMouth : MonoBehaviour
{
    public enum State { Idle, Puke }
}

public partial class SlowWalkerAttack : MonoBehaviour
{
}

public partial class SlowProjectile : MonoBehaviour
{
}

public partial class EnemyElsa : MonoBehaviour
{
}

public partial class EnemyVision : MonoBehaviour
{
}

public partial class EnemyParent : MonoBehaviour
{
}

public partial class EnemyDuck : MonoBehaviour
{
}

public partial class EnemyValuable : MonoBehaviour
{
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
}

public partial class EnemyGnome : MonoBehaviour
{
}

public partial class MuseumMegaSemiBot : MonoBehaviour
{
}
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
