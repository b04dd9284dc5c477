using System;
using System.IO;
using System.Linq;
using Il2CppActiveRagdoll;
using MelonLoader;
using UnityEngine;
using static MakimaBang.Example.Host;

namespace MakimaBang.Example
{
    /// <summary>
    /// This plays the game for a few seconds in its folder beside the program: the player makes the
    /// finger gun with the right hand and fires twice, once more inside the cooldown, then lets go.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Directory.SetCurrentDirectory(Path.Combine(AppContext.BaseDirectory, "Game"));
            foreach (var old in Directory.GetFiles(".", "*makima_bang.log")) File.Delete(old);
            UnityEngine.SceneManagement.SceneManager.LoadScene("Arena");
            var rig = Player();
            var enemies = new[] { Enemy("Near", 0.5f, 5f), Enemy("Far", -2f, 9f), Enemy("Aside", 6f, 2f) };
            var mod = Start();

            Frames(mod, 0.5f);
            rig.Right.GripButtonState.Active = true;
            Frames(mod, 0.1f);
            Console.WriteLine("grip held: " + Pose(rig));
            // The first and third presses fire; the second, 0.12 s after the first, falls inside the cooldown.
            foreach (float wait in new[] { 0.06f, 0.7f })
            {
                Press(mod, rig);
                Frames(mod, wait);
            }
            Press(mod, rig);
            rig.Right.GripButtonState.Active = false;
            Frames(mod, 1.5f);
            Console.WriteLine("grip released: " + Pose(rig));
            mod.OnApplicationQuit();

            foreach (var e in enemies)
            {
                var parts = e.GetComponentsInChildren<Il2Cpp.SliceOnInputCustom>(true);
                Console.WriteLine(e.gameObject.name + ": health " + e.health + (e.isDead ? ", dead" : ", alive") +
                    ", torn [" + string.Join(", ", parts.Where(p => p.fractured).Select(p => p.gameObject.name)) + "]" +
                    ", velocities " + string.Join(" ", e.GetComponentsInChildren<Rigidbody>(true).Select(b => b.gameObject.name + b.velocity)));
            }
            var gore = UnityEngine.Object.FindObjectsOfType<Collider>().Select(c => c.gameObject.name + c.transform.position);
            Console.WriteLine("gore left: " + string.Join(", ", gore));
            Console.WriteLine("settings: " + Path.GetFullPath("UserData/MelonPreferences.cfg"));
            Console.WriteLine("mod's log:\n" + Log());
        }

        // B is the secondary button on this controller; the press lasts three frames.
        private static void Press(MelonMod mod, Rig rig)
        {
            rig.Right.SecondaryButtonState.Active = true;
            Frames(mod, 0.06f);
            rig.Right.SecondaryButtonState.Active = false;
        }

        // The Z angle of each hand's index base joint: 0 open, +60 left gun, -60 right gun.
        private static string Pose(Rig rig)
        {
            string Angle(bool left)
            {
                var q = rig.Poser.GetHandPoseInfo(left).index[0].rotation;
                return MathF.Round(2f * MathF.Atan2(q.z, q.w) * Mathf.Rad2Deg) + "°";
            }
            return "left index " + Angle(true) + ", right index " + Angle(false);
        }
    }
}
