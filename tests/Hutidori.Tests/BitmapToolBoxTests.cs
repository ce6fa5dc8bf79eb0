/*
 * Exercises the BitmapToolBox helpers with xUnit against small images built pixel by pixel in
 * memory. xUnit creates a new instance for each test, so each test gets its own random folder
 * under the temp path, created in the constructor and deleted with its contents in Dispose. The
 * outline tests put a red rectangle on clear ground and check exact pixels at known distances from
 * its edge.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;

namespace Hutidori.Tests
{
    public class BitmapToolBoxTests : IDisposable
    {
        static readonly Color Clear = Color.FromArgb(0, 0, 0, 0);
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public BitmapToolBoxTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// rectをcolorで塗り、残りをbackで塗った32bppの画像を描く
        /// </summary>
        static Bitmap Draw(int width, int height, Rectangle rect, Color color, Color back)
        {
            // 32bpp ARGB keeps the alpha of color and back, and Rectangle.Empty as rect paints the
            // whole image with back.
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    bmp.SetPixel(x, y, rect.Contains(x, y) ? color : back);
                }
            }
            return bmp;
        }

        static void AssertColor(Color expected, Color actual)
        {
            // Compares packed ARGB values because Color equality also considers whether a colour
            // is named, so Color.Red would not equal an identical FromArgb value.
            Assert.Equal(expected.ToArgb(), actual.ToArgb());
        }

        [Fact]
        public void LoadBitmap_KeysOutTheTopLeftColourUnlessSimple()
        {
            string png = Path.Combine(dir, "key.png");
            // A 4-by-3 white image with red at (1,1) and (2,1), saved as 24bpp so the file has no
            // alpha; the corners (0,0) and (3,2) are white like the top-left pixel.
            BitmapToolBox.To24Bpp(Draw(4, 3, new Rectangle(1, 1, 2, 1), Color.Red, Color.White)).Save(png, ImageFormat.Png);

            Bitmap keyed = BitmapToolBox.LoadBitmap(png, false);
            Assert.Equal(PixelFormat.Format32bppArgb, keyed.PixelFormat);
            Assert.Equal(0, keyed.GetPixel(0, 0).A);
            Assert.Equal(0, keyed.GetPixel(3, 2).A);
            AssertColor(Color.Red, keyed.GetPixel(1, 1));

            AssertColor(Color.White, BitmapToolBox.LoadBitmap(png, true).GetPixel(0, 0));
        }

        [Fact]
        public void LoadBitmap_ThrowsForAMissingFileAndForAPnaOfAnotherSize()
        {
            // Assert.Throws matches the exact type, so the failure must surface as a plain
            // Exception, not a subclass.
            Assert.Throws<Exception>(() => BitmapToolBox.LoadBitmap(Path.Combine(dir, "none.png"), false));

            string png = Path.Combine(dir, "a.png");
            Draw(4, 4, Rectangle.Empty, Color.Red, Color.Red).Save(png, ImageFormat.Png);
            Draw(3, 4, Rectangle.Empty, Color.Gray, Color.Gray).Save(Path.Combine(dir, "a.pna"), ImageFormat.Png);
            Assert.Throws<Exception>(() => BitmapToolBox.LoadBitmap(png, false));
        }

        [Fact]
        public void SaveBitmap32_RoundTripsAlphaAndBacksUpTheOldFile()
        {
            string png = Path.Combine(dir, "a.png");
            Color half = Color.FromArgb(128, 0, 0, 255);
            BitmapToolBox.SaveBitmap32(png, Draw(3, 2, new Rectangle(1, 0, 1, 1), half, Color.Blue), false);
            AssertColor(half, BitmapToolBox.LoadBitmap(png, true).GetPixel(1, 0));

            // Saving again with the last flag true leaves the previous file as a.png.bak, which
            // still holds the half-blue pixel.
            BitmapToolBox.SaveBitmap32(png, Draw(3, 2, Rectangle.Empty, Color.Red, Color.Red), true);
            AssertColor(Color.Red, BitmapToolBox.LoadBitmap(png, true).GetPixel(1, 0));
            AssertColor(half, BitmapToolBox.LoadBitmap(png + ".bak", true).GetPixel(1, 0));
        }

        [Fact]
        public void SaveBitmap24_WritesThePnaBesideThePngSoLoadBitmapRestoresAlpha()
        {
            string sub = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
            string png = Path.Combine(sub, "a.png");
            Bitmap bmp = Draw(3, 1, new Rectangle(1, 0, 1, 1), Color.FromArgb(128, 0, 0, 255), Clear);
            bmp.SetPixel(2, 0, Color.Red);
            BitmapToolBox.SaveBitmap24(png, bmp, true, Color.Yellow, false);

            Assert.True(File.Exists(Path.Combine(sub, "a.pna")));
            Bitmap saved = BitmapToolBox.LoadBitmap(png, true);
            AssertColor(Color.Yellow, saved.GetPixel(0, 0));
            AssertColor(Color.Red, saved.GetPixel(2, 0));
            Bitmap loaded = BitmapToolBox.LoadBitmap(png, false);
            // The alpha values 0, 128 and 255 come back from the PNA, so the intermediate 128
            // survives the 24-bit PNG.
            Assert.Equal(new byte[] { 0, 128, 255 }, new[] { loaded.GetPixel(0, 0).A, loaded.GetPixel(1, 0).A, loaded.GetPixel(2, 0).A });

            // Only the last argument differs from the first save, and here it gives .bak copies of
            // both the PNG and the PNA.
            BitmapToolBox.SaveBitmap24(png, bmp, true, Color.Yellow, true);
            Assert.True(File.Exists(png + ".bak"));
            Assert.True(File.Exists(Path.Combine(sub, "a.pna.bak")));

            // 0と255のαだけなら、簡易化フラグでPNAは書かれず、古いPNAも残らない
            BitmapToolBox.SaveBitmap24(png, Draw(3, 1, new Rectangle(1, 0, 2, 1), Color.Red, Clear), true, Color.Yellow, false);
            Assert.False(File.Exists(Path.Combine(sub, "a.pna")));
            // Without a PNA, LoadBitmap keys out the top-left colour, here the yellow ground, and
            // the red at x=1 loads fully opaque.
            Assert.Equal(255, BitmapToolBox.LoadBitmap(png, false).GetPixel(1, 0).A);
        }

        [Fact]
        public void To32BppAndTo24Bpp_ChangeTheFormatAndKeepTheColour()
        {
            Bitmap bmp24 = BitmapToolBox.To24Bpp(Draw(2, 2, Rectangle.Empty, Color.Red, Color.Teal));
            Assert.Equal(PixelFormat.Format24bppRgb, bmp24.PixelFormat);
            Bitmap bmp32 = BitmapToolBox.To32Bpp(bmp24);
            Assert.Equal(PixelFormat.Format32bppArgb, bmp32.PixelFormat);
            AssertColor(Color.Teal, bmp32.GetPixel(1, 1));
        }

        [Fact]
        public void Resize_ScalesToTheAskedSize()
        {
            Bitmap bmp = BitmapToolBox.Resize(Draw(4, 2, new Rectangle(2, 0, 2, 2), Color.Blue, Color.Red), 8, 6);
            Assert.Equal(new Size(8, 6), bmp.Size);
            // Source columns 0-1 are red and 2-3 blue, so after doubling the width x=1 falls in
            // red and x=6 in blue, both away from the boundary at x=4.
            AssertColor(Color.Red, bmp.GetPixel(1, 3));
            AssertColor(Color.Blue, bmp.GetPixel(6, 3));
        }

        [Fact]
        public void UntiUntiAlias_ClearsAlphaUnderTheThresholdAndFillsTheRest()
        {
            Bitmap bmp = Draw(3, 1, new Rectangle(0, 0, 1, 1), Color.FromArgb(127, Color.Red), Color.FromArgb(128, Color.Red));
            BitmapToolBox.UntiUntiAlias(bmp, 128);
            Assert.Equal(0, bmp.GetPixel(0, 0).A);
            Assert.Equal(255, bmp.GetPixel(1, 0).A);
        }

        [Fact]
        public void PutColorAndAddColor_BlendByAlphaAndKeepTwoClearColoursClear()
        {
            Color halfRed = Color.FromArgb(128, 255, 0, 0);
            // Half red over opaque blue: red gets 255*128/255 = 128 and blue keeps 255*127/255 =
            // 127, giving opaque purple.
            AssertColor(Color.FromArgb(255, 128, 0, 127), BitmapToolBox.PutColor(Color.Blue, halfRed));
            AssertColor(Color.FromArgb(191, 85, 0, 169), BitmapToolBox.AddColor(Color.Blue, halfRed, 0.5, 0.5));

            AssertColor(Clear, BitmapToolBox.PutColor(Color.FromArgb(0, Color.Red), Color.FromArgb(0, Color.Blue)));
            AssertColor(Clear, BitmapToolBox.AddColor(Color.FromArgb(0, Color.Red), Color.FromArgb(0, Color.Blue), 0.5, 0.5));
        }

        [Fact]
        public void Hutidori_DrawsOneRingAPassFromFromToTo()
        {
            foreach (bool isKeepSrc in new[] { true, false })
            {
                Bitmap bmp = BitmapToolBox.Hutidori(Draw(7, 12, new Rectangle(2, 4, 3, 4), Color.Red, Clear),
                                                    Color.Black, Color.Blue, 0, 0, isKeepSrc, 2);
                // The block covers x 2-4 and y 4-7, and time is 2. The ring one pixel out (x 1 and
                // 5, y 3 and 8) takes Black, and the ring two out takes Blue.
                AssertColor(Color.Red, bmp.GetPixel(3, 5));
                foreach (Point p in new[] { new Point(1, 5), new Point(5, 5), new Point(3, 3), new Point(3, 8) })
                {
                    AssertColor(Color.Black, bmp.GetPixel(p.X, p.Y));
                }
                foreach (Point p in new[] { new Point(0, 5), new Point(6, 5), new Point(3, 2), new Point(3, 9) })
                {
                    AssertColor(Color.Blue, bmp.GetPixel(p.X, p.Y));
                }
                Assert.Equal(0, bmp.GetPixel(3, 1).A);
                Assert.Equal(0, bmp.GetPixel(3, 10).A);
            }
        }

        [Fact]
        public void Hutidori_AveragesTheNeighboursAlikeOnEverySide()
        {
            Bitmap bmp = BitmapToolBox.Hutidori(Draw(7, 12, new Rectangle(2, 4, 3, 4), Color.Red, Clear),
                                                Color.Black, Color.Black, 100, 100, true, 1);
            // 不透明な隣が3つなら、αは255 * 3 / 8
            Assert.InRange(bmp.GetPixel(1, 5).A, 94, 96);
            // Rows 3 to 8 on the left and right rings, then columns 1 to 5 on the top and bottom
            // rings, may differ by at most 1 in alpha.
            for (int y = 3; y <= 8; y++)
            {
                Assert.InRange(bmp.GetPixel(1, y).A - bmp.GetPixel(5, y).A, -1, 1);
            }
            for (int x = 1; x <= 5; x++)
            {
                Assert.InRange(bmp.GetPixel(x, 3).A - bmp.GetPixel(x, 8).A, -1, 1);
            }
        }

        [Fact]
        public void HutidoriOld_GrowsOuterAndInnerOutlinesWithDiagonalSteps()
        {
            // 外部: 縦横は1、斜めは1.5ずつ進み、1.5 * timeでtoに届く
            Bitmap outer = Draw(12, 10, new Rectangle(4, 3, 3, 3), Color.Red, Clear);
            BitmapToolBox.Hutidori_old(outer, Color.Black, Color.White, true, 2);
            // The block is x 4-6, y 3-5. The expected values fit a ramp from Black at distance 1
            // to White at 3: 63 at the diagonal corners (1.5), 127 at (5,1) (2), and White at
            // (2,1), two diagonals out.
            AssertColor(Color.Red, outer.GetPixel(5, 4));
            AssertColor(Color.Black, outer.GetPixel(5, 2));
            foreach (Point p in new[] { new Point(3, 2), new Point(7, 2), new Point(3, 6), new Point(7, 6) })
            {
                AssertColor(Color.FromArgb(63, 63, 63), outer.GetPixel(p.X, p.Y));
            }
            AssertColor(Color.FromArgb(127, 127, 127), outer.GetPixel(5, 1));
            AssertColor(Color.White, outer.GetPixel(2, 1));

            // 内部: 縁から内側へtoからfromに移り、欠けた角の斜め内側は1.5
            Bitmap inner = Draw(12, 10, new Rectangle(2, 2, 8, 6), Color.Red, Clear);
            inner.SetPixel(2, 2, Clear);
            BitmapToolBox.Hutidori_old(inner, Color.White, Color.Black, false, 2);
            // The block spans x 2-9 and y 2-7 without (2,2). The edge pixel (5,2) is Black (R 0),
            // one step in is 127, two steps in is White, and (3,3), diagonally inside the removed
            // corner, reads 63.
            Assert.Equal(new byte[] { 0, 63, 127, 255 }, new[] { inner.GetPixel(5, 2).R, inner.GetPixel(3, 3).R, inner.GetPixel(5, 3).R, inner.GetPixel(5, 4).R });
        }
    }
}
