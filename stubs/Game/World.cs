// Stand-in for the game's physics objects and hazards: grab objects, grabbers, impact detection, hurt colliders, carts, room volumes, explosions.
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
}

public partial class PhysGrabber : MonoBehaviour
{
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
}

public partial class HurtCollider : MonoBehaviour
{
}

public partial class StaticGrabObject : MonoBehaviour
{
}

public partial class PhysGrabCart : MonoBehaviour
{
}

public partial class RoomVolumeCheck : MonoBehaviour
{
}

public partial class PropaneTankTrap : MonoBehaviour
{
}

public partial class ParticlePrefabExplosion : MonoBehaviour
{
}

public partial class ParticleScriptExplosion : MonoBehaviour
{
}

public partial class SemiAffectZeroGravity : MonoBehaviour
{
}

public partial class ValuableObject : MonoBehaviour
{
}
