// Stand-in for MelonLoader, the mod loader that loads ThrowAssist into the game: the mod base class, the
// logger, the preferences (held in memory; the real loader keeps them in its settings file) and the
// assembly registration that a loader reads. Only what ThrowAssist and its host call.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        /// <summary>The mod's logger, set by the loader before OnInitializeMelon.</summary>
        public MelonLogger.Instance LoggerInstance { get; set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public static class MelonLogger
    {
        /// <summary>Writes a mod's lines to the console, behind the mod's name.</summary>
        public class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string txt) => Console.WriteLine("[" + _name + "] " + txt);
            public void Error(string txt) => Console.WriteLine("[" + _name + "] [ERROR] " + txt);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonPreferences
    {
        private static readonly Dictionary<string, object> Entries = new Dictionary<string, object>();

        /// <summary>Creates the entry with its default value; a new entry replaces one of the same name.</summary>
        public static MelonPreferences_Entry<T> CreateEntry<T>(string category, string identifier, T default_value,
            string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            Entries[category + "/" + identifier] = entry;
            return entry;
        }

        public static MelonPreferences_Entry<T> GetEntry<T>(string category, string identifier) =>
            Entries.TryGetValue(category + "/" + identifier, out var entry) ? entry as MelonPreferences_Entry<T> : null;
    }

    /// <summary>Names the mod class of an assembly, and the mod's name, version and author.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    /// <summary>The game a mod is for; without a name, any game.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonGameAttribute : Attribute { }
}
