using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using IxviZo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh game folder with the built plugin, a config file and music, booted in the stand-in game
/// as a new process would be: the plugin's static state starts empty. Output collects what it printed.
/// </summary>
sealed class World
{
    public readonly StringWriter Output = new();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "portable-radio-world");

    public World(string config = "", params (string Name, byte[] Data)[] music)
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        var plugin = Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "plugins", "PortableRadio")).FullName;
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugin, "PortableRadio.dll"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Id + ".cfg"), config);
        if (music.Length > 0) Directory.CreateDirectory(Path.Combine(plugin, "Music"));
        foreach (var (name, data) in music) File.WriteAllBytes(Path.Combine(plugin, "Music", name), data);
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (!field.IsInitOnly && !field.IsLiteral) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            else if (field.IsInitOnly && field.GetValue(null) is IDictionary dictionary) dictionary.Clear();
            else if (field.IsInitOnly && field.GetValue(null) is IList list and not Array) list.Clear();
        Console.SetOut(Output);
        Game.Boot(Folder);
    }
}

static class Find
{
    public static GameObject Radio() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Single(item => item.item.name == RadioItem.AssetName).gameObject;
    public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");
}
