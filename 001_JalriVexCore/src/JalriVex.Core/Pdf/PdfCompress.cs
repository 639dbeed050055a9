using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalriVex.Core.Pdf;

/// <summary>
/// Make a PDF smaller by making its <em>pictures</em> smaller — and nothing else.
///
/// In a bank statement, a form or a printed page, the words are a <em>font</em>, and fonts are small.
/// The pictures are what is large: a photograph of a signature, every page of a fax, or a scan. So compressing
/// a PDF means re-encoding the pictures in it and rewriting everything around them.
///
/// Every letter of text is still there, still selectable, still searchable, at the same size on the page.
/// What comes out is a <em>different file that shows the same thing</em>.
///
/// <h3>What it <em>cannot</em> do, and why "make this file small" has a ceiling</h3>
/// A PDF whose pages are pictures of paper — scanned, or produced by printing to PDF — is <em>one</em> large
/// picture per page, so it compresses well. A PDF that is <em>born digital</em> — a letter from a word
/// processor, an invoice, a report — usually has no picture in it at all, and then there is nothing to
/// compress, so it is left exactly as it is and the result says so. Text pages are only turned into pictures
/// when that is asked for.
///
/// <h3>It reports what it cannot fix</h3>
/// A picture that cannot be re-encoded is left untouched and listed in <see cref="Report.Left"/> —
/// how many, and why. A file that cannot be compressed at all comes back with the reason, and the file it was
/// handed.
/// </summary>
public static class PdfCompress
{
    /// <summary>How the file was made smaller, and what that cost. The one thing shown about every compression.</summary>
    public sealed record Report(
        /// <summary>The file's name as it was handed in.</summary>
        string Name,
        /// <summary>The file's size, in bytes, as it was <strong>before</strong> compression.</summary>
        long Before,
        /// <summary>The file's size, in bytes, as it is <strong>after</strong> compression.</summary>
        long After,
        /// <summary>The compressed file, or <c>null</c> when nothing was made and the caller should keep the original.</summary>
        byte[]? Bytes,
        string Why,
        int ImagesTouched,
        int PagesRebuilt,
        bool TextLost,
        /// <summary>Every picture that was left as it was, and the reason, grouped.</summary>
        IReadOnlyList<(string Reason, int Count)> Left,
        PdfShape? Shape = null,
        /// <summary>The setting actually used.</summary>
        Squeeze Stop = Squeeze.Balanced)
    {
        /// <param name="name">The file's name as it was handed in.</param>
        /// <param name="size">The file's size, in bytes.</param>
        /// <param name="why">Why it could not be compressed.</param>
        /// <param name="shape">What the file was, where that could be read.</param>
        /// <returns>A report of a file that could not be compressed at all — <see cref="Bytes"/> is <c>null</c>, so the caller should keep the file it was handed.</returns>
        public static Report Nothing(string name, long size, string why, PdfShape? shape = null) =>
            new(name, size, size, null, why, 0, 0, false, Array.Empty<(string, int)>(), shape);

        /// <summary>
        /// The fraction saved. For example, 1000 bytes down to 250 gives 0.75. A zero Before gives
        /// 0 instead of dividing by zero.
        /// </summary>
        public double Saved => Before > 0 ? 1 - (double)After / Before : 0;
    }

    /// <summary>The target for each <see cref="Squeeze"/> setting: the largest picture resolution that is kept, in DPI, and the JPEG quality.</summary>
    public static (int Dpi, int Quality) Target(Squeeze s) => s switch
    {
        Squeeze.Balanced => (150, 72), // where a picture printed at a normal size stops looking softer
        Squeeze.Strong => (110, 52),   // readable, but would not be printed
        Squeeze.Extreme => (72, 38),   // for a picture seen once — and the one that makes a scan small
        _ => (0, 0)
    };

    /// <summary>What each <see cref="Squeeze"/> setting does to a file — the words printed on its card.</summary>
    /// <param name="s">The setting to describe.</param>
    /// <returns>One sentence: what happens to the pictures, and whether the text is touched.</returns>
    public static string Describe(Squeeze s) => s switch
    {
        Squeeze.Light => "Nothing is re-encoded. The file is restructured and its metadata dropped — smaller, "
                       + "with every pixel and every letter exactly as it was.",
        Squeeze.Balanced => "Pictures come down to 150 DPI. Still crisp on screen and on paper. "
                       + "The text is untouched.",
        Squeeze.Strong => "Pictures come down to 110 DPI. Perfectly readable; a photograph looks softer. "
                       + "The text is untouched.",
        Squeeze.Extreme => "Pictures come down to 72 DPI, and a page that is only a scan is rebuilt as one "
                       + "picture. This is where a big scan loses 90% of its size. Any page carrying real text "
                       + "keeps it.",
        _ => ""
    };

    /// <summary>Re-encode one picture. Given the picture's pixels (of any image format it can decode) and the largest edge that is to be kept, return the smaller JPEG.</summary>
    public delegate byte[]? Recode(byte[] image, int maxPixels, int quality);

    /// <summary>Render one page of the file as a JPEG at a DPI. Used only by <see cref="Squeeze.Extreme"/>, to rebuild scan-only pages.</summary>
    public delegate byte[]? RenderPage(byte[] pdf, int page, double dpi);

    public static Report Run(PdfOps.Input input, Squeeze squeeze, Recode? recode, RenderPage? render,
        bool flattenTextPages = false, CancellationToken cancel = default)
        => Run(input, squeeze, recode, render, flattenTextPages, null, cancel);

    /// <param name="known">The file's shape when the caller has already read it, so it is not read again.</param>
    private static Report Run(PdfOps.Input input, Squeeze squeeze, Recode? recode, RenderPage? render,
        bool flattenTextPages, PdfShape? known, CancellationToken cancel)
    {
        var size = input.Bytes.Length;
        if (PdfOps.WhyNotReadable(input.Bytes, input.Password) is { } why)
            return Report.Nothing(input.Name, size, why);

        var shape = known ?? PdfShape.Of(input.Bytes, input.Password);

        // pictured is null when the file could not be opened; the original bytes are then carried
        // on.
        var (pictured, touched, left, images) = Images(input, squeeze, recode, cancel);
        var file = pictured ?? input.Bytes;

        var pagesRebuilt = 0;
        var textLost = false;
        // Only Extreme rebuilds pages, and only when a renderer was given. The rebuilt file
        // replaces the squeezed one only if it is smaller still.
        if (squeeze == Squeeze.Extreme && render != null)
        {
            var flattened = Flatten(file, input.Bytes, input.Password, render, recode, flattenTextPages,
                cancel, out pagesRebuilt, out textLost);
            if (flattened != null && flattened.Length < file.Length) file = flattened;
            else { pagesRebuilt = 0; textLost = false; } // the rebuilt pages came out bigger: keep what was made smaller
        }

        // At least one percent smaller. Anything less is re-encoding for nothing, and a "compressed" file that
        // is three bytes smaller is one that looks as though something happened and did not.
        if (file.Length >= size - size / 100)
            return new Report(input.Name, size, size, null,
                WhyNothing(squeeze, images, left, shape), 0, 0, false, left, shape, squeeze);

        // Reached only when the file is at least one percent smaller. For 1,000,000 bytes it must
        // be under 990,000. Below 100 bytes, size / 100 is 0, so any saving counts.
        return new Report(input.Name, size, file.Length, file, WhySomething(touched, pagesRebuilt, textLost, left),
            touched, pagesRebuilt, textLost, left, shape, squeeze);
    }

    private static string WhyNothing(Squeeze squeeze, int images, IReadOnlyList<(string Reason, int Count)> left,
        PdfShape? shape)
    {
        string why;
        if (images == 0)
            why = "There are no pictures in this file — it is text, and text is already small. "
                + "There is nothing here to compress.";
        else if (left.Count > 0 && left.Sum(l => l.Count) == images)
            why = $"None of the {images} picture{(images == 1 ? "" : "s")} in this file could be "
                + $"re-encoded ({Reasons(left)}), so nothing was saved.";
        else if (squeeze != Squeeze.Light)
            why = "Nothing was saved — the pictures in this file are already compressed at least this hard.";
        else
            why = "Nothing was saved at this setting, because Light re-encodes nothing. "
                + "Choose a harder stop to bring the pictures down.";

        // The shape's sentence is added only when it is non-empty, so there is no trailing space.
        var sentence = shape?.Sentence() ?? "";
        return sentence.Length == 0 ? why : why + " " + sentence;
    }

    private static string WhySomething(int touched, int rebuilt, bool textLost,
        IReadOnlyList<(string Reason, int Count)> left)
    {
        var did = new List<string>();
        if (touched > 0) did.Add($"{touched} picture{(touched == 1 ? "" : "s")} re-encoded");
        if (rebuilt > 0) did.Add($"{rebuilt} page{(rebuilt == 1 ? "" : "s")} rebuilt as a picture");
        if (did.Count == 0) did.Add("restructured");

        var text = textLost
            ? " The text on the rebuilt pages is gone — nothing on them can be selected or searched any more."
            : " Every letter of text in this file is still there, still selectable and still searchable.";

        var aboutParts = rebuilt > 0
            ? " Bookmarks and link annotations were not carried into the rebuilt file." : "";

        var leftPart = left.Count > 0
            ? $" {left.Sum(l => l.Count)} picture(s) were left as they were ({Reasons(left)})."
            : "";

        // Capitalises the first letter of the joined list. It is the first letter of did[0],
        // because the join starts with it. For example, "restructured" becomes "Restructured", and
        // a leading digit is unchanged.
        return char.ToUpperInvariant(did[0][0]) + string.Join(", ", did)[1..] + "." + text + aboutParts + leftPart;
    }

    /// <summary>
    /// For example, ("x", 1) and ("y", 3) give "x; 3 × y".
    /// </summary>
    private static string Reasons(IReadOnlyList<(string Reason, int Count)> left) =>
        string.Join("; ", left.Select(l => l.Count == 1 ? l.Reason : $"{l.Count} × {l.Reason}"));

    /// <param name="input">The file whose pictures are re-encoded.</param>
    /// <param name="squeeze">How hard to compress — picks the resolution limit and JPEG quality for each picture.</param>
    /// <param name="recode">Re-encodes one picture's pixels to a JPEG at the given longest edge, or <c>null</c> when pictures are not to be re-encoded.</param>
    /// <param name="cancel">Cancels the re-encoding between pictures.</param>
    /// <returns>The rewritten file — or <c>null</c> when the file could not be opened — how many pictures were touched, what was left as it was, and how many pictures the file holds in all.</returns>
    private static (byte[]? File, int Touched, IReadOnlyList<(string, int)> Left, int ImagesInFile) Images(
        PdfOps.Input input, Squeeze squeeze, Recode? recode, CancellationToken cancel)
    {
        PdfDocument doc;
        try { doc = PdfOps.Open(input.Bytes, input.Password); }
        catch (Exception) { return (null, 0, Array.Empty<(string, int)>(), 0); }

        using (doc)
        {
            doc.Options.CompressContentStreams = true;
            doc.Options.NoCompression = false;

            // The file's metadata goes: it is not part of what the pages show.
            doc.Internals.Catalog.Elements.Remove("/Metadata");
            doc.Info.Elements.Clear();

            var found = PdfImage.FindAll(doc);
            var (dpi, quality) = Target(squeeze);
            var touched = 0;

            // Light maps to (0, 0) in Target, so at Light no picture is re-encoded; only the
            // rewrite and metadata removal apply.
            if (recode != null && dpi > 0)
                touched = ShrinkAll(found, dpi, quality, recode, cancel);

            // Only pictures with a non-empty Skip are listed, grouped by reason, most frequent
            // first.
            var left = found.Where(i => i.Skip.Length > 0)
                .GroupBy(i => i.Skip).Select(g => (Reason: g.Key, Count: g.Count()))
                .OrderByDescending(g => g.Count)
                .ToList();

            // found.Count counts every picture, including those Prepare passed over.
            return (PdfOps.Bytes(doc), touched, left, found.Count);
        }
    }

    /// <summary>Pictures go in batches of at most four, re-encoded in parallel and written back in order.</summary>
    private static int ShrinkAll(List<PdfImage> found, int dpi, int quality, Recode recode, CancellationToken cancel)
    {
        // One to four workers. Each batch holds that many pictures, so 16 cores give batches of 4,
        // and 2 cores give batches of 2.
        var workers = Math.Clamp(Environment.ProcessorCount, 1, 4);
        var touched = 0;

        for (var at = 0; at < found.Count; at += workers)
        {
            // Cancellation is checked before each batch, and also inside the parallel encode.
            cancel.ThrowIfCancellationRequested();
            var batch = found.Skip(at).Take(workers).ToList();

            var work = new List<(PdfImage Image, byte[] Pixels, int Limit)>();
            foreach (var image in batch)
                if (Prepare(image, dpi) is { } w) work.Add(w);
            if (work.Count == 0) continue;

            var encoded = new byte[work.Count][];
            // A single picture is encoded on this thread. A null result is passed through to
            // Replace, which records it as a skip.
            if (work.Count == 1) encoded[0] = recode(work[0].Pixels, work[0].Limit, quality)!;
            else Parallel.For(0, work.Count, new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = cancel },
                i => encoded[i] = recode(work[i].Pixels, work[i].Limit, quality)!);

            // The document is only written here, one picture at a time and in batch order, after
            // every encode of the batch has finished. Prepare does not touch the document, so only
            // the recode calls run in parallel.
            for (var i = 0; i < work.Count; i++)
                if (Replace(work[i].Image, encoded[i])) touched++;
        }
        return touched;
    }

    /// <summary>
    /// The work for one picture, or <c>null</c> when it should be left alone. Nothing here touches the
    /// document.
    /// </summary>
    /// <param name="image">The picture to prepare.</param>
    /// <param name="dpi">The largest resolution kept, in dots per inch.</param>
    /// <returns>The picture's bytes and the longest edge to keep — or <c>null</c> when the picture is too small to be worth it or cannot be decoded.</returns>
    private static (PdfImage Image, byte[] Pixels, int Limit)? Prepare(PdfImage image, int dpi)
    {
        // A picture this small is already as small as the format allows, and re-encoding it only adds.
        if (image.StreamBytes < 4096) return null;

        // DPI, not pixels: what counts is how large the picture is shown on the page.
        var shown = image.EffectiveDpi;
        // For example, a picture shown at 300 DPI with a target of 150 scales by 0.5, so a 2400 ×
        // 3000 picture gets a limit of 1500. An unknown DPI (0) or one already at or under the
        // target keeps scale 1, so nothing is enlarged.
        var scale = shown > 0 && shown > dpi ? (dpi / shown) : 1.0;
        var longest = Math.Max(image.Width, image.Height);

        var bytes = image.AsDecodable();
        if (bytes == null) return null;

        // The limit never drops below 32 pixels on the longest edge.
        return (image, bytes, Math.Max(32, (int)Math.Round(longest * scale)));
    }

    /// <summary>
    /// Point the picture at its new bytes, or say why not. The picture that comes out of this is a JPEG,
    /// and its dictionary is rewritten to describe the new bytes.
    /// Returns whether the picture was actually replaced.
    /// </summary>
    /// <param name="encoded">The picture's new bytes, from the re-encode — or <c>null</c> when it could not be decoded and re-encoded at all.</param>
    private static bool Replace(PdfImage image, byte[]? encoded)
    {
        var before = image.StreamBytes;

        if (encoded == null) { image.Skip = "the picture could not be decoded"; return false; }
        // The new bytes must be strictly smaller than the stored stream, or the picture keeps its
        // old bytes.
        if (encoded.Length >= before) { image.Skip = "already smaller than a re-encode would be"; return false; }

        var (width, height, components) = JpegFrame(encoded);
        // Only grey (1) and RGB (3) are accepted, because the dictionary below can describe only
        // those two colour spaces. A four-component JPEG is left as it was.
        if (width <= 0 || height <= 0 || components is not (1 or 3))
        { image.Skip = "the re-encoded picture could not be read back"; return false; }

        var dict = image.Dict;
        dict.Elements.SetInteger("/Width", width);
        dict.Elements.SetInteger("/Height", height);
        dict.Elements.SetName("/ColorSpace", components == 1 ? "/DeviceGray" : "/DeviceRGB");
        dict.Elements.SetInteger("/BitsPerComponent", 8);
        dict.Elements.SetName("/Filter", "/DCTDecode");
        dict.Elements.Remove("/DecodeParms");   // they described the old bytes
        dict.Elements.Remove("/Decode");        // and were worked out for the old pixels
        // An image mask may carry no colour space and only 1 bit per component, so the flag cannot
        // stay on an 8-bit JPEG.
        dict.Elements.Remove("/ImageMask");

        dict.Stream.Value = encoded; // a JPEG is already compressed; it is stored as it is

        return true;
    }

    /// <summary>Width, height and component count from a JPEG's start-of-frame marker. (0, 0, 0) if there is none.</summary>
    /// <param name="jpeg">The JPEG's bytes.</param>
    /// <returns>The picture's width, height and number of colour components — or a triple of zeros when there is no frame marker to read them from.</returns>
    internal static (int Width, int Height, int Components) JpegFrame(byte[] jpeg)
    {
        // Reads a big-endian 16-bit value. It does no bounds checking of its own; the loop checks
        // before calling.
        int u(int i) => (jpeg[i] << 8) | jpeg[i + 1];

        // A JPEG must begin with the SOI marker FF D8.
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return (0, 0, 0);

        var at = 2;
        // at + 3 must be in range so that the two length bytes can be read.
        while (at + 3 < jpeg.Length)
        {
            if (jpeg[at] != 0xFF) { at++; continue; }
            var marker = jpeg[at + 1];
            // FF FF is fill before a marker; step one byte and read again.
            if (marker == 0xFF) { at++; continue; }
            // TEM (01), the restart markers D0 to D7 and SOI (D8) stand alone with no length
            // field, so only the two marker bytes are stepped over.
            if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) { at += 2; continue; }
            if (marker is 0xD9 or 0xDA) break;      // end of image, or entropy-coded data before any frame

            var length = u(at + 2);
            // The length counts its own two bytes, so anything under 2 is malformed.
            if (length < 2) break;

            // The start-of-frame markers are C0 to CF, except C4 (Huffman tables), C8 (reserved)
            // and CC (arithmetic conditioning), which share that range.
            var sof = marker is (>= 0xC0 and <= 0xCF) and not 0xC4 and not 0xC8 and not 0xCC;
            if (sof)
            {
                // The frame header lays out length at +2, precision at +4, height at +5, width at
                // +7 and component count at +9, so +9 must still be inside the array.
                if (at + 9 >= jpeg.Length) break;
                return (Width: u(at + 7), Height: u(at + 5), Components: jpeg[at + 9]);
            }
            // Step past the two marker bytes and the segment, whose length already includes its
            // length field.
            at += 2 + length;
        }
        return (0, 0, 0);
    }

    /// <summary>
    /// <see cref="Squeeze.Extreme"/> only: build a new file in which every page that holds no real text is the
    /// <paramref name="render"/>ed page and a page that does is copied as it stands.
    /// </summary>
    /// <param name="pdf">The file the rebuilt pages are taken from (the half-squeezed one, or the original when none of its pictures could be re-encoded).</param>
    /// <param name="original">The source file, rendered for the rebuilt pages — pass the <em>original</em>, not the half-squeezed one.</param>
    /// <param name="password">The source's password, or <c>null</c> when it has none.</param>
    /// <param name="render">Rasterises one page to JPEG at a resolution.</param>
    /// <param name="recode">Re-encodes a rebuilt page's JPEG at the setting's quality.</param>
    /// <param name="flattenTextPages">Rebuild text pages too, not just the picture-only ones.</param>
    /// <param name="cancel">Cancels the page render between pages.</param>
    /// <param name="rebuilt">How many pages were rebuilt as pictures.</param>
    /// <param name="textLost">Whether any rebuilt page carried real text (so the caller knows a text page's words are gone).</param>
    /// <returns>The rebuilt file — or <c>null</c> when no page was rebuilt, so the caller keeps <paramref name="pdf"/> and the picture squeeze alone.</returns>
    private static byte[]? Flatten(byte[] pdf, byte[] original, string? password, RenderPage render, Recode? recode,
        bool flattenTextPages, CancellationToken cancel,
        out int rebuilt, out bool textLost)
    {
        rebuilt = 0;
        textLost = false;

        // Keyed by 1-based page number; true means the page carries real text.
        var text = PdfRead.TextPages(pdf, password);
        if (text.Count == 0) return null;                                  // nothing to tell apart: every page stands

        // When every page carries real text the per-page rebuild has nothing to do; the picture squeeze did
        // the work instead. With flattenTextPages we still want the full re-rasterize (the user explicitly asked
        // for the harshest stop), so we skip this early-return and rebuild every page.
        if (!flattenTextPages && text.Values.All(t => t)) return null;

        PdfDocument doc;
        // Import mode is what lets pages of this document be added to the new one below.
        try { doc = PdfOps.Open(pdf, password, PdfDocumentOpenMode.Import); }
        catch (Exception) { return null; }

        // Flatten always uses Extreme's 72 DPI and quality 38, whatever setting reached it.
        var (budget, quality) = Target(Squeeze.Extreme);
        using (doc)
        {
            var rebuilt_made = new PdfDocument();
            for (var i = 0; i < doc.PageCount; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var page = i + 1;
                // A page missing from the map counts as text, so it is copied rather than
                // rasterised.
                var hasText = text.GetValueOrDefault(page, true);

                if (hasText && !flattenTextPages)
                {
                    rebuilt_made.AddPage(doc.Pages[i]);
                    continue;
                }

                // The page is rendered from the original bytes, not from the squeezed file, so the
                // picture starts from the pictures as they were.
                var jpeg = render(original, page, budget);
                if (jpeg != null && recode != null)
                {
                    var sourcePage = doc.Pages[i];
                    var maxEdge = Math.Max(sourcePage.Width.Point, sourcePage.Height.Point);
                    // The longest page edge in points, converted at 72 points per inch. For
                    // example, an A4 page 842 points tall at 72 DPI gives 842 pixels. A floor of
                    // 200 pixels applies.
                    var maxPixels = (int)Math.Round(maxEdge * budget / 72.0);
                    // If recode is missing or fails, the rendered JPEG is kept.
                    jpeg = recode(jpeg, Math.Max(200, maxPixels), quality) ?? jpeg;
                }
                // When the render fails or comes back empty, the page is copied as it stands
                // rather than dropped.
                if (jpeg == null || jpeg.Length == 0) { rebuilt_made.AddPage(doc.Pages[i]); continue; }

                XImage image;
                // The same applies when the JPEG cannot be decoded: the page is kept as it stands.
                try { image = XImage.FromStream(new MemoryStream(jpeg, writable: false)); }
                catch (Exception) { rebuilt_made.AddPage(doc.Pages[i]); continue; }

                using (image)
                {
                    var source = doc.Pages[i];
                    var made = rebuilt_made.AddPage();
                    // The new page has the source's size in points, and the picture fills it, so
                    // the page prints at the same size.
                    made.Width = source.Width;
                    made.Height = source.Height;
                    using (var g = XGraphics.FromPdfPage(made))
                        g.DrawImage(image, 0, 0, made.Width.Point, made.Height.Point);
                }

                rebuilt++;
                // Text is lost only when flattenTextPages let a text page through to be
                // rasterised.
                if (hasText) textLost = true;
            }

            // Nothing was rebuilt, so null tells the caller to keep pdf.
            if (rebuilt == 0) return null;

            rebuilt_made.Options.CompressContentStreams = true;
            return PdfOps.Bytes(rebuilt_made);
        }
    }

    /// <summary>
    /// Extreme, and any other value, is shown as "Maximum".
    /// </summary>
    public static string Name(Squeeze s) => s switch
    {
        Squeeze.Light => "Light",
        Squeeze.Balanced => "Balanced",
        Squeeze.Strong => "Strong",
        _ => "Maximum"
    };

    /// <summary>
    /// Step the setting up one at a time until the file is under <paramref name="target"/> bytes — or until there is nowhere
    /// left to go, in which case the smallest it managed is returned with how small it got, and why not under.
    /// </summary>
    /// <param name="input">The file to bring under the target size.</param>
    /// <param name="target">The largest the compressed file may be, in bytes.</param>
    /// <param name="recode">Re-encodes a picture's pixels to a smaller JPEG.</param>
    /// <param name="render">Rasterises a page to JPEG, for the hardest setting's page rebuild.</param>
    /// <param name="say">Said first ("trying Strong…"), so an answer that takes a few of them has something to show meanwhile.</param>
    /// <param name="cancel">Cancels between stops.</param>
    /// <returns>The compressed file at the lightest setting reaching <paramref name="target"/> — or, when none reach it, the smallest the tool managed and why not.</returns>
    public static Report ToFit(PdfOps.Input input, long target, Recode? recode, RenderPage? render,
        Action<Squeeze>? say = null, CancellationToken cancel = default)
    {
        var size = input.Bytes.Length;
        if (PdfOps.WhyNotReadable(input.Bytes, input.Password) is { } why) return Report.Nothing(input.Name, size, why);

        // The same for every stop: read it once instead of again at each one.
        var shape = PdfShape.Of(input.Bytes, input.Password);

        // Bytes is null in this report, so the caller keeps the original.
        if (size <= target)
            return Report.Nothing(input.Name, size, "This file is already under " + Bytes(target) + " — it was left exactly as it is.", shape);

        Report? smallest = null;
        // Lightest first, so the first setting that fits is the one returned.
        foreach (var squeeze in new[] { Squeeze.Light, Squeeze.Balanced, Squeeze.Strong, Squeeze.Extreme })
        {
            cancel.ThrowIfCancellationRequested();
            say?.Invoke(squeeze);

            // flattenTextPages is false: ToFit never rasterises a page that carries text.
            var r = Run(input, squeeze, recode, render, false, shape, cancel);
            // Only reports that produced bytes compete for smallest.
            if (r.Bytes != null && (smallest == null || r.After < smallest.After)) smallest = r;
            if (r.Bytes != null && r.After <= target) return r with
                { Why = $"Under {Bytes(target)} at the {Name(squeeze)} setting, and no harder than that. {r.Why}" };
        }

        // No stop reached the target: the smallest one made is returned, with why it is not under.
        return smallest == null
            ? Report.Nothing(input.Name, size,
                "This file could not be brought under " + Bytes(target) + " at all, because it could not be made " +
                "smaller by any amount. " + (shape?.Sentence()), shape)
            : smallest with
                { Why = "This is as small as it goes: " + Bytes(smallest.After) + ", which is still over the " +
                        Bytes(target) + " asked for. " + smallest.Why };
    }

    /// <summary>How many bytes, in B / KB / MB / GB, with at most one decimal.</summary>
    /// <param name="bytes">The size to format, in bytes.</param>
    /// <returns>The size with its unit, e.g. <c>"13.3 MB"</c> or <c>"892 KB"</c>.</returns>
    public static string Bytes(long bytes) =>
        bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB"
        : bytes < 1024 * 1024 * 1024 ? $"{bytes / 1024.0 / 1024:0.#} MB"
        : $"{bytes / 1024.0 / 1024 / 1024:0.#} GB";
}
