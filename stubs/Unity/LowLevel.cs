// Stand-in for the Input System's gamepad button names.
namespace UnityEngine.InputSystem.LowLevel;

public enum GamepadButton
{
    DpadUp, DpadDown, DpadLeft, DpadRight, North, East, South, West,
    LeftStick, RightStick, LeftShoulder, RightShoulder, Start, Select, LeftTrigger, RightTrigger
}
