/*
 * Decoder abstraction that turns one decode request into a barcode response.
 */
namespace AutoScan.BarcodeScanningCommon
{
    public interface IBarcodeDecoder
    {
        BarcodeDecodeResponse Decode(BarcodeDecodeRequest request);
    }
}
