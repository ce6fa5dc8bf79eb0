/*
 * Command-line example that loads the first PNG, outlines its shape with BitmapToolBox.Hutidori
 * over two rings, and saves a 24-bit PNG with a .pna beside it at the second path.
 */
using System;
using System.Drawing;

namespace Hutidori
{
    /// <summary>
    /// 例: PNGを読み込み、輪郭線を描いて24bitPNGとPNAで保存する
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe IN.png OUT.png");
                // Exit code 2 means a wrong argument count; 1 means any failure while loading,
                // outlining or saving.
                return 2;
            }
            try
            {
                Bitmap bmp = BitmapToolBox.LoadBitmap(args[0], false);
                bmp = BitmapToolBox.Hutidori(bmp, Color.Black, Color.Gray, 0, 100, true, 2);
                BitmapToolBox.SaveBitmap24(args[1], bmp, false, Color.White, false);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            Console.WriteLine("wrote " + args[1] + " and its .pna");
            return 0;
        }
    }
}
