// Stand-in for HurricaneVR, the game's VR interaction kit, not the kit: controllers whose button
// states the host sets, the hands' grabbers and what they hold.
using UnityEngine;

namespace Il2CppHurricaneVR.Framework.Shared
{
    public enum HVRControllerType { Oculus, Vive }

    public struct HVRButtonState
    {
        public bool Active;
    }

    public class HVRController : MonoBehaviour
    {
        public HVRControllerType ControllerType;
        public HVRButtonState GripButtonState, TrackpadButtonState, MenuButtonState, SecondaryButtonState;
    }
}

namespace Il2CppHurricaneVR.Framework.ControllerInput
{
    public class HVRPlayerInputs : MonoBehaviour
    {
        public Shared.HVRController LeftController, RightController;
    }
}

namespace Il2CppHurricaneVR.Framework.Core
{
    public class HVRGrabbable : MonoBehaviour
    {
        public bool IsBeingHeld;
    }
}

namespace Il2CppHurricaneVR.Framework.Core.Grabbers
{
    public class HVRHandGrabber : MonoBehaviour
    {
        public HVRGrabbable HeldObject, GrabbedTarget;
    }
}
