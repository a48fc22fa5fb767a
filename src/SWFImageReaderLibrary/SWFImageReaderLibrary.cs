/*
 * Pulls bitmap images out of an SWF movie given as a file path or a byte array. The path overload
 * checks the file and passes its bytes to the byte overload, which has ReadFile parse the data
 * into tags and keep only the image definition tags, in their original order. Each tag goes to the
 * extractor for its kind, which fills a fresh SWFImageResult through ref parameters with a Bitmap
 * and the tag's character id; that result is then added to one SWFReadResult shared for the call.
 * Every extractor either returns true or rethrows, so one undecodable tag ends the whole read and
 * no partial result is returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using DDW.Swf;
using Image = System.Drawing.Image;

namespace SWFImageReaderLibrary
{
    /// <summary>
    /// SWF画像抽出結果
    /// </summary>
    public class SWFReadResult
    {
        /// <summary>
        /// 抽出画像枚数
        /// </summary>
        public int Count;
        /// <summary>
        /// 抽出画像一覧
        /// </summary>
        public List<SWFImageResult> Images;
        /// <summary>
        /// Starts empty, so a movie with no image tags yields Count 0 and an empty, non-null list.
        /// </summary>
        internal SWFReadResult()
        {
            this.Count = 0;
            this.Images = new List<SWFImageResult>();
        }

        internal void Add(SWFImageResult Image)
        {
            this.Images.Add(Image);
            // Count is recomputed from the list rather than incremented, so after every Add it
            // equals the number of images held.
            this.Count = this.Images.Count();
        }
    }

    /// <summary>
    /// SWF画像抽出結果画像情報
    /// </summary>
    public class SWFImageResult
    {
        /// <summary>
        /// 動的シンボル作成用番号
        /// </summary>
        public int CharacterId;
        /// <summary>
        /// 抽出画像
        /// </summary>
        public Bitmap Image;

        internal SWFImageResult()
        {
            this.Image = null;
            // -1 marks an id not yet filled; ReadFile only adds a result after an extractor has
            // overwritten it with the tag's id.
            this.CharacterId = -1;
        }
    }

    /// <summary>
    /// SWF内の画像を抽出するライブラリ
    /// </summary>
    public class SWFImageReaderLibrary : IDisposable
    {
        /// <summary>
        /// ファイルパスから画像を抽出する
        /// </summary>
        /// <param name="strFilePath">丸パス</param>
        /// <returns>抽出結果</returns>
        public SWFReadResult Read(string strFilePath)
        {
            SWFReadResult objResult = new SWFReadResult();
            try
            {
                // A missing path is reported as FileNotFoundException before anything is read;
                // otherwise the whole file is loaded into memory and parsed by the byte overload.
                if (!File.Exists(strFilePath))
                {
                    throw new FileNotFoundException();
                }
                objResult = Read(File.ReadAllBytes(strFilePath));
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return objResult;
        }


        /// <summary>
        /// バイトデータから画像を抽出する
        /// </summary>
        /// <param name="arrayByte">バイナリデータ</param>
        /// <returns>抽出結果</returns>
        public SWFReadResult Read(byte[] arrayByte)
        {
            // A fresh result per call, so one library instance can read several movies without
            // mixing their images.
            SWFReadResult objResult = new SWFReadResult();
            try
            {
                //ファイルの直接読み込み
                ReadFile(arrayByte, ref objResult);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return objResult;
        }

        /// <summary>
        /// 画像の直接読み込み
        /// </summary>
        private void ReadFile(byte[] arrayByte, ref SWFReadResult objResult)
        {
            try
            {
                // The whole byte array is parsed into tags up front, so a malformed stream fails
                // here before any image is added.
                SwfCompilationUnit objCompilationUnit = new SwfCompilationUnit(new SwfReader(arrayByte));
                //定義タグを抽出する
                foreach (ISwfTag objTag in
                    objCompilationUnit.Tags.FindAll(x => x.TagType == TagType.DefineBits || x.TagType == TagType.DefineBitsJPEG2
                         || x.TagType == TagType.DefineBitsJPEG3 || x.TagType == TagType.DefineBitsLossless || x.TagType == TagType.DefineBitsLossless2))
                {
                    // Each tag gets its own result object, because the ref arguments below write
                    // straight into its fields.
                    var objImageResult = new SWFImageResult();
                    switch (objTag.TagType)
                    {

                        case TagType.DefineBits:
                            //ビットマップ定義
                            if (this.GetBitmap_DefineBits((DefineBitsTag)objTag, ref objImageResult.Image, ref objImageResult.CharacterId))
                            {
                                objResult.Add(objImageResult);
                            }
                            break;

                        // Both kinds are cast to DefineBitsTag; the extractor tells them apart by
                        // HasAlphaData rather than by tag type.
                        case TagType.DefineBitsJPEG2:
                        case TagType.DefineBitsJPEG3:
                            //透過非透過DefineBitsJpeg2つんだよ
                            if (this.GetBitmap_DefineBitsJPEG((DefineBitsTag)objTag, ref objImageResult.Image, ref objImageResult.CharacterId))
                            {
                                objResult.Add(objImageResult);
                            }
                            break;
                        // Both lossless kinds share one extractor, which leaves decoding to the
                        // tag itself.
                        case TagType.DefineBitsLossless:
                        case TagType.DefineBitsLossless2:
                        //フィルタ付きの画像に使う
                            if (this.GetBitmap_DefineBitsLossless((DefineBitsLosslessTag)objTag, ref objImageResult.Image, ref objImageResult.CharacterId))

                            {
                                objResult.Add(objImageResult);
                            }
                            break;

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }

        /// <summary>
        /// ビットマップ定義からの抽出
        /// </summary>
        private bool GetBitmap_DefineBits(DefineBitsTag objTag, ref Bitmap objBitmap, ref int intCharId)
        {
            bool blnResult = false;

            try
            {
                //Swfにはjpgデータの後に続けて0xFF0xD9が入っている。
                //jpgがデータ内に複数ある場合終端がわからないせいでうまく画像クラスが読み込んでくれないので0xFFD8+データ+0xFFD9に修正
                int intLen = objTag.JpegData.Length + 4;
                // For 100 bytes of JpegData the buffer is 104 bytes: start marker at 0–1, data at
                // 2–101, end marker at 102–103.
                Byte[] bytData = new Byte[intLen];
                bytData[0] = 0xFF;
                bytData[1] = 0xD8;
                Array.Copy(objTag.JpegData, 0, bytData, 2, objTag.JpegData.Length);
                bytData[intLen - 2] = 0xFF;
                bytData[intLen - 1] = 0xD9;
                using (var imageStreamDef1 = new MemoryStream(bytData))
                {
                    Bitmap b = new Bitmap(imageStreamDef1);
                    // The copy no longer depends on the memory stream, which is disposed when this
                    // using block ends.
                    objBitmap = new Bitmap(b);
                }
                intCharId = objTag.CharacterId;
                blnResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return blnResult;
        }

        /// <summary>
        /// jpg(png)画像からの読み込み
        /// </summary>
        private bool GetBitmap_DefineBitsJPEG(DefineBitsTag objTag, ref Bitmap objBitmap, ref int intCharId)
        {


            bool blnResult = false;
            try
            {
                // Without alpha, JpegData is decoded as it stands, with no marker repair as in the
                // DefineBits path.
                if (!objTag.HasAlphaData)
                {
                    //位置情報のないJPEG
                    using (var imageStreamDef1 = new MemoryStream(objTag.JpegData))
                    {
                        Bitmap b = new Bitmap(imageStreamDef1);
                        //元ファイルovrt対策
                        objBitmap = new Bitmap(b);
                    }
                }
                else
                {
                    //透過情報のある画像


                    //中でbitmapのプロパティを参照したいのでusing内処理にしておいた
                    //airぽいSWfドキュメントの透過画像のAlphaデータ加工
                    using (var imageStreamDef2 = new MemoryStream(objTag.JpegData))
                    using (var bitmap = new Bitmap(imageStreamDef2))
                    {
                        var w = bitmap.Width;
                        var h = bitmap.Height;

                        // The alpha channel is requested as w*h bytes, one per pixel in row order;
                        // a 3x2 image needs 6 bytes.
                        var alpha = SwfReader.Decompress(objTag.CompressedAlphaData, (uint)(w * h)); // use forked ddw.swf library.
                        // Drawing the decoded image onto a new 32-bit ARGB bitmap gives every
                        // pixel an alpha byte to overwrite, whatever format the source decoded to.
                        objBitmap = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                        using (var g = Graphics.FromImage(objBitmap)) { g.DrawImage(bitmap, 0, 0, w, h); }
                        var bitmapData = objBitmap.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadWrite, objBitmap.PixelFormat);
                        try
                        {
                            // A row's stride may exceed four bytes per pixel; padding is the
                            // leftover at each row end, skipped so the pointer starts the next row
                            // at x=0. For w=3 and a 12-byte stride it is 0.
                            var padding = bitmapData.Stride - (w * 4);
                            unsafe
                            {
                                // 32bpp pixels lie in memory as blue, green, red, alpha, so p[3]
                                // is each pixel's alpha byte, while c walks the alpha array as
                                // y*w+x.
                                var p = (byte*)bitmapData.Scan0.ToPointer();
                                var c = 0;
                                for (var y = 0; y < h; y++)
                                {
                                    for (var x = 0; x < w; x++)
                                    {
                                        p[3] = alpha[c];
                                        p += 4;
                                        c++;
                                    }
                                    p += padding;
                                }
                            }
                        }
                        finally
                        {
                            //もしunsafe内の処理で失敗した時に
                            //LockBitmapのやつがUnLockBitmapされずに終了すると例外が生じるので
                            //万一失敗した時対策
                            if (bitmapData != null)
                            {
                                // Unlocking also writes the edited pixel bytes back into
                                // objBitmap, so the alpha only takes effect after this call.
                                objBitmap.UnlockBits(bitmapData);
                            }
                        }
                    }
                }

                //返り処理
                intCharId = objTag.CharacterId;
                // Both branches reach this point only after objBitmap has been set, so the id and
                // success flag are never set without an image.
                blnResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }


            return blnResult;
        }


        /// <summary>
        /// Losslessからの抜き出し
        /// </summary>
        private bool GetBitmap_DefineBitsLossless(DefineBitsLosslessTag objTag, ref Bitmap objBitmap, ref int intCharId)
        {


            bool blnResult = false;
            try
            {
                // The bitmap built by the tag is copied, so the caller gets its own Bitmap
                // instance.
                objBitmap = new Bitmap(objTag.GetBitmap());
                intCharId = objTag.CharacterId;
                blnResult = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }


            return blnResult;
        }

        /// <summary>
        /// IDispose実装
        /// </summary>
        public void Dispose()
        {
        }
    }
}
