/*
 * Loads, saves and edits bitmaps with GDI+, keeping transparency either in the PNG itself or in a
 * sidecar grey image with the .pna extension, and draws outlines around the visible parts of an
 * image. Loading decodes to 32bpp ARGB with To32Bpp, then takes alpha from the matching .pna
 * through ApplyPNA or keys out the top-left colour through ApplyOpaque. SaveBitmap24 reverses this
 * by writing a flattened 24bpp PNG from Get24Bmp and a grey .pna from GetPNABmp. Hutidori repeats
 * the one-pixel growth of Hutidori_new and masks the first ring with _setMask, while Hutidori_old
 * grows a distance map with _CreateMap and _UpdateMap and colours it through _GetColor. All pixel
 * loops work on buffers locked by GetBitmapData in 32bpp ARGB and unlock them before the bitmap is
 * used again.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing.Imaging;

namespace Hutidori
{

    /// <summary>
    /// Bitmapツール箱
    /// </summary>
    public static class BitmapToolBox
    {
        /// <summary>
        /// PNGファイルを読み込む
        /// </summary>
        /// <param name="filename">ファイルパス</param>
        /// <param name="isSimpleLoad">単純読み込みフラグ</param>
        /// <returns></returns>
        public static Bitmap LoadBitmap(string filename,
                                        bool isSimpleLoad)
        {
            //ファイルがなければエラー
            if (!File.Exists(filename))
            {
                // A missing path raises a plain Exception with the path in its message, before any
                // stream is opened.
                throw new Exception("ファイル" + filename + "は存在しません");
            }
            //PNGファイルを読み込む
            FileStream fs = new FileStream(filename, FileMode.Open,
                                           FileAccess.Read, FileShare.Read);
            // Passing true for the third argument validates the image data. The stream is
            // closed only after To32Bpp has drawn the image into a new bitmap, because an image
            // loaded from a stream may need that stream until then.
            Bitmap fileBmp = (Bitmap)Image.FromStream(fs, false, true);
            // Converting to 32bpp ARGB gives every later step the same four-byte layout, whatever
            // the PNG's stored format, so paletted or 24-bit files go through the same pointer
            // loops.
            Bitmap srcBmp = BitmapToolBox.To32Bpp(fileBmp);
            // The returned bitmap is a separate drawn copy, so the decoded image can be disposed
            // here without affecting it.
            fileBmp.Dispose();
            if (fs != null)
            {
                fs.Close();
            }
            //単純読み込みなら、ここでリターン
            if (isSimpleLoad)
            {
                // A simple load returns the pixels as decoded, with whatever alpha the PNG itself
                // carried; no .pna lookup and no colour keying is done.
                return srcBmp;
            }
            //PNAファイルを読み込む
            string filename_pna = Path.Combine(Path.GetDirectoryName(filename),
                                               Path.GetFileNameWithoutExtension(filename) + ".pna");
            // The alpha sidecar shares the PNG's directory and base name with a .pna extension, so
            // dir/a.png pairs with dir/a.pna.
            if (File.Exists(filename_pna))
            {
                FileStream fs2 = new FileStream(filename_pna, FileMode.Open,
                                                FileAccess.Read, FileShare.Read);
                // The .pna is decoded the same way as the PNG and brought to 32bpp, so ApplyPNA
                // can read both through the same pixel layout.
                Bitmap pnaFileBmp = (Bitmap)Image.FromStream(fs2, false, true);
                Bitmap pnaBmp = BitmapToolBox.To32Bpp(pnaFileBmp);
                pnaFileBmp.Dispose();
                if (fs2 != null)
                {
                    fs2.Close();
                }
                //αチャンネルを適応させる
                ApplyPNA(srcBmp, pnaBmp);
                // ApplyPNA writes into srcBmp in place, so the sidecar bitmap is no longer needed
                // once it returns.
                pnaBmp.Dispose();
            }
            else
            {
                // With no sidecar, transparency comes from colour keying: every pixel identical to
                // the top-left one becomes fully transparent, while any alpha the PNG already held
                // is kept for the other pixels.
                BitmapToolBox.ApplyOpaque(srcBmp);
            }
            return srcBmp;
        }

        //PNGファイルを保存（32bit以下ならそのまま）
        /// <summary>
        /// PNGファイルを保存（32bit以下ならそのまま）
        /// </summary>
        /// <param name="filename">保存ファイルパス</param>
        /// <param name="bmp">保存Bitmap</param>
        /// <param name="isBackup">バックアップ作成フラグ</param>
        public static void SaveBitmap32(string filename,
                                        Bitmap bmp,
                                        bool isBackup)
        {
            //バックアップファイルを作成
            if (isBackup && File.Exists(filename))
            {
                FileInfo fi = new FileInfo(filename);
                // The backup sits beside the file as its full name plus .bak, so a.png becomes
                // a.png.bak, replacing any older backup; it is copied before Save so the previous
                // contents survive the overwrite.
                fi.CopyTo(filename + ".bak", true);
            }
            // The bitmap is saved as PNG in the pixel format it has, so a 32bpp ARGB bitmap keeps
            // its alpha inside the file, and no .pna is written or removed by this method.
            bmp.Save(filename, ImageFormat.Png);
        }

        //PNGファイルを保存（24bitと8bit）
        /// <summary>
        /// PNGファイルを保存（24bitと8bit）
        /// </summary>
        /// <param name="filename">保存ファイルパス</param>
        /// <param name="bmp">保存Bitmap</param>
        /// <param name="isSimplePNA">PNA簡易化フラグ</param>
        /// <param name="backcolor">背景色</param>
        /// <param name="isBackup">バックアップ作成フラグ</param>
        public static void SaveBitmap24(string filename,
                                        Bitmap bmp,
                                        bool isSimplePNA,
                                        Color backcolor,
                                        bool isBackup)
        {
            //PNGファイル名を生成
            string filename_png = filename;
            // The .pna name is derived the same way LoadBitmap looks for it, so a pair saved here
            // is found again on load.
            string filename_pna = Path.Combine(Path.GetDirectoryName(filename),
                                               Path.GetFileNameWithoutExtension(filename) +
                                               ".pna");
            //バックアップファイルを作成
            if (isBackup && File.Exists(filename_png))
            {
                FileInfo fi = new FileInfo(filename_png);
                fi.CopyTo(filename_png + ".bak", true);//すでに存在している場合上書き
            }
            //αが0のピクセルを背景色で上書き
            Bitmap bmp24 = BitmapToolBox.Get24Bmp(bmp, backcolor);
            //24bitPNGファイルを保存
            bmp24.Save(filename_png, ImageFormat.Png);
            // The flattened copy is disposed once written; bmp itself is only read by Get24Bmp and
            // GetPNABmp, and its pixel values are not changed.
            bmp24.Dispose();
            //PNAファイル生成
            bool isSimple;
            // GetPNABmp stores each pixel's alpha as a grey level and reports through isSimple
            // whether all alphas were 0 or 255, which decides below whether the sidecar is kept.
            Bitmap bmp8 = BitmapToolBox.GetPNABmp(bmp, out isSimple);
            //バックアップファイルを作成
            if (isBackup && File.Exists(filename_pna))
            {
                FileInfo fi = new FileInfo(filename_pna);
                fi.CopyTo(filename_pna + ".bak", true);//すでに存在している場合上書き
            }
            //PNA簡易化フラグがTrueで、PNAに意味がなければ、PNA書き込みを行わない
            if (isSimplePNA)
            {
                // Both the caller's flag and the image content must agree before the sidecar is
                // skipped; an image with any partial alpha always gets a .pna written.
                if (isSimple)
                {
                    // If every alpha is 0 or 255 and simple mode is on, no .pna is written, and an
                    // older .pna (backed up above if asked) is removed so a later load keys the
                    // top-left colour instead of applying it.
                    File.Delete(filename_pna);
                    bmp8.Dispose();
                    // Returning here skips the save below, so only the flattened PNG remains for
                    // this image.
                    return;
                }
            }
            //8bitPNGファイルを保存
            bmp8.Save(filename_pna, ImageFormat.Png);
            bmp8.Dispose();
        }

        /// <summary>
        /// αが0のピクセルをbackcolorで上書きし、そのbmpを返す
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="backcolor">上書き用背景色</param>
        /// <returns></returns>
        unsafe static private Bitmap Get24Bmp(Bitmap srcBmp,
                                              Color backcolor)
        {
            // The work is done on a clone so the caller's bitmap keeps its alpha; the clone's
            // pixels are then rewritten in place through the locked 32bpp buffer.
            Bitmap dstBmp = (Bitmap)srcBmp.Clone();

            //BitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(dstBmp);
            //A8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());

            // Each pixel is four bytes at offset y * Stride + 4 * x in B, G, R, A order, as laid
            // out by the Format32bppArgb lock. Only fully transparent pixels take the background
            // colour; partly transparent ones keep their colour unblended and just become opaque,
            // so a red pixel with A=1 ends as pure opaque red.
            int width = srcBmpData.Width;
            int height = srcBmpData.Height;
            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* srcp2 = (byte*)((long)srcp + y *
                                                       srcBmpData.Stride +
                                                       4 * x);
                    //Get
                    byte srcA = *(srcp2 + 3);
                    //αは追加しない
                    if (srcA == 0)
                    {
                        *(srcp2 + 0) = backcolor.B;
                        *(srcp2 + 1) = backcolor.G;
                        *(srcp2 + 2) = backcolor.R;
                        *(srcp2 + 3) = 255;
                    }
                    else
                    {
                        *(srcp2 + 3) = 255;
                    }
                }
            }
            // Unlocking writes the changed buffer back into dstBmp; it has to happen before
            // To24Bpp draws dstBmp.
            dstBmp.UnlockBits(srcBmpData);
            // Because every alpha is now 255, drawing onto the 24bpp canvas copies the colours
            // unchanged and only drops the alpha byte.
            Bitmap bmp24 = BitmapToolBox.To24Bpp(dstBmp);
            dstBmp.Dispose();
            return bmp24;
        }

        /// <summary>
        /// αチャンネルを抽出し、PNAに変換する
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="isSimple"></param>
        /// <returns></returns>
        private unsafe static Bitmap GetPNABmp(Bitmap srcBmp, out bool isSimple)
        {
            //BitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());
            //PNAを生成（32bit）して、BitmapDataとポインタを取得
            Bitmap dstBmp = new Bitmap(srcBmp.Width,
                                       srcBmp.Height,
                                       PixelFormat.Format32bppArgb);
            // The destination is a fresh 32bpp bitmap of the same size, locked alongside the
            // source; both stay locked until the loop ends.
            BitmapData dstBmpData = GetBitmapData(dstBmp);
            byte* dstp = (byte*)(dstBmpData.Scan0.ToPointer());
            //ピクセル数
            int width = srcBmpData.Width;
            // isSimple starts true and is cleared by the first alpha other than 0 or 255; nothing
            // sets it back, so one partial pixel anywhere is enough.
            int height = srcBmpData.Height;
            //簡易PNA初期化
            isSimple = true;
            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* p = (byte*)((long)srcp + y * srcBmpData.Stride + 4 * x);
                    // The same offset formula serves both buffers because they have equal size and
                    // format, but each uses its own Stride.
                    byte* q = (byte*)((long)dstp + y * dstBmpData.Stride + 4 * x);
                    //Get
                    byte A = *(p + 3);
                    //αが0か255でない場合、簡易フラグを折る
                    if (A != 0 && A != 255) { isSimple = false; }
                    //Put
                    *(q + 0) = A;
                    *(q + 1) = A;
                    *(q + 2) = A;
                    *(q + 3) = 255;
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(srcBmpData);
            // The alpha lives in all three colour channels, so the 24bpp copy loses nothing;
            // ApplyPNA averages them back, e.g. alpha 128 is stored as grey (128,128,128) and read
            // back as (128+128+128)/3 = 128.
            dstBmp.UnlockBits(dstBmpData);
            //24bpp
            Bitmap bmp24 = BitmapToolBox.To24Bpp(dstBmp);
            dstBmp.Dispose();
            return bmp24;
        }

        //画像の左上のピクセルから、その画像に必要なα値を設定する
        /// <summary>
        /// 不透明度を適応させる
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <returns></returns>
        unsafe private static void ApplyOpaque(Bitmap srcBmp)
        {
            //左上の色を取得
            Color color = srcBmp.GetPixel(0, 0);
            //BitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());
            // The key colour is read from pixel (0,0) before the bits are locked and is compared
            // on all four channels, so a keyed pixel must match exactly; the top-left pixel always
            // matches itself and becomes transparent.
            int width = srcBmpData.Width;
            int height = srcBmpData.Height;
            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* srcp2 = (byte*)((long)srcp + y * srcBmpData.Stride +
                                                       4 * x);
                    //Get
                    byte srcB = *(srcp2 + 0);
                    byte srcG = *(srcp2 + 1);
                    byte srcR = *(srcp2 + 2);
                    // Matching pixels are zeroed in every channel, not only alpha, so their former
                    // colour is gone; with key A255 R255 G0 B255, a pixel A255 R255 G0 B254 stays
                    // opaque.
                    byte srcA = *(srcp2 + 3);
                    //左上の色と同じ色は透過
                    if (srcA == color.A &&
                        srcR == color.R &&
                        srcG == color.G &&
                        srcB == color.B)
                    {
                        *(srcp2 + 0) = 0;
                        *(srcp2 + 1) = 0;
                        *(srcp2 + 2) = 0;
                        *(srcp2 + 3) = 0;
                    }
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(srcBmpData);
        }

        //PNAをロードし、Bitmap（32bit）に適応させる
        unsafe private static void ApplyPNA(Bitmap srcBmp, Bitmap pnaBmp)
        {
            //画像サイズが同じでなければエラー
            if (srcBmp.Width != pnaBmp.Width || srcBmp.Height != pnaBmp.Height)
            {
                // The sidecar must have exactly the PNG's pixel size; otherwise this throws before
                // either bitmap is locked, leaving srcBmp unchanged.
                throw new Exception("PNAの大きさがPNGと異なります");
            }
            //BitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());
            int width = srcBmpData.Width;
            int height = srcBmpData.Height;
            //PNABitmapDataとポインタを取得
            BitmapData pnaBmpData = GetBitmapData(pnaBmp);
            byte* pnap = (byte*)(pnaBmpData.Scan0.ToPointer());
            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* srcp2 = (byte*)((long)srcp + y * srcBmpData.Stride + 4 * x);
                    byte* pnap2 = (byte*)((long)pnap + y * pnaBmpData.Stride + 4 * x);
                    //Get
                    byte pnaB = *(pnap2 + 0);
                    byte pnaG = *(pnap2 + 1);
                    // The alpha is the mean of the PNA's three colour bytes with integer division,
                    // e.g. (10,20,31) gives 61 / 3 = 20; the PNG's own colour bytes are left as
                    // they are and only its alpha byte is replaced.
                    byte pnaR = *(pnap2 + 2);
                    //Put
                    *(srcp2 + 3) = (byte)((pnaB + pnaG + pnaR) / 3);
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(srcBmpData);
            pnaBmp.UnlockBits(pnaBmpData);
        }

        //32bppに変換
        /// <summary>
        /// 32bppに変換
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static Bitmap To32Bpp(Bitmap bmp)
        {
            // The result is a new bitmap owned by the caller; the input is neither changed nor
            // disposed here.
            Bitmap newBmp = new Bitmap(bmp.Width, bmp.Height,
                                       PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(newBmp);
            //背景（透過色で塗りつぶす）
            SolidBrush brush = new SolidBrush(Color.FromArgb(0, 0, 0, 0));
            g.FillRectangle(brush,
                            0, 0, newBmp.Width, newBmp.Height);
            // Next the source is drawn with full-size source and destination rectangles in pixel
            // units, so the image is copied one to one rather than scaled by its stored
            // resolution.
            brush.Dispose();
            //描画
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height),
                             new Rectangle(0, 0, bmp.Width, bmp.Height),
                             GraphicsUnit.Pixel);
            g.Dispose();
            return newBmp;
        }

        //24bppに変換
        /// <summary>
        /// 24bppに変換
        /// </summary>
        /// <param name="bmp"></param>
        /// <returns></returns>
        public static Bitmap To24Bpp(Bitmap bmp)
        {
            // The 24bpp target has no alpha byte, so any transparency in the source is lost; the
            // callers in this file make every pixel opaque first, so the drawn colours arrive
            // unblended.
            Bitmap newBmp = new Bitmap(bmp.Width, bmp.Height,
                                       PixelFormat.Format24bppRgb);
            Graphics g = Graphics.FromImage(newBmp);
            //背景（透過色で塗りつぶす）
            SolidBrush brush = new SolidBrush(Color.FromArgb(0, 0, 0, 0));
            g.FillRectangle(brush,
                            0, 0, newBmp.Width, newBmp.Height);
            brush.Dispose();
            //描画
            g.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height),
                             new Rectangle(0, 0, bmp.Width, bmp.Height),
                             GraphicsUnit.Pixel);
            g.Dispose();
            return newBmp;
        }

        //リサイズ
        /// <summary>
        /// リサイズ
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Bitmap Resize(Bitmap srcBmp, int width, int height)
        {
            // The whole source is stretched to width by height with high quality bicubic sampling,
            // so the aspect ratio changes when the two ratios differ; the result is a new 32bpp
            // ARGB bitmap and srcBmp is not changed.
            Bitmap newBmp = new Bitmap(width, height,
                                       PixelFormat.Format32bppArgb);
            //リサイズ後画像に合わせてGraphicsを初期化
            Graphics g = Graphics.FromImage(newBmp);
            //リサイズ後画像の書き込み方法を高品質設定に
            g.InterpolationMode =
                     System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            //リサイズ後画像にリサイズ前の画像を描写
            g.DrawImage(srcBmp,
                        //リサイズ後画像の書き込み位置とサイズを設定
                        new Rectangle(0, 0, width, height),
                        //リサイズ前の画像から切り出す範囲を設定
                        new Rectangle(0, 0, srcBmp.Width, srcBmp.Height),
                        //ピクセル単位で指定する
                        GraphicsUnit.Pixel);
            //Graphics解放
            g.Dispose();
            return newBmp;
        }

        //アンチエイリアスを除去する
        /// <summary>
        /// アンチエイリアスを除去する
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="alpha">アンチエイリアス除去するα値</param>
        unsafe public static void UntiUntiAlias(Bitmap srcBmp, int alpha)
        {
            //原画像のBitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(srcBmp);
            //原画像のA8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());

            // Each alpha is forced to 0 or 255 against the threshold while colour bytes stay as
            // they are: with alpha 128, a pixel of A=127 becomes transparent and A=128 opaque;
            // alpha 0 makes every pixel opaque, even fully transparent ones, and any value above
            // 255 makes all transparent.
            int width = srcBmpData.Width;
            int height = srcBmpData.Height;

            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //原画像のBitmapData
                    byte* srcp2 = (byte*)((long)srcp + y * srcBmpData.Stride + 4 * x);
                    //Get
                    byte srcA = *(srcp2 + 3);
                    //αがしきい値未満のピクセルは透過に、それ以上のピクセルは不透過にする
                    if (alpha > srcA)
                    {
                        *(srcp2 + 3) = 0;
                    }
                    else
                    {
                        *(srcp2 + 3) = 255;
                    }
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(srcBmpData);
        }

        //輪郭線を描く(new)
        /// <summary>
        /// 輪画線を描く(new)
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="from">始色</param>
        /// <param name="to">終色</param>
        /// <param name="srcColorRatio">元画像の色の比率（%）</param>
        /// <param name="srcAlphaRatio">元画像のαの比率（%）</param>
        /// <param name="isKeepSrc">元画像を残すフラグ</param>
        /// <param name="time">太さ</param>
        public static Bitmap Hutidori(Bitmap srcBmp,
                                      Color from,
                                      Color to,
                                      int srcColorRatio,
                                      int srcAlphaRatio,
                                      bool isKeepSrc,
                                      int time)
        {
            // The mask is a copy of the input taken before any pass; _PushOpaque then blends its
            // partly transparent pixels with from and gives them from's alpha.
            Bitmap maskBmp = (Bitmap)srcBmp.Clone();

            //opaqueを使って透過除去
            _PushOpaque(maskBmp, from);

            //多重描画で縁取る
            for (int i = 0; i < time; i++)
            {
                Color innerColor;
                // The pass colour runs from from to to: pass 0 uses from, later passes interpolate
                // each channel with divisor time - 1, truncated toward zero. For from A255 R0 and
                // to A0 R255 with time 3, pass 1 gives A = 255 - 127 = 128 and R = 127, and pass 2
                // gives exactly to. With time 1 only pass 0 runs, so the divisor is never zero.
                if (i == 0)
                    innerColor = from;
                else
                    innerColor = Color.FromArgb(from.A + (to.A - from.A) * i / (time - 1),
                                           from.R + (to.R - from.R) * i / (time - 1),
                                           from.G + (to.G - from.G) * i / (time - 1),
                                           from.B + (to.B - from.B) * i / (time - 1));
                // Percent values become fractions here, so 50 becomes 0.5. Hutidori_new returns a
                // new bitmap and disposes the one it was given, so the caller's srcBmp is disposed
                // by the first pass; with time 0 or less no pass runs and the same bitmap comes
                // back. Each pass grows the outline by one pixel.
                srcBmp = Hutidori_new(srcBmp, innerColor, (double)srcColorRatio / 100,
                                      (double)srcAlphaRatio / 100, isKeepSrc);


                //最初の描画後、isKeepSrcがfalseならmaskで切る
                if (i == 0 && !isKeepSrc)
                {
                    // _setMask draws the mask over the first ring, so the original shape covers it
                    // and the outline is left only where the shape was transparent; later passes
                    // then grow from this masked result.
                    _setMask(srcBmp, maskBmp);
                }
            }
            // The mask is only needed for the first pass and is released before returning.
            maskBmp.Dispose();
            return srcBmp;
        }

        /// <summary>
        /// 縁取りBMPに原画のマスクをかける
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="maskBmp"></param>
        static void _setMask(Bitmap srcBmp, Bitmap maskBmp)
        {
            // The mask is drawn with the default source-over compositing onto srcBmp in place, at
            // the same size in pixel units; pixels transparent in the mask leave srcBmp as it is.
            Graphics g = Graphics.FromImage(srcBmp);
            g.DrawImage(maskBmp, new Rectangle(0, 0, srcBmp.Width, srcBmp.Height),
                                 new Rectangle(0, 0, srcBmp.Width, srcBmp.Height),
                                 GraphicsUnit.Pixel);
            g.Dispose();
        }

        //輪郭線を描く(new)
        /// <summary>
        /// 輪画線を描く(new)
        /// </summary>
        /// <param name="srcBmp">元画像</param>
        /// <param name="huti">輪画色</param>
        /// <param name="srcColorRatio">周囲の色の比率（色）</param>
        /// <param name="srcAlphaRatio">周囲の色の比率（α）</param>
        /// <param name="isKeepSrc">元画像を残すフラグ</param>
        unsafe public static Bitmap Hutidori_new(Bitmap srcBmp,
                                                 Color huti,
                                                 double srcColorRatio,
                                                 double srcAlphaRatio,
                                                 bool isKeepSrc)
        {
            //原画像のBitmapDataを取得
            BitmapData srcBmpData = GetBitmapData(srcBmp);
            //原画像のA8R8G8B8のポインタを取得
            byte* srcp = (byte*)(srcBmpData.Scan0.ToPointer());
            // Pixels are read from srcBmp and written to a clone, so every pixel sees its
            // neighbours as they were before this pass; writing in place would let a new outline
            // pixel feed its right and lower neighbours within the same scan and grow more than
            // one pixel.
            int width = srcBmpData.Width;
            int height = srcBmpData.Height;

            //宛先: 'srcBmp'と同時に取得できない
            Bitmap dstBmp = (Bitmap)srcBmp.Clone();
            //コピー用BitmapDataを取得
            BitmapData dstBmpData = GetBitmapData(dstBmp);
            //コピー用A8R8G8B8のポインタを取得
            byte* dstp = (byte*)(dstBmpData.Scan0.ToPointer());


            //縦スキャン
            for (int y = 0; y < height; y++)
            {
                //横スキャン
                for (int x = 0; x < width; x++)
                {
                    //周囲3x3
                    Color around = Color.FromArgb(0, 0, 0, 0);
                    // The number of the neighbour blended in next, so that a weight of 1 / count
                    // keeps around at the plain mean of the neighbours read so far.
                    int count = 1;
                    for (int x2 = x - 1; x2 <= x + 1; x2++)
                    {
                        // Neighbours outside the image are skipped, so edge pixels average fewer
                        // than eight values: a corner pixel has three.
                        if (x2 < 0 || x2 >= width)
                            continue;
                        for (int y2 = y - 1; y2 <= y + 1; y2++)
                        {
                            if (y2 < 0 || y2 >= height)
                                continue;
                            // The centre pixel itself is left out.
                            if (x2 == x && y2 == y)
                                continue;

                            byte* srcp2 = (byte*)((long)srcp + y2 * srcBmpData.Stride + 4 * x2);

                            //Get
                            byte srcB = *(srcp2 + 0);
                            byte srcG = *(srcp2 + 1);
                            byte srcR = *(srcp2 + 2);
                            byte srcA = *(srcp2 + 3);
                            // Each neighbour is blended in with weight 1 / count, so every
                            // neighbour weighs the same in the mean.
                            around = AddColor(around, Color.FromArgb(srcA, srcR, srcG, srcB), 1.0 / count, 1.0 / count);
                            // With neighbour alphas 255, 0, 0 the running alpha goes 255, then
                            // 127, then 84, because each AddColor step truncates; the exact mean
                            // would be 85. Colours are weighted by alpha, so transparent
                            // neighbours add nothing to the hue.
                            count++;
                        }
                    }

                    //透過してなかったら
                    if (around.A != 0)
                    {
                        // With both ratios 0 the outline is exactly huti when huti.A is not 0;
                        // with both 1 it becomes the neighbour mean. The colour ratio weighs the
                        // hue and the alpha ratio the opacity. Ratios outside 0 to 1 can drive a
                        // component outside 0 to 255, which Color.FromArgb rejects with an
                        // exception.
                        Color newColor = AddColor(huti, around, srcColorRatio, srcAlphaRatio);

                        byte* p = (byte*)((long)srcp + y * srcBmpData.Stride + 4 * x);
                        byte B = *(p);
                        byte G = *(p + 1);
                        byte R = *(p + 2);
                        byte A = *(p + 3);

                        Color mergedColor;
                        // Otherwise the centre is composited over the outline colour by PutColor,
                        // so an opaque centre stays itself, a transparent one takes the outline
                        // colour, and partly transparent centres mix.
                        if (isKeepSrc && A != 0)//keepOriginalでαが0じゃなければ注目ドットは残す
                            mergedColor = Color.FromArgb(A, R, G, B);
                        else
                            mergedColor = PutColor(newColor, Color.FromArgb(A, R, G, B));

                        // Only pixels with at least one visible neighbour are written; all others
                        // keep the values cloned from srcBmp.
                        byte* p2 = (byte*)((long)dstp + y * dstBmpData.Stride + 4 * x);
                        *(p2 + 0) = mergedColor.B;
                        *(p2 + 1) = mergedColor.G;
                        *(p2 + 2) = mergedColor.R;
                        *(p2 + 3) = mergedColor.A;
                    }
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(srcBmpData);
            dstBmp.UnlockBits(dstBmpData);
            //ひとまずメモリを開放
            srcBmp.Dispose();
            // srcBmp is disposed here, so the bitmap passed in must not be used by the caller
            // afterwards; only the returned clone stays valid.
            srcBmp = null;
            return dstBmp;
        }

        /// <summary>
        /// src上にdstを上書きしてsrcを返す
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        public static Color PutColor(Color src, Color dst)
        {
            //src.Aが0のときゼロ除算になる
            if (dst.A == 0 && src.A == 0)
            {
                // This is the only zero-divisor case: the denominator 255 * dst.A + (255 - dst.A)
                // * src.A is 0 only when both alphas are 0.
                return Color.FromArgb(0, 0, 0, 0);
            }
            // dst is laid over src. Example: dst A=128 R=255 over src A=255 R=0 gives A = (255*128
            // + 127*255) / 255 = 255 and R = 255*255*128 / (255*255) = 128. An opaque dst returns
            // dst's colour, a transparent dst returns src's. Products stay below 255^3, well
            // inside int.
            return Color.FromArgb((255 * dst.A + (255 - dst.A) * src.A) / 255,
                                  (255 * dst.R * dst.A + src.R * src.A * (255 - dst.A)) /
                                  (255 * dst.A + (255 - dst.A) * src.A),
                                  (255 * dst.G * dst.A + src.G * src.A * (255 - dst.A)) /
                                  (255 * dst.A + (255 - dst.A) * src.A),
                                  (255 * dst.B * dst.A + src.B * src.A * (255 - dst.A)) /
                                  (255 * dst.A + (255 - dst.A) * src.A));
        }

        /// <summary>
        /// srcにdstをdstRatioの比率で合成してsrcを返す
        /// </summary>
        /// <param name="src">背景色</param>
        /// <param name="dst">重ねる色</param>
        /// <param name="dstRatioC">重ねる色の比率（色）</param>
        /// <param name="dstRatioA">重ねる色の比率（α）</param>
        /// <returns></returns>
        public static Color AddColor(Color src, Color dst, double dstRatioC, double dstRatioA)
        {
            // Colour channels mix by dstRatioC with each side weighted by its alpha and are
            // divided by the alpha mixed at that same ratio, while the returned alpha mixes by
            // dstRatioA; every result is truncated by the int cast.
            double newAlpha = dstRatioC * dst.A + (1 - dstRatioC) * src.A;
            // If the colour-weighted alpha is 0 there is no hue to take, so transparent black is
            // returned even when the mix with dstRatioA would be above 0.
            if (newAlpha == 0)
                return Color.FromArgb(0, 0, 0, 0);
            //ゼロ除算に気をつける
            return Color.FromArgb((int)(dstRatioA * dst.A + (1 - dstRatioA) * src.A),
                                   (int)((dstRatioC * dst.A * dst.R + (1 - dstRatioC) * src.A * src.R) /
                                         (newAlpha)),
                                         (int)((dstRatioC * dst.A * dst.G + (1 - dstRatioC) * src.A * src.G) /
                                         (newAlpha)),
                                         (int)((dstRatioC * dst.A * dst.B + (1 - dstRatioC) * src.A * src.B) /
                                         (newAlpha)));
        }


        //輪郭線を描く
        /// <summary>
        /// 輪郭線を描く(old)
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="from">始色</param>
        /// <param name="to">終色</param>
        /// <param name="isOuter">外部/内部</param>
        /// <param name="time">太さ</param>
        unsafe public static void Hutidori_old(Bitmap srcBmp,
                                               Color from,
                                               Color to,
                                               bool isOuter,
                                               int time)
        {
            // The source is changed in place. Outer mode flattens partial alpha toward from and
            // measures distance outward from the shape; inner mode flattens toward to and measures
            // inward from the transparent area.
            if (isOuter)
            {
                //(外部プチを描くときは)注目色をfromで塗りつぶす
                _PushOpaque(srcBmp, from);
            }
            else
            {
                //(内部プチを描くときは)注目色をtoで塗りつぶす
                _PushOpaque(srcBmp, to);
            }
            //画素数分の大きさ分置く入れ物を用意し、初期化
            double[,] map = _CreateMap(srcBmp, isOuter);
            //プチ描画
            for (int i = 0; i < time; i++)
            {
                // Each _UpdateMap pass reaches one more ring of pixels, so after time passes the
                // cells up to time steps away hold a distance and the rest stay 9999.
                map = _UpdateMap(map);
            }

            //BitmapDataを取得
            BitmapData bmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* p = (byte*)(bmpData.Scan0.ToPointer());

            int wid = bmpData.Width;
            int hei = bmpData.Height;
            //縦スキャン
            for (int y = 0; y < hei; y++)
            {
                //横スキャン
                for (int x = 0; x < wid; x++)
                {
                    //閾値より下なら処理を行う　イマイチ
                    if (map[x, y] != 9999 && map[x, y] != 0)
                    {
                        //ピクセルデータのポインタをずらす
                        byte* p2 = (byte*)((long)p + y * bmpData.Stride + 4 * x);
                        // Only pixels reached by the distance passes are touched here: 0 marks the
                        // starting region and 9999 a cell that was never reached.
                        byte B = *(p2 + 0);
                        byte G = *(p2 + 1);
                        byte R = *(p2 + 2);
                        // _GetColor maps a distance to first + (second - first) * (value - 1) /
                        // (1.5 * time - 1), per channel; with time 2, value 1 gives the first
                        // colour and the largest reachable value 3 gives the second.
                        byte A = *(p2 + 3);
                        // Outer mode replaces the pixel with the interpolated colour; inner mode
                        // scales each existing channel by it, e.g. B=200 with a factor byte of 128
                        // gives 200 * 128 / 255 = 100.
                        if (isOuter)
                        {
                            //fromにtoをピクセルの遷移数分で比例在合させる
                            Color out_color = _GetColor(from, to, time, map[x, y]);

                            *(p2 + 0) = out_color.B;
                            *(p2 + 1) = out_color.G;
                            *(p2 + 2) = out_color.R;
                            *(p2 + 3) = out_color.A;
                        }
                        else
                        {
                            //fromにtoをピクセルの遷移数分で比例在合させる
                            Color out_color = _GetColor(to, from, time, map[x, y]);

                            *(p2 + 0) = (byte)(B * out_color.B / 255);
                            *(p2 + 1) = (byte)(G * out_color.G / 255);
                            *(p2 + 2) = (byte)(R * out_color.R / 255);
                            *(p2 + 3) = (byte)(A * out_color.A / 255);
                        }
                    }
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(bmpData);
        }

        /// <summary>
        /// srcBmpをcol全体の全体で不透明度を適応させる
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="col"></param>
        /// <returns></returns>
        unsafe private static void _PushOpaque(Bitmap srcBmp, Color col)
        {
            //BitmapDataを取得
            BitmapData bmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* p = (byte*)(bmpData.Scan0.ToPointer());

            int wid = bmpData.Width;
            int hei = bmpData.Height;
            //縦スキャン
            for (int y = 0; y < hei; y++)
            {
                //横スキャン
                for (int x = 0; x < wid; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* p2 = (byte*)((long)p + y * bmpData.Stride + 4 * x);
                    //Get
                    byte B = *(p2 + 0);
                    byte G = *(p2 + 1);
                    byte R = *(p2 + 2);
                    // For A=128, B=200 and col.B=0 the new blue is 200*128/255 = 100 plus 0, and
                    // alpha becomes col.A, so the pixel is its own colour laid over col with col's
                    // opacity.
                    byte A = *(p2 + 3);
                    //αが255,0のピクセルは除外
                    switch (A)
                    {
                        // Fully opaque and fully transparent pixels are left alone; continue here
                        // moves on to the next x, not out of the switch.
                        case 255: continue;
                        case 0: continue;
                    }
                    //指定した色とアルファ値で（不透明じゃなければ）塗る
                    //注意点は、もともとの画素の不透明度も乗じること
                    *(p2 + 0) = (byte)(B * A / 255 + (255 - A) * col.B / 255);
                    *(p2 + 1) = (byte)(G * A / 255 + (255 - A) * col.G / 255);
                    *(p2 + 2) = (byte)(R * A / 255 + (255 - A) * col.R / 255);
                    *(p2 + 3) = col.A;
                }
            }
            //BitmapData解放
            srcBmp.UnlockBits(bmpData);
        }

        /// <summary>
        /// fromとtoの値時timeで比例配分し、値にあたる色を返す
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="time"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Color _GetColor(Color from, Color to, int time, double value)
        {
            //色を求める（文中（1.0）の数値を変えると縁が細くなり、（1.5）を変えると縁が広がる）
            return Color.FromArgb(from.A + (int)((to.A - from.A) * (value - 1.0) / (time * 1.5 - 1.0)),
                                           from.R + (int)((to.R - from.R) * (value - 1.0) / (time * 1.5 - 1.0)),
                                           from.G + (int)((to.G - from.G) * (value - 1.0) / (time * 1.5 - 1.0)),
                                           from.B + (int)((to.B - from.B) * (value - 1.0) / (time * 1.5 - 1.0))
                );
        }

        /// <summary>
        /// ピクセルの遷移数を再計算
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        private static double[,] _UpdateMap(double[,] map)
        {
            // Each call reads the old map and writes into a clone, so values set in this pass do
            // not spread further until the next call.
            int width = map.GetLength(0);
            int height = map.GetLength(1);
            double[,] map2 = (double[,])map.Clone();
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    // Only cells still at 9999 are updated, taking the smallest neighbour value
                    // plus its step cost; once set, a cell is never revised. A 9999 neighbour
                    // yields 10000 or more, which never lowers the cell.
                    if (map[x, y] == 9999)//自分の数値が無限なら
                    {
                        for (int x2 = x - 1; x2 < x + 2; x2++)//周りの値が1未満かチェック
                        {
                            if (x2 < 0 || x2 >= width)
                                continue;
                            for (int y2 = y - 1; y2 < y + 2; y2++)
                            {
                                if (y2 < 0 || y2 >= height)
                                    continue;
                                if (x2 == x && y2 == y)
                                    continue;
                                double val = 9999;
                                // A diagonal step costs 1.5, a straight one 1.
                                if (Math.Abs(x2 - x) == Math.Abs(y2 - y))//xかyか
                                {
                                    //ななめ
                                    val = map[x2, y2] + 1.5;
                                }
                                else
                                {
                                    //たてよこ
                                    val = map[x2, y2] + 1;
                                }
                                // Beside a straight vertical edge, the transparent pixel right of
                                // the shape gets 0 + 1 = 1 in the first pass, one touching the
                                // shape only at a corner gets 1.5, and in the second pass the
                                // pixel two to the right gets 2.
                                if (map2[x, y] > val)
                                {
                                    map2[x, y] = val;
                                }
                            }
                        }
                    }
                }
            }
            return map2;
        }

        /// <summary>
        /// ピクセルの遷移数の初期値を作る
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <param name="isOuter"></param>
        /// <returns></returns>
        unsafe private static double[,] _CreateMap(Bitmap srcBmp, bool isOuter)
        {
            //画素数分の大きさの入れ物
            double[,] map = new double[srcBmp.Width, srcBmp.Height];

            //BitmapDataを取得
            BitmapData bmpData = GetBitmapData(srcBmp);
            //A8R8G8B8のポインタを取得
            byte* p = (byte*)(bmpData.Scan0.ToPointer());
            // The map is indexed [x, y]. 0 marks the region distances are measured from and 9999
            // the cells still to be filled: in outer mode visible pixels (any alpha above 0) are
            // the start, in inner mode transparent ones are.
            int wid = bmpData.Width;
            int hei = bmpData.Height;
            //縦スキャン
            for (int y = 0; y < hei; y++)
            {
                //横スキャン
                for (int x = 0; x < wid; x++)
                {
                    //ピクセルデータのポインタをずらす
                    byte* p2 = (byte*)((long)p + y * bmpData.Stride + 4 * x);
                    //Get
                    byte A = *(p2 + 3);
                    //外部は初期値を無限に、内部は初期値を0に
                    if (A == 0)
                    {
                        if (isOuter)
                        {
                            map[x, y] = 9999;
                        }
                        else
                        {
                            map[x, y] = 0;
                        }
                    }
                    else
                    {
                        if (isOuter)
                        {
                            map[x, y] = 0;
                        }
                        else
                        {
                            map[x, y] = 9999;
                        }
                    }
                }
            }
            srcBmp.UnlockBits(bmpData);
            return map;
        }

        /// <summary>
        /// BitmapからBitmapData（32bppArgb）を取得する
        /// </summary>
        /// <param name="srcBmp"></param>
        /// <returns></returns>
        public static BitmapData GetBitmapData(Bitmap srcBmp)
        {
            GraphicsUnit grUnit = GraphicsUnit.Pixel;

            // GetBounds in pixel units gives the whole image rectangle for a bitmap; it is
            // truncated to integers for LockBits.
            RectangleF srcBoundsF = srcBmp.GetBounds(ref grUnit);
            Rectangle srcBounds = new Rectangle((int)srcBoundsF.Left,
                                                (int)srcBoundsF.Top,
                                                (int)srcBoundsF.Width,
                                                (int)srcBoundsF.Height);
            // Locking in Format32bppArgb gives every caller the same four-byte B, G, R, A layout
            // whatever the bitmap's own format. With ReadWrite, changes to the buffer reach the
            // bitmap on UnlockBits, which each caller must call before the bitmap is drawn, saved
            // or locked again.
            BitmapData bmpData = srcBmp.LockBits(srcBounds,
                                                 ImageLockMode.ReadWrite,
                                                 PixelFormat.Format32bppArgb);

            return bmpData;
        }
    }
}
