/*
 * Runs the mod end to end against a simulated game host. Each test builds a scene with enemies and
 * the player's rig, starts the mod with optional settings lines, and drives controller buttons and
 * frame time. It then checks enemy death, torn parts, body velocities, the settings file and the
 * log text. The constructor gives every test a fresh working folder, scene and rig. Start must
 * come before any Frames or Fire call because those pass the started mod to the host, and Dispose
 * quits whichever mod instance was started last.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppHurricaneVR.Framework.Core;
using Il2CppHurricaneVR.Framework.Shared;
using MakimaBang.Example;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The engine, the loader and the sound device are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MakimaBang.Tests
{
    /// <summary>
    /// Each test runs the mod as the host does, in a game folder of its own with a new scene and
    /// the player's rig, and reads the result off the scene, the settings file and the mod's log.
    /// </summary>
    public sealed class CoreTests : IDisposable
    {
        /// <summary>
        /// The path is relative, so it resolves inside the per-test folder that the constructor
        /// makes current.
        /// </summary>
        private const string Settings = "UserData/MelonPreferences.cfg";
        private readonly Host.Rig _rig;
        private MelonMod _mod;

        public CoreTests()
        {
            // The current directory is process-wide, so UserData and Mods are created anew for
            // each test and no settings or sound file carries over between tests.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("makima").FullName);
            SceneManager.LoadScene("Test");
            _rig = Host.Player();
            // The game has run a while, so the first shot is past the cooldown.
            Time.Advance(1f);
        }

        /// <summary>
        /// The null check covers tests that fail before Start. Tests that restart the mod quit each
        /// earlier instance themselves, because _mod only remembers the latest one.
        /// </summary>
        public void Dispose() => _mod?.OnApplicationQuit();

        private void Start(params string[] settings)
        {
            // With no lines, no settings file is written. The mod then either writes its defaults
            // or reads a file the test wrote beforehand, as the load test does.
            if (settings.Length > 0)
            {
                Directory.CreateDirectory("UserData");
                // The section header goes first and only the given keys follow. For example,
                // Start("Targets = 2") writes just "[MakimaBang]" and "Targets = 2".
                File.WriteAllLines(Settings, settings.Prepend("[MakimaBang]"));
            }
            _mod = Host.Start();
        }

        private void Frames(float seconds) => Host.Frames(_mod, seconds);

        // Grip, then B pressed for one frame (the shot), then both let go.
        private void Fire(HVRController c, bool vive = false)
        {
            c.GripButtonState.Active = true;
            // Grip is held for two frames before B goes down, so the shot only sees B pressed
            // while grip is already active.
            Frames(0.04f);
            Press(c, vive, true);
            Frames(0.02f);
            Press(c, vive, false);
            c.GripButtonState.Active = false;
        }

        private static void Press(HVRController c, bool vive, bool down)
        {
            // On a Vive controller the trackpad plays the part of B, and the secondary button is
            // ignored, as Vive_TrackpadIsB shows.
            if (vive) c.TrackpadButtonState.Active = down; else c.SecondaryButtonState.Active = down;
        }

        /// <summary>
        /// Single throws if the named part is missing or appears twice. Inactive children are
        /// included.
        /// </summary>
        private static SliceOnInputCustom Part(StickHealth enemy, string name) =>
            enemy.GetComponentsInChildren<SliceOnInputCustom>(true).Single(p => p.gameObject.name == name);

        /// <summary>
        /// Names are sorted so that the assertions do not depend on the order in which parts were
        /// torn.
        /// </summary>
        private static string[] Torn(StickHealth enemy) =>
            enemy.GetComponentsInChildren<SliceOnInputCustom>(true).Where(p => p.fractured).Select(p => p.gameObject.name).OrderBy(n => n).ToArray();

        private static Vector3 Velocity(StickHealth enemy, string name) =>
            enemy.GetComponentsInChildren<Rigidbody>(true).Single(b => b.gameObject.name == name).velocity;

        [Fact]
        public void Load_WritesDefaultsFirstAndReadsEditsOnNextStart()
        {
            // No settings file exists yet, so this start must produce exactly the default file
            // checked below, in this key order.
            Start();
            var defaults = new[] { "[MakimaBang]", "ConeAngle = 40", "Range = 16", "Targets = 1", "TornParts = 2", "KeepHead = true", "Impact = true", "Volume = 1", "Cooldown = 0.2", "PushBack = 2" };
            Assert.Equal(defaults, File.ReadAllLines(Settings));
            Assert.True(Directory.Exists("Mods/MakimaBang"));
            Assert.Contains("] init ", Host.Log());
            _mod.OnApplicationQuit();

            // Only Range changes, to 3. The enemy made next is out of reach, so the shot misses.
            // The file still reads "Range = 3" afterwards, which means the second start did not
            // rewrite the edited value.
            File.WriteAllLines(Settings, defaults.Select(l => l.StartsWith("Range") ? "Range = 3" : l));
            var enemy = Host.Enemy("Far", 0f, 5f);
            Start();
            Fire(_rig.Right);
            Assert.False(enemy.isDead);
            Assert.Contains("Range = 3", File.ReadAllLines(Settings));
        }

        [Fact]
        public void GunPose_FollowsGripMirroredForTheRightHand()
        {
            Start();
            // This is the hand pose before grip. It is compared later by reference, not by value.
            var open = _rig.Poser.GetHandPoseInfo(false);
            _rig.Right.GripButtonState.Active = true;
            Frames(0.02f);
            var gun = _rig.Poser.GetHandPoseInfo(false);
            Assert.Equal(-0.5f, gun.index[0].rotation.z, 4);
            Assert.Equal(0.006011055f, gun.middle[0].position.x, 6);
            // The middle finger's y rotation is checked negated, which is the mirroring for this
            // hand that the test name refers to.
            Assert.Equal(0.057484f, -gun.middle[0].rotation.y, 6);

            // The game may pose the hand in between; the gun pose comes back within 0.05 s.
            _rig.Poser.SetHandPose(open, false);
            // 0.06 s is just past the 0.05 s within which the gun pose must return.
            Frames(0.06f);
            // The very same pose object must come back, not an equal copy.
            Assert.Same(gun, _rig.Poser.GetHandPoseInfo(false));

            _rig.Right.GripButtonState.Active = false;
            Frames(0.02f);
            // Releasing grip restores the exact pose object that was there before grip.
            Assert.Same(open, _rig.Poser.GetHandPoseInfo(false));
        }

        [Fact]
        public void Shot_KillsTearsTorsoFirstPushesAndCleansGore()
        {
            var enemy = Host.Enemy("Near", 0f, 5f);
            Start();
            Fire(_rig.Right);
            Assert.True(enemy.isDead);
            // With the defaults TornParts = 2 and KeepHead = true, the two torso parts are the
            // ones torn.
            Assert.Equal(new[] { "Pelvis", "UpperChest" }, Torn(enemy));

            // Chunks go a frame after the shot, bodies 0.12 s after it.
            Frames(0.02f);
            Assert.Equal(2f, Velocity(enemy, "Chunk0").z, 4);
            // After one frame only the chunk has been pushed. The body part is still at rest.
            Assert.Equal(0f, Velocity(enemy, "UpperChest").z);
            // 0.02 s plus 0.14 s is 0.16 s after the shot, which is past the 0.12 s body delay.
            Frames(0.14f);
            Assert.Equal(2f, Velocity(enemy, "UpperChest").z, 4);
            Assert.Equal(0.24f, Velocity(enemy, "UpperChest").y, 4);
            Assert.Equal(0.8f, Velocity(enemy, "Head").z, 4);
            Frames(0.1f);
            // By 0.26 s after the shot, no collider is left anywhere in the scene.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Collider>());
        }

        [Fact]
        public void Impact_FlashesTheCameraAndFadesBloodGlobs()
        {
            Host.Enemy("Near", 0f, 5f);
            Start();
            Fire(_rig.Right);
            var flash = _rig.Camera.transform.Find("Quad").gameObject;
            Assert.True(flash.activeInHierarchy);
            Assert.Equal(0.28f, flash.GetComponent<Renderer>().material.color.r);
            Renderer[] Globs() => UnityEngine.Object.FindObjectsOfType<Renderer>().Where(r => r.gameObject.name == "Sphere").ToArray();
            // One shot spawns twelve globs.
            Assert.Equal(12, Globs().Length);

            // Both the flash and the glob fade are over within 0.8 s.
            Frames(0.8f);
            Assert.False(flash.activeInHierarchy);
            Assert.Empty(Globs());
        }

        [Fact]
        public void Sound_PlaysImpactWavOnlyWhenPresentAndClosesOnQuit()
        {
            Start();
            Fire(_rig.Right);
            _mod.OnApplicationQuit();
            // The Mods/MakimaBang folder made by the first start receives the sound file, so only
            // the second and later starts find it.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Game/Mods/MakimaBang/impact.wav"), "Mods/MakimaBang/impact.wav");
            Start();
            Fire(_rig.Right);
            _mod.OnApplicationQuit();
            // The sound was closed on quit, so the next start can open it again.
            Start();
            // The log builds up across all three starts. The pattern picks out "sound=…" status
            // lines and "sound play" or "sound play failed" in the order they were written.
            var said = Regex.Matches(Host.Log(), @"sound(=\w+| play( failed)?)").Select(m => m.Value);
            // The first start had no file, so its shot logged no play line. The third start can
            // open the file again.
            Assert.Equal(new[] { "sound=False", "sound=True", "sound play", "sound=True" }, said);
        }

        [Fact]
        public void SceneChange_HandsOfTheNewSceneBlockTheShot()
        {
            Start();
            // The mod runs some frames in the old scene before the switch, so it already holds the
            // old rig.
            Frames(0.04f);
            SceneManager.LoadScene("Next");
            var rig = Host.Player();
            var enemy = Host.Enemy("Near", 0f, 5f);
            var held = Host.Part("Gun", null, 0f, 1f, 0f).AddComponent<HVRGrabbable>();
            held.IsBeingHeld = true;
            rig.LeftHand.HeldObject = held;
            // The host does not signal the load by itself here. After this call the new scene's
            // left hand must be the one whose held gun blocks the shot.
            _mod.OnSceneWasLoaded(1, "Next");

            Fire(rig.Right);
            Assert.False(enemy.isDead);
            held.IsBeingHeld = false;
            Fire(rig.Right);
            Assert.True(enemy.isDead);
        }

        [Fact]
        public void NoShot_WithoutGripOnHeldBInCooldownOrWithABusyHand()
        {
            var first = Host.Enemy("First", 0f, 5f);
            var second = Host.Enemy("Second", 1f, 8f);
            Start();
            // B is pressed before grip. Gripping while B is already held must not fire, because a
            // shot needs B to go down while grip is on.
            _rig.Right.SecondaryButtonState.Active = true;
            Frames(0.04f);
            _rig.Right.GripButtonState.Active = true;
            Frames(0.04f);
            Assert.False(first.isDead);
            _rig.Right.SecondaryButtonState.Active = false;

            var held = Host.Part("Gun", null, 0f, 1f, 0f).AddComponent<HVRGrabbable>();
            held.IsBeingHeld = true;
            // Here the busy hand is set through GrabbedTarget, while the scene test uses
            // HeldObject. Either one blocks.
            _rig.LeftHand.GrabbedTarget = held;
            Fire(_rig.Right);
            Assert.False(first.isDead);

            held.IsBeingHeld = false;
            Fire(_rig.Right);
            Assert.True(first.isDead);
            // This shot comes right after the kill and falls inside the default 0.2 s cooldown, so
            // the next target survives.
            Fire(_rig.Right);
            Assert.False(second.isDead);
            // 0.2 s of waiting plus Fire's own grip frames puts the next shot past the cooldown.
            Frames(0.2f);
            Fire(_rig.Right);
            Assert.True(second.isDead);
        }

        [Fact]
        public void Vive_TrackpadIsB()
        {
            var enemy = Host.Enemy("Near", 0f, 5f);
            // The controller type is set before Start, so the mod sees a Vive controller from the
            // first frame.
            _rig.Right.ControllerType = HVRControllerType.Vive;
            Start();
            Fire(_rig.Right);
            Assert.False(enemy.isDead);
            Fire(_rig.Right, vive: true);
            Assert.True(enemy.isDead);
        }

        [Fact]
        public void Targets_BestAimedFirstUpToTheCount()
        {
            var nearOffAxis = Host.Enemy("NearOffAxis", 1.8f, 4f);
            var farAimed = Host.Enemy("FarAimed", 0.2f, 12f);
            // Ranking is by aim rather than distance. The nearest enemy is also the widest off the
            // axis, so with Targets = 2 it is the one left alive.
            var middle = Host.Enemy("Middle", -1f, 6f);
            Start("Targets = 2");
            Fire(_rig.Right);
            Assert.True(farAimed.isDead);
            Assert.True(middle.isDead);
            Assert.False(nearOffAxis.isDead);
        }

        [Fact]
        public void Targets_OutOfRangeAndDeadAreSkippedAsAMiss()
        {
            var far = Host.Enemy("Far", 0f, 20f);
            var dead = Host.Enemy("Dead", 0f, 5f);
            dead.isDead = true;
            Start();
            Fire(_rig.Right);
            // Beyond the default range of 16 the enemy takes no damage, an already dead enemy is
            // not torn, and both count as a miss.
            Assert.Equal(100f, far.health);
            Assert.Empty(Torn(dead));
            Assert.Contains("bang miss", Host.Log());
        }

        [Fact]
        public void Targets_CameraAimWhenTheControllerFindsNone()
        {
            var enemy = Host.Enemy("Ahead", 0f, 5f);
            // Turned 90° about the vertical axis, the controller points away from the enemy ahead,
            // so only the camera's aim finds it.
            _rig.Right.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Start();
            Fire(_rig.Right);
            Assert.True(enemy.isDead);
            // The push still goes the controller's way.
            Frames(0.02f);
            Assert.Equal(2f, Velocity(enemy, "Chunk0").x, 4);
        }

        [Fact]
        public void Tearing_FollowsKeepHeadAndTornParts()
        {
            var whole = Host.Enemy("Whole", 0f, 5f);
            var headAndArm = Host.Enemy("HeadAndArm", 0.8f, 6f);
            // With the torso and right leg gone, only Head and LeftArm are left to tear on this
            // enemy. KeepHead = false lets its head go, while the whole enemy tears four other
            // parts and keeps its head.
            foreach (var name in new[] { "RightLeg", "UpperChest", "Pelvis" }) UnityEngine.Object.Destroy(Part(headAndArm, name).gameObject);
            Start("Targets = 2", "TornParts = 4", "KeepHead = false");
            Fire(_rig.Right);
            Assert.Equal(new[] { "LeftArm", "Pelvis", "RightLeg", "UpperChest" }, Torn(whole));
            Assert.Equal(new[] { "Head", "LeftArm" }, Torn(headAndArm));
        }

        [Fact]
        public void Targets_NeverThePlayersOwnRig()
        {
            // The target sits under the camera's root, which makes it part of the player's rig. It
            // is placed ahead, yet the shot must log a miss.
            var own = Host.Part("Shield", _rig.Camera.transform.root, 0.2f, 0.3f, 3f).AddComponent<StickHealth>();
            Start();
            Fire(_rig.Right);
            Assert.False(own.isDead);
            Assert.Contains("bang miss", Host.Log());
        }
    }
}
