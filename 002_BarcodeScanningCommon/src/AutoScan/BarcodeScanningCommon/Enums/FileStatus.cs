/*
 * Stages a tracked scanned image can be in, from waiting to completed or failed.
 */
namespace AutoScan.BarcodeScanningCommon.Enums
{
    public enum FileStatus
    {
        Waiting,
        Scanning,
        ScanSuccess,
        ScanFailed,
        Completed,
        HandlingException
    }
}
