// Stand-in for the Unity engine's rendering side (a plain stand-in, not the engine): nothing is
// rendered. Renderers, materials, lights and cameras keep their state; textures hold real pixels
// and write real PNG files; GL counts the primitives drawn each frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Renderer : Component
    {
        private Material _shared, _instance;

        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial { get { return _instance ?? _shared; } set { _shared = value; _instance = null; } }

        /// <summary>The first read makes this renderer's own copy, as in the engine.</summary>
        public Material material
        {
            get { return _instance ?? (_instance = _shared ? new Material(_shared) : new Material(Shader.Find("Standard"))); }
            set { _instance = value; }
        }

        /// <summary>
        /// Renderers other than MeshRenderer report a zero-size box at their transform's position,
        /// while Unity's bounds enclose the drawn geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>What the material shows, for the host's printout.</summary>
        public string materialInfo => sharedMaterial ? sharedMaterial.ToString() : "";
    }

    public class MeshRenderer : Renderer
    {
        /// <summary>The mesh is the unit cube of its transform, as an axis-aligned box.</summary>
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(new Vector3(-0.5f, -0.5f, -0.5f)), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f)));
                return b;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        private static readonly List<string> Ids = new List<string>();
        internal static readonly SortedDictionary<string, float> Globals = new SortedDictionary<string, float>();

        /// <summary>Shaders are not rebuilt: every name gives a shader of that name.</summary>
        public static Shader Find(string name)
        {
            // This differs from Unity, which returns null when no shader has the given name.
            if (!Found.TryGetValue(name, out var s)) Found[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            int i = Ids.IndexOf(name);
            if (i < 0) { Ids.Add(name); i = Ids.Count - 1; }
            return i + 1;
        }

        internal static string IdName(int id) => Ids[id - 1];

        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;

        public static IEnumerable<KeyValuePair<string, float>> GlobalFloats => Globals;
    }

    public class Material : Object
    {
        private readonly SortedDictionary<int, object> _props = new SortedDictionary<int, object>();

        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }

        public Material(Material source) : this(source.shader)
        {
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public void SetColor(string prop, Color c) => _props[Shader.PropertyToID(prop)] = c;
        public Color GetColor(string prop) => _props.TryGetValue(Shader.PropertyToID(prop), out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string prop, Texture t) => SetTexture(Shader.PropertyToID(prop), t);
        public void SetTexture(int id, Texture t) => _props[id] = t;
        public Texture GetTexture(string prop) => GetTexture(Shader.PropertyToID(prop));
        public Texture GetTexture(int id) => _props.TryGetValue(id, out var v) ? v as Texture : null;
        public void SetInt(string prop, int v) => _props[Shader.PropertyToID(prop)] = v;
        public int GetInt(string prop) => _props.TryGetValue(Shader.PropertyToID(prop), out var v) && v is int i ? i : 0;
        public bool SetPass(int pass) => true;

        public override string ToString()
        {
            var sb = new StringBuilder(shader ? shader.name : "");
            foreach (var kv in _props)
                sb.Append(' ').Append(Shader.IdName(kv.Key)).Append('=').Append(kv.Value is Texture t ? (t ? t.name : "none") : kv.Value.ToString());
            return sb.ToString();
        }
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
    }

    public class Texture2D : Texture
    {
        private readonly int _w, _h;
        private readonly bool _alpha;
        // Four bytes a pixel, rows from the bottom, as the engine stores them.
        private readonly byte[] _rgba;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            _w = width;
            _h = height;
            _alpha = format != TextureFormat.RGB24;
            _rgba = new byte[width * height * 4];
        }

        public override int width => _w;
        public override int height => _h;

        private static byte B(float v) => (byte)Math.Round(Mathf.Clamp01(v) * 255f);

        public void SetPixel(int x, int y, Color c)
        {
            int i = (y * _w + x) * 4;
            _rgba[i] = B(c.r); _rgba[i + 1] = B(c.g); _rgba[i + 2] = B(c.b); _rgba[i + 3] = _alpha ? B(c.a) : (byte)255;
        }

        /// <summary>
        /// No wrap mode is applied here. An x past the width reads a pixel from the next row, and
        /// an index past the buffer throws, where Unity wraps or clamps coordinates by the
        /// texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            int i = (y * _w + x) * 4;
            return new Color(_rgba[i] / 255f, _rgba[i + 1] / 255f, _rgba[i + 2] / 255f, _rgba[i + 3] / 255f);
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < _w * _h; i++) SetPixel(i % _w, i / _w, colors[i]);
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }

        public void Apply() { }

        /// <summary>A real PNG: zlib-framed deflate with Adler-32, chunks with CRC-32.</summary>
        public byte[] EncodeToPNG()
        {
            int bpp = _alpha ? 4 : 3;
            var raw = new byte[(_w * bpp + 1) * _h];
            int o = 0;
            // PNG rows run from the top.
            for (int y = _h - 1; y >= 0; y--)
            {
                raw[o++] = 0;
                for (int x = 0; x < _w; x++)
                {
                    int i = (y * _w + x) * 4;
                    for (int k = 0; k < bpp; k++) raw[o++] = _rgba[i + k];
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Fastest, true)) d.Write(raw, 0, raw.Length);
            BigEndian(z, Adler32(raw));

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            BigEndian(ihdr, (uint)_w);
            BigEndian(ihdr, (uint)_h);
            ihdr.Write(new byte[] { 8, (byte)(_alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void BigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            BigEndian(s, (uint)data.Length);
            byte[] head = Encoding.ASCII.GetBytes(type);
            s.Write(head, 0, 4);
            s.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            foreach (byte x in head.Concat(data))
            {
                crc ^= x;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            BigEndian(s, ~crc);
        }
    }

    public static class ScreenCapture
    {
        /// <summary>Nothing renders here, so the picture is blank, at the screen's size times the scale.</summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize) =>
            new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize), TextureFormat.RGB24, false);

        /// <summary>
        /// The file is written at once and holds a blank image, where Unity writes it after the
        /// frame has rendered.
        /// </summary>
        public static void CaptureScreenshot(string filename, int superSize) =>
            File.WriteAllBytes(filename, CaptureScreenshotAsTexture(superSize).EncodeToPNG());
    }

    public static class GL
    {
        public const int LINES = 1, TRIANGLES = 4, QUADS = 7;

        private static int _mode, _vertices;

        /// <summary>Primitives drawn this frame, for the host's screen printout.</summary>
        public static int primitives { get; internal set; }

        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadPixelMatrix() { }
        public static void Color(Color c) { }
        public static void Vertex3(float x, float y, float z) => _vertices++;

        public static void Begin(int mode)
        {
            _mode = mode;
            _vertices = 0;
        }

        /// <summary>
        /// Unity draws here; this only adds whole primitives from the vertices counted since Begin.
        /// Seven vertices in TRIANGLES add 2 and the spare one is dropped, and any mode other than
        /// LINES or TRIANGLES counts four vertices a primitive.
        /// </summary>
        public static void End() => primitives += _vertices / (_mode == LINES ? 2 : _mode == TRIANGLES ? 3 : 4);
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// Always the screen's width over height and read-only, where Unity's aspect can be set and
        /// by default follows the camera's pixel rect.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        /// <summary>The enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main =>
            Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Ray ScreenPointToRay(Vector3 p)
        {
            float x = (2f * p.x / Screen.width - 1f) * TanHalf * aspect;
            float y = (2f * p.y / Screen.height - 1f) * TanHalf;
            // The ray starts at the camera's position, where Unity's starts on the near clip
            // plane.
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        /// <summary>Pixels with y up; z is the depth in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            if (Math.Abs(l.z) < 1e-6f) l.z = 1e-6f;
            return new Vector3((l.x / (l.z * TanHalf * aspect) + 1f) * 0.5f * Screen.width,
                (l.y / (l.z * TanHalf) + 1f) * 0.5f * Screen.height, l.z);
        }
    }

    public class Canvas : Behaviour
    {
        public bool isRootCanvas
        {
            get
            {
                for (Transform t = transform.parent; t; t = t.parent)
                    if (t.GetComponent<Canvas>()) return false;
                return true;
            }
        }
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; } = true;
        public bool isPaused { get; private set; }

        /// <summary>
        /// withChildren is ignored and only this system changes state, where Unity also plays or
        /// pauses child systems when it is true.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; isPaused = false; }
        public void Pause(bool withChildren) { isPlaying = false; isPaused = true; }
    }
}
