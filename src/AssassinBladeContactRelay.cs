/*
 * Forwards each collision on its object to Plugin.AssassinBladeCollisionEnter, together with the
 * Impact detector assigned to this component.
 */
using UnityEngine;
namespace GuestMedic
{
    internal sealed class AssassinBladeContactRelay : MonoBehaviour
    {
        internal PhysGrabObjectImpactDetector Impact;
        void OnCollisionEnter(Collision collision)=>Plugin.AssassinBladeCollisionEnter(Impact,collision);
    }
}
