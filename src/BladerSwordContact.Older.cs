/*
 * Forwards every collision enter and stay on this object to the Contact callback with the assigned
 * sword, skipping when the sword, collider or callback is missing.
 */
using System;
using UnityEngine;

namespace GuestMedic
{
    public sealed class BladerSwordContact : MonoBehaviour
    {
        internal PhysGrabObject Sword;
        internal Action<PhysGrabObject,Collider> Contact;

        private void OnCollisionEnter(Collision collision) {Report(collision);}
        private void OnCollisionStay(Collision collision) {Report(collision);}
        private void Report(Collision collision)
        {
            if(Sword && collision!=null && collision.collider && Contact!=null)
                Contact(Sword,collision.collider);
        }
    }
}
