// Stand-in for the BepInEx plugin loader: the plugin base class and attribute, paths and a console log source.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        Logging.ManualLogSource m_logger;
        protected Logging.ManualLogSource Logger =>
            m_logger ??= new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        /// <summary>
        /// Writes each entry straight to standard output and flushes it, unlike BepInEx, which
        /// passes entries to its registered log listeners.
        /// </summary>
        void Log(string level, object data) { Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}"); Console.Out.Flush(); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration { internal class Placeholder { } }
