/*
 * Holds a decoder's result: barcode values grouped under string keys, page size in millimetres,
 * page number and rotation. BarcodeCount and AllBarcodes treat a response whose Ok is false as
 * empty, while BarcodeList does not check Ok.
 */
using System.Linq;
using System.Collections.Generic;

namespace AutoScan.BarcodeScanningCommon
{
    public class BarcodeDecodeResponse : IBarcodeDecodeResponse
    {
        public string FileName { get; set; } = string.Empty;
        public bool Ok { get; set; } = false;
        public int RotationAngle { get; set; } = 0;
        
        public string ErrorMessage { get; set; } = string.Empty;
        public Dictionary<string, string[]> Barcodes {get; set;} = new Dictionary<string, string[]>();

        public int WidthMM {get; set;}
        public int HeightMM {get; set;}

        /// <summary>
        /// Counts keys rather than values, so {"k": ["1", "2"]} gives 1.
        /// </summary>
        public int BarcodeCount
        {
            get
            {
                if (!Ok) return 0;
                return Barcodes.Count;
            }
        }

        public IEnumerable<string> BarcodeList => Barcodes.Values.SelectMany(b => b);

        /// <summary>
        /// Joins every value across all keys with commas: {"a": ["1", "2"], "b": ["3"]} gives
        /// "1,2,3".
        /// </summary>
        public string AllBarcodes
        {
            get
            {
                if (!Ok) return string.Empty;
                var allValues = Barcodes.Values.Select(b => string.Join(",", b)).ToArray();
                return string.Join(",", allValues);
            }
        }

        public int PageNo { get; set; }
    }
}
