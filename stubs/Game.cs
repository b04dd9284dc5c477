// Stand-in for the game's own assemblies, not the game: the types and members the mod calls in the
// namespaces it names, each doing the part of the game's work that the mod's results depend on.
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2Cpp
{
    // The player's rig, set by the host when it lays out a scene.
    public static class PlayerStaticReferences
    {
        public static HVRPlayerInputs hexaInputs;
        public static GameObject playerHeadStatic;
        public static GameObject playerHexaPelvisStatic;
        public static GameObject playerUpperChestStatic;
    }

    // A part of a body that can be torn off.
    public class SliceOnInputCustom : MonoBehaviour
    {
        public bool fractured;
        public void ForceFracture() => fractured = true;
    }

    public class HandPoseScriptableObject
    {
        public class HandPoseInfo
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Il2CppStructArray<FingerPoseInfo> thumb, index, middle, ring, pinky;
        }

        public struct FingerPoseInfo
        {
            public Vector3 position;
            public Quaternion rotation;
        }
    }

    // Keeps the pose that each hand shows.
    public class HandPosingManager : MonoBehaviour
    {
        private HandPoseScriptableObject.HandPoseInfo _left, _right;
        public HandPoseScriptableObject.HandPoseInfo GetHandPoseInfo(bool left) => left ? _left : _right;

        public void SetHandPose(HandPoseScriptableObject.HandPoseInfo pose, bool left)
        {
            if (left) _left = pose; else _right = pose;
        }
    }
}

namespace Il2CppActiveRagdoll
{
    public class StickHealth : MonoBehaviour
    {
        public enum DamageType { RifleRebound }

        public float StickStartHealth = 100f;
        public bool isDead;
        public GameObject upperChest;
        private float _taken;

        // Health starts at StickStartHealth; every hit lowers it and the stick dies at zero.
        public float health => StickStartHealth - _taken;
        public void HitByBullet(Vector3 point, float damage, bool critical) => Damage(damage);
        public void ReceivedGeneralDamage(float damage, DamageType type, string bodyPart, GameObject source) => Damage(damage);

        private void Damage(float damage)
        {
            _taken += damage;
            if (health <= 0f) isDead = true;
        }
    }
}

namespace Il2CppDinoFracture
{
    public class TransferJointsOnFractureCustom : MonoBehaviour
    {
        public float DistanceTolerance = 0.1f;
    }
}
