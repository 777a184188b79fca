// Stand-in for the Unity engine's image conversion module (UnityEngine.ImageConversionModule): PNG files are
// decoded into a texture's pixels and encoded from them by the StbImageSharp / StbImageWriteSharp packages.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPG) into the texture, resizing it to the image; false when the bytes are not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Resize(image.Width, image.Height);
            var pixels = new Color32[image.Width * image.Height];
            // Image rows run top-down, texture rows bottom-up.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.SetPixels32(pixels);
            return true;
        }

        /// <summary>Encodes the texture's pixels as an RGBA PNG.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null || tex.width <= 0 || tex.height <= 0) return null;
            Color32[] pixels = tex.GetPixels32();
            var data = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 p = pixels[y * tex.width + x];
                    int i = ((tex.height - 1 - y) * tex.width + x) * 4;
                    data[i] = p.r; data[i + 1] = p.g; data[i + 2] = p.b; data[i + 3] = p.a;
                }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(data, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
