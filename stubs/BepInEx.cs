// Stand-in for BepInEx 6 (IL2CPP): the logger, the paths, the plugin attribute and the plugin
// base class, as MatchTablets and the host that loads it use them. The host sets the paths,
// makes the plugin and calls Load().
using System;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The BepInEx folder; the host sets it.</summary>
        public static string BepInExRootPath { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; this.Version = Version; }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }

    /// <summary>Writes "[Level:Source] message" lines to standard output.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        private void Log(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        public abstract void Load();

        /// <summary>Makes the component; the host's frames call its Update().</summary>
        public T AddComponent<T>() where T : MonoBehaviour => (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
    }
}
