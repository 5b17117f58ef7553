using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;

namespace AutoScan.BarcodeScanningCommon
{
    /// <summary>
    /// The .scn note beside an image in the problems folder: the reason on the first line, then a
    /// line "type=code" for each barcode kept.
    /// </summary>
    public class ScanResultText
    {
        private readonly IFileSystem fileSystem;
        private readonly string path;
        private readonly List<string> lines = new List<string>();

        public ScanResultText(IFileSystem fileSystem, string path)
        {
            this.fileSystem = fileSystem;
            this.path = path;
        }

        public void FromResponse(Dictionary<string, string[]> barcodes, string reason)
        {
            lines.Clear();
            lines.Add(reason.Trim());
            lines.AddRange(barcodes.SelectMany(b => b.Value.Select(code => $"{b.Key}={code}")));
        }

        public void Write()
        {
            fileSystem.File.WriteAllLines(path, lines);
        }

        public static void WriteFailed(IFileSystem fileSystem, string path, string reason)
        {
            var result = new ScanResultText(fileSystem, path);
            result.FromResponse(new Dictionary<string, string[]>(), reason);
            result.Write();
        }
    }
}
