
/*
 * Lays out a summary sheet and turns the paths the user gave into the list of files to read.
 * WriteSummary puts the title in row 1, the note in row 2, headers in row 4 and data from row 5,
 * with the same null handling and cell formats as Save. Expand searches folders recursively, keeps
 * only .txt and .tds files, and removes duplicates.
 */
namespace JalriVex.Core.Conso;

public static partial class ConsoFile
{
    static void WriteSummary(XlsxBook.Sheet ws, string title, string note, string[] headers, Fld[] kinds, List<object?[]> rows)
    {
        ws.At(1, 1, XlsxBook.Lit(title)).Bold().Size(12);
        ws.At(2, 1, XlsxBook.Lit(note)).Italic(9.5).Wrap();
        for (int c = 0; c < headers.Length; c++)
        {
            ws.At(4, c + 1, XlsxBook.Lit(headers[c])).Bold();
            // Text columns get the header length plus 6, clamped to 14–40; other columns get 18.
            ws.Width(c + 1, kinds[c] == Fld.Text ? Math.Clamp(headers[c].Length + 6, 14, 40) : 18);
        }
        // Column 1 is then widened to 40 whatever its kind, overriding the loop's width.
        ws.Width(1, 40);
        int r = 5;
        foreach (var row in rows)
        {
            for (int c = 0; c < row.Length && c < headers.Length; c++)
            {
                var v = row[c]; if (v == null) continue;
                var s = ws.At(r, c + 1, v is string x ? XlsxBook.Lit(x) : v);
                if (v is double) s.Num(Money);
                else if (v is DateTime) s.Num("dd-mm-yyyy");
            }
            r++;
        }
        // An empty summary still gets a visible line in row 5, where data would start.
        if (rows.Count == 0) ws.At(5, 1, XlsxBook.Lit("Nothing in the files read.")).Italic(11);
        ws.Freeze = "A5";
    }

    /// <summary>Files and folders; folders are searched in full for .txt and .tds files.</summary>
    public static List<string> Expand(IEnumerable<string> paths)
    {
        var list = new List<string>();
        foreach (var path in paths)
            if (Directory.Exists(path))
                list.AddRange(Directory.EnumerateFiles(path, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 }).Where(IsConso));
            else if (IsConso(path)) list.Add(path);
        // Duplicates are dropped ignoring case before sorting, so the same file named twice is
        // read only once.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p).ToList();
    }

    static bool IsConso(string p) => p.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".tds", StringComparison.OrdinalIgnoreCase);
}
