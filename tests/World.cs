using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using IxviZo;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    /// <summary>What the game and the plugin printed since the last start.</summary>
    public static StringWriter Output { get; private set; }

    /// <summary>
    /// Boots the stand-in game on a fresh game folder with the built plugin, a config file and music,
    /// as a new process would: the plugin's static state starts empty.
    /// </summary>
    public static void Start(string config = "", params (string Name, byte[] Data)[] music)
    {
        var folder = Path.Combine(Path.GetTempPath(), "portable-radio-world");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var plugin = Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins", "PortableRadio", "Music")).Parent.FullName;
        File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(plugin, "PortableRadio.dll"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Id + ".cfg"), config);
        foreach (var (name, data) in music) File.WriteAllBytes(Path.Combine(plugin, "Music", name), data);
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        foreach (var field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            if (!field.IsInitOnly && !field.IsLiteral) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            else if (field.IsInitOnly && field.GetValue(null) is IDictionary dictionary) dictionary.Clear();
            else if (field.IsInitOnly && field.GetValue(null) is IList list and not Array) list.Clear();
        Console.SetOut(Output = new StringWriter());
        Game.Boot(folder);
    }

    /// <summary>
    /// A level where the bought radio stands in front of the player, with tracks of 1 s and 3 s unless
    /// music is given; with an actor number the player is that actor in a room whose master is actor 1.
    /// </summary>
    public static RadioPlayback Level(string config = "", int actor = 0, params (string Name, byte[] Data)[] music)
    {
        Start(config, music.Length > 0 ? music : [("one.wav", MusicTests.Wav(1)), ("two.wav", MusicTests.Wav(3))]);
        Engine.Run(0.1f);
        if (actor != 0) PhotonNetwork.JoinRoom(new Player(actor), new Player(1));
        Game.StartRun();
        Game.Buy(RadioItem.AssetName);
        Game.LoadLevel();
        Engine.Step();
        return Radio().GetComponent<RadioPlayback>();
    }

    public static GameObject Radio() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Single(item => item.item.name == RadioItem.AssetName).gameObject;
    public static AudioSource Speaker(this RadioPlayback radio) => radio.GetComponents<AudioSource>().First(source => source.enabled);
    public static BoxCollider Bounds(this RadioPlayback radio) => radio.transform.Find("Radio grab bounds").GetComponent<BoxCollider>();
    public static SpriteRenderer Glow(this RadioPlayback radio) => radio.transform.Find("Radio gold glow").GetComponent<SpriteRenderer>();

    public static void SwitchOn(RadioPlayback radio)
    {
        Host.Look(radio.Bounds(), 0);
        Host.Press(InputKey.Interact);
    }

    public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.001f, $"expected {expected}, got {actual}");
}
