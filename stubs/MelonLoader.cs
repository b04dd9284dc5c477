// Stand-in for MelonLoader, the game's mod loader, not a rebuilt loader: the mod's base class and
// its registration attribute, preferences kept in UserData/MelonPreferences.cfg of the game's folder
// (the working directory), and coroutines that the host steps each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    // The loader creates the mod through the type that this assembly attribute names.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; }
    }

    public static class MelonPreferences
    {
        internal static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category(identifier);
    }

    // The file holds "[Category]" lines, each followed by "Entry = value" lines.
    public sealed class MelonPreferences_Category
    {
        private readonly string _id;
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<(string id, Func<object> value)> _entries = new List<(string, Func<object>)>();

        internal MelonPreferences_Category(string identifier)
        {
            _id = identifier;
            if (!File.Exists(MelonPreferences.FilePath)) return;
            string section = null;
            foreach (var raw in File.ReadAllLines(MelonPreferences.FilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == _id && eq > 0) _saved[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        // A value the file already holds wins over the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name, string description)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (_saved.TryGetValue(identifier, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            _entries.Add((identifier, () => entry.Value));
            return entry;
        }

        public void SaveToFile()
        {
            var lines = new List<string> { "[" + _id + "]" };
            foreach (var (id, value) in _entries)
                lines.Add(id + " = " + string.Format(CultureInfo.InvariantCulture, "{0}", value()).ToLowerInvariant());
            Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
            File.WriteAllLines(MelonPreferences.FilePath, lines);
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public IEnumerator body;
            public float since, wait;
        }

        private static readonly List<Routine> running = new List<Routine>();

        // Runs the coroutine to its first yield.
        public static object Start(IEnumerator routine)
        {
            var r = new Routine { body = routine };
            if (Advance(r)) running.Add(r);
            return routine;
        }

        // The host calls this once a frame, after the mod's OnUpdate: each coroutine resumes the
        // frame after a "yield return null", and once its time has passed after a WaitForSeconds.
        public static void Step()
        {
            foreach (var r in running.ToArray())
            {
                float now = Time.realtimeSinceStartup;
                if (now > r.since && now - r.since >= r.wait && !Advance(r)) running.Remove(r);
            }
        }

        private static bool Advance(Routine r)
        {
            if (!r.body.MoveNext()) return false;
            r.since = Time.realtimeSinceStartup;
            r.wait = r.body.Current is WaitForSeconds w ? w.seconds : 0f;
            return true;
        }
    }
}
