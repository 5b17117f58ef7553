/*
 * Declares an empty interface that asks nothing of its implementers.
 */
namespace AutoScan.BarcodeScanningCommon
{
    public interface IBarcodeDecodeResponse
    {
    }
}
