// Stand-in for the Unity engine: textures, sprites, renderers and cameras. Nothing is drawn; pixels are
// kept in memory so that what the mod reads back is what it wrote.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds each texture's pixels as a Color32 array in memory: Blit scales a Texture2D into a
    /// RenderTexture's backing texture by nearest pixel, ReadPixels copies from
    /// RenderTexture.active back into a Texture2D, and sprites, materials and renderers mostly just
    /// store their settings.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        /// <summary>
        /// Format and mipChain are ignored and pixels stay Color32, so an RGBAFloat texture here
        /// rounds 0.5 to 128/255, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public override int width { get => base.width; set => base.width = value; }
        public bool Resize(int w, int h) { base.width = Math.Max(0, w); base.height = Math.Max(0, h); pixels = new Color32[base.width * base.height]; return true; }
        /// <summary>
        /// Always clamps out-of-range coordinates, ignoring wrapMode; Unity repeats them when the
        /// wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int w, int h)
        {
            var r = new Color[w * h];
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j);
            return r;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] c) { for (int i = 0; i < pixels.Length && i < c.Length; i++) pixels[i] = c[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] c) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]); }
        public void SetPixels32(Color32[] c) { for (int i = 0; i < pixels.Length && i < c.Length; i++) pixels[i] = c[i]; }
        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, false);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture src = RenderTexture.active;
            // Copies nothing without an active render texture; Unity then reads from the screen.
            if (src == null) return;
            for (int j = 0; j < (int)source.height; j++) for (int i = 0; i < (int)source.width; i++)
                SetPixel(destX + i, destY + j, src.texture.GetPixel((int)source.x + i, (int)source.y + j));
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        internal readonly Texture2D texture;
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; texture = new Texture2D(width, height); }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) : this(width, height, depth) { }
        /// <summary>
        /// Always makes a new texture, and ReleaseTemporary does nothing; Unity pools them.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
        public bool Create() => true;
    }

    public static class Graphics
    {
        /// <summary>Copies the texture's pixels into the render texture (scaled to its size).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++) for (int x = 0; x < dest.width; x++)
                dest.texture.SetPixel(x, y, src.GetPixel(x * src.width / Math.Max(1, dest.width), y * src.height / Math.Max(1, dest.height)));
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) { Sprite s = Create(texture, rect, pivot, pixelsPerUnit); s.border = border; return s; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name yields a shader here; Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        readonly System.Collections.Generic.Dictionary<string, object> props = new System.Collections.Generic.Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; }
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetColor(string n, Color v) => props[n] = v;
        public void SetColor(int n, Color v) => props[n.ToString()] = v;
        public void SetTexture(string n, Texture v) => props[n] = v;
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material material { get; set; } = new Material((Shader)null);
        public int sortingOrder { get; set; }
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class SpriteRenderer : Renderer
    {
        Sprite _sprite;
        public Sprite sprite
        {
            get => _sprite;
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            set => _sprite = value;
        }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Falls back to any camera when none is tagged MainCamera; Unity returns null then.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.tag == "MainCamera") ?? Object.FindObjectOfType<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPostRender;
        public float orthographicSize { get; set; } = 5f;
        public bool orthographic { get; set; } = true;
        /// <summary>
        /// Always the screen size, ignoring rect, which Unity applies to the camera's pixel size.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        /// <summary>Orthographic mapping around the camera's position: the screen centre is the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            float ppu = pixelHeight / (2f * orthographicSize);
            Vector3 c = transform.position;
            return new Vector3((p.x - c.x) * ppu + pixelWidth / 2f, (p.y - c.y) * ppu + pixelHeight / 2f, p.z - c.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            float ppu = pixelHeight / (2f * orthographicSize);
            Vector3 c = transform.position;
            return new Vector3((s.x - pixelWidth / 2f) / ppu + c.x, (s.y - pixelHeight / 2f) / ppu + c.y, s.z + c.z);
        }
    }

    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public struct Resolution { public int width, height; public override string ToString() => width + " x " + height; }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

}
