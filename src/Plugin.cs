/*
 * Runs a hold-to-open selection wheel for the local scout's native idle stances. Update watches
 * for the configured key, or for the gamepad button when that is enabled. TryOpen then either logs
 * why the wheel is blocked, or records the scout, scene and held button, opens the hidden menu
 * window and shows the renderer. While the button is held, PollOpenWheel maps the right stick, or
 * the mouse's offset from screen centre, to a sector, and it closes the wheel whenever a blocking
 * condition appears. Releasing the button applies the highlighted stance through Stances.Apply,
 * and any exception in Awake or Update disables the component.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core.CLI;
using Zorro.UI.Modal;

namespace ScoutExpressions;

[BepInPlugin("IxriVik.ScoutExpressions", "Scout Expressions", "0.2.5")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// One entry per name in Stances.Names, bound as Labels/Idle0, Idle1 and so on; an entry
    /// replaces the default label only when it is not blank.
    /// </summary>
    private readonly ConfigEntry<string>[] labels = new ConfigEntry<string>[Stances.Names.Length];
    private ConfigEntry<Key> key;
    private ConfigEntry<bool> controller;
    private ConfigEntry<GamepadButton> padButton;
    private ConfigEntry<bool> verbose;
    private ConfigEntry<string> accent;
    private NativePortraits portraitCache;
    /// <summary>
    /// Open-instance delegates built by BindWindow; each is called with the window as the instance
    /// it acts on.
    /// </summary>
    private Action<MenuWindow> openWindow, closeWindow;
    /// <summary>
    /// Label buffer reused on every opening; only the first count entries are refreshed, so later
    /// entries may still hold labels from an earlier opening.
    /// </summary>
    private readonly string[] names = new string[Stances.Names.Length];
    private StanceWindow window;
    private WheelRenderer renderer;
    private Character owner;
    /// <summary>
    /// Non-null exactly while the wheel is open, which is how Update chooses between polling the
    /// open wheel and watching for a new press.
    /// </summary>
    private ButtonControl activation;
    /// <summary>
    /// selected is -1 when no sector is highlighted; activatedScene keeps the owner's scene handle
    /// so that a scene change closes the wheel.
    /// </summary>
    private int count, selected = -1, activatedScene;
    /// <summary>
    /// Stays false until the mouse reports movement after opening, and until then the mouse leaves
    /// the selection at -1.
    /// </summary>
    private bool movedMouse;
    private Color highlight;
    /// <summary>
    /// Unavailable makes every selection animate locally instead of being sent over the network.
    /// </summary>
    private IdleReceiver receiver;

    private void Awake()
    {
        try
        {
            key = Config.Bind("Controls", "WheelKey", Key.T, "Hold this Unity Input System key and release to select. None disables keyboard activation.");
            controller = Config.Bind("Controls", "EnableController", false, "Enable the optional gamepad binding.");
            padButton = Config.Bind("Controls", "WheelButton", GamepadButton.LeftStick, "Hold this button and aim the right stick. Choose a free binding.");
            verbose = Config.Bind("Diagnostics", "Verbose", true, "Log the available idle range when the wheel opens and the outcome on selection.");
            accent = Config.Bind("Appearance", "Highlight", "#A3336B", "Selected sector color as an HTML hex color, e.g. #A3336B.");
            for (int i = 0; i < labels.Length; i++)
                labels[i] = Config.Bind("Labels", "Idle" + i, Stances.Names[i], "Short wheel label for native idle " + i + ".");
            // BindWindow throws when either method is missing or returns a value, and the catch
            // below then disables the plugin before any input is handled.
            openWindow = BindWindow("Open");
            closeWindow = BindWindow("Close");
            receiver = IdleProtocol.Detect(typeof(CharacterCustomization));
            if (receiver == IdleReceiver.Unavailable) Logger.LogWarning("No compatible native idle RPC found. Selections will animate locally.");

            // The object is inactive and parented to the plugin's own object, so adding
            // StanceWindow does not run its Awake or OnEnable until the object is activated.
            GameObject windowObject = new("Scout Expressions");
            windowObject.SetActive(false);
            windowObject.transform.SetParent(transform, false);
            window = windowObject.AddComponent<StanceWindow>();
            renderer = new WheelRenderer();
            portraitCache = new NativePortraits(renderer, Logger);
            Logger.LogInfo($"Scout Expressions ready. PEAK {Application.version}, game assembly {typeof(Character).Module.ModuleVersionId}, wheel key {key.Value}, idle RPC {receiver}.");
        }
        catch (Exception error)
        {
            DisableAfterError(error);
        }
    }

    private void Start()
    {
        if (Chainloader.PluginInfos.ContainsKey("com.example.idlestancewheel"))
            Logger.LogWarning("IdleStanceWheel is also loaded. Disable it for a clean playtest of the wheel and native random idles.");
    }

    /// <summary>
    /// Finds a parameterless method declared directly on MenuWindow and requires a void return, so
    /// later calls go through a delegate instead of reflection.
    /// </summary>
    private static Action<MenuWindow> BindWindow(string name)
    {
        MethodInfo method = AccessTools.DeclaredMethod(typeof(MenuWindow), name, Type.EmptyTypes);
        if (method == null || method.ReturnType != typeof(void))
            throw new MissingMethodException(typeof(MenuWindow).FullName, name);
        return (Action<MenuWindow>)Delegate.CreateDelegate(typeof(Action<MenuWindow>), method);
    }

    private void Update()
    {
        try
        {
            // While a wheel is open, new presses are ignored and each frame only polls that wheel.
            if (activation != null)
            {
                PollOpenWheel();
                return;
            }

            Keyboard keyboard = Keyboard.current;
            Gamepad gamepad = Gamepad.current;
            ButtonControl button = null;
            // The keyboard key takes priority when both are pressed in the same frame, and
            // Key.None skips the keyboard entirely. The gamepad is read only when EnableController
            // is true.
            if (keyboard != null && key.Value != Key.None && keyboard[key.Value].wasPressedThisFrame) button = keyboard[key.Value];
            else if (controller.Value && gamepad != null && gamepad[padButton.Value].wasPressedThisFrame) button = gamepad[padButton.Value];
            // The button must still be held in this frame for the wheel to open.
            if (button is { isPressed: true }) TryOpen(button);
        }
        catch (Exception error)
        {
            DisableAfterError(error);
        }
    }

    /// <summary>
    /// The checks run in order and only the first reason is logged. The GUI status flags are read
    /// last because gui is known to be non-null only after the earlier checks pass.
    /// </summary>
    private void TryOpen(ButtonControl button)
    {
        GUIManager gui = GUIManager.instance;
        Character scout = Character.localCharacter;
        string blocked = null;
        // Keyboard activation aims with the mouse, so it needs a mouse device.
        if (button.device is Keyboard && Mouse.current == null) blocked = "no active mouse";
        else if (!Stances.Ready(scout)) blocked = "local scout is unavailable, incapacitated or not locally controlled";
        else if (!gui) blocked = "game UI is unavailable";
        else blocked = BlockingWindow(gui);
        if (blocked == null && (gui.windowBlockingInput || gui.windowShowingCursor))
            blocked = "PEAK is using the cursor or blocking gameplay input";
        if (blocked != null)
        {
            if (verbose.Value) Logger.LogInfo("Wheel blocked: " + blocked + ".");
            return;
        }

        // Example: maxIdles 5 gives count 5, so five labels are filled and WheelGeometry.Hit later
        // returns -1 for sectors 5 to 7.
        count = Stances.Count(scout);
        if (verbose.Value) Logger.LogInfo($"Wheel requested. maxIdles={scout.refs.customization.maxIdles}, available={count}, view={scout.refs.view.ViewID}.");
        if (count == 0) return;
        for (int i = 0; i < count; i++) names[i] = string.IsNullOrWhiteSpace(labels[i].Value) ? Stances.Names[i] : labels[i].Value.Trim();
        // An unparsable Highlight value falls back to the same default colour, and alpha is forced
        // to 1 even if the config string carries its own alpha.
        if (!ColorUtility.TryParseHtmlString(accent.Value, out highlight)) highlight = new Color32(163, 51, 107, 255);
        highlight.a = 1;
        // These fields are the open state that PollOpenWheel reads. selected and movedMouse are
        // reset so nothing carries over from the previous opening.
        activatedScene = scout.gameObject.scene.handle;
        owner = scout;
        activation = button;
        selected = -1;
        movedMouse = false;
        openWindow(window);
        gui.UpdateWindowStatus();
        portraitCache.Wake();
        // Show draws count labels in the highlight colour and returns the name of the typeface it
        // used, which is logged only.
        string typeface = renderer.Show(gui, names, count, highlight);
        if (verbose.Value) Logger.LogInfo("Wheel typeface: " + typeface + ".");
    }

    /// <summary>
    /// Returns a short reason, or null when nothing blocks. It is used before opening and again on
    /// every frame while open, so any of these conditions appearing later also closes the wheel.
    /// </summary>
    private string BlockingWindow(GUIManager gui)
    {
        if (!Application.isFocused || LoadingScreenHandler.loading) return "game is unfocused or loading";
        if (gui.emoteWheel && gui.emoteWheel.activeSelf || gui.backpackWheel && gui.backpackWheel.gameObject.activeSelf) return "vanilla wheel is open";
        if (GUIManager.InPauseMenu || DebugUIHandler.IsOpen || Modal.IsOpen) return "pause, console or modal is open";
        // The wheel's own window is skipped, so it does not count against itself once open.
        foreach (MenuWindow open in MenuWindow.AllActiveWindows)
            if (open && open != window && (open.blocksPlayerInput || open.showCursorWhileOpen)) return "open menu " + open.GetType().Name;
        // A focused TextMeshPro or legacy input field means keystrokes are going into text entry.
        GameObject selected = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
        if (selected && ((selected.TryGetComponent<TMP_InputField>(out TMP_InputField field) && field.isFocused) ||
            (selected.TryGetComponent<InputField>(out InputField legacy) && legacy.isFocused)))
            return "text field has keyboard focus";
        return null;
    }

    private void PollOpenWheel()
    {
        GUIManager gui = GUIManager.instance;
        // Comparing scene handles also catches the owner moving to a different scene, not only the
        // owner being destroyed.
        bool sameScene = owner && owner.gameObject.scene.handle == activatedScene;
        // Each of these closes the wheel without applying anything: the window was closed
        // elsewhere, the device was removed, keyboard activation has no mouse, the scout is no
        // longer ready, the scene changed, a blocking window appeared, or Escape was pressed.
        if (!window.isOpen || !activation.device.added || !gui || activation.device is Keyboard && Mouse.current == null ||
            !Stances.Ready(owner) || !sameScene || BlockingWindow(gui) != null || Keyboard.current?.escapeKey.wasPressedThisFrame == true)
        {
            CloseWheel();
            return;
        }

        if (activation.device is Gamepad gamepad)
        {
            Vector2 stick = gamepad.rightStick.ReadValue();
            // Hit uses atan2(x, y) with sectors running clockwise. Stick (0, 1) gives sector 0 at
            // the top, and (1, 0) gives floor(2 + 8.5) % 8 = 2 at the right.
            selected = WheelGeometry.Hit(stick.x, stick.y, 0.4f, count);
        }
        else if (Mouse.current is { } mouse && Cursor.lockState != CursorLockMode.Locked)
        {
            movedMouse |= mouse.delta.ReadValue().sqrMagnitude > 0f;
            if (movedMouse)
            {
                // Sectors are measured around the screen centre, and the dead zone scales with
                // WheelRenderer.Diameter.
                Vector2 pointer = mouse.position.ReadValue() - new Vector2(Screen.width, Screen.height) * 0.5f;
                selected = WheelGeometry.Hit(pointer.x, pointer.y, WheelRenderer.Diameter * 0.22265625f, count);
            }
        }

        // While the button is held, only the highlight changes.
        if (activation.isPressed) { renderer.UpdateSelection(selected); return; }

        // owner is copied first because CloseWheel clears it, and the wheel is closed before the
        // stance is applied.
        Character scout = owner;
        // Only a release seen in this frame confirms the choice. If the button stopped being
        // pressed without a detected release, the wheel closes with nothing applied.
        int confirmed = activation.wasReleasedThisFrame ? selected : -1;
        CloseWheel();
        if (confirmed >= 0)
        {
            string outcome = Stances.Apply(scout, confirmed, receiver);
            if (verbose.Value) Logger.LogInfo(outcome);
        }
    }

    /// <summary>
    /// Idempotent. It also runs on focus loss, disable and destroy, and it closes the window only
    /// if the window is still open.
    /// </summary>
    private void CloseWheel()
    {
        activation = null;
        owner = null;
        selected = -1;
        renderer?.Hide();
        if (window && window.isOpen) closeWindow(window);
    }

    private void OnApplicationFocus(bool focused) { if (!focused) CloseWheel(); }

    /// <summary>
    /// Runs every frame whether the wheel is open or not, passing -1 when nothing is highlighted.
    /// </summary>
    private void LateUpdate() { portraitCache?.Tick(selected); }

    /// <summary>
    /// Also reached when DisableAfterError sets enabled to false, so an error closes the wheel and
    /// disposes the portrait cache.
    /// </summary>
    private void OnDisable()
    {
        CloseWheel();
        portraitCache?.Dispose();
    }

    /// <summary>
    /// Unity calls OnDisable before OnDestroy, so the portrait cache reaches Dispose from both. The
    /// null-conditional calls cover fields left null when Awake failed early.
    /// </summary>
    private void OnDestroy()
    {
        CloseWheel();
        portraitCache?.Dispose();
        renderer?.Dispose();
        if (window) Destroy(window.gameObject);
    }

    /// <summary>
    /// Setting enabled to false stops Update and LateUpdate and triggers OnDisable.
    /// </summary>
    private void DisableAfterError(Exception error)
    {
        Logger.LogError("Scout Expressions disabled after an initialization or input error. " + error);
        enabled = false;
    }
}
