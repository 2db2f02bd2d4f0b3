// Stand-in for MelonLoader: the mod base class and attribute, the logger, preferences kept in
// UserData/MelonPreferences.cfg as TOML, coroutines, and the loader's own part (Loader) that loads
// the mods, loads scenes and steps frames for the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Tomlet;
using Tomlet.Models;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string Description { get; internal set; }
        internal abstract object Boxed { get; }
        public abstract void ResetToDefault();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override object Boxed => Value;
        public override void ResetToDefault() => Value = DefaultValue;
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> entries = new();
        public string Identifier { get; internal set; }

        /// <summary>The entry takes the value the file already holds for it, else the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Description = description, Value = default_value, DefaultValue = default_value };
            TomlTable stored = MelonPreferences.Stored(Identifier);
            if (stored != null && stored.TryGetValue(identifier, out TomlValue v))
            {
                try { entry.Value = TomletMain.To<T>(v); }
                catch (Exception e) { Console.WriteLine($"[MelonPreferences] {Identifier}.{identifier} unreadable, default kept: {e.Message}"); }
            }
            entries.RemoveAll(x => x.Identifier == identifier);
            entries.Add(entry);
            return entry;
        }
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new();
        private static TomlDocument _file;
        internal static string Path;

        /// <summary>Reads the file the loader starts with; missing, it is written on the first Save.</summary>
        internal static void Load(string path)
        {
            Path = path;
            _categories.Clear();
            _file = File.Exists(path) ? TomlParser.ParseFile(path) : TomlDocument.CreateEmpty();
        }

        internal static TomlTable Stored(string category) =>
            _file != null && _file.TryGetValue(category, out TomlValue t) ? t as TomlTable : null;

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            MelonPreferences_Category cat = _categories.Find(c => c.Identifier == identifier);
            if (cat == null) _categories.Add(cat = new MelonPreferences_Category { Identifier = identifier });
            return cat;
        }

        public static void Save()
        {
            foreach (MelonPreferences_Category cat in _categories)
            {
                var table = new TomlTable();
                foreach (MelonPreferences_Entry e in cat.entries)
                {
                    // Floats go through their shortest text, so 0.3 is written as 0.3.
                    TomlValue v = e.Boxed is float f ? new TomlDouble(double.Parse(f.ToString("R"))) : TomletMain.ValueFrom(e.Boxed.GetType(), e.Boxed);
                    if (e.Description != null) v.Comments.PrecedingComment = e.Description;
                    table.PutValue(e.Identifier, v);
                }
                _file.PutValue(cat.Identifier, table);
            }
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, _file.SerializedValue);
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<(IEnumerator routine, float wake, int frame)> _running = new();
        private static int _frame;

        /// <summary>Runs the routine to its first yield at once, then resumes it on later frames.</summary>
        public static object Start(IEnumerator routine)
        {
            Resume(routine);
            return routine;
        }

        private static void Resume(IEnumerator routine)
        {
            if (!routine.MoveNext()) return;
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            _running.Add((routine, Time.time + wait, _frame));
        }

        /// <summary>Resumes, once per frame, each routine whose wait is over (null waits one frame).</summary>
        internal static void Tick()
        {
            _frame++;
            foreach (var r in _running.Where(r => r.frame < _frame && Time.time >= r.wake).ToList())
            {
                _running.Remove(r);
                Resume(r.routine);
            }
        }
    }

    /// <summary>
    /// The loader's own part, played for the host: loads the mods present in the game folder's Mods,
    /// starts them, loads scenes and steps frames.
    /// </summary>
    public static class Loader
    {
        private static readonly List<MelonMod> Mods = new();
        private static int _sceneIndex = -1;

        /// <summary>
        /// Loads every assembly in gameDir/Mods into the domain (libraries such as BoneLib and LabFusion
        /// included), then creates each mod that a MelonInfo names, applies its Harmony patches and calls
        /// OnInitializeMelon, then OnLateInitializeMelon on all of them.
        /// </summary>
        public static void Start(string gameDir)
        {
            MelonPreferences.Load(System.IO.Path.Combine(gameDir, "UserData", "MelonPreferences.cfg"));
            var assemblies = Directory.GetFiles(System.IO.Path.Combine(gameDir, "Mods"), "*.dll").OrderBy(f => f)
                .Select(Assembly.LoadFrom).ToList();
            foreach (Assembly asm in assemblies)
            {
                var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) continue;
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                Console.WriteLine($"[MelonLoader] {info.Name} v{info.Version} by {info.Author}");
                new HarmonyLib.Harmony(asm.FullName).PatchAll(asm);
                Mods.Add(mod);
                mod.OnInitializeMelon();
            }
            foreach (MelonMod mod in Mods) mod.OnLateInitializeMelon();
        }

        /// <summary>Destroys the old scene's objects, lets build make the new ones, then tells the mods.</summary>
        public static void LoadScene(string name, Action build)
        {
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
                if (go.transform.parent == null) UnityEngine.Object.Destroy(go);
            build();
            _sceneIndex++;
            foreach (MelonMod mod in Mods) mod.OnSceneWasInitialized(_sceneIndex, name);
        }

        /// <summary>One frame: the clock moves on, the mods update, then the coroutines resume.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (MelonMod mod in Mods) mod.OnUpdate();
            MelonCoroutines.Tick();
        }

        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += deltaTime) Step(deltaTime);
        }
    }
}
