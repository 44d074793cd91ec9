// Stand-in for the Unity engine: Texture2D (size, format, pixels with mip levels; row 0 is the bottom row),
// decoded with StbImageSharp and encoded with StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// Stores every pixel as a float Color whatever the format, so values set on an 8-bit texture
    /// read back unrounded, unlike Unity, and the linear flag is ignored.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RGBAHalf = 17, RGBAFloat = 20, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29, PVRTC_RGB2 = 30, PVRTC_RGBA2 = 31,
        PVRTC_RGB4 = 32, PVRTC_RGBA4 = 33, ETC_RGB4 = 34, ETC2_RGB = 45, ETC2_RGBA1 = 46, ETC2_RGBA8 = 47,
        ASTC_RGBA_4x4 = 54, ASTC_RGBA_5x5 = 55, ASTC_RGBA_6x6 = 56, ASTC_RGBA_8x8 = 57, ASTC_RGBA_10x10 = 58, ASTC_RGBA_12x12 = 59
    }

    public class Texture2D : Texture
    {
        List<Color[]> m_Mips = new List<Color[]>();
        bool m_MipChain;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) {}
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) {}

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            m_MipChain = mipChain;
            Allocate(width, height);
        }

        static Texture2D s_White, s_Black;
        public static Texture2D whiteTexture { get { return s_White ?? (s_White = Filled(Color.white, "UnityWhite")); } }
        public static Texture2D blackTexture { get { return s_Black ?? (s_Black = Filled(Color.black, "UnityBlack")); } }

        static Texture2D Filled(Color c, string name)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            t.SetPixels(Array.ConvertAll(new Color[16], _ => c));
            return t;
        }

        void Allocate(int w, int h)
        {
            width = w;
            height = h;
            m_Mips.Clear();
            for (int i = 0; i < mipmapCount; i++)
                m_Mips.Add(new Color[Math.Max(1, w >> i) * Math.Max(1, h >> i)]);
        }

        public int mipmapCount
        {
            get
            {
                if (!m_MipChain)
                    return 1;
                int count = 1;
                for (int size = Math.Max(width, height); size > 1; size >>= 1)
                    count++;
                return count;
            }
        }

        public bool Resize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        public Color[] GetPixels() { return GetPixels(0); }
        public Color[] GetPixels(int miplevel) { return (Color[])m_Mips[miplevel].Clone(); }
        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }

        public void SetPixels(Color[] colors, int miplevel)
        {
            // Requires exactly as many colors as the level has pixels, where Unity also accepts a
            // longer array.
            if (colors.Length != m_Mips[miplevel].Length)
                throw new ArgumentException("Array size must be at least width*height");
            m_Mips[miplevel] = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors) { SetPixels(Array.ConvertAll(colors, c => (Color)c)); }
        /// <summary>
        /// Always clamps out-of-range coordinates and ignores wrapMode, which Unity uses to choose
        /// between clamping and repeating.
        /// </summary>
        public Color GetPixel(int x, int y) { return m_Mips[0][Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_Mips[0][y * width + x] = color; }

        /// <summary>With updateMipmaps, each mip level is made again from the one above by averaging 2x2 pixels.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // makeNoLongerReadable is ignored, so pixels stay readable, where Unity drops the CPU
            // copy and later reads fail.
            if (!updateMipmaps)
                return;
            for (int level = 1; level < m_Mips.Count; level++)
            {
                int pw = Math.Max(1, width >> (level - 1)), ph = Math.Max(1, height >> (level - 1));
                int w = Math.Max(1, width >> level), h = Math.Max(1, height >> level);
                Color[] above = m_Mips[level - 1], mip = m_Mips[level];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Min(x * 2, pw - 1), x1 = Math.Min(x * 2 + 1, pw - 1), y0 = Math.Min(y * 2, ph - 1), y1 = Math.Min(y * 2 + 1, ph - 1);
                        mip[y * w + x] = (above[y0 * pw + x0] + above[y0 * pw + x1] + above[y1 * pw + x0] + above[y1 * pw + x1]) * 0.25f;
                    }
            }
        }

        /// <summary>Reads pixels from the screen; the stand-in's screen is never drawn on, so they read as black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, Color.black);
        }

        /// <summary>Decodes a PNG, JPG, TGA, BMP or GIF; the texture takes its size, and RGBA32 or RGB24 format.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            StbImageSharp.ImageResult image;
            try
            {
                // markNonReadable is ignored, and mip levels are always rebuilt by the Apply
                // below.
                image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            StbImageSharp.ColorComponents source = StbImageSharp.ImageInfo.FromStream(new MemoryStream(data))?.ColorComponents ?? StbImageSharp.ColorComponents.RedGreenBlueAlpha;
            format = source == StbImageSharp.ColorComponents.RedGreenBlue || source == StbImageSharp.ColorComponents.Grey ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            Allocate(image.Width, image.Height);
            Color[] pixels = m_Mips[0];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            Apply();
            return true;
        }

        byte[] TopDownBytes(int components)
        {
            byte[] bytes = new byte[width * height * components];
            Color[] pixels = m_Mips[0];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    int i = ((height - 1 - y) * width + x) * components;
                    bytes[i] = c.r; bytes[i + 1] = c.g; bytes[i + 2] = c.b;
                    if (components == 4)
                        bytes[i + 3] = c.a;
                }
            return bytes;
        }

        public byte[] EncodeToPNG()
        {
            MemoryStream stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(TopDownBytes(4), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            MemoryStream stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(TopDownBytes(3), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, stream, quality);
            return stream.ToArray();
        }

        internal override void OnCloned()
        {
            m_Mips = m_Mips.ConvertAll(mip => (Color[])mip.Clone());
        }
    }
}
