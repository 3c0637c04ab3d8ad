/*
 * Checks the plugin's paths that go through the networked room, the gamepad and the portrait
 * studio. Each test builds a Game, drives it with the Game helpers or with Frame.Run, and checks
 * the log text, the chosen idle and the objects left in the scene. Each Game is disposed by a
 * using declaration or block before its test ends.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace ScoutExpressions.Tests;

/// <summary>The jobs that rest on Photon's room, the gamepad and the passport model.</summary>
public class HostJobTests
{
    [Fact]
    public void PickInARoomReplacesThisPlayersBufferedIdle()
    {
        using var game = new Game();
        PhotonNetwork.CreateRoom("test");
        // Aiming at (200, 0) picks idle 2. In a room the pick is sent as a buffered RPC on view
        // 1001 instead of being applied directly.
        game.Aim(200, 0);
        game.Key(Key.T, false);
        Assert.Contains("Sent idle 2 on owned view 1001 (AllBuffered, cache replacement queued=True).", game.Log);
        Assert.Equal(2, game.Idle);
        game.Aim(0, 200);
        game.Key(Key.T, false);
        Assert.Equal(0, game.Idle);
        // Assert.Single shows that the second pick replaced the first buffered call rather than
        // being added to it. Only the idle 0 call from actor 1 stays in the buffer.
        var call = Assert.Single(PhotonNetwork.BufferedRPCs);
        Assert.Equal((1001, "SetCharacterIdle_RPC", 1), (call.view, call.method, call.actor));
        Assert.Equal(new object[] { 0 }, call.parameters);

        // Once out of the room, the same pick is applied locally and no RPC is sent.
        PhotonNetwork.LeaveRoom();
        game.Aim(200, 0);
        game.Key(Key.T, false);
        Assert.Contains("Applied idle 2 locally.", game.Log);
    }

    [Fact]
    public void GamepadWheelOpensWhenEnabledAimsWithTheRightStickAndPicks()
    {
        // This Game reads the default config, where the controller is off, so holding the stick
        // button opens no wheel.
        using (var off = new Game())
        {
            Gamepad.current[GamepadButton.LeftStick].Press(true);
            Frame.Run();
            Assert.Null(off.Wheel);
        }

        string folder = Game.NewFolder();
        File.WriteAllText(Path.Combine(folder, "IxriVik.ScoutExpressions.cfg"), "[Controls]\nEnableController = true\n");
        using var game = new Game(folder);
        Gamepad pad = Gamepad.current;
        pad[GamepadButton.LeftStick].Press(true);
        // A deflection of .39 is too small to select a sector, so no title is shown even after two
        // frames.
        pad.rightStick.Set(new Vector2(.39f, 0));
        Frame.Run();
        Frame.Run();
        Assert.Null(game.Shown.title);
        // Full deflection to the right selects the same sector that the keyboard test reaches at
        // (200, 0).
        pad.rightStick.Set(new Vector2(1, 0));
        Frame.Run();
        Assert.Equal("Focused", game.Shown.title);
        pad[GamepadButton.LeftStick].Press(false);
        Frame.Run();
        Assert.Equal(2, game.Idle);

        // Unplugged while held: the wheel closes with no pick.
        pad[GamepadButton.LeftStick].Press(true);
        pad.rightStick.Set(new Vector2(0, 1));
        Frame.Run();
        Frame.Run();
        Assert.Equal("Confident", game.Shown.title);
        // Removing the pad while the button is held and Confident is shown must close the wheel
        // without applying Confident. The idle stays at the earlier pick.
        InputSystem.RemoveDevice(pad);
        Frame.Run();
        Assert.Null(game.Wheel);
        Assert.Equal(2, game.Idle);
    }

    /// <summary>
    /// FindObjectsOfTypeAll also finds inactive objects. SingleOrDefault gives null once the studio
    /// is gone and throws if two studios exist.
    /// </summary>
    private static GameObject Studio => Resources.FindObjectsOfTypeAll<GameObject>().SingleOrDefault(o => o.name == "Scout Expressions • Portrait studio");

    [Fact]
    public void PortraitsCloneThePassportRigWithCopiesOfTheScoutsFace()
    {
        using var game = new Game();
        CustomizationRefs scout = Character.localCharacter.refs.customization.refs;
        Renderer[] face = { scout.EyeRenderers[0], scout.EyeRenderers[1], scout.mouthRenderer, scout.accessoryRenderer };
        Material[] materials = face.Select(renderer => renderer.sharedMaterial).ToArray();
        Renderer cloneEye = Studio.GetComponentInChildren<CustomizationRefs>(true).EyeRenderers[0];
        // The clone gets its own material, with the scout's shader and the same texture object,
        // while the passport dummy keeps its own shader.
        Assert.NotSame(materials[0], cloneEye.sharedMaterial);
        Assert.Equal("Scout/Face", cloneEye.sharedMaterial.shader.name);
        Assert.Same(materials[0].GetTexture("_MainTex"), cloneEye.sharedMaterial.GetTexture("_MainTex"));
        Assert.Equal("Passport/Face", PassportManager.instance.dummy.refs.EyeRenderers[0].sharedMaterial.shader.name);

        for (int frame = 0; frame < 8; frame++) Frame.Run();
        Assert.Contains("Portrait face materials: eye=scout/Scout/Face/Eyes, eye=scout/Scout/Face/Eyes, mouth=scout/Scout/Face/Mouth, accessory=scout/Scout/Face/Accessory.", game.Log);
        for (int slot = 0; slot < 8; slot++)
            Assert.Contains($"Native portrait pending. Slot {slot}. InvalidOperationException: Portrait slot {slot}: 0/262144 foreground pixels", game.Log);
        Assert.Equal(8, Regex.Matches(game.Log, "Exception").Count);
        Assert.Null(Studio);
        // After the studio is destroyed, the scout's own renderers still hold the same,
        // still-living materials, with their shader unchanged.
        Assert.Equal(materials, face.Select(renderer => renderer.sharedMaterial));
        Assert.All(materials, material => Assert.True(material));
        Assert.Equal("Scout/Face", materials[2].shader.name);
    }

    [Fact]
    public void PortraitsStartOverWhenTheLookOrTheIdleCountChanges()
    {
        using var game = new Game();
        for (int frame = 0; frame < 8; frame++) Frame.Run();
        // Regex.Escape makes the dot in texts such as "Slot 3." match only a dot.
        int Count(string text) => Regex.Matches(game.Log, Regex.Escape(text)).Count;
        GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData.currentHat = 1;
        // Changing the hat restarts the portraits, which logs the face materials a second time.
        // The clone shows only the second hat.
        Frame.Run(2);
        Assert.Equal(2, Count("Portrait face materials"));
        Renderer[] hats = Studio.GetComponentInChildren<CustomizationRefs>(true).playerHats;
        Assert.Equal(new[] { false, true }, hats.Select(hat => hat.gameObject.activeSelf));

        Character.localCharacter.refs.customization.maxIdles = 4;
        for (int frame = 0; frame < 6; frame++) Frame.Run();
        Assert.Equal(3, Count("Portrait face materials"));
        // The pass after maxIdles drops to 4 covers only four slots. "Slot 3." gains a second
        // line, while "Slot 4." keeps its single line from the first pass.
        Assert.Equal(2, Count("Slot 3."));
        Assert.Equal(1, Count("Slot 4."));
    }
}
