// Stand-in for the Input System's controls: buttons and two-axis controls.
namespace UnityEngine.InputSystem.Controls;

public sealed class ButtonControl : InputControl
{
    private bool pressed, next;
    private int changedFrame = -1;

    internal ButtonControl(InputDevice device) : base(device) { }

    public bool isPressed => pressed;
    public bool wasPressedThisFrame => pressed && changedFrame == Time.frameCount;
    public bool wasReleasedThisFrame => !pressed && changedFrame == Time.frameCount;

    /// <summary>Host: the player presses or releases the button; the next frame sees it.</summary>
    public void Press(bool down) => next = down;

    internal override void Advance()
    {
        if (next == pressed) return;
        pressed = next;
        changedFrame = Time.frameCount;
    }
}

public sealed class Vector2Control : InputControl
{
    internal Vector2 value, next;

    internal Vector2Control(InputDevice device) : base(device) { }

    public Vector2 ReadValue() => value;

    /// <summary>Host: the player moves the pointer or the stick; the next frame sees it.</summary>
    public void Set(Vector2 moved) => next = moved;

    internal override void Advance() => value = next;
}
