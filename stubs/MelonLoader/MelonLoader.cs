/*
 * Stand-in for the MelonLoader mod loader: the MelonMod base class with its callbacks, logger and
 * Harmony instance, MelonLogger, MelonInfoAttribute, and MelonHost, which loads every mod
 * assembly of a Mods folder once, creates each [assembly: MelonInfo] type, calls
 * OnInitializeMelon, and hands scene loads, frames and quit to every mod.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    public static class MelonLogger
    {
        /// <summary>Log lines go to standard output as [HH:mm:ss.fff] [ModName] text.</summary>
        internal static void Write(string source, string level, string text)
        {
            var prefix = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [" + source + "] ";
            Console.Out.WriteLine(prefix + (level == null ? "" : "[" + level + "] ") + text);
            Console.Out.Flush();
        }

        /// <summary>The name of the nearest mod on the call stack; frames of Harmony's patched copies are passed over.</summary>
        private static string Source()
        {
            foreach (var frame in new System.Diagnostics.StackTrace().GetFrames())
            {
                var assembly = frame.GetMethod()?.DeclaringType?.Assembly;
                if (assembly?.GetCustomAttribute<MelonInfoAttribute>() != null) return MelonHost.NameOf(assembly);
            }
            return "MelonLoader";
        }

        public static void Msg(string text) => Write(Source(), null, text);
        public static void Warning(string text) => Write(Source(), "WARNING", text);
        public static void Error(string text) => Write(Source(), "ERROR", text);

        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Warning(string text) => Write(_name, "WARNING", text);
        }
    }

    /// <summary>The loading and calling that MelonLoader does inside the game process.</summary>
    public static class MelonHost
    {
        private static readonly List<(MelonMod Mod, MelonInfoAttribute Info)> s_mods = new();

        internal static string NameOf(Assembly assembly) => assembly.GetCustomAttribute<MelonInfoAttribute>().Name;

        /// <summary>Loads every assembly of the folder before any mod starts, then starts each MelonInfo type.</summary>
        public static void LoadMods(string modsFolder)
        {
            var assemblies = new List<Assembly>();
            if (Directory.Exists(modsFolder))
                foreach (var file in Directory.GetFiles(modsFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
                {
                    var assembly = Assembly.LoadFrom(file);
                    if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
                }
            foreach (var assembly in assemblies)
            {
                var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
                if (info == null) { MelonLogger.Write("MelonLoader", "WARNING", "Keine MelonInfo: " + assembly.GetName().Name); continue; }
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                mod.HarmonyInstance = new Harmony(assembly.GetName().Name);
                s_mods.Add((mod, info));
                MelonLogger.Write("MelonLoader", null, info.Name + " v" + info.Version + " by " + info.Author);
            }
            foreach (var (mod, info) in s_mods.ToArray()) Call(info, mod.OnInitializeMelon);
        }

        public static void SceneWasLoaded(int buildIndex, string sceneName) { foreach (var (mod, info) in s_mods) Call(info, () => mod.OnSceneWasLoaded(buildIndex, sceneName)); }
        public static void Update() { foreach (var (mod, info) in s_mods) Call(info, mod.OnUpdate); }
        public static void LateUpdate() { foreach (var (mod, info) in s_mods) Call(info, mod.OnLateUpdate); }
        public static void GUI() { foreach (var (mod, info) in s_mods) Call(info, mod.OnGUI); }
        public static void Quit() { foreach (var (mod, info) in s_mods) Call(info, mod.OnDeinitializeMelon); }

        /// <summary>An exception from a mod is logged under its name and does not stop the others.</summary>
        private static void Call(MelonInfoAttribute info, Action callback)
        {
            try { callback(); }
            catch (Exception e) { MelonLogger.Write(info.Name, "ERROR", e.ToString()); }
        }
    }
}
