// Stands in for Spire.Barcode, which no registry here serves: the scans the plug-in calls,
// handed on to ZXing.Net.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ZXing;

namespace Spire.Barcode
{
    public static class BarcodeScanner
    {
        private static readonly Dictionary<BarCodeType, BarcodeFormat> Formats = new Dictionary<BarCodeType, BarcodeFormat>
        {
            { BarCodeType.Codabar, BarcodeFormat.CODABAR },
            { BarCodeType.Code39, BarcodeFormat.CODE_39 },
            { BarCodeType.Interleaved25, BarcodeFormat.ITF },
            { BarCodeType.Code128, BarcodeFormat.CODE_128 }
        };

        /// <summary>Text of every barcode found in the image.</summary>
        public static string[] Scan(Stream stream)
        {
            return Read(stream, new BarcodeReader());
        }

        /// <summary>Text of every barcode of the given type; standard 2 of 5 has no reader and finds nothing.</summary>
        public static string[] Scan(Stream stream, BarCodeType type, bool includeCheckSum)
        {
            if (!Formats.TryGetValue(type, out BarcodeFormat format))
                return new string[0];
            var reader = new BarcodeReader();
            reader.Options.PossibleFormats = new List<BarcodeFormat> { format };
            return Read(stream, reader);
        }

        private static string[] Read(Stream stream, BarcodeReader reader)
        {
            reader.Options.TryHarder = true;
            using (var bitmap = new Bitmap(stream))
            {
                var results = reader.DecodeMultiple(bitmap);
                return results == null ? new string[0] : results.Select(r => r.Text).ToArray();
            }
        }
    }
}
