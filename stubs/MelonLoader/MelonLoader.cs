// Stand-in for MelonLoader's API: only the members that the mods here call. Log lines go to the
// console. Launcher.cs beside it loads the mods and runs them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MelonLoader
{
    /// <summary>
    /// Writes only to the console with no time stamp, unlike MelonLoader, which also stamps each
    /// line with the time and writes it to its log file.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        internal static readonly List<MelonBase> Melons = new List<MelonBase>();

        public static ReadOnlyCollection<MelonBase> RegisteredMelons => Melons.AsReadOnly();

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) { _name = name; }

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [WARNING] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [ERROR] {text}");
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string GameRootDirectory { get; internal set; }
        public static string ModsDirectory { get; internal set; }
        public static string UserDataDirectory { get; internal set; }
    }
}
