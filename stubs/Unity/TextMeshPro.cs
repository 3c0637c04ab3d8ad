// Stand-in for TextMeshPro: text components and font assets hold what they would show.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public enum TextAlignmentOptions { Center = 514 }
public enum TextWrappingModes { Normal }
public enum TextOverflowModes { Ellipsis }
public enum FontStyles { Normal }

public sealed class TMP_FontAsset : Object
{
    public Material material { get; set; }
}

public static class TMP_Settings
{
    public static TMP_FontAsset defaultFontAsset { get; set; }
}

public class TMP_Text : Graphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public FontStyles fontStyle { get; set; }
    public float characterSpacing { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public bool richText { get; set; } = true;
    public bool enableAutoSizing { get; set; }
    public float fontSizeMax { get; set; }
    public float fontSizeMin { get; set; }
    public TextWrappingModes textWrappingMode { get; set; }
    public TextOverflowModes overflowMode { get; set; }
}

public sealed class TextMeshProUGUI : TMP_Text { }

public sealed class TMP_InputField : MonoBehaviour
{
    /// <summary>Whether the field holds the keyboard; a test sets it as the player would by clicking.</summary>
    public bool isFocused { get; set; }
}
