// The start: builds the game's level, loads the plugin as BepInEx does, then runs one frame after
// each command read from standard input. Arguments name other loaded plugins by GUID.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

Level.Load();
foreach (string guid in args) Chainloader.PluginInfos[guid] = new PluginInfo();
Chainloader.Load(typeof(ScoutExpressions.Plugin));
Frame.Run();
CharacterAnimations scout = Character.localCharacter.refs.animations;
int idle = scout.idle;
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    float seconds = 1 / 60f;
    try
    {
        switch (words[0])
        {
            case "key": Keyboard.current[Enum.Parse<Key>(words[1], true)].Press(words[2] == "down"); break;
            case "mouse": Mouse.current.position.Set(new Vector2(Screen.width / 2f + Number(1), Screen.height / 2f + Number(2))); break;
            case "pad": Gamepad.current[Enum.Parse<GamepadButton>(words[1], true)].Press(words[2] == "down"); break;
            case "stick": Gamepad.current.rightStick.Set(new Vector2(Number(1), Number(2))); break;
            case "online": PhotonNetwork.CreateRoom("example"); break;
            case "offline": PhotonNetwork.LeaveRoom(); break;
            case "focus": Application.Focus(words[1] == "on"); break;
            case "pause" when words[1] == "on": GUIManager.instance.pauseMenu.Open(); break;
            case "pause": GUIManager.instance.pauseMenu.Close(); break;
            case "idles": Character.localCharacter.refs.customization.maxIdles = int.Parse(words[1]); break;
            case "wait": seconds = Number(1); break;
            case "show": Show(); break;
            default: Console.WriteLine("Commands: key <Key> down|up, mouse <x> <y>, pad <GamepadButton> down|up, stick <x> <y>, online, offline, focus on|off, pause on|off, idles <n>, wait <seconds>, show"); continue;
        }
    }
    catch (Exception error) when (error is ArgumentException or FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine("Bad command: " + line);
        continue;
    }
    Frame.Run(seconds);
    if (scout.idle != idle) Console.WriteLine("Scout idle: " + (idle = scout.idle));
}

// Prints the wheel as the player sees it: each shown slot's label, whether its portrait shows,
// and the highlighted title.
static void Show()
{
    Canvas wheel = Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(canvas => canvas.gameObject.activeInHierarchy);
    if (!wheel)
    {
        Console.WriteLine("wheel closed");
        return;
    }
    TextMeshProUGUI[] labels = wheel.GetComponentsInChildren<TextMeshProUGUI>(false);
    RawImage[] poses = wheel.GetComponentsInChildren<RawImage>(false).Where(image => image.name.StartsWith("Scout pose")).ToArray();
    for (int slot = 0; slot < poses.Length; slot++)
        Console.WriteLine($"slot {slot}: {labels[slot].text} ({(poses[slot].enabled ? "portrait" : "name")})");
    TextMeshProUGUI title = labels[^1];
    Console.WriteLine("highlighted: " + (title.enabled ? title.text : "none"));
}
