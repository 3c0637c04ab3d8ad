// Stand-in for the console of the game PEAK's Zorro libraries: whether it is open.
namespace Zorro.Core.CLI;

public static class DebugUIHandler
{
    public static bool IsOpen { get; set; }
}
