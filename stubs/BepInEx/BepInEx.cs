// Stand-in for BepInEx 5: the plugin attributes, BaseUnityPlugin with its config file and log
// source, and a chainloader that loads the plugin DLLs under <game>/BepInEx/plugins and adds each
// plugin class to a kept GameObject. Also HarmonyX's two Harmony members that Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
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
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
        public BepInDependency(string dependencyGUID, string minimumDependencyVersion) { }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        /// <summary>The plugin DLL's path.</summary>
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Info = Chainloader.PluginInfos[GetType().GetCustomAttribute<BepInPlugin>().GUID];
            Config = new ConfigFile(Path.Combine(Chainloader.ConfigPath, Info.Metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(Info.Metadata.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "[Section]" and "Key = value" lines; a missing file or key leaves the default.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<string, string> values = new();

        public ConfigFile(string path)
        {
            var section = "";
            foreach (var line in File.Exists(path) ? File.ReadAllLines(path).Select(line => line.Trim()) : [])
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && line.Split('=', 2) is [var key, var value]) values[section + "\n" + key.Trim()] = value.Trim();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(defaultValue, configDescription);
            if (values.TryGetValue(section + "\n" + key, out var text))
                entry.Value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
            return entry;
        }
    }

    public sealed class ConfigEntry<T>
    {
        readonly ConfigDescription description;
        T value;

        internal ConfigEntry(T defaultValue, ConfigDescription description)
        {
            this.description = description;
            Value = defaultValue;
        }

        /// <summary>A value outside the acceptable values is brought inside them.</summary>
        public T Value
        {
            get => value;
            set => this.value = description?.AcceptableValues is { } acceptable ? (T)acceptable.Clamp(value) : value;
        }
    }

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>Prints every level as "[Level:Source] message".</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public void LogInfo(object data) => Console.WriteLine($"[Info:{sourceName}] {data}");
        public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new("BepInEx");
        internal static string ConfigPath;
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>Loads the plugin DLLs under the game folder's BepInEx/plugins and starts each plugin class.</summary>
        public static void Start(string gameFolder)
        {
            ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
            PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            var plugins = Path.Combine(gameFolder, "BepInEx", "plugins");
            foreach (var path in Directory.Exists(plugins) ? Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories) : [])
                foreach (var type in Assembly.LoadFrom(path).GetTypes().Where(type => type.IsSubclassOf(typeof(BaseUnityPlugin))))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = path };
                    Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                    manager.AddComponent(type);
                }
            Log.LogInfo($"{PluginInfos.Count} plugins loaded");
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's members that BepInEx's plugins call, over Lib.Harmony.</summary>
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
