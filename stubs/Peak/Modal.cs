// Stand-in for the modal dialogs of the game PEAK's Zorro libraries: whether one is open.
namespace Zorro.UI.Modal;

public static class Modal
{
    public static bool IsOpen { get; set; }
}
