// Stand-in for the game's own assemblies (Il2CppActiveRagdoll, Il2Cpp): the health of a ragdoll
// character with its bones, and the wrapper whose melee weapon asset names a weapon.
using UnityEngine;

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
        public bool isDead, isBeingHeld, isUnconscious;
        public GameObject pelvisGo;
        public Transform upperChest, jawBone;
        public Rigidbody pelvisRb;
    }
}

namespace Il2Cpp
{
    public class MeleeWeaponWrapper : MonoBehaviour
    {
        public ScriptableObject meleeWeaponSO;
    }
}
