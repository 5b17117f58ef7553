/*
 * Adapts the recogniser interface to Spire4Recogniser. Both DecodeImage overloads funnel into
 * DecodeBarcodes, which converts the region and flag bits and decodes from either a file path or a
 * stream. It then packs the barcode dictionary, page, height in millimetres and rotation flag into
 * a BarcodeDecodeResponse. Any exception during decoding comes back as a response with Ok false
 * and the exception message.
 */
using System.IO;
using System.Drawing;
using AutoScan.BarcodeScanningCommon;
using Spire.Barcode;
using System.Linq;
using System.Collections.Generic;
using ASBarcodeLib;

namespace AutoScan.Plugin.Spire4 {
  public class Spire4RecogniserFactory : IRecognizer {
    public BarcodeDecodeResponse DecodeImage(string fileName, int pageNo, ImageRegion region, int rotationAngle, ulong BarcodeFlags) {
      return DecodeBarcodes(pageNo, region, rotationAngle, BarcodeFlags, fileName: fileName);
    }

    public BarcodeDecodeResponse DecodeImage(Stream fileStream, int pageNo, ImageRegion region, int rotationAngle, ulong BarcodeFlags) {
      return DecodeBarcodes(pageNo, region, rotationAngle, BarcodeFlags, imageStream: fileStream);
    }

    BarcodeDecodeResponse DecodeBarcodes(int pageNo, ImageRegion region, int rotationAngle, ulong BarcodeFlags, string fileName = "", Stream imageStream = null) {
      TranslateToLocal(region, rotationAngle, BarcodeFlags, out bool rotated, out Rectangle localRegion, out var barcodeTypes);
      try {
        int docHeight = 0;
        Dictionary<string, string[]> decodes = null;
        if (imageStream==null)
          decodes = Spire4Recogniser.DecodeImage(fileName, pageNo, localRegion, ref rotationAngle, ref docHeight, barcodeTypes);
        else {
          // An empty name means no trimmed TIFF is saved for stream input.
          var trimmedName = "";
          decodes = Spire4Recogniser.DecodeImage(imageStream, pageNo, localRegion, ref rotationAngle, ref docHeight, trimmedName, barcodeTypes);
        }
        // decodes is null when pageNo is not below the image's frame count, which yields Ok false.
        var result = DecodedResult(rotated, decodes);
        result.PageNo = pageNo;
        result.HeightMM = docHeight;
        if (imageStream==null)
          result.FileName = fileName;
        return result;
      } catch (System.Exception e) {
        return new BarcodeDecodeResponse() { ErrorMessage = e.Message, Ok = false };
      }
    }
    static BarcodeDecodeResponse DecodedResult(bool rotated, Dictionary<string, string[]> decodes) {
      var result = new BarcodeDecodeResponse();
      // Ok is true when any type key exists; only types that found a barcode have one.
      result.Ok = (decodes != null && decodes.Any());
      result.Barcodes = decodes;
      result.RotationAngle = (rotated ? 90 : 0);
      return result;
    }

    static void TranslateToLocal(ImageRegion region, int rotationAngle, ulong BarcodeFlags, out bool rotated, out Rectangle localRegion, out IEnumerable<BarCodeType> barcodeTypes) {
      // Only angles strictly between 45 and 135 count as rotated. For example, 90 gives true and a
      // reported RotationAngle of 90, while 180 or 270 gives false and 0.
      rotated = (rotationAngle > 45) && (rotationAngle < 135);
      localRegion = new Rectangle(region.X, region.Y, region.Width, region.Height);
      // Null when no known flag bit is set, which makes the scan try all types under the key All.
      barcodeTypes = Spire4Recogniser.BarcodeTypesFromBCEX(BarcodeFlags);
    }
  }
}
