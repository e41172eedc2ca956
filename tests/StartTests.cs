/*
 * Boots the plugin through the BepInEx chainloader with a config file and checks that the settings
 * load. It then checks that the plugin id owns a patch on each listed method. Destroying the
 * plugin's game object must remove all of those patches.
 */
using HarmonyLib;
using IxviZo;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginStartsThroughTheChainloaderAndUnpatchesWhenDestroyed()
    {
        World.Start("[Radio]\nBase price = 8000\nStarting volume = 12\n");

        Assert.Equal(8000, Plugin.Price.Value);
        // A configured starting volume of 12 reads back as 10, so values above 10 are capped.
        Assert.Equal(10, Plugin.Volume.Value);
        Assert.Contains("[Info:BepInEx] Loading [MA Portable Radio 0.3.1]", World.Output.ToString());
        var patched = new[]
        {
            AccessTools.Method(typeof(StatsManager), "RunStartStats"), AccessTools.Method(typeof(ShopManager), "ShopInitialize"),
            AccessTools.Method(typeof(ShopRadio), "Start"), AccessTools.Method(typeof(ItemToggle), "ToggleItem"),
            AccessTools.Method(typeof(PhysGrabber), "GrabInputActiveGet"), AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "Break"),
            AccessTools.Method(typeof(MoreStandsForShops.Plugin), "GetItemSpawnChance")
        };
        Assert.All(patched, method => Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(method).Owners));

        Object.DestroyImmediate(Plugin.Instance.gameObject);
        // Once a method has no patches left, GetPatchInfo can return null, so an empty owner list
        // is used instead.
        Assert.All(patched, method => Assert.DoesNotContain(Plugin.Id, Harmony.GetPatchInfo(method)?.Owners ?? []));
    }
}
