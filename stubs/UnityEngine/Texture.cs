// Stand-in for the Unity engine's textures, render targets and cameras. Images are decoded with
// StbImageSharp and encoded with StbImageWriteSharp; the renderer draws nothing, so the screen and
// every rendered target are black.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public class Texture2D : Object
    {
        /// <summary>RGBA, four bytes a pixel, rows from the top.</summary>
        private byte[] _Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _Pixels = new byte[width * height * 4];
        }

        public int width { get; private set; }
        public int height { get; private set; }

        public bool LoadImage(byte[] data)
        {
            ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            _Pixels = image.Data;
            return true;
        }

        /// <summary>Uploads to the GPU in Unity; the stand-in has no GPU.</summary>
        public void Apply()
        {
        }

        /// <summary>Copies the source rectangle of the black screen or render target.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = destY; y < destY + (int)source.height && y < height; y++)
            {
                for (int x = destX; x < destX + (int)source.width && x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    _Pixels[i] = _Pixels[i + 1] = _Pixels[i + 2] = 0;
                    _Pixels[i + 3] = 255;
                }
            }
        }

        public byte[] EncodeToPNG()
        {
            using (var png = new MemoryStream())
            {
                new ImageWriter().WritePng(_Pixels, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
                return png.ToArray();
            }
        }
    }

    public class RenderTexture : Object
    {
        public RenderTexture(int width, int height, int depth)
        {
        }

        public static RenderTexture active { get; set; }
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }

        /// <summary>The stand-in renderer draws nothing: the target stays black.</summary>
        public void Render()
        {
        }
    }
}
