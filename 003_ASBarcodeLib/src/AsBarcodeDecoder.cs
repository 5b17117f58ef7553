using AutoScan.BarcodeScanningCommon;

namespace ASBarcodeLib
{
    /// <summary>
    /// Wrap a recogniser as a barcode decoder
    /// </summary>
    public class AsBarcodeDecoder : IBarcodeDecoder
    {
        private readonly IRecognizer recognizer;

        public AsBarcodeDecoder(IRecognizer recognizerInstance)
        {
            recognizer = recognizerInstance;
        }

        /// <summary>
        /// The core decoding method: take a file on disk and return all decoded barcodes
        /// </summary>
        public BarcodeDecodeResponse Decode(BarcodeDecodeRequest request)
        {
            // Passes every request field straight through, so the wrapped recognizer alone decides
            // how page number, region, rotation and flags are read.
            return recognizer.DecodeImage(request.FileName, request.PageNumber, request.Region, request.RotationAngle, request.BarcodeFlags);
        }

    }
}
