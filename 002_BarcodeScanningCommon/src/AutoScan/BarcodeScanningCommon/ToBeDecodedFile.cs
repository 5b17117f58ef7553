using System.IO.Abstractions;
using AutoScan.BarcodeScanningCommon.Enums;

namespace AutoScan.BarcodeScanningCommon
{
    /// <summary>
    /// A scanned image found in the low-level folder, tracked until it is filed.
    /// </summary>
    public class ToBeDecodedFile
    {
        public ToBeDecodedFile(IFileInfo file)
        {
            File = file;
        }

        public IFileInfo File { get; }
        public FileStatus Status { get; set; }
        public BarcodeDecodeResponse DecodedResponse { get; set; }
        public int DecodeAttempts { get; set; }
        public string ReasonMessage { get; set; } = string.Empty;
    }
}
