/*
 * Reads caret-delimited conso files into one table per record tag, then writes those tables to a
 * workbook. Read goes through each path, skips any file with no caret, and tracks the form, TAN,
 * quarter and deductor name from the latest batch header. It puts that context in front of every
 * row. Each tag's layout in Known then supplies the headers and field kinds, and Read1 uses the
 * kinds to parse each field. Save writes one sheet per tag. When no row picker is passed, it also
 * adds two summary sheets built by SectionSummary and InterestPaid through WriteSummary.
 */
using System.Globalization;

namespace JalriVex.Core.Conso;

public static partial class ConsoFile
{
    /// <summary>
    /// Every row starts with these five columns in this order, and the summaries index them by
    /// position (r[1] form, r[2] quarter, r[3] TAN, r[4] name), so reordering them breaks those
    /// readers.
    /// </summary>
    public static readonly string[] Context = { "File", "Form", "Quarter", "TAN", "Deductor Name" };

    /// <summary>
    /// Used for sheet names: "CD" gives "CD - Challan detail", and a tag with no label such as "?"
    /// gives "? - Other records".
    /// </summary>
    public static string Label(string rec) => rec + " - " + (Labels.TryGetValue(rec, out var l) ? l : "Other records");

    /// <summary>
    /// Rows from every file are pooled by tag, so one table holds a tag's rows from all files. A
    /// file that throws partway keeps the rows it had already yielded, because ReadLines reads
    /// lazily.
    /// </summary>
    public static Dictionary<string, ConsoTable> Read(IEnumerable<string> paths, ICollection<string>? unreadable = null)
    {
        var bytag = new Dictionary<string, List<(string[] ctx, string[] row)>>();
        foreach (var path in paths)
        {
            // The quarter starts from the file name and is replaced only by a batch header with a
            // non-blank quarter field.
            string file = Path.GetFileName(path), quarter = QuarterOf(file);
            // These are reset for each file so one file's batch context never carries into the
            // next; rows before the first BH get empty strings.
            string form = "", tan = "", name = "";
            try
            {
                // The file is read twice: Any stops at the first line containing a caret, and a
                // file without one is reported and skipped.
                if (!File.ReadLines(path).Any(l => l.Contains('^'))) { unreadable?.Add(file + " — not a conso file: no caret-delimited record in it"); continue; }
                foreach (var raw in File.ReadLines(path)) if (raw.Trim().Length > 0)
                {
                    string[] line = raw.TrimEnd('\r').Split('^');
                    // The tag is trimmed and upper-cased so " bh" counts as BH; a line with no
                    // caret has no second field and is filed under "?".
                    string tag = line.Length > 1 ? line[1].Trim().ToUpperInvariant() : "?";
                    // The context is updated before the BH row itself is stored, so the header row
                    // and every row after it, up to the next BH, carry its values.
                    if (tag == "BH")
                    {
                        // Each index is bounds-checked because short lines may stop before these
                        // fields.
                        if (line.Length > FQuarter && line[FQuarter].Trim().Length > 0) quarter = line[FQuarter].Trim();
                        if (line.Length > FForm) form = line[FForm].Trim();
                        if (line.Length > FTan) tan = line[FTan].Trim();
                        if (line.Length > FName) name = line[FName].Trim();
                    }
                    if (!bytag.TryGetValue(tag, out var l)) bytag[tag] = l = new();
                    l.Add((new[] { file, form, quarter, tan, name }, line));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // Only I/O, access and security errors are caught; any other exception propagates
                // to the caller.
                unreadable?.Add(file + " — " + ex.Message);
            }
        }
        var tables = new Dictionary<string, ConsoTable>();
        foreach (var (tag, rows) in bytag)
        {
            // Width is the longest row seen for the tag; shorter rows are padded with nulls so
            // every row matches the header count.
            int width = rows.Max(r => r.row.Length);
            var known = Known.TryGetValue(tag, out var k) ? k : new Dictionary<int, (string, Fld)>();
            // A known field gets its name plus position, e.g. CD field 20 becomes "Section (F20)";
            // fields beyond the layout become "F41" and so on.
            string[] hdr = Context.Concat(Enumerable.Range(0, width).Select(i =>
                known.TryGetValue(i, out var c) ? $"{c.Item1} (F{i})" : $"F{i}")).ToArray();
            // Kinds line up with the headers: the context columns are text, and unknown fields
            // fall back to text.
            var kinds = Enumerable.Repeat(Fld.Text, Context.Length).Concat(
                Enumerable.Range(0, width).Select(i => known.TryGetValue(i, out var c) ? c.Item2 : Fld.Text)).ToArray();

            var body = rows.Select(it => it.ctx.Cast<object?>().Concat(
                Enumerable.Range(0, width).Select(i =>
                    i < it.row.Length ? Read1(it.row[i], kinds[Context.Length + i]) : null)).ToArray()).ToList();
            tables[tag] = new ConsoTable(tag, hdr, kinds, body);
        }
        return tables;
    }

    /// <summary>
    /// Takes the first Q1–Q4 in the name regardless of case, e.g. "form_q2.txt" gives "Q2"; no
    /// match gives an empty string.
    /// </summary>
    static string QuarterOf(string file) => System.Text.RegularExpressions.Regex.Match(file, @"Q[1-4]", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value.ToUpperInvariant();

    /// <summary>
    /// A blank field becomes null, and a value that fails to parse stays as trimmed text, so
    /// nothing read is dropped.
    /// </summary>
    static object? Read1(string raw, Fld kind)
    {
        string t = raw.Trim();
        if (t.Length == 0) return null;
        switch (kind)
        {
            case Fld.Money:
                // NumberStyles.Any accepts thousands separators, signs and parentheses, so
                // "1,234.50" gives 1234.5; infinity is rejected and the text is kept.
                return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out double d) && double.IsFinite(d) ? d : t;
            case Fld.Int:
                // left as text when it cannot be a number
                return long.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out long l) ? l : t;
            case Fld.Date:
                // single-digit days are written with and without the leading zero, so pad first.
                return DateTime.TryParseExact(t.PadLeft(8, '0'), "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : t;
            default:
                return t;
        }
    }

    /// <summary>
    /// When pick is given it supplies the rows written for each table instead of all rows, and the
    /// two summary sheets are left out.
    /// </summary>
    public static void Save(IReadOnlyDictionary<string, ConsoTable> tables, string path,
                            Func<ConsoTable, IEnumerable<object?[]>>? pick = null)
    {
        var book = new XlsxBook();
        // Tags are written in ordinal order, so BH, CD, DD, FH and SD appear in that sequence.
        foreach (var tag in tables.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            var t = tables[tag];
            var ws = book.Add(t.Label);
            // Width is the header length plus 2, clamped to 12–40: "F3" gets 12 and a 50-character
            // header gets 40.
            for (int c = 0; c < t.Headers.Length; c++) { ws.At(1, c + 1, XlsxBook.Lit(t.Headers[c])).Bold(); ws.Width(c + 1, Math.Clamp(t.Headers[c].Length + 2, 12, 40)); }
            int r = 2;
            foreach (var row in pick?.Invoke(t) ?? t.Rows)
            {
                // Cells beyond the header count are not written, and null cells are left empty.
                for (int c = 0; c < row.Length && c < t.Headers.Length; c++)
                {
                    var v = row[c]; if (v == null) continue;
                    // Strings go through Lit while numbers and dates keep their type, so doubles
                    // get the money format and DateTime values get day-month-year.
                    var s = ws.At(r, c + 1, v is string x ? XlsxBook.Lit(x) : v);
                    if (v is double) s.Num(Money);
                    else if (v is DateTime) s.Num("dd-mm-yyyy");
                }
                r++;
            }
            // Freezing at A2 keeps the header row in view.
            ws.Freeze = "A2";
        }
        if (pick == null)
        {
            WriteSummary(book.Add("TDS Summary"), "FORM 3CD CLAUSE 34(a) — TAX DEDUCTED, BY SECTION",
                "Every deductee record in the files read, grouped by deductor and section of Chapter XVII-B. The Form also asks for the nature of payment, the amount on which tax was deductible and the tax deductible at the specified rate — none of which the conso file states. This is what the return actually carries; the clause is the auditor's to complete.",
                new[] { "Deductor", "TAN", "Section", "Total Amount Paid", "Tax Deducted" },
                new[] { Fld.Text, Fld.Text, Fld.Text, Fld.Money, Fld.Money }, SectionSummary(tables));
            WriteSummary(book.Add("Interest Payable"), "FORM 3CD CLAUSE 34(c) — INTEREST UNDER SECTION 201(1A) / 206C(7)",
                "The challans in the files read that carry interest. A conso file records only interest that was actually deposited, so payable and paid are one number here — " +
                "interest that fell due and was never paid leaves no challan and cannot appear. Check the clause against the TRACES default summary before reporting it.",
                new[] { "Deductor", "TAN", "Interest Payable", "Amount Paid", "Date of Payment" },
                new[] { Fld.Text, Fld.Text, Fld.Money, Fld.Money, Fld.Date }, InterestPaid(tables));
        }
        book.Save(path);
    }
}
