// Stand-in for Unity's rendering types as plain data: shaders, materials, textures and their pixels, sprites,
// meshes, renderers, lights, the camera and the animator. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

/// <summary>
/// Keeps Unity's rendering objects as plain data. Materials hold named properties over shared
/// defaults, and textures hold pixel arrays that copies, blits and ReadPixels move between.
/// Renderers hold material arrays and property blocks, and nothing is drawn.
/// </summary>
public enum TextureFormat { RGBA32 = 4, DXT5 = 12 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }
public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
public enum RenderTextureReadWrite { Default, Linear, sRGB }
public enum LightType { Spot, Directional, Point }
public enum LightShadows { None }

public class UnityException : Exception
{
    public UnityException(string message) : base(message) { }
}

public static class SystemInfo
{
    /// <summary>
    /// Always Null in this stub, while Unity reports the graphics API actually in use.
    /// </summary>
    public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
}

public sealed class Shader : Object
{
    static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
    // Shaders are shared by name.
    public static Shader Find(string name)
    {
        // Any name yields a shader here, unlike Unity, where Find returns null for a shader it
        // does not know.
        if (!s_shaders.TryGetValue(name, out var s)) s_shaders[name] = s = new Shader { name = name };
        return s;
    }
    // The properties every lit shader has, with their defaults.
    internal static readonly Dictionary<string, object> s_defaults = new Dictionary<string, object>
    {
        ["_Color"] = Color.white, ["_MainTex"] = null, ["_EmissionColor"] = Color.black, ["_Glossiness"] = 0.5f, ["_Metallic"] = 0f,
        ["_BumpMap"] = null, ["_Cutoff"] = 0.5f, ["_Mode"] = 0f, ["_SrcBlend"] = 1f, ["_DstBlend"] = 0f, ["_ZWrite"] = 1f,
    };
}

// Properties by name (Color, float, Texture, texture scale and offset), keywords and render queue.
public class Material : Object
{
    internal Dictionary<string, object> m_props = new Dictionary<string, object>();
    HashSet<string> m_keywords = new HashSet<string>();
    int m_renderQueue = -1;
    public Shader shader { get; set; }

    public Material(Shader shader) => this.shader = shader;
    public Material(Material source)
    {
        (shader, name, m_renderQueue) = (source.shader, source.name, source.m_renderQueue);
        m_props = new Dictionary<string, object>(source.m_props);
        m_keywords = new HashSet<string>(source.m_keywords);
    }
    protected override Object CloneAsset() => new Material(this);

    public int renderQueue
    {
        // An unset queue reads as 2000 whatever the shader, while Unity gives the shader's own
        // render queue.
        get => m_renderQueue >= 0 ? m_renderQueue : 2000;
        set => m_renderQueue = value;
    }
    public Color color
    {
        get => GetColor("_Color");
        set => SetColor("_Color", value);
    }
    public Texture mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }
    public Vector2 mainTextureScale
    {
        get => Get("_MainTex_ST.scale") is Vector2 v ? v : Vector2.one;
        set => m_props["_MainTex_ST.scale"] = value;
    }
    public Vector2 mainTextureOffset
    {
        get => Get("_MainTex_ST.offset") is Vector2 v ? v : Vector2.zero;
        set => m_props["_MainTex_ST.offset"] = value;
    }

    /// <summary>
    /// True for the fixed default names on any shader, while Unity answers from the properties the
    /// material's shader declares.
    /// </summary>
    public bool HasProperty(string name) => m_props.ContainsKey(name) || Shader.s_defaults.ContainsKey(name);
    object Get(string name) => m_props.TryGetValue(name, out var v) ? v : Shader.s_defaults.GetValueOrDefault(name);
    public void SetColor(string name, Color value) => m_props[name] = value;
    public Color GetColor(string name) => Get(name) is Color c ? c : default;
    public void SetFloat(string name, float value) => m_props[name] = value;
    public float GetFloat(string name) => Get(name) is float f ? f : 0f;
    public void SetInt(string name, int value) => SetFloat(name, value);
    public void SetTexture(string name, Texture value) => m_props[name] = value;
    public Texture GetTexture(string name) => Get(name) as Texture;
    public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    public string[] shaderKeywords
    {
        get => m_keywords.ToArray();
        set => m_keywords = new HashSet<string>(value);
    }
}

public sealed class MaterialPropertyBlock
{
    internal Dictionary<string, object> m_props = new Dictionary<string, object>();
    public void SetTexture(string name, Texture value) => m_props[name] = value;
    public Texture GetTexture(string name) => m_props.GetValueOrDefault(name) as Texture;
}

// Pixels row by row from the bottom, as Unity's GetPixels gives them.
public class Texture : Object
{
    internal Color32[] m_pixels = new Color32[0];
    internal int m_width, m_height;
    public int width => m_width;
    public int height => m_height;
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    public int anisoLevel { get; set; } = 1;

    internal void Allocate(int w, int h) => (m_width, m_height, m_pixels) = (w, h, new Color32[w * h]);
    protected override Object CloneAsset()
    {
        var copy = (Texture)base.CloneAsset();
        copy.m_pixels = (Color32[])m_pixels.Clone();
        return copy;
    }
    // Nearest-pixel copy of another texture's pixels into this one's size.
    internal void CopyFrom(Texture src)
    {
        for (int i = 0; i < m_pixels.Length && src.m_pixels.Length > 0; i++)
        {
            m_pixels[i] = src.m_pixels[i / m_width * src.m_height / m_height * src.m_width + i % m_width * src.m_width / m_width];
        }
    }
}

public sealed class Texture2D : Texture
{
    bool m_readable = true;
    public TextureFormat format { get; private set; }

    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        Allocate(width, height);
        format = textureFormat;
    }

    Color32[] Readable() => m_readable ? m_pixels
        : throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
    public Color32[] GetPixels32() => (Color32[])Readable().Clone();
    public void SetPixels32(Color32[] colors) => Array.Copy(colors, Readable(), Math.Min(colors.Length, m_pixels.Length));
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => m_readable &= !makeNoLongerReadable;
    /// <summary>
    /// Only the format changes, always to DXT5, and the pixels stay as they are; Unity picks the
    /// format by alpha and does change the data.
    /// </summary>
    public void Compress(bool highQuality) => format = TextureFormat.DXT5;

    // Reads the given rectangle of RenderTexture.active into this texture at (destX, destY).
    public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
    {
        var rt = RenderTexture.active ?? throw new UnityException("ReadPixels called without an active RenderTexture.");
        for (int j = 0; j < (int)source.height; j++)
        {
            for (int i = 0; i < (int)source.width; i++)
            {
                int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                if (sx >= 0 && sy >= 0 && sx < rt.m_width && sy < rt.m_height && dx < m_width && dy < m_height)
                {
                    m_pixels[dy * m_width + dx] = rt.m_pixels[sy * rt.m_width + sx];
                }
            }
        }
    }
}

public class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    public RenderTexture(int width, int height, int depth) => Allocate(width, height);
    /// <summary>
    /// Always a new texture here, with format and depth ignored, while Unity reuses pooled
    /// temporaries.
    /// </summary>
    public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
        RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };
    public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
}

/// <summary>
/// Blit copies the nearest source pixel whatever the filter mode, and a null destination does
/// nothing, unlike Unity, which draws to the screen in that case.
/// </summary>
public static class Graphics
{
    // Copies the source's pixels into the destination, scaled to its size.
    public static void Blit(Texture source, RenderTexture dest) => dest?.CopyFrom(source);
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 textureRectOffset => Vector2.zero;
    public Vector2 pivot { get; private set; }   // in pixels from the rect's bottom left, as Unity gives it
    public float pixelsPerUnit { get; private set; }
    public Bounds bounds => new Bounds((rect.size / 2f - pivot) / pixelsPerUnit, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture.name };
}

public sealed class Mesh : Object
{
    Vector3[] m_vertices = new Vector3[0];
    public Bounds bounds { get; set; }
    /// <summary>
    /// Always true here, unlike Unity, where a mesh imported without read/write access reports
    /// false.
    /// </summary>
    public bool isReadable => true;
    // Setting the vertices refits the bounds, as in Unity.
    public Vector3[] vertices
    {
        get => (Vector3[])m_vertices.Clone();
        set
        {
            m_vertices = (Vector3[])value.Clone();
            var b = new Bounds(m_vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }
    }
}

public sealed class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

public class Renderer : Component
{
    Material[] m_materials = new Material[0];
    [NonSerialized] MaterialPropertyBlock m_block;
    public int sortingOrder { get; set; }

    public Material sharedMaterial
    {
        get => m_materials.FirstOrDefault();
        set => sharedMaterials = new[] { value }.Concat(m_materials.Skip(1)).ToArray();
    }
    public Material[] sharedMaterials
    {
        get => (Material[])m_materials.Clone();
        set => m_materials = (Material[])value.Clone();
    }

    public void SetPropertyBlock(MaterialPropertyBlock properties)
        => m_block = properties == null ? null : new MaterialPropertyBlock { m_props = new Dictionary<string, object>(properties.m_props) };
    public void GetPropertyBlock(MaterialPropertyBlock dest)
        => dest.m_props = m_block == null ? new Dictionary<string, object>() : new Dictionary<string, object>(m_block.m_props);
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
}

public class SpriteRenderer : Renderer
{
    // As in Unity, a new sprite renderer draws with the default sprite material.
    static Material s_default;
    public SpriteRenderer() => sharedMaterial = s_default ??= new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" };
    public Sprite sprite { get; set; }
    public Color color { get; set; } = Color.white;
}

public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
}

/// <summary>
/// Empty in this stub; Unity's Camera carries projection, culling and rendering members.
/// </summary>
public sealed class Camera : Behaviour
{
}

public sealed class Animator : Behaviour { }
