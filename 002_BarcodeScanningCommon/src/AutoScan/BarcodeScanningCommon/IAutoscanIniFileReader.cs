/*
 * Settings read from the ini file's id|label|value rows: folders, scan search pattern, barcode
 * type flags, document heights, scanner id, multi-barcode mode, entity name, rules and digit
 * range.
 */
using System.Collections.Generic;
using AutoScan.BarcodeScanningCommon.Enums;

namespace AutoScan.BarcodeScanningCommon
{
    public interface IAutoscanIniFileReader
    {
        string ProblemsFolder { get; }
        string LowLevelFolder { get; }
        string DecodedFolder { get; }
        string ScanToFileSearchStr { get; }
        ulong BarcodeTypesCode { get; }
        IEnumerable<DocDefinition> DocumentTypes { get; }
        string ScannerId { get; }
        AutoProcessMultiDecodeType AutoProcessMultiDecode { get; }
        string FriendlyEntityName { get; }
        IEnumerable<string> AllowedBarcodeRules { get; }
        /// <summary>
        /// DigitsMin and DigitsMax default to 2 and 32 when the digits row is absent or unreadable.
        /// </summary>
        int DigitsMin { get; }
        int DigitsMax { get; }
    }
}
