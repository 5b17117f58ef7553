/*
 * Builds the names of files written for decoded scans: barcode, a tilde, document type, scanner
 * id, a hex time stamp and the extension, plus the related .asa and per-page .trimmed names. The
 * stamp is the number of milliseconds since midnight of FileTime, taken from its day count since
 * BaseDelphiDateTime, so the same time on different days gives the same stamp. For example,
 * barcode "12345", type "INV", scanner "S1", ".tif" and 12:00 give a day fraction of 0.5, then
 * 43,200,000 ms, hex 2932e00, and the name "12345~INVS12932e00.tif".
 */
using System;
using System.IO;

namespace AutoScan.BarcodeScanningCommon
{
    public class AutoScanFileNamer : IAutoScanFileNamer
    {
        const string template = "{0}~{1}{2}{3}{4}";

        public static DateTime BaseDelphiDateTime = new DateTime(1899, 12, 30);

        /// <summary>
        /// Keeps the directory and replaces only the last extension, so "C:\ll\scan.tif" with page
        /// 2 gives "C:\ll\scan.2.trimmed".
        /// </summary>
        public static string TrimmedName(string fileName, int pageNo)
        {
            return Path.ChangeExtension( fileName, $".{pageNo}.trimmed" );
        }
        
        public static double ConvertToDelphiDateTime(DateTime date)
        {
            return ( date - BaseDelphiDateTime).TotalDays;
        }
        
        private string dottedFileExtn = string.Empty;

        public AutoScanFileNamer(DateTime fileTime, string scannerId, string documentType, string fileExtn)
        {
            FileTime = fileTime;
            ScannerId = scannerId;
            DocumentType = documentType;
            FileExtn = fileExtn;
        }

        public string ScannerId { get; set; }
        public string DocumentType { get; set; }

        private string FileStamp
        {
            get
            {
                if (string.IsNullOrEmpty(FileExtn)) throw new MissingFieldException("File extn not specified");
                // An unset time yields a fixed stamp of ten zeros instead of a computed one.
                if (FileTime == DateTime.MinValue) return "0000000000";
				
                var delphiDateTime = ConvertToDelphiDateTime(FileTime);
                // Subtracting the floor keeps only the fraction of the day, and multiplying by
                // 8.64E7 turns it into whole milliseconds, written as lowercase hex with no
                // padding.
                return ((Int32)Math.Floor(8.64E7 * (delphiDateTime - Math.Floor(delphiDateTime)))).ToString("x");
            }
        }

        public DateTime FileTime { get; set; }

        public string FileExtn
        {
            get => dottedFileExtn;
            // Adds a leading dot when it is missing, so "tif" and ".tif" both store ".tif".
            set => dottedFileExtn = value.StartsWith(".") ? value : "." + value;
        }
		
        public string FileNameFor(string barCode)
        {
            return string.Format(template, 
                barCode, 
                DocumentType, 
                ScannerId, 
                FileStamp, 
                FileExtn);
        }

        public string AsaNameFor(string barCode)
        {
            return Path.ChangeExtension(FileNameFor(barCode),".asa");
        }
        
    }
}
