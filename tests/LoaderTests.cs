using System.Linq;
using ASBarcodeLib;
using AutoScan.BarcodeScanningCommon;
using Xunit;

namespace AutoScan.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void TheLoadedRecogniserDecodesACode128Png()
        {
            var file = Pages.Save(Pages.Draw("INV-000123"), Pages.TempFolder(), "page.png");

            var response = RecogniserLoader.GetRecogniser().DecodeImage(file, 0, new ImageRegion(), 0, 0);

            Assert.True(response.Ok, response.ErrorMessage);
            Assert.Equal(new[] { "INV-000123" }, response.BarcodeList.ToArray());
        }
    }
}
