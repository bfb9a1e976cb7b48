// Stand-in for the game's enemies: enemy, health, rigidbody, stun, vision, navigation and the kinds the plugin names.
using UnityEngine;

public class Enemy : MonoBehaviour
{
}

public class EnemyHealth : MonoBehaviour
{
}

public class EnemyRigidbody : MonoBehaviour
{
}

public class EnemyStateStunned : MonoBehaviour
{
}

public class EnemyTick : MonoBehaviour
{
}

public class EnemySlowMouth : MonoBehaviour
{
    public enum State { Idle, Puke }
}

public class SlowWalkerAttack : MonoBehaviour
{
}

public class SlowProjectile : MonoBehaviour
{
}

public class EnemyElsa : MonoBehaviour
{
}

public class EnemyVision : MonoBehaviour
{
}

public class EnemyParent : MonoBehaviour
{
}

public class EnemyDuck : MonoBehaviour
{
}

public class EnemyValuable : MonoBehaviour
{
}

public class EnemyNavMeshAgent : MonoBehaviour
{
}

public class EnemyGnome : MonoBehaviour
{
}

public class MuseumMegaSemiBot : MonoBehaviour
{
}
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }
