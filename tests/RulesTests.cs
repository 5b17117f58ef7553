/*
 * Unit tests on the ini reader, document-type matching, file naming and barcode rule matching, all
 * built from in-memory ini text made of "id|label|value" rows.
 */
using System;
using System.IO;
using System.Linq;
using AutoScan.BarcodeScanningCommon;
using AutoScan.BarcodeScanningCommon.Enums;
using Xunit;

namespace AutoScan.Tests
{
    /// <summary>
    /// The settings, naming and matching rules that the service rests on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// Rows are joined with CRLF here and with LF in ServiceTests, and the reader takes both.
        /// </summary>
        static AutoscanIniFileReader Ini(params string[] rows) => new AutoscanIniFileReader(string.Join("\r\n", rows));

        [Fact]
        public void IniReaderGivesTheFoldersAndTheLowLevelFolderInsideProblems()
        {
            var ini = Ini("2|Problems|/data/problems/", "3|Decoded|/data/decoded", "8|Scan to|/data/scans/*.tif");

            // A trailing slash on the folder is dropped. The low-level folder is "lowlevel" inside
            // Problems, and it is empty when there is no problems row.
            Assert.Equal("/data/problems", ini.ProblemsFolder);
            Assert.Equal("/data/decoded", ini.DecodedFolder);
            Assert.Equal(Path.Combine("/data/problems", "lowlevel"), ini.LowLevelFolder);
            // Only the file-name part of the scan-to path is kept as the search pattern.
            Assert.Equal("*.tif", ini.ScanToFileSearchStr);
            Assert.Equal(string.Empty, Ini("3|Decoded|/data/decoded").LowLevelFolder);
        }

        /// <summary>
        /// The range comes only from row 13. A lone value sets just the minimum, and unreadable
        /// values leave both defaults of 2 and 32.
        /// </summary>
        [Theory]
        [InlineData("13|Digits|5, 9", 5, 9)]
        [InlineData("13|Digits|7", 7, 32)]
        [InlineData("13|Digits|x,y", 2, 32)]
        [InlineData("14|Other|5,9", 2, 32)]
        public void IniReaderReadsTheDigitRangeWithItsDefaults(string row, int min, int max)
        {
            var ini = Ini(row);

            Assert.Equal(min, ini.DigitsMin);
            Assert.Equal(max, ini.DigitsMax);
        }

        [Theory]
        [InlineData("N", "Y", AutoProcessMultiDecodeType.None)]
        [InlineData("y", "N", AutoProcessMultiDecodeType.Duplicate)]
        [InlineData("Y", "Yes", AutoProcessMultiDecodeType.Alias)]
        public void IniReaderAliasesOnlyWhenDuplicationIsOn(string duplicate, string alias, AutoProcessMultiDecodeType expected)
        {
            // Alias mode needs duplication on. A lower-case "y" turns duplication on, and "Yes"
            // counts as yes for the alias.
            Assert.Equal(expected, Ini("25|Dup|" + duplicate, "30|Alias|" + alias).AutoProcessMultiDecode);
        }

        [Fact]
        public void IniReaderTakesDocumentTypesFromIds200To1000AndTheNearestHeightWins()
        {
            // Ids 199 and 1001 fall outside the inclusive range of 200 to 1000, so they are
            // dropped.
            var types = Ini("199|x|X,100", "200|a|A,297", "500|l|L,279", "1000|s|S,140", "1001|y|Y,150").DocumentTypes.ToList();

            Assert.Equal(new[] { "A", "L", "S" }, types.Select(t => t.Code));
            // 285 is 6 from L's 279 and 12 from A's 297, so L wins. 20 lies nearest S's 140, and
            // with no types at all the match is empty.
            Assert.Equal("L", types.BestMatch(285));
            Assert.Equal("S", types.BestMatch(20));
            Assert.Equal(string.Empty, Ini().DocumentTypes.BestMatch(297));
        }

        [Fact]
        public void FileNamerJoinsBarcodeDocumentTypeScannerAndTimeStamp()
        {
            var namer = new AutoScanFileNamer(new DateTime(2026, 1, 2, 12, 0, 0), "07", "A", "tif");

            Assert.Equal("INV0001~A072932e00.tif", namer.FileNameFor("INV0001"));
            Assert.Equal("INV0001~A072932e00.asa", namer.AsaNameFor("INV0001"));
            // The extension is taken with or without its dot, and an empty scanner and type leave
            // only the "~" and the stamp.
            Assert.Equal("B~0000000000.png", new AutoScanFileNamer(DateTime.MinValue, "", "", ".png").FileNameFor("B"));
        }

        [Theory]
        [InlineData("INV?", "inv1", true)]
        [InlineData("INV*", "INV", true)]
        [InlineData("INV*", "XINV1", false)]
        [InlineData("A.B", "AB", true)]
        [InlineData("A.B", "AXXB", false)]
        [InlineData("A+B", "AAB", false)]
        public void MatchBarcodeUtilityAppliesWildcardsToTheWholeBarcode(string rule, string barcode, bool matches)
        {
            // The list starts with "NONE", yet the later rule still decides the match. "?" and "*"
            // apply to the whole barcode and ignore case, and "." and "+" do not act as they do in
            // a regex.
            Assert.Equal(matches, MatchBarcodeUtility.Matches(barcode, new[] { "NONE", rule }));
        }

        [Fact]
        public void MatchBarcodeUtilityRejectsEverythingWithoutRules()
        {
            Assert.False(MatchBarcodeUtility.Matches("INV1", new string[0]));
        }
    }
}
