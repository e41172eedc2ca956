// The host's part: boots the stand-in game on a game folder, which loads the plugins as BepInEx
// does, then turns typed lines into what the game does and says what came of each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

// The item that "level" buys and that Radio() looks for. It is also the key checked in
// StatsManager.itemDictionary before buying, so it has to match the item name exactly.
const string RadioItem = "Item MA Portable Radio";
// Exactly one argument, the game folder, is accepted. Anything else prints the usage and exits
// with 2; a normal end of input or "quit" exits with 0.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- GAME_FOLDER");
    return 2;
}
// Game.Boot passes this absolute folder on to Chainloader.Start, which builds the BepInEx/config
// and BepInEx/plugins paths from it.
Game.Boot(Path.GetFullPath(args[0]));
// Reads lines until end of input or a line that trims to "quit". Empty pieces are dropped, so
// "wait  2" becomes ["wait", "2"] and a blank line is skipped.
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Only a missing word (IndexOutOfRangeException from indexing words) or an unreadable number
    // (FormatException from Number or from the side word of "look radio") becomes a reply. Any
    // other exception ends the program.
    try
    {
        Console.WriteLine(Run(words));
    }
    catch (Exception error) when (error is FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine($"'{line}' lacks a word or has a number it can't read");
    }
}
return 0;

// Commands are tried in three switches by what they need. The first works in any scene, the second
// needs a main camera, and the third needs a radio. The radio is looked up once before any command
// runs, so "level" looks it up again after the new scene exists.
string Run(string[] words)
{
    var radio = Radio();
    var grabber = PhysGrabber.instance;
    switch (words[0])
    {
        case "wait":
            // "wait 1.5" runs the engine for 1.5 s. The reply echoes the typed word, not the
            // parsed number.
            Engine.Run(Number(1));
            return $"waited {words[1]} s; " + Status(radio);
        case "status":
            return Status(radio);
        case "shop":
            // Every "shop" starts a new run. RunStartStats clears itemsPurchased, so radios bought
            // by earlier "level" commands are no longer spawned.
            Game.StartRun();
            // "shop bare" makes LoadShop destroy the ShopRadio object in the loaded module. Any
            // other second word, or none, keeps it.
            Game.LoadShop(words.Skip(1).FirstOrDefault() == "bare");
            Engine.Step();
            // One line per ItemAttributes found, with its position, the nearest shop radio, shelf
            // or checkout from Spot, and its value range. Gives "nothing stocked" when there are
            // none.
            return string.Join("\n", Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Select(item =>
                $"stocked {item.item.name} at {item.transform.position} by {Spot(item.transform.position)}, value {item.item.value.valueMin}-{item.item.value.valueMax}")
                .DefaultIfEmpty("nothing stocked"));
        case "level":
            // A level can be loaded without visiting the shop. A run is started only when no scene
            // has been loaded yet.
            if (Game.scene == "") Game.StartRun();
            // Game.LoadLevel instantiates itemDictionary[name] for each purchase, so buying is
            // refused when the name is missing. Purchases add up: a second "level" without a
            // "shop" in between spawns two radios, and Radio() reports only the first one it
            // finds.
            if (!StatsManager.instance.itemDictionary.ContainsKey(RadioItem)) return "the radio is not registered, so none can be bought";
            Game.Buy(RadioItem);
            Game.LoadLevel();
            Engine.Step();
            return "level loaded; " + Status(Radio());
    }
    // GameDirector.MainCamera is set only by Game.Load, so every command below needs a shop or
    // level loaded first.
    if (!GameDirector.instance.MainCamera) return "load the shop or a level first";
    switch (words[0])
    {
        // Only "look x y z" with three numbers matches here. "look radio" falls through to the
        // third switch.
        case "look" when words.Length == 4:
            Host.Look(new Vector3(Number(1), Number(2), Number(3)));
            return "looking along " + GameDirector.instance.MainCamera.transform.forward;
        case "cart":
            // Only the first PhysGrabCart found is moved. The shop builds none, so there this
            // gives "no cart here".
            var cart = Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).FirstOrDefault();
            if (!cart) return "no cart here";
            cart.transform.position = new Vector3(Number(1), Number(2), Number(3));
            Engine.Step();
            return $"cart at {cart.transform.position}; " + Status(radio);
        case "e":
            // ItemToggle.Update flips toggleState while the item is held locally and Interact is
            // down. Pressing without holding the radio leaves it unchanged.
            Host.Press(InputKey.Interact);
            return Status(radio);
        case "click":
            Host.Mouse(true);
            // grabbed is read between press and release. The reply therefore says whether the
            // press caught something, even though it is let go again at once.
            var grabbed = grabber.grabbed;
            Host.Mouse(false);
            return (grabbed ? "grabbed and let go; " : "nothing grabbed; ") + Status(radio);
        case "hold":
            // The button is left down, so the grab lasts until "drop" releases it.
            Host.Mouse(true);
            return (grabber.grabbed ? $"holding {grabber.grabbedPhysGrabObject.name}" : "nothing grabbed") + "; " + Status(radio);
        case "drop":
            Host.Mouse(false);
            return "let go; " + Status(radio);
        case "carry":
            if (!grabber.grabbed) return "nothing held";
            // The held object's transform is set directly to the point while the grab stays in
            // place.
            grabber.grabbedPhysGrabObject.transform.position = new Vector3(Number(1), Number(2), Number(3));
            Engine.Step();
            return "carried; " + Status(radio);
    }
    // With no radio, "look" (without three numbers) and "knock" get "no radio here". Every other
    // word is reported as unknown.
    if (!radio) return words[0] is "look" or "knock" ? "no radio here" : $"unknown line '{string.Join(' ', words)}'";
    switch (words[0])
    {
        case "look" when words[1] == "radio":
            // The side is 0 for "look radio", 1 for "right" and -1 for "left". Any other third
            // word throws FormatException, which the loop reports as unreadable.
            var side = words.Length == 2 ? 0 : words[2] == "right" ? 1 : words[2] == "left" ? -1 : throw new FormatException();
            Host.Look(radio.transform.Find("Radio grab bounds").GetComponent<BoxCollider>(), side);
            return $"looking at the radio{(side == 0 ? "" : " " + words[2])} from {GameDirector.instance.MainCamera.transform.position}";
        case "knock":
            // For example, "knock 3" passes (0, 3, 0) together with Vector3.up.
            Host.Knock(radio, Vector3.up * Number(1), Vector3.up);
            return Status(radio);
    }
    return $"unknown line '{string.Join(' ', words)}'";

    // Numbers are parsed with the invariant culture, so "1.5" reads as one and a half in any
    // locale.
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
}

// Finds the first ItemAttributes whose item is set and named RadioItem. Returns null when there is
// none, so callers test the result with Unity's bool conversion.
static GameObject Radio() => Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
    .FirstOrDefault(item => item.item && item.item.name == RadioItem)?.gameObject;

// Names the nearest shop radio, item volume or extraction point by squared distance. With none
// present, MinBy gives null and so does ?.name.
static string Spot(Vector3 position) => Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
    .Where(spot => spot is ShopRadio or ItemVolume or ExtractionPoint).MinBy(spot => (spot.transform.position - position).sqrMagnitude)?.name;

// Reads private state by reflection through Harmony's Traverse: the fields "track" and "volume"
// and the property "Mounted" on the component whose type is named RadioPlayback. The first enabled
// AudioSource is taken as the speaker. Both First calls throw when nothing matches.
static string Status(GameObject radio)
{
    if (!radio) return "no radio here";
    var playback = Traverse.Create(radio.GetComponents<MonoBehaviour>().First(behaviour => behaviour.GetType().Name == "RadioPlayback"));
    var speaker = radio.GetComponents<AudioSource>().First(source => source.enabled);
    return FormattableString.Invariant($"radio at {radio.transform.position}: {(radio.GetComponent<ItemToggle>().toggleState ? "on" : "off")}, ") +
           FormattableString.Invariant($"track '{playback.Field<string>("track").Value}' at {speaker.time:F2} s, volume level {playback.Field<int>("volume").Value}/10, ") +
           FormattableString.Invariant($"speaker volume {speaker.volume:F2} range {speaker.minDistance:F2}-{speaker.maxDistance:F2} m, ") +
           $"glow {(radio.transform.Find("Radio gold glow").GetComponent<SpriteRenderer>().enabled ? "shown" : "hidden")}, " +
           (playback.Property<bool>("Mounted").Value ? "mounted" : "not mounted");
}
