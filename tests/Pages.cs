/*
 * Draws white pages holding Code 128 barcodes and writes them as PNG files into a fresh folder.
 * Draw returns a bitmap that the caller owns until it is passed to Save.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;
using ZXing;
using ZXing.Common;

// The loader, the plug-in's statics and libgdiplus are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoScan.Tests
{
    /// <summary>
    /// Draws scanned pages holding Code 128 barcodes, saved as PNG so that they read back at 96 dpi.
    /// </summary>
    static class Pages
    {
        public static string TempFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            return path;
        }

        public static Bitmap Draw(params string[] codes)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = 300, Height = 80, PureBarcode = true }
            };
            // The page grows 160 pixels per code, so two codes give 500 by 520 pixels; no codes
            // give a blank 500 by 200 page.
            var page = new Bitmap(500, 200 + 160 * codes.Length);
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                foreach (var (code, i) in codes.Select((c, i) => (c, i)))
                {
                    // Barcode i starts at y = 100 + 160 * i, so each 80-pixel barcode sits in its
                    // own slot with a white gap below it.
                    using (var barcode = writer.Write(code))
                        g.DrawImage(barcode, 100, 100 + 160 * i, barcode.Width, barcode.Height);
                }
            }
            return page;
        }

        public static string Save(Bitmap page, string folder, string name)
        {
            var path = Path.Combine(folder, name);
            // Save disposes the page, so the bitmap cannot be used after this call.
            using (page)
                page.Save(path, ImageFormat.Png);
            return path;
        }
    }
}
