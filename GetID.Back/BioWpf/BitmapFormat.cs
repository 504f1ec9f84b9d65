using System.IO;

// The Front plugin compiles this same file (linked in GetID.Front.csproj, which defines GETID_FRONT)
// into the namespace of its own BioControlWpf, which calls BitmapFormat unqualified.
#if GETID_FRONT
namespace LormeDor.iiko.Front.Biometric.BioWpf
#else
namespace LormeDor.iiko.Back.Plugins.Biometric.BioWpf
#endif
{
    /// <summary>
    /// Изображение со сканера отпечатков (8 бит на точку, оттенки серого) в формате BMP
    /// </summary>
    public static class BitmapFormat
    {
        private const int FileHeaderSize = 14;
        private const int InfoHeaderSize = 40;
        private const int PaletteSize = 256 * 4;

        /// <summary>
        /// Записывает в поток BMP: заголовки, палитру из 256 оттенков серого и строки снизу вверх, дополненные до 4 байт.
        /// Поток после записи установлен в начало.
        /// </summary>
        public static void GetBitmap(byte[] buffer, int width, int height, ref MemoryStream ms)
        {
            if (ms == null)
                ms = new MemoryStream();

            var stride = (width + 3) / 4 * 4;
            var imageSize = stride * height;
            const int dataOffset = FileHeaderSize + InfoHeaderSize + PaletteSize;

            var writer = new BinaryWriter(ms);

            // BITMAPFILEHEADER
            writer.Write((byte)'B');
            writer.Write((byte)'M');
            writer.Write(dataOffset + imageSize);
            writer.Write((short)0);
            writer.Write((short)0);
            writer.Write(dataOffset);

            // BITMAPINFOHEADER
            writer.Write(InfoHeaderSize);
            writer.Write(width);
            writer.Write(height);
            writer.Write((short)1);
            writer.Write((short)8);
            writer.Write(0);
            writer.Write(imageSize);
            writer.Write(0);
            writer.Write(0);
            writer.Write(256);
            writer.Write(0);

            for (var i = 0; i < 256; i++)
            {
                writer.Write((byte)i);
                writer.Write((byte)i);
                writer.Write((byte)i);
                writer.Write((byte)0);
            }

            var padding = new byte[stride - width];
            for (var y = height - 1; y >= 0; y--)
            {
                writer.Write(buffer, y * width, width);
                writer.Write(padding);
            }

            writer.Flush();
            ms.Position = 0;
        }
    }
}
