// Stand-in for the Unity engine's rendering side: a perspective camera looking along +z, renderers
// with bounds (a sprite's from its size, a mesh's from its vertices), materials with named
// properties, shaders, textures that hold pixels, and the canvas types. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum SpriteMaskInteraction { None }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }

    /// <summary>A 1920×1080 perspective camera at its transform's position, looking along +z.</summary>
    public class Camera : Behaviour
    {
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;
        /// <summary>
        /// These are fixed and cannot be set here; Unity's camera lets fieldOfView, the clip planes
        /// and cullingMask be changed, and it takes its pixel size from the screen or its target.
        /// </summary>
        public float fieldOfView { get; } = 60f;
        public float nearClipPlane { get; } = 0.3f;
        public float farClipPlane { get; } = 2000f;
        public int cullingMask { get; } = -1;
        public bool orthographic => false;

        // Pixels per world unit, per unit of depth.
        private float Focal => pixelHeight * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 d = position - transform.position;
            return new Vector3(pixelWidth * 0.5f + d.x * Focal / d.z, pixelHeight * 0.5f + d.y * Focal / d.z, d.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float z = position.z;
            return transform.position + new Vector3((position.x - pixelWidth * 0.5f) * z / Focal, (position.y - pixelHeight * 0.5f) * z / Focal, z);
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    public class CanvasRenderer : Component { }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public bool isEmpty => _values.Count == 0;
    }

    public abstract class Renderer : Component
    {
        private MaterialPropertyBlock _block;

        /// <summary>
        /// Always true and read-only here, where Unity's renderer can be switched off; isVisible
        /// below checks only this flag and whether the object is active, while Unity's means some
        /// camera renders it.
        /// </summary>
        public bool enabled { get; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Material sharedMaterial { get; set; }
        public Material material { set => sharedMaterial = value; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        /// <summary>World-space box of what the renderer draws.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>
        /// Keeps a reference to the block, so later changes to it show through; Unity copies the
        /// block's values at this call.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest._values.Clear();
            if (_block != null) foreach (KeyValuePair<string, object> kv in _block._values) dest._values[kv.Key] = kv.Value;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public SpriteMaskInteraction maskInteraction { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector3 size = Vector3.Scale(transform.lossyScale, new Vector3(sprite.textureRect.width / sprite._pixelsPerUnit, sprite.textureRect.height / sprite._pixelsPerUnit, 0f));
                Vector3 offset = new Vector3((0.5f - sprite._pivot.x) * size.x, (0.5f - sprite._pivot.y) * size.y, 0f);
                return new Bounds(transform.position + offset, size);
            }
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter mf = GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null || mf.sharedMesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Vector3 p = transform.position, s = transform.lossyScale;
                Bounds b = new Bounds(p + Vector3.Scale(s, mf.sharedMesh._vertices[0]), Vector3.zero);
                foreach (Vector3 v in mf.sharedMesh._vertices) b.Encapsulate(new Bounds(p + Vector3.Scale(s, v), Vector3.zero));
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        internal Vector3[] _vertices = new Vector3[0];

        public int vertexCount => _vertices.Length;
    }

    public class Shader : Object
    {
        // The shaders that the stand-in's build includes.
        private static readonly string[] _included = { "GUI/Text Shader", "Sprites/Default", "TextMeshPro/Distance Field" };

        /// <summary>
        /// Each call makes a new Shader, so two finds of one name are not ==, whereas Unity returns
        /// the same shader object.
        /// </summary>
        public static Shader Find(string name) => Array.IndexOf(_included, name) >= 0 ? new Shader { name = name } : null;
    }

    /// <summary>Named colour, float, vector and texture properties; HasProperty is true for those it has.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties;

        public Material(Shader shader)
        {
            this.shader = shader;
            _properties = new Dictionary<string, object>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => Get<Texture>("_MainTex"); set => _properties["_MainTex"] = value; }

        /// <summary>
        /// Only properties that have been set count here; Unity answers from the properties its
        /// shader declares.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public Color GetColor(string name) => Get<Color>(name);
        public float GetFloat(string name) => Get<float>(name);
        public Vector4 GetVector(string name) => Get<Vector4>(name);
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetVector(string name, Vector4 value) => _properties[name] = value;

        // Scale and offset of a texture live in its "_ST" vector, as Unity keeps them.
        public void SetTextureScale(string name, Vector2 value) => SetTextureST(name, value, true);
        public void SetTextureOffset(string name, Vector2 value) => SetTextureST(name, value, false);

        private void SetTextureST(string name, Vector2 value, bool scale)
        {
            Vector4 st = HasProperty(name + "_ST") ? GetVector(name + "_ST") : new Vector4(1f, 1f, 0f, 0f);
            SetVector(name + "_ST", scale ? new Vector4(value.x, value.y, st.z, st.w) : new Vector4(st.x, st.y, value.x, value.y));
        }

        private T Get<T>(string name) => _properties.TryGetValue(name, out object v) && v is T t ? t : default;
    }

    /// <summary>Pixels live on the "GPU" side, where Apply uploads them and Blit copies them; a readable
    /// texture also keeps a CPU copy, which SetPixel, ReadPixels and GetPixels use.</summary>
    public class Texture : Object
    {
        internal Color[] _gpu;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public bool isReadable { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _cpu;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            isReadable = true;
            _cpu = new Color[width * height];
            _gpu = new Color[width * height];
        }

        /// <summary>
        /// Coordinates are not clamped here: they index the flat array directly, while Unity clamps
        /// or repeats them according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => Cpu()[y * width + x] = color;

        public Color[] GetPixels() => (Color[])Cpu().Clone();

        /// <summary>Copies a rect of the active RenderTexture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Unity reads from the screen when no RenderTexture is active; this stub throws
            // instead.
            RenderTexture rt = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            Color[] cpu = Cpu();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < rt.width && sy < rt.height && dx < width && dy < height) cpu[dy * width + dx] = rt._gpu[sy * rt.width + sx];
                }
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            _gpu = (Color[])Cpu().Clone();
            if (!makeNoLongerReadable) return;
            isReadable = false;
            _cpu = null;
        }

        private Color[] Cpu() => _cpu ?? throw new InvalidOperationException($"Texture '{name}' is not readable.");
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            _gpu = new Color[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into dest, scaled to its size (nearest pixel).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity's Blit, RenderTexture.active is left unchanged.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._gpu[y * dest.width + x] = source._gpu[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        internal Vector2 _pivot;
        internal float _pixelsPerUnit;

        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        /// <summary>A sprite over rect of texture; pivot is normalised (0.5, 0.5 = centre).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, textureRect = rect, _pivot = pivot, _pixelsPerUnit = pixelsPerUnit, name = texture.name };
    }
}
