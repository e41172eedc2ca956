/*
 * Finds a resting pose for the radio against one end wall of a cart, expressed in the cart's local
 * space. The "In Cart" box sets the cart's centre and half-extents. Walls are box colliders under
 * "Cart Wall Collider" parents: the code first projects them to find the outermost end, then casts
 * a ray inward to find the first wall surface. The radio is placed against that surface, shifted
 * sideways so it clears the side wall, and turned ninety degrees about Y.
 */
using UnityEngine;

namespace IxviZo;

internal static class RadioCartSlot
{
    internal static bool TryGet(PhysGrabCart cart, Vector3 radioPosition,
        float radioHalfWidth, float radioHalfDepth,
        out Vector3 point, out Quaternion rotation)
    {
        point = Vector3.zero;
        rotation = Quaternion.identity;

        var cartTransform = cart.transform;
        var inCart = cartTransform.Find("In Cart");
        if (!inCart) return false;

        // Box extents are projected onto cart axes by summing the absolute components of each
        // rotated half-axis, which gives the half-length of the box along that axis.
        var inCartPosition = cartTransform.InverseTransformPoint(inCart.position);
        var inCartHalf = inCart.localScale * 0.5f;

        var cartAxisX = cartTransform.TransformVector(Vector3.right);
        var cartAxisZ = cartTransform.TransformVector(Vector3.forward);
        var cartScaleX = cartAxisX.magnitude;
        var cartScaleZ = cartAxisZ.magnitude;
        // These magnitudes convert world lengths into cart-local units later, so a near-zero scale
        // would make those divisions blow up.
        if (cartScaleX < 0.001f || cartScaleZ < 0.001f) return false;

        var cartGrabPoint = cart.cartGrabPoint;
        // The sign is -1 when the grab point lies more than 0.15 along local Z past the In Cart
        // centre. It flips both the chosen end along X and the sideways shift.
        var cartSign = cartGrabPoint &&
                       cartTransform.InverseTransformPoint(cartGrabPoint.position).z
                           > inCartPosition.z + 0.15f
            ? -1f : 1f;
        var inCartAxisX = cartTransform.InverseTransformVector(inCart.right * inCartHalf.x);
        var inCartAxisY = cartTransform.InverseTransformVector(inCart.up * inCartHalf.y);
        var inCartAxisZ = cartTransform.InverseTransformVector(inCart.forward * inCartHalf.z);
        var inCartLength = Mathf.Abs(inCartAxisX.x) + Mathf.Abs(inCartAxisY.x) + Mathf.Abs(inCartAxisZ.x);
        var radioDistance = cartSign
                            * (cartTransform.InverseTransformPoint(radioPosition).x
                                - inCartPosition.x);
        // The radio must sit past 45% of the half-length toward that end (at least 0.05) and
        // within 2 units of the In Cart centre. For a half-length of 0.6, the threshold is 0.27.
        if (radioDistance < Mathf.Max(0.05f, inCartLength * 0.45f) ||
            (radioPosition - inCart.position).sqrMagnitude > 4f)
            return false;

        var inCartWidth = Mathf.Abs(inCartAxisZ.z) + Mathf.Abs(inCartAxisY.z) + Mathf.Abs(inCartAxisX.z);
        var radioHalfWidthInCart = (radioHalfWidth + 0.05f) / cartScaleZ;
        // The sideways shift is capped at 55% of the half-width. With a half-width of 0.5 and a
        // radio half-width of 0.2, the shift is min(0.275, 0.3) = 0.275.
        var inwardShift = Mathf.Min(inCartWidth * 0.55f,
            Mathf.Max(0f, inCartWidth - radioHalfWidthInCart));
        var slot = inCartPosition - Vector3.forward * cartSign * inwardShift;
        var walls = cart.GetComponentsInChildren<BoxCollider>();
        var cartEndEdge = inCartLength;
        foreach (var wall in walls)
        {
            if (!IsWall(wall)) continue;
            var wallTransform = wall.transform;
            var localToCart = cartTransform.worldToLocalMatrix * wallTransform.localToWorldMatrix;
            var wallHalf = wall.size * 0.5f;
            var wallHalfLength = Mathf.Abs(localToCart.MultiplyVector(Vector3.right * wallHalf.x).x)
                                 + Mathf.Abs(localToCart.MultiplyVector(Vector3.up * wallHalf.y).x)
                                 + Mathf.Abs(localToCart.MultiplyVector(Vector3.forward * wallHalf.z).x);
            var wallCenter = localToCart.MultiplyPoint3x4(wall.center);
            // The loop keeps the farthest signed extent of any wall along X. It starts at the In
            // Cart half-length, so it never ends up shorter than that.
            cartEndEdge = Mathf.Max(cartEndEdge,
                cartSign * (wallCenter.x - inCartPosition.x) + wallHalfLength);
        }

        // The ray starts 0.25 world units beyond that edge and points back toward the centre. Each
        // hit shortens rayDistance, so the final cartEndEdge is the first wall face the ray meets.
        var rayDistance = (cartEndEdge - inCartLength) * cartScaleX + 0.55f;
        var rayStart = cartTransform.TransformPoint(
            slot + Vector3.right * cartSign * (cartEndEdge + 0.25f / cartScaleX));
        var ray = new Ray(rayStart, -cartTransform.right * cartSign);
        foreach (var wall in walls)
        {
            if (!IsWall(wall) || !wall.Raycast(ray, out var hit, rayDistance)) continue;
            rayDistance = hit.distance;
            cartEndEdge = cartSign
                          * (cartTransform.InverseTransformPoint(hit.point).x - inCartPosition.x);
        }

        // Leaves an 8 mm gap plus the radio's half-depth, both converted into cart units.
        point = slot + Vector3.right * cartSign * (cartEndEdge
            + (0.008f + radioHalfDepth) / cartScaleX);
        rotation = Quaternion.Euler(0f, cartSign * 90f, 0f);
        return true;
    }

    private static bool IsWall(BoxCollider box)
    {
        var parent = box.transform.parent;
        // Counts only enabled, solid boxes, so triggers and disabled parts never move the end
        // edge.
        return box.enabled && !box.isTrigger
            && parent && parent.name.Contains("Cart Wall Collider");
    }
}
