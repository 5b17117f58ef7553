using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace AutoScan.Plugin.Spire4 {
  class EdgeTrimmer {

    // Entry point: trims edges and returns the new bitmap
    public static Bitmap TrimAllEdges(Bitmap source, int threshold) {
      (int top, int bottom, int left, int right) = FindEdges(source, threshold);
      return TrimImage(source, top, bottom, left, right);
    }

    // Finds the edges for all four directions
    private static (int top, int bottom, int left, int right) FindEdges(Bitmap source, int threshold) {
      // Helper to determine if a color is dark enough to count as content
      bool IsDark(Color c) => ((c.R + c.G + c.B) / 3) < 250;

      // Find top edge by scanning each row
      int top = FindEdge(threshold, source.Height, y => GetRowPixels(source, y), IsDark);

      // Find bottom edge by scanning each row from the bottom up
      int bottom = source.Height - 1 - FindEdge(threshold, source.Height,
        y => GetRowPixels(source, source.Height - 1 - y), IsDark);

      // Find left edge by scanning each column
      int left = FindEdge(threshold, source.Width, x => GetColumnPixels(source, x), IsDark);

      // Find right edge by scanning each column from the right
      int right = source.Width - 1 - FindEdge(threshold, source.Width,
        x => GetColumnPixels(source, source.Width - 1 - x), IsDark);

      return (top, bottom, left, right);
    }

    // Generic function to find something by iterating until the threshold is exceeded
    private static int FindEdge(int threshold, int count, Func<int, Color[]> getPixels, Func<Color, bool> isOnPixel) {
      // If no row or column passes the threshold, 0 is returned and the image is kept whole.
      int position = 0;

      while (position < count) {
        Color[] pixels = getPixels(position);
        // Counts all dark pixels in the line, not a consecutive run as in TrimEdges.
        int matchingPixels = pixels.Count(isOnPixel);

        if (matchingPixels > threshold) {
          return position;
        }

        position++;
      }
      return 0;
    }

    // Retrieves the pixels from the row, from left to right
    private static Color[] GetRowPixels(Bitmap source, int y) {
      var pixels = new Color[source.Width];

      for (int x = 0; x < source.Width; x++) {
        pixels[x] = source.GetPixel(x, y);
      }

      return pixels;
    }

    // Retrieves the pixels from a column, from top to bottom
    private static Color[] GetColumnPixels(Bitmap source, int x) {
      var pixels = new Color[source.Height];

      for (int y = 0; y < source.Height; y++) {
        pixels[y] = source.GetPixel(x, y);
      }

      return pixels;
    }

    // Trims the image using the provided boundaries
    private static Bitmap TrimImage(Bitmap source, int top, int bottom, int left, int right) {
      var cropRegion = new Rectangle(left, top, right - left + 1, bottom - top + 1);
      // Keeping the source pixel format lets the compression choice still apply.
      // Graphics.FromImage throws for indexed formats.
      var bitmap = new Bitmap(cropRegion.Width, cropRegion.Height, source.PixelFormat);
      bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);

      using (var g = Graphics.FromImage(bitmap)) {
        g.DrawImage(source, new Rectangle(0, 0, bitmap.Width, bitmap.Height), cropRegion, GraphicsUnit.Pixel);
      }

      return bitmap;
    }

    public static void SaveAsTiff(Bitmap bitmap, string outputPath, long compressionValue) {
      var tiffEncoder = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.MimeType == "image/tiff");
      var parms = new EncoderParameters(1);
      // The compression value is passed as a long, which the TIFF encoder expects: 2 for LZW and 4
      // for CCITT4.
      parms.Param[0] = new EncoderParameter(Encoder.Compression, compressionValue);
      bitmap.Save(outputPath, tiffEncoder, parms);
    }
  }
}
