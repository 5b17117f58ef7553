// Stands in for Spire.Barcode, which no registry here serves: only the barcode types the plug-in names.
namespace Spire.Barcode
{
    public enum BarCodeType
    {
        Codabar,
        Code39,
        Code25,
        Interleaved25,
        Code128
    }
}
