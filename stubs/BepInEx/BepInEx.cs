// Stand-in for the BepInEx mod loader: the plug-in base class, its attributes, the loader's plug-in
// table and load call, configuration, logging, and the Harmony extension that BepInEx ships.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public Version Version { get; } = new(version);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string guid, string minimumVersion) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess(string processName) : Attribute { }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = meta };
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
        }
        public PluginInfo Info { get; }
        public ConfigFile Config { get; } = new();
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        // Creates each plug-in on its own GameObject, in the given order, after registering its
        // PluginInfo under its id, so a plug-in's Awake finds those loaded before it.
        public static void Load(params Type[] plugins)
        {
            foreach (Type type in plugins)
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(type + " has no BepInPlugin attribute.");
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                new GameObject(meta.GUID).AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new();
        // The same section and key give the same entry, so a value set before the plug-in binds it
        // is the value the plug-in reads.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (!entries.TryGetValue((section, key), out object entry)) entries[(section, key)] = entry = new ConfigEntry<T> { Value = defaultValue };
            return (ConfigEntry<T>)entry;
        }
    }

    public sealed class ConfigEntry<T> { public T Value { get; set; } }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource(string name)
    {
        private void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{name}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only this instance's patches; UnpatchAll() without an id would remove every mod's.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
