/*
 * Stand-in for Unity's Input System devices: the keyboard keys and mouse state that the mods read.
 * The stand-in game sets every control once a frame through SetState, which also works out
 * wasPressedThisFrame from the previous frame's state.
 */
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        public void SetState(bool pressed)
        {
            wasPressedThisFrame = pressed && !isPressed;
            isPressed = pressed;
        }
    }

    public sealed class KeyControl : ButtonControl { }

    public sealed class Vector2Control
    {
        private Vector2 _value;
        public Vector2 ReadValue() => _value;
        public void SetState(Vector2 value) => _value = value;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public sealed class Keyboard
    {
        public static Keyboard current { get; set; }
        public readonly KeyControl leftCtrlKey = new(), rightCtrlKey = new(), leftAltKey = new(), rightAltKey = new();
        public readonly KeyControl f4Key = new(), f5Key = new(), f6Key = new(), f7Key = new(), f8Key = new();
        public readonly KeyControl f9Key = new(), f10Key = new(), f11Key = new(), f12Key = new();
    }

    public sealed class Mouse
    {
        public static Mouse current { get; set; }
        /// <summary>Pointer position in pixels from the bottom-left corner.</summary>
        public Vector2Control position { get; } = new();
        public ButtonControl leftButton { get; } = new();
    }
}
