// Stand-in for Unity's UI (UnityEngine.UI): graphics hold what they would show.
namespace UnityEngine.UI;

public class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => transform as RectTransform;
}

public sealed class RawImage : Graphic
{
    public Texture texture { get; set; }
}

public sealed class InputField : MonoBehaviour
{
    /// <summary>Whether the field holds the keyboard; a test sets it as the player would by clicking.</summary>
    public bool isFocused { get; set; }
}
