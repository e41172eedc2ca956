// Stand-in for Unity's InputSystem mouse (the host presses and releases its left button) and for
// UnityEvent, which nothing here listens to.
namespace UnityEngine.InputSystem.Controls
{
    public sealed class ButtonControl
    {
        /// <summary>Set by the host; the player loop remembers it at the end of each frame.</summary>
        public bool isPressed;
        internal bool before;
        public bool wasPressedThisFrame => isPressed && !before;
    }
}

namespace UnityEngine.InputSystem
{
    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public Controls.ButtonControl leftButton { get; } = new();
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}
