// Stand-in for Unity's physics: colliders (a BoxCollider is a rotated, scaled box), a Rigidbody's
// settings with no simulation, ray casts over enabled colliders on active objects, and collisions
// that the host builds and delivers with SendMessage("OnCollisionEnter", …).
using System;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public abstract class Collider : Component
{
    public bool enabled = true, isTrigger;
    public abstract bool Raycast(Ray ray, out RaycastHit hit, float maxDistance);
}

public sealed class BoxCollider : Collider
{
    public Vector3 center, size = Vector3.one;

    /// <summary>A slab test in the box's local space, where the ray keeps its parameter.</summary>
    public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
    {
        hit = default;
        var toLocal = transform.worldToLocalMatrix;
        Vector3 start = toLocal.MultiplyPoint3x4(ray.origin) - center, step = toLocal.MultiplyVector(ray.direction);
        float[] origin = [start.x, start.y, start.z], direction = [step.x, step.y, step.z], half = [size.x / 2, size.y / 2, size.z / 2];
        float near = 0, far = maxDistance;
        for (var axis = 0; axis < 3; axis++)
        {
            if (MathF.Abs(direction[axis]) < 1e-8f)
            {
                if (MathF.Abs(origin[axis]) > half[axis]) return false;
                continue;
            }
            float enter = (-half[axis] - origin[axis]) / direction[axis], exit = (half[axis] - origin[axis]) / direction[axis];
            near = MathF.Max(near, MathF.Min(enter, exit));
            far = MathF.Min(far, MathF.Max(enter, exit));
            if (near > far) return false;
        }
        hit = new RaycastHit { collider = this, distance = near, point = ray.origin + ray.direction * near };
        return true;
    }
}

public sealed class Rigidbody : Component
{
    public float maxLinearVelocity, maxAngularVelocity, linearDamping, angularDamping;
    public bool useGravity = true, isKinematic;

    // No body is simulated, so there is no centre of mass or inertia to reset.
    public void ResetCenterOfMass() { }
    public void ResetInertiaTensor() { }
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var count = 0;
        var ray = new Ray(origin, direction);
        foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            if (count < results.Length && collider.enabled && (layerMask & 1 << collider.gameObject.layer) != 0
                && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                && collider.Raycast(ray, out var hit, maxDistance))
                results[count++] = hit;
        return count;
    }
}

public struct ContactPoint(Vector3 point, Vector3 normal)
{
    public Vector3 point = point, normal = normal;
}

public sealed class Collision(Vector3 velocity, params ContactPoint[] contacts)
{
    public Vector3 relativeVelocity => velocity;
    public int contactCount => contacts.Length;
    public ContactPoint GetContact(int index) => contacts[index];
}
