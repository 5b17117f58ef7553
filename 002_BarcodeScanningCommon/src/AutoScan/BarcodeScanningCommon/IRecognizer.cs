namespace AutoScan.BarcodeScanningCommon
{
    /// <summary>
    /// A barcode recogniser that a plug-in assembly offers to the recogniser loader.
    /// </summary>
    public interface IRecognizer
    {
        BarcodeDecodeResponse DecodeImage(string fileName, int pageNo, ImageRegion region, int rotationAngle, ulong BarcodeFlags);
    }
}
