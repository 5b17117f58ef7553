/*
 * Parses the scanning ini text into rows, splitting on line breaks and '|', and serves settings by
 * the numeric id in each row's first field, taking the value from the third field. Most properties
 * search the rows again on every read; only the entity name and the barcode rules are cached after
 * their first read. Missing or unparsable entries fall back to defaults: empty strings, 0 barcode
 * flags, 2 and 32 digits, "barcode" as the entity name and None for multi-decode. Folder values
 * lose any trailing separator, and the low-level folder is derived from the problems folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using AutoScan.BarcodeScanningCommon.Enums;

namespace AutoScan.BarcodeScanningCommon
{
    public class AutoscanIniFileReader : IAutoscanIniFileReader
    {
        // Ini id definitions
        private const int ProblemsId = 2;
        private const int DecodedId = 3;
        private const int ScannerIdId = 18;
        private const int FriendlyEntityNameId = 33;
        private const int ScanToId = 8;
        private const int EntityValidationId = 23;
        private const int AutoDuplicateId = 25;
        private const int AliasImagesId = 30;
        private const int DigitsRangeId = 13;
        /// <summary>
        /// Subfolder of the problems folder that is searched for images to decode.
        /// </summary>
        private const string LowLevelSubFolder = "lowlevel";
        private const int BarcodeTypesId = 15;
        /// <summary>
        /// Every row with an id from 200 to 1000 inclusive defines one document type.
        /// </summary>
        private const int LowDocumentTypeId = 200;
        private const int HighDocumentTypeId = 1000;

        private string[] allowedBarcodeRules;
        /// <summary>
        /// Starts empty, so the parameterless constructor gives a reader whose every lookup returns
        /// its default.
        /// </summary>
        private string[][] _content = new string[0][];
        private string entityName = string.Empty;
        
        public AutoscanIniFileReader() { }

        private string[][] IniContentFromStr(string content)
        {
            // Converts file contents to rows
            var lines = content.Replace( "\r", string.Empty).Split('\n');
            // Carriage returns are stripped first so that CRLF and LF files split the same way; a
            // trailing newline leaves a one-field empty row whose id reads as -1.
            var mapped = lines.Select(r => r.Split('|'));
            return mapped.ToArray();
        }

        private Int32 IdForRow(string[] row)
        {
            if (row.Length < 1)
                return -1;

            // A row whose first field is not an integer gets -1 and matches no setting.
            return Int32.TryParse(row[0], out int id) ? id : -1;
        }

        private string[] RowById(int id)
        {
            // When ids repeat, the first row wins; an unknown id gives an empty row and so an
            // empty value.
            string[] rowMatched = this._content.Where(r => IdForRow(r) == id).FirstOrDefault();
            return rowMatched == null ? Array.Empty<string>() : rowMatched;
        }
        
        private string ValueForRow(string[] row)
        {
            // Fields after the third are ignored, so a value containing '|' is cut at that
            // character; "8|x|C:\in\*.tif" yields "C:\in\*.tif".
            if (row.Length < 3)
                return string.Empty;
            return row[2];
        }
		
        private string ValueForRowId(int id)
        {
            return ValueForRow( RowById( id ) );
        }

        /// <summary>
        /// Create reader for ini file contents
        /// </summary>
        public AutoscanIniFileReader(String content)
        {
            _content = IniContentFromStr(content);
        }
        
        /// <summary>
        /// Create IniFileReader for stream with contenst taken fromm ini file
        /// </summary>
        public AutoscanIniFileReader(Stream contentStream)
        {
            _content = IniContentFromStr( new StreamReader( contentStream ).ReadToEnd() );
        }

        /// <summary>
        /// Scanned files destination
        /// </summary>
        public string ScanToFolder
        {
            get
            {
                // For "C:\in\*.tif" the folder is "C:\in", and ScanToFileSearchStr is "*.tif".
                var scanToValue = ValueForRowId(ScanToId);
                return scanToValue == null 
                    ? string.Empty 
                    : DirectoryNameFromStr(Path.GetDirectoryName(scanToValue));
            }
        }
        public string ScanToFileSearchStr
        {
            get
            {
                return Path.GetFileName(ValueForRowId(ScanToId));
            }
        }

        public string ProblemsFolder => FolderFromId(ProblemsId);

        public string LowLevelFolder => GetLowLevelFolder();
        
        private string GetLowLevelFolder()
        {
            string problemsFolder = ProblemsFolder;
            // Without this check, an empty problems folder would give the bare relative path
            // "lowlevel".
            return problemsFolder.Equals(string.Empty) 
                ? string.Empty 
                : Path.Combine(problemsFolder, LowLevelSubFolder);
        }
        
        public string DecodedFolder => FolderFromId(DecodedId);

        public ulong BarcodeTypesCode => GetBarTypesCode();

        
        /// <summary>
        /// Built lazily, so each enumeration scans the rows again and creates new DocDefinition
        /// objects.
        /// </summary>
        public IEnumerable<DocDefinition> DocumentTypes
        {
            get
            {
                return  this._content
                    .Where(r=> IdForRow(r) >= LowDocumentTypeId && IdForRow( r ) <= HighDocumentTypeId)
                    .Select(r => new DocDefinition(ValueForRow(r)));
            }
        }

        public string ScannerId => ValueForRowId(ScannerIdId);

        public string ScanToFileExtn => Path.GetExtension(ScanToFileSearchStr);

        public AutoProcessMultiDecodeType AutoProcessMultiDecode
        {
            get
            {
                // Only the first character is compared with "Y", ignoring case; an empty value
                // yields the default char, so the mode is None. The alias row is read only when
                // auto-duplicate is on, so 25 "Yes" with 30 "n" gives Duplicate.
                bool autoDuplicateFlag = ValueForRowId(AutoDuplicateId).FirstOrDefault().ToString().Equals("Y",StringComparison.InvariantCultureIgnoreCase);
                
                if (!autoDuplicateFlag) 
                    return AutoProcessMultiDecodeType.None;
                return ValueForRowId( AliasImagesId).FirstOrDefault().ToString().Equals("Y",StringComparison.InvariantCultureIgnoreCase)
                    ? AutoProcessMultiDecodeType.Alias
                    : AutoProcessMultiDecodeType.Duplicate; 
            }
        }

        public string FriendlyEntityName
        {
            get
            {
                // Once filled, the cached name is never empty, so the row is read only once.
                if (string.IsNullOrEmpty(entityName))
                {
                    var value = ValueForRowId( FriendlyEntityNameId );
                    entityName = string.IsNullOrEmpty(value) ? "barcode" : value;
                }
                return entityName;
            }
        }

        public IEnumerable<string> AllowedBarcodeRules
        {
            get
            {
                if (allowedBarcodeRules == null)
                {
                    // Rules are separated by ';', so "AB*;12??" gives two rules; the split result
                    // is cached for later reads.
                    var split = ValueForRowId( EntityValidationId )?.Split(';' );
                    allowedBarcodeRules = split == null ? Array.Empty<string>() : split.ToArray();
                }
                return allowedBarcodeRules;
            }
        }

        public Int32 DigitsMin
        {
            get
            {
                // Reads "min,max" from one row: "4, 12" gives 4 and 12, "6" gives 6 and the
                // default 32, and an unparsable part falls back to 2 or 32.
                var digits = ValueForRowId( DigitsRangeId ).Split(',');
                if (digits.Length < 1) return 2;
                return Int32.TryParse( digits[0].Trim(), out int minValue) ? minValue : 2;
            }
        }

        public Int32 DigitsMax
        {
            get
            {
                var digits = ValueForRowId( DigitsRangeId ).Split(',');
                if (digits.Length < 2) return 32;
                return Int32.TryParse( digits[1].Trim(), out int maxValue) ? maxValue : 32;
            }
        }
        
        private ulong GetBarTypesCode()
        {
            var value = ValueForRowId(BarcodeTypesId);
            // Missing or unparsable flags give 0.
            return UInt64.TryParse(value, out ulong num) ? num : 0UL;
        }

        private string FolderFromId(int id)
        {
            string pathFromIni = ValueForRowId( id );
            return DirectoryNameFromStr( pathFromIni );
        }

        /// <summary>
        /// Adding a trailing separator before GetDirectoryName makes both "C:\out" and "C:\out\"
        /// come back as "C:\out" on Windows.
        /// </summary>
        private static string DirectoryNameFromStr( string path )
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            if (!path.EndsWith(Path.DirectorySeparatorChar.ToString())) path = $"{path}{Path.DirectorySeparatorChar}";
            return Path.GetDirectoryName(path) ?? string.Empty;
        }


    }
}
