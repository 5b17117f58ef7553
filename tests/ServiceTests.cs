/*
 * Runs the whole service on a fresh temp folder with the real file system and the loaded
 * recogniser. Each test draws pages into the low-level folder, runs polling passes in the order
 * Program uses, then checks which files reached Decoded or Problems or stayed in place, what the
 * .scn note says and how many errors were logged. Expected names are rebuilt with the file namer
 * from the scan's creation time, scanner "07" and type "A".
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using ASBarcodeLib;
using AutoScan.BarcodeScanningCommon;
using Microsoft.Extensions.Logging;
using Xunit;

namespace AutoScan.Tests
{
    /// <summary>
    /// The engine joined as the service's start joins it, on a temp folder.
    /// </summary>
    public class ServiceTests
    {
        readonly string root = Pages.TempFolder();
        string LowLevel => Path.Combine(root, "problems", "lowlevel");
        string Problems => Path.Combine(root, "problems");
        string Decoded => Path.Combine(root, "decoded");
        /// <summary>
        /// Counts log calls at Error level or above, so tests can assert how many failures were
        /// reported.
        /// </summary>
        readonly ErrorCount log = new ErrorCount();

        class ErrorCount : ILogger<AutoscanBackgroundRecogniser>
        {
            public int Errors;
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (logLevel >= LogLevel.Error) Errors++;
            }
        }

        /// <summary>
        /// Builds the service over a fixed ini: rules "INV*;DOC?????", a range of 4 to 20, scanner
        /// 07, and the single document type A, so every page best-matches A. The two multi-barcode
        /// switches come from the arguments.
        /// </summary>
        IAutoscanBackgroundRecogniser Service(string autoDuplicate = "N", string alias = "N")
        {
            // Creating the low-level folder also creates Problems, because the low-level folder
            // sits inside it.
            Directory.CreateDirectory(LowLevel);
            Directory.CreateDirectory(Decoded);
            var ini = new AutoscanIniFileReader(string.Join("\n",
                $"2|Problems folder|{Problems}",
                $"3|Decoded folder|{Decoded}",
                "8|Scan to|scans/*.png",
                "13|Digits range|4,20",
                "15|Barcode types|0",
                "18|Scanner id|07",
                "23|Validation rules|INV*;DOC?????",
                $"25|Auto duplicate|{autoDuplicate}",
                $"30|Alias images|{alias}",
                "33|Friendly entity name|invoice",
                "200|Document type|A,297"));
            return new AutoscanBackgroundRecogniser(log,
                new FileSystem(), ini, new AsBarcodeDecoder(RecogniserLoader.GetRecogniser()));
        }

        static void Pass(IAutoscanBackgroundRecogniser service)
        {
            foreach (var file in service.ReadyToScan())
                service.DecodeFile(file);
            service.MoveCompletedImages();
            service.MoveFailed();
            service.MoveUnprocessed();
            service.CleanUp();
        }

        string Scan(string name, params string[] codes) => Pages.Save(Pages.Draw(codes), LowLevel, name);

        /// <summary>
        /// Rebuilds the name the service is expected to give, stamped with the saved scan's
        /// creation time.
        /// </summary>
        static string NameFor(string scan, string code) =>
            new AutoScanFileNamer(File.GetCreationTime(scan), "07", "A", ".png").FileNameFor(code);

        /// <summary>
        /// Returns file names only, sorted, so the order on disk does not matter.
        /// </summary>
        string[] Files(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        string[] ScanNote(string name) => File.ReadAllLines(Path.Combine(Problems, name));

        [Fact]
        public void OneAcceptableBarcodeFilesTheImageInDecodedUnderItsName()
        {
            var service = Service();
            var scan = Scan("page.png", "INV0001");
            var expected = NameFor(scan, "INV0001");

            Pass(service);

            Assert.Equal(new[] { expected }, Files(Decoded));
            Assert.Empty(Files(LowLevel));
        }

        [Fact]
        public void SeveralBarcodesGoToProblemsWhenAutoDuplicateIsOff()
        {
            var service = Service();
            Scan("page.png", "INV0001", "INV0002");

            Pass(service);

            // The image and its note move into Problems together, and the note takes the image's
            // base name with the .scn extension.
            Assert.Equal(new[] { "page.png", "page.scn" }, Files(Problems));
            var note = ScanNote("page.scn");
            Assert.Equal("2 invoice numbers found", note[0]);
            // Each kept barcode gets a "type=code" line keyed "All", because the barcode types
            // setting is 0. The lines are sorted because the read order is not fixed.
            Assert.Equal(new[] { "All=INV0001", "All=INV0002" }, note.Skip(1).OrderBy(l => l));
            Assert.Empty(Files(Decoded));
        }

        [Fact]
        public void SeveralBarcodesGiveOneCopyEachWhenAutoDuplicateIsOn()
        {
            var service = Service(autoDuplicate: "Y");
            var scan = Scan("page.png", "INV0001", "DOC12345");
            var expected = new[] { NameFor(scan, "DOC12345"), NameFor(scan, "INV0001") };

            Pass(service);

            // There is one copy per barcode, each named for its own code.
            Assert.Equal(expected, Files(Decoded));
            Assert.Empty(Files(LowLevel));
        }

        [Fact]
        public void ANameTakenInDecodedLeavesTheScanInPlaceAndTheNextPageIsStillFiled()
        {
            var service = Service();
            var taken = NameFor(Scan("taken.png", "INV0001"), "INV0001");
            File.WriteAllText(Path.Combine(Decoded, taken), "earlier");
            var next = NameFor(Scan("next.png", "INV0002"), "INV0002");

            Pass(service);

            // The taken name keeps its old content and the blocked scan stays in the low-level
            // folder, with one error logged, yet the other page is still filed in the same pass.
            Assert.Equal(new[] { next, taken }.OrderBy(n => n), Files(Decoded));
            Assert.Equal("earlier", File.ReadAllText(Path.Combine(Decoded, taken)));
            Assert.Contains("taken.png", Files(LowLevel));
            Assert.Equal(1, log.Errors);
        }

        [Fact]
        public void ACopyNameTakenInDecodedKeepsTheScanWhenAutoDuplicateIsOn()
        {
            var service = Service(autoDuplicate: "Y");
            var scan = Scan("page.png", "INV0001", "DOC12345");
            File.WriteAllText(Path.Combine(Decoded, NameFor(scan, "INV0001")), "earlier");
            File.WriteAllText(Path.Combine(Decoded, NameFor(scan, "DOC12345")), "earlier");

            Pass(service);

            // With both copy names taken, the original scan is not removed.
            Assert.True(File.Exists(scan));
            Assert.Equal(1, log.Errors);
        }

        [Fact]
        public void SeveralBarcodesGiveOneImageAndAnAliasForEachOtherWhenAliasIsOn()
        {
            var service = Service(autoDuplicate: "Y", alias: "Y");
            var scan = Scan("page.png", "INV0001", "INV0002", "INV0003");
            var names = new[] { "INV0001", "INV0002", "INV0003" }.Select(c => NameFor(scan, c)).ToArray();

            Pass(service);

            // Which barcode gets the image is not fixed. Each of the others gets an .asa alias
            // whose text is the image's file name.
            var image = Assert.Single(Files(Decoded), names.Contains);
            var aliases = names.Where(n => n != image).Select(n => Path.ChangeExtension(n, ".asa")).ToArray();
            Assert.Equal(aliases.Append(image).OrderBy(n => n), Files(Decoded));
            Assert.All(aliases, a => Assert.Equal(image, File.ReadAllText(Path.Combine(Decoded, a))));
        }

        [Fact]
        public void BarcodesFailingTheRulesOrTheDigitRangeGoToProblemsNamedInTheNote()
        {
            var service = Service();
            Scan("page.png", "HELLO1", "INV");

            Pass(service);

            Assert.Equal(new[] { "page.png", "page.scn" }, Files(Problems));
            // The note holds only the reason line because no barcode was kept. HELLO1 fails the
            // rules, and INV matches "INV*" but has fewer than the minimum of 4.
            var reason = Assert.Single(ScanNote("page.scn"));
            Assert.StartsWith("No acceptable invoice numbers found. Invalid barcodes found: ", reason);
            Assert.Contains("HELLO1", reason);
            Assert.Contains("INV", reason.Substring(reason.IndexOf(':')));
        }

        [Fact]
        public void ABlankPageCannotBeReadAndGoesToProblemsWithTheReason()
        {
            var service = Service();
            Pages.Save(Pages.Draw(), LowLevel, "blank.png");

            Pass(service);

            Assert.Equal(new[] { "blank.png", "blank.scn" }, Files(Problems));
            Assert.Equal(new[] { "No acceptable barcode barcodes found." }, ScanNote("blank.scn"));
            // A second pass over the now empty low-level folder logs no error either.
            Pass(service);
            Assert.Equal(0, log.Errors);
        }

        [Fact]
        public void ARotationAngleInTheNameTurnsThePageBackBeforeReading()
        {
            var service = Service();
            var page = Pages.Draw("INV0090");
            page.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
            // The page is saved turned by 270 degrees with "[90]" in its name. The service turns
            // it back and files it as if it were upright.
            var expected = NameFor(Pages.Save(page, LowLevel, "page[90].png"), "INV0090");

            Pass(service);

            Assert.Equal(new[] { expected }, Files(Decoded));
        }
    }
}
