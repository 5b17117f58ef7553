using AutoScan.BarcodeScanningCommon.Enums;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AutoScan.BarcodeScanningCommon;
using Spire.Barcode;
using AutoScan.Plugin.Spire4;

namespace ASBarcodeLib {
  /// <summary>
  /// Rectangles here follow System.Drawing: X/Y are the left/top corner, and a region with zero
  /// width means the whole page.
  /// </summary>
  public static class Spire4Recogniser {
    /// <summary>
    /// Only bits 31 to 28 are read; any other bits are ignored. If none of these four is set the
    /// result is null, not an empty list, and null means every barcode type is scanned.
    /// </summary>
    public static IEnumerable<BarCodeType> BarcodeTypesFromBCEX(ulong BarcodeOptions) {
      var list = new List<BarCodeType>();
      if ((BarcodeOptions & 0x80000000) != 0) list.Add(BarCodeType.Codabar);
      if ((BarcodeOptions & 0x40000000) != 0) list.Add(BarCodeType.Code39);
      // One flag turns on two types, so the result can hold more entries than flags set.
      if ((BarcodeOptions & 0x20000000) != 0) {
        list.Add(BarCodeType.Code25);
        list.Add(BarCodeType.Interleaved25);
      }
      if ((BarcodeOptions & 0x10000000) != 0) list.Add(BarCodeType.Code128);
      return list.Count > 0 ? list : null;
    }
    enum ResponseCodes { Ok, FileNotFound, DimensionsBeyondImageRange, NoBarcodesFound, BarcodeException }
    static string Fail(ResponseCodes code, string message) => string.Format("ERR: {0}\r\n{1}", code, message);
    static string OK(string content) => "OK : 0\r\n" + content;


    /// <summary>Creates a path to a folder <c>new Guid().ToString()</c> in the systems <c>temp</c> folder.</summary>
    /// <returns>result path (it has not been created yet)</returns>
    public static string DecoderPath() {
      // The folder is picked once per process and reused by later calls; it is not created here.
      if (string.IsNullOrEmpty(tempFolder)) { // ensure only on-init
        tempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      }
      return tempFolder;
    }
    public static string SupportedExtns() {
      var extns = "";
      // Lists the first five SuportedFileExtns values by number, so the enum must keep at least
      // five members in this order.
      for (int i = 0; i < 5; i++) {
        string item = ((SuportedFileExtns)i).ToString();
        extns += i > 0 ? "\r\n" + item : item;
      }
      return extns;
    }
    public static string SupportedBarcodeTypes() {
      var types = "";
      bool first = true;
      // Numbers with no named BarCodeType member format as the bare number, so they are skipped.
      // Output looks like "0=Name" lines.
      for (int i = 0; i <= 24; i++) {
        string item = ((BarCodeType)i).ToString();
        if (item.Equals(i.ToString())) continue;
        var val = string.Format("{0}={1}", i, item);
        types += first ? val : "\r\n" + val;
        first = false;
      }
      return types;
    }

    static string tempFolder = string.Empty;
    static string LastDecodeResult = string.Empty;
    /// <summary>
    /// Given the specified file id, page number and external decoded location - will attempt to decode the specified barcodes
    /// within the registered temp folder.
    /// </summary>
    /// <param name="barcodeTypes"></param>
    /// <param name="fileId"></param>
    /// <param name="extnId"></param>
    /// <param name="top"></param>
    /// <param name="left"></param>
    /// <param name="width"></param>
    /// <param name="height"></param>
    /// <param name="pageNo"></param>
    /// <returns></returns>
    public static string ExternalDecode(ulong barcodeTypes, int fileId, int extnId, int top, int left, int width, int height, int pageNo) {
      // The extension is the enum name for extnId. If extnId has no member, the number itself
      // becomes the extension, for example "12.7".
      var filename = Path.Combine(tempFolder, string.Format("{0}.{1}", fileId, (SuportedFileExtns)extnId));
      int docHeight = 0;
      // pageNo goes only into the result-file name, and the page decoded is always 0.
      LastDecodeResult = Decode(filename, left, top, width, height, ref docHeight, barcodeTypes, pageNo, 0, false);
      // result.txt is overwritten on every call, so it holds only the latest result.
      File.WriteAllText(Path.Combine(tempFolder, "result.txt"), LastDecodeResult);
      return LastDecodeResult;
    }
    static void log(string msg) {
    }

    /// <summary>
    /// Decodes the barcode found within the specified region of the image at the barcode location.
    /// </summary>
    /// <param name="filename">name of file to decode</param>
    /// <param name="left">left of barcode region in file</param>
    /// <param name="top">top of barcode region in file</param>
    /// <param name="width">width of barcode region in file</param>
    /// <param name="height">height of barcode region in file</param>
    /// <param name="pageNumber">page number of barcode in file</param>
    /// <param name="rotationAngle">Declares a rotation 0=natural 90=Landscape</param>
    /// <param name="outputResultFile">if true, will also save the output results to the same directory as the Decode path</param>
    /// <returns>"OK : 0" followed by one line per decoded barcode type, or "ERR: " followed by the response code and message</returns>
    public static string Decode(string filename,
                                int left, int top, int width, int height,
                                ref int docHeight,
                                ulong barcodeTypes = 0UL, int pageNumber = 0, int rotationAngle = 0, bool outputResultFile = false) {
      var response = "";
      // A missing file returns FileNotFound instead of throwing. Exceptions from decoding become
      // BarcodeException text, so callers always get a string back.
      if (File.Exists(filename)) {
        try {
          var region = new Rectangle(left, top, width, height);
          // Page 0 is always decoded here; pageNumber is used only for the result file name.
          var barcodes = DecodeImage(filename, 0, region, ref rotationAngle, ref docHeight, BarcodeTypesFromBCEX(barcodeTypes));
          if (barcodes==null || barcodes.Count == 0) {
            response = Fail(ResponseCodes.NoBarcodesFound, "No barcodes recognized in '" + filename + "'");
          } else {
            // One line per type: "Type=code,code".
            var rs = string.Join("\r\n", barcodes.Select(b => b.Key + "=" + string.Join(",", b.Value)));
            response = OK(rs);
          }
        } catch (Exception ex) {
          response = "File:" + filename + " raised exception " + ex.Message;
          log(response);
          response = Fail(ResponseCodes.BarcodeException, response);
        }
      } else {
        response = "File <'" + filename + "'> does not exist";
        response = Fail(ResponseCodes.FileNotFound, response);
      }
      // The result file is written for both success and failure.
      if (outputResultFile) OutputResult(filename, pageNumber, response);
      return response;
    }
    /// <summary>
    /// Swaps the axes of the region for a page turned 90 degrees. For example, (10,20,100,30)
    /// becomes (20,10,30,100).
    /// </summary>
    static Rectangle TransposeOrientation(Rectangle region) => new Rectangle() { X = region.Top, Y = region.Left, Width = region.Height, Height = region.Width };
    static bool RegionOutsideImageBounds(int width, int height, Rectangle region, bool rotated) {
      var imregion = TransposeOrientation(region);
      if (!rotated)
        imregion = region;
      // Only the right and bottom edges are checked; negative X or Y values pass.
      return (width < (imregion.Left + imregion.Width) || height < (imregion.Top + imregion.Height));
    }
    /// <summary>
    /// Provide abstract alternative to the Decode executable
    /// </summary>
    /// <param name="filename"></param>
    /// <param name="region"></param>
    /// <param name="rotationAngle"></param>
    /// <param name="barcodeTypes"></param>
    /// <returns></returns>
    public static Dictionary<string, string[]> DecodeImage(string filename, int pageNo, Rectangle region, ref int rotationAngle, ref int height, IEnumerable<BarCodeType> barcodeTypes = null) {
      using (var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
        var trimmedName = AutoScanFileNamer.TrimmedName(filename, pageNo);
        return DecodeImage(fileStream, pageNo, region, ref rotationAngle, ref height, trimmedName, barcodeTypes);
      }
    }

    public static Dictionary<string, string[]> DecodeImage(Stream stream, int pageNo, Rectangle region, ref int rotationAngle, ref int height, string trimmedName, IEnumerable<BarCodeType> barcodeTypes = null) {
      // Negative sizes are made positive, but X and Y are not moved, so the region grows from the
      // same corner.
      region.Width = Math.Abs(region.Width);
      region.Height = Math.Abs(region.Height);
      Dictionary<string, string[]> barcodes = null;
      using var scanImage = Image.FromStream(stream);
      var frameCount = scanImage.GetFrameCount(FrameDimension.Page);
      // If pageNo is beyond the frame count, the method returns null and no scan or TIFF happens.
      if (frameCount > pageNo) {
        scanImage.SelectActiveFrame(FrameDimension.Page, pageNo);
        Bitmap image;
        // The copy keeps the DPI of the frame, which is needed for the millimetre height worked
        // out below.
        using (var bitmap = new Bitmap(scanImage)) {
          bitmap.SetResolution(scanImage.HorizontalResolution, scanImage.VerticalResolution);
          // 8 is the most non-white pixels a border row or column may hold while still counting as
          // blank.
          image = EdgeTrimmer.TrimAllEdges(bitmap, 8);
        }
        try {
          // Any angle not listed, such as 0 or 45, leaves the image unrotated.
          switch (rotationAngle) {
            case 90: case -270: image.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
            case 180: case -180: image.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            case 270: case -90: image.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
          }
          // Height is worked out after trimming and rotation. For example, 3300 px at 300 dpi
          // gives 25.4 × 11 = 279 mm.
          height = Convert.ToInt32(25.4f * (image.Height / image.VerticalResolution));
          using (var memStream = new MemoryStream()) {
            // The region is taken on the image as trimmed and turned above.
            SelectRegion(image, memStream, region, false);
            barcodes = ScanForBarcodes(barcodeTypes, memStream);
          }
          // The trimmed TIFF is saved only when a non-empty name is given and a barcode was found;
          // only types with hits get a key.
          if (barcodes.Count > 0 && !string.IsNullOrWhiteSpace(trimmedName)) {
            // The compression is chosen from the source format, not from the trimmed copy.
            EdgeTrimmer.SaveAsTiff(image, trimmedName, GetCompressionValue(scanImage.PixelFormat));
          }
        } finally {
          image.Dispose();
        }
      }
      return barcodes;
    }
    static long GetCompressionValue(PixelFormat format) {
      switch (format) {
        // 1bit, 16bit greyscale
        case PixelFormat.Format1bppIndexed:
        case PixelFormat.Format16bppGrayScale:
          return (long)EncoderValue.CompressionCCITT4; // Group 4 fax encoding
        default:
          return (long)EncoderValue.CompressionLZW;
      }
    }

    /// <summary>
    /// When rotated, the region is given in page-turned coordinates and is turned back before
    /// cropping.
    /// </summary>
    static void SelectRegion(Image scanImage, MemoryStream memStream, Rectangle region, bool rotated) {
      if (RegionOutsideImageBounds(scanImage.Width, scanImage.Height, region, rotated))
        throw new ArgumentOutOfRangeException("Specified Region is outside of image bounds");
      if (rotated)
        region = TransposeOrientation(region);
      if (region.Width == 0) {
        scanImage.Save(memStream, ImageFormat.Bmp);
      } else {
        using (var wholeImage = new Bitmap(scanImage))
        using (var croppedImage = CropBitmap(wholeImage, region)) {
          // CropBitmap returns a new bitmap, and that bitmap is what the region rule applies to.
          if (rotated)
            croppedImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
          croppedImage.Save(memStream, ImageFormat.Bmp);
        }
      }
    }
    static Dictionary<string, string[]> ScanForBarcodes(IEnumerable<BarCodeType> barcodeTypes, Stream bmp) {
      var barcodes = new Dictionary<string, string[]>();
      if (barcodeTypes == null) {
        // Each scan reads the same stream from its start.
        bmp.Position = 0;
        var b = BarcodeScanner.Scan(bmp);
        if (b.Length > 0) barcodes.Add("All", b);
      } else
        foreach (var barcodeType in barcodeTypes) {
          bmp.Position = 0;
          var b = BarcodeScanner.Scan(bmp, barcodeType, false);
          // Type names are used as keys, so each type is listed only once.
          if (b.Length > 0) barcodes.Add(barcodeType.ToString(), b);
        }
      return barcodes;
    }
    public static Bitmap CropBitmap(Bitmap sourceBitmap, Rectangle cropRegion) {
      var bitmap = new Bitmap(cropRegion.Width, cropRegion.Height);
      using (var g = Graphics.FromImage(bitmap)) {
        g.DrawImage(sourceBitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height), cropRegion, GraphicsUnit.Pixel);
      }
      return bitmap;
    }
    static void OutputResult(string filename, int pageNumber, string barcodestr) {
      var outputFile = filename + string.Format("-{0}.bc", pageNumber);
      File.WriteAllText(outputFile, barcodestr);
    }
    static Stream AsStream(this Bitmap bmp) {
      var rv = new MemoryStream();
      bmp.Save(rv, ImageFormat.Bmp);
      rv.Position = 0;
      return rv;
    }
    public static Bitmap TrimEdges(Bitmap source, int threshold) {
      var top = 0;
      var bottom = source.Height - 1;
      var left = 0;
      var right = source.Width - 1;

      // Returns true for dark pixels (average below 250).
      bool isDark(Color c) => (c.R + c.G + c.B) / 3 < 250;

      var found = false;
      for (int y = 0; y < source.Height && !found; y++) {
        var black = 0;
        for (int x = 0; x < source.Width; x++) {
          if (isDark(source.GetPixel(x, y))) {
            black++;
            // An edge needs more than threshold dark pixels in a row, with no light pixel between
            // them.
            if (black > threshold) {
              top = y;
              found = true;
              break;
            }
          } else
            black = 0;
        }
      }
      found = false;
      // The scan stops at top, so bottom is never above top.
      for (int y = source.Height - 1; y >= top && !found; y--) {
        var black = 0;
        for (int x = 0; x < source.Width; x++) {
          if (isDark(source.GetPixel(x, y))) {
            black++;
            if (black > threshold) {
              bottom = y;
              found = true;
              break;
            }
          } else
            black = 0;
        }
      }
      found = false;
      for (int x = 0; x < source.Width && !found; x++) {
        var black = 0;
        for (int y = top; y <= bottom; y++) {
          if (isDark(source.GetPixel(x, y))) {
            black++;
            if (black > threshold) {
              left = x;
              found = true;
              break;
            }
          } else
            black = 0;
        }
      }
      found = false;
      for (int x = source.Width - 1; x >= left && !found; x--) {
        var black = 0;
        for (int y = top; y <= bottom; y++) {
          if (isDark(source.GetPixel(x, y))) {
            black++;
            if (black > threshold) {
              right = x;
              found = true;
              break;
            }
          } else
            black = 0;
        }
      }
      // If no edge is found, the defaults keep the full image.
      var cropRegion = new Rectangle(left, top, (right - left) + 1, (bottom - top) + 1);
      var bitmap = new Bitmap(cropRegion.Width, cropRegion.Height);
      bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
      using (var g = Graphics.FromImage(bitmap)) {
        g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), cropRegion, GraphicsUnit.Pixel);
      }
      return bitmap;
    }
  }
}
