// Stand-in for Unity's scriptable render pipeline core. The stand-in renders with the built-in
// pipeline only, so no pipeline asset is ever current.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { On, ShadowsOnly }

public class RenderPipelineAsset : Object
{
    internal RenderPipelineAsset() { }
}

public static class GraphicsSettings
{
    public static RenderPipelineAsset currentRenderPipeline => null;
}

public abstract class RenderPipeline
{
    public class StandardRequest
    {
        public RenderTexture destination;
    }

    public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => false;

    public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) =>
        throw new System.NotSupportedException("The stand-in has no scriptable render pipeline.");
}
