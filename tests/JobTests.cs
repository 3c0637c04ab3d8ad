/*
 * Checks the keyboard wheel and the plugin's set-up from end to end: the config it writes and
 * rereads, failure and conflict messages at start, and aiming, picking and closing the wheel. Each
 * test drives a fresh Game through its Key, Aim and Pointer helpers. It then checks the log text,
 * the shown title and labels, the chosen idle and the windows or objects left behind.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ScoutExpressions.Tests;

public class JobTests
{
    /// <summary>The selected sector's colour: the wheel's cream mixed with the highlight.</summary>
    private static Color Selection(Color32 highlight) => Color.Lerp(new Color32(247, 232, 196, 255), highlight, .48f);

    [Fact]
    public void LoadWritesTheConfigAndReadsEditsAtTheNextStart()
    {
        string folder;
        using (var first = new Game())
        {
            folder = first.Folder;
            Assert.Contains("[Info   :Scout Expressions] Scout Expressions ready. PEAK stand-in", first.Log);
            Assert.Contains("wheel key T, idle RPC Standard.", first.Log);
            string written = File.ReadAllText(first.ConfigFile);
            foreach (string entry in new[] { "WheelKey = T", "EnableController = false", "WheelButton = LeftStick", "Verbose = true", "Highlight = #A3336B", "Idle0 = Confident", "Idle7 = Prepared" })
                Assert.Contains(entry, written);
            // The edits change the key, rename idle 2, blank idle 0, change the highlight and turn
            // verbose logging off. The second Game must pick all of these up when it starts.
            File.WriteAllText(first.ConfigFile, written.Replace("WheelKey = T", "WheelKey = Y").Replace("Idle2 = Focused", "Idle2 = Steady")
                .Replace("Idle0 = Confident", "Idle0 =  ").Replace("#A3336B", "#2050F0").Replace("Verbose = true", "Verbose = false"));
        }

        using var game = new Game(folder);
        Assert.Contains("wheel key Y", game.Log);
        // The old key T no longer opens the wheel once the config names Y.
        game.Key(Key.T, true);
        Assert.Null(game.Wheel);
        game.Key(Key.Y, true);
        game.Pointer(0, 200);
        // A blank Idle0 falls back to the default name, Confident.
        Assert.Equal("Confident", game.Shown.title);
        game.Pointer(200, 0);
        Assert.Equal("Steady", game.Shown.title);
        // Worked red channel for #2050F0: 247 + (32 − 247) × 0.48 = 143.8, divided by 255 in the
        // Color.
        Assert.Equal(Selection(new Color32(0x20, 0x50, 0xF0, 255)), game.Selection);
        game.Key(Key.Y, false);
        Assert.Equal(2, game.Idle);
        // With Verbose off, idle 2 is still applied, but the "Applied idle" line is not logged.
        Assert.DoesNotContain("Applied idle", game.Log);
    }

    [Fact]
    public void SetUpErrorDisablesThePlugin()
    {
        string folder = Game.NewFolder();
        // A folder where the config file should be makes binding fail.
        Directory.CreateDirectory(Path.Combine(folder, "IxriVik.ScoutExpressions.cfg"));
        using var game = new Game(folder);
        // Set-up failure leaves the plugin component disabled and logs one error line.
        Assert.Contains("[Error  :Scout Expressions] Scout Expressions disabled after an initialization or input error.", game.Log);
        Assert.False(game.Plugin.enabled);
    }

    [Fact]
    public void StartWarnsWhenTheOtherWheelIsLoaded()
    {
        using (var alone = new Game()) Assert.DoesNotContain("IdleStanceWheel", alone.Log);
        // Only a Game created with a second id logs the warning; a Game created alone never names
        // the other wheel.
        using var game = new Game(null, "com.example.idlestancewheel");
        Assert.Contains("[Warning:Scout Expressions] IdleStanceWheel is also loaded.", game.Log);
    }

    [Fact]
    public void KeyboardWheelOpensAimsAndPicks()
    {
        using var game = new Game();
        // The pointer offset (200, 0) lands on the third name, Focused, and releasing there makes
        // idle 2 the current one.
        game.Aim(200, 0);
        Assert.Equal(Stances.Names, game.Shown.labels);
        Assert.Equal("Focused", game.Shown.title);
        Assert.Contains("Wheel requested. maxIdles=8, available=8, view=1001.", game.Log);
        Assert.Contains("Wheel typeface: Scout UI SDF.", game.Log);
        // The second active RectTransform under the wheel is scaled to 620/512, about 1.21.
        Assert.Equal(Vector3.one * (620f / 512f), game.Wheel.transform.GetComponentsInChildren<RectTransform>(false)[1].localScale);
        game.Pointer(0, 200);
        Assert.Equal("Confident", game.Shown.title);
        game.Pointer(200, 0);
        game.Key(Key.T, false);
        Assert.Contains("Applied idle 2 locally.", game.Log);
        Assert.Equal(2, game.Idle);
        Assert.Null(game.Wheel);

        // Released inside the dead zone: nothing is picked.
        game.Aim(0, -200);
        // A reach of 130 is inside the dead zone, while 200 selects, so the title clears and
        // releasing changes nothing.
        game.Pointer(0, 130);
        Assert.Null(game.Shown.title);
        game.Key(Key.T, false);
        Assert.Equal(2, game.Idle);

        Character.localCharacter.refs.customization.maxIdles = 4;
        game.Aim(0, -200);
        // The wheel rereads maxIdles each time it opens, so it now shows only the first four
        // names.
        Assert.Equal(Stances.Names.Take(4), game.Shown.labels);
    }

    [Fact]
    public void BadHighlightGivesTheDefaultColour()
    {
        string folder = Game.NewFolder();
        File.WriteAllText(Path.Combine(folder, "IxriVik.ScoutExpressions.cfg"), "[Appearance]\nHighlight = #zzz\n");
        using var game = new Game(folder);
        game.Aim(200, 0);
        // "#zzz" is not hex, so the default highlight (163, 51, 107) is used.
        Assert.Equal(Selection(new Color32(163, 51, 107, 255)), game.Selection);
    }

    [Fact]
    public void PauseOrNoIdlesOpenNoWheel()
    {
        using var game = new Game();
        GUIManager.instance.pauseMenu.Open();
        game.Key(Key.T, true);
        // While the pause menu is open, the key press is refused and logged.
        Assert.Contains("Wheel blocked: pause, console or modal is open.", game.Log);
        Assert.Null(game.Wheel);
        game.Key(Key.T, false);
        GUIManager.instance.pauseMenu.Close();
        Character.localCharacter.refs.customization.maxIdles = 0;
        game.Key(Key.T, true);
        // With no idles available the wheel stays shut, and it leaves no menu window open.
        Assert.Contains("available=0", game.Log);
        Assert.Null(game.Wheel);
        Assert.Empty(MenuWindow.AllActiveWindows);
    }

    [Fact]
    public void EscapeFocusLossAndDeathCloseWithNoPick()
    {
        using var game = new Game();
        Action[] closers =
        {
            () => game.Key(Key.Escape, true),
            () => { Application.Focus(false); Frame.Run(); },
            () => { Character.localCharacter.data.dead = true; Frame.Run(); },
        };
        // Each round reopens the wheel at Focused, closes it one way, then releases T and Escape
        // and restores focus, so the next round starts clean. The idle stays 0 throughout.
        foreach (Action close in closers)
        {
            game.Aim(200, 0);
            Assert.Equal("Focused", game.Shown.title);
            close();
            Assert.Null(game.Wheel);
            game.Key(Key.T, false);
            game.Key(Key.Escape, false);
            Application.Focus(true);
        }
        Assert.Equal(0, game.Idle);
        Assert.Empty(MenuWindow.AllActiveWindows);
    }

    [Fact]
    public void DisablingOrDestroyingThePluginClosesTheWheelAndFreesItsOverlay()
    {
        using var game = new Game();
        game.Aim(200, 0);
        // Disabling the plugin closes the open wheel at once, and no menu window stays registered.
        game.Plugin.enabled = false;
        Assert.Null(game.Wheel);
        Assert.Empty(MenuWindow.AllActiveWindows);
        game.Plugin.enabled = true;
        // T is released before the wheel reopens, so that the later Aim starts a fresh press.
        game.Key(Key.T, false);
        game.Aim(200, 0);
        UnityEngine.Object.Destroy(game.Plugin);
        // Destroying the plugin removes its canvas, its window and every object whose name starts
        // with "Scout Expressions", with no pick applied.
        Assert.Empty(Resources.FindObjectsOfTypeAll<Canvas>());
        Assert.Empty(Resources.FindObjectsOfTypeAll<StanceWindow>());
        Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name.StartsWith("Scout Expressions"));
        Assert.Equal(0, game.Idle);
    }
}
