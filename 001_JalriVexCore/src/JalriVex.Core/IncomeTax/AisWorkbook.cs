/*
 * Turns a parsed AIS document into an XlsxBook in two passes. Build first adds every tab in its
 * final order, so the Summary and Sources tabs can link to category tabs that are only filled
 * afterwards. It then fills each tab. Summary, Sources, Category and Flat write cells from the top
 * down with a running row counter, and helpers such as Pairs and Note return or advance that
 * counter. Put and WidthOf apply the same column-kind rules, so a column's number format and its
 * width both follow whether it holds whole numbers, money or dates. Adds decides which columns get
 * total formulas.
 */
using System.Globalization;

namespace JalriVex.Core.IncomeTax;

/// <summary>
/// The Annual Information Statement laid out as an Excel workbook that can be sorted, filtered and pivoted. A summary
/// tab first; then, where the AIS has list categories, one tab with every source of every such category and a
/// hyperlink to its tab; then one tab per information category, built from the AIS's own rows, so the source lines tie
/// back to the statement line for line; then Feedback; then Rejected feedback.
/// </summary>
public static class AisWorkbook
{
    /// <summary>
    /// Amounts written as text into fact lines and notes are formatted with this culture. Plural
    /// and the inactive count use the thread's current culture instead.
    /// </summary>
    static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");
    /// <summary>
    /// This format has three sections: positives, negatives in parentheses, and zero shown as a
    /// dash.
    /// </summary>
    const string Inr = "#,##,##0.00;(#,##,##0.00);\"-\""; // every column of rupees uses the same format
    const string Whole = "#,##0";
    const string HeadFill = "D9E2F3"; // a column header
    const string BandFill = "E8EEF3"; // a part heading
    const string NoteFill = "FFF2CC"; // a caveat that must not be read past
    const string InactiveFill = "EFEFEF"; // a line the AIS no longer carries — shaded out

    /// <summary>A number that is not money — a price per share, a count of holders — kept out of the money total.</summary>
    static readonly System.Text.RegularExpressions.Regex NotAdditive =
        new("per unit|unit fmv|price|rate|holders|parties|count|quantity|total value", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds the whole workbook in memory and then writes it to the given path.
    /// </summary>
    public static void Save(AisDocument doc, string path) => Build(doc).Save(path);

    public static XlsxBook Build(AisDocument doc)
    {
        // Tabs appear in the order they are added. Every sheet is therefore created here, before
        // any content is written, so Summary can already link to category sheets filled below.
        var wb = new XlsxBook();
        var summary = wb.Add("Summary");
        // Despite the name, this holds the categories that are not tables. Only these carry
        // per-source elements for the Sources tab.
        var tables = doc.Categories.Where(c => !c.IsTable).ToList();
        var sources = tables.Count > 0 ? wb.Add("Sources") : null;
        // The category objects themselves are the keys, so later lookups by category find the
        // sheet made for it here.
        var sheets = doc.Categories.ToDictionary(c => c, c => wb.Add(SheetName(c)));
        var feedback = doc.Feedback?.Rows is { Count: > 0 } ? wb.Add("Feedback") : null;
        var rejected = doc.RejectedFeedback?.Rows is { Count: > 0 } ? wb.Add("Rejected feedback") : null;

        Summary(summary, doc, sheets);
        if (sources != null)
        {
            Sources(sources, tables, sheets);
        }

        foreach (var cat in doc.Categories)
        {
            Category(sheets[cat], cat);
        }

        if (feedback != null)
        {
            Flat(feedback, "Feedback given on AIS information", doc.Feedback!, "The taxpayer's feedback, one line per transaction it was given on. The derived value on the category sheet is the figure after this feedback.");
        }

        if (rejected != null)
        {
            Flat(rejected, "Feedback the source did not accept", doc.RejectedFeedback!, "");
        }

        return wb;
    }

    /// <summary>
    /// The part goes first, then the title, or the code when the title is empty. With Part "B1", an
    /// empty title and code "X", the name is "B1 X". Trim removes the leading space when Part is
    /// empty.
    /// </summary>
    static string SheetName(AisCategory c) => $"{c.Part} {(c.Title.Length > 0 ? c.Title : c.Code)}".Trim();

    /// <summary>A hyperlink cell naming the other tab — the file navigates by these, so the name is quoted the way Excel needs it.</summary>
    static string Link(XlsxBook.Sheet target) => $"=HYPERLINK(\"#{XlsxBook.Quoted(XlsxBook.SheetRef(target.Name))}!A1\",\"{XlsxBook.Quoted(target.Name)}\")";

    static void Summary(XlsxBook.Sheet ws, AisDocument doc, Dictionary<AisCategory, XlsxBook.Sheet> sheets)
    {
        // The counter always points at the next free row. Each write that uses r++ moves it down
        // one.
        var r = 1;
        ws.At(r++, 1, XlsxBook.Lit(doc.Title)).Bold().Size(14);
        if (doc.Name.Length > 0)
        {
            ws.At(r++, 1, XlsxBook.Lit(doc.Name)).Bold().Size(12);
        }

        var ids = new List<string>();
        if (doc.Pan.Length > 0)
        {
            ids.Add("PAN " + doc.Pan);
        }

        if (doc.FinancialYear.Length > 0)
        {
            ids.Add("Financial year " + doc.FinancialYear);
        }

        if (doc.AssessmentYear.Length > 0)
        {
            ids.Add("Assessment year " + doc.AssessmentYear);
        }

        if (ids.Count > 0)
        {
            ws.At(r++, 1, XlsxBook.Lit(string.Join("   ·   ", ids)));
        }

        // Leaves one blank row before the Part A block.
        r++;
        // Pairs returns r unchanged when there are no pairs, so an empty block takes up no rows.
        r = Pairs(ws, r, "Part A — General information", doc.PartA);
        r = Pairs(ws, r, "The file", doc.About);

        ws.At(r++, 1, XlsxBook.Lit("Information summary")).Bold().Size(12);
        string[] head = ["Part", "Information category", "Information code", "Description", "Sources", "Transactions", "Amount reported", "Derived amount (after feedback)", "Inactive lines (not counted)", "Sheet"];
        for (var i = 0; i < head.Length; i++)
        {
            ws.At(r, i + 1, XlsxBook.Lit(head[i])).Bold().Fill(HeadFill).Wrap();
        }

        r++;

        // A band row is written only when the part differs from the previous category's part.
        // Categories must therefore arrive grouped by part, or the same part gets more than one
        // band.
        string? part = null;
        foreach (var c in doc.Categories)
        {
            if (c.Part != part)
            {
                part = c.Part;
                var heading = c.PartHeading.Length > 0 ? $"Part {c.Part} — {c.PartHeading}" : $"Part {c.Part}";
                // All ten header columns are shaded first, so the band spans the table's width and
                // not just the cell holding the heading text.
                for (var i = 1; i <= head.Length; i++)
                {
                    ws.At(r, i, null).Fill(BandFill);
                }

                ws.At(r++, 1, XlsxBook.Lit(heading)).Bold().Fill(BandFill);
            }

            ws.At(r, 1, XlsxBook.Lit(c.Part));
            ws.At(r, 2, XlsxBook.Lit(c.Title));
            ws.At(r, 3, XlsxBook.Lit(c.Code));
            ws.At(r, 4, XlsxBook.Lit(c.Description));
            // Only non-table categories have a source count. For table categories the Sources cell
            // stays blank rather than showing zero.
            if (!c.IsTable)
            {
                ws.At(r, 5, (double)c.Sources).Num(Whole);
            }

            ws.At(r, 6, c.Count).Num(Whole);
            if (c.Amount is { } a)
            {
                ws.At(r, 7, a).Num(Inr);
            }

            if (c.Derived is { } d)
            {
                ws.At(r, 8, d).Num(Inr);
            }

            // Zero inactive lines leaves the cell empty, so only categories with superseded lines
            // stand out in shading.
            if (c.Inactive > 0)
            {
                ws.At(r, 9, (double)c.Inactive).Num(Whole).Fill(InactiveFill);
            }

            ws.At(r, 10, Link(sheets[c])).Link();
            r++;
        }

        // With no categories, only the header row appears, and this line explains the gap beneath
        // it.
        if (doc.Categories.Count == 0)
        {
            ws.At(r++, 2, XlsxBook.Lit("The AIS carries no information in Part B.")).Italic(11);
        }

        r++;
        Note(ws, ref r, "The amounts are what each source reported to the Income Tax Department, as the AIS shows them — not income as computed. Agree them to the books and the documents before they go into a return.");
        Note(ws, ref r, "\"Transactions\" and \"Amount reported\" are the AIS's own summary figures for each source, added up. They leave out inactive lines — a report the source has since superseded — which the category's sheet still lists, shaded.");
        if (doc.NotRead.Count > 0)
        {
            // The unread parts are joined with semicolons into one sentence, so the note stays on
            // a single row however many there are.
            Note(ws, ref r, "Parts of the file this build does not lay out (they are still in the JSON): " + string.Join("; ", doc.NotRead) + ".");
        }

        ws.SetWidths([8, 44, 18, 52, 9, 13, 18, 18, 13, 32]);
    }

    /// <summary>
    /// Keys go in column 2 and values in column 3, one row each. The result is one past the last
    /// pair plus a blank spacer row, ready for the next block.
    /// </summary>
    static int Pairs(XlsxBook.Sheet ws, int r, string title, List<KeyValuePair<string, string>> pairs)
    {
        if (pairs.Count == 0)
        {
            return r;
        }

        ws.At(r++, 1, XlsxBook.Lit(title)).Bold().Size(12);
        foreach (var (k, v) in pairs)
        {
            ws.At(r, 2, XlsxBook.Lit(k)).Bold();
            ws.At(r++, 3, XlsxBook.Lit(v));
        }

        return r + 1;
    }

    static void Note(XlsxBook.Sheet ws, ref int r, string text)
    {
        ws.At(r++, 1, XlsxBook.Lit(text)).Italic(9.5).Fill(NoteFill);
    }

    static void Sources(XlsxBook.Sheet ws, List<AisCategory> cats, Dictionary<AisCategory, XlsxBook.Sheet> sheets)
    {
        ws.At(1, 1, XlsxBook.Lit("Every source, one line each")).Bold().Size(13);
        ws.At(2, 1, XlsxBook.Lit("The AIS's own summary line for each source of each category. Filter on a category, a source or a PAN.")).Italic(10);

        string[] head = ["Part", "Information category", "Information code", "Description", "Information source", "Source ID", "Count", "Amount reported", "Derived amount", "Category code", "Qualifies for", "Sheet"];
        for (var i = 0; i < head.Length; i++)
        {
            ws.At(4, i + 1, XlsxBook.Lit(head[i])).Bold().Fill(HeadFill).Wrap();
        }

        // Data starts at row 5: the title is in row 1, the caption in row 2, row 3 is blank and
        // the header is in row 4. The freeze and filter below depend on this layout.
        var r = 5;
        foreach (var cat in cats)
        {
            // Each element becomes its own row, so a category with three sources takes up three
            // rows.
            foreach (var e in cat.Elements)
            {
                ws.At(r, 1, XlsxBook.Lit(cat.Part));
                ws.At(r, 2, XlsxBook.Lit(e.Title));
                ws.At(r, 3, XlsxBook.Lit(e.Code));
                ws.At(r, 4, XlsxBook.Lit(e.Description));
                ws.At(r, 5, XlsxBook.Lit(e.Source));
                ws.At(r, 6, XlsxBook.Lit(e.SourceId));
                if (e.Count is { } n)
                {
                    ws.At(r, 7, n).Num(Whole);
                }

                if (e.Amount is { } a)
                {
                    ws.At(r, 8, a).Num(Inr);
                }

                if (e.Derived is { } d)
                {
                    ws.At(r, 9, d).Num(Inr);
                }

                ws.At(r, 10, XlsxBook.Lit(e.CategoryCode));
                ws.At(r, 11, XlsxBook.Lit(e.QualifiesFor));
                ws.At(r, 12, Link(sheets[cat])).Link();
                r++;
            }
        }

        ws.SetWidths([7, 34, 16, 44, 44, 18, 8, 17, 15, 10, 12, 30]);
        // Freezing at A5 keeps rows 1 to 4, including the header, in view while scrolling.
        ws.Freeze = $"A{5}";
        // The range runs from the header to the last data row. It never ends before row 5, so with
        // no elements it becomes A4:L5 rather than a header-only range.
        ws.Filter = $"A{4}:{XlsxBook.Col(head.Length)}{Math.Max(r - 1, 5)}";
    }

    static void Category(XlsxBook.Sheet ws, AisCategory cat)
    {
        var r = 1;
        ws.At(r++, 1, XlsxBook.Lit(cat.PartHeading.Length > 0 ? $"Part {cat.Part} — {cat.PartHeading}" : $"Part {cat.Part}")).Italic(10);
        ws.At(r++, 1, XlsxBook.Lit(cat.Code.Length > 0 ? $"{cat.Title} — {cat.Code}" : cat.Title)).Bold().Size(13);
        if (cat.Description.Length > 0)
        {
            ws.At(r++, 1, XlsxBook.Lit(cat.Description)).Italic(10);
        }

        var facts = new List<string>();
        if (!cat.IsTable)
        {
            facts.Add(Plural(cat.Sources, "source"));
        }

        // Table categories count their grid lines, while the others use the AIS transaction count,
        // cast to int for Plural.
        facts.Add(cat.IsTable ? Plural(cat.Grid.Rows.Count, "line") : Plural((int)cat.Count, "transaction"));
        if (cat.Inactive > 0)
        {
            facts.Add($"{cat.Inactive:N0} inactive line{(cat.Inactive == 1 ? "" : "s")} (shaded, not counted)");
        }

        if (cat.Amount is { } amt)
        {
            facts.Add((cat.IsTable ? "total " : "amount reported ") + amt.ToString("N2", India));
        }

        if (cat.Derived is { } dv)
        {
            facts.Add("derived " + dv.ToString("N2", India));
        }

        ws.At(r++, 1, XlsxBook.Lit(string.Join("   ·   ", facts)));

        // The legends: what "derived" means, where the column total differs from the AIS amount, and why a column has no heading.
        var cols = cat.Grid.Columns;
        if (cols.Any(c => c.Name == "Derived value"))
        {
            Note(ws, ref r, "Derived value: the figure after the taxpayer's feedback — blank where none was given.");
        }

        // This note appears only when the category does not tie, a column total exists and the AIS
        // gives an amount. ColumnTotal yields the column's name and its sum.
        if (!cat.Ties && cat.ColumnTotal() is { } total && cat.Amount is { } reported)
        {
            Note(ws, ref r, $"The AIS's own amount for this category is {reported.ToString("N2", India)}; the " +
                $"\"{total.Item1}\" column adds to {total.Item2.ToString("N2", India)} over the active lines. The AIS " +
                "does not add that column line by line — where a line repeats a figure (the full consideration on each instalment of one property), it is counted once.");
        }

        // Matches column names that are exactly "F" followed by digits, such as "F7". A name like
        // "Fee" does not match.
        if (cols.Any(c => System.Text.RegularExpressions.Regex.IsMatch(c.Name, @"^F\d+$")))
        {
            Note(ws, ref r, "F + a number: a value the AIS carries in the row with no heading; the number is its position in the AIS row.");
        }

        r++;
        var head = r;
        ws.At(head, 1, XlsxBook.Lit("Sr")).Bold().Fill(HeadFill).Wrap();
        // Grid columns start at sheet column 2, because column 1 holds the serial number. The same
        // offset of 2 is used throughout this method.
        for (var c = 0; c < cols.Count; c++)
        {
            ws.At(head, c + 2, XlsxBook.Lit(cols[c].Name)).Bold().Fill(HeadFill).Wrap();
        }

        r++;
        var first = r;
        for (var i = 0; i < cat.Grid.Rows.Count; i++)
        {
            // The serial number counts every line, inactive ones included, so it matches the
            // line's position in the grid.
            ws.At(r, 1, (double)(i + 1)).Num(Whole);
            var row = cat.Grid.Rows[i];
            for (var c = 0; c < cols.Count; c++)
            {
                Put(ws, r, c + 2, row[c], cols[c].Kind);
            }

            // Values are written first and the shading after, over column 1 through the last grid
            // column. Fill acts on each existing cell without clearing it.
            if (AisFile.IsInactive(cat.Grid, row))
            {
                for (var c = 1; c <= cols.Count + 1; c++)
                {
                    ws.At(r, c, null).Fill(InactiveFill);
                }
            }

            r++;
        }

        var last = r - 1;

        if (cat.Grid.Rows.Count == 0)
        {
            ws.At(r++, 2, XlsxBook.Lit("Nothing reported in this part of the AIS.")).Italic(11);
        }
        else
        {
            // The first total adds the lines shown; where some lines are inactive, a second line adds the active ones
            // only, as the AIS does.
            var status = cols.FindIndex(c => c.Name.Equals("Status", StringComparison.OrdinalIgnoreCase));

            // For tables the label goes in column 1. Otherwise it goes in column 2, leaving the Sr
            // column empty.
            ws.At(r, cat.IsTable ? 1 : 2, XlsxBook.Lit(cat.Inactive > 0 ? "Total of the lines shown" : "Total")).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            for (var c = 0; c < cols.Count; c++)
            {
                if (!Adds(cols[c]))
                {
                    continue;
                }

                var col = XlsxBook.Col(c + 2);
                // SUBTOTAL with 109 sums only the rows left visible, so the total follows the
                // filter. With first 8, last 12 and column C, this writes =SUBTOTAL(109,C8:C12).
                ws.At(r, c + 2, $"=SUBTOTAL(109,{col}{first}:{col}{last})").Num(Inr).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            }

            // The second row needs a Status column to test. Without one, only the first total is
            // written even when lines are inactive.
            if (cat.Inactive > 0 && status >= 0)
            {
                r++;
                var statusCol = XlsxBook.Col(status + 2);
                ws.At(r, 2, XlsxBook.Lit("Active lines only — what the AIS counts")).Bold();
                for (var c = 0; c < cols.Count; c++)
                {
                    if (!Adds(cols[c]))
                    {
                        continue;
                    }

                    var col = XlsxBook.Col(c + 2);
                    // Sums the column only where the Status cell reads "Active". This figure,
                    // unlike the SUBTOTAL above it, ignores the filter.
                    ws.At(r, c + 2, $"=SUMIFS({col}{first}:{col}{last},{statusCol}{first}:{statusCol}{last},\"Active\")").Num(Inr).Bold();
                }
            }

            // The filter covers the header and the data lines but not the total rows, so sorting
            // never moves the totals. With no rows, no filter is set.
            ws.Filter = $"A{head}:{XlsxBook.Col(cols.Count + 1)}{last}";
        }

        // Width: the header word or the widest figure, whichever is wider, in characters.
        ws.Width(1, 6);
        for (var c = 0; c < cols.Count; c++)
        {
            ws.Width(c + 2, WidthOf(cols[c], cat.Grid.Rows.Select(x => x[c])));
        }

        // Non-table sheets freeze columns A and B as well as the rows above the data, so the Sr
        // column and the first grid column stay in view.
        ws.Freeze = cat.IsTable ? $"A{head + 1}" : $"C{head + 1}";
    }

    /// <summary>
    /// A column gets a total only if it is a money column, its name has no count or price word, and
    /// it has a heading. The one unlabelled exception is "Derived value".
    /// </summary>
    static bool Adds(AisColumn c) => c.Kind == AisKind.Amount && !NotAdditive.IsMatch(c.Name) && (!c.Unlabelled || c.Name == "Derived value");

    /// <summary>
    /// Plural(1, "source") gives "1 source", and Plural(1200, "line") gives "1,200 lines" with
    /// grouping from the current culture.
    /// </summary>
    static string Plural(int n, string word) => $"{n:N0} {word}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Feedback and rejected feedback are laid out as a plain grid starting in column 1. There is
    /// no serial column, totals or inactive shading here.
    /// </summary>
    static void Flat(XlsxBook.Sheet ws, string title, AisGrid grid, string note)
    {
        var r = 1;
        ws.At(r++, 1, XlsxBook.Lit(title)).Bold().Size(13);
        if (note.Length > 0)
        {
            ws.At(r++, 1, XlsxBook.Lit(note)).Italic(10);
        }

        r++;
        var head = r;
        for (var c = 0; c < grid.Columns.Count; c++)
        {
            ws.At(head, c + 1, XlsxBook.Lit(grid.Columns[c].Name)).Bold().Fill(HeadFill).Wrap();
        }

        r++;
        foreach (var row in grid.Rows)
        {
            for (var c = 0; c < grid.Columns.Count; c++)
            {
                Put(ws, r, c + 1, row[c], grid.Columns[c].Kind);
            }

            r++;
        }

        for (var c = 0; c < grid.Columns.Count; c++)
        {
            ws.Width(c + 1, WidthOf(grid.Columns[c], grid.Rows.Select(x => x[c])));
        }

        ws.Freeze = $"A{head + 1}";
        // With no rows, the range still ends at head+1, so the filter never covers the header
        // alone.
        ws.Filter = $"A{head}:{XlsxBook.Col(grid.Columns.Count)}{Math.Max(r - 1, head + 1)}";
    }

    static void Put(XlsxBook.Sheet ws, int r, int c, object? v, AisKind kind)
    {
        switch (v)
        {
            // A null leaves the cell unwritten, so blanks stay empty rather than showing zero.
            case null:
                return;
            case double d:
                // Every double outside a Number column, whatever its kind, gets the rupee format.
                ws.At(r, c, d).Num(kind == AisKind.Number ? Whole : Inr);
                break;
            case DateTime t:
                ws.At(r, c, t).Num(kind == AisKind.Month ? "mmm-yyyy" : "dd-mm-yyyy");
                break;
            default:
                ws.At(r, c, XlsxBook.Lit(v.ToString()!));
                break;
        }
    }

    static double WidthOf(AisColumn col, IEnumerable<object?> values)
    {
        var widest = 0;
        foreach (var v in values)
        {
            // The length is estimated from the text the cell will show. A double gets one extra
            // character, and a date is taken as 11.
            var len = v switch
            {
                null => 0,
                double d => d.ToString(col.Kind == AisKind.Number ? "N0" : "N2", India).Length + 1,
                DateTime => 11,
                _ => v.ToString()!.Length,
            };
            if (len > widest)
            {
                widest = len;
            }
        }

        // The header counts for at most 22 characters, so long headers wrap instead of widening
        // the column. For example, header "Amount" with widest figure "1,23,456.78" gives 12
        // characters: 12 × 1.1 = 13.2, ceiled to 14, plus 3 is 17, which lies inside the 8 to 50
        // clamp.
        return Math.Clamp(Math.Ceiling(Math.Max(Math.Min(col.Name.Length, 22), widest) * 1.1) + 3, 8, 50);
    }
}
