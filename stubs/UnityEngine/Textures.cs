// Stand-in for the game engine (UnityEngine): textures with pixels and PNG/JPG decoding (through StbImageSharp).
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        // row by row from the bottom-left pixel, as the engine stores them
        internal Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Neither textureFormat nor mipChain changes storage: there is always one Color32 per
        /// pixel and no mip levels. Apply only checks and clears readability with no GPU upload,
        /// unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Resize(width, height);
            format = textureFormat;
            this.linear = linear;
        }

        public TextureFormat format { get; internal set; }
        public bool isReadable { get; internal set; } = true;
        internal readonly bool linear;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color32[w * h];
        }

        void Readable()
        {
            if (!isReadable)
                throw new UnityException("Texture '" + name + "' is not readable");
        }
        public Color32[] GetPixels32()
        {
            Readable();
            return (Color32[])pixels.Clone();
        }
        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data available");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable)
                isReadable = false;
        }
    }

    public static class ImageConversion
    {
        // PNG and JPG only, as in the engine; the image replaces the texture's size and pixels
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length < 4)
                return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47;
            bool jpg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpg)
                return false;
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Width <= 0 || img.Height <= 0)
                return false;
            int w = img.Width, h = img.Height;
            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                    tex.pixels[y * w + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            tex.format = png ? TextureFormat.ARGB32 : TextureFormat.RGB24;
            tex.isReadable = !markNonReadable;
            return true;
        }
    }
}
