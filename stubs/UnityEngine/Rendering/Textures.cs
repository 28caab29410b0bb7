// Stand-in for Unity's engine: Shader, Material, Texture, Texture2D, RenderTexture, Sprite,
// ImageConversion and Graphics. Materials keep their properties and textures their pixels on the
// CPU side; nothing is drawn. Not Unity's code.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1 }

    public partial class Shader : Object
    {
        // The built-in shaders Shader.Find knows, with their properties and default values.
        private static readonly Dictionary<string, Dictionary<string, object>> builtIn = new Dictionary<string, Dictionary<string, object>>
        {
            ["Sprites/Default"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white },
            ["Legacy Shaders/Particles/Alpha Blended"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_TintColor"] = new Color(0.5f, 0.5f, 0.5f, 0.5f) },
            ["Particles/Standard Unlit"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white },
            ["UI/Default"] = new Dictionary<string, object> { ["_MainTex"] = null, ["_Color"] = Color.white },
            ["Skybox/Procedural"] = new Dictionary<string, object> { ["_Exposure"] = 1.3f },
        };
        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        internal readonly Dictionary<string, object> properties;

        /// <summary>A shader of the given name and properties (defaults); other stand-ins make theirs here.</summary>
        internal Shader(string name, Dictionary<string, object> properties = null)
        {
            this.name = name;
            this.properties = properties ?? new Dictionary<string, object>();
        }

        public bool isSupported => true;

        public static Shader Find(string name)
        {
            if (name == null || !builtIn.TryGetValue(name, out Dictionary<string, object> props)) return null;
            if (!found.TryGetValue(name, out Shader shader) || !shader) found[name] = shader = new Shader(name, props);
            return shader;
        }
    }

    public partial class Material : Object
    {
        private Shader shaderRef;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            if (!shader) throw new ArgumentNullException(nameof(shader), "Creating a material with a null shader.");
            this.shader = shader;
            name = "";
        }

        public Shader shader
        {
            get => shaderRef;
            set
            {
                shaderRef = value;
                if (!value) return;
                // Properties the material has no value for yet take the shader's defaults.
                foreach (var p in value.properties) if (!values.ContainsKey(p.Key)) values[p.Key] = p.Value;
            }
        }

        public Texture mainTexture { get => GetValue<Texture>("_MainTex"); set => values["_MainTex"] = value; }
        public Color color { get => GetValue<Color>("_Color"); set => values["_Color"] = value; }

        public bool HasProperty(string name) => shaderRef && shaderRef.properties.ContainsKey(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public float GetFloat(string name) => GetValue<float>(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;

        private T GetValue<T>(string name) => values.TryGetValue(name, out object v) && v is T t ? t : default;
    }

    public partial class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public partial class Texture2D : Texture
    {
        private static Texture2D white;
        private int w, h;
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            name = "";
            Resize(width, height);
        }

        public override int width => w;
        public override int height => h;

        /// <summary>Unity's small all-white texture, one shared instance.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }

        /// <summary>The pixel's colour; coordinates outside the texture are clamped to its edge.</summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, w * h);
        }

        /// <summary>Uploads to the graphics card in Unity; the pixels already live here, so nothing more to do.</summary>
        public void Apply() { }

        internal void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            w = width; h = height;
            pixels = new Color32[width * height];
        }
    }

    public partial class RenderTexture : Texture
    {
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture };
        }
    }

    public static partial class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Reads a PNG: checks the signature and the chunk layout (IHDR first, IDAT, IEND) and
        /// resizes the texture to the size in IHDR. Anything else is refused, the texture untouched.
        /// The pixels themselves are not decoded, since nothing is drawn.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (!tex || data == null || data.Length < 8 + 25 + 12) return false;
            for (int i = 0; i < 8; i++) if (data[i] != PngSignature[i]) return false;
            int pos = 8, width = 0, height = 0;
            bool header = false, image = false;
            while (pos + 12 <= data.Length)
            {
                int length = BigEndian(data, pos);
                string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                if (length < 0 || pos + 12 + length > data.Length) return false;
                if (!header)
                {
                    if (type != "IHDR" || length != 13) return false;
                    width = BigEndian(data, pos + 8);
                    height = BigEndian(data, pos + 12);
                    if (width <= 0 || height <= 0) return false;
                    header = true;
                }
                else if (type == "IDAT") image = true;
                else if (type == "IEND")
                {
                    if (!image) return false;
                    tex.Resize(width, height);
                    return true;
                }
                pos += 12 + length;
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at) => (d[at] << 24) | (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];
    }

    public static partial class Graphics
    {
        /// <summary>Copies an image through a material on the graphics card in Unity; there is no image here.</summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }
}
