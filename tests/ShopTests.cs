/*
 * Exercises the radio item end to end through the test harness. World.Start boots the game with
 * optional config text, Game.StartRun triggers item registration, and Game.LoadShop builds a shop,
 * optionally bare. World.Radio then finds the spawned radio. Each test begins with a fresh
 * World.Start, so the item dictionary and captured output start over.
 */
using System.Collections.Generic;
using System.Linq;
using IxviZo;
using UnityEngine;
using Xunit;

public class ShopTests
{
    [Fact]
    public void RunStartRegistersTheRadioBuiltFromTheDonorAndTheShopRadio()
    {
        // The config section sets the price, so the registered item's minimum and maximum value
        // must both equal 8000 rather than a default.
        World.Start("[Radio]\nBase price = 8000\n");
        Game.StartRun();

        var item = StatsManager.instance.itemDictionary[RadioItem.AssetName];
        Assert.Equal((8000f, 8000f), (item.value.valueMin, item.value.valueMax));
        Assert.Contains("Registered Item MA Portable Radio with a base price of 8000.", World.Output.ToString());
        var radio = item.prefab.Prefab;
        Assert.NotNull(radio.transform.Find("Radio model/Radio Mesh/Frame").GetComponent<MeshRenderer>());
        var bounds = radio.transform.Find("Radio grab bounds").GetComponent<BoxCollider>();
        // Only the longest side of the grab box is pinned, to four decimals, so its other
        // proportions may change without failing the test.
        Assert.Equal(0.46f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)), 4);
        // The prefab is built from the frying pan donor, so these checks prove its melee,
        // hurt-collider and forced-grab parts were stripped.
        Assert.Empty(radio.GetComponentsInChildren<ItemMelee>(true));
        Assert.Empty(radio.GetComponentsInChildren<HurtCollider>(true));
        Assert.Null(radio.transform.Find("Force Grab Point"));
        // Every observed component must be a PhysGrabObject; an empty observed list would also
        // pass.
        Assert.All(radio.GetComponent<Photon.Pun.PhotonView>().ObservedComponents, observed => Assert.IsType<PhysGrabObject>(observed));
        Assert.Subset(radio.GetComponents<Component>().Select(c => c.GetType()).ToHashSet(), new HashSet<System.Type> { typeof(ItemToggle), typeof(AudioSource), typeof(RadioGlow), typeof(RadioPlayback) });
    }

    [Fact]
    public void TheShopStocksOneRadioOnTheDecorativeRadiosSpotAndHidesThatOne()
    {
        World.Start();
        Game.StartRun();
        Game.LoadShop();
        // One engine step lets the shop objects run their start logic before the decorative radio
        // is inspected.
        Engine.Step();

        var shopRadio = Object.FindObjectsByType<ShopRadio>(FindObjectsSortMode.None).Single();
        var frame = shopRadio.transform.Find("Radio Mesh/Frame").GetComponent<Renderer>();
        // The spawned radio must sit 0.04 above the centre of the decorative radio's frame, which
        // is itself disabled.
        World.Near(frame.bounds.center + Vector3.up * 0.04f, World.Radio().transform.position);
        Assert.False(shopRadio.enabled || frame.enabled || shopRadio.musicSource.isPlaying);
    }

    [Fact]
    public void AMissingDonorWarnsOnceAndALaterRunStartRegisters()
    {
        World.Start();
        var items = StatsManager.instance.itemDictionary;
        var donor = items["Item Melee Frying Pan"];
        items.Remove(donor.name);
        // Two run starts with the donor missing must produce exactly one warning line and no
        // registration.
        Game.StartRun();
        Game.StartRun();
        Assert.Single(World.Output.ToString().Split('\n'), line => line.StartsWith("[Warning:MA Portable Radio]"));
        Assert.False(items.ContainsKey(RadioItem.AssetName));

        // Restoring the donor under its own key shows that an earlier failed attempt does not
        // block registration on a later run start.
        items[donor.name] = donor;
        Game.StartRun();
        Assert.True(items.ContainsKey(RadioItem.AssetName));
    }

    [Fact]
    public void WithoutTheDecorativeRadioItGoesOnAFreeSmallShelfElseAtTheCheckout()
    {
        World.Start();
        Game.StartRun();
        // A bare shop has no decorative radio, so the first expected spot is the free small shelf.
        Game.LoadShop(bare: true);
        World.Near(new Vector3(-1, 1, 2), World.Radio().transform.position);

        // With the pan allowed four copies in the shop, the small shelf is no longer free and the
        // radio is expected at the checkout point.
        StatsManager.instance.itemDictionary["Item Melee Frying Pan"].maxAmountInShop = 4;
        Game.LoadShop(bare: true);
        World.Near(new Vector3(3, 1.25f, 0), World.Radio().transform.position);
    }

    [Fact]
    public void WithNoPendingListTheRadioIsSpawnedAtOnceAndOnlyOnce()
    {
        World.Start();
        Game.StartRun();
        Game.LoadShop(bare: true);
        Object.DestroyImmediate(World.Radio());

        // A null pending list must make ShopInitialize spawn the radio straight away at the shelf
        // spot.
        ShopManager.instance.ShopInitialize(null);
        World.Near(new Vector3(-1, 1, 2), World.Radio().transform.position);
        // World.Radio is called again after a second initialization to check that it did not add
        // another radio.
        ShopManager.instance.ShopInitialize(null);
        World.Radio();
    }

    [Fact]
    public void OtherPendingCopiesAreDroppedAndTheAddOnGetsNoChanceInTheShop()
    {
        World.Start();
        Game.StartRun();
        var item = StatsManager.instance.itemDictionary[RadioItem.AssetName];
        // Allowing two copies would put more radios in the pending list; the shop must still end
        // up with one.
        item.maxAmountInShop = 2;
        Game.LoadShop();
        World.Radio();

        // Inside the shop the add-on's spawn chance for the radio is forced to 0 while other items
        // keep 50. A later level load restores the radio's 50.
        Assert.Equal(0, MoreStandsForShops.Plugin.GetItemSpawnChance(item));
        Assert.Equal(50, MoreStandsForShops.Plugin.GetItemSpawnChance(StatsManager.instance.itemDictionary["Item Melee Frying Pan"]));
        Game.LoadLevel();
        Assert.Equal(50, MoreStandsForShops.Plugin.GetItemSpawnChance(item));
    }
}
