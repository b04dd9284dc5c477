/*
 * Turns a held grip into a finger-gun hand pose, and a B press on that hand into a shot that picks
 * living enemies near the aim line. Each shot fractures some of the target's body parts, deals
 * heavy damage, pushes the ragdoll and chunks back, flashes the screen and plays a sound. OnUpdate
 * runs every frame: it handles due cleanups, reads controller state, starts or stops gestures on
 * grip edges, reapplies the gun pose on a timer and calls Shoot on a B press edge. Preferences are
 * static and created in OnInitializeMelon, which must run before any shot reads them. Delayed work
 * goes to MelonLoader coroutines or to the _cleanups list, and progress is logged through Write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2Cpp;
using Il2CppActiveRagdoll;
using Il2CppDinoFracture;
using Il2CppHurricaneVR.Framework.Core.Grabbers;
using Il2CppHurricaneVR.Framework.Shared;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(MakimaBang.Core), "MakimaBang", "1.0.0", "MakimaBang")]

namespace MakimaBang
{
    /// <summary>
    /// Holds per-hand gesture flags and the previous frame's button states, so OnUpdate acts on
    /// press and release edges rather than on held states.
    /// </summary>
    public class Core : MelonMod
    {
        /// <summary>
        /// Write appends timestamped lines to this file and ignores any I/O failure.
        /// </summary>
        private const string LogPath = @"D:\BrutalistickVrWork\Probe\makima_bang.log";
        /// <summary>
        /// Radius in meters of the sphere that CleanArea searches around each hit's spine point.
        /// </summary>
        private const float CleanRadius = 1.4f;

        /// <summary>
        /// Found lazily in OnUpdate and null until a HandPosingManager exists. Gestures started
        /// before then get their saved and gun poses once it appears.
        /// </summary>
        private HandPosingManager _poser;
        /// <summary>
        /// Poses captured when a gesture starts, so StopGesture can put the hand back as it was.
        /// </summary>
        private HandPoseScriptableObject.HandPoseInfo _savedLeft;
        private HandPoseScriptableObject.HandPoseInfo _savedRight;
        /// <summary>
        /// Built by BuildGun at each gesture start and reapplied by the timer in OnUpdate while the
        /// grip is held.
        /// </summary>
        private HandPoseScriptableObject.HandPoseInfo _gunLeft;
        private HandPoseScriptableObject.HandPoseInfo _gunRight;
        /// <summary>
        /// True while the grip is held, even if no poser has been found yet.
        /// </summary>
        private bool _leftGesture;
        private bool _rightGesture;
        /// <summary>
        /// Button states from the previous frame, compared with the current ones to detect edges.
        /// </summary>
        private bool _wasGripLeft;
        private bool _wasGripRight;
        private bool _wasBLeft;
        private bool _wasBRight;

        private bool _soundReady;
        /// <summary>
        /// Cached grabber list. It is cleared on scene load so HandsBusy searches the new scene.
        /// </summary>
        private HVRHandGrabber[] _hands;
        /// <summary>
        /// Countdown to the next pose reapply. Zero makes the next update apply the pose at once.
        /// </summary>
        private float _poseTimer;
        /// <summary>
        /// Realtime of the last accepted shot. Starting at zero, the first shot passes once
        /// realtime exceeds the cooldown.
        /// </summary>
        private float _lastShot;

        /// <summary>
        /// A single quad created under the camera and reused by every flash. _flashId lets only the
        /// newest FlickerRoutine drive it.
        /// </summary>
        private GameObject _flash;
        private Material _flashMat;
        private int _flashId;

        /// <summary>
        /// These are static so the static helpers FindTargets, PushEnemy and PushChunks can read
        /// them.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<float> _cone;
        private static MelonPreferences_Entry<float> _range;
        private static MelonPreferences_Entry<float> _impactVolume;
        private static MelonPreferences_Entry<float> _cooldown;
        private static MelonPreferences_Entry<float> _push;
        private static MelonPreferences_Entry<int> _targets;
        private static MelonPreferences_Entry<int> _parts;
        private static MelonPreferences_Entry<bool> _keepHead;
        private static MelonPreferences_Entry<bool> _impact;

        public override void OnInitializeMelon()
        {
            _prefs = MelonPreferences.CreateCategory("MakimaBang");
            _cone = _prefs.CreateEntry("ConeAngle", 40f, "Cone angle", "Aiming cone in degrees");
            _range = _prefs.CreateEntry("Range", 16f, "Range", "Max target distance in meters");
            _targets = _prefs.CreateEntry("Targets", 1, "Targets per B", "How many enemies one B can erase");
            _parts = _prefs.CreateEntry("TornParts", 2, "Torn parts", "0 = no flying limbs, 1+ = fracture parts");
            _keepHead = _prefs.CreateEntry("KeepHead", true, "Keep head", "Never tear head, jaw or neck");
            _impact = _prefs.CreateEntry("Impact", true, "Impact effect", "Shockwave flash on hit");
            _impactVolume = _prefs.CreateEntry("Volume", 1f, "Sound volume", "impact.wav volume");
            _cooldown = _prefs.CreateEntry("Cooldown", 0.2f, "Cooldown", "Seconds between shots");
            _push = _prefs.CreateEntry("PushBack", 2f, "Push back", "Backward push speed in m/s, 0 = off");
            // Writing the file here stores the defaults of any newly created entries.
            _prefs.SaveToFile();

            Write("init " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // The sound is looked for in Mods/MakimaBang beside the game's data folder, and the
            // folder is created if absent. Without impact.wav, _soundReady stays false and Shoot
            // plays nothing.
            string dir = Path.Combine(Application.dataPath, "..", "Mods", "MakimaBang");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "impact.wav");
            // Because of the short-circuit, Mci.Open runs only when the file exists, and the
            // volume is read once here.
            _soundReady = File.Exists(path) && Mci.Open("makima_bang", path, _impactVolume.Value);
            Write("sound=" + _soundReady + " path=" + path + " err=" + Mci.LastError);
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // The cached grabbers belonged to the previous scene.
            _hands = null;
        }

        private readonly List<Cleanup> _cleanups = new List<Cleanup>();
        /// <summary>
        /// A pending CleanArea call at a world position, due once realtime reaches the at value.
        /// </summary>
        private sealed class Cleanup
        {
            public Vector3 pos;
            public float at;
        }

        public override void OnApplicationQuit()
        {
            // Releases the sound alias opened in OnInitializeMelon.
            Mci.Close("makima_bang");
        }

        public override void OnUpdate()
        {
            // Walking backwards lets RemoveAt drop due entries without skipping the next one.
            float now = Time.realtimeSinceStartup;
            for (int i = _cleanups.Count - 1; i >= 0; i--)
            {
                if (now >= _cleanups[i].at)
                {
                    CleanArea(_cleanups[i].pos);
                    _cleanups.RemoveAt(i);
                }
            }

            var inputs = PlayerStaticReferences.hexaInputs;
            // Until the player rig exists, nothing else runs this frame, and the previous-frame
            // button states are not updated either.
            if (inputs == null)
            {
                return;
            }

            var left = inputs.LeftController;
            var right = inputs.RightController;

            bool gripLeft = false;
            bool gripRight = false;
            bool bLeft = false;
            bool bRight = false;
            // Each read has its own try, so a throwing controller leaves only its own value false.
            try { gripLeft = left != null && left.GripButtonState.Active; } catch {}
            try { gripRight = right != null && right.GripButtonState.Active; } catch {}
            try { bLeft = left != null && BDown(left); } catch {}
            try { bRight = right != null && BDown(right); } catch {}

            // The poser search repeats every frame until one is found.
            if (_poser == null)
            {
                try { _poser = UnityEngine.Object.FindObjectOfType<HandPosingManager>(); } catch {}
                // A grip already held when it turns up saves its pose and builds the gun pose now.
                if (_poser != null && _leftGesture) StartGesture(true);
                if (_poser != null && _rightGesture) StartGesture(false);
            }

            // Edges are checked after the poser search, so a press on the same frame the poser
            // appears captures a saved pose.
            if (gripLeft && !_wasGripLeft) StartGesture(true);
            if (!gripLeft && _wasGripLeft) StopGesture(true);
            if (gripRight && !_wasGripRight) StartGesture(false);
            if (!gripRight && _wasGripRight) StopGesture(false);

            if ((_leftGesture || _rightGesture) && _poser != null)
            {
                _poseTimer -= Time.unscaledDeltaTime;
                if (_poseTimer <= 0f)
                {
                    // With a 0.05 s reset the gun pose is reapplied about twenty times a second
                    // rather than every frame. StartGesture zeroes the timer, so the first apply
                    // happens on the gesture's first frame.
                    _poseTimer = 0.05f;
                    try
                    {
                        if (_leftGesture) _poser.SetHandPose(_gunLeft, true);
                        if (_rightGesture) _poser.SetHandPose(_gunRight, false);
                    }
                    catch (Exception e) { Write("pose failed " + e.Message); }
                }
            }

            bool busy = HandsBusy();
            // A shot needs B newly pressed on a hand whose grip is held, and no object held by any
            // grabber.
            bool shootLeft = bLeft && gripLeft && !_wasBLeft && !busy;
            bool shootRight = bRight && gripRight && !_wasBRight && !busy;

            // At most one shot per frame. If both hands qualify at once, the left controller is
            // used.
            if (shootLeft || shootRight) Shoot(shootLeft ? left : right);

            // Previous states are stored last, after every edge check has used the old values.
            _wasGripLeft = gripLeft;
            _wasGripRight = gripRight;
            _wasBLeft = bLeft;
            _wasBRight = bRight;
        }

        /// <summary>
        /// Returns true for trackpad or menu on Vive-type controllers and for the secondary button
        /// on others. A Vive controller falls back to the secondary button only when the Vive check
        /// throws.
        /// </summary>
        private static bool BDown(HVRController c)
        {
            try
            {
                if (c.ControllerType == HVRControllerType.Vive)
                {
                    return c.TrackpadButtonState.Active || c.MenuButtonState.Active;
                }
            }
            catch {}
            try { return c.SecondaryButtonState.Active; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when any grabber's HeldObject or GrabbedTarget is held and active in the
        /// hierarchy. If the lookup throws, it returns false and _hands stays null, so the next
        /// call searches again.
        /// </summary>
        private bool HandsBusy()
        {
            if (_hands == null)
            {
                try { _hands = UnityEngine.Object.FindObjectsOfType<HVRHandGrabber>(); }
                catch { return false; }
            }
            if (_hands == null) return false;
            for (int i = 0; i < _hands.Length; i++)
            {
                var hand = _hands[i];
                if (hand == null) continue;
                try
                {
                    var held = hand.HeldObject;
                    if (held != null && held.IsBeingHeld && held.gameObject.activeInHierarchy) return true;
                }
                catch {}
                try
                {
                    var grab = hand.GrabbedTarget;
                    if (grab != null && grab.IsBeingHeld && grab.gameObject.activeInHierarchy) return true;
                }
                catch {}
            }
            return false;
        }

        private void StartGesture(bool left)
        {
            // Zeroing the timer makes OnUpdate apply the gun pose in the same frame.
            _poseTimer = 0f;
            if (left) _leftGesture = true; else _rightGesture = true;
            // Without a poser only the flag is set. OnUpdate completes the gesture when the poser
            // is found.
            if (_poser == null) return;
            if (left)
            {
                try { _savedLeft = _poser.GetHandPoseInfo(true); } catch {}
                _gunLeft = BuildGun(true);
            }
            else
            {
                try { _savedRight = _poser.GetHandPoseInfo(false); } catch {}
                _gunRight = BuildGun(false);
            }
            Write("gesture on " + (left ? "left" : "right"));
        }

        /// <summary>
        /// Clears the flag and restores the pose saved at gesture start, if one was captured. With
        /// no poser only the flag and log change.
        /// </summary>
        private void StopGesture(bool left)
        {
            if (left) _leftGesture = false; else _rightGesture = false;
            if (_poser != null)
            {
                if (left)
                {
                    try { if (_savedLeft != null) _poser.SetHandPose(_savedLeft, true); } catch {}
                }
                else
                {
                    try { if (_savedRight != null) _poser.SetHandPose(_savedRight, false); } catch {}
                }
            }
            Write("gesture off " + (left ? "left" : "right"));
        }

        /// <summary>
        /// Uses the controller's ray to find targets, then kills, fractures, pushes, queues
        /// cleanups and plays effects for each one.
        /// </summary>
        private void Shoot(HVRController c)
        {
            float now = Time.realtimeSinceStartup;
            // Rejected presses do not update _lastShot. With a 0.2 s cooldown and a shot at 10.0,
            // a press at 10.15 returns and one at 10.25 fires.
            if (now - _lastShot < _cooldown.Value) return;
            _lastShot = now;

            Vector3 origin;
            Vector3 dir;
            // Aims from the controller transform and falls back to the main camera if that access
            // throws. With no camera, the shot is dropped after the cooldown is consumed.
            try
            {
                origin = c.transform.position;
                dir = c.transform.forward;
            }
            catch
            {
                var cam = Camera.main;
                if (cam == null) return;
                origin = cam.transform.position;
                dir = cam.transform.forward;
            }

            // Between 1 and 6 targets: a setting of 0 gives 1 and 9 gives 6.
            int limit = Mathf.Clamp(_targets.Value, 1, 6);
            var targets = FindTargets(origin, dir, limit);
            // If the controller ray finds nothing, the head gaze is tried. origin and dir still
            // hold the controller ray for the push and impact below.
            if (targets.Count == 0)
            {
                var cam = Camera.main;
                if (cam != null)
                {
                    targets = FindTargets(cam.transform.position, cam.transform.forward, limit);
                }
            }

            for (int i = 0; i < targets.Count; i++)
            {
                var enemy = targets[i];
                if (enemy == null) continue;

                // Fractures 0 to 10 parts per enemy. Zero skips fracturing but still damages and
                // pushes.
                int want = Mathf.Clamp(_parts.Value, 0, 10);
                int done = 0;
                // Rigidbodies under fractured parts get the full push share in PushEnemy.
                // chunkRoots lists where PushChunks looks for a Chunks child.
                var brokenBodies = new HashSet<Rigidbody>();
                var chunkRoots = new List<Transform>();
                if (want > 0)
                {
                    var cuts = enemy.GetComponentsInChildren<SliceOnInputCustom>(true);
                    var list = new List<SliceOnInputCustom>();
                    if (cuts != null)
                    {
                        for (int k = 0; k < cuts.Length; k++)
                        {
                            var cut = cuts[k];
                            if (cut == null) continue;
                            if (_keepHead.Value && IsHead(cut.gameObject.name)) continue;
                            list.Add(cut);
                        }
                    }
                    // Sorting ascending by BodyScore puts torso parts (0) before limbs (1) and
                    // everything else (2). Only the first want entries that fracture without
                    // throwing count toward done.
                    list.Sort((a, b) => BodyScore(a.gameObject.name).CompareTo(BodyScore(b.gameObject.name)));
                    for (int k = 0; k < list.Count && done < want; k++)
                    {
                        var cut = list[k];
                        try
                        {
                            var bodies = cut.GetComponentsInChildren<Rigidbody>(true);
                            if (bodies != null)
                            {
                                for (int b = 0; b < bodies.Length; b++)
                                {
                                    if (bodies[b] != null) brokenBodies.Add(bodies[b]);
                                }
                            }
                            var transfer = cut.GetComponentInParent<TransferJointsOnFractureCustom>();
                            if (transfer != null) transfer.DistanceTolerance = 0f;
                            // The root is the cut's grandparent, or the cut itself when it lacks
                            // two ancestors. Contains keeps roots unique when several cuts share
                            // one.
                            var root = cut.transform.parent != null && cut.transform.parent.parent != null ? cut.transform.parent.parent : cut.transform;
                            if (root != null && !chunkRoots.Contains(root)) chunkRoots.Add(root);
                            cut.ForceFracture();
                            done++;
                        }
                        catch (Exception e) { Write("fracture failed " + e.Message); }
                    }
                }

                // The upper chest position, or the enemy's own position without one, is used for
                // damage, cleanup and impact.
                Vector3 spine = enemy.upperChest != null ? enemy.upperChest.transform.position : enemy.transform.position;
                try
                {
                    float hp = enemy.StickStartHealth;
                    // Damage is at least 220, or 1.5 times the starting health: 100 gives 220 and
                    // 200 gives 300. Half of that is then applied again as general damage.
                    float dmg = Mathf.Max(220f, hp * 1.5f);
                    enemy.HitByBullet(spine, dmg, false);
                    enemy.ReceivedGeneralDamage(dmg * 0.5f, StickHealth.DamageType.RifleRebound, "torso", null);
                    Write("killed " + enemy.gameObject.name + " parts=" + done);
                }
                catch (Exception e) { Write("damage failed " + e.Message); }

                // The ragdoll push waits 0.12 s and the chunk push one frame, so both run after
                // the fracture and damage above.
                MelonCoroutines.Start(PushDelayed(enemy, dir, brokenBodies));
                if (chunkRoots.Count > 0)
                {
                    MelonCoroutines.Start(PushChunks(chunkRoots, dir));
                }

                // Two cleanup passes at 0.25 s and 0.9 s after the shot remove debris that appears
                // at different times.
                _cleanups.Add(new Cleanup { pos = spine, at = now + 0.25f });
                _cleanups.Add(new Cleanup { pos = spine, at = now + 0.9f });

                if (_impact.Value) Impact(spine, origin);
            }

            if (targets.Count == 0) Write("bang miss");

            // The sound plays for every shot that passes the cooldown, hit or miss.
            if (_soundReady && Mci.Play("makima_bang")) Write("sound play");
            else if (_soundReady) Write("sound play failed " + Mci.LastError);
        }

        /// <summary>
        /// WaitForSeconds counts scaled game time, unlike the realtime used elsewhere in this
        /// class.
        /// </summary>
        private static System.Collections.IEnumerator PushDelayed(StickHealth enemy, Vector3 dir, HashSet<Rigidbody> broken)
        {
            yield return new WaitForSeconds(0.12f);
            PushEnemy(enemy, dir, broken);
        }

        /// <summary>
        /// The push speed is clamped to 0..12 m/s, and 12% of it is added upward. With PushBack 2
        /// and a level forward aim, the impulse is (0, 0.24, 2). Fractured bodies get all of it;
        /// others get 0.4 of it, which is (0, 0.096, 0.8).
        /// </summary>
        private static void PushEnemy(StickHealth enemy, Vector3 dir, HashSet<Rigidbody> broken)
        {
            float speed = Mathf.Clamp(_push.Value, 0f, 12f);
            if (speed <= 0f) return;
            try
            {
                var bodies = enemy.GetComponentsInChildren<Rigidbody>(true);
                if (bodies == null) return;
                Vector3 impulse = dir.normalized * speed;
                impulse.y += speed * 0.12f;
                int applied = 0;
                for (int i = 0; i < bodies.Length; i++)
                {
                    var body = bodies[i];
                    if (body == null || body.isKinematic) continue;
                    float share = broken != null && broken.Contains(body) ? 1f : 0.4f;
                    // VelocityChange ignores mass, so light and heavy bodies get the same speed
                    // change.
                    body.AddForce(impulse * share, ForceMode.VelocityChange);
                    applied++;
                }
                Write("push rbs=" + bodies.Length + " applied=" + applied);
            }
            catch (Exception e) { Write("push failed " + e.Message); }
        }

        /// <summary>
        /// Runs one frame after the shot and gives every non-kinematic body under each root's
        /// Chunks child the full impulse. The speed cap here is 10 m/s.
        /// </summary>
        private static System.Collections.IEnumerator PushChunks(List<Transform> roots, Vector3 dir)
        {
            yield return null;
            float speed = Mathf.Clamp(_push.Value, 0f, 10f);
            if (speed <= 0f) yield break;
            Vector3 impulse = dir.normalized * speed;
            impulse.y += speed * 0.12f;
            for (int r = 0; r < roots.Count; r++)
            {
                var root = roots[r];
                if (root == null) continue;
                var chunks = root.Find("Chunks");
                if (chunks == null) continue;
                var bodies = chunks.GetComponentsInChildren<Rigidbody>(true);
                if (bodies == null) continue;
                for (int i = 0; i < bodies.Length; i++)
                {
                    var body = bodies[i];
                    if (body == null || body.isKinematic) continue;
                    body.AddForce(impulse, ForceMode.VelocityChange);
                }
            }
        }

        /// <summary>
        /// Flashes the screen, then scatters twelve thin dark-red stretched spheres within 0.12 m
        /// of the hit, each fading over 0.75 s.
        /// </summary>
        private void Impact(Vector3 point, Vector3 origin)
        {
            ScreenFlicker();
            try
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader == null) shader = Shader.Find("Universal Render Pipeline/Unlit");
                // With neither shader, no globs are made, but the flash has already run.
                if (shader == null) return;

                for (int i = 0; i < 12; i++)
                {
                    var glob = MakeSphere(shader, new Color(0.3f, 0.01f, 0.01f, 0.85f));
                    glob.transform.position = point + UnityEngine.Random.insideUnitSphere * 0.12f;
                    glob.transform.localScale = new Vector3(0.012f, UnityEngine.Random.Range(0.08f, 0.24f), 0.012f);
                    glob.transform.rotation = UnityEngine.Random.rotation;
                    MelonCoroutines.Start(Fade(glob, 0.75f));
                }
            }
            catch (Exception e) { Write("impact failed " + e.Message); }
        }

        /// <summary>
        /// Places a red quad 0.25 m in front of the main camera and starts a new flicker on it. The
        /// quad is created once and parented to the camera.
        /// </summary>
        private void ScreenFlicker()
        {
            try
            {
                var cam = Camera.main;
                if (cam == null) return;

                if (_flash == null)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (shader == null) return;
                    var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                    quad.transform.SetParent(cam.transform, false);
                    quad.transform.localPosition = new Vector3(0f, 0f, 0.25f);
                    quad.transform.localRotation = Quaternion.identity;
                    _flashMat = new Material(shader);
                    // The flash starts fully transparent. The newest FlickerRoutine alone drives
                    // its alpha and hides it at the end.
                    _flashMat.color = new Color(0.28f, 0f, 0f, 0f);
                    quad.GetComponent<Renderer>().material = _flashMat;
                    _flash = quad;
                }

                // height is the full visible height at 0.25 m, which is 0.5 × tan(fov/2). At 60°,
                // tan 30° ≈ 0.577, so height ≈ 0.289 m and the quad is about 0.40 m tall after the
                // 1.4 margin. A field of view of 1 or less is treated as 60.
                float fov = cam.fieldOfView > 1f ? cam.fieldOfView : 60f;
                float height = 0.5f * Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
                _flash.transform.localScale = new Vector3(height * cam.aspect * 1.4f, height * 1.4f, 1f);
                _flash.SetActive(true);
                // Incrementing before the start gives this routine the newest id, so earlier
                // routines exit on their next step.
                MelonCoroutines.Start(FlickerRoutine(++_flashId));
            }
            catch (Exception e) { Write("flicker failed " + e.Message); }
        }

        /// <summary>
        /// Alpha is 0.5 × (1 − life) × pulse, where pulse swings between 0 and 1 at 95 rad/s. At t
        /// = 0.17 s, life is 0.5, so alpha peaks at 0.25. A routine that exits early skips the
        /// hiding below and leaves it to the newer one.
        /// </summary>
        private System.Collections.IEnumerator FlickerRoutine(int id)
        {
            const float dur = 0.34f;
            float t = 0f;
            while (_flashMat != null && t < dur)
            {
                // A newer flash has taken over the shared overlay, so this one stops touching it.
                if (id != _flashId) yield break;
                t += Time.unscaledDeltaTime;
                float life = Mathf.Clamp01(t / dur);
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * 95f);
                var c = _flashMat.color;
                c.a = 0.5f * (1f - life) * pulse;
                _flashMat.color = c;
                yield return null;
            }
            if (_flashMat != null)
            {
                var c = _flashMat.color;
                c.a = 0f;
                _flashMat.color = c;
            }
            if (_flash != null) _flash.SetActive(false);
        }

        /// <summary>
        /// Builds a sphere with its collider removed and its own material in the given colour.
        /// </summary>
        private static GameObject MakeSphere(Shader shader, Color color)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            var mat = new Material(shader);
            mat.color = color;
            go.GetComponent<Renderer>().material = mat;
            return go;
        }

        /// <summary>
        /// Fades alpha linearly from 0.85 to 0 over dur seconds of unscaled time, then destroys the
        /// object. The loop ends early if the object is destroyed elsewhere.
        /// </summary>
        private static System.Collections.IEnumerator Fade(GameObject go, float dur)
        {
            float t = 0f;
            while (go != null && t < dur)
            {
                t += Time.unscaledDeltaTime;
                float life = Mathf.Clamp01(t / dur);
                var mat = go.GetComponent<Renderer>().material;
                var c = mat.color;
                c.a = 0.85f * (1f - life);
                mat.color = c;
                yield return null;
            }
            if (go != null)
            {
                // The material was made for this glob alone and is not freed with it.
                UnityEngine.Object.Destroy(go.GetComponent<Renderer>().material);
                UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Counts a transform as the player's when its root matches the root of the player's head,
        /// pelvis or upper chest. A null transform or a throwing lookup gives false.
        /// </summary>
        private static bool IsPlayer(Transform t)
        {
            var root = t == null ? null : t.root;
            if (root == null) return false;
            try
            {
                var head = PlayerStaticReferences.playerHeadStatic;
                var pelvis = PlayerStaticReferences.playerHexaPelvisStatic;
                var chest = PlayerStaticReferences.playerUpperChestStatic;
                if (head != null && head.transform.root == root) return true;
                if (pelvis != null && pelvis.transform.root == root) return true;
                if (chest != null && chest.transform.root == root) return true;
            }
            catch {}
            return false;
        }

        /// <summary>
        /// Case-insensitive substring match, so any name containing these words counts. A null name
        /// becomes empty and gives false.
        /// </summary>
        private static bool IsHead(string name)
        {
            string lower = name == null ? "" : name.ToLowerInvariant();
            return lower.Contains("head") || lower.Contains("jaw") || lower.Contains("neck") || lower.Contains("skull") || lower.Contains("brain");
        }

        /// <summary>
        /// The first matching group wins: "Pelvis" scores 0, "LeftUpperArm" or "Forearm" score 1,
        /// and "Hand" scores 2.
        /// </summary>
        private static int BodyScore(string name)
        {
            string s = name == null ? "" : name.ToLowerInvariant();
            if (s.Contains("upperchest") || s.Contains("middlechest") || s.Contains("chest") || s.Contains("pelvis")) return 0;
            if (s.Contains("shoulder") || s.Contains("elbow") || s.Contains("hip") || s.Contains("knee") || s.Contains("arm") || s.Contains("leg")) return 1;
            return 2;
        }

        /// <summary>
        /// Keeps live, active, non-player enemies whose aim point is 0.5 m to the clamped range
        /// away and within the cone angle of dir. Cone is clamped to 5..120° and range to 2..40 m.
        /// The result is sorted by Score and cut to limit.
        /// </summary>
        private static List<StickHealth> FindTargets(Vector3 origin, Vector3 dir, int limit)
        {
            var result = new List<StickHealth>();
            StickHealth[] all;
            try { all = UnityEngine.Object.FindObjectsOfType<StickHealth>(); }
            catch { return result; }
            if (all == null) return result;

            float cone = Mathf.Clamp(_cone.Value, 5f, 120f);
            float maxDist = Mathf.Clamp(_range.Value, 2f, 40f);
            for (int i = 0; i < all.Length; i++)
            {
                var enemy = all[i];
                if (enemy == null) continue;
                try { if (enemy.isDead) continue; }
                catch { continue; }
                var go = enemy.gameObject;
                if (go == null || !go.activeInHierarchy) continue;
                // The player's own rig carries health too and is never a target.
                if (IsPlayer(enemy.transform)) continue;
                // The aim point is the upper chest, or 1 m above the enemy's root without one.
                // Score uses the same point.
                Vector3 p = enemy.upperChest != null ? enemy.upperChest.transform.position : enemy.transform.position + Vector3.up;
                Vector3 to = p - origin;
                float dist = to.magnitude;
                if (dist < 0.5f || dist > maxDist) continue;
                // The cone value is the largest allowed angle from the aim line, so the full cone
                // is twice as wide.
                if (Vector3.Angle(dir, to) > cone) continue;
                result.Add(enemy);
            }

            result.Sort((a, b) => Score(a, origin, dir).CompareTo(Score(b, origin, dir)));
            if (result.Count > limit) result.RemoveRange(limit, result.Count - limit);
            return result;
        }

        /// <summary>
        /// Each degree off-axis weighs like 2 m of distance. An enemy at 10° and 5 m scores 25, and
        /// one at 2° and 20 m scores 24, so the second is picked first.
        /// </summary>
        private static float Score(StickHealth e, Vector3 origin, Vector3 dir)
        {
            Vector3 p = e.upperChest != null ? e.upperChest.transform.position : e.transform.position + Vector3.up;
            Vector3 to = p - origin;
            return Vector3.Angle(dir, to) * 2f + to.magnitude;
        }

        /// <summary>
        /// Destroys any collider's GameObject, trigger colliders included, on any layer within
        /// CleanRadius whose lowercase name contains one of the listed words.
        /// </summary>
        private static void CleanArea(Vector3 pos)
        {
            var cols = Physics.OverlapSphere(pos, CleanRadius, -1, QueryTriggerInteraction.Collide);
            if (cols == null) return;
            for (int i = 0; i < cols.Length; i++)
            {
                var col = cols[i];
                if (col == null) continue;
                var go = col.gameObject;
                if (go == null) continue;
                string n = go.name.ToLowerInvariant();
                bool wanted = n.Contains("bone") || n.Contains("lung") || n.Contains("rib") || n.Contains("spine") ||
                              n.Contains("heart") || n.Contains("intest") || n.Contains("organ") || n.Contains("gib") ||
                              n.Contains("chunk") || n.Contains("meat");
                if (!wanted) continue;
                try { UnityEngine.Object.Destroy(go); }
                catch {}
            }
        }

        /// <summary>
        /// Builds a gun pose from fixed wrist and joint values, with three joints per finger. The
        /// joint data is for the left hand and is mirrored for the right in Fingers. Thumb and
        /// index keep identity joint rotations apart from the first-joint override.
        /// </summary>
        private static HandPoseScriptableObject.HandPoseInfo BuildGun(bool left)
        {
            var pose = new HandPoseScriptableObject.HandPoseInfo();
            // The two hands differ only by the sign of the wrist's y offset and by the rotation
            // below.
            pose.Position = left ? new Vector3(-0.0279f, 0.0175f, 0.00724f) : new Vector3(-0.0279f, -0.0175f, 0.00724f);
            pose.Rotation = left
                ? new Quaternion(0.040165648f, 0.9991931f, 0f, 0f)
                : new Quaternion(0.9991931f, 0.040165816f, 0f, 0f);

            pose.thumb = Fingers(left, new[]
            {
                FP(-0.03259473f, 0.0518627f, -0.008608547f, 0f, 0f, 0f, 1f),
                FP(0f, 0.045742195f, 0f, 0f, 0f, 0f, 1f),
                FP(0f, 0.027400132f, 0f, 0f, 0f, 0f, 1f)
            }, true);
            pose.index = Fingers(left, new[]
            {
                FP(-0.031258326f, 0.12521929f, -0.003754848f, 0f, 0f, 0f, 1f),
                FP(0f, 0.043675978f, 0f, 0f, 0f, 0f, 1f),
                FP(0f, 0.027745081f, 0f, 0f, 0f, 0f, 1f)
            }, true);
            pose.middle = Fingers(left, new[]
            {
                FP(-0.006011055f, 0.12648933f, -0.002649093f, -0.3350919f, 0.057484f, 0.018019635f, 0.9402576f),
                FP(0f, 0.043860327f, 0f, -0.8411177f, -0.081291616f, -0.011385806f, 0.53458685f),
                FP(0f, 0.029505944f, 0f, -0.36574444f, -0.0006953964f, 0.0016604064f, 0.9307136f)
            }, false);
            pose.ring = Fingers(left, new[]
            {
                FP(0.019194486f, 0.11851998f, -0.0075068665f, -0.13339598f, 0.040700037f, -0.027158575f, 0.9898543f),
                FP(0f, 0.042655714f, 0f, -0.79596865f, -0.026593337f, 0.01567548f, 0.6045503f),
                FP(0f, 0.027702337f, 0f, -0.5070016f, 0.013429092f, -0.020570865f, 0.861595f)
            }, false);
            pose.pinky = Fingers(left, new[]
            {
                FP(0.035965066f, 0.1098181f, -0.011605551f, -0.03384376f, -0.02293814f, 0.093499236f, -0.9947795f),
                FP(0f, 0.032479797f, 0f, -0.6277896f, -0.02034522f, 0.006189446f, 0.77809244f),
                FP(0f, 0.02165052f, 0f, -0.46473768f, 0.012816161f, -0.010871737f, 0.88528895f)
            }, false);
            return pose;
        }

        /// <summary>
        /// Copies the joints into the interop struct array the pose fields need, mirroring them for
        /// the right hand. For the gun fingers, the first joint's rotation is replaced by 60° about
        /// Z, or −60° for the right hand.
        /// </summary>
        private static Il2CppStructArray<HandPoseScriptableObject.FingerPoseInfo> Fingers(bool left, HandPoseScriptableObject.FingerPoseInfo[] src, bool gun)
        {
            var arr = new Il2CppStructArray<HandPoseScriptableObject.FingerPoseInfo>(src.Length);
            for (int i = 0; i < src.Length; i++)
            {
                var f = Mirror(src[i], left);
                if (gun && i == 0)
                {
                    f.rotation = Quaternion.Euler(0f, 0f, left ? 60f : -60f);
                }
                arr[i] = f;
            }
            return arr;
        }

        private static HandPoseScriptableObject.FingerPoseInfo FP(float px, float py, float pz, float rx, float ry, float rz, float rw)
        {
            return new HandPoseScriptableObject.FingerPoseInfo
            {
                position = new Vector3(px, py, pz),
                rotation = new Quaternion(rx, ry, rz, rw)
            };
        }

        /// <summary>
        /// Reflects a left-hand joint across the YZ plane by negating position x and the rotation's
        /// y and z. A left-hand joint is returned unchanged.
        /// </summary>
        private static HandPoseScriptableObject.FingerPoseInfo Mirror(HandPoseScriptableObject.FingerPoseInfo f, bool left)
        {
            if (left) return f;
            return new HandPoseScriptableObject.FingerPoseInfo
            {
                position = new Vector3(-f.position.x, f.position.y, f.position.z),
                rotation = new Quaternion(f.rotation.x, -f.rotation.y, -f.rotation.z, f.rotation.w)
            };
        }

        /// <summary>
        /// Prefixes each line with the local time. Any write failure is ignored.
        /// </summary>
        private static void Write(string s)
        {
            try { File.AppendAllText(LogPath, "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + s + "\n"); }
            catch {}
        }
    }
}
