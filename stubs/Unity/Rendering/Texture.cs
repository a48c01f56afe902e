// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite and their enums: textures hold a real
// pixel buffer (SetPixel(s)/GetPixel(s)/ReadPixels, and Graphics.Blit resamples into a RenderTexture), so
// scripts that compute from pixels get real answers. JSON placeholders: {"name":..,"width":4,"height":4,
// "color":{"r":..,"g":..,"b":..,"a":..}} make a texture of one colour.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep a CPU pixel buffer whose size follows width and height and is rebuilt on
    /// access when either changes. Reads sample that buffer through the wrap and filter modes.
    /// Temporary RenderTextures come from a shared free list.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }

    public partial class Texture : Object
    {
        [JsonProperty("width")] internal int _width;
        [JsonProperty("height")] internal int _height;
        [JsonProperty("color")] internal Color? _fill;
        internal Color[] _pixels;

        [JsonIgnore] public virtual int width { get => _width; set => _width = value; }
        [JsonIgnore] public virtual int height { get => _height; set => _height = value; }
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        // The pixel buffer, made on first use (filled with the placeholder colour, if any).
        internal Color[] Pixels
        {
            get
            {
                int n = Math.Max(0, width) * Math.Max(0, height);
                if (_pixels == null || _pixels.Length != n)
                {
                    var old = _pixels;
                    _pixels = new Color[n];
                    var fill = _fill ?? Color.clear;
                    for (int i = 0; i < n; i++) _pixels[i] = fill;
                    if (old != null) Array.Copy(old, _pixels, Math.Min(old.Length, n));
                }
                return _pixels;
            }
        }

        int Wrap(int v, int size)
        {
            if (size <= 0) return 0;
            switch (wrapMode)
            {
                case TextureWrapMode.Repeat: return ((v % size) + size) % size;
                case TextureWrapMode.Mirror: { int p = ((v % (2 * size)) + 2 * size) % (2 * size); return p < size ? p : 2 * size - 1 - p; }
                default: return Mathf.Clamp(v, 0, size - 1);
            }
        }

        internal Color Texel(int x, int y) { var px = Pixels; return px.Length == 0 ? Color.clear : px[Wrap(y, height) * width + Wrap(x, width)]; }

        internal Color Sample(float u, float v)
        {
            if (width <= 0 || height <= 0) return Color.clear;
            float x = u * width - 0.5f, y = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return Texel(Mathf.FloorToInt(x + 0.5f), Mathf.FloorToInt(y + 0.5f));
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = width; _height = height;
            _fill = new Color(0.8039216f, 0.8039216f, 0.8039216f, 1f);
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range coordinates are dropped here. Unity instead wraps or clamps them
            // according to the texture's wrapMode.
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Pixels[y * width + x] = color;
        }
        public Color GetPixel(int x, int y) => Texel(x, y);

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            var px = Pixels;
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int k = j * blockWidth + i, tx = x + i, ty = y + j;
                    // When the colors array is shorter than the block, the uncovered pixels are
                    // left unchanged and no error is raised. Unity reports an error when the array
                    // length does not match the block.
                    if (k < colors.Length && tx >= 0 && ty >= 0 && tx < width && ty < height) px[ty * width + tx] = colors[k];
                }
        }
        public Color[] GetPixels() => (Color[])Pixels.Clone();

        public void Apply() => Apply(true, false);
        /// <summary>
        /// Both flags are ignored. After makeNoLongerReadable, GetPixel and GetPixels still work
        /// here, while Unity refuses to read the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies pixels from RenderTexture.active (the screen when none is active reads nothing).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            int sx = Mathf.RoundToInt(source.x), sy = Mathf.RoundToInt(source.y);
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int rx = sx + i, ry = sy + j;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height) continue;
                    SetPixel(destX + i, destY + j, rt.Pixels[ry * rt.width + rx]);
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        static RenderTexture s_active;
        static readonly List<RenderTexture> s_free = new List<RenderTexture>();
        bool _created;

        public int depth;
        public RenderTextureFormat format = RenderTextureFormat.Default;
        public int antiAliasing = 1;
        public RenderTextureReadWrite readWrite;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { _width = width; _height = height; this.depth = depth; this.format = format; this.readWrite = readWrite; }

        public static RenderTexture active { get => s_active; set => s_active = value; }

        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; _pixels = null; }
        public bool IsCreated() => _created;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            for (int i = 0; i < s_free.Count; i++)
            {
                var f = s_free[i];
                if (f && f.width == width && f.height == height && f.depth == depthBuffer && f.format == format && f.antiAliasing == antiAliasing)
                {
                    s_free.RemoveAt(i);
                    f._pixels = null;
                    return f;
                }
            }
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing, name = "TempBuffer" };
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !s_free.Contains(temp)) s_free.Add(temp);
        }

        internal static void ResetAll() { s_active = null; s_free.Clear(); }
    }

    public partial class Sprite : Object
    {
        Texture2D _texture;

        public Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// This stub ignores rect, pivot and pixelsPerUnit, unlike Unity's Sprite.Create, so the
        /// sprite keeps only its texture and name.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { _texture = texture, name = texture != null ? texture.name : "" };

        public Texture2D texture => _texture;
    }

}
