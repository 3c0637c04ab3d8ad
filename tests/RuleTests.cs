/*
 * Unit tests for the expression wheel's rules. They cover how wheel geometry maps a pointer offset
 * to a sector, how the idle RPC signature is detected by reflection, how portrait tiles recover
 * colour and alpha from capture passes, which game states block the wheel from opening, when an
 * idle selection is skipped, and how face materials are copied onto the passport dummy. Most tests
 * build a fresh Game inside a using block, so each scenario starts from its own state and is
 * disposed before the next one begins.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Zorro.Core.CLI;
using Zorro.UI.Modal;

namespace ScoutExpressions.Tests;

public class RuleTests
{
    [Fact]
    public void WheelGeometryHitsSectorsClockwiseFromTheTopOutsideTheDeadZone()
    {
        // A point exactly on the dead-zone radius misses, and one just outside it hits, so the
        // dead zone includes its own boundary.
        Assert.Equal(-1, WheelGeometry.Hit(10, 0, 10, 8));
        Assert.Equal(2, WheelGeometry.Hit(10.01f, 0, 10, 8));
        float[][] points = { new[] { 0f, 1f }, new[] { 1f, 1f }, new[] { 1f, 0f }, new[] { 1f, -1f }, new[] { 0f, -1f }, new[] { -1f, -1f }, new[] { -1f, 0f }, new[] { -1f, 1f } };
        // Eight points step clockwise in 45-degree turns from straight up, where positive y is up,
        // and all lie outside the 0.5 dead zone.
        for (int sector = 0; sector < 8; sector++) Assert.Equal(sector, WheelGeometry.Hit(points[sector][0], points[sector][1], .5f, 8));
        // Sector 0 is centred on straight up and spans 22.5 degrees either side of it: atan(0.41)
        // is about 22.3 degrees and stays in sector 0, while atan(0.42) is about 22.8 degrees and
        // crosses into sector 7.
        Assert.Equal(0, WheelGeometry.Hit(-0.41f, 1, .5f, 8));
        Assert.Equal(7, WheelGeometry.Hit(-0.42f, 1, .5f, 8));
        // With four sectors the expectations are pinned separately: the lower-right diagonal gives
        // 3, while straight down and straight left give -1.
        Assert.Equal(3, WheelGeometry.Hit(1, -1, .5f, 4));
        Assert.Equal(-1, WheelGeometry.Hit(0, -1, .5f, 4));
        Assert.Equal(-1, WheelGeometry.Hit(-1, 0, .5f, 4));
    }

    private sealed class Both
    {
        [PunRPC] private void SetCharacterIdle_RPC(int idle) { }
        [PunRPC] private void SetCharacterIdle_RPC(int idle, PhotonMessageInfo info) { }
    }

    private sealed class Unmarked { public void SetCharacterIdle_RPC(int idle) { } }

    private sealed class Returning { [PunRPC] public int SetCharacterIdle_RPC(int idle) => idle; }

    [Fact]
    public void IdleProtocolPrefersMessageInfoAndIgnoresUnmarkedOrReturningMethods()
    {
        // When both overloads are marked, the one taking PhotonMessageInfo wins.
        Assert.Equal(IdleReceiver.WithMessageInfo, IdleProtocol.Detect(typeof(Both)));
        Assert.Equal(IdleReceiver.Standard, IdleProtocol.Detect(typeof(CharacterCustomization)));
        // A missing PunRPC attribute or a non-void return each make the method unusable.
        Assert.Equal(IdleReceiver.Unavailable, IdleProtocol.Detect(typeof(Unmarked)));
        Assert.Equal(IdleReceiver.Unavailable, IdleProtocol.Detect(typeof(Returning)));
    }

    /// <summary>Two passes of one frame: a 100-pixel square of the given pixels, over black and over white.</summary>
    private static (Color32[] dark, Color32[] light) Passes(Color32 overBlack, Color32 overWhite)
    {
        var dark = new Color32[PortraitTile.CaptureSize * PortraitTile.CaptureSize];
        var light = new Color32[dark.Length];
        for (int i = 0; i < dark.Length; i++)
        {
            // Column is i % 512 and row is i / 512, and 206 + 100 + 206 = 512 centres the square,
            // so this literal must match CaptureSize for the assertions below to hit the square.
            bool inside = i % 512 is >= 206 and < 306 && i / 512 is >= 206 and < 306;
            dark[i] = inside ? overBlack : new Color32(0, 0, 0, 255);
            light[i] = inside ? overWhite : new Color32(255, 255, 255, 255);
        }
        return (dark, light);
    }

    [Fact]
    public void PortraitTileRecoversAlphaAndColourFromTwoPasses()
    {
        // (200, 100, 50) at alpha 128 gives (100, 50, 25) over black and (227, 177, 152) over white.
        (Color32[] dark, Color32[] light) = Passes(new Color32(100, 50, 25, 255), new Color32(227, 177, 152, 255));
        Color32[] icon = PortraitTile.Compose(dark, light, 2, out ulong fingerprint);
        // Compose writes the recovered pixels back into the dark buffer, which is why the result
        // is read from dark.
        Color32 recovered = dark[256 * 512 + 256];
        Assert.Equal(new byte[] { 199, 99, 49, 128 }, new[] { recovered.r, recovered.g, recovered.b, recovered.a });
        // Background is black over black and white over white, which gives alpha 0, and the pixel
        // is left all zero.
        Assert.Equal(default, dark[0]);
        Assert.Equal(PortraitTile.IconSize * PortraitTile.IconSize, icon.Length);
        Assert.Contains(icon, pixel => pixel.a > 0);
        // Only the dark pass changes, by one level in blue, and that alone must change the
        // fingerprint.
        PortraitTile.Compose(Passes(new Color32(100, 50, 26, 255), new Color32(227, 177, 153, 255)).dark, light, 2, out ulong other);
        Assert.NotEqual(fingerprint, other);
    }

    [Fact]
    public void PortraitTileFallsBackToOnePassAndRejectsAnEmptyForeground()
    {
        (Color32[] dark, _) = Passes(new Color32(3, 2, 4, 255), default);
        // Identical passes take the one-pass path. There, a foreground as dark as (3, 2, 4) counts
        // as background, so the slot has no foreground and Compose throws.
        Assert.Throws<InvalidOperationException>(() => PortraitTile.Compose(dark, (Color32[])dark.Clone(), 0, out _));
        (dark, _) = Passes(new Color32(30, 20, 10, 255), default);
        // A brighter foreground survives the one-pass path opaque, while the black surround
        // becomes transparent.
        PortraitTile.Compose(dark, (Color32[])dark.Clone(), 0, out _);
        Color32 centre = dark[256 * 512 + 256];
        Assert.Equal(new byte[] { 30, 20, 10, 255 }, new[] { centre.r, centre.g, centre.b, centre.a });
        Assert.Equal(0, dark[0].a);
        var error = Assert.Throws<InvalidOperationException>(() => PortraitTile.Compose(new Color32[512 * 512], new Color32[512 * 512], 5, out _));
        // The message names the slot and counts foreground pixels against all 512 * 512 = 262144.
        Assert.StartsWith("Portrait slot 5: 0/262144 foreground pixels", error.Message);
    }

    /// <summary>
    /// The delegate's return value is ignored. It is a Func only so that an assignment expression
    /// can serve as its body.
    /// </summary>
    private static void Focus<T>(Func<T, bool> focus) where T : Component
    {
        var field = new GameObject("Name field").AddComponent<T>();
        focus(field);
        // Selecting the object through the EventSystem is what lets the wheel see the field as
        // focused.
        EventSystem.current.SetSelectedGameObject(field.gameObject);
    }

    [Fact]
    public void TryOpenNamesWhatBlocksTheWheel()
    {
        // Each entry pairs one way of blocking the wheel with the reason it must log. Several
        // causes share one reason text.
        var blockers = new (string reason, Action block)[]
        {
            ("no active mouse", () => InputSystem.RemoveDevice(Mouse.current)),
            ("local scout is unavailable, incapacitated or not locally controlled", () => Character.localCharacter.data.passedOut = true),
            ("game UI is unavailable", () => UnityEngine.Object.Destroy(GUIManager.instance.gameObject)),
            ("game is unfocused or loading", () => LoadingScreenHandler.loading = true),
            ("vanilla wheel is open", () => GUIManager.instance.emoteWheel.SetActive(true)),
            ("vanilla wheel is open", () => GUIManager.instance.backpackWheel.gameObject.SetActive(true)),
            ("pause, console or modal is open", () => DebugUIHandler.IsOpen = true),
            ("pause, console or modal is open", () => Modal.IsOpen = true),
            ("open menu MenuWindow", () => new GameObject("Map").AddComponent<MenuWindow>().Open()),
            ("text field has keyboard focus", () => Focus<TMP_InputField>(field => field.isFocused = true)),
            ("text field has keyboard focus", () => Focus<InputField>(field => field.isFocused = true)),
            ("PEAK is using the cursor or blocking gameplay input", () =>
            {
                // Both flags are set together for the final reason.
                GUIManager.instance.enabled = false;
                GUIManager.instance.windowShowingCursor = true;
            }),
        };
        foreach ((string reason, Action block) in blockers)
        {
            // A new Game for each blocker keeps one block from leaking into the next case.
            using var game = new Game();
            block();
            game.Key(Key.T, true);
            Assert.Contains("Wheel blocked: " + reason + ".", game.Log);
            Assert.Null(game.Wheel);
        }

        using var open = new Game();
        // A selected field that is not focused must not block the wheel.
        Focus<TMP_InputField>(field => field.isFocused = false);
        open.Key(Key.T, true);
        Assert.True(open.Wheel);
    }

    [Fact]
    public void StancesApplySkipsIdlesOutOfRangeAndScoutsThatAreNotReady()
    {
        using var game = new Game();
        Character scout = Character.localCharacter;
        const string changed = "Skipped selection because the scout or idle range changed.";
        // -1 is rejected even before maxIdles is set. With maxIdles at 3, idle 3 is past the end,
        // so valid idles run from 0 to maxIdles - 1.
        Assert.Equal(changed, Stances.Apply(scout, -1, IdleReceiver.Standard));
        scout.refs.customization.maxIdles = 3;
        Assert.Equal(changed, Stances.Apply(scout, 3, IdleReceiver.Standard));
        scout.isBot = true;
        // Bots and scouts with no owner get the same message as an out-of-range idle.
        Assert.Equal(changed, Stances.Apply(scout, 1, IdleReceiver.Standard));
        scout.isBot = false;
        scout.refs.view.Owner = null;
        Assert.Equal(changed, Stances.Apply(scout, 1, IdleReceiver.Standard));
        scout.refs.view.Owner = PhotonNetwork.LocalPlayer;
        PhotonNetwork.CreateRoom("test");
        // Inside a room, view ID 0 marks the network view as not ready.
        scout.refs.view.ViewID = 0;
        Assert.Equal("Skipped selection because the local scout's network view is not ready.", Stances.Apply(scout, 1, IdleReceiver.Standard));
        // With no RPC receiver the idle still applies locally despite view ID 0, and nothing is
        // buffered on the network.
        Assert.Equal("Applied idle 1 locally.", Stances.Apply(scout, 1, IdleReceiver.Unavailable));
        Assert.Empty(PhotonNetwork.BufferedRPCs);
    }

    [Fact]
    public void FaceMaterialsSwapOnlyMatchingTexturesOnceARenderer()
    {
        using var game = new Game();
        CustomizationRefs live = Character.localCharacter.refs.customization.refs, face = PassportManager.instance.dummy.refs;
        var scarf = new Material(face.accessoryRenderer.sharedMaterial);
        // The scarf's texture matches nothing on the live scout, so the accessory must keep the
        // passport's own material.
        scarf.SetTexture("_MainTex", new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Scarf" });
        face.accessoryRenderer.sharedMaterials = new[] { scarf };
        // Listing the same eye renderer twice checks that it is swapped only once.
        face.EyeRenderers = new[] { face.EyeRenderers[0], face.EyeRenderers[0] };
        var owned = new HashSet<Material>();
        Assert.Equal("eye=scout/Scout/Face/Eyes, mouth=scout/Scout/Face/Mouth, accessory=passport/Passport/Face/Scarf.", PortraitFaceMaterials.Apply(face, live, owned));
        // One new material for the eyes and one for the mouth go into owned. The scarf is not
        // copied.
        Assert.Equal(2, owned.Count);
        Assert.Contains(face.mouthRenderer.sharedMaterial, owned);
        Assert.NotSame(live.mouthRenderer.sharedMaterial, face.mouthRenderer.sharedMaterial);
        Assert.Same(scarf, face.accessoryRenderer.sharedMaterial);
        var block = new MaterialPropertyBlock();
        face.mouthRenderer.GetPropertyBlock(block, 0);
        // The swapped mouth also receives per-renderer properties through a property block.
        Assert.False(block.isEmpty);
    }
}
