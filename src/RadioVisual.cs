/*
 * Builds the radio item's look and grab volume from a source hierarchy. Attach copies the active,
 * enabled mesh renderers of the source tree under a new child of the item, sharing their meshes
 * and materials. It then measures the combined bounds in item space, scales the copy so its
 * longest side is 0.46 and recentres it on the item origin. Last, it adds a box collider sized to
 * the scaled bounds, on the given layer and with the grab tag.
 */
using UnityEngine;

namespace IxviZo;

/// <summary>
/// Installs one static copy of the shop radio mesh and one box grab volume.
/// </summary>
static class RadioVisual
{
	/// <summary>
	/// Attaches a normalized visible mesh and one box grab collider to a spawned item.
	/// </summary>
	internal static void Attach(Transform source, Transform item, int colliderLayer)
	{
		var visual = new GameObject("Radio model").transform;
		visual.SetParent(item, false);
		// The yaw is set before measuring, so the bounds already include it.
		visual.localRotation = Quaternion.Euler(0, -90, 0);
		CopyMesh(source, visual);
		CopyChildren(source, visual);

		var filters = visual.GetComponentsInChildren<MeshFilter>(true);
		if (filters.Length == 0) throw new System.InvalidOperationException("The shop radio has no visible mesh.");
		// Measured while the visual is still at unit scale and the origin, so the scale and offset
		// below apply directly.
		var bounds = BoundsInItemSpace(filters, item);
		var extent = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
		if (extent < 0.01f) throw new System.InvalidOperationException("The shop radio mesh has empty bounds.");
		// Example: a longest side of 0.92 gives scale 0.5, and a bounds centre of (0, 0.2, 0)
		// gives a local position of (0, -0.1, 0).
		var scale = 0.46f / extent;
		visual.localScale = Vector3.one * scale;
		visual.localPosition = -bounds.center * scale;

		var grab = new GameObject("Radio grab bounds");
		grab.layer = colliderLayer;
		grab.tag = "Phys Grab Object";
		grab.transform.SetParent(item, false);
		var collider = grab.AddComponent<BoxCollider>();
		var scaled = bounds.size * scale;
		// Each side is at least 0.08, so a flat mesh still gets a grabbable box.
		collider.size = new Vector3(Mathf.Max(0.08f, scaled.x), Mathf.Max(0.08f, scaled.y), Mathf.Max(0.08f, scaled.z));
		grab.AddComponent<PhysGrabObjectCollider>();
	}

	static void CopyChildren(Transform source, Transform destination)
	{
		foreach (Transform child in source)
		{
			// Inactive children are skipped together with their whole subtree; copies carry only
			// their transform and mesh.
			if (!child.gameObject.activeSelf) continue;
			var copy = new GameObject(child.name).transform;
			copy.SetParent(destination, false);
			copy.localPosition = child.localPosition;
			copy.localRotation = child.localRotation;
			copy.localScale = child.localScale;
			CopyMesh(child, copy);
			CopyChildren(child, copy);
		}
	}

	static void CopyMesh(Transform source, Transform destination)
	{
		var renderer = source.GetComponent<MeshRenderer>();
		var filter = source.GetComponent<MeshFilter>();
		if (!renderer || !renderer.enabled || !filter || !filter.sharedMesh) return;
		destination.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
		var copied = destination.gameObject.AddComponent<MeshRenderer>();
		copied.sharedMaterials = renderer.sharedMaterials;
		copied.shadowCastingMode = renderer.shadowCastingMode;
		copied.receiveShadows = renderer.receiveShadows;
	}

	static Bounds BoundsInItemSpace(MeshFilter[] filters, Transform item)
	{
		var first = filters[0];
		// Seeding with the first mesh centre and zero size keeps the item origin out of the
		// bounds.
		var bounds = new Bounds(item.InverseTransformPoint(first.transform.TransformPoint(first.sharedMesh.bounds.center)), Vector3.zero);
		foreach (var filter in filters)
		{
			var local = filter.sharedMesh.bounds;
			// Maps the mesh's local corners into item space; bits 0, 1 and 2 of i choose max x, y
			// and z, so i = 5 gives (max x, min y, max z).
			var matrix = item.worldToLocalMatrix * filter.transform.localToWorldMatrix;
			for (var i = 0; i < 8; i++)
			{
				var corner = new Vector3(
					(i & 1) == 0 ? local.min.x : local.max.x,
					(i & 2) == 0 ? local.min.y : local.max.y,
					(i & 4) == 0 ? local.min.z : local.max.z);
				bounds.Encapsulate(matrix.MultiplyPoint3x4(corner));
			}
		}
		return bounds;
	}
}
