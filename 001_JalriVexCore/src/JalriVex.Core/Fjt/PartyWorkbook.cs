/*
 * Builds the counterparty workbook for one FjtRun and saves it as an xlsx file through XlsxBook.
 * Save adds the sheets in a fixed order: the findings narrative, the coverage manifest, one sheet
 * for each rule family that raised at least one exception, and a counterparty register when the
 * run has parties. Each sheet writer keeps a running row counter `r` that every write advances, so
 * titles, headings and data rows stack without fixed positions. The fill and number-format
 * constants are shared by all sheets.
 */
namespace JalriVex.Core.Fjt;

/// <summary>
/// The counterparty workbook: one row per exception found, the voucher
/// behind it, the disposition recorded against it, and a sheet per family
/// of exceptions.
///
/// Frozen panes, drawn rules rather than gridlines, money formatted as
/// money, and the totals as a formula rather than as a number somebody
/// typed.
/// </summary>
public static class PartyWorkbook
{
    /// <summary>
    /// Positive amounts get thousands separators and two decimals, negatives go in parentheses and
    /// zero shows as a dash; for example -1234.5 displays as (1,234.50).
    /// </summary>
    const string Money = "#,##0.00;(#,##0.00);\"-\"";
    const string HeadFill = "EFEFEF";
    const string BadFill = "F4CCCC";
    const string OkFill = "D9EAD3";
    const string NoteFill = "FFF9C4";

    /// <summary>
    /// An empty client or financialYear leaves that heading line out of the findings sheet; eng is
    /// passed only to PartyFindings.For.
    /// </summary>
    public static void Save(FjtRun run, string path, string client = "", string financialYear = "", Engagement eng = null)
    {
        var b = new XlsxBook();

        Findings(b.Add("Findings"), run, client, financialYear, eng);
        Coverage(b.Add("What was examined"), run);

        // Families are visited in PartyRules.Families order, so their tabs follow that order; a
        // family with no exceptions gets no sheet at all.
        foreach (var (key, name, what) in PartyRules.Families)
        {
            var rows = run.Exceptions.Where(e => e.Family == key).ToList();
            if (rows.Count == 0) continue;
            Family(b.Add(key + " \u2014 " + Short(name)), key, name, what, rows);
        }

        if (run.Parties.Count > 0) Parties(b.Add("Counterparties"), run);

        b.Save(path);
    }

    /// <summary>
    /// A name over 24 characters is cut to its first 24, so a family key plus this part keeps the
    /// sheet title short.
    /// </summary>
    static string Short(string name) => name.Length <= 24 ? name : name[..24];

    /// <summary>
    /// Any code other than the three listed, including an empty one, reads as "Open".
    /// </summary>
    public static string Disposition(string d) => d switch
    {
        "cleared" => "Cleared",
        "open_point" => "Raised as an open point",
        "misstatement" => "Taken to a misstatement",
        _ => "Open",
    };

    static void Findings(XlsxBook.Sheet ws, FjtRun run, string client, string fy, Engagement eng)
    {
        int r = 1;
        ws.At(r++, 1, XlsxBook.Lit("COUNTERPARTY FORENSICS — THE BOOK BY WHO WAS ON THE OTHER SIDE")).Bold().Size(14);
        if (client.Length > 0) ws.At(r++, 1, XlsxBook.Lit(client)).Bold().Size(12);
        if (fy.Length > 0) ws.At(r++, 1, XlsxBook.Lit("Financial year " + fy)).Size(11);
        ws.At(r++, 1, XlsxBook.Lit("The client's vendor, customer and employee masters put against the book: whether a counterparty exists, whether it is one party or three, whether it is somebody on the payroll, and whether one liability was recorded twice. Every line below is raised FOR ENQUIRY. Nothing here concludes that anything is a fraud, a misstatement or a non-compliance. Journal-entry testing under SA 240.32(a)(i) is a different working paper — it is the Ledger Scrutiny module, over the same book, ruled by account.")).Italic(10).Wrap();
        r++;

        foreach (var f in PartyFindings.For(run, eng))
        {
            // The title and its OK/LOOK badge share one row: `r` advances only on the badge cell's
            // write.
            ws.At(r, 1, XlsxBook.Lit(f.Title)).Bold().Size(12).Ruled(XlsxBook.Rule.Top);
            ws.At(r++, 2, XlsxBook.Lit(f.Clean ? "OK" : "LOOK")).Bold().Fill(f.Clean ? OkFill : BadFill);
            ws.At(r++, 1, XlsxBook.Lit(f.Verdict)).Wrap();
            // Blank lines are dropped and a trailing carriage return is trimmed, so text with CRLF
            // line endings prints one clean indented row per line.
            foreach (var line in f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                ws.At(r++, 1, XlsxBook.Lit("    " + line.TrimEnd('\r'))).Size(10).Wrap();
            r++;
        }

        ws.At(r++, 1, XlsxBook.Lit("Thresholds in force")).Bold().Size(12).Ruled(XlsxBook.Rule.Top);
        foreach (var h in run.Manifest.Thresholds)
            ws.At(r++, 1, XlsxBook.Lit("    " + h)).Size(10).Wrap();
        r++;
        ws.At(r, 1, XlsxBook.Lit("A rule whose threshold the reader cannot see is a rule nobody can stand behind in a peer review, which is why every one of them is printed here. The statutory figures are the Act's; the value-based ones follow the SA 320 materiality set on the MATERIALITY tab; the similarity and behavioural ones are the firm's defaults and can be changed per run.")).Italic(9.5).Wrap().Fill(NoteFill);
        ws.SetWidths([112, 10]);
        // Freezing at A2 keeps the first row, which holds the sheet title, in view while
        // scrolling.
        ws.Freeze = "A2";
    }

    static void Coverage(XlsxBook.Sheet ws, FjtRun run)
    {
        var m = run.Manifest;
        int r = 1;
        ws.At(r++, 1, XlsxBook.Lit("WHAT WAS EXAMINED")).Bold().Size(13);
        r++;
        row("Vendor records", m.Vendors);
        row("Customer records", m.Customers);
        row("Employee records", m.Employees);
        row("Distinct counterparties", m.Parties);
        row("Postings identified to one", m.Postings);
        // The optional format is applied to the value cell only; rows without one keep the value
        // unformatted.
        row("Value of those postings", m.Value, Money);
        row("Party postings not identified", m.Unidentified);
        row("Value of those", m.UnidentifiedValue, Money);
        // Coverage is held as a figure out of 100, so it is divided by 100 for the percent format;
        // 87.5 becomes 0.875 and displays as 87.5%.
        row("Coverage", m.Coverage / 100.0, "0.0%");
        if (m.FirstEntry.Length > 0) row("Covering", XlsxBook.Lit(m.FirstEntry + " to " + m.LastEntry));
        if (m.RunAt.Length > 0) row("Run", XlsxBook.Lit(m.RunAt + (m.RunBy.Length > 0 ? "  ·  " + m.RunBy : "")));
        r++;
        list("What was read", m.Sources);
        list("The masters do not describe this book", m.Blocking, BadFill);
        list("What was not looked for, and why", m.NotRun, NoteFill);
        list("Notes", m.Notes);
        ws.SetWidths([112, 22]);

        // These local functions capture `r`, so each call writes at the current row and moves it
        // down for the next call.
        void row(string k, object v, string fmt = null)
        {
            ws.At(r, 1, XlsxBook.Lit(k)).Bold();
            var c = ws.At(r++, 2, v);
            if (fmt != null) c.Num(fmt);
        }

        void list(string title, IReadOnlyList<string> lines, string fill = null)
        {
            // An empty list writes nothing, not even its heading, and leaves `r` unchanged.
            if (lines.Count == 0) return;
            ws.At(r++, 1, XlsxBook.Lit(title)).Bold().Size(12).Ruled(XlsxBook.Rule.Top);
            foreach (var l in lines) { var c = ws.At(r++, 1, XlsxBook.Lit("    " + l)).Size(10).Wrap(); if (fill != null) c.Fill(fill); }
            r++;
        }
    }

    static void Family(XlsxBook.Sheet ws, string key, string name, string what, IReadOnlyList<PartyException> rows)
    {
        int r = 1;
        ws.At(r++, 1, XlsxBook.Lit("FAMILY " + key + " — " + name.ToUpperInvariant())).Bold().Size(13);
        ws.At(r++, 1, XlsxBook.Lit(what)).Italic(10);
        r++;

        string[] heads =
        [
            "Rule", "Severity", "Counterparty", "Kind", "The other party", "Voucher", "Date", "Amount",
            "What was raised", "Disposition", "Reason", "Evidence",
        ];
        for (int c = 0; c < heads.Length; c++) ws.At(r, c + 1, XlsxBook.Lit(heads[c])).Bold().Fill(HeadFill).Ruled(XlsxBook.Rule.Top);
        // The title, description and blank row take rows 1 to 3, so the headings land on row 4 and
        // the pane freezes at A5, keeping them visible.
        ws.Freeze = "A" + (r + 1);

        r++;
        foreach (var e in rows)
        {
            ws.At(r, 1, XlsxBook.Lit(e.Rule));
            ws.At(r, 2, XlsxBook.Lit(e.Severity));
            ws.At(r, 3, XlsxBook.Lit(e.Party));
            ws.At(r, 4, XlsxBook.Lit(e.Kind));
            ws.At(r, 5, XlsxBook.Lit(e.Other));
            // Trim removes the joining space when either the voucher type or the number is empty.
            ws.At(r, 6, XlsxBook.Lit((e.VoucherType + " " + e.VoucherNo).Trim()));
            ws.At(r, 7, XlsxBook.Lit(e.Date));
            // A zero amount is written as null, so the cell stays blank rather than showing the
            // format's dash.
            ws.At(r, 8, e.Amount == 0 ? null : e.Amount).Num(Money);
            ws.At(r, 9, XlsxBook.Lit(e.Detail)).Wrap();
            ws.At(r, 10, XlsxBook.Lit(e.Disposition));
            ws.At(r, 11, XlsxBook.Lit(e.Reason)).Wrap();
            // All evidence lines go into a single wrapped cell, separated by a spaced bar.
            ws.At(r, 12, XlsxBook.Lit(string.Join("  |  ", e.Lines))).Wrap();
            r++;
        }

        ws.SetWidths([7, 10, 30, 10, 28, 16, 12, 16, 70, 12, 34, 70]);
    }

    static void Parties(XlsxBook.Sheet ws, FjtRun run)
    {
        int r = 1;
        ws.At(r++, 1, XlsxBook.Lit("EVERY COUNTERPARTY, AND WHAT THE BOOK DID WITH IT")).Bold().Size(13);
        ws.At(r++, 1, XlsxBook.Lit("Grouped by PAN where there is one, so one supplier trading from three states under three codes is one row here. \"Records\" above one is itself the duplicate-master finding.")).Italic(10).Wrap();
        r++;

        string[] heads = ["Name", "Kind", "Code", "PAN", "GSTIN", "Records", "Postings", "Billed", "Settled", "First", "Last", "Matters raised"];
        for (int c = 0; c < heads.Length; c++) ws.At(r, c + 1, XlsxBook.Lit(heads[c])).Bold().Fill(HeadFill).Ruled(XlsxBook.Rule.Top);
        // As on the family sheets, the headings sit on row 4 and the data starts on row 5.
        ws.Freeze = "A" + (r + 1);

        r++;
        foreach (var p in run.Parties)
        {
            ws.At(r, 1, XlsxBook.Lit(p.Name));
            ws.At(r, 2, XlsxBook.Lit(p.Kind));
            ws.At(r, 3, XlsxBook.Lit(p.Code));
            ws.At(r, 4, XlsxBook.Lit(p.Pan));
            ws.At(r, 5, XlsxBook.Lit(p.Gstin));
            ws.At(r, 6, p.Records);
            ws.At(r, 7, p.Postings);
            ws.At(r, 8, p.Booked).Num(Money);
            ws.At(r, 9, p.Settled).Num(Money);
            ws.At(r, 10, XlsxBook.Lit(p.First));
            ws.At(r, 11, XlsxBook.Lit(p.Last));
            // A party with no exceptions gets an empty cell rather than a zero.
            ws.At(r, 12, p.Exceptions == 0 ? null : p.Exceptions);
            r++;
        }

        if (run.Parties.Count > 0)
        {
            // `first` is the row of the first data row. With three parties, rows 5 to 7 hold data,
            // `r` is 8, `first` is 5, and the total reads =SUM(G5:G7). The totals therefore follow
            // later edits to the figures.
            int first = r - run.Parties.Count;
            ws.At(r, 1, XlsxBook.Lit("Total")).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            // Only postings, billed and settled are totalled; the records column gets no sum.
            ws.At(r, 7, $"=SUM(G{first}:G{r - 1})").Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            ws.At(r, 8, $"=SUM(H{first}:H{r - 1})").Bold().Num(Money).Ruled(XlsxBook.Rule.TopAndDouble);
            ws.At(r, 9, $"=SUM(I{first}:I{r - 1})").Bold().Num(Money).Ruled(XlsxBook.Rule.TopAndDouble);
        }

        ws.SetWidths([34, 10, 12, 14, 18, 9, 10, 16, 16, 12, 12, 13]);
    }
}
