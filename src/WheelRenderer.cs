/*
 * Builds a screen-space overlay that draws an eight-slot circular dial from embedded PNG textures,
 * then updates it while it is open. The constructor creates every object once at a 512-unit design
 * size, inactive and kept across scene loads. Show fills the slot labels, applies a game typeface
 * and reveals the overlay. UpdateSelection rescales the dial each call and turns the highlight
 * only when the slot changes. SetPortrait swaps a slot's text label for an image, Hide deactivates
 * the overlay, and Dispose destroys it along with every loaded texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ScoutExpressions;

internal sealed class WheelRenderer : IDisposable
{
    /// <summary>
    /// All child sizes and positions use this size, and the dial is scaled by Diameter /
    /// DesignSize, so a Diameter of 620 gives a scale of about 1.21.
    /// </summary>
    const float DesignSize = 512f;
    readonly GameObject overlay;
    readonly RectTransform dial;
    readonly RawImage selectedFace;
    readonly RawImage pointer;
    readonly RawImage[] portraits = new RawImage[8];
    readonly TextMeshProUGUI[] waitingNames = new TextMeshProUGUI[8];
    /// <summary>
    /// Set by Show and indexed by UpdateSelection, so Show must run before any slot is selected.
    /// </summary>
    string[] stanceNames;
    readonly TextMeshProUGUI title;
    readonly RawImage caption;
    /// <summary>
    /// Each texture is added before it is decoded, so Dispose also destroys one whose decode
    /// failed.
    /// </summary>
    readonly List<Texture2D> textures = new();
    /// <summary>
    /// -2 means nothing has been drawn yet, which keeps it distinct from -1 (no selection) so that
    /// UpdateSelection(-1) still takes effect.
    /// </summary>
    int lastSlot = -2;

    internal WheelRenderer()
    {
        overlay = new GameObject("Scout Expressions • Wheel", typeof(RectTransform), typeof(Canvas));
        overlay.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(overlay);
        try
        {
            var canvas = overlay.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 25000;
            dial = Rect("Dial", overlay.transform, DesignSize, DesignSize);
            // Sibling creation order is draw order: ring at the back, then the sector highlight,
            // then the marker.
            Image("Dial face", Load("ring"), dial, DesignSize);
            selectedFace = Image("Selection", Load("sector"), dial, DesignSize);
            pointer = Image("Active rim", Load("marker"), dial, DesignSize);
            for (var i = 0; i < portraits.Length; i++)
            {
                // Slot i sits at i × 45°, with sine for x and cosine for y, so slot 0 is at the
                // top and slot 2 lands at (177, 0) on the right.
                var phi = Mathf.PI * i / 4f;
                var position = new Vector2(Mathf.Sin(phi), Mathf.Cos(phi)) * 177f;
                var portrait = portraits[i] = Image("Scout pose " + i, null, dial, 180f);
                portrait.rectTransform.anchoredPosition = position;
                portrait.enabled = false;
                (waitingNames[i] = Label("Stance " + i, position, 104f, 50f,
                    17f)).color = new Color32(62, 48, 46, 255);
            }

            // Lifts the marker above the portraits created after it.
            pointer.transform.SetAsLastSibling();
            caption = Image("Stance name background", Load("caption"), dial, 150f);
            caption.rectTransform.sizeDelta = new Vector2(150f, 42f);
            title = Label("Selected stance", Vector2.zero, 138f, 37f, 21f);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// On a 1920×1080 screen the candidates are 691.2, 1593.6 and 620, giving 620; on 1280×720 the
    /// result is 460.8.
    /// </summary>
    internal static float Diameter => Mathf.Min(Screen.height * 0.64f, Screen.width * 0.83f, 620f);
    internal void SetPortrait(int slot, Texture2D texture)
    {
        var image = portraits[slot];
        image.texture = texture;
        // A null or destroyed texture counts as false, which hides the image and shows the name
        // label again.
        image.enabled = texture;
        waitingNames[slot].enabled = !texture;
    }

    Texture2D Load(string name)
    {
        using var resource = typeof(WheelRenderer).Assembly
            .GetManifestResourceStream("ScoutExpressions." + name + ".png");
        using var data = new MemoryStream();
        resource.CopyTo(data);
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        textures.Add(texture);
        // LoadImage resizes the 2×2 placeholder to the PNG's size and, with true, leaves the
        // texture non-readable.
        if (!texture.LoadImage(data.ToArray(), true))
            throw new InvalidDataException("Invalid wheel texture: " + name);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }

    static RectTransform Rect(string name, Transform parent, float width, float height)
    {
        var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
        rect.SetParent(parent, false);
        // Centre pivot and anchors make anchoredPosition an offset from the parent's centre.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    static RawImage Image(string name, Texture texture, Transform parent, float size)
    {
        var rect = Rect(name, parent, size, size);
        var image = rect.gameObject.AddComponent<RawImage>();
        image.texture = texture;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Always parents to dial, so dial must be assigned first.
    /// </summary>
    TextMeshProUGUI Label(string name, Vector2 position, float width, float height, float maxSize)
    {
        var rect = Rect(name, dial, width, height);
        rect.anchoredPosition = position;
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        text.alignment = TextAlignmentOptions.Center;
        text.color = new Color32(255, 245, 224, 255);
        text.richText = false;
        text.raycastTarget = false;
        text.enableAutoSizing = true;
        text.fontSizeMax = maxSize;
        // With a maximum of 17, text shrinks to 11.05 before being cut off with an ellipsis.
        text.fontSizeMin = maxSize * .65f;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    static void UseTypeface(TextMeshProUGUI label, TMP_Text source, TMP_FontAsset font)
    {
        // Without a font the label keeps its current look; a null source falls back to the font's
        // own material and default style.
        if (!font) return;
        label.font = font;
        label.fontSharedMaterial = source && source.fontSharedMaterial
            ? source.fontSharedMaterial : font.material;
        label.fontStyle = source ? source.fontStyle : FontStyles.Normal;
        label.characterSpacing = source ? source.characterSpacing : 0f;
    }

    internal string Show(GUIManager gui, string[] names, int count, Color accent)
    {
        // The font comes from the emote wheel's name label, then any TMP label under gui, then the
        // TMP default.
        var emoteWheel = gui.emoteWheel
            ? gui.emoteWheel.GetComponentInChildren<EmoteWheel>(true)
            : null;
        var source = emoteWheel ? emoteWheel.selectedEmoteName : null;
        if (!source || !source.font) source = gui.GetComponentInChildren<TextMeshProUGUI>(true);
        var font = source && source.font ? source.font : TMP_Settings.defaultFontAsset;
        // Drops a source without a font so its material and style are not copied.
        if (!source || !source.font) source = null;
        stanceNames = names;
        // Slots at or beyond count are deactivated; names needs at least min(count, 8) entries.
        for (var i = 0; i < portraits.Length; i++)
        {
            portraits[i].gameObject.SetActive(i < count);
            var waiting = waitingNames[i];
            waiting.gameObject.SetActive(i < count);
            if (i < count)
            {
                UseTypeface(waiting, source, font);
                waiting.text = names[i];
            }
        }
        UseTypeface(title, source, font);
        selectedFace.color = Color.Lerp(new Color32(247, 232, 196, 255), accent, .48f);
        // Forces the reset to apply even if -1 was the last slot drawn.
        lastSlot = -2;
        UpdateSelection(-1);
        overlay.SetActive(true);
        return font ? font.name : "TMP default";
    }

    internal void UpdateSelection(int slot)
    {
        // Recomputed on every call so that screen resizes apply while the dial is open.
        var targetScale = Vector3.one * (Diameter / DesignSize);
        if (dial.localScale != targetScale) dial.localScale = targetScale;
        if (slot == lastSlot) return;
        lastSlot = slot;
        var active = slot >= 0;
        caption.enabled = title.enabled = pointer.enabled = selectedFace.enabled = active;
        if (active)
        {
            // A negative angle turns clockwise, matching the slot layout; slot 2 gives -90°.
            var rotation = Quaternion.Euler(0f, 0f, -45f * slot);
            pointer.rectTransform.localRotation = selectedFace.rectTransform.localRotation = rotation;
        }
        if (active) title.text = stanceNames[slot];
    }

    internal void Hide()
    {
        if (overlay) overlay.SetActive(false);
    }

    public void Dispose()
    {
        // Textures are destroyed even when the overlay is already gone.
        if (overlay) UnityEngine.Object.Destroy(overlay);
        foreach (var texture in textures) UnityEngine.Object.Destroy(texture);
    }
}
