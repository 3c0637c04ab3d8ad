using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScoutExpressions.Tests;

/// <summary>Loads the level and the plugin as the example does, runs frames and reads the log and the wheel.</summary>
internal sealed class Game : IDisposable
{
    private static readonly TextWriter Console = System.Console.Out;
    private readonly StringWriter log = new();

    public Game(string folder = null, params string[] otherPlugins)
    {
        Folder = folder ?? NewFolder();
        Paths.ConfigPath = Folder;
        System.Console.SetOut(log);
        Level.Load();
        foreach (string guid in otherPlugins) Chainloader.PluginInfos[guid] = new PluginInfo();
        Plugin = Chainloader.Load(typeof(Plugin));
        Frame.Run();
    }

    public string Folder { get; }

    /// <summary>An empty config folder beside the test build.</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "config", Guid.NewGuid().ToString("N"))).FullName;
    public string ConfigFile => Path.Combine(Folder, "IxriVik.ScoutExpressions.cfg");
    public BaseUnityPlugin Plugin { get; }
    public string Log => log.ToString();
    public int Idle => Character.localCharacter.refs.animations.idle;
    public Canvas Wheel => Resources.FindObjectsOfTypeAll<Canvas>().FirstOrDefault(canvas => canvas.gameObject.activeInHierarchy);

    public Color Selection => Wheel.GetComponentsInChildren<RawImage>(false).Single(image => image.name == "Selection").color;

    /// <summary>The shown slots' labels, then the highlighted title or null.</summary>
    public (string[] labels, string title) Shown
    {
        get
        {
            TextMeshProUGUI[] texts = Wheel.GetComponentsInChildren<TextMeshProUGUI>(false);
            return (texts.Where(t => t.name.StartsWith("Stance")).Select(t => t.text).ToArray(), texts[^1].enabled ? texts[^1].text : null);
        }
    }

    public void Key(Key key, bool down) { Keyboard.current[key].Press(down); Frame.Run(); }
    public void Pointer(float x, float y) { Mouse.current.position.Set(new Vector2(960 + x, 540 + y)); Frame.Run(); }

    /// <summary>Holds T and moves the pointer from the centre to (x, y).</summary>
    public void Aim(float x, float y)
    {
        Key(UnityEngine.InputSystem.Key.T, true);
        Pointer(0, 0);
        Pointer(x, y);
    }

    public void Dispose()
    {
        System.Console.SetOut(Console);
        Level.Load();
    }
}
