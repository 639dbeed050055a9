using System.IO;
using JalriVex.Core;

namespace JalriVex.App.Services;

/// <summary>
/// Renders one page of a PDF to an image, using Windows' own engine
/// (Windows.Data.Pdf).
/// </summary>
public static class PdfRaster
{
    public enum As { Jpeg, Png }

    /// <summary>A scanned A4 page at the OCR'er's working density stays well under this.</summary>
    private const long MaxPixels = 80_000_000;

    /// <summary>
    /// Render page <paramref name="page"/> (1-based) to JPEG or PNG bytes.
    /// Null on any failure, including a page whose rasterised size would exceed
    /// <see cref="MaxPixels"/>, where an unbounded allocation would cost the whole process.
    /// </summary>
    public static byte[]? Render(byte[] pdf, int page, double dpi, As format = As.Jpeg, int quality = 85)
    {
        try
        {
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, and the catch turns any failure into null.
            return RenderAsync(pdf, page, dpi, format, quality).GetAwaiter().GetResult();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Render one page as JPEG at the default quality.
    /// </summary>
    public static byte[]? RenderPage(byte[] pdf, int page, double dpi) =>
        Render(pdf, page, dpi);

    private static async Task<byte[]?> RenderAsync(byte[] pdf, int page, double dpi, As format, int quality)
    {
        // WinRT wants a real file — temp writes stay inside this routine, so the caller
        // stays storage-free.
        var tmp = Path.Combine(Path.GetTempPath(), $"telvonor_pdf_{Guid.NewGuid():N}.pdf");
        // The PDF is copied to a uniquely named temp file because the Windows PDF engine loads
        // from a StorageFile; the finally below deletes it on every path.
        await File.WriteAllBytesAsync(tmp, pdf);
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(tmp);
            var doc = await global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            // The page number is 1-based. Zero, a negative number or one past the last page gives
            // null before GetPage is called with an unsigned index.
            if (page < 1 || page > (int)doc.PageCount) return null;

            using var pg = doc.GetPage((uint)(page - 1));
            // Page size is in points (1/72 inch). An A4 page of 595 × 842 pt at 300 dpi becomes
            // 2479 × 3508 px, about 8.7 million pixels. Max(1, …) keeps a zero-sized page at one
            // pixel.
            var w = (uint)Math.Max(1, Math.Round(pg.Size.Width * dpi / 72));
            var h = (uint)Math.Max(1, Math.Round(pg.Size.Height * dpi / 72));
            // Refuse an over-sized page before allocating anything — the MediaBox is read
            // from the PDF, so one file could otherwise name a canvas of terabytes.
            if ((long)w * h > MaxPixels) return null;

            using var ms = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            var opts = new global::Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = w,
                DestinationHeight = h,
                BitmapEncoderId = format == As.Png
                    ? global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId
                    : global::Windows.Graphics.Imaging.BitmapEncoder.JpegEncoderId,
            };
            await pg.RenderToStreamAsync(ms, opts);

            var reader = new global::Windows.Storage.Streams.DataReader(ms.GetInputStreamAt(0));
            // The whole rendered stream is read from position 0. Its size is cast to uint, which
            // the pixel cap keeps within range for any real encoding.
            await reader.LoadAsync((uint)ms.Size);
            var bytes = new byte[ms.Size];
            reader.ReadBytes(bytes);
            return bytes;
        }
        finally { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Rasterise one page and return the decoded bitmap and its render density,
    /// once per rotation — all on one PDF document opened once and one render.
    /// </summary>
    internal static async Task<IReadOnlyList<(global::Windows.Graphics.Imaging.SoftwareBitmap Image, double Scale)>>
        PageBitmapsAsync(byte[] pdf, int page, Func<double, double, double> dpiFor)
    {
        // This uses its own temp file name, so it never collides with a concurrent Render call.
        var tmp = Path.Combine(Path.GetTempPath(), $"telvonor_ocr_{Guid.NewGuid():N}.pdf");
        await File.WriteAllBytesAsync(tmp, pdf);
        try
        {
            var file = await global::Windows.Storage.StorageFile.GetFileFromPathAsync(tmp);
            var doc = await global::Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            if (page < 1 || page > (int)doc.PageCount) return Array.Empty<(global::Windows.Graphics.Imaging.SoftwareBitmap, double)>();

            using var pg = doc.GetPage((uint)(page - 1));
            var dpi = dpiFor(pg.Size.Width, pg.Size.Height);
            // These are left unrounded. The negated comparison below also rejects a NaN or
            // infinite size coming from dpiFor, because those fail the <= test.
            var width = pg.Size.Width * dpi / 72;
            var height = pg.Size.Height * dpi / 72;
            // The MediaBox is read from the PDF; refuse a canvas past the pixel cap before
            // anything is allocated for it.
            if (!(width * height <= MaxPixels)) return Array.Empty<(global::Windows.Graphics.Imaging.SoftwareBitmap, double)>();
            using var ms = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            await pg.RenderToStreamAsync(ms, new global::Windows.Data.Pdf.PdfPageRenderOptions
            {
                // The cast truncates toward zero, unlike Render, which rounds. A 2479.4 px width
                // becomes 2479.
                DestinationWidth = (uint)width,
                DestinationHeight = (uint)height,
            });
            // The page is rendered once, and each rotation decodes that same encoded stream
            // afresh.
            var list = new List<(global::Windows.Graphics.Imaging.SoftwareBitmap Image, double Scale)>();
            foreach (var rotate in Rotations)
            {
                // The decoder reads from the current position. Without the rewind, every decode
                // after the first would start at the end of the stream.
                ms.Seek(0);
                var decoder = await global::Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms);
                var img = await decoder.GetSoftwareBitmapAsync(decoder.BitmapPixelFormat,
                    decoder.BitmapAlphaMode, new global::Windows.Graphics.Imaging.BitmapTransform { Rotation = rotate },
                    global::Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                    global::Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
                // Every rotation carries the same dpi as its scale, because only the orientation
                // differs.
                list.Add((img, dpi));
            }
            return list;
        }
        finally { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// The bitmaps come back in this order, so index 0 is always the unrotated page.
    /// </summary>
    internal static readonly global::Windows.Graphics.Imaging.BitmapRotation[] Rotations =
    [ global::Windows.Graphics.Imaging.BitmapRotation.None,
      global::Windows.Graphics.Imaging.BitmapRotation.Clockwise90Degrees,
      global::Windows.Graphics.Imaging.BitmapRotation.Clockwise180Degrees,
      global::Windows.Graphics.Imaging.BitmapRotation.Clockwise270Degrees ];

    /// <summary>
    /// Recode an image's own bytes: cap a long edge at <paramref name="maxPixels"/>, then
    /// write JPEG at <paramref name="quality"/>.
    /// Returns null if the bytes will not decode.
    /// </summary>
    public static byte[]? Recode(byte[] image, int maxPixels, int quality)
    {
        try
        {
            using var ms = new MemoryStream(image, writable: false);
            var frame = System.Windows.Media.Imaging.BitmapFrame.Create(ms,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            System.Windows.Media.Imaging.BitmapSource src = frame;

            var longEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);
            // The longEdge > 0 test guards the division. For example, a 4000 × 3000 image with
            // maxPixels 2000 scales by k = 0.5 to 2000 × 1500; an image already within the cap is
            // left alone.
            if (longEdge > maxPixels && longEdge > 0)
            {
                var k = (double)maxPixels / longEdge;
                src = new System.Windows.Media.Imaging.TransformedBitmap(frame,
                    new System.Windows.Media.ScaleTransform(k, k));
            }

            // A source with next to no colour is written as a single-channel grayscale JPEG.
            if (LooksGrey(src))
                src = new System.Windows.Media.Imaging.FormatConvertedBitmap(src,
                    System.Windows.Media.PixelFormats.Gray8, null, 0);

            // Out-of-range quality is clamped rather than rejected, so 0 encodes at 1 and 150 at
            // 100.
            var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using var o = new MemoryStream();
            enc.Save(o);
            return o.ToArray();
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// True for a grayscale format, or when at most one pixel in a hundred of a
    /// thumbnail (long edge 240) shows colour.
    /// </summary>
    private static bool LooksGrey(System.Windows.Media.Imaging.BitmapSource source)
    {
        // Any failure while sampling answers false, so the image is kept in colour.
        try
        {
            var format = source.Format;
            // Grayscale and black-and-white formats need no look at the pixels.
            if (format == System.Windows.Media.PixelFormats.Gray2 ||
                format == System.Windows.Media.PixelFormats.Gray4 ||
                format == System.Windows.Media.PixelFormats.Gray8 ||
                format == System.Windows.Media.PixelFormats.Gray16 ||
                format == System.Windows.Media.PixelFormats.BlackWhite)
                return true;

            var longEdge = Math.Max(source.PixelWidth, source.PixelHeight);
            // Colour is judged on a copy whose long edge is at most 240 px. This bounds the pixel
            // buffer to 240 × 240 × 3 bytes whatever the source size.
            var small = longEdge > 240 && longEdge > 0
                ? new System.Windows.Media.Imaging.TransformedBitmap(source,
                    new System.Windows.Media.ScaleTransform(240.0 / longEdge, 240.0 / longEdge))
                : source;
            var bgr = new System.Windows.Media.Imaging.FormatConvertedBitmap(small,
                System.Windows.Media.PixelFormats.Bgr24, null, 0);

            // Bgr24 is exactly three bytes per pixel, so a stride of width × 3 holds one row
            // without padding.
            var stride = bgr.PixelWidth * 3;
            if (stride <= 0 || bgr.PixelHeight <= 0) return false;
            var px = new byte[stride * bgr.PixelHeight];
            bgr.CopyPixels(px, stride, 0);

            var chromatic = 0;
            var pixels = bgr.PixelWidth * bgr.PixelHeight;
            for (var i = 0; i + 2 < px.Length; i += 3)
            {
                int b = px[i], g = px[i + 1], r = px[i + 2];
                // A spread of more than 40 between channels counts as a coloured pixel;
                // smaller spreads are treated as scanner noise.
                if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 40) chromatic++;
            }
            // On a 240 × 180 thumbnail (43,200 pixels), up to 432 coloured pixels still count as
            // grey. An empty bitmap is never grey.
            return pixels > 0 && chromatic * 100 <= pixels;
        }
        catch (Exception) { return false; }
    }
}
