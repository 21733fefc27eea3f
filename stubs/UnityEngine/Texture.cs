// Stand-in for Unity's textures and sprites: pixels written with SetPixel show only after Apply,
// as an upload to the graphics card would.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture2D : Object
    {
        private readonly Color[] written;
        private readonly Color[] uploaded;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            written = new Color[width * height];
            uploaded = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color)
        {
            written[y * width + x] = color;
        }

        public void Apply()
        {
            Array.Copy(written, uploaded, written.Length);
        }

        public Color GetPixel(int x, int y)
        {
            // This returns only applied pixels, whereas Unity's GetPixel reads the CPU copy, which
            // SetPixel changes at once.
            return uploaded[y * width + x];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
