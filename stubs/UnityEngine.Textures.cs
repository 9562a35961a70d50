// Stand-in for Unity's textures, sprites, render targets and the camera device (UnityEngine).
// A Color32[] holds rows bottom-up, index = y * width + x, as in Unity. PNG and JPEG through
// StbImageSharp and StbImageWriteSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        internal Color32[] pixels = new Color32[0];

        internal void Allocate(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }

        /// <summary>Samples this texture at (u, v) in 0..1, bilinear unless the filter is Point.</summary>
        internal Color32 Sample(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return At((int)Math.Round(fx), (int)Math.Round(fy));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color32 a = At(x0, y0), b = At(x0 + 1, y0), c = At(x0, y0 + 1), d = At(x0 + 1, y0 + 1);
            byte Mix(byte p, byte q, byte r, byte s) =>
                (byte)Math.Round((p * (1 - tx) + q * tx) * (1 - ty) + (r * (1 - tx) + s * tx) * ty);
            return new Color32(Mix(a.r, b.r, c.r, d.r), Mix(a.g, b.g, c.g, d.g), Mix(a.b, b.b, c.b, d.b), Mix(a.a, b.a, c.a, d.a));
        }

        private Color32 At(int x, int y) =>
            pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Allocate(width, height); }
        /// <summary>
        /// The format and mipChain arguments are ignored, so every texture here stores plain
        /// Color32 pixels with no mipmaps, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Allocate(width, height); }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            Array.Copy(colors, pixels, colors.Length);
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here because drawing and sampling read the pixel array directly,
        /// whereas Unity uploads the changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public bool Resize(int width, int height) { Allocate(width, height); return true; }

        /// <summary>Copies the rectangle of the active render target into this texture at (x, y).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < width && ty < height)
                        pixels[ty * width + tx] = rt.pixels[((int)source.y + y) * rt.width + (int)source.x + x];
                }
        }

        public bool LoadImage(byte[] data)
        {
            ImageResult img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            Allocate(img.Width, img.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = ((height - 1 - y) * width + x) * 4;
                    pixels[y * width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            // Unity's LoadImage returns false for data it cannot decode, but this one has no path
            // that returns false.
            return true;
        }

        internal byte[] TopDownRGBA()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = pixels[y * width + x];
                    int i = ((height - 1 - y) * width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            return data;
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(TopDownRGBA(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(TopDownRGBA(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored, so the sprite keeps only its texture and
        /// name, whereas Unity uses them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, name = texture?.name };
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTexture(int width, int height, int depth) { Allocate(width, height); }
    }

    public static class Graphics
    {
        public static void SetRenderTarget(RenderTexture rt) { RenderTexture.active = rt; }

        /// <summary>Draws the texture scaled into the active render target; rect in 0..1 of the target.</summary>
        public static void DrawTexture(Rect screenRect, Texture texture)
        {
            RenderTexture rt = RenderTexture.active;
            int x0 = (int)(screenRect.x * rt.width), y0 = (int)(screenRect.y * rt.height);
            int w = (int)(screenRect.width * rt.width), h = (int)(screenRect.height * rt.height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    rt.pixels[(y0 + y) * rt.width + x0 + x] = texture.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing here: in Unity this sets pixel coordinates for later drawing, but
        /// Graphics.DrawTexture in this stub always takes its rectangle as fractions of the target.
        /// </summary>
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor) Array.Fill(RenderTexture.active.pixels, (Color32)backgroundColor);
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// The camera device. The Player says how many cameras there are and which picture file each
    /// one sees; a playing camera delivers that picture every frame at its own size (plain grey
    /// 640 x 480 until a picture is shown).
    /// </summary>
    public class WebCamTexture : Texture
    {
        private static readonly List<string> seen = new List<string>();
        private static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        public static WebCamDevice[] devices => seen.Select((_, i) => new WebCamDevice { name = "Camera " + i }).ToArray();

        /// <summary>Camera n sees this picture file from now on (null: plain grey); it is plugged in if it was not.</summary>
        public static void Show(int n, string file)
        {
            while (seen.Count <= n) seen.Add(null);
            seen[n] = file;
        }

        public static void SetCameraCount(int count)
        {
            while (seen.Count > count) seen.RemoveAt(seen.Count - 1);
            while (seen.Count < count) seen.Add(null);
        }

        public string deviceName { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// True on every frame while playing, whereas in Unity it is true only on frames where the
        /// camera delivered a new picture.
        /// </summary>
        public bool didUpdateThisFrame => isPlaying;

        public WebCamTexture() { deviceName = seen.Count > 0 ? "Camera 0" : ""; }
        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS) { this.deviceName = deviceName; }

        private int Index => devices.Select(d => d.name).ToList().IndexOf(deviceName);

        private Texture2D Picture()
        {
            string file = seen[Index] ?? "";
            if (!cache.TryGetValue(file, out Texture2D tex))
            {
                tex = new Texture2D(640, 480);
                if (file == "") Array.Fill(tex.pixels, new Color32(128, 128, 128, 255));
                else tex.LoadImage(File.ReadAllBytes(file));
                cache[file] = tex;
            }
            return tex;
        }

        public override int width { get => isPlaying ? Picture().width : 16; }
        public override int height { get => isPlaying ? Picture().height : 16; }

        public void Play() { isPlaying = Index >= 0; }
        public void Stop() { isPlaying = false; }
        /// <summary>
        /// Pause acts as Stop here, so GetPixels32 then gives a blank 16 x 16 array, whereas Unity
        /// keeps the last frame.
        /// </summary>
        public void Pause() { isPlaying = false; }
        public Color32[] GetPixels32() => isPlaying ? Picture().GetPixels32() : new Color32[16 * 16];
    }
}
