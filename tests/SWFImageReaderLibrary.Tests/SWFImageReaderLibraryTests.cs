/*
 * Builds SWF files byte by byte with the Swf, Tag, Lossless and Zlib helpers, reads them with
 * SWFImageReaderLibrary and asserts character ids, sizes and sampled pixels. The cases cover path
 * and byte-array input, compressed and plain files, the three JPEG tag kinds sharing a JPEGTables
 * tag, and lossless formats 3, 4 and 5 with and without alpha. JPEG colours get a tolerance of 8
 * because that encoding is lossy, while all other colours must match exactly.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace SWFImageReaderLibrary.Tests
{
    public class SWFImageReaderLibraryTests
    {
        [Fact]
        public void ReadPath_GivesTheImagesOfACompressedFile()
        {
            string path = Path.GetTempFileName();
            // One 1x1 format-5 image with id 7; tag 20 has no alpha, so the leading ARGB byte 0 is
            // ignored and the pixel reads as opaque 10, 20, 30.
            File.WriteAllBytes(path, Swf(true, Lossless(20, 7, 5, 1, 1, 0, new byte[] { 0, 10, 20, 30 })));
            using (var library = new SWFImageReaderLibrary())
            {
                var result = library.Read(path);
                Assert.Equal(1, result.Count);
                AssertImage(result.Images[0], 7, 1, 1);
                AssertColor(Color.FromArgb(10, 20, 30), result.Images[0].Image.GetPixel(0, 0), 0);
                Assert.Throws<FileNotFoundException>(() => library.Read(path + ".missing"));
            }
            File.Delete(path);
        }

        [Fact]
        public void ReadBytes_GivesTheImagesInTagOrderAndSkipsOtherTags()
        {
            // Tags 9 and 1 carry no image and must be skipped; the result keeps tag order, with id
            // 5 before id 3, rather than sorting by id.
            byte[] swf = Swf(false, Tag(9, new byte[] { 1, 2, 3 }), Lossless(20, 5, 5, 1, 2, 0, new byte[8]), Tag(1),
                Lossless(20, 3, 5, 2, 1, 0, new byte[8]));
            using (var library = new SWFImageReaderLibrary())
            {
                var result = library.Read(swf);
                Assert.Equal(2, result.Count);
                AssertImage(result.Images[0], 5, 1, 2);
                AssertImage(result.Images[1], 3, 2, 1);
            }
        }

        [Fact]
        public void JpegTags_GiveTheirImages()
        {
            byte[] jpeg = Encode(Solid(16, 8, Color.Red), ImageFormat.Jpeg);
            // The first FF C0 starts the frame header, and First throws if there is none.
            // Everything before it becomes the tables and the rest becomes the image, so each part
            // stays an SOI-to-EOI block.
            int sof = Enumerable.Range(0, jpeg.Length).First(i => jpeg[i] == 0xFF && jpeg[i + 1] == 0xC0);
            byte[] tables = jpeg.Take(sof).Concat(new byte[] { 0xFF, 0xD9 }).ToArray();
            byte[] image = new byte[] { 0xFF, 0xD8 }.Concat(jpeg.Skip(sof)).ToArray();
            byte[] png = Encode(Solid(4, 2, Color.Blue), ImageFormat.Png);
            // There are 128 alpha bytes for the 16x8 image: the top four rows (64 pixels) are
            // opaque and the bottom four transparent, checked at (8, 2) and (8, 6).
            byte[] alpha = Enumerable.Repeat((byte)255, 64).Concat(new byte[64]).ToArray();
            // Id 1 needs the tables of tag 8, and id 2 is a PNG in tag 21. Id 3 has the FF D9 FF
            // D8 prefix that SWF allows before SOI. Tag 35 (id 4) holds a UI32 JPEG length, the
            // JPEG, then the zlib alpha.
            byte[] swf = Swf(true, Tag(8, tables), Tag(6, UI16(1), image), Tag(21, UI16(2), png),
                Tag(21, UI16(3), new byte[] { 0xFF, 0xD9, 0xFF, 0xD8 }, jpeg),
                Tag(35, UI16(4), BitConverter.GetBytes(jpeg.Length), jpeg, Zlib(alpha)));
            using (var library = new SWFImageReaderLibrary())
            {
                var images = library.Read(swf).Images;
                AssertImage(images[0], 1, 16, 8);
                AssertColor(Color.Red, images[0].Image.GetPixel(8, 4), 8);
                AssertImage(images[1], 2, 4, 2);
                AssertColor(Color.Blue, images[1].Image.GetPixel(3, 1), 0);
                AssertImage(images[2], 3, 16, 8);
                AssertImage(images[3], 4, 16, 8);
                AssertColor(Color.Red, images[3].Image.GetPixel(8, 2), 8);
                Assert.Equal(0, images[3].Image.GetPixel(8, 6).A);
            }
        }

        [Fact]
        public void LosslessTags_GiveTheirColours()
        {
            byte[] swf = Swf(true,
                // format 3, 3 wide: 2 RGB entries, rows of 3 indices padded to 4
                Lossless(20, 1, 3, 3, 2, 2, new byte[] { 255, 0, 0, 0, 0, 255, 0, 1, 0, 0, 1, 1, 0, 0 }),
                // format 4: 0RRRRRGGGGGBBBBB, big-endian, rows padded to 4
                Lossless(20, 2, 4, 1, 1, 0, new byte[] { 0x7C, 0x1F, 0, 0 }),
                // Lossless2 format 3: RGBA entries, premultiplied
                Lossless(36, 3, 3, 2, 1, 2, new byte[] { 0, 0, 0, 0, 64, 0, 0, 128, 1, 0, 0, 0 }),
                // Lossless2 format 5: ARGB, premultiplied
                Lossless(36, 4, 5, 2, 1, 0, new byte[] { 255, 0, 255, 0, 0, 0, 0, 0 }));
            using (var library = new SWFImageReaderLibrary())
            {
                var images = library.Read(swf).Images;
                AssertImage(images[0], 1, 3, 2);
                // Pixel (1, 0) is index 1, the blue entry, and pixel (2, 1) is index 0, red; the
                // fourth byte of each row is padding.
                AssertColor(Color.Blue, images[0].Image.GetPixel(1, 0), 0);
                AssertColor(Color.Red, images[0].Image.GetPixel(2, 1), 0);
                // 0x7C1F has red 31, green 0 and blue 31, and each 31 scales to 255.
                AssertColor(Color.FromArgb(255, 0, 255), images[1].Image.GetPixel(0, 0), 0);
                // Entry 1 is red 64 at alpha 128; undoing the premultiplication gives 64 × 255 /
                // 128 = 127.5, which is expected truncated to 127.
                AssertColor(Color.FromArgb(128, 127, 0, 0), images[2].Image.GetPixel(0, 0), 0);
                Assert.Equal(0, images[2].Image.GetPixel(1, 0).A);
                AssertColor(Color.Lime, images[3].Image.GetPixel(0, 0), 0);
                Assert.Equal(0, images[3].Image.GetPixel(1, 0).A);
            }
        }

        private static void AssertImage(SWFImageResult image, int characterId, int width, int height)
        {
            Assert.Equal(characterId, image.CharacterId);
            Assert.Equal(new Size(width, height), image.Image.Size);
        }

        /// <summary>
        /// Compares channels one by one, which allows a tolerance and avoids Color equality, under
        /// which the named Color.Red is not equal to the same ARGB read back from a bitmap.
        /// </summary>
        private static void AssertColor(Color expected, Color actual, int tolerance)
        {
            int[] difference = { expected.A - actual.A, expected.R - actual.R, expected.G - actual.G, expected.B - actual.B };
            Assert.True(difference.All(d => Math.Abs(d) <= tolerance), "expected " + expected + ", got " + actual);
        }

        private static Bitmap Solid(int width, int height, Color color)
        {
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(color);
            }
            return bitmap;
        }

        private static byte[] Encode(Bitmap bitmap, ImageFormat format)
        {
            var stream = new MemoryStream();
            bitmap.Save(stream, format);
            return stream.ToArray();
        }

        private static byte[] UI16(int value) => BitConverter.GetBytes((ushort)value);

        // zlib data: 2-byte header, deflate, Adler-32
        private static byte[] Zlib(byte[] data)
        {
            var stream = new MemoryStream();
            // 0x789C, a deflate header with a 32 KB window, is a multiple of 31 (996 × 31), as
            // zlib requires.
            stream.WriteByte(0x78);
            stream.WriteByte(0x9C);
            // leaveOpen keeps the MemoryStream usable after the DeflateStream is disposed, which
            // flushes the last block before the checksum is appended.
            using (var deflate = new DeflateStream(stream, CompressionMode.Compress, true))
            {
                deflate.Write(data, 0, data.Length);
            }
            // This is Adler-32 over the uncompressed bytes; for the single byte 5, a = 6 and b =
            // 6. Reversing BitConverter's bytes writes it big-endian on a little-endian machine.
            uint a = 1, b = 0;
            foreach (byte x in data)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            stream.Write(BitConverter.GetBytes(b << 16 | a).Reverse().ToArray(), 0, 4);
            return stream.ToArray();
        }

        /// <summary>
        /// The UI16 header packs code &lt;&lt; 6 with a 6-bit length, and bodies of 63 bytes or
        /// more write 0x3F plus a UI32 length. For example, code 21 with a 10-byte body gives 1354,
        /// written as bytes 4A 05.
        /// </summary>
        private static byte[] Tag(int code, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            byte[] header = UI16(code << 6 | Math.Min(body.Length, 0x3F));
            if (body.Length >= 0x3F)
            {
                header = header.Concat(BitConverter.GetBytes(body.Length)).ToArray();
            }
            return header.Concat(body).ToArray();
        }

        private static byte[] Lossless(int code, int characterId, byte format, int width, int height, int colors, byte[] pixels) =>
            Tag(code, UI16(characterId), new[] { format }, UI16(width), UI16(height),
                format == 3 ? new[] { (byte)(colors - 1) } : new byte[0], Zlib(pixels));

        /// <summary>
        /// The first byte 0x78 gives 15-bit RECT fields. Bytes 0, 24 are the 8.8 frame rate 24.0,
        /// followed by frame count 1, and the two trailing zeros are the End tag.
        /// </summary>
        private static byte[] Swf(bool compressed, params byte[][] tags)
        {
            // RECT of 15-bit fields (9 bytes), frame rate, frame count, the tags, End
            byte[] body = new byte[] { 0x78, 0, 0, 0, 0, 0, 0, 0, 0, 0, 24, 1, 0 }
                .Concat(tags.SelectMany(t => t)).Concat(new byte[2]).ToArray();
            // Version 10; the length counts the 8-byte header plus the uncompressed body, even
            // when that body is then compressed.
            return Encoding.ASCII.GetBytes(compressed ? "CWS" : "FWS").Concat(new byte[] { 10 })
                .Concat(BitConverter.GetBytes(body.Length + 8)).Concat(compressed ? Zlib(body) : body).ToArray();
        }
    }
}
