// Stand-in for Unity's scenes: one loaded level at a time.
namespace UnityEngine.SceneManagement;

public struct Scene
{
    /// <summary>The level that new objects belong to; each load makes a new one.</summary>
    internal static Scene loaded;

    public int handle { get; internal set; }
}
