namespace AutoScan.BarcodeScanningCommon
{
    /// <summary>
    /// Left/top corner and size in pixels; a zero width means the whole page.
    /// </summary>
    public class ImageRegion
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
