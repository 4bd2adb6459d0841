// Stand-in for the Unity engine's asset types (Texture, Texture2D, RenderTexture, Sprite, Mesh,
// Material, Shader) and Graphics.Blit: data holders. Textures keep their pixels (Blit and ReadPixels
// copy them, EncodeToPNG writes a real PNG); meshes keep their arrays and compute bounds and normals.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class Texture : Object
    {
        public int m_width, m_height;
        public Color[] m_pixels;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        public override Object CopyAsset()
        {
            var t = (Texture)base.CopyAsset();
            t.m_pixels = (Color[])m_pixels?.Clone();
            return t;
        }

        // The pixel nearest to a UV coordinate (wrapping), white where a texture holds none.
        public Color Sample(float u, float v)
        {
            if (m_pixels == null || m_width == 0 || m_height == 0) return Color.white;
            // Takes the single nearest pixel whatever filterMode says, so Blit never blends;
            // Unity's bilinear and trilinear modes interpolate neighbouring pixels.
            int x = Wrap(Mathf.FloorToInt(u * m_width), m_width), y = Wrap(Mathf.FloorToInt(v * m_height), m_height);
            return m_pixels[y * m_width + x];
        }
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
    }

    public class Texture2D : Texture
    {
        public bool isReadable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The format, mipChain and linear arguments are ignored here: each texture is a plain
        /// array of width * height colours with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width; m_height = height;
            m_pixels = new Color[width * height];
        }

        static Texture2D s_white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white != null) return s_white;
                s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(s_white.m_pixels, Color.white);
                return s_white;
            }
        }

        void CheckReadable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors.Length != m_pixels.Length) throw new UnityException("SetPixels: the array has the wrong size.");
            Array.Copy(colors, m_pixels, colors.Length);
        }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Nothing is uploaded, unlike Unity, which sends the pixels to the GPU here; updateMipmaps
        /// is ignored, and only makeNoLongerReadable has an effect.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        // Copies a region of RenderTexture.active into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            // Throws when no render texture is active, unlike Unity, which then reads from the
            // screen.
            if (src == null) throw new UnityException("ReadPixels: no active render texture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < src.m_width && sy < src.m_height && dx < m_width && dy < m_height) m_pixels[dy * m_width + dx] = src.m_pixels[sy * src.m_width + sx];
                }
        }

        // A real PNG (8-bit RGBA, rows from the top).
        public byte[] EncodeToPNG()
        {
            CheckReadable();
            var raw = new MemoryStream();
            for (int y = m_height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < m_width; x++)
                {
                    Color32 c = m_pixels[y * m_width + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)m_width); BE(ihdr, 4, (uint)m_height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BE(head, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BE(tail, 0, ~crc);
            s.Write(tail);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { m_width = width; m_height = height; m_pixels = new Color[width * height]; }
        /// <summary>
        /// Each call makes a new texture, unlike Unity, which hands out pooled ones; the depth,
        /// format and colour-space arguments are ignored.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => temp.m_destroyed = true;
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Draws the source into the target; the target's UV maps onto source UV * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < dest.m_height; y++)
                for (int x = 0; x < dest.m_width; x++)
                    dest.m_pixels[y * dest.m_width + x] = source.Sample(((x + 0.5f) / dest.m_width) * scale.x + offset.x, ((y + 0.5f) / dest.m_height) * scale.y + offset.y);
        }
    }

    // Nothing is drawn, so a screenshot is a blank image of the screen's size.
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height).EncodeToPNG());
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0u, SpriteMeshType.FullRect);
        /// <summary>
        /// pixelsPerUnit, extrude and meshType are ignored, unlike Unity, which sizes the sprite in
        /// world units by pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();
        static readonly List<string> s_ids = new List<string>();

        public static Shader Find(string name)
        {
            // Any name gives a shader, made and kept on first request, unlike Unity, which returns
            // null for a shader it doesn't have.
            if (!s_byName.TryGetValue(name, out Shader s)) s_byName[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            int i = s_ids.IndexOf(name);
            if (i < 0) { s_ids.Add(name); i = s_ids.Count - 1; }
            return i;
        }
        public static string IDToName(int id) => s_ids[id];
    }

    // Property values by name; a material has the properties that were given a value.
    public class Material : Object
    {
        public Shader shader;
        public Dictionary<string, object> m_props = new Dictionary<string, object>();
        public HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            m_props = new Dictionary<string, object>(source.m_props);
            m_keywords = new HashSet<string>(source.m_keywords);
        }
        public override Object CopyAsset() => new Material(this);

        T Get<T>(string n, T fallback) => m_props.TryGetValue(n, out object v) && v is T t ? t : fallback;
        static string N(int nameID) => Shader.IDToName(nameID);
        /// <summary>
        /// Unity answers from the shader's declared properties; here only a property set earlier
        /// counts, so a new material has none.
        /// </summary>
        public bool HasProperty(string name) => m_props.ContainsKey(name);
        public void SetFloat(string name, float value) => m_props[name] = value;
        public void SetColor(string name, Color value) => m_props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(N(nameID), value);
        public Color GetColor(string name) => Get(name, Color.white);
        public void SetTexture(string name, Texture value) => m_props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(N(nameID), value);
        public void SetTextureScale(int nameID, Vector2 value) => m_props[N(nameID) + "_ST.scale"] = value;
        public void SetTextureOffset(int nameID, Vector2 value) => m_props[N(nameID) + "_ST.offset"] = value;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => Get<Texture>("_MainTex", null); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale => Get("_MainTex_ST.scale", Vector2.one);
        public Vector2 mainTextureOffset => Get("_MainTex_ST.offset", Vector2.zero);
    }
}
