// Stand-in for Unity's engine core (Texture, Texture2D with a real PNG codec, RenderTexture, Sprite, Material, Shader).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BGRA32 = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        Color32[] _px;
        public TextureFormat format { get; private set; }
        public byte[] imageBytes { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Resize(width, height);
        }

        void Resize(int w, int h)
        {
            base.width = w; base.height = h;
            _px = new Color32[Math.Max(0, w) * Math.Max(0, h)];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != _px.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            Array.Copy(colors, _px, _px.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// This stub does nothing here, unlike Unity, which uploads the pixel data to the GPU and
        /// can rebuild mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        internal bool Load(byte[] data)
        {
            // Only PNG data is accepted in this stub, unlike Unity, which also reads JPG; anything
            // else returns false and leaves the texture as it was.
            if (!Png.TryReadSize(data, out int w, out int h)) return false;
            Resize(w, h);
            imageBytes = (byte[])data.Clone();
            var px = Png.Decode(data);
            // When the decoder gives up (a bit depth other than 8, interlacing or an unknown
            // colour type), this stub keeps the new size with every pixel zero and still returns
            // true, unlike Unity, which decodes those PNGs.
            if (px != null) _px = px;
            return true;
        }
        internal byte[] Encode() => Png.Encode(width, height, _px);
    }

    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
        /// <summary>
        /// markNonReadable is ignored in this stub, unlike Unity, where true drops the CPU-side
        /// copy of the pixels after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Encode();
    }

    static class Png
    {
        static readonly byte[] Sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] Crc = MakeCrc();
        static uint[] MakeCrc()
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            return t;
        }
        static int BE(byte[] d, int o) => d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3];

        public static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d == null || d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != Sig[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BE(d, 16); h = BE(d, 20);
            return w > 0 && h > 0;
        }

        public static Color32[] Decode(byte[] d)
        {
            try
            {
                int w = BE(d, 16), h = BE(d, 20), depth = d[24], type = d[25], interlace = d[28];
                if (depth != 8 || interlace != 0) return null;
                int ch = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (ch == 0) return null;
                var idat = new MemoryStream(); byte[] pal = null, trns = null;
                for (int o = 8; o + 8 <= d.Length;)
                {
                    int len = BE(d, o); string name = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
                    if (name == "IDAT") idat.Write(d, o + 8, len);
                    else if (name == "PLTE") pal = d.AsSpan(o + 8, len).ToArray();
                    else if (name == "tRNS") trns = d.AsSpan(o + 8, len).ToArray();
                    else if (name == "IEND") break;
                    o += 12 + len;
                }
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var b = raw.ToArray();
                int stride = w * ch; var prev = new byte[stride]; var cur = new byte[stride];
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = b[y * (stride + 1)];
                    Array.Copy(b, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= ch ? cur[i - ch] : 0, up = prev[i], c = i >= ch ? prev[i - ch] : 0;
                        int p = f switch { 1 => a, 2 => up, 3 => (a + up) / 2, 4 => Paeth(a, up, c), _ => 0 };
                        cur[i] = (byte)(cur[i] + p);
                    }
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * ch;
                        px[row + x] = type switch
                        {
                            0 => new Color32(cur[i], cur[i], cur[i], 255),
                            2 => new Color32(cur[i], cur[i + 1], cur[i + 2], 255),
                            3 => new Color32(pal[cur[i] * 3], pal[cur[i] * 3 + 1], pal[cur[i] * 3 + 2], trns != null && cur[i] < trns.Length ? trns[cur[i]] : (byte)255),
                            4 => new Color32(cur[i], cur[i], cur[i], cur[i + 1]),
                            _ => new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]),
                        };
                    }
                    (prev, cur) = (cur, prev);
                }
                return px;
            }
            catch (Exception) { return null; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        public static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int o = y * (w * 4 + 1), row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++) { var c = px[row + x]; raw[o + 1 + x * 4] = c.r; raw[o + 2 + x * 4] = c.g; raw[o + 3 + x * 4] = c.b; raw[o + 4 + x * 4] = c.a; }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var ms = new MemoryStream();
            ms.Write(Sig, 0, 8);
            var ihdr = new byte[13];
            Put(ihdr, 0, w); Put(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr); Chunk(ms, "IDAT", z.ToArray()); Chunk(ms, "IEND", Array.Empty<byte>());
            return ms.ToArray();
        }
        static void Put(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(Stream s, string name, byte[] data)
        {
            var head = new byte[8]; Put(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)name[i];
            s.Write(head, 0, 8); s.Write(data, 0, data.Length);
            uint c = 0xFFFFFFFFu;
            for (int i = 4; i < 8; i++) c = Crc[(c ^ head[i]) & 0xFF] ^ (c >> 8);
            foreach (var x in data) c = Crc[(c ^ x) & 0xFF] ^ (c >> 8);
            var t = new byte[4]; Put(t, 0, (int)(c ^ 0xFFFFFFFFu)); s.Write(t, 0, 4);
        }
    }

    public partial class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        bool _created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        /// <summary>
        /// This stub only sets a flag and allocates nothing, unlike Unity, which creates the GPU
        /// surface here.
        /// </summary>
        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() => _created = false;
        internal override void OnDestroyed() { _created = false; base.OnDestroyed(); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public SpriteMeshType meshType { get; private set; }
        public uint extrude { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, border, false);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border, bool generateFallbackPhysicsShape)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite
            {
                texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, extrude = extrude, meshType = meshType, border = border, name = texture.name,
            };
        }
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> _all = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // This stub makes and caches a shader for any non-empty name, unlike Unity, which
            // returns null when no shader has that name.
            if (!_all.TryGetValue(name, out var s) || s == null) _all[name] = s = new Shader { name = name };
            return s;
        }
    }

    public partial class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        /// <summary>
        /// This stub copies only the stored properties and leaves shader and name unset, unlike
        /// Unity, which also copies the source's shader.
        /// </summary>
        public Material(Material source)
        {
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
    }
}
