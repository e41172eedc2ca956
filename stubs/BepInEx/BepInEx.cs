// Stand-in for BepInEx 5: the plugin attributes, BaseUnityPlugin with its config file and a log
// source that prints every level, and a chainloader that loads the plugin DLLs under
// <game>/BepInEx/plugins and adds each plugin class to a kept GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin(string guid, string name, string version) : Attribute
{
    public string GUID => guid;
    public string Name => name;
    public Version Version { get; } = new(version);
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class BepInDependency : Attribute
{
    public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

    /// <summary>
    /// Both constructors drop their arguments, and Chainloader.Start never reads dependencies, so
    /// plugins load in file and type order. BepInEx itself orders plugins by their dependencies and
    /// skips one whose hard dependency is missing.
    /// </summary>
    public BepInDependency(string dependencyGUID, DependencyFlags flags = DependencyFlags.HardDependency) { }
    public BepInDependency(string dependencyGUID, string minimumDependencyVersion) { }
}

public sealed class PluginInfo(BepInPlugin metadata, string location)
{
    public BepInPlugin Metadata => metadata;
    public string Location => location;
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

public sealed class ManualLogSource(string sourceName)
{
    public void LogInfo(object data) => Console.WriteLine($"[Info:{sourceName}] {data}");
    public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
}

public static class Chainloader
{
    static readonly ManualLogSource Log = new("BepInEx");
    internal static string ConfigPath;
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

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
                PluginInfos[metadata.GUID] = new PluginInfo(metadata, path);
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                manager.AddComponent(type);
            }
        Log.LogInfo($"{PluginInfos.Count} plugins loaded");
    }
}
