namespace AutoScan.BarcodeScanningCommon.Enums
{
    /// <summary>
    /// Member names are the file extensions, numbered as outside callers of ExternalDecode give them.
    /// </summary>
    public enum SuportedFileExtns
    {
        tif,
        tiff,
        bmp,
        jpg,
        png
    }
}
