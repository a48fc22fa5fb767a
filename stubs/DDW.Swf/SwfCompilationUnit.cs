// Stands in for the DDW.Swf fork that SWFImageReaderLibrary uses: reads an SWF file into its tags.
using System.Collections.Generic;
using System.Text;

namespace DDW.Swf
{
    public class SwfCompilationUnit
    {
        public List<ISwfTag> Tags { get; } = new List<ISwfTag>();

        public SwfCompilationUnit(SwfReader reader)
        {
            string signature = Encoding.ASCII.GetString(reader.GetBytes(3));
            reader.GetByte(); // version
            uint fileLength = reader.GetUI32();
            if (signature == "CWS")
            {
                reader = new SwfReader(SwfReader.Decompress(reader.GetBytes(reader.Remaining), fileLength - 8));
            }
            // RECT: UB[5] nbits, four SB[nbits] fields, padded to a whole byte
            reader.GetBytes((5 + 4 * (reader.GetByte() >> 3) + 7) / 8 - 1);
            reader.GetUI16(); // frame rate
            reader.GetUI16(); // frame count

            byte[] jpegTables = new byte[0];
            while (reader.Remaining > 0)
            {
                ushort codeAndLength = reader.GetUI16();
                var tagType = (TagType)(codeAndLength >> 6);
                int length = codeAndLength & 0x3F;
                var body = new SwfReader(reader.GetBytes(length == 0x3F ? (int)reader.GetUI32() : length));
                switch (tagType)
                {
                    case TagType.JPEGTables:
                        jpegTables = body.GetBytes(body.Remaining);
                        Tags.Add(new SwfTag(tagType));
                        break;
                    case TagType.DefineBits:
                    case TagType.DefineBitsJPEG2:
                    case TagType.DefineBitsJPEG3:
                        Tags.Add(new DefineBitsTag(tagType, body, jpegTables));
                        break;
                    case TagType.DefineBitsLossless:
                    case TagType.DefineBitsLossless2:
                        Tags.Add(new DefineBitsLosslessTag(tagType, body));
                        break;
                    default:
                        Tags.Add(new SwfTag(tagType));
                        break;
                }
                if (tagType == TagType.End)
                {
                    break;
                }
            }
        }
    }
}
