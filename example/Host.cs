// The host's input to the stand-in game: the local player's look, key and mouse button, a frame at
// a time, and a knock delivered to an object as a collision.
using UnityEngine;

public static class Host
{
    public static void Look(Vector3 point)
    {
        var camera = GameDirector.instance.MainCamera.transform;
        camera.rotation = Quaternion.LookRotation(point - camera.position);
    }

    /// <summary>Looks at a box's centre, or with side 1 or -1 near the viewer's right or left edge of it.</summary>
    public static void Look(BoxCollider box, int side)
    {
        var camera = GameDirector.instance.MainCamera.transform;
        Look(box.transform.TransformPoint(box.center));
        var across = Mathf.Sign(Vector3.Dot(camera.right, box.transform.right)) * side * box.size.x * 0.45f;
        Look(box.transform.TransformPoint(box.center + Vector3.right * across));
    }

    public static void Press(InputKey key)
    {
        SemiFunc.down.Add(key);
        Engine.Step();
        SemiFunc.down.Clear();
    }

    public static void Mouse(bool pressed)
    {
        UnityEngine.InputSystem.Mouse.current.leftButton.isPressed = pressed;
        Engine.Step();
    }

    public static void Knock(GameObject target, Vector3 velocity, Vector3 normal) =>
        target.SendMessage("OnCollisionEnter", new Collision(velocity, new ContactPoint(target.transform.position, normal)));
}
