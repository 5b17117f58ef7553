/*
 * Calls the Spire4 plug-in directly. Its static decode calls return a status line, "OK : 0" or
 * "ERR: reason", followed by one "type=code" line per barcode, and they also write that text to a
 * result file. The tests also cover its lists of supported extensions and barcode types, its
 * mapping from flag bits to barcode types, its factory over files and streams, and its bitmap
 * trimming and cropping.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using ASBarcodeLib;
using AutoScan.BarcodeScanningCommon;
using AutoScan.Plugin.Spire4;
using Spire.Barcode;
using Xunit;

namespace AutoScan.Tests
{
    /// <summary>
    /// The plug-in's static calls that outside callers use, and its factory.
    /// </summary>
    public class PluginTests
    {
        [Fact]
        public void ExternalDecodeReadsAnImageInTheDecoderPathIntoResultTxt()
        {
            Directory.CreateDirectory(Spire4Recogniser.DecoderPath());
            Pages.Save(Pages.Draw("DOC12345"), Spire4Recogniser.DecoderPath(), "42.png");

            // The 4 picks png by its index in SuportedFileExtns, and 42 is the image's base name,
            // so the call reads 42.png in the decoder path.
            var result = Spire4Recogniser.ExternalDecode(0, 42, 4, 0, 0, 0, 0, 0);

            // With no barcode flags set, the single barcode line is keyed "All".
            Assert.Equal("OK : 0\r\nAll=DOC12345", result);
            Assert.Equal(result, File.ReadAllText(Path.Combine(Spire4Recogniser.DecoderPath(), "result.txt")));
        }

        [Fact]
        public void DecodeNamesWhyItFailedAndWritesItsResultFileWhenAsked()
        {
            var folder = Pages.TempFolder();
            var blank = Pages.Save(Pages.Draw(), folder, "blank.png");
            var page = Pages.Save(Pages.Draw("INV0001"), folder, "page.png");
            int height = 0;

            // A missing file and a page without barcodes each give an "ERR: " line that names the
            // reason.
            Assert.StartsWith("ERR: FileNotFound", Spire4Recogniser.Decode(Path.Combine(folder, "none.png"), 0, 0, 0, 0, ref height));
            Assert.StartsWith("ERR: NoBarcodesFound", Spire4Recogniser.Decode(blank, 0, 0, 0, 0, ref height));
            // Code39 finds nothing and gets no line.
            var result = Spire4Recogniser.Decode(page, 0, 0, 0, 0, ref height, 0x50000000UL, 2, 0, true);
            Assert.Equal("OK : 0\r\nCode128=INV0001", result);
            // The result file sits beside the image and is named by appending "-2.bc" to the image
            // path.
            Assert.Equal(result, File.ReadAllText(page + "-2.bc"));
        }

        [Fact]
        public void SupportedListsWhatTheEnumsHold()
        {
            // Both lists join their entries with CRLF, and the types list puts each enum name
            // after its numeric value.
            Assert.Equal("tif\r\ntiff\r\nbmp\r\njpg\r\npng", Spire4Recogniser.SupportedExtns());
            Assert.Equal("0=Codabar\r\n1=Code39\r\n2=Code25\r\n3=Interleaved25\r\n4=Code128", Spire4Recogniser.SupportedBarcodeTypes());
        }

        [Theory]
        [InlineData(0x80000000UL, new[] { BarCodeType.Codabar })]
        [InlineData(0x40000000UL, new[] { BarCodeType.Code39 })]
        [InlineData(0x20000000UL, new[] { BarCodeType.Code25, BarCodeType.Interleaved25 })]
        [InlineData(0x1000000FUL, new[] { BarCodeType.Code128 })]
        [InlineData(0x0FFFFFFFUL, null)]
        public void BarcodeTypesFromBCEXMapsTheFourFlagBits(ulong flags, BarCodeType[] expected)
        {
            // Only the top four bits count: 0x8 gives Codabar, 0x4 Code39, 0x2 both 2 of 5 types
            // and 0x1 Code128. 0x1000000F keeps just Code128, and with no top bit set the result
            // is null.
            Assert.Equal(expected, Spire4Recogniser.BarcodeTypesFromBCEX(flags)?.ToArray());
        }

        [Fact]
        public void TheFactoryDecodesAStreamAsItDecodesTheFile()
        {
            var file = Pages.Save(Pages.Draw("INV0001", "INV0002"), Pages.TempFolder(), "page.png");
            var factory = new Spire4RecogniserFactory();

            // The file and stream overloads must agree on the barcodes found and on the measured
            // height.
            var fromFile = factory.DecodeImage(file, 0, new ImageRegion(), 0, 0);
            BarcodeDecodeResponse fromStream;
            using (var stream = File.OpenRead(file))
                fromStream = factory.DecodeImage(stream, 0, new ImageRegion(), 0, 0);

            Assert.True(fromStream.Ok);
            Assert.Equal(fromFile.BarcodeList.OrderBy(b => b), fromStream.BarcodeList.OrderBy(b => b));
            Assert.Equal(fromFile.HeightMM, fromStream.HeightMM);
            Assert.Equal(2, fromStream.BarcodeList.Count());
            // The region is taken on the page trimmed to its bars, 202 by 240 pixels; its top half
            // holds the first barcode.
            var top = factory.DecodeImage(file, 0, new ImageRegion { Width = 202, Height = 120 }, 0, 0);
            Assert.Equal(new[] { "INV0001" }, top.BarcodeList);
        }

        [Fact]
        public void TrimEdgesCutsToTheDarkContentAndCropBitmapToTheRegion()
        {
            using (var page = new Bitmap(200, 100))
            {
                page.SetResolution(96, 96);
                using (var g = Graphics.FromImage(page))
                {
                    g.Clear(Color.White);
                    g.FillRectangle(Brushes.Black, 50, 20, 60, 30);
                }

                File.Delete(@"e:\cropped.tif");
                using (var trimmed = Spire4Recogniser.TrimEdges(page, 8))
                {
                    Assert.False(File.Exists(@"e:\cropped.tif"));
                    // Trimming keeps exactly the black block, so the result is its 60 by 30 size
                    // and its top-left pixel is black.
                    Assert.Equal(new Size(60, 30), trimmed.Size);
                    Assert.Equal(Color.Black.ToArgb(), trimmed.GetPixel(0, 0).ToArgb());
                }
                using (var cropped = Spire4Recogniser.CropBitmap(page, new Rectangle(40, 10, 20, 20)))
                {
                    Assert.Equal(new Size(20, 20), cropped.Size);
                    // Region pixel (5, 5) is page pixel (45, 15), left of the block's x of 50, so
                    // it is white. Region pixel (15, 15) is page pixel (55, 25), inside the block,
                    // so it is black.
                    Assert.Equal(Color.White.ToArgb(), cropped.GetPixel(5, 5).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), cropped.GetPixel(15, 15).ToArgb());
                }
            }
        }
    }
}
