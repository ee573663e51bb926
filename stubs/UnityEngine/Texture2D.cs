// Stand-in for the Unity engine: Texture2D and ImageConversion.LoadImage, which reads only the image size.
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }

        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        /// <summary>True for PNG (size read from its IHDR header) and JPEG data, false otherwise.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            if (data == null || data.Length < 3)
                return false;
            if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
                return true;
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data.Length < 24 || !data.Take(8).SequenceEqual(png) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;

            texture.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            texture.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return true;
        }
    }
}
