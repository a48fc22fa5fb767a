// Stands in for the DDW.Swf fork that SWFImageReaderLibrary uses: the tags of an SWF file.
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace DDW.Swf
{
    public enum TagType
    {
        End = 0,
        DefineBits = 6,
        JPEGTables = 8,
        DefineBitsLossless = 20,
        DefineBitsJPEG2 = 21,
        DefineBitsJPEG3 = 35,
        DefineBitsLossless2 = 36,
    }

    public interface ISwfTag
    {
        TagType TagType { get; }
    }

    /// <summary>
    /// A tag kept with its code only.
    /// </summary>
    public class SwfTag : ISwfTag
    {
        public TagType TagType { get; }

        public SwfTag(TagType tagType)
        {
            TagType = tagType;
        }
    }

    /// <summary>
    /// DefineBits, DefineBitsJPEG2 or DefineBitsJPEG3.
    /// </summary>
    public class DefineBitsTag : SwfTag
    {
        public ushort CharacterId { get; }
        /// <summary>
        /// The image; for DefineBits the JPEGTables data then the image data, each without SOI and EOI.
        /// </summary>
        public byte[] JpegData { get; }
        public byte[] CompressedAlphaData { get; }
        public bool HasAlphaData => CompressedAlphaData.Length > 0;

        public DefineBitsTag(TagType tagType, SwfReader reader, byte[] jpegTables) : base(tagType)
        {
            CharacterId = reader.GetUI16();
            int imageLength = tagType == TagType.DefineBitsJPEG3 ? (int)reader.GetUI32() : reader.Remaining;
            byte[] image = WithoutErroneousHeader(reader.GetBytes(imageLength));
            CompressedAlphaData = reader.GetBytes(reader.Remaining);
            JpegData = tagType == TagType.DefineBits
                ? WithoutMarkers(jpegTables).Concat(WithoutMarkers(image)).ToArray()
                : image;
        }

        // Files older than SWF 8 may put FF D9 FF D8 before the JPEG's SOI.
        private static byte[] WithoutErroneousHeader(byte[] jpeg) =>
            jpeg.Take(4).SequenceEqual(new byte[] { 0xFF, 0xD9, 0xFF, 0xD8 }) ? jpeg.Skip(4).ToArray() : jpeg;

        // What stands between SOI (FF D8) and EOI (FF D9).
        private static byte[] WithoutMarkers(byte[] jpeg) =>
            jpeg.Length < 4 ? jpeg : jpeg.Skip(2).Take(jpeg.Length - 4).ToArray();
    }

    /// <summary>
    /// DefineBitsLossless or DefineBitsLossless2.
    /// </summary>
    public class DefineBitsLosslessTag : SwfTag
    {
        public ushort CharacterId { get; }
        private readonly byte format;
        private readonly ushort width;
        private readonly ushort height;
        private readonly int colorTableSize;
        private readonly byte[] compressedData;

        public DefineBitsLosslessTag(TagType tagType, SwfReader reader) : base(tagType)
        {
            CharacterId = reader.GetUI16();
            format = reader.GetByte();
            width = reader.GetUI16();
            height = reader.GetUI16();
            colorTableSize = format == 3 ? reader.GetByte() + 1 : 0;
            compressedData = reader.GetBytes(reader.Remaining);
        }

        /// <summary>
        /// Decodes the pixels: format 3 (colour table and indices), 4 (15-bit RGB) or 5 (32-bit).
        /// </summary>
        public Bitmap GetBitmap()
        {
            bool hasAlpha = TagType == TagType.DefineBitsLossless2;
            int entrySize = hasAlpha ? 4 : 3;
            int tableLength = colorTableSize * entrySize;
            int rowLength = format == 5 ? width * 4 : ((format == 3 ? width : width * 2) + 3) & ~3;
            byte[] data = SwfReader.Decompress(compressedData, (uint)(tableLength + rowLength * height));
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                int row = tableLength + y * rowLength;
                for (int x = 0; x < width; x++)
                {
                    Color color;
                    if (format == 3)
                    {
                        int i = data[row + x] * entrySize;
                        color = Straight(hasAlpha ? data[i + 3] : 255, data[i], data[i + 1], data[i + 2]);
                    }
                    else if (format == 4)
                    {
                        int pixel = data[row + x * 2] << 8 | data[row + x * 2 + 1];
                        color = Color.FromArgb((pixel >> 10 & 31) * 255 / 31, (pixel >> 5 & 31) * 255 / 31, (pixel & 31) * 255 / 31);
                    }
                    else
                    {
                        int i = row + x * 4;
                        color = Straight(hasAlpha ? data[i] : 255, data[i + 1], data[i + 2], data[i + 3]);
                    }
                    bitmap.SetPixel(x, y, color);
                }
            }
            return bitmap;
        }

        // Lossless2 colours are premultiplied by their alpha.
        private static Color Straight(int alpha, int red, int green, int blue) =>
            alpha == 0 ? Color.Transparent : Color.FromArgb(alpha, red * 255 / alpha, green * 255 / alpha, blue * 255 / alpha);
    }
}
