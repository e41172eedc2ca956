/*
 * Builds and registers the radio shop item once, after StatsManager.RunStartStats. It clones a
 * donor shop item and its value asset, and it instantiates the donor prefab under an inactive
 * holder kept across scene loads. It strips the donor's melee parts, renderers, sounds and
 * colliders, attaches the shop radio's model through RadioVisual, and adds a toggle, a looping 3D
 * AudioSource, RadioGlow and RadioPlayback. Finally it hands the result to REPOLib. If any step
 * fails, the partial objects are destroyed and the first warning is logged. Available reports
 * whether registration succeeded.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;
using U = UnityEngine;

namespace IxviZo;

[HarmonyPatch(typeof(StatsManager), "RunStartStats")]
internal static class RadioItem
{
    internal const string AssetName = "Item MA Portable Radio";
    private const string DonorItem = "Item Melee Frying Pan";
    private const string RadioModule = "Level/Shop/Modules/Module - Shop - N - Middle Stands";
    private static GameObject holder;
    private static bool registered;
    private static bool reportedMissingAssets;
    internal static bool Available => registered;

    /// <summary>
    /// High priority together with HarmonyBefore makes this postfix run ahead of REPOLib's postfix
    /// on the same method.
    /// </summary>
    [HarmonyPostfix, HarmonyPriority(Priority.High)]
    [HarmonyBefore("REPOLib")]
    private static void Register(StatsManager __instance)
    {
        // Only success sets registered, so a failed attempt is retried at the next run start,
        // though only its first warning is logged.
        if (registered) return;
        GameObject root = null;
        Item item = null;
        Value value = null;
        try
        {
            if (!__instance.itemDictionary.TryGetValue(DonorItem, out var donor)
                || !donor || donor.prefab == null || !donor.prefab.Prefab || !donor.value)
            {
                ReportMissingAssets("The vanilla shop item used for the radio's physical controls is unavailable.");
                return;
            }
            var module = Resources.Load<GameObject>(RadioModule);
            var shopRadio = module ? module.GetComponentInChildren<ShopRadio>(true) : null;
            if (!shopRadio)
            {
                ReportMissingAssets("The installed game did not provide the shop radio model.");
                return;
            }

            item = U.Object.Instantiate(donor);
            value = U.Object.Instantiate(donor.value);
            // Setting min and max to the same value fixes the base price. The config is read only
            // here, so later edits apply only after a restart.
            value.valueMin = value.valueMax = Plugin.Price.Value;
            item.name = AssetName;
            item.itemName = "Radio przenośne";
            item.itemNameLocalized = null;
            item.description = "E: włącz, wyłącz lub odepnij. Kliknij skraj radia, aby zmienić głośność.";
            item.itemType = SemiFunc.itemType.item_upgrade;
            item.itemVolume = SemiFunc.itemVolume.item_1;
            item.itemSecretShopType = SemiFunc.itemSecretShopType.Not_Secret;
            item.maxAmount = 3;
            item.maxAmountInShop = 0;
            item.maxPurchase = false;
            item.minPlayerCount = 1;
            item.physicalItem = true;
            item.value = value;

            // Because the holder is inactive, the clone and any components added to it stay
            // inactive and skip Awake until spawned copies are activated.
            root = U.Object.Instantiate(donor.prefab.Prefab, InactiveHolder().transform);
            root.name = AssetName;
            var attributes = root.GetComponent<ItemAttributes>();
            var view = root.GetComponent<PhotonView>();
            if (!attributes || !view || !root.GetComponent<PhysGrabObject>())
                throw new InvalidOperationException("The donor has no physical shop item components.");

            var layer = PrepareDonor(root, view);
            RadioVisual.Attach(shopRadio.transform, root.transform, layer);

            attributes.item = item;
            attributes.icon = null;
            var toggle = root.GetComponent<ItemToggle>() ?? root.AddComponent<ItemToggle>();
            // A fresh event drops any listeners the donor had attached.
            toggle.onToggle = new UnityEvent();
            toggle.playSound = false;
            toggle.autoTurnOffWhenEquipped = false;
            toggle.toggleState = false;
            var audio = root.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = true;
            audio.spatialBlend = 1f;
            audio.dopplerLevel = 0f;
            audio.rolloffMode = AudioRolloffMode.Linear;
            root.AddComponent<RadioGlow>();
            root.AddComponent<RadioPlayback>();

            if (Items.RegisterItem(attributes) == null)
                throw new InvalidOperationException("REPOLib rejected the radio prefab.");

            registered = true;
            Plugin.Instance.LogInfo($"Registered {AssetName} with a base price of {Plugin.Price.Value}.");
        }
        catch (Exception error)
        {
            // The partial objects are destroyed immediately so nothing half-built stays under the
            // holder or as a loose ScriptableObject.
            if (root) U.Object.DestroyImmediate(root);
            if (item) U.Object.DestroyImmediate(item);
            if (value) U.Object.DestroyImmediate(value);
            ReportMissingAssets($"The portable radio could not be registered. {error}");
        }
    }

    private static int PrepareDonor(GameObject radio, PhotonView view)
    {
        // GetComponentsInChildren returns a fixed array, so entries destroyed earlier in the loop
        // are skipped by the null check. The loop removes HurtCollider and any behaviour whose
        // type name starts with "ItemMelee".
        foreach (var behaviour in radio.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (!behaviour) continue;
            if (behaviour is HurtCollider || behaviour.GetType().Name.StartsWith("ItemMelee",
                    StringComparison.Ordinal))
                U.Object.DestroyImmediate(behaviour);
        }

        // Drops destroyed entries and entries that cannot be observed, so the PhotonView keeps no
        // references to removed components.
        view.ObservedComponents?.RemoveAll(component =>
            !component || component is not IPunObservable);

        foreach (var renderer in radio.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        foreach (var source in radio.GetComponentsInChildren<AudioSource>(true)) source.enabled = false;

        var layer = radio.layer;
        var colliders = radio.GetComponentsInChildren<Collider>(true);
        var body = colliders.FirstOrDefault(collider =>
            !collider.isTrigger && collider.GetComponent<PhysGrabObjectCollider>());
        // Uses the layer of the first solid collider that has a PhysGrabObjectCollider, falling
        // back to the root's layer. RadioVisual.Attach receives this layer.
        if (body) layer = body.gameObject.layer;
        foreach (var collider in colliders) collider.enabled = false;

        var forcePoint = radio.transform.Find("Force Grab Point");
        if (forcePoint) U.Object.DestroyImmediate(forcePoint.gameObject);
        var centerOfMass = radio.transform.Find("Center of Mass");
        if (centerOfMass) U.Object.DestroyImmediate(centerOfMass.gameObject);
        radio.GetComponent<PhysGrabObject>().ignoreGrabPointCentering = false;
        var rigidbody = radio.GetComponent<Rigidbody>();
        rigidbody.maxLinearVelocity = 5f;
        rigidbody.maxAngularVelocity = 8f;
        // Max keeps the donor's damping if it is already higher than these floors.
        rigidbody.linearDamping = Mathf.Max(rigidbody.linearDamping, 0.9f);
        rigidbody.angularDamping = Mathf.Max(rigidbody.angularDamping, 2.5f);
        return layer;
    }

    private static GameObject InactiveHolder()
    {
        if (!holder)
        {
            holder = new GameObject("MA Portable Radio Prefabs");
            holder.SetActive(false);
            U.Object.DontDestroyOnLoad(holder);
        }
        return holder;
    }

    private static void ReportMissingAssets(string message)
    {
        // Only the first message in a session is logged. Later failures stay silent.
        if (reportedMissingAssets) return;
        reportedMissingAssets = true;
        Plugin.Instance.LogWarning(message);
    }
}
