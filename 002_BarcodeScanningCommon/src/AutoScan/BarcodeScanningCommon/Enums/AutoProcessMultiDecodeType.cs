/*
 * How a page holding several accepted barcodes is handled: not at all, by copies, or by aliases.
 */
namespace AutoScan.BarcodeScanningCommon.Enums
{
    public enum AutoProcessMultiDecodeType
    {
        None,
        Duplicate,
        Alias
    }
}
