/*
 * Sets up the radio mod when BepInEx loads it. Awake binds the price and starting-volume settings,
 * applies the Harmony patch classes and starts loading music in a coroutine. Each frame, Update
 * hands off to RadioInput, and OnDestroy removes every patch made under this plugin's Harmony id.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace IxviZo;

[BepInDependency(RadioShopStock.MoreStandsId, BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("REPOLib", "4.5.1")]
[BepInPlugin(Id, "MA Portable Radio", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "ma.repo.portableradio";
    public const string Version = "0.3.1";

    /// <summary>
    /// Assigned first in Awake because later code, such as RadioMusic.Load reading Info.Location,
    /// reaches the plugin through this property.
    /// </summary>
    internal static Plugin Instance { get; private set; }
    internal static ConfigEntry<int> Price { get; private set; }
    internal static ConfigEntry<int> Volume { get; private set; }
    private Harmony harmony;

    private void Awake()
    {
        Instance = this;

        // BepInEx clamps values outside the acceptable range, so an edited config cannot push the
        // price below 1000 or above 100000.
        Price = Config.Bind("Radio", "Base price", 6000,
            new ConfigDescription("The shop's usual price modifiers still apply.",
                new AcceptableValueRange<int>(1000, 100000)));
        Volume = Config.Bind("Radio", "Starting volume", 3,
            new ConfigDescription("Starting volume for newly spawned radios.",
                new AcceptableValueRange<int>(0, 10)));

        harmony = new Harmony(Id);
        harmony.PatchAll(typeof(RadioItem));
        harmony.PatchAll(typeof(RadioShopStock));
        harmony.PatchAll(typeof(RadioShopStock.HideOriginal));
        RadioShopStock.ExcludeFromMoreStands(harmony);
        harmony.PatchAll(typeof(RadioInput.ToggleHeldRadio));
        harmony.PatchAll(typeof(RadioInput.SkipVolumeGrab));
        harmony.PatchAll(typeof(RadioPlayback.ChangeTrackOnImpact));
        // Runs on this MonoBehaviour, so music files load over several frames after Awake returns
        // rather than blocking startup.
        StartCoroutine(RadioMusic.Load());
    }

    private void Update() => RadioInput.Update();
    internal void LogInfo(string message) => Logger.LogInfo(message);
    internal void LogDebug(string message) => Logger.LogDebug(message);
    internal void LogWarning(string message) => Logger.LogWarning(message);
    private void OnDestroy()
    {
        // The null check covers an Awake that failed before the Harmony instance was created.
        harmony?.UnpatchSelf();
    }
}
