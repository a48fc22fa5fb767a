/*
 * Reads the SWF named by the first argument and saves each of its images as a PNG, named by
 * character id, in the directory named second, printing each image's size and then the count.
 */
using System;
using System.Drawing.Imaging;
using System.IO;

namespace SWFImageExtract
{
    /// <summary>
    /// SWF内の画像をPNGファイルに書き出す例: SWFImageExtract.exe INPUT.swf OUTDIR
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(args[1]);
            using (var objLibrary = new SWFImageReaderLibrary.SWFImageReaderLibrary())
            {
                var objResult = objLibrary.Read(args[0]);
                foreach (var objImage in objResult.Images)
                {
                    objImage.Image.Save(Path.Combine(args[1], objImage.CharacterId + ".png"), ImageFormat.Png);
                    Console.WriteLine("{0}: {1}x{2}", objImage.CharacterId, objImage.Image.Width, objImage.Image.Height);
                }
                Console.WriteLine("Count: {0}", objResult.Count);
            }
        }
    }
}
