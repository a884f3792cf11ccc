/*
 * Stand-in for Unity's Input System, which is not served here: a gamepad and a keyboard whose
 * buttons the host presses and releases. A press counts as "this frame" until the next
 * PlayerLoop step has run.
 */
namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        int _downFrame = -1;
        bool _pressed;
        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressed && _downFrame == Time.frameCount;
        /// <summary>Host side: presses the button for the coming frame, or releases it.</summary>
        public void Set(bool pressed)
        {
            if (pressed && !_pressed) _downFrame = Time.frameCount + 1;
            _pressed = pressed;
        }
    }

    public class DpadControl
    {
        public readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(), left = new ButtonControl(), right = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public class Gamepad
    {
        /// <summary>Null while no gamepad is connected.</summary>
        public static Gamepad current;
        public readonly DpadControl dpad = new DpadControl();
        public readonly ButtonControl buttonSouth = new ButtonControl(), buttonEast = new ButtonControl(),
            buttonWest = new ButtonControl(), buttonNorth = new ButtonControl(),
            leftShoulder = new ButtonControl(), rightShoulder = new ButtonControl(),
            leftTrigger = new ButtonControl(), rightTrigger = new ButtonControl(),
            leftStickButton = new ButtonControl(), rightStickButton = new ButtonControl(),
            selectButton = new ButtonControl(), startButton = new ButtonControl();
    }

    public class Keyboard
    {
        public static Keyboard current = new Keyboard();
        public readonly ButtonControl altKey = new ButtonControl(), ctrlKey = new ButtonControl(), shiftKey = new ButtonControl();
    }
}
