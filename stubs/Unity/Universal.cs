// Stand-in for Unity's Universal Render Pipeline types. None is ever current in the stand-in,
// whose camera renders with the built-in pipeline.
using System;

namespace UnityEngine.Rendering.Universal;

public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
{
    public ReadOnlySpan<ScriptableRenderer> renderers => ReadOnlySpan<ScriptableRenderer>.Empty;
}

public abstract class ScriptableRenderer { }

public sealed class UniversalRenderPipeline : RenderPipeline
{
    public class SingleCameraRequest
    {
        public RenderTexture destination;
    }
}

public sealed class UniversalAdditionalCameraData : MonoBehaviour
{
    public bool renderPostProcessing { get; set; }
    public bool requiresDepthTexture { get; set; }
    public bool requiresColorTexture { get; set; }
    public ScriptableRenderer scriptableRenderer => null;

    /// <summary>No pipeline is current in the stand-in, so there is no renderer to pick.</summary>
    public void SetRenderer(int index) { }
}
