// Stand-in for the engine's textures, sprites, shaders and materials. Nothing is drawn; the
// pixels live in memory, and row 0 of a texture is its bottom row.
using System;
using System.Collections.Generic;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal Color32[] pixels;

        internal Texture(int width, int height) { Resize(width, height); }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        // A w x h block of a row-major pixel array, from x, y.
        internal static Color32[] Block(Color32[] px, int stride, int x, int y, int w, int h)
        {
            Color32[] b = new Color32[w * h];
            for (int row = 0; row < h; row++) Array.Copy(px, (y + row) * stride + x, b, row * w, w);
            return b;
        }
    }

    public sealed class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        // The game's own textures may be unreadable: their pixels are then only reached by a blit.
        public bool isReadable { get { return readable; } }

        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { Readable(); colors.CopyTo(pixels, 0); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            return Array.ConvertAll(Block(pixels, width, x, y, blockWidth, blockHeight), c => (Color)c);
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }

        // The pixels stay in memory either way; makeNoLongerReadable only forbids reading them back.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // From RenderTexture.active.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int w = (int)source.width, h = (int)source.height;
            Color32[] b = Block(rt.pixels, rt.width, (int)source.x, (int)source.y, w, h);
            for (int row = 0; row < h; row++) Array.Copy(b, row * w, pixels, (destY + row) * width + destX, w);
        }

        public byte[] EncodeToPNG()
        {
            Readable();
            PngBuilder png = PngBuilder.Create(width, height, true);
            // PNG rows run from the top down.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[(height - 1 - y) * width + x];
                    png.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            return png.Save();
        }

        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            Png png = Png.Open(data);
            Resize(png.Width, png.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    pixels[(height - 1 - y) * width + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            readable = !markNonReadable;
            return true;
        }

        private void Readable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
        }
    }

    public sealed class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Every call makes a new texture and ignores depth, format and colour space, whereas Unity
        /// may hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target, the nearest one where the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // The filter mode is ignored here, whereas Unity samples the source with it.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    // There is no renderer: a capture is a blank texture the size of the screen.
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() { return new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's bottom-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // Left, bottom, right, top, in pixels: a sliced image keeps these at their size.
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        }

        // The pivot is given as a share of the rect.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
        }
    }

    public sealed class Shader : Object
    {
        // The shaders there are, with the properties each has: the game's portrait shader sharpens.
        private static readonly Dictionary<string, Shader> all = new Dictionary<string, Shader>
        {
            { "UI/Default", new Shader("UI/Default") },
            { "Sprites/Default", new Shader("Sprites/Default") },
            { "Custom/UI Blend", new Shader("Custom/UI Blend", "Sharpen") },
        };

        internal readonly string[] properties;

        private Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        /// <summary>
        /// Always true here, whereas Unity reports whether the shader runs on the current hardware.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            Shader s;
            all.TryGetValue(name, out s);
            return s;
        }
    }

    public class Material : Object
    {
        private readonly HashSet<string> keywords;
        private readonly Dictionary<string, Vector4> values;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            keywords = new HashSet<string>();
            values = new Dictionary<string, Vector4>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            keywords = new HashSet<string>(source.keywords);
            values = new Dictionary<string, Vector4>(source.values);
        }

        public Shader shader { get; set; }

        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        public bool HasProperty(string property) { return Array.IndexOf(shader.properties, property) >= 0; }
        public void SetFloat(string property, float value) { values[property] = new Vector4(value, 0f, 0f, 0f); }
        public void SetVector(string property, Vector4 value) { values[property] = value; }

        public float GetFloat(string property)
        {
            Vector4 v;
            values.TryGetValue(property, out v);
            return v.x;
        }
    }
}
