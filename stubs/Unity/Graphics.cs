// Stand-in for Unity's pictures, materials, renderers, cameras, lights, animators and physics
// components. Nothing is drawn: a camera clears its target to its background colour.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }
public enum RenderTextureFormat { ARGB32 }

public class Texture : Object
{
    internal Color32[] pixels;

    public int width { get; private set; }
    public int height { get; private set; }
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }

    internal void Resize(int width, int height)
    {
        this.width = width;
        this.height = height;
        pixels = new Color32[width * height];
    }
}

public sealed class Texture2D : Texture
{
    private bool readable = true;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

    public void SetPixels32(Color32[] colors)
    {
        if (!readable || colors.Length != pixels.Length) throw new ArgumentException("Texture is not readable or the pixel count differs.");
        colors.CopyTo(pixels, 0);
    }

    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => readable &= !makeNoLongerReadable;

    /// <summary>Copies a block of the active render texture into this texture.</summary>
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
    {
        RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("No render texture is active.");
        for (int y = 0; y < (int)source.height; y++)
            Array.Copy(from.pixels, ((int)source.y + y) * from.width + (int)source.x, pixels, (destY + y) * width + destX, (int)source.width);
    }

    /// <summary>
    /// Only Color32 works as T here, because the pixel array is cast straight to T[] and any other
    /// type throws InvalidCastException. Unity reinterprets the raw bytes as whatever struct is
    /// asked for.
    /// </summary>
    public NativeArray<T> GetRawTextureData<T>() where T : struct =>
        readable ? new NativeArray<T>((T[])(object)pixels) : throw new InvalidOperationException("Texture is not readable.");
}

public static class ImageConversion
{
    /// <summary>Takes a PNG's size from its header. The stand-in draws nothing, so pixels stay blank.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
    {
        byte[] signature = { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
        // Only PNG data passes this check, so JPEG bytes give false here, unlike Unity, which
        // decodes JPEG as well.
        if (data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
            return false;
        int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        tex.Resize(Read(16), Read(20));
        return true;
    }
}

public sealed class RenderTexture : Texture
{
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
    {
        Resize(width, height);
        pixels = null;
    }

    public static RenderTexture active { get; set; }

    public bool Create()
    {
        pixels ??= new Color32[width * height];
        return true;
    }

    public void Release() => pixels = null;
}

public sealed class Shader : Object
{
    /// <summary>The stand-in renderer has every shader it is asked for.</summary>
    public bool isSupported => true;

    /// <summary>
    /// A name with no matching shader gives a new shader of that name here, unlike Unity, which
    /// returns null.
    /// </summary>
    public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
}

public class Material : Object
{
    private readonly Dictionary<string, Texture> textures;

    public Material(Shader shader)
    {
        this.shader = shader;
        textures = new();
    }

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        textures = new(source.textures);
    }

    public Shader shader { get; set; }

    /// <summary>
    /// Only names given a texture through SetTexture count here. Unity also answers true for every
    /// property the material's shader declares, whether it is set or not.
    /// </summary>
    public bool HasProperty(string name) => textures.ContainsKey(name);
    public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture texture) ? texture : null;
    public void SetTexture(string name, Texture value) => textures[name] = value;
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, Color> colors = new();

    public bool isEmpty => colors.Count == 0;

    public void SetColor(string name, Color value) => colors[name] = value;
}

public class Renderer : Component
{
    private Material[] list = new Material[0];
    /// <summary>Property blocks by material index; -1 is the renderer-wide one.</summary>
    private Dictionary<int, Dictionary<string, Color>> blocks = new();

    public bool enabled { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public Material[] sharedMaterials
    {
        get => (Material[])list.Clone();
        set => list = (Material[])value.Clone();
    }

    public Material sharedMaterial => list.FirstOrDefault();
    public Material[] materials { set => sharedMaterials = value; }

    /// <summary>The stand-in draws no model, so a plain renderer's bounds are a point at its position.</summary>
    public Bounds bounds => new(transform.position, Vector3.zero);

    public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
    public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) =>
        properties.colors = blocks.TryGetValue(materialIndex, out Dictionary<string, Color> colors) ? new(colors) : new();

    public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

    public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
    {
        // A new table each time, as a clone made by Instantiate still shares the old one.
        blocks = new(blocks);
        if (properties == null) blocks.Remove(materialIndex);
        else blocks[materialIndex] = new(properties.colors);
    }
}

public sealed class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public bool updateWhenOffscreen { get; set; }

    /// <summary>The stand-in has no bones, so the current pose is the mesh as it is.</summary>
    public void BakeMesh(Mesh mesh) => mesh.vertices = (Vector3[])sharedMesh.vertices.Clone();
}

public sealed class Mesh : Object
{
    public Vector3[] vertices { get; set; } = new Vector3[0];
    public Bounds bounds { get; private set; }

    public void RecalculateBounds()
    {
        var box = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
        foreach (Vector3 vertex in vertices) box.Encapsulate(vertex);
        bounds = box;
    }
}

public enum CameraClearFlags { Skybox, SolidColor }

public sealed class Camera : Behaviour
{
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5;
    public float aspect { get; set; } = 1;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; }
    public Color backgroundColor { get; set; }
    public bool allowHDR { get; set; }
    public bool allowMSAA { get; set; }
    public bool useOcclusionCulling { get; set; }
    public RenderTexture targetTexture { get; set; }

    /// <summary>Clears the target to the background colour; the stand-in draws no model.</summary>
    public void Render()
    {
        if (targetTexture && targetTexture.pixels != null)
            for (int i = 0; i < targetTexture.pixels.Length; i++) targetTexture.pixels[i] = backgroundColor;
    }
}

public enum LightType { Spot, Point }
public enum LightShadows { None, Hard }

public sealed class Light : Behaviour
{
    public LightType type { get; set; }
    public float intensity { get; set; }
    public float range { get; set; }
    public int cullingMask { get; set; }
    public LightShadows shadows { get; set; }
}

public enum AnimatorControllerParameterType { Float = 1 }
public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms }

public sealed class AnimatorControllerParameter
{
    public string name { get; set; }
    public AnimatorControllerParameterType type { get; set; }
    public int nameHash => Animator.StringToHash(name);
}

public sealed class Animator : Behaviour
{
    /// <summary>The parameters of the animator's controller.</summary>
    public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    public float speed { get; set; } = 1;
    public AnimatorCullingMode cullingMode { get; set; }
    public bool applyRootMotion { get; set; }
    public bool fireEvents { get; set; } = true;

    /// <summary>
    /// This uses string.GetHashCode, which differs from Unity's hash and on .NET can change from
    /// one run to the next. Only hashes made in the same run agree.
    /// </summary>
    public static int StringToHash(string name) => name.GetHashCode();

    /// <summary>The stand-in has no clips to play, so resetting, setting parameters and advancing the pose change nothing.</summary>
    public void Rebind() { }

    public void SetFloat(int id, float value) { }

    public void Update(float deltaTime) { }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
}

public sealed class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    public bool detectCollisions { get; set; } = true;
}

public enum RenderMode { ScreenSpaceOverlay }

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
