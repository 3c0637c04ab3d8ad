// Stand-in for Unity's Input System: devices that can be plugged in and out, whose controls
// take the player's input at the start of each frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem;

public static class InputSystem
{
    private static readonly List<InputDevice> devices = new();

    /// <summary>Host: plugs a device in; it becomes the current one of its kind.</summary>
    public static T AddDevice<T>() where T : InputDevice, new()
    {
        var device = new T { added = true };
        devices.Add(device);
        device.MakeCurrent(true);
        return device;
    }

    /// <summary>Host: unplugs a device.</summary>
    public static void RemoveDevice(InputDevice device)
    {
        devices.Remove(device);
        device.added = false;
        device.MakeCurrent(false);
    }

    /// <summary>Moves each device on to what the player did since the last frame.</summary>
    internal static void Update()
    {
        foreach (InputDevice device in devices) device.Advance();
    }
}

public abstract class InputDevice
{
    internal readonly List<InputControl> controls = new();
    private readonly Dictionary<object, ButtonControl> buttons = new();

    public bool added { get; internal set; }

    internal ButtonControl Button(object name) => buttons.TryGetValue(name, out ButtonControl button) ? button : buttons[name] = new ButtonControl(this);

    internal abstract void MakeCurrent(bool current);

    internal virtual void Advance()
    {
        foreach (InputControl control in controls) control.Advance();
    }
}

public abstract class InputControl
{
    protected InputControl(InputDevice device)
    {
        this.device = device;
        device.controls.Add(this);
    }

    public InputDevice device { get; }

    internal abstract void Advance();
}

public sealed class Keyboard : InputDevice
{
    public static Keyboard current { get; private set; }

    public ButtonControl this[Key key] => Button(key);
    public ButtonControl escapeKey => this[Key.Escape];

    internal override void MakeCurrent(bool on) => current = on ? this : current == this ? null : current;
}

public sealed class Gamepad : InputDevice
{
    public Gamepad() => rightStick = new Vector2Control(this);

    public static Gamepad current { get; private set; }

    public ButtonControl this[GamepadButton button] => Button(button);
    public Vector2Control rightStick { get; }

    internal override void MakeCurrent(bool on) => current = on ? this : current == this ? null : current;
}

public sealed class Mouse : InputDevice
{
    public Mouse()
    {
        position = new Vector2Control(this);
        delta = new Vector2Control(this);
    }

    public static Mouse current { get; private set; }

    public Vector2Control position { get; }
    /// <summary>How far the pointer moved in this frame.</summary>
    public Vector2Control delta { get; }

    internal override void MakeCurrent(bool on) => current = on ? this : current == this ? null : current;

    internal override void Advance()
    {
        Vector2 from = position.ReadValue();
        base.Advance();
        delta.value = position.ReadValue() - from;
    }
}

/// <summary>
/// The members' numbers differ from Unity's Key, which lists more keys between these, so only the
/// names match.
/// </summary>
public enum Key
{
    None, Space, Enter, Tab, Escape, Backspace, LeftShift, RightShift, LeftCtrl, RightCtrl, LeftAlt, RightAlt,
    A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
    F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}
