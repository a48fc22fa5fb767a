// Stands in for the DDW.Swf fork that SWFImageReaderLibrary uses: reads the bytes of an SWF file, little-endian.
using System;
using System.IO;
using System.IO.Compression;

namespace DDW.Swf
{
    public class SwfReader
    {
        private readonly byte[] data;
        private int position;

        public SwfReader(byte[] data)
        {
            this.data = data;
        }

        public int Remaining => data.Length - position;

        public byte GetByte() => data[position++];

        public ushort GetUI16() => (ushort)(GetByte() | GetByte() << 8);

        public uint GetUI32() => (uint)(GetUI16() | GetUI16() << 16);

        public byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            Array.Copy(data, position, bytes, 0, count);
            position += count;
            return bytes;
        }

        /// <summary>
        /// Inflates zlib data (2-byte header, deflate, Adler-32) to length bytes.
        /// </summary>
        public static byte[] Decompress(byte[] data, uint length)
        {
            var result = new byte[length];
            using (var deflate = new DeflateStream(new MemoryStream(data, 2, data.Length - 2), CompressionMode.Decompress))
            {
                int read = 0, count;
                while (read < result.Length && (count = deflate.Read(result, read, result.Length - read)) > 0)
                {
                    read += count;
                }
            }
            return result;
        }
    }
}
