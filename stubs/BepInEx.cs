// Stand-in for BepInEx 6 and its IL2CPP loader, which can't be had here: only what the plug-in calls.
using System;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The GUID and version are dropped in this stub, unlike BepInEx, which keeps them as GUID
        /// and Version properties.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) => Name = name;
        public string Name { get; }
    }

    // Set by the host before it loads the plug-in.
    public static class Paths
    {
        public static string GameRootPath { get; set; } = "";
        public static string PluginPath { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;
        public ManualLogSource(string sourceName) => _sourceName = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{_sourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();
        public T AddComponent<T>() where T : MonoBehaviour, new() => PlayerLoop.Add(new T());
    }
}
