// Stand-in for Unity's InputSystem mouse: the host presses and releases its left button.
namespace UnityEngine.InputSystem;

public sealed class Mouse
{
    public static Mouse current { get; } = new();
    public ButtonControl leftButton { get; } = new();
}

public sealed class ButtonControl
{
    /// <summary>Set by the host; the player loop remembers it at the end of each frame.</summary>
    public bool isPressed;
    internal bool before;
    public bool wasPressedThisFrame => isPressed && !before;
}
