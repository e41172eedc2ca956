/*
 * Makes a shop run stock one portable radio item by patching the shop initializer through Harmony.
 * On the host or in single player, the prefix looks up the radio item. It then either records a
 * pose taken from an existing shelf radio or collects candidate small-shelf poses, and passes this
 * to the postfix as Harmony state. The postfix drops any pending spawns of the radio prefab and
 * adds one spawn at the chosen pose, or applies the spawn immediately when no spawn list is given.
 * A separate postfix zeroes another plugin's spawn chance for the radio, and a nested patch hides
 * the decorative shelf radio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace IxviZo;

[HarmonyPatch]
static class RadioShopStock
{
	internal const string MoreStandsId = "DarkSpider90.MoreStandsForShops";
	/// <summary>
	/// Reflection handles for the nested spawn record type and its fields, resolved once; the
	/// patches build and read spawn records only through these.
	/// </summary>
	static readonly Type SpawnType = AccessTools.Inner(typeof(PunManager), "ItemSpawn");
	static readonly FieldInfo SpawnPrefab = AccessTools.Field(SpawnType, "prefab");
	static readonly FieldInfo SpawnPosition = AccessTools.Field(SpawnType, "position");
	static readonly FieldInfo SpawnRotation = AccessTools.Field(SpawnType, "rotation");
	static readonly MethodInfo SpawnNow = AccessTools.Method(typeof(PunManager), "ItemSpawnApply", [SpawnType]);
	static readonly FieldInfo ShopExtraction = AccessTools.Field(typeof(ExtractionPoint), "isShop");
	static readonly FieldInfo ShopItem = AccessTools.Field(typeof(ItemAttributes), "shopItem");

	/// <summary>
	/// State handed from Prefix to Postfix: Original is set when a shelf radio exists, otherwise
	/// Shelves holds the candidate poses.
	/// </summary>
	sealed class Location
	{
		internal Item Item;
		internal Pose? Original;
		internal Pose[] Shelves;
	}

	/// <summary>
	/// Harmony patches the ShopInitialize overload whose single parameter is a List of the nested
	/// spawn record type.
	/// </summary>
	static MethodBase TargetMethod()
	{
		return AccessTools.Method(typeof(ShopManager), "ShopInitialize", [typeof(List<>).MakeGenericType(SpawnType)]);
	}

	/// <summary>
	/// The patch is applied only when the other plugin's type is loaded and it has an Item-taking
	/// method returning int; otherwise nothing happens.
	/// </summary>
	internal static void ExcludeFromMoreStands(Harmony harmony)
	{
		var plugin = AccessTools.TypeByName("MoreStandsForShops.Plugin");
		var target = plugin == null ? null : AccessTools.Method(plugin, "GetItemSpawnChance", [typeof(Item)]);
		if (target != null && target.ReturnType == typeof(int))
			harmony.Patch(target, postfix: new HarmonyMethod(typeof(RadioShopStock), nameof(FilterChance)));
	}

	/// <summary>
	/// __0 is the patched method's Item argument; in a shop run, the radio's chance becomes zero.
	/// </summary>
	static void FilterChance(Item __0, ref int __result)
	{
		if (__0 && __0.name == RadioItem.AssetName && SemiFunc.RunIsShop())
			__result = 0;
	}

	static void Prefix(out Location __state)
	{
		__state = null;
		// A null state makes Postfix return at once, so clients, non-shop runs and runs without a
		// stats manager are left untouched.
		if (!SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer() || !StatsManager.instance)
			return;
		if (!StatsManager.instance.itemDictionary.TryGetValue(RadioItem.AssetName, out var item) ||
			!item || item.prefab == null || !item.prefab.Prefab)
			return;

		var existing = UnityEngine.Object.FindObjectsByType<ShopRadio>(FindObjectsSortMode.None).FirstOrDefault();
		__state = new Location { Item = item, Original = existing ? OriginalPose(existing) : null };
		// With a shelf radio present, its pose wins and the shelf scan is skipped.
		if (__state.Original != null) return;
		// Candidates are small, non-secret volumes not inside an item, sorted by x then z so the
		// fallback order is stable; rotations keep only the yaw.
		__state.Shelves = UnityEngine.Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.None)
			.Where(volume => volume.itemVolume == SemiFunc.itemVolume.small &&
				volume.itemSecretShopType == SemiFunc.itemSecretShopType.none &&
				!volume.GetComponentInParent<ItemAttributes>())
			.OrderBy(volume => volume.transform.position.x)
			.ThenBy(volume => volume.transform.position.z)
			.Select(volume => new Pose(volume.transform.position, Quaternion.Euler(0, volume.transform.eulerAngles.y, 0)))
			.ToArray();
	}

	/// <summary>
	/// Running last lets the removal below also see spawns that earlier postfixes added.
	/// </summary>
	[HarmonyPostfix, HarmonyPriority(Priority.Last)]
	static void Postfix(ShopManager __instance, IList __0, Location __state)
	{
		if (__state == null) return;
		var prefab = __state.Item.prefab;
		// Without a spawn list, items are already in the scene, so an existing shop radio item
		// stops a second one being added.
		if (__0 == null && UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Any(item =>
				item.item && item.item.name == RadioItem.AssetName && (bool)ShopItem.GetValue(item))) return;

		// Walking backward keeps RemoveAt from shifting unvisited entries.
		if (__0 != null) for (var index = __0.Count - 1; index >= 0; index--)
			if (Equals(SpawnPrefab.GetValue(__0[index]), prefab)) __0.RemoveAt(index);

		var pose = __state.Original ?? FallbackPose(__instance, __state.Shelves, __0);

		var spawn = Activator.CreateInstance(SpawnType);
		SpawnPrefab.SetValue(spawn, prefab);
		SpawnPosition.SetValue(spawn, pose.position);
		SpawnRotation.SetValue(spawn, pose.rotation);
		// A null list means spawning is applied right away through PunManager instead of being
		// queued.
		if (__0 == null) SpawnNow.Invoke(PunManager.instance, [spawn]);
		else __0.Add(spawn);
		Plugin.Instance.LogInfo("Stocked one portable radio in the shop.");
	}

	/// <summary>
	/// Aims at the centre of the Frame mesh's bounds, or 0.25 above the root if that renderer is
	/// missing, then lifts by 0.04. The pose faces the radio's flattened right axis, or uses
	/// identity when that axis is almost vertical.
	/// </summary>
	static Pose OriginalPose(ShopRadio radio)
	{
		var frame = radio.transform.Find("Radio Mesh/Frame");
		var renderer = frame ? frame.GetComponent<Renderer>() : null;
		var grab = renderer ? renderer.bounds.center : radio.transform.position + Vector3.up * 0.25f;
		var flatRight = Vector3.ProjectOnPlane(radio.transform.right, Vector3.up);
		var rotation = flatRight.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flatRight) : Quaternion.identity;
		return new Pose(grab + Vector3.up * 0.04f, rotation);
	}

	/// <summary>
	/// Returns the first shelf with nothing within 0.5 units (a point 0.4 away gives 0.16 &lt;
	/// 0.25, so that shelf counts as taken). Otherwise it uses the shop extraction point raised by
	/// 0.25, then the first shelf raised by 0.3, then the shop origin raised by 1.
	/// </summary>
	static Pose FallbackPose(ShopManager shop, Pose[] shelves, IList pending)
	{
		var taken = pending == null
			? UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None).Select(item => item.transform.position).ToArray()
			: pending.Cast<object>().Select(spawn => (Vector3)SpawnPosition.GetValue(spawn)).ToArray();
		foreach (var shelf in shelves)
			if (!taken.Any(point => (point - shelf.position).sqrMagnitude < 0.25f)) return shelf;

		var checkout = UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None)
			.FirstOrDefault(point => (bool)ShopExtraction.GetValue(point));
		if (checkout)
		{
			var transform = checkout.surplusSpawnTransform ? checkout.surplusSpawnTransform : checkout.transform;
			return new Pose(transform.position + Vector3.up * 0.25f, Quaternion.Euler(0, transform.eulerAngles.y, 0));
		}
		if (shelves.Length > 0) return new Pose(shelves[0].position + Vector3.up * 0.3f, shelves[0].rotation);
		return new Pose(shop.transform.position + Vector3.up, Quaternion.identity);
	}

	/// <summary>
	/// Removes the decorative shelf radio after its position and replacement have been captured.
	/// </summary>
	[HarmonyPatch(typeof(ShopRadio), "Start")]
	internal static class HideOriginal
	{
		static void Postfix(ShopRadio __instance)
		{
			if (!RadioItem.Available || !SemiFunc.RunIsShop()) return;
			// The radio stays in the scene but silent, invisible and intangible; making it
			// kinematic without gravity keeps it from falling once its colliders are off.
			__instance.enabled = false;
			if (__instance.musicSource) __instance.musicSource.Stop();
			foreach (var renderer in __instance.GetComponentsInChildren<Renderer>()) renderer.enabled = false;
			foreach (var collider in __instance.GetComponentsInChildren<Collider>()) collider.enabled = false;
			foreach (var source in __instance.GetComponentsInChildren<AudioSource>()) source.Stop();
			var rigidbody = __instance.GetComponent<Rigidbody>();
			if (rigidbody)
			{
				rigidbody.useGravity = false;
				rigidbody.isKinematic = true;
			}
		}
	}
}
