using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace JalriVex.Core.Dues;

/// <summary>
/// A challan PDF read as words and their positions, top-down in points. A page without a text
/// layer goes to the page reader when one is given; without one it is reported, not guessed.
/// </summary>
public static class ChallanPdf
{
    public delegate IReadOnlyList<Word>? PageReader(byte[] pdf, int page);

    /// <summary>What one PDF gave: its words, the pages read off the rendered image, and the pages
    /// nothing could be read from. `Problem` says why when there are no words at all.</summary>
    public sealed record ChallanRead(List<Word> Words, string? Problem, bool Ocr, List<int> OcrPages, List<int> Unreadable);

    public static ChallanRead Read(byte[] pdf, PageReader? ocr)
    {
        var words = new List<Word>();
        var ocrPages = new List<int>();
        var unread = new List<int>();
        try
        {
            using var doc = PdfDocument.Open(pdf);
            for (var n = 1; n <= doc.NumberOfPages; n++)
            {
                var page = doc.GetPage(n);
                var found = page.GetWords().Where(w => w.Text.Trim().Length > 0)
                    .Select(w => new Word(w.Text, w.BoundingBox.Left, page.Height - w.BoundingBox.Top,
                        w.BoundingBox.Width, w.BoundingBox.Height, n))
                    .ToList();
                if (found.Count == 0 && ocr?.Invoke(pdf, n) is { Count: > 0 } seen)
                {
                    found = seen.Where(w => w.Text.Trim().Length > 0).Select(w => w with { Page = n }).ToList();
                    if (found.Count > 0) ocrPages.Add(n);
                }
                if (found.Count == 0) unread.Add(n);
                words.AddRange(found);
            }
        }
        catch (Exception ex)
        {
            return new ChallanRead([], "The PDF could not be opened: " + ex.Message, false, [], []);
        }

        string? problem = null;
        if (words.Count == 0)
            problem = unread.Count == 0 ? "The PDF has no pages."
                : ocr == null
                    ? "This PDF has no text layer — it is a scanned image — and there is no page recognition on this computer to read it. Enter the challan by hand, or read it where page recognition is available."
                    : "No text could be read off this PDF, even by recognising the printed page.";
        return new ChallanRead(words, problem, ocrPages.Count > 0, ocrPages, unread);
    }
}

/// <summary>
/// One printout can hold several challans. A page begins a new one when it pays another head, or
/// carries a reference of a kind the document so far already has, with another value.
/// </summary>
public static class ChallanSplit
{
    private static readonly (string Kind, Regex Re)[] Kinds =
    [
        ("TRRN", new Regex(@"\bTRRN\s*(?:No\.?|Number)?\s*[:.\-]?\s*(\d{13})\b", RegexOptions.IgnoreCase)),
        ("CPIN", new Regex(@"\bCPIN\s*[:.\-]?\s*(\d{14})\b", RegexOptions.IgnoreCase)),
        ("CIN", new Regex(@"\bCIN\s*(?:No\.?)?\s*[:.\-]?\s*([A-Z0-9]{15,22})\b")),
        ("challan number", new Regex(@"\bChallan\s*(?:Serial\s*)?(?:No\.?|Number)\s*[:.\-]?\s*(\d{5,20})\b", RegexOptions.IgnoreCase)),
        ("transaction number", new Regex(@"\bTransaction\s*(?:No\.?|Number)\s*[:.\-]?\s*([A-Z0-9]{6,})\b", RegexOptions.IgnoreCase)),
    ];

    public static List<List<Word>> Segments(IEnumerable<Word> words)
    {
        var segments = new List<List<Word>>();
        var seen = new Dictionary<string, HashSet<string>>();
        var head = "UNKNOWN";
        foreach (var page in words.GroupBy(w => w.Page).OrderBy(g => g.Key))
        {
            var mine = page.ToList();
            var ids = ByKind(mine);
            var pageHead = Challans.FromText(new LineDoc(mine));
            var fresh = segments.Count == 0
                        || (pageHead != "UNKNOWN" && head != "UNKNOWN" && pageHead != head)
                        || ids.Any(k => seen.TryGetValue(k.Kind, out var had) && !k.Values.Any(had.Contains));
            if (fresh)
            {
                segments.Add([]);
                seen.Clear();
                head = "UNKNOWN";
            }
            segments[^1].AddRange(mine);
            foreach (var (kind, values) in ids)
            {
                if (!seen.TryGetValue(kind, out var set)) seen[kind] = set = [];
                set.UnionWith(values);
            }
            if (head == "UNKNOWN") head = pageHead;
        }
        return segments;
    }

    /// <summary>The distinct references of each kind the words carry, kinds with none left out.</summary>
    public static List<(string Kind, IReadOnlyList<string> Values)> ByKind(IEnumerable<Word> words)
    {
        var text = new LineDoc(words).Joined;
        return Kinds
            .Select(k => (k.Kind, (IReadOnlyList<string>)k.Re.Matches(text).Select(m => m.Groups[1].Value).Distinct().ToList()))
            .Where(k => k.Item2.Count > 0)
            .ToList();
    }
}
