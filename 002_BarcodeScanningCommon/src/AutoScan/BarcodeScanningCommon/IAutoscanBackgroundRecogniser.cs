/*
 * The service's polling cycle, called in this order on each pass: list ready scans, decode each
 * one, move completed, failed and unprocessed images, then clean up.
 */
using System.Collections.Generic;

namespace AutoScan.BarcodeScanningCommon
{
    public interface IAutoscanBackgroundRecogniser
    {
        IEnumerable<ToBeDecodedFile> ReadyToScan();
        BarcodeDecodeResponse DecodeFile(ToBeDecodedFile toScanFile);
        void MoveCompletedImages();
        void MoveFailed();
        void MoveUnprocessed();
        void CleanUp();
    }
}
