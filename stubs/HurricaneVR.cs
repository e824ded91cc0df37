// Stand-in for HurricaneVR, the game's VR grab system, under the names that the loader gives it: a
// grabbable with its Released event and its hold state (set by the host, as the game's grab does), and
// the hand grabber.
using System.Collections.Generic;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using UnityEngine;
using UnityEngine.Events;

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        /// <summary>Raised with the grabber and this grabbable when a grab ends.</summary>
        public UnityEvent<HVRGrabberBase, HVRGrabbable> Released { get; } = new UnityEvent<HVRGrabberBase, HVRGrabbable>();
        public bool IsBeingHeld { get; set; }
        public HVRGrabberBase PrimaryGrabber { get; set; }
        public Rigidbody Rigidbody => GetComponent<Rigidbody>();
        public List<Collider> Colliders { get; } = new List<Collider>();
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRGrabberBase : MonoBehaviour { }

    public class HVRHandGrabber : HVRGrabberBase
    {
        public Vector3 HandWorldPosition => transform.position;
    }
}
