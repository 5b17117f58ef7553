/*
 * Carries one decode job to the decoder: image path, page, rotation, barcode type flags, region
 * and engine; DecodeFile fills only the path, rotation and flags.
 */
namespace AutoScan.BarcodeScanningCommon
{
    public class BarcodeDecodeRequest
    {
        public ulong BarcodeFlags { get; set; }
        public int PageNumber { get; set; }
        public string FileName { get; set; } = string.Empty;
        public int RotationAngle { get; set; }
        public ImageRegion Region { get; set; } = new ImageRegion();
        public bool OutputResultFile { get; set; } = false;
        public string Engine { get; set; } = string.Empty;
    }
}
