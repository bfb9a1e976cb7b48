// Stand-in for the game's physics objects and hazards: grab objects, grabbers, impact detection, hurt colliders, carts, room volumes, explosions.
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
}

public class PhysGrabber : MonoBehaviour
{
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

public class HurtCollider : MonoBehaviour
{
}

public class StaticGrabObject : MonoBehaviour
{
}

public class PhysGrabCart : MonoBehaviour
{
}

public class RoomVolumeCheck : MonoBehaviour
{
}

public class PropaneTankTrap : MonoBehaviour
{
}

public class ParticlePrefabExplosion : MonoBehaviour
{
}

public class ParticleScriptExplosion : MonoBehaviour
{
}

public class SemiAffectZeroGravity : MonoBehaviour
{
}

public class ValuableObject : MonoBehaviour
{
}
