using JalriVex.Core.Dues;

using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

using Word = JalriVex.Core.Dues.Word;

namespace JalriVex.App.Services;

/// <summary>
/// Reads the words off a page that has no text layer, in its own reading order.
///
/// <para>The engine is the one in Windows, on the machine that runs this, with no model download
/// and nothing sent anywhere.</para>
/// </summary>
public static class PageOcr
{
    /// <summary>
    /// The resolution a page is rendered at, in dots per inch, where the engine's size bound
    /// allows it.
    ///
    /// <para>A page larger than US Letter, rasterised at a fixed dpi, can come out past
    /// <see cref="Windows.Media.Ocr.OcrEngine.MaxImageDimension"/> on its long axis, so the dpi
    /// actually used is worked out per page by <see cref="DpiFor"/>.</para>
    /// </summary>
    private const double Dpi = 300;

    /// <summary>
    /// The dpi a page gets, from its own size: as near <see cref="Dpi"/> as the engine's bound
    /// allows, and never under 72. The larger side is read because that is the binding one; a page
    /// with no extent at all is read at <see cref="Dpi"/> rather than divided by.
    /// </summary>
    private static double DpiFor(double widthPoints, double heightPoints)
    {
        var longest = Math.Max(widthPoints, heightPoints);
        if (longest <= 0) return Dpi;

        // The bound is in pixels and a page is longest/72 inches long, so this is the highest dpi
        // that keeps the long side within it. A 1224-point (17-inch) side at 300 dpi would be 5100
        // pixels, and this lowers the dpi whenever that exceeds the bound.
        var fits = OcrEngine.MaxImageDimension * 72.0 / longest;
        return Math.Max(72, Math.Min(Dpi, fits));
    }

    /// <summary>The one recogniser, built once.</summary>
    private static readonly Lazy<OcrEngine?> Engine = new(() =>
    {
        // Any failure leaves the value null. Lazy caches that null, so creation is never retried
        // and Available stays false.
        try
        {
            // English first, then the languages of the user's profile.
            return OcrEngine.TryCreateFromLanguage(new Language("en-US"))
                ?? OcrEngine.TryCreateFromLanguage(new Language("en-GB"))
                ?? OcrEngine.TryCreateFromUserProfileLanguages();
        }
        catch (Exception)
        {
            return null;
        }
    });

    /// <summary>Whether there is anything here to read a page with.</summary>
    public static bool Available => Engine.Value is not null;

    /// <summary>
    /// The words of a page, line by line in reading order, in points. Figures the engine returned
    /// in pieces are joined back into one word (see <see cref="Rejoin"/>).
    ///
    /// <para>With no engine, or a page that cannot be read, the result is empty.</para>
    /// </summary>
    public static IReadOnlyList<Word> Read(byte[] pdf, int pageNumber)
    {
        var engine = Engine.Value;
        if (engine is null) return Array.Empty<Word>();

        try
        {
            return ReadAsync(pdf, pageNumber, engine).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // A page that cannot be rasterised is a page with no words, not an exception into
            // the audit log.
            return Array.Empty<Word>();
        }
    }

    private static async Task<IReadOnlyList<Word>> ReadAsync(byte[] pdf, int pageNumber, OcrEngine engine)
    {
        // Every rendering of the page there is to have, and among them the one whose words this
        // keeps: the one in which the engine read the most characters.
        var bitmaps = await PdfRaster.PageBitmapsAsync(pdf, pageNumber, DpiFor);
        if (bitmaps.Count == 0) return Array.Empty<Word>();

        OcrResult? best = null;
        double bestDpi = 0;
        int bestChars = -1;

        foreach (var (bitmap, dpi) in bitmaps)
        {
            // Every bitmap is disposed once it has been read, including those not kept.
            using (bitmap)
            {
                var result = await engine.RecognizeAsync(bitmap);
                // Scored by how much text the engine found on the whole page.
                var chars = result.Lines.Sum(l => l.Words.Sum(w => w.Text.Length));
                // Starting from -1 means the first rendering is always kept, even with no
                // characters. Ties keep the earlier rendering, so a later one must find strictly
                // more.
                if (chars <= bestChars) continue;

                bestChars = chars;
                best = result;
                bestDpi = dpi;
            }
        }

        if (best is null) return Array.Empty<Word>();

        // From the rendering's pixels back to points.
        var scale = 72.0 / bestDpi;

        // Rejoin runs per line, so figures on different lines are never merged.
        return best.Lines
            .SelectMany(line => Rejoin(line.Words.Select(w => new Word(
                w.Text,
                w.BoundingRect.X * scale,
                w.BoundingRect.Y * scale,
                w.BoundingRect.Width * scale,
                w.BoundingRect.Height * scale,
                pageNumber))))
            .ToList();
    }

    /// <summary>
    /// Joins the engine's tokens that run into one another. This engine can return a figure in
    /// pieces: "340000" comes back as "340" "000", and left like that, a six-digit figure is read
    /// as two three-digit ones.
    ///
    /// <para>Only figures are joined, and only where the gap between them is less than the taller
    /// one's height; ordinary words are left as they are.</para>
    /// </summary>
    private static IEnumerable<Word> Rejoin(IEnumerable<Word> words)
    {
        Word? current = null;

        foreach (var word in words)
        {
            if (current is not Word previous)
            {
                current = word;
                continue;
            }

            if (IsFigure(previous.Text) && IsFigure(word.Text)
                && word.X - previous.Right < Math.Max(previous.H, word.H))
            {
                // The merged box runs from the earlier piece's left edge to the later one's right
                // edge. "340" at X 100, right edge 118, and "000" at X 120, height 10, leave a gap
                // of 2, which is under 10, so they become "340000" at X 100. Three or more pieces
                // join one at a time.
                current = new Word(previous.Text + word.Text, previous.X, Math.Min(previous.Y, word.Y),
                    word.Right - previous.X, Math.Max(previous.H, word.H), previous.Page);
                continue;
            }

            yield return previous;
            current = word;
        }

        // The last run is held back until the input ends, so it is yielded here. An empty line
        // yields nothing.
        if (current is Word last) yield return last;
    }

    /// <summary>
    /// Whether a token is a figure: one or more characters, each an ASCII digit, a comma or a
    /// full stop.
    /// </summary>
    private static bool IsFigure(string s) =>
        s.Length > 0 && s.All(c => char.IsAsciiDigit(c) || c is ',' or '.');
}
