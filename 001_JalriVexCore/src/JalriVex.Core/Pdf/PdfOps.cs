#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalriVex.Core.Pdf
{
    /// <summary>
    /// The ordinary PDF work that does not need OCR.
    ///
    /// This covers joining files, cutting them apart, inserting pages, taking pages out,
    /// turning them, and putting images in a PDF. All of it runs here, on the user's machine,
    /// and none of it looks at the words inside the file.
    ///
    /// Every method takes bytes and gives bytes back. Nothing reads the clock for a name, nothing
    /// reaches a drive, nothing touches the network, and nothing remembers the last run. The
    /// caller decides where the files go.
    ///
    /// What the user chose is kept in the order the user chose it. A merge in particular is not
    /// sorted into file-name order, because letters is not page order.
    /// </summary>
    public static class PdfOps
    {
        /// <summary>Split modes, in the order the options are shown.</summary>
        public enum SplitMode
        {
            /// <summary>Every page becomes a PDF of its own.</summary>
            EveryPage,
            /// <summary>A new PDF every <c>n</c> pages.</summary>
            EveryN,
            /// <summary>Starts a new PDF at each page the user names. Page 1 is always a start.</summary>
            AtPages,
            /// <summary>The pages named, and nothing else, are taken out into their own PDF.</summary>
            Extract,
        }

        /// <summary>How an image sits on a page that was not made for it.</summary>
        public enum PageFit
        {
            /// <summary>
            /// A4, landscape or portrait to match the image, with a 10 mm margin all round.
            /// </summary>
            A4,
            /// <summary>The page is exactly the size of the image, at 72 DPI.</summary>
            Image,
        }

        /// <summary>
        /// A4 in points at 72 to the inch, 210 × 297 mm.
        /// </summary>
        const double A4W = 595.276d;
        const double A4H = 841.89d;
        const double Margin = 28.35d; // 10 mm, about 57 pt across both sides

        /// <summary>Every operation the page can run, in the order its buttons are drawn.</summary>
        public static readonly PdfOp[] All = new[]
        {
            new PdfOp("merge", "Merge PDFs", "MERGE",
                "Two or more PDFs", "One PDF",
                "Page order is the order of the list. A page range may be given per file."),
            new PdfOp("split", "Split a PDF", "SPLIT",
                "One PDF", "Several PDFs",
                "Every page, every n pages, at chosen pages, or one range extracted."),
            new PdfOp("insert", "Insert pages", "INSERT",
                "A PDF, then what goes in", "One PDF",
                "The first file is the document. The rest, and any blank pages, go in where you point."),
            new PdfOp("remove", "Delete pages", "DELETE",
                "One PDF", "The same PDF, shorter",
                "Tick the pages to take out. What is left keeps its order."),
            new PdfOp("extract", "Extract pages", "EXTRACT",
                "One PDF", "A new PDF of those pages",
                "Tick the pages you want. They come out as one new PDF; the file you picked is untouched."),
            new PdfOp("compress", "Compress a PDF", "COMPRESS",
                "One or more PDFs", "The same PDFs, smaller",
                "Four settings. The first three keep the text; the fourth does not."),
            new PdfOp("rotate", "Rotate pages", "ROTATE",
                "One PDF", "The same PDF, turned",
                "Turns the page, not the text on it — the file stays convertible."),
            new PdfOp("topng", "PDF to images", "EXPORT",
                "One PDF", "One JPEG or PNG per page",
                "96, 150 or 300 DPI."),
            new PdfOp("frompng", "Images to PDF", "BUILD",
                "JPEG or PNG files", "One PDF",
                "One image per page, fitted to A4 or at its own size."),

            // Turning a PDF back into an editable format.
            new PdfOp("toword", "PDF to Word", "CONVERT",
                "One PDF", "One .docx",
                "The text, its headings and its tables. Not the layout."),
            new PdfOp("toexcel", "PDF to Excel", "CONVERT",
                "One PDF", "One .xlsx",
                "Columns that line up become columns. One sheet per page."),
            new PdfOp("toppt", "PDF to PowerPoint", "CONVERT",
                "One PDF", "One .pptx",
                "One slide per page, the page as a picture and its text in the notes."),
        };

        /// <summary>Finds an operation by its key, or <c>null</c>.</summary>
        public static PdfOp Find(string key) => All.FirstOrDefault(o => o.Key == key);

        /// <summary>
        /// Says why a PDF cannot be read, or <c>null</c> if it can.
        ///
        /// Worth saying before an operation runs rather than after, because "the password was
        /// not accepted" read on the step that nearly worked is what the section is here to
        /// avoid.
        /// </summary>
        public static string WhyNotReadable(byte[] bytes, string password = null)
        {
            // An empty array is given its own reason instead of falling into the generic parse
            // failure.
            if (bytes.Length == 0) return "the file is empty";
            try
            {
                // Import mode is how every source document is opened before its pages are added to
                // another document. The page count is only read here.
                using var doc = Open(bytes, password, PdfDocumentOpenMode.Import);
                return doc.PageCount == 0 ? "the file has no pages" : null;
            }
            catch (PdfReaderException e) when (e.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                // A non-empty password means one was tried and refused. Null or empty means none
                // was given.
                return password is { Length: > 0 } ? "the password was not accepted"
                                                   : "the file is password-protected";
            }
            catch (Exception)
            {
                return "the file could not be read as a PDF";
            }
        }

        /// <summary>How many pages a PDF has, or 0 if it cannot be read.</summary>
        public static int PageCount(byte[] bytes, string password = null)
        {
            try
            {
                using var doc = Open(bytes, password, PdfDocumentOpenMode.Import);
                return doc.PageCount;
            }
            catch (Exception)
            {
                // Zero is also what a readable file with no pages gives, so this count cannot tell
                // the two apart. Extract leans on WhyNotReadable to separate them.
                return 0;
            }
        }

        // ------------------------------------------------------------------ files in and out

        internal static PdfDocument Open(byte[] bytes, string password, PdfDocumentOpenMode mode = PdfDocumentOpenMode.Modify)
        {
            // The stream wraps the caller's array without copying it, and it is read only.
            var ms = new MemoryStream(bytes, writable: false);
            // An empty password is treated the same as none.
            return password is { Length: > 0 }
                ? PdfReader.Open(ms, password, mode)
                : PdfReader.Open(ms, mode);
        }

        static Output Made(string name, PdfDocument doc)
        {
            var pages = doc.PageCount;
            return new Output(name, Bytes(doc), pages);
        }

        internal static byte[] Bytes(PdfDocument doc)
        {
            using var ms = new MemoryStream();
            doc.Save(ms, closeStream: false);
            return ms.ToArray();
        }

        // ------------------------------------------------------------------ page ranges

        /// <summary>
        /// Turns a range like <c>"1-3, 5, 8-10"</c> into the pages it names, in the order named,
        /// kept to those that exist. Blank or unreadable means every page.
        ///
        /// Order is kept rather than sorted, because <c>"3,1"</c> asks for page three first.
        /// </summary>
        public static List<int> Range(string spec, int pages)
        {
            // Clamping to zero keeps Enumerable.Range from throwing on a negative count. A zero or
            // negative page count gives an empty list.
            var all = Enumerable.Range(1, Math.Max(0, pages)).ToList();
            if (spec is null || spec.Trim().Length == 0) return all;

            var found = new List<int>();
            foreach (var part in spec.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                // Only a dash after the first character makes a range. "-3" falls through to the
                // single-number branch, parses as minus three and is dropped.
                var dash = part.IndexOf('-');
                if (dash > 0)
                {
                    if (!int.TryParse(part[..dash].Trim(), out var from)) continue;
                    if (!int.TryParse(part[(dash + 1)..].Trim(), out var to)) continue;
                    // A reversed range runs backwards, so "5-3" gives 5, 4, 3. Duplicates are
                    // kept, so "1,1" gives page 1 twice and a merge takes it twice.
                    var step = from <= to ? 1 : -1;
                    // Each page is checked on its own, so a range that runs past either end keeps
                    // its real pages: "0-2" on a five-page file gives 1 and 2.
                    for (var p = from; step > 0 ? p <= to : p >= to; p += step)
                        if (p >= 1 && p <= pages) found.Add(p);
                }
                else if (int.TryParse(part, out var one) && one >= 1 && one <= pages)
                {
                    found.Add(one);
                }
            }
            // When no part names a page that exists, the whole document comes back rather than an
            // empty list, so "99" on a five-page file means every page, not none.
            return found.Count > 0 ? found : all;
        }

        // ------------------------------------------------------------------ merge, split

        /// <summary>
        /// Puts the inputs together one after another. A page range on an input takes only
        /// those pages of it.
        /// </summary>
        /// <remarks>
        /// Bookmarks do not survive. Copying a PDF's outline across correctly means rethreading
        /// every destination, and an outline that points at the wrong page is worse than no
        /// outline. The result says so, rather than leaving it to be noticed.
        /// </remarks>
        public static Result Merge(IReadOnlyList<Input> inputs, string outName)
        {
            var result = Result.Empty();
            var merged = new PdfDocument();
            var hadBookmarks = false;

            foreach (var input in inputs)
            {
                try
                {
                    using var doc = Open(input.Bytes, input.Password, PdfDocumentOpenMode.Import);
                    if (doc.PageCount == 0)
                    {
                        result.Skipped.Add((input.Name, "the file has no pages"));
                        continue;
                    }
                    // This only records whether any input had bookmarks. No outline is copied.
                    hadBookmarks |= doc.Outlines.Count > 0;

                    foreach (var p in Range(input.Pages, doc.PageCount))
                    {
                        merged.AddPage(doc.Pages[p - 1]);
                    }
                }
                catch (Exception e)
                {
                    // A file that fails is named and left out. The other inputs still merge.
                    result.Skipped.Add((input.Name, Why(e, input.Password)));
                }
            }

            // When every input was skipped or empty, no file is made and only the skipped list
            // tells why.
            if (merged.PageCount == 0) return result;

            if (hadBookmarks)
                result.Notes.Add("Bookmarks were not carried into the merged file.");

            merged.Options.CompressContentStreams = true;
            result.Files.Add(Made(outName, merged));
            return result;
        }

        /// <summary>
        /// Cuts a PDF apart in one of the ways the options page offers.
        /// </summary>
        /// <param name="stem">
        /// What comes before the separator. The separator is added here, rather than handed in
        /// with the stem, because it depends on the mode: <c>report-p3.pdf</c> for every page but
        /// <c>report-1.pdf</c> for a split every 10 pages, and a caller that knew it had to hand
        /// it both the stem and the right separator would be handed three things to get wrong.
        /// </param>
        /// <param name="n">Pages per piece, for <see cref="SplitMode.EveryN"/>.</param>
        /// <param name="spec">The page starts, for <see cref="SplitMode.AtPages"/>, or the page
        /// range, for <see cref="SplitMode.Extract"/>.</param>
        public static Result Split(Input input, SplitMode mode, int n, string spec, string stem)
        {
            var result = Result.Empty();

            PdfDocument doc;
            // Opened outside a using, so that a failed open can report and return before there is
            // anything to dispose.
            try { doc = Open(input.Bytes, input.Password, PdfDocumentOpenMode.Import); }
            catch (Exception e)
            {
                result.Skipped.Add((input.Name, Why(e, input.Password)));
                return result;
            }

            using (doc)
            {
                var total = doc.PageCount;
                if (total == 0)
                {
                    result.Skipped.Add((input.Name, "the file has no pages"));
                    return result;
                }

                foreach (var (separator, pages) in Groups(mode, n, spec, total))
                {
                    var piece = new PdfDocument();
                    foreach (var p in pages) piece.AddPage(doc.Pages[p - 1]);
                    // A piece with no pages makes no file.
                    if (piece.PageCount == 0) continue;

                    piece.Options.CompressContentStreams = true;
                    result.Files.Add(Made($"{stem}{separator}.pdf", piece));
                }
            }

            return result;
        }

        /// <summary>
        /// Which pages go together, and what each piece is called.
        ///
        /// Every page belongs to exactly one piece, so no page is quietly dropped. Only
        /// <see cref="SplitMode.Extract"/> leaves pages out: it makes one piece of the pages
        /// named and nothing else.
        /// </summary>
        public static List<(string Separator, List<int> Pages)> Groups(SplitMode mode, int n, string spec, int total)
        {
            var groups = new List<(string, List<int>)>();

            switch (mode)
            {
                case SplitMode.EveryPage:
                    for (var p = 1; p <= total; p++) groups.Add(($"-p{p}", new List<int> { p }));
                    break;

                case SplitMode.EveryN:
                    {
                        // An n of zero or less is treated as 1, which would otherwise loop forever
                        // with a step of zero or less.
                        var each = Math.Max(1, n);
                        // With 25 pages and n = 10, the starts are 1, 11 and 21, giving "-1" for
                        // pages 1-10, "-2" for 11-20 and "-3" for 21-25. The Math.Min trims the
                        // last piece.
                        for (var start = 1; start <= total; start += each)
                            groups.Add(($"-{(start - 1) / each + 1}",
                                       Enumerable.Range(start, Math.Min(each, total - start + 1)).ToList()));
                        break;
                    }

                // A blank or unreadable spec makes Range return every page, so every page from 2
                // becomes a start and each page ends up in a piece of its own.
                case SplitMode.AtPages:
                    {
                        // The named pages start a piece; the piece runs to the page before the
                        // next start. Page 1 is always a start, or the document would open
                        // mid-piece.
                        var starts = Range(spec, total).Where(p => p > 1).Distinct().OrderBy(p => p).ToList();
                        // Sorting and removing duplicates matters here because Range keeps the
                        // user's order and repeats. Out of order, to - from + 1 could go negative
                        // and Enumerable.Range would throw. For example, "5,3" on eight pages
                        // gives bounds 1, 3, 5 and pieces 1-2, 3-4 and 5-8.
                        var bounds = new List<int> { 1 };
                        bounds.AddRange(starts);
                        for (var i = 0; i < bounds.Count; i++)
                        {
                            var from = bounds[i];
                            var to = i + 1 < bounds.Count ? bounds[i + 1] - 1 : total;
                            groups.Add(($"-{i + 1}", Enumerable.Range(from, to - from + 1).ToList()));
                        }
                        break;
                    }

                case SplitMode.Extract:
                    {
                        // A blank spec makes Range return every page, so this piece is then the
                        // whole document.
                        groups.Add(("-extract", Range(spec, total)));
                        break;
                    }
            }

            return groups;
        }

        /// <summary>
        /// Puts pages into a PDF at a chosen place.
        ///
        /// The first input is the document that is being added to. The rest are inserted before
        /// the numbered page <paramref name="before"/>, so 1 puts them at the front and one past
        /// the last page puts them on the end.
        /// </summary>
        public static Result Insert(
            Input into,
            IReadOnlyList<Input> inserts,
            int before,
            string outName)
        {
            var result = Result.Empty();

            PdfDocument doc;
            try { doc = Open(into.Bytes, into.Password, PdfDocumentOpenMode.Import); }
            catch (Exception e)
            {
                result.Skipped.Add((into.Name, Why(e, into.Password)));
                return result;
            }

            using (doc)
            {
                if (doc.PageCount == 0)
                {
                    result.Skipped.Add((into.Name, "the file has no pages"));
                    return result;
                }

                // A position of 0 or less goes to the front, and anything past the end goes to the
                // end. The pages of the document are never lost or repeated.
                var spot = Math.Clamp(before, 1, doc.PageCount + 1);
                var joined = new PdfDocument();

                // The pages that stay in front of the insertion.
                for (var p = 1; p < spot; p++) joined.AddPage(doc.Pages[p - 1]);

                foreach (var input in inserts)
                {
                    try
                    {
                        using var extra = Open(input.Bytes, input.Password, PdfDocumentOpenMode.Import);
                        if (extra.PageCount == 0)
                        {
                            result.Skipped.Add((input.Name, "the file has no pages"));
                            continue;
                        }
                        foreach (var p in Range(input.Pages, extra.PageCount))
                        {
                            joined.AddPage(extra.Pages[p - 1]);
                        }
                    }
                    catch (Exception e)
                    {
                        result.Skipped.Add((input.Name, Why(e, input.Password)));
                    }
                }

                // Whatever is left goes after it.
                for (var p = spot; p <= doc.PageCount; p++) joined.AddPage(doc.Pages[p - 1]);

                joined.Options.CompressContentStreams = true;
                result.Files.Add(Made(outName, joined));
            }

            return result;
        }

        /// <summary>
        /// Takes the named pages out and gives back just those, as a PDF of their own.
        ///
        /// Pages that do not exist are dropped, a page given twice is taken once, and the pages
        /// come out in file order. The work itself is a <see cref="Merge"/> of the one input
        /// with those pages as its range.
        /// </summary>
        public static Result Extract(Input input, IEnumerable<int> keep, string outName)
        {
            // An unreadable file counts as zero pages, so every number is filtered out and the
            // reason comes from WhyNotReadable below.
            var pages = PageCount(input.Bytes, input.Password);
            var wanted = keep.Where(p => p >= 1 && p <= pages).Distinct().OrderBy(p => p).ToList();

            if (wanted.Count > 0)
                return Merge(new[] { input with { Pages = string.Join(",", wanted) } }, outName);

            var result = Result.Empty();
            // WhyNotReadable gives null for a readable file with pages, so only then does the
            // fallback say the pages were missing.
            result.Skipped.Add((input.Name, WhyNotReadable(input.Bytes, input.Password) ?? "none of those pages is in this file"));
            return result;
        }

        /// <summary>A PDF of the given number of blank A4 pages.</summary>
        public static byte[] Blank(int pages)
        {
            var doc = new PdfDocument();
            // Zero or a negative count still gives one page.
            for (var i = 0; i < Math.Max(1, pages); i++)
            {
                var page = doc.AddPage();
                page.Width = XUnit.FromPoint(A4W);
                page.Height = XUnit.FromPoint(A4H);
            }
            return Bytes(doc);
        }

        /// <summary>
        /// Takes out the pages the user ticked. What is left keeps its order.
        /// </summary>
        public static Result Remove(Input input, IEnumerable<int> drop, string outName)
        {
            var result = Result.Empty();

            PdfDocument doc;
            try { doc = Open(input.Bytes, input.Password, PdfDocumentOpenMode.Import); }
            catch (Exception e)
            {
                result.Skipped.Add((input.Name, Why(e, input.Password)));
                return result;
            }

            using (doc)
            {
                if (doc.PageCount == 0)
                {
                    result.Skipped.Add((input.Name, "the file has no pages"));
                    return result;
                }

                var gone = new HashSet<int>(drop);
                var kept = new PdfDocument();
                for (var p = 1; p <= doc.PageCount; p++)
                    if (!gone.Contains(p)) kept.AddPage(doc.Pages[p - 1]);

                // Removing every page is refused rather than giving a PDF with no pages. Numbers
                // that are not pages of the file simply match nothing.
                if (kept.PageCount == 0)
                {
                    result.Skipped.Add((input.Name, "that would take out every page"));
                    return result;
                }

                kept.Options.CompressContentStreams = true;
                result.Files.Add(Made(outName, kept));
            }

            return result;
        }

        /// <summary>
        /// The turn each page records, in degrees clockwise, by page number from 1.
        ///
        /// This is <see cref="PdfSharp.Pdf.PdfPage.Rotate"/> as the file stores it. An unreadable
        /// file gives an empty map.
        /// </summary>
        public static Dictionary<int, int> Rotations(byte[] pdf, string password = null)
        {
            var turns = new Dictionary<int, int>();
            try
            {
                using var doc = Open(pdf, password, PdfDocumentOpenMode.Import);
                // Keys start at 1 to match page numbers elsewhere. Every page gets an entry,
                // turned or not.
                for (var p = 0; p < doc.PageCount; p++) turns[p + 1] = doc.Pages[p].Rotate;
            }
            catch (Exception)
            {
                // An unreadable file has no pages to turn.
            }
            return turns;
        }

        /// <summary>
        /// Turns the pages the user chose. Turns in quarter circles, either way.
        ///
        /// What is stored is the page's own <see cref="PdfPage.Rotate"/>, added to the turn the
        /// page already records, so the text layer still lines up and the file still converts.
        /// Pages that do not exist are ignored.
        /// </summary>
        public static Result Rotate(Input input, IReadOnlyDictionary<int, int> turns, string outName)
        {
            var result = Result.Empty();

            try
            {
                // Modify rather than Import, because this document is itself saved as the result.
                // The other operations copy pages into a new document instead.
                using var doc = Open(input.Bytes, input.Password, PdfDocumentOpenMode.Modify);
                if (doc.PageCount == 0)
                {
                    result.Skipped.Add((input.Name, "the file has no pages"));
                    return result;
                }

                foreach (var (p, quarters) in turns)
                {
                    if (p < 1 || p > doc.PageCount) continue;
                    var page = doc.Pages[p - 1];
                    // The C# remainder keeps the sign of the left side, so the + 360 brings a
                    // negative turn back into 0 to 359. For example, Rotate 90 turned by -3
                    // quarters gives 90 - 270 = -180, then 180.
                    page.Rotate = ((page.Rotate + quarters * 90) % 360 + 360) % 360;
                }

                result.Files.Add(Made(outName, doc));
            }
            catch (Exception e)
            {
                result.Skipped.Add((input.Name, Why(e, input.Password)));
            }

            return result;
        }

        /// <summary>
        /// Puts JPEGs or PNGs into a PDF, in the order they were given.
        ///
        /// <see cref="PageFit.A4"/> places each image on an A4 page, landscape where the image
        /// is landscape, with a 10 mm margin all round. <see cref="PageFit.Image"/> makes the
        /// page the size of the image.
        ///
        /// An image that will not decode is skipped and named rather than failing the run.
        /// </summary>
        public static Result ImagesToPdf(IReadOnlyList<Input> images, PageFit fit, string outName)
        {
            var result = Result.Empty();
            var pdf = new PdfDocument();
            foreach (var input in images)
            {
                try
                {
                    using var stream = new MemoryStream(input.Bytes, writable: false);
                    // The image decodes before AddPage, so an image that fails to decode leaves no
                    // blank page behind.
                    using var image = XImage.FromStream(stream);

                    var page = pdf.AddPage();
                    if (fit == PageFit.Image)
                    {
                        // Each pixel becomes 0.75 pt, which is 96 pixels to the inch. For example,
                        // a 960-pixel-wide image gives a 720 pt, ten-inch page.
                        page.Width = XUnit.FromPoint(image.PixelWidth * 72d / 96d);
                        page.Height = XUnit.FromPoint(image.PixelHeight * 72d / 96d);
                        using var g = XGraphics.FromPdfPage(page);
                        g.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                    }
                    else
                    {
                        // A square image counts as portrait.
                        var landscape = image.PixelWidth > image.PixelHeight;
                        page.Width = XUnit.FromPoint(landscape ? A4H : A4W);
                        page.Height = XUnit.FromPoint(landscape ? A4W : A4H);

                        // Leave a 10 mm margin on every side.
                        var areaW = page.Width.Point - Margin * 2;
                        var areaH = page.Height.Point - Margin * 2;

                        // The image scales to fit the margin box whichever side binds, so small
                        // images are enlarged too. For example, a 2000×1000 image on landscape A4
                        // gets a box of 785.19×538.58. The scale is min(0.3926, 0.5386), so it
                        // draws 785.19×392.6 at x 28.35, y about 101.3.
                        var scale = Math.Min(areaW / image.PixelWidth, areaH / image.PixelHeight);
                        var w = image.PixelWidth * scale;
                        var h = image.PixelHeight * scale;

                        using var g = XGraphics.FromPdfPage(page);
                        g.DrawImage(image, (page.Width.Point - w) / 2, (page.Height.Point - h) / 2, w, h);
                    }
                }
                catch (Exception)
                {
                    result.Skipped.Add((input.Name, "the file could not be read as a JPEG or PNG"));
                }
            }

            if (pdf.PageCount == 0) return result;

            pdf.Options.CompressContentStreams = true;
            result.Files.Add(Made(outName, pdf));
            return result;
        }

        /// <summary>
        /// The name a piece takes, made unique.
        ///
        /// A name that is already taken gains " (2)", " (3)" and so on, so two pieces that want
        /// the same name both survive.
        /// </summary>
        public static string Unique(string name, HashSet<string> taken)
        {
            // Add returns false when the name is present, so a free name is claimed and returned
            // in one step. With a set from Names, "Report.PDF" counts as taken by "report.pdf".
            if (taken.Add(name)) return name;

            // Only the last dot splits off the extension, so "a.tar.gz" becomes "a.tar (2).gz". A
            // name with no dot gets the number on the end.
            var dot = name.LastIndexOf('.');
            var stem = dot < 0 ? name : name[..dot];
            var ext = dot < 0 ? "" : name[dot..];
            // This always ends, because the set is finite and each try either finds a free name or
            // moves to the next number. With "report.pdf" taken, the next two are "report (2).pdf"
            // and "report (3).pdf".
            for (var i = 2; ; i++)
            {
                var candidate = $"{stem} ({i}){ext}";
                if (taken.Add(candidate)) return candidate;
            }
        }

        /// <summary>A fresh set to <see cref="Unique"/> against.</summary>
        public static HashSet<string> Names(IEnumerable<string> seed = null) =>
            new(seed ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

        internal static string Why(Exception e, string password) =>
            e is PdfReaderException r && r.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                ? password is { Length: > 0 } ? "the password was not accepted" : "the file is password-protected"
                : "the file could not be read as a PDF";

        // ------------------------------------------------------------------ results

        public sealed record Input(string Name, byte[] Bytes, string Password = null, string Pages = null);

        public sealed record Output(string Name, byte[] Bytes, int Pages);

        /// <summary>What a run produced, and what it did with the files it was given.</summary>
        public sealed record Result(
            List<Output> Files,
            List<(string Name, string Reason)> Skipped,
            List<string> Notes)
        {
            /// <summary>
            /// Each result gets its own lists, so one run's skipped files never show up in
            /// another's.
            /// </summary>
            public static Result Empty() => new(new(), new(), new());

            /// <summary>
            /// Summed as long so that many large files cannot overflow an int.
            /// </summary>
            public long TotalBytes => Files.Sum(f => (long)f.Bytes.Length);
        }
    }
}
