/*
 * Builds the financial statements workbook from an engagement's ledgers and a pack of major heads,
 * writing every figure as a live formula rather than a computed value. Emit validates the ledgers
 * first and then writes the sheets in an order set by the shared Refs object. The notes record
 * each head's total cells. The P&L, balance sheet, cash flow, ratios and capital schedule read
 * those cells, and the Checks sheet reads the rows that all of them recorded. The P&L layout is
 * planned before anything is written, so the equity note can point at the profit row before the
 * P&L sheet exists.
 */
using System.Globalization;

namespace JalriVex.Core.Financials;

/// <summary>
/// Writes the financial statements workbook: basic details (MS), the balance sheet, the statement of
/// profit and loss, the cash flow statement, the Schedule III ratios, the notes, the optional capital
/// accounts, the out-of-book entries, the grouped and the raw trial balance, and the self-checks.
/// Every statement figure is a formula over 'Grouping &amp; TB', divided by the rounding divisor on MS.
/// The export stops when a ledger with a balance has no major head, or names a head the pack does not have.
/// </summary>
public static class FinancialsWorkbook
{
    /// <summary>
    /// SpareRows blank rows follow the ledgers in Grouping &amp; TB, and SpareRows also fixes where
    /// the ratio workings start. OobRows and AdjRows are the number of input rows on the Out of
    /// Book Entries and CFS-Adjustments sheets.
    /// </summary>
    private const int SpareRows = 40, OobRows = 60, AdjRows = 20;
    /// <summary>
    /// The sheet name holds a space and an ampersand, so it is kept already quoted and can go
    /// straight into formulas.
    /// </summary>
    private const string Gt = "'Grouping & TB'";
    /// <summary>
    /// Positives show thousands separators and two decimals, negatives show in parentheses, and
    /// zero shows as a dash.
    /// </summary>
    public const string Num = "#,##0.00;(#,##0.00);\"-\"";
    /// <summary>
    /// Div is the absolute address of the divisor cell on MS, and every statement amount is divided
    /// by it. The fills mark input cells, grey headers, and passed and failed checks.
    /// </summary>
    private const string Div = "MS!$C$5", InputFill = "FFF9C4", GreyFill = "EFEFEF", PassFill = "D9EAD3", FailFill = "F4CCCC";
    /// <summary>
    /// Each capital-account table has this many partner rows, however many partners the entity has.
    /// </summary>
    private const int CapPartners = 8;

    /// <summary>
    /// The first entry is the fallback label. The MS lookup table at A24:B29 holds exactly these
    /// six rows, one for each entry.
    /// </summary>
    public static readonly (string Label, int Divisor)[] Rounding =
        { ("Amount in Rs.", 1), ("Rs. in Hundreds", 100), ("Rs. in Thousands", 1000),
          ("Rs. in Lakhs", 100000), ("Rs. in Millions", 1000000), ("Rs. in Crores", 10000000) };

    /// <summary>
    /// Writes the whole workbook to path. Each writer reads Refs values that earlier writers set,
    /// so the notes must come before the P&amp;L and balance sheet, the P&amp;L before the cash
    /// flow and ratios, and Checks must come last. The tab order shown to the user is set
    /// separately afterwards.
    /// </summary>
    public static void Emit(ClientDocument doc, Engagement eng, FinPack pack, string path)
    {
        // Custom note lines join the pack first, so validation and the notes both see them.
        pack.AddCustomLines(eng.FinLedgers);
        // Validation throws before any sheet is built, so a failing engagement saves nothing to
        // path.
        Validate(eng, pack);

        var wb = new XlsxBook();
        var refs = new Refs();
        // This is the last row used in Grouping & TB: ledgers start on row 3 and are followed by
        // SpareRows blank rows. With 100 ledgers, rows 3–102 hold them, 103–142 are spare, and
        // last is 142. Every SUMIFS range and the Ledgers name end on this row.
        int last = 2 + eng.FinLedgers.Count + SpareRows;

        // The statement headers, the divisor and the signature blocks all refer to MS cells by
        // fixed address.
        WriteMs(wb.Add("MS"), doc, eng);
        FinGrouping.WriteLists(wb, pack);
        // ExtendLists writes into the Lists sheet that FinGrouping.WriteLists has just added.
        ExtendLists(wb, pack);

        // Only heads with a balance in either year, plus the profit head, get a note or a
        // statement line.
        var used = UsedHeads(eng, pack);
        // The P&L is planned before the notes are written, so the equity note can point at the row
        // that carries the profit for the year.
        var bsHeads  = pack.Heads.Where(h => h.Statement == "BS" && used.Contains(h.Id)).ToList();
        var plHeads  = pack.Heads.Where(h => h.Statement == "PL" && used.Contains(h.Id)).ToList();
        var notes    = wb.Add("Notes BS"); var notesPl = wb.Add("Notes PL");
        var pl       = wb.Add("ProfitAndLoss");
        var planPl   = PlanPl(plHeads, pack);
        // PlanPl adds a "pat" row in both branches of its tax test, so First finds one.
        var patRow   = planPl.First(p => p.Kind == "pat").Row;
        // With policy notes on, two stub notes take the numbers 1 and 2.
        var stubs    = pack.PolicyNotes ? new[] { "Brief about the Entity", "Significant Accounting Policies" } : Array.Empty<string>();
        WriteNotes(notes,   "NOTES TO THE FINANCIAL STATEMENTS — BALANCE SHEET",
            bsHeads, 1 + stubs.Length, pack, Sumifs, refs, patRow, stubs);
        // BS notes start after the stubs, and PL notes carry on after the last BS note. For
        // example, two stubs and five BS heads give BS notes 3 to 7 and PL notes from 8.
        WriteNotes(notesPl, "NOTES TO THE FINANCIAL STATEMENTS — PROFIT AND LOSS",
            plHeads, 1 + stubs.Length + bsHeads.Count, pack, Sumifs, refs, patRow);
        // WritePl looks up refs.Note for every income, expense and tax line, so it must follow
        // both WriteNotes calls. It also sets refs.Pbt and refs.Pat.
        WritePl(pl, planPl, refs, pack);
        // The balance sheet records TotalAssets and TotalEl, which Checks reads later.
        WriteBs(wb.Add("BalanceSheet"), bsHeads, refs, pack);
        // The cash flow reads refs.Pbt and refs.Pat, which only WritePl sets.
        WriteCfs(wb.Add("CashFlow"), pack, Sumifs, refs, used);
        WriteCfsAdjustments(wb.Add("CFS-Adjustments"));
        // The ratios read note totals and the P&L profit rows, so they come after both.
        WriteRatios(wb.Add("Ratios"), pack, refs);
        // The capital schedule sets CapitalTie and CurrentTie. Checks adds those ties only when
        // they are set.
        if (pack.CapitalSchedule) WriteCapitalSchedule(wb.Add("Capital Accounts"), pack, refs);
        WriteOob(wb.Add("Out of Book Entries"));
        // Other sheets' formulas already refer to Grouping & TB by name. Its ledger rows run from
        // 3 to last.
        WriteGroupingTb(wb.Add("Grouping & TB"), eng, pack, 3, last);
        WriteTb(wb.Add("TB"), doc, eng);
        // The range function gives Checks the same slice of each Grouping & TB column, rows 3 to
        // last, that Sumifs uses.
        WriteChecks(wb.Add("Checks"), refs, r => $"{Gt}!${r}${3}:${r}${last}", 3, last);

        var order = new List<string>
        {
            "MS", "BalanceSheet", "ProfitAndLoss", "CashFlow", "Ratios", "Notes BS", "Notes PL",
            "CFS-Adjustments", "Out of Book Entries", "Grouping & TB", "TB", "Checks", "Lists",
        };
        if (pack.CapitalSchedule) order.Insert(5, "Capital Accounts");   // after the Ratios, before the notes
        wb.Order(order.ToArray());

        // The Ledgers name covers both the ledger rows and the spare rows, and it feeds the ledger
        // dropdown on Out of Book Entries.
        wb.Name("Ledgers", $"{Gt}!$A$3:$A${last}");
        // Every sheet except Lists is protected.
        foreach (var n in order.Where(n => n != "Lists")) wb[n].Protect = true;
        wb.Save(path);

        // Builds a SUMIFS over Grouping & TB rows 3 to last with text criteria. With last at 142,
        // Sumifs("F", [("H","Borrowings")]) gives SUMIFS('Grouping & TB'!$F$3:$F$142,'Grouping &
        // TB'!$H$3:$H$142,"Borrowings"). As a local function it captures last, and it is handed to
        // the writers as a delegate.
        string Sumifs(string valueCol, (string Col, string Val)[] criteria)
        {
            string RangeOf(string c) => $"{Gt}!${c}${3}:${c}${last}";
            string s = $"SUMIFS({RangeOf(valueCol)}";
            // Each value passes through XlsxBook.Quoted before it is placed inside the criterion's
            // double quotes.
            foreach (var (col, val) in criteria) s += $",{RangeOf(col)},\"{XlsxBook.Quoted(val)}\"";
            return s + ")";
        }
    }

    // ========================================================================================
    // Validation
    // ========================================================================================

    private static void Validate(Engagement eng, FinPack pack)
    {
        // Every problem is collected before throwing, so the user sees all of them at once instead
        // of one per run.
        var problems = new List<string>();
        foreach (var l in eng.FinLedgers)
        {
            // A ledger with a non-zero balance in either year must have a head, but a blank head
            // with a nil balance in both years is let through. Any named head must exist in
            // pack.ByName, whether or not the ledger has a balance.
            if ((l.Signed != 0 || (l.Py ?? 0) != 0) && l.Head.Length == 0)
                problems.Add($"'{l.Name}' has a balance but no major head.");
            else if (l.Head.Length > 0 && !pack.ByName.ContainsKey(l.Head))
                problems.Add($"'{l.Name}': '{l.Head}' is not a head of {pack.Pack}.");
        }
        // At most 30 problems are listed and the rest are counted on a closing line. For example,
        // 45 problems show 30 bullets followed by "…and 15 more."
        if (problems.Count > 0)
            throw new FinancialsException("The statements cannot be drawn up yet:\n\n• "
                + string.Join("\n• ", problems.Take(30)) + (problems.Count > 30 ? $"\n\n…and {problems.Count - 30} more." : ""));
    }

    /// <summary>
    /// The heads that carry a balance this year or last, plus the profit head.
    /// </summary>
    private static HashSet<string> UsedHeads(Engagement eng, FinPack pack)
    {
        // The profit head is seeded here so it reaches the head lists even when no ledger maps to
        // it.
        var used = new HashSet<string> { pack.ProfitHead };
        // Only amounts above 0.005 in absolute value, in either year, mark a head as used. Blank
        // or unknown heads are skipped, and Validate has already rejected those that carry a
        // balance.
        foreach (var l in eng.FinLedgers)
            if (l.Head.Length > 0 && pack.ByName.TryGetValue(l.Head, out var h)
                && (Math.Abs(l.Signed) > 0.005 || Math.Abs(l.Py ?? 0) > 0.005))
                used.Add(h.Id);
        return used;
    }

    // ========================================================================================
    // MS
    // ========================================================================================

    private static void WriteMs(XlsxBook.Sheet ws, ClientDocument doc, Engagement eng)
    {
        ws.At(1, 1, "Basic details. The yellow cells are yours to fill; everything else in the workbook follows them.").Bold().Size(12);

        var (sign1, sign2) = Signatories(eng);
        var r = eng.Report;

        // Prefilled values are keyed by MS row, and row 5 has no entry because it gets the divisor
        // lookup. The entity's identifier goes into PAN on row 7 for other entity types, and into
        // CIN / LLPIN on row 8 for companies and LLPs. The signing date keeps only its first ten
        // characters.
        var pre = new Dictionary<int, string>
        {
            [2]  = doc.CompanyName,
            [3]  = eng.FinancialYear.Length > 0 ? "FY " + eng.FinancialYear : "",
            [4]  = eng.FinMeta.GetValueOrDefault("rounding", Rounding[0].Label),
            [6]  = doc.CompanyAddr,
            [7]  = doc.EntityType is "company" or "llp" ? "" : doc.CompanyCin,
            [8]  = doc.EntityType is "company" or "llp" ? doc.CompanyCin : "",
            [9]  = sign1.Name, [10] = sign1.Desig, [11] = "",
            [12] = sign2.Name, [13] = sign2.Desig, [14] = "",
            [15] = eng.FirmName, [16] = r.Frn, [17] = r.Partner, [18] = "Partner",
            [19] = r.Mno, [20] = r.Udin, [21] = r.Date.Length >= 10 ? r.Date[..10] : "", [22] = r.Place,
        };
        if (!Rounding.Any(x => x.Label == pre[4])) pre[4] = Rounding[0].Label;   // a label that is not in the list falls back to the first

        // Column C rows 2 to 22 are addressed directly from other sheets, for example MS!$C$5 for
        // the divisor and MS!$C$22 for the place, so MsFields rows must stay in step with those
        // references.
        foreach (var (row, label) in MsFields)
        {
            ws.At(row, 1, label).Bold();
            // Row 5 looks up the chosen label in the table at A24:B29, so changing the C4 dropdown
            // changes the divisor of every figure in the workbook.
            if (row == 5) ws.At(row, 3, "=VLOOKUP(C4,A24:B29,2,0)");
            else ws.At(row, 3, XlsxBook.Lit(pre.GetValueOrDefault(row))).Fill(InputFill).Input();
        }
        // The six labels and divisors go to rows 24–29, which is the range the VLOOKUP on C5
        // reads.
        for (int i = 0; i < Rounding.Length; i++)
        {
            ws.At(24 + i, 1, Rounding[i].Label);
            ws.At(24 + i, 2, (double)Rounding[i].Divisor);
        }
        // The dropdown's list is given inline as one quoted string of the labels joined by commas.
        ws.Dropdown("C4", "\"" + string.Join(",", Rounding.Select(r => r.Label)) + "\"", reject: true);
        ws.Width(1, 34); ws.Width(3, 60);
    }

    /// <summary>
    /// Returns the first two signatories as name and designation pairs, taken from the lines of
    /// SignedBy.
    /// </summary>
    private static ((string Name, string Desig), (string Name, string Desig)) Signatories(Engagement eng)
    {
        // One signatory a line, "Name — Designation"; a missing designation falls back to the entity's usual one.
        var lines = eng.Mrl.SignedBy.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(l =>
            {
                var p = l.Split('—', 2);   // em dash first, hyphen as the fallback
                if (p.Length < 2) p = l.Split('-', 2);
                // Each line is split into two parts at most, so a designation that itself contains
                // a dash stays whole. A line with no separator becomes a name with an empty
                // designation.
                return (p[0].Trim(), p.Length > 1 ? p[1].Trim() : "");
            }).ToList();
        // The fallback designation depends on whether the entity's profile falls under the
        // Companies Act.
        var fallback = eng.Profile.IsCompaniesAct ? "Director" : "Partner / Proprietor";
        // With fewer than two lines, a missing first signatory still gets the fallback designation
        // with a blank name, while a missing second one is left wholly blank. For example, the
        // single line "Name" gives ("Name", fallback) and ("", "").
        return (Sign(0), Sign(1));

        (string, string) Sign(int i) => i < lines.Count
            ? (lines[i].Item1, lines[i].Item2.Length > 0 ? lines[i].Item2 : fallback) : ("", i == 0 ? fallback : "");
    }

    /// <summary>
    /// Adds two lists beyond the pack's columns on Lists. The PL head names are named PLHeads, and
    /// the Statement column of Grouping &amp; TB matches against them. The three cash-flow sections
    /// are named CFSSections, and the CFS-Adjustments dropdown uses them.
    /// </summary>
    private static void ExtendLists(XlsxBook wb, FinPack pack)
    {
        var ws = wb["Lists"];
        // For example, a pack of 30 heads puts these lists in columns 35 and 36.
        int c0 = 5 + pack.Heads.Count;        // start beyond the pack heads
        var pl = pack.Heads.Where(h => h.Statement == "PL").Select(h => h.Name).ToList();
        ws.At(1, c0, "PL Heads");
        for (int i = 0; i < pl.Count; i++) ws.At(i + 2, c0, pl[i]);
        // With no PL heads, the name still spans row 2 on its own instead of an inverted range.
        wb.Name("PLHeads", $"Lists!${XlsxBook.Col(c0)}$2:${XlsxBook.Col(c0)}${Math.Max(2, pl.Count + 1)}");

        var secs = new[] { "Operating", "Investing", "Financing" };
        ws.At(1, c0 + 1, "CFS Sections");
        for (int i = 0; i < secs.Length; i++) ws.At(i + 2, c0 + 1, secs[i]);
        wb.Name("CFSSections", $"Lists!${XlsxBook.Col(c0 + 1)}$2:${XlsxBook.Col(c0 + 1)}$4");
    }

    // ========================================================================================
    // Sheet header
    // ========================================================================================

    private static void SheetHeader(XlsxBook.Sheet ws, string title)
    {
        // Every statement sheet shares this header: the entity name from MS!C2 in B1, the title in
        // B2, the year captions in D3:E3, and the rounding label under each. The P&L, balance
        // sheet and cash flow pass an empty title and write their own formula into B2.
        ws.At("B1", "=MS!C2").Bold().Size(12);
        ws.At("B2", title).Bold();
        ws.At("D3", "Current Year").Bold(); ws.At("E3", "Previous Year").Bold();
        ws.At("D4", "=MS!$C$4").Italic(9); ws.At("E4", "=MS!$C$4").Italic(9);
    }

    // ========================================================================================
    // Notes — one sheet per statement, numbered on from the policy notes
    // ========================================================================================

    private sealed record PlRow(int Row, string Kind, string Label,
        string? HeadId = null, int[]? Rows = null, string? Formula = null, string? Marker = null);

    /// <summary>
    /// Holds the row numbers and cell references that one sheet writer records and later writers
    /// read.
    /// </summary>
    private sealed class Refs
    {
        /// <summary>
        /// These are sheet row numbers: Pbt and Pat on ProfitAndLoss, TotalEl and TotalAssets on
        /// BalanceSheet, CfsClosing and CfsBsCash on CashFlow, and ProfitIntoEquity on Notes BS.
        /// </summary>
        public int Pbt, Pat, TotalEl, TotalAssets, CfsClosing, CfsBsCash, ProfitIntoEquity;
        /// <summary>
        /// The ties are full cell references on the capital sheet. They stay null when the schedule
        /// or its current-account table is not written.
        /// </summary>
        public string? CapitalTie, CurrentTie;
        /// <summary>Head id → (note number, formula for the current-year cell, formula for the previous-year cell).</summary>
        public readonly Dictionary<string, (int No, string D, string E)> Note = new();
    }

    /// <summary>
    /// Writes one note per head, listing the head's note lines with a current-year and a
    /// previous-year SUMIFS and then a TOTAL. The TOTAL cells are recorded in refs.Note, and the
    /// statements read them instead of summing ledgers themselves.
    /// </summary>
    private static void WriteNotes(XlsxBook.Sheet ws, string title, List<FinHead> heads, int startNo,
        FinPack pack, Func<string, (string, string)[], string> sumifs, Refs refs, int patRow,
        IReadOnlyList<string>? stubs = null)
    {
        SheetHeader(ws, title);
        // Notes start on row 6, below the shared header.
        int r = 6;
        // Policy stubs come first, numbered from 1, and the head notes follow them.
        if (stubs != null)
            for (int s = 0; s < stubs.Count; s++)
            {
                ws.At(r, 2, $"NOTE {s + 1}: {stubs[s].ToUpperInvariant()}").Bold();
                // Each stub gets a title and three blank input rows, and takes five rows in all,
                // leaving one blank row before the next note.
                for (int i = 0; i < 3; i++) ws.At(r + 1 + i, 2, "").Fill(InputFill).Input().Wrap();
                r += 5;
            }
        for (int n = 0; n < heads.Count; n++)
        {
            var h = heads[n];
            int note = startNo + n;
            ws.At(r, 2, $"NOTE {note}: {h.Name.ToUpperInvariant()}").Bold(); r++;
            int first = r;
            foreach (var ln in h.Lines)
            {
                ws.At(r, 2, XlsxBook.Lit("   " + ln.Name));
                // The current year reads column F (final balance) and the previous year reads
                // column G. Both filter on the major head in column H and the note line in column
                // I, and the sum is multiplied by the head's Sign before the divisor is applied. A
                // line with no ledgers gives zero.
                ws.At(r, 4, $"={h.Sign}*{sumifs("F", new[] { ("H", h.Name), ("I", ln.Name) })}/{Div}").Num(Num);
                ws.At(r, 5, $"={h.Sign}*{sumifs("G", new[] { ("H", h.Name), ("I", ln.Name) })}/{Div}").Num(Num);
                r++;
            }
            // Only the profit head's note gets this extra line, which pulls the year's profit from
            // the P&L row planned earlier. Its row is kept for the check that the profit reaches
            // equity.
            if (h.Id == pack.ProfitHead)
            {
                ws.At(r, 2, "   Add: Profit / (Loss) for the year (from the Statement of Profit and Loss)");
                ws.At(r, 4, $"=ProfitAndLoss!D{patRow}").Num(Num);
                ws.At(r, 5, $"=ProfitAndLoss!E{patRow}").Num(Num);
                refs.ProfitIntoEquity = r;
                r++;
            }
            ws.At(r, 2, "TOTAL").Bold();
            // The total runs from the first line to the row above it, so it includes the profit
            // line when there is one.
            ws.At(r, 4, $"=SUM(D{first}:D{r - 1})").Num(Num).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            ws.At(r, 5, $"=SUM(E{first}:E{r - 1})").Num(Num).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            // The entry is keyed by head id, and the quoted sheet name lets the reference work
            // from any other sheet.
            refs.Note[h.Id] = (note, $"'{ws.Name}'!D{r}", $"'{ws.Name}'!E{r}");
            // One blank row separates consecutive notes.
            r += 2;
        }
        ws.Width(2, 62); ws.Width(4, 16); ws.Width(5, 16);
        ws.Freeze = "A5";
    }

    // ========================================================================================
    // P&L main
    // ========================================================================================

    /// <summary>
    /// Plans the P&amp;L body before anything is written: every row's number, marker and formula is
    /// settled from the layout alone, so the totals, the notes and the EPS all read the same rows.
    /// </summary>
    private static List<PlRow> PlanPl(List<FinHead> plHeads, FinPack pack)
    {
        // Splits the P&L heads by section. The head with id "exceptional" is pulled out of the
        // expenses into its own line, whatever section it sits in.
        var inc = plHeads.Where(h => h.Section == "INCOME").ToList();
        var exp = plHeads.Where(h => h.Section == "EXPENSES" && h.Id != "exceptional").ToList();
        var exc = plHeads.Where(h => h.Id == "exceptional").ToList();
        var app = plHeads.Where(h => h.Section == "APPROPRIATION").ToList();
        var tax = plHeads.Where(h => h.Section == "TAX").ToList();

        var plan = new List<PlRow>();
        // r is the next row to write and romanAt is the next numeral. Add places a row at r and
        // then moves on, so a formula built with r refers to the row itself, and one built with
        // r-1 or r-2 refers to the rows just above.
        int r = 6, romanAt = 0;
        string Roman() => FinancialsWorkbook.Roman[romanAt++];
        void Add(PlRow row) { plan.Add(row); r++; }

        var incomeRows = new List<int>(); var romans = new List<string>();
        foreach (var h in inc)
        {
            incomeRows.Add(r); romans.Add(Roman());
            Add(new PlRow(r, "line", h.Name, h.Id, Marker: romans[^1]));
        }
        // The label names the income heads it adds up.
        Add(new PlRow(r, "sum", incomeRows.Count > 0 ? "Total Income (" + string.Join("+", romans) + ")" : "Total Income", Rows: incomeRows.ToArray(), Marker: Roman()));
        int totInc = r - 1;

        // Each expense takes a letter; Total Expenses takes no numeral.
        Add(new PlRow(r, "hdr", "Expenses:", Marker: Roman()));
        var expRows = new List<int>();
        for (int i = 0; i < exp.Count; i++)
        {
            expRows.Add(r);
            Add(new PlRow(r, "line", "        " + exp[i].Name, exp[i].Id, Marker: $"({(char)('a' + i)})"));
        }
        Add(new PlRow(r, "sum", "Total Expenses", Rows: expRows.ToArray()));
        int totExp = r - 1;

        var labels = new List<string>();
        if (exc.Count > 0) labels.Add("Exceptional Items");
        if (app.Count > 0) labels.Add("Partners' Remuneration");
        labels.Add("Tax");
        // Joins all labels but the last with commas, and the last with "and". All three present
        // give "Exceptional Items, Partners' Remuneration and Tax", and none of the optional ones
        // gives just "Tax".
        string below = labels.Count > 1 ? string.Join(", ", labels.Take(labels.Count - 1)) + " and " + labels[^1] : labels[0];
        // Take two income heads and three expenses. Incomes sit on rows 6 and 7 (I, II), Total
        // Income (I+II) on 8 marked III, and Expenses: on 9 marked IV. The expenses take rows
        // 10–12 as (a)–(c) and Total Expenses takes 13. This row then lands on 14 with =D8-D13,
        // marked V.
        Add(new PlRow(r, "calc", "Profit / (Loss) before " + below, Formula: $"=D{totInc}-D{totExp}", Marker: Roman()));
        // Each next line is derived from the one above it.
        if (exc.Count > 0)
        {
            Add(new PlRow(r, "line", "Exceptional Items", "exceptional", Marker: Roman()));
            string setting = app.Count > 0 ? "Partners' Remuneration and Tax" : "Tax";
            // At this point r is the calc row itself, so r-2 is the profit line above the
            // exceptional items and r-1 is the exceptional line.
            Add(new PlRow(r, "calc", "Profit / (Loss) before " + setting, Formula: $"=D{r - 2}-D{r - 1}", Marker: Roman()));
        }
        // Each appropriation head adds its own line and then a fresh profit-before-tax line, so
        // several heads are each deducted in turn from the line above them.
        foreach (var h in app)
        {
            Add(new PlRow(r, "line", h.Name, h.Id, Marker: Roman()));
            Add(new PlRow(r, "calc", "Profit / (Loss) before Tax", Formula: $"=D{r - 2}-D{r - 1}", Marker: Roman()));
        }
        // totBt is the last profit row before tax. It is either the first calc row or the last one
        // added by the exceptional or appropriation steps.
        int totBt = r - 1;

        // Continuing the example with one tax head: Tax Expense: sits on 15 marked VI, the tax on
        // 16 as (a), and the profit for the year on 17 with =D14-D16, marked VII.
        if (tax.Count > 0)
        {
            Add(new PlRow(r, "hdr", "Tax Expense:", Marker: Roman()));
            var taxRows = new List<int>();
            for (int i = 0; i < tax.Count; i++)
            {
                taxRows.Add(r);
                Add(new PlRow(r, "line", "        " + tax[i].Name, tax[i].Id, Marker: $"({(char)('a' + i)})"));
            }
            // one "-Dn" term per tax line
            Add(new PlRow(r, "pat", "Profit / (Loss) for the Year",
                Formula: $"=D{totBt}" + string.Concat(taxRows.Select(x => $"-D{x}")), Marker: Roman()));
        }
        else
            Add(new PlRow(r, "pat", "Profit / (Loss) for the Year", Formula: $"=D{totBt}", Marker: Roman()));
        // EPS below the profit line, off a typed share count.
        if (pack.Eps)
        {
            Add(new PlRow(r, "blank", ""));
            // The share-count row is left blank for typing in both years. WritePl notes its row
            // for the EPS formula that follows it.
            Add(new PlRow(r, "input", "Weighted average number of equity shares"));
            // with no share count typed in, IFERROR shows a dash
            Add(new PlRow(r, "eps", "Earnings per Equity Share (Basic and Diluted) — Rs."));
        }
        plan.Add(new PlRow(totBt, "meta", ""));   // the pre-tax row, for the cash-flow statement (a marker, not something that is written)
        return plan;
    }

    /// <summary>
    /// Line rows copy the note number and the note's total cells, while sum, calc and pat rows
    /// write their formulas. The previous year reuses each D formula with every D turned into E,
    /// which works because planned formulas hold only column-D references.
    /// </summary>
    private static void WritePl(XlsxBook.Sheet ws, List<PlRow> plan, Refs refs, FinPack pack)
    {
        SheetHeader(ws, "");
        ws.At("B2", "=\"STATEMENT OF PROFIT AND LOSS FOR THE YEAR — \"&MS!C3").Bold();
        ws.At("B5", "Particulars").Bold(); ws.At("C5", "Note").Bold();

        // This is the row of the share-count input. It is set when the input row is reached, which
        // comes before the eps row in the plan.
        int EqEntry = 0;
        foreach (var row in plan)
        {
            // The meta row is never drawn; it only hands the pre-tax row to refs.Pbt.
            if (row.Kind == "meta") { refs.Pbt = row.Row; continue; }

            if (row.Marker != null) ws.At(row.Row, 1, row.Marker).Bold();
            var label = ws.At(row.Row, 2, row.Label.Length > 0 ? row.Label : null);
            if (row.Kind is "sum" or "calc" or "pat" or "hdr" or "eps") label.Bold();

            switch (row.Kind)
            {
                case "line":
                {
                    var (n, d, e) = refs.Note[row.HeadId!];
                    ws.At(row.Row, 3, (double)n);
                    ws.At(row.Row, 4, "=" + d);
                    ws.At(row.Row, 5, "=" + e);
                    break;
                }
                case "sum":
                    // An empty income or expense list writes a literal 0 instead of an empty "="
                    // formula.
                    ws.At(row.Row, 4, row.Rows!.Length == 0 ? 0d : "=" + string.Join("+", row.Rows.Select(x => $"D{x}")));
                    ws.At(row.Row, 5, row.Rows.Length == 0 ? 0d : "=" + string.Join("+", row.Rows.Select(x => $"E{x}")));
                    break;
                // refs.Pat is set here, before the eps row reads it.
                case "calc" or "pat": ws.At(row.Row, 4, row.Formula); ws.At(row.Row, 5, row.Formula!.Replace("D", "E")); if (row.Kind == "pat") refs.Pat = row.Row; break;
                case "input": EqEntry = row.Row; ws.At(row.Row, 4, "").Fill(InputFill).Input(); ws.At(row.Row, 5, "").Fill(InputFill).Input(); break;
                case "eps":
                    // The profit is in rounded units, so it is multiplied back by the divisor
                    // before dividing by the shares. In lakhs, a profit of 12.50 over 100,000
                    // shares gives 12.50 × 100,000 / 100,000 = 12.50 a share.
                    ws.At(row.Row, 4, $"=IFERROR(D{refs.Pat}*{Div}/D{EqEntry},\"-\")");
                    ws.At(row.Row, 5, $"=IFERROR(E{refs.Pat}*{Div}/E{EqEntry},\"-\")");
                    break;
            }
            // Every row gets the number format in both columns, including headers and blanks.
            // Totals also get bold and a top rule.
            foreach (var c in new[] { 4, 5 })
            {
                var cell = ws.At(row.Row, c).Num(Num);
                if (row.Kind is "sum" or "calc" or "pat") cell.Bold().Ruled(XlsxBook.Rule.Top);
            }
        }
        // The signature block starts three rows below the last drawn row. The meta row is left out
        // because its row number lies inside the body.
        SignatureBlock(ws, plan.Where(p => p.Kind != "meta").Max(p => p.Row) + 3);
        ws.SetWidths(5, 56, 6, 16, 16);
    }

    // ========================================================================================
    // Balance Sheet
    // ========================================================================================

    private static void WriteBs(XlsxBook.Sheet ws, List<FinHead> bsHeads, Refs refs, FinPack pack)
    {
        SheetHeader(ws, "");
        ws.At("B2", "=\"BALANCE SHEET AS AT THE END OF — \"&MS!C3").Bold();
        ws.At("B5", "Particulars").Bold(); ws.At("C5", "Note").Bold();

        // Sections follow the order in which their heads first appear in bsHeads. Sections are
        // numbered I, II…, the groups within them 1, 2…, and the heads within a group lettered
        // (a), (b)….
        int r = 6;
        // Writes one head line from its note number and note totals, then advances r.
        void HeadRow(FinHead h, string marker, string indent)
        {
            var (n, d, e) = refs.Note[h.Id];
            ws.At(r, 1, marker); ws.At(r, 2, XlsxBook.Lit(indent + h.Name));
            ws.At(r, 3, (double)n); ws.At(r, 4, "=" + d).Num(Num); ws.At(r, 5, "=" + e).Num(Num);
            r++;
        }

        var totalRows = new List<(string Section, int Row)>();
        var sections = bsHeads.GroupBy(h => h.Section).ToList();
        for (int s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            ws.At(r, 1, Roman[s]).Bold().Size(12);
            ws.At(r, 2, section.Key).Bold().Size(12);
            r++;
            var groupRows = new List<int>();
            int gi = 0;
            foreach (var group in section.GroupBy(h => h.Group))
            {
                ws.At(r, 1, (double)++gi).Bold();
                ws.At(r, 2, group.Key).Bold();
                r++;
                int first = r;
                var heads = group.ToList();
                int hi = 0;
                int k = 0;
                // Walks the group's heads. A run of consecutive heads with the same non-empty
                // subgroup goes under one lettered caption, with its heads numbered (i), (ii)…,
                // while a head with no subgroup takes the next letter itself. A subgroup that
                // reappears after another head starts a new caption with a fresh letter.
                while (k < heads.Count)
                {
                    var sub = heads[k].Subgroup;
                    if (sub.Length > 0)
                    {
                        // a subgroup takes the next letter, its heads lower-case roman numerals
                        int j = k;
                        while (j < heads.Count && heads[j].Subgroup == sub) j++;
                        ws.At(r, 1, $"({(char)('a' + hi++)})");
                        ws.At(r, 2, "  " + sub);
                        r++;
                        // Numbering restarts from (i) in each subgroup, because q-k counts from
                        // the subgroup's first head.
                        for (int q = k; q < j; q++) HeadRow(heads[q], $"({RomanLower[q - k]})", "      ");
                        k = j;
                    }
                    else
                    {
                        HeadRow(heads[k], $"({(char)('a' + hi++)})", "  ");
                        k++;
                    }
                }
                // The group total sums everything from the group's first line down to the row
                // above. Subgroup caption rows hold only text, which SUM passes over.
                foreach (var c in new[] { 4, 5 })
                    ws.At(r, c, $"=SUM({XlsxBook.Col(c)}{first}:{XlsxBook.Col(c)}{r - 1})").Num(Num).Bold().Ruled(XlsxBook.Rule.Top);
                groupRows.Add(r);
                r += 2;
            }
            ws.At(r, 2, "Total").Bold().Size(12);
            // The section total adds only the group totals, not the lines, so nothing is counted
            // twice.
            foreach (var col in new[] { 4, 5 })
                ws.At(r, col, "=" + string.Join("+", groupRows.Select(x => $"{XlsxBook.Col(col)}{x}"))).Num(Num).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            totalRows.Add((section.Key, r));
            r += 2;
        }
        // Assets by section name, everything else is equity and liabilities; a missing side falls
        // back to the first total.
        foreach (var (key, row) in totalRows)
        {
            // A section whose name contains ASSET, in any case, sets the assets total, and any
            // other section sets the equity and liabilities total. When several sections match,
            // the last one written wins.
            if (key.ToUpperInvariant().Contains("ASSET")) refs.TotalAssets = row;
            else refs.TotalEl = row;
        }
        // When one side is not found, both balance-sheet checks compare the same row: the first
        // section total, or row 6 when there are no sections.
        if (refs.TotalAssets == 0 || refs.TotalEl == 0)
        {
            int fallback = totalRows.Count > 0 ? totalRows[0].Row : 6;
            if (refs.TotalAssets == 0) refs.TotalAssets = fallback;
            if (refs.TotalEl == 0) refs.TotalEl = fallback;
        }
        if (pack.PolicyNotes)   // the two policy notes, numbered 1 and 2
        {
            ws.At(r, 2, "Brief about the Entity"); ws.At(r, 3, 1d);
            ws.At(r + 1, 2, "Summary of Significant Accounting Policies"); ws.At(r + 1, 3, 2d);
            r += 2;
        }
        ws.At(r, 2, "The accompanying notes are an integral part of these financial statements.");
        SignatureBlock(ws, r + 2);
        ws.SetWidths(5, 56, 6, 16, 16);
    }

    /// <summary>
    /// Lays out the place and date on the left, the auditor's block on the right and the two
    /// signatories below, all as formulas on MS cells so edits there flow through. Rows r+5 to r+7
    /// hold the name, designation and DIN of signatory 1 in column B and signatory 2 in column C,
    /// with the partner, designation and membership number in column E.
    /// </summary>
    private static void SignatureBlock(XlsxBook.Sheet ws, int r)
    {
        ws.At(r, 2, "=\"Place: \"&MS!$C$22"); ws.At(r, 5, "As per our report of even date");
        ws.At(r + 1, 2, "=\"Date: \"&MS!$C$21"); ws.At(r + 1, 5, "=MS!$C$15");
        ws.At(r + 2, 5, "CHARTERED ACCOUNTANTS");
        ws.At(r + 3, 5, "=\"Firm Registration No: \"&MS!$C$16");
        ws.At(r + 5, 2, "=MS!$C$9"); ws.At(r + 5, 3, "=MS!$C$12");
        ws.At(r + 5, 5, "=MS!$C$17");
        ws.At(r + 6, 2, "=MS!$C$10"); ws.At(r + 6, 3, "=MS!$C$13");
        ws.At(r + 6, 5, "=MS!$C$18");
        ws.At(r + 7, 2, "=\"DIN: \"&MS!$C$11"); ws.At(r + 7, 3, "=\"DIN: \"&MS!$C$14");
        ws.At(r + 7, 5, "=\"Membership No: \"&MS!$C$19");
    }

    // ========================================================================================
    // Cash Flow — indirect method
    // ========================================================================================

    private static readonly string[] Roman = { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI", "XII", "XIII", "XIV", "XV", "XVI", "XVII", "XVIII", "XIX", "XX" };
    private static readonly string[] RomanLower = { "i", "ii", "iii", "iv", "v", "vi", "vii", "viii", "ix", "x" };
    /// <summary>
    /// Gives the MS row of each field. SignatureBlock, SheetHeader and the statement titles address
    /// MS!$C by these rows, so the two must stay in step.
    /// </summary>
    private static readonly (int Row, string Label)[] MsFields =
    {
        (2, "Name of the Entity"), (3, "Financial Year"), (4, "Rounding Off"),
        (5, "Divisor"), (6, "Address"), (7, "PAN"), (8, "CIN / LLPIN"),
        (9, "Signatory 1 — Name"), (10, "Signatory 1 — Designation"), (11, "Signatory 1 — DIN"),
        (12, "Signatory 2 — Name"), (13, "Signatory 2 — Designation"), (14, "Signatory 2 — DIN"),
        (15, "Auditors' Firm Name"), (16, "ICAI Firm Registration No."),
        (17, "Signing Partner"), (18, "Partner Designation"), (19, "Membership Number"),
        (20, "UDIN"), (21, "Date of Signing"), (22, "Place of Signing"),
    };

    /// <summary>
    /// Draws the indirect cash flow for the current year only, leaving the previous-year column as
    /// input cells. Each amount is a SUMIFS on the CFS tag in column J of Grouping &amp; TB.
    /// Movements are taken as closing (F) less opening (G) with the sign flipped, so a rise in a
    /// debit balance shows as an outflow.
    /// </summary>
    private static void WriteCfs(XlsxBook.Sheet ws, FinPack pack, Func<string, (string, string)[], string> sumifs, Refs refs, HashSet<string> used)
    {
        // The adjustments sheet holds amounts in rupees, so each section's sum is divided by the
        // divisor like every other figure.
        string AdjSum(string section) =>
            $"SUMIFS('CFS-Adjustments'!$D$3:$D${2 + AdjRows},'CFS-Adjustments'!$C$3:$C${2 + AdjRows},\"{section}\")/{Div}";

        SheetHeader(ws, "");
        ws.At("B2", "=\"CASH FLOW STATEMENT (Indirect Method, AS 3) — \"&MS!C3").Bold();
        ws.At("E3", "Previous Year (entered by hand)").Bold();

        // Rows are collected first and written in one pass at the end. Each Row call therefore
        // needs only r to know its own row, and later formulas refer back through r-1 taken after
        // the call.
        int r = 6;
        var rows = new List<(int Row, string Label, string? Formula, string Kind)>();
        void Row(string label, string? formula = null, string kind = "line")
        {
            rows.Add((r, label, formula, kind));
            r++;
        }

        Row("A.  CASH FLOW FROM OPERATING ACTIVITIES", null, "hdr");
        Row("Profit / (Loss) before Tax", $"=ProfitAndLoss!D{refs.Pbt}");
        Row("Adjustments for:", null, "hdr");
        // Non-cash charges are debits, so their positive sum is added back to the profit.
        Row("   Depreciation, amortisation and other non-cash items", "=" + sumifs("F", new[] { ("J", "noncash") }) + $"/{Div}");
        // Finance costs are added back here and then shown as paid under financing.
        Row("   Finance costs", "=" + sumifs("F", new[] { ("J", "finance_cost") }) + $"/{Div}");
        // Income balances are credits, so this sum is negative and takes the income back out of
        // operating profit. The investing section then adds it as a receipt.
        Row("   Interest and dividend income (shown under investing)", "=" + sumifs("F", new[] { ("J", "investing_income") }) + $"/{Div}");
        // rows[1] is the profit-before-tax row, so the operating profit sums from it down to the
        // last adjustment. The header row between them has no value.
        int opFirst = rows[1].Row;
        Row("Operating profit before working capital changes", $"=SUM(D{opFirst}:D{r - 1})", "sub");
        int opProfitRow = r - 1;

        Row("Changes in working capital:", null, "hdr");
        int wcFirst = r;
        // Adds one line per used balance sheet head that is not a cash head, and only ledgers
        // tagged operating under that head enter the movement. Receivables at 500 debit against
        // 300 last year give -(500-300) = -200, an outflow. A payable at 400 credit against 250
        // gives -(-400+250) = +150, an inflow.
        foreach (var h in pack.Heads)
        {
            if (h.Statement != "BS" || h.Cfs == "cash" || !used.Contains(h.Id)) continue;
            Row("   (Increase) / Decrease in " + h.Name,
                $"=-({sumifs("F", new[] { ("H", h.Name), ("J", "operating") })}-{sumifs("G", new[] { ("H", h.Name), ("J", "operating") })})/{Div}");
        }
        Row("Cash generated from operations", $"=D{opProfitRow}+SUM(D{wcFirst}:D{r - 1})", "sub");
        int genOp = r - 1;
        // Taxes paid are the P&L tax charge plus the change in balance sheet tax balances, all
        // negated. A charge of 100 with a tax liability moving from 30 to 40 credit gives -(100 -
        // 40 + 30) = -90 paid.
        Row("Direct taxes (paid) / refunded", $"=-({sumifs("F", new[] { ("K", "PL"), ("J", "tax") })}+{sumifs("F", new[] { ("K", "BS"), ("J", "tax") })}-{sumifs("G", new[] { ("K", "BS"), ("J", "tax") })})/{Div}");
        Row("Adjustments (from the CFS-Adjustments sheet)", "=" + AdjSum("Operating"));
        Row("Net cash from operating activities  (A)", $"=SUM(D{genOp}:D{r - 1})", "total");
        int netOp = r - 1;

        Row("", null, "blank");
        Row("B.  CASH FLOW FROM INVESTING ACTIVITIES", null, "hdr");
        int invFirst = r;
        // This is the net movement on investing-tagged balances less the non-cash charges, which
        // lower asset balances without any cash moving. Assets rising from 1,000 to 1,100 after 50
        // of depreciation give -(1,100-1,000) - 50 = -150 spent.
        Row("   Purchase / (sale) of fixed assets and investments (net)",
            $"=-({sumifs("F", new[] { ("J", "investing") })}-{sumifs("G", new[] { ("J", "investing") })})/{Div}-{sumifs("F", new[] { ("J", "noncash") })}/{Div}");
        Row("   Interest and dividend received", "=-" + sumifs("F", new[] { ("J", "investing_income") }) + $"/{Div}");
        Row("   Adjustments (from the CFS-Adjustments sheet)", "=" + AdjSum("Investing"));
        Row("Net cash from investing activities  (B)", $"=SUM(D{invFirst}:D{r - 1})", "total");
        int netInv = r - 1;

        Row("", null, "blank");
        Row("C.  CASH FLOW FROM FINANCING ACTIVITIES", null, "hdr");
        int finFirst = r;
        // When the profit head is tagged financing, its movement includes last year's profit
        // closed into it. The previous-year profit from the P&L is therefore taken back out of the
        // net proceeds.
        Row("   Proceeds from / (repayment of) capital and borrowings (net)",
            $"=-({sumifs("F", new[] { ("J", "financing") })}-{sumifs("G", new[] { ("J", "financing") })})/{Div}"
            + (pack.ById[pack.ProfitHead].Cfs == "financing" ? $"-ProfitAndLoss!E{refs.Pat}" : ""));   // last year's profit was closed into it, not paid in
        Row("   Finance costs paid", "=-" + sumifs("F", new[] { ("J", "finance_cost") }) + $"/{Div}");
        Row("   Adjustments (from the CFS-Adjustments sheet)", "=" + AdjSum("Financing"));
        Row("Net cash from financing activities  (C)", $"=SUM(D{finFirst}:D{r - 1})", "total");
        int netFin = r - 1;

        Row("", null, "blank");
        Row("Net increase / (decrease) in cash and cash equivalents  (A+B+C)", $"=D{netOp}+D{netInv}+D{netFin}", "sub");
        // Opening cash is the previous-year balance (column G) of cash-tagged ledgers, and the
        // balance-sheet closing is their current-year balance (column F). Both closing rows are
        // recorded in refs for the Checks sheet.
        Row("Cash and cash equivalents at the beginning of the year", "=" + sumifs("G", new[] { ("J", "cash") }) + $"/{Div}");
        Row("Cash and cash equivalents at the end of the year (per this statement)", $"=D{r - 2}+D{r - 1}", "total");
        refs.CfsClosing = r - 1;
        Row("Cash and cash equivalents at the end of the year (per the Balance Sheet)", "=" + sumifs("F", new[] { ("J", "cash") }) + $"/{Div}");
        refs.CfsBsCash = r - 1;
        Row("Difference (must be nil — see the Checks sheet)", $"=D{refs.CfsClosing}-D{refs.CfsBsCash}", "total");

        // Only rows with a formula get a value and a previous-year input cell. Headers and blanks
        // carry just the label.
        foreach (var (rr, label, formula, kind) in rows)
        {
            var cell = ws.At(rr, 2, label.Length > 0 ? label : null);
            if (kind is "hdr" or "sub" or "total") cell.Bold();
            if (formula != null)
            {
                var f = ws.At(rr, 4, formula).Num(Num);
                if (kind is "sub" or "total") f.Bold().Ruled(XlsxBook.Rule.Top);
                ws.At(rr, 5, "").Num(Num).Fill(InputFill).Input();
            }
        }
        ws.Width(2, 62); ws.Width(4, 16); ws.Width(5, 16);
    }

    // ========================================================================================
    // Cash Flow — adjustments
    // ========================================================================================

    private static void WriteCfsAdjustments(XlsxBook.Sheet ws)
    {
        ws.At(1, 1, "Cash-flow adjustments: reclassify what the statement drafted for you — split gross borrowings, separate interest accrued from interest paid. Entries should net to nil across the three sections, and the Checks sheet reports the net.").Bold();
        string[] headers = { "Sl", "Description", "Section", "Amount (in Rs.; + adds to that section)" };
        for (int c = 0; c < headers.Length; c++) ws.At(2, c + 1, headers[c]).Bold().Fill(GreyFill);
        // There are twenty input rows, 3 to 22. The net sits on row 23, which is the cell the
        // Checks sheet reads.
        for (int r = 3; r <= 2 + AdjRows; r++)
        {
            for (int c = 1; c <= 4; c++)
            {
                var cell = ws.At(r, c, "").Fill(InputFill).Input();
                if (c == 4) cell.Num(Num);
            }
        }
        // The Section column accepts only the three names in CFSSections, which is the same text
        // AdjSum matches on the CashFlow sheet.
        ws.Dropdown($"C3:C{2 + AdjRows}", "CFSSections", reject: true);
        ws.At(3 + AdjRows, 2, "Net (must be nil)").Bold();
        ws.At(3 + AdjRows, 4, $"=SUM(D3:D{2 + AdjRows})").Num(Num).Bold();
        ws.Width(2, 56); ws.Width(3, 14); ws.Width(4, 30);
    }

    // ========================================================================================
    // Capital Accounts  (optional schedule)
    // ========================================================================================

    private static void WriteCapitalSchedule(XlsxBook.Sheet ws, FinPack pack, Refs refs)
    {
        // Builds a partner table whose closing total is tied to the profit head's note. A second
        // table for the current account follows when the pack has an owners_current head that got
        // a note.
        ws.At("B1", "=MS!C2").Bold().Size(12);
        ws.At("B2", "PARTNERS' / PROPRIETOR'S CAPITAL ACCOUNTS").Bold();
        var headers = new[] { "Sr.", "Name of Partner / Proprietor", "Share of Profit (%)", "Opening Balance",
            "Capital Introduced", "Remuneration", "Interest on Capital", "Withdrawals / Drawings",
            "Share of Profit / (Loss)", "Closing Balance" };

        // Writes one table with its title one row above the header and returns the row of its
        // TOTAL.
        int Table(string title, int hdrRow)
        {
            ws.At(hdrRow - 1, 2, title).Bold();
            for (int c = 0; c < headers.Length; c++) ws.At(hdrRow, c + 1, headers[c]).Bold().Fill(GreyFill).Wrap();
            // CapPartners input rows follow the header. With the header on row 5, rows 6–13 hold
            // partners and the total falls on 14.
            int first = hdrRow + 1, last = hdrRow + CapPartners;
            for (int r = first; r <= last; r++)
            {
                for (int c = 1; c <= 9; c++) { var cell = ws.At(r, c, "").Fill(InputFill).Input(); if (c >= 3) cell.Num(Num); }
                // Closing equals opening + introduced + remuneration + interest − drawings + share
                // of profit, so a loss share typed as a negative lowers it.
                ws.At(r, 10, $"=D{r}+E{r}+F{r}+G{r}-H{r}+I{r}").Num(Num);
            }
            int total = last + 1;
            ws.At(total, 2, "TOTAL").Bold();
            // The total row sums columns C to J, including the share percentages.
            for (int c = 3; c <= 10; c++)
                ws.At(total, c, $"=SUM({XlsxBook.Col(c)}{first}:{XlsxBook.Col(c)}{last})").Num(Num).Bold().Ruled(XlsxBook.Rule.TopAndDouble);
            return total;
        }

        int total = Table("3a   Owners' / Partners' Capital Account", 5);
        ws.At(total + 1, 2, "Difference against the Capital Account note:").Bold();
        // Compares the closing total with the current-year total of the profit head's note. Checks
        // passes it only when the difference is within 0.01.
        ws.At(total + 1, 10, $"=J{total}-{refs.Note[pack.ProfitHead].D}").Num(Num);
        refs.CapitalTie = $"'{ws.Name}'!J{total + 1}";

        // The second table starts four rows below the first total. With the first total on 14, its
        // title sits on 17, its header on 18, its partners on 19–26 and its total on 27.
        if (pack.ById.TryGetValue("owners_current", out var curHead) && refs.Note.ContainsKey(curHead.Id))
        {
            int t2 = Table("3b   Owners' / Partners' Current Account", total + 4);
            ws.At(t2 + 1, 2, "Difference against the Current Account note:").Bold();
            ws.At(t2 + 1, 10, $"=J{t2}-{refs.Note[curHead.Id].D}").Num(Num);
            refs.CurrentTie = $"'{ws.Name}'!J{t2 + 1}";
            // total moves to the last table so the footer text sits below whichever table comes
            // last.
            total = t2;
        }
        ws.At(total + 3, 2, "The share of profit should total the profit for the year, and each closing total must equal its note — see the Checks sheet.");
        ws.Width(2, 34);
        for (int c = 3; c <= 10; c++) ws.Width(c, 15);
    }

    // ========================================================================================
    // Schedule III ratios
    // ========================================================================================

    private static void WriteRatios(XlsxBook.Sheet ws, FinPack pack, Refs refs)
    {
        ws.At("B1", "=MS!C2").Bold().Size(12);
        ws.At("B2", "SCHEDULE III RATIOS").Bold();

        // Component totals below the ratio table
        ws.At(SpareRows - 1, 2, "Workings (component totals)").Bold();
        // The eleven components go on rows 40 to 50, starting at SpareRows, with their caption on
        // 39. That places them below the ratio table on rows 6–16 and the typed inputs on 36–38.
        string[] components = { "current_assets", "current_liabilities", "debt", "equity", "revenue", "inventories",
            "receivables", "payables", "purchases", "finance_costs", "depreciation" };
        var rowOf = new Dictionary<string, int>();
        for (int i = 0; i < components.Length; i++)
        {
            int r = SpareRows + i;
            ws.At(r, 2, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(components[i].Replace("_", " ")));
            ws.At(r, 4, "=" + GroupSum(components[i], true)).Num(Num);
            ws.At(r, 5, "=" + GroupSum(components[i], false)).Num(Num);
            rowOf[components[i]] = r;
        }
        // Adds the note totals of the heads the pack lists for a ratio group, skipping heads that
        // got no note. A group with none gives "0", and the IFERROR around each ratio shows "-"
        // when a ratio divides by it.
        string GroupSum(string group, bool cy)
        {
            var ids = pack.RatioGroups.GetValueOrDefault(group, new List<string>()).Where(refs.Note.ContainsKey)
                .Select(id => cy ? refs.Note[id].D : refs.Note[id].E).ToList();
            return ids.Count > 0 ? "(" + string.Join("+", ids) + ")" : "0";
        }
        // pat and pbt point at the P&L profit rows, and any other name points at its workings row
        // on this sheet.
        string Ref(string name, string col) => name == "pat" ? $"ProfitAndLoss!{col}{refs.Pat}" : name == "pbt" ? $"ProfitAndLoss!{col}{refs.Pbt}" : $"{col}{rowOf[name]}";
        // Only the current year is averaged, as the mean of both years' figures. The previous year
        // uses its own figure alone.
        string Avg(string name, string col) => col == "D" ? $"(({Ref(name, "D")}+{Ref(name, "E")})/2)" : Ref(name, "E");

        // DSCR and ROI refer by column letter to the typed-in rows 38, 36 and 37, so those rows
        // must stay where the inputs are written below.
        var ratios = new (string Name, Func<string, string> F)[]
        {
            ("Current Ratio (times)",                     c => Ref("current_assets", c) + "/" + Ref("current_liabilities", c)),
            ("Debt-Equity Ratio (times)",                 c => Ref("debt", c) + "/" + Ref("equity", c)),
            ("Debt Service Coverage Ratio (times)",       c => $"({Ref("pat", c)}+{Ref("depreciation", c)}+{Ref("finance_costs", c)})" + $"/({Ref("finance_costs", c)}+{c}38)"),
            ("Return on Equity (%)",                      c => Ref("pat", c) + "/" + Avg("equity", c)),
            ("Inventory Turnover Ratio (times)",          c => Ref("revenue", c) + "/" + Avg("inventories", c)),
            ("Trade Receivables Turnover Ratio (times)",  c => Ref("revenue", c) + "/" + Avg("receivables", c)),
            ("Trade Payables Turnover Ratio (times)",     c => Ref("purchases", c) + "/" + Avg("payables", c)),
            ("Net Capital Turnover Ratio (times)",        c => $"{Ref("revenue", c)}/({Ref("current_assets", c)}-{Ref("current_liabilities", c)})"),
            ("Net Profit Ratio (%)",                      c => Ref("pat", c) + "/" + Ref("revenue", c)),
            ("Return on Capital Employed (%)",            c => $"({Ref("pbt", c)}+{Ref("finance_costs", c)})/({Ref("equity", c)}+{Ref("debt", c)})"),
            ("Return on Investment (%)",                  c => c + "37/" + c + "36"),
        };

        ws.At(5, 2, "Ratio").Bold().Fill(GreyFill);
        foreach (var (col, label) in new[] { (4, "Current Year"), (5, "Previous Year"), (6, "% Variance"), (7, "Reason where the variance is over 25% (type here)") })
            ws.At(5, col, label).Bold().Fill(GreyFill);
        for (int i = 0; i < ratios.Length; i++)
        {
            int r = 6 + i;
            ws.At(r, 2, ratios[i].Name);
            ws.At(r, 4, "=IFERROR(" + ratios[i].F("D") + ",\"-\")").Num("0.00");
            ws.At(r, 5, "=IFERROR(" + ratios[i].F("E") + ",\"-\")").Num("0.00");
            // The variance is taken against the previous year's absolute value, so 1.5 against 1.2
            // gives 25.0%. A zero or "-" previous year shows "-".
            ws.At(r, 6, $"=IFERROR((D{r}-E{r})/ABS(E{r}),\"-\")").Num("0.0%");
            ws.At(r, 7, "").Fill(InputFill).Input();
        }

        // These three input rows sit between the ratio table and the workings.
        foreach (var (r, label) in new[] { (36, "Average investments (typed in — for Return on Investment)"),
                                           (37, "Income from investments (typed in — for Return on Investment)"),
                                           (38, "Principal repayments during the year (typed in — for the DSCR)") })
        {
            ws.At(r, 2, label);
            ws.At(r, 4, "").Fill(InputFill).Num(Num).Input();
            ws.At(r, 5, "").Fill(InputFill).Num(Num).Input();
        }
        ws.Width(2, 46); ws.Width(4, 14); ws.Width(5, 14); ws.Width(6, 14); ws.Width(7, 44);
    }

    // ========================================================================================
    // Out of Book Entries
    // ========================================================================================

    private static void WriteOob(XlsxBook.Sheet ws)
    {
        ws.At(1, 1, "Out of Book Entries — the journal adjustments that are not in the client's books. Debit is positive, credit is negative, and every entry must net to nil (see Checks). " +
            "A ledger that does not exist yet (say 'Amortisation') can be named here: put the same name in a spare row of 'Grouping & TB' and group it.").Bold().Wrap();
        string[] headers = { "Sl", "Ledger Name", "Amount (Dr +ve / Cr -ve)", "Resulting Final Balance", "Remarks" };
        for (int c = 0; c < headers.Length; c++) ws.At(2, c + 1, headers[c]).Bold().Fill(GreyFill);
        // There are sixty input rows, 3 to 62. The net sits on row 63, which is the cell the
        // Checks sheet reads.
        for (int r = 3; r <= 2 + OobRows; r++)
        {
            foreach (int c in new[] { 1, 2, 3, 5 }) ws.At(r, c, "").Fill(InputFill).Input();
            ws.At(r, 3, null).Num(Num);
            // Shows the ledger's final balance after all entries by summing column F of Grouping &
            // TB over rows with that name. It stays blank while no ledger is named.
            ws.At(r, 4, $"=IF($B{r}=\"\",\"\",SUMIF({Gt}!$A:$A,$B{r},{Gt}!$F:$F))").Num(Num);
        }
        // A warning-style validation lets a name outside the Ledgers list through after showing
        // the message, so entries for ledgers not yet added can still be typed.
        ws.Dropdown($"B3:B{2 + OobRows}", name: "Ledgers", reject: true,
            style: "warning", title: "A ledger not in the trial balance",
            msg: "That name is not in the trial balance. If it is a new ledger, add the same name in a spare row of 'Grouping & TB' and group it, or the entry will not reach the statements.");
        int row = 3 + OobRows;
        ws.At(row, 2, "Net of all entries (must be nil)").Bold();
        ws.At(row, 3, $"=SUM(C3:C{row - 1})").Num(Num).Bold();
        ws.Width(2, 46); ws.Width(3, 22); ws.Width(4, 22); ws.Width(5, 50);
    }

    // ========================================================================================
    // Grouping & TB
    // ========================================================================================

    private static void WriteGroupingTb(XlsxBook.Sheet ws, Engagement eng, FinPack pack, int first, int last)
    {
        ws.At(1, 1, "Final Balance = Debit − Credit + Adjustment (from Out of Book Entries). " +
            "Every statement in this workbook reads this sheet. The spare rows at the foot are for ledgers created by an out-of-book entry — type the name and group it.").Bold().Wrap();
        string[] headers = { "Ledger Name", "Parent", "Debit", "Credit", "Adjustment",
            "Final Balance", "PY Balance (Dr +ve)", "Major Head", "Note Line", "CFS Tag", "Statement", "Status" };
        for (int c = 0; c < headers.Length; c++) ws.At(2, c + 1, headers[c]).Bold().Fill(GreyFill).Wrap();

        // Writes every row from first to last. Ledger rows come first in the engagement's order,
        // and the rows after them are spare, with only the name and parent open for input.
        for (int i = 0; i <= last - first; i++)
        {
            int r = first + i;
            if (i < eng.FinLedgers.Count)
            {
                var l = eng.FinLedgers[i];
                ws.At(r, 1, XlsxBook.Lit(l.Name)); ws.At(r, 2, XlsxBook.Lit(l.Parent));
                // Debit and Credit as they came in, never netted into one column.
                ws.At(r, 3, l.Debit); ws.At(r, 4, l.Credit);
                if (l.Py is { } py) ws.At(r, 7, py);   // no previous-year figure leaves the cell blank
                ws.At(r, 8, XlsxBook.Lit(l.Head)); ws.At(r, 9, XlsxBook.Lit(l.Line));
                // A mapped ledger's tag comes from pack.CfsFor on its head and line, with the
                // ledger's own tag passed in. An unmapped ledger keeps its own tag.
                ws.At(r, 10, XlsxBook.Lit(l.Mapped ? pack.CfsFor(l.Head, l.Line, l.Cfs) : l.Cfs));
            }
            else foreach (int c in new[] { 1, 2 }) ws.At(r, c, "").Fill(InputFill).Input();
            // Sums every out-of-book amount entered against this exact ledger name, so several
            // entries on one ledger add up. A blank name gives 0.
            ws.At(r, 5, $"=IF($A{r}=\"\",0,SUMIFS('Out of Book Entries'!$C$3:$C${2 + OobRows}," +
                $"'Out of Book Entries'!$B$3:$B${2 + OobRows},$A{r}))");
            // For example, a debit of 1,000, a credit of 0 and an adjustment of −200 give 800.
            ws.At(r, 6, $"=C{r}-D{r}+E{r}");
            // The statement follows the head: PL when it is in the PL Heads list, BS otherwise.
            ws.At(r, 11, $"=IF($H{r}=\"\",\"\",IF(ISNUMBER(MATCH($H{r},PLHeads,0)),\"PL\",\"BS\"))");
            // "OK" when the Note Line exists under the chosen Head (INDIRECT resolves the head to its
            // named range); "NEW line" when it does not.
            ws.At(r, 12, $"=IF(ROUND($F{r},2)=0,\"- nil\"," +
                $"IF(OR($H{r}=\"\",$I{r}=\"\"),\"X map me\"," +
                $"IF(ISNA(MATCH($H{r},Heads,0)),\"X invalid head\"," +
                $"IF(ISNUMBER(MATCH($I{r},INDIRECT(VLOOKUP($H{r},HeadMap,2,0)),0)),\"OK\",\"NEW line\"))))");
            foreach (int c in new[] { 3, 4, 5, 6, 7 }) ws.At(r, c).Num(Num);
            // The PY balance, head, line and CFS tag are marked as input on every row, so mappings
            // can be changed in the workbook itself.
            foreach (int c in new[] { 7, 8, 9, 10 }) ws.At(r, c).Input();
        }
        FinGrouping.AddMappingValidations(ws, first, last, "H", "I", "J");
        // The totals sit one row below the last spare row.
        int tot = last + 2;
        ws.At(tot, 1, "Totals").Bold();
        foreach (var (c, col) in new[] { (3, "C"), (4, "D"), (6, "F") })
            ws.At(tot, c, $"=SUM({col}{first}:{col}{last})").Num(Num).Bold();
        // Counts the statuses that start with X. It shows "ALL MAPPED" when there are none, and
        // otherwise something like "3 still to map".
        ws.At(tot, 12, "=IF(COUNTIF(L" + first + ":L" + last + ",\"X*\")=0,\"ALL MAPPED\"," +
            "COUNTIF(L" + first + ":L" + last + ",\"X*\")&\" still to map\")").Bold();
        ws.SetWidths(42, 22, 13, 13, 13, 14, 14, 28, 40, 14, 9, 14);
        ws.Freeze = "A3";
    }

    // ========================================================================================
    // TB (raw) and Checks
    // ========================================================================================

    private static void WriteTb(XlsxBook.Sheet ws, ClientDocument doc, Engagement eng)
    {
        ws.At(1, 1, $"The trial balance as it was ingested — {doc.CompanyName}, {eng.FinancialYear}. " +
            "This sheet is the record of what came in and is not edited.").Bold();
        string[] headers = { "Ledger Name", "Parent", "Debit", "Credit" };
        for (int c = 0; c < headers.Length; c++) ws.At(2, c + 1, headers[c]).Bold().Fill(GreyFill);
        // Writes one row per ledger from row 3, in the engagement's order, with the totals
        // directly below.
        for (int i = 0; i < eng.FinLedgers.Count; i++)
        {
            var l = eng.FinLedgers[i];
            int r = 3 + i;
            ws.At(r, 1, XlsxBook.Lit(l.Name)); ws.At(r, 2, XlsxBook.Lit(l.Parent));
            ws.At(r, 3, l.Debit).Num(Num); ws.At(r, 4, l.Credit).Num(Num);
        }
        int tot = 3 + eng.FinLedgers.Count;
        ws.At(tot, 1, "Totals").Bold();
        ws.At(tot, 3, $"=SUM(C3:C{tot - 1})").Num(Num).Bold(); ws.At(tot, 4, $"=SUM(D3:D{tot - 1})").Num(Num).Bold();
        ws.Width(1, 42); ws.Width(2, 24); ws.Width(3, 16); ws.Width(4, 16);
    }

    /// <summary>
    /// Writes one row per check, with its value in column B and PASS in column C when the value is
    /// within 0.01 of nil. Each value is a formula that comes to zero when the workbook ties.
    /// </summary>
    private static void WriteChecks(XlsxBook.Sheet ws, Refs refs, Func<string, string> range, int first, int last)
    {
        ws.At(1, 1, "Self-checks. Every row must read PASS before these statements go out.").Bold().Size(12);
        foreach (var (c, h) in new[] { (1, "Check"), (2, "Value (must be nil)"), (3, "Result") })
            ws.At(2, c, h).Bold().Fill(GreyFill);

        // The grouping check adds the count of balances with no head to the count with no note
        // line, so a ledger missing both counts twice. The equity check reads
        // refs.ProfitIntoEquity, which WriteNotes sets only on the profit head's note.
        var checks = new List<(string Name, string Value)>
        {
            ("The trial balance ties (debits = credits)", $"=SUM({Gt}!$C${first}:$C${last})-SUM({Gt}!$D${first}:$D${last})"),
            ("Every ledger with a balance is fully grouped (count still to do)",
                $"=SUMPRODUCT(--(ABS({range("F")})>0.005),--({range("H")}=\"\"))" +
                $"+SUMPRODUCT(--(ABS({range("F")})>0.005),--({range("I")}=\"\"))"),
            ("The final balances sum to nil (the balance sheet and the P&L close)", "=SUM(" + range("F") + ")"),
            ("The out of book entries net to nil", $"='Out of Book Entries'!C{3 + OobRows}"),
            ("Every out-of-book ledger name exists in Grouping & TB (count missing)",
                $"=SUMPRODUCT(--('Out of Book Entries'!$B$3:$B${2 + OobRows}<>\"\")," +
                $"--(COUNTIF({Gt}!$A:$A,'Out of Book Entries'!$B$3:$B${2 + OobRows})=0))"),
            ("The balance sheet ties: assets = equity and liabilities (current year)", $"=BalanceSheet!D{refs.TotalAssets}-BalanceSheet!D{refs.TotalEl}"),
            ("The balance sheet ties: assets = equity and liabilities (previous year)", $"=BalanceSheet!E{refs.TotalAssets}-BalanceSheet!E{refs.TotalEl}"),
            ("The profit for the year reaches equity / owners' capital", $"='Notes BS'!D{refs.ProfitIntoEquity}-ProfitAndLoss!D{refs.Pat}"),
            ("The closing cash in the cash flow statement equals the balance sheet's", $"=CashFlow!D{refs.CfsClosing}-CashFlow!D{refs.CfsBsCash}"),
            ("The cash-flow adjustments net to nil", $"='CFS-Adjustments'!D{3 + AdjRows}"),
        };
        // These two checks appear only when the capital schedule wrote its tie cells.
        if (refs.CapitalTie != null) checks.Add(("The partners' capital schedule ties to the Capital Account note", "=" + refs.CapitalTie));
        if (refs.CurrentTie != null) checks.Add(("The partners' current-account schedule ties to the Current Account note", "=" + refs.CurrentTie));

        for (int i = 0; i < checks.Count; i++)
        {
            int r = 3 + i;
            ws.At(r, 1, checks[i].Name);
            ws.At(r, 2, checks[i].Value).Num(Num);
            ws.At(r, 3, $"=IF(ABS(B{r})<0.01,\"PASS\",\"FAIL\")").Bold();
        }
        int lastCheck = 2 + checks.Count;
        // Conditional fills cover the whole result column, with the fail fill on FAIL and the pass
        // fill on PASS.
        ws.ColourWhenEqual($"C3:C{lastCheck}", "\"FAIL\"", FailFill);
        ws.ColourWhenEqual($"C3:C{lastCheck}", "\"PASS\"", PassFill);
        ws.Width(1, 66); ws.Width(2, 22); ws.Width(3, 10);
    }
}
