using System;
using System.IO;
using System.Reflection;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppDinoFracture;
using Il2CppHurricaneVR.Framework.ControllerInput;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

namespace MakimaBang.Example
{
    /// <summary>
    /// This is the host's part, what the game and MelonLoader do for the mod: it lays out a scene
    /// with the stand-ins, loads the mod through its MelonInfo and drives its frames.
    /// </summary>
    public static class Host
    {
        public const float FrameTime = 0.02f;

        public sealed class Rig
        {
            public Camera Camera;
            public HVRController Left, Right;
            public HVRHandGrabber LeftHand, RightHand;
            public HandPosingManager Poser;
        }

        public static GameObject Part(string name, Transform parent, float x, float y, float z)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z);
            return go;
        }

        /// <summary>
        /// The player stands at the origin looking along +Z, both controllers aiming the same way,
        /// and each hand shows an open pose.
        /// </summary>
        public static Rig Player()
        {
            var root = new GameObject("Player").transform;
            var rig = new Rig { Poser = root.gameObject.AddComponent<HandPosingManager>() };
            var head = Part("Head", root, 0f, 1.6f, 0f);
            rig.Camera = head.AddComponent<Camera>();
            PlayerStaticReferences.playerHeadStatic = head;
            PlayerStaticReferences.playerHexaPelvisStatic = Part("Pelvis", root, 0f, 1f, 0f);
            PlayerStaticReferences.playerUpperChestStatic = Part("UpperChest", root, 0f, 1.3f, 0f);
            rig.Left = Part("LeftController", root, -0.2f, 1.3f, 0.3f).AddComponent<HVRController>();
            rig.Right = Part("RightController", root, 0.2f, 1.3f, 0.3f).AddComponent<HVRController>();
            rig.LeftHand = Part("LeftHand", rig.Left.transform, 0f, 0f, 0f).AddComponent<HVRHandGrabber>();
            rig.RightHand = Part("RightHand", rig.Right.transform, 0f, 0f, 0f).AddComponent<HVRHandGrabber>();
            var inputs = root.gameObject.AddComponent<HVRPlayerInputs>();
            inputs.LeftController = rig.Left;
            inputs.RightController = rig.Right;
            PlayerStaticReferences.hexaInputs = inputs;
            foreach (bool left in new[] { true, false })
            {
                var open = new HandPoseScriptableObject.HandPoseInfo { index = new Il2CppStructArray<HandPoseScriptableObject.FingerPoseInfo>(3) };
                open.index[0] = new HandPoseScriptableObject.FingerPoseInfo { rotation = Quaternion.identity };
                rig.Poser.SetHandPose(open, left);
            }
            return rig;
        }

        /// <summary>
        /// An enemy standing at (x, 0, z): its body parts can be torn, each with a rigidbody, under
        /// a "Body" parent; torn chunks lie under "Chunks"; gore with colliders lies by its chest.
        /// </summary>
        public static StickHealth Enemy(string name, float x, float z)
        {
            var root = new GameObject(name).transform;
            root.position = new Vector3(x, 0f, z);
            root.gameObject.AddComponent<TransferJointsOnFractureCustom>();
            var health = root.gameObject.AddComponent<StickHealth>();
            var body = Part("Body", root, 0f, 0f, 0f).transform;
            foreach (var (part, px, py) in new[] { ("Head", 0f, 1.7f), ("LeftArm", -0.3f, 1.3f), ("RightLeg", 0.15f, 0.5f), ("UpperChest", 0f, 1.3f), ("Pelvis", 0f, 1f) })
            {
                var go = Part(part, body, px, py, 0f);
                go.AddComponent<SliceOnInputCustom>();
                go.AddComponent<Rigidbody>();
                if (part == "UpperChest") health.upperChest = go;
            }
            var chunks = Part("Chunks", root, 0f, 1.3f, 0f).transform;
            Part("Chunk0", chunks, 0.1f, 0f, 0f).AddComponent<Rigidbody>();
            Part("Chunk1", chunks, -0.1f, 0f, 0f).AddComponent<Rigidbody>();
            foreach (var (gore, gx) in new[] { ("Rib", 0.3f), ("Lung", -0.3f), ("Gib", 0.6f) })
            {
                Part(gore, null, x + gx, 1.3f, z).AddComponent<Collider>();
            }
            return health;
        }

        /// <summary>
        /// This does what MelonLoader does at the game's start: it finds the mod's class through
        /// the MelonInfo of MakimaBang.dll, creates it, initializes it and tells it of the scene.
        /// </summary>
        public static MelonMod Start()
        {
            // A Unity game's data folder is always there; the mod reaches its Mods folder through it.
            Directory.CreateDirectory(Application.dataPath);
            var dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "MakimaBang.dll"));
            var info = dll.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            mod.OnSceneWasLoaded(0, "Arena");
            return mod;
        }

        // Each frame advances time, runs the mod's OnUpdate and then steps the coroutines.
        public static void Frames(MelonMod mod, float seconds)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += FrameTime)
            {
                Time.Advance(FrameTime);
                mod.OnUpdate();
                MelonCoroutines.Step();
            }
        }

        // The mod's log: on Linux its Windows path is one file name in the game's folder.
        public static string Log()
        {
            var files = Directory.GetFiles(Directory.GetCurrentDirectory(), "*makima_bang.log");
            return files.Length == 0 ? "" : File.ReadAllText(files[0]);
        }
    }
}
