using System.IO.Compression;
using System.Text.RegularExpressions;

namespace JalriVex.Core.Financials;

/// <summary>
/// Head-and-note grouping for an engagement's ledgers.
///
/// The grouping is the auditor's judgement, so it comes back through a small companion
/// spreadsheet. Export one row per ledger, the auditor picks a major head of the chosen
/// pack and a note line under it, and a cash-flow tag where the line's default is wrong.
/// The mapping is then applied to the ledgers and saved against the engagement. Export
/// writes the engagement's own mapping where it has one and otherwise a suggestion from
/// another year. Import checks every head and cash-flow tag against the chosen pack
/// before it is accepted.
///
/// Ledger names here are exactly the names ingest produced, and the grouping sheet is
/// generated from the same engagement it is imported into, so the match is normally
/// exact. Suggestions are shown in yellow-filled cells for the auditor to decide.
/// </summary>
public static class FinGrouping
{
    internal const string SuggestFill = "FFF2CC";      // yellow — proposed, not yet decided
    internal const string GreyFill = "EFEFEF";
    public const string SheetName = "Grouping";

    /// <summary>Lower-case comparison key with everything but letters, digits and spaces stripped.</summary>
    public static string NormLedger(this string name) =>
        Regex.Replace(name.ToLowerInvariant(), @"[^a-z0-9 ]", "").Trim();

    /// <summary>The most recent engagement older than <paramref name="eng"/> that has ledgers.</summary>
    public static Engagement? PriorYear(ClientDocument doc, Engagement eng)
    {
        Engagement? best = null;
        // FinancialYear is compared as ordinal text, so years must be written in a form that sorts
        // in date order. The strict > keeps the first of two engagements with the same year.
        foreach (var other in doc.Engagements)
            if (!ReferenceEquals(other, eng) && other.FinLedgers.Count > 0
                && string.CompareOrdinal(other.FinancialYear, eng.FinancialYear) < 0
                && (best == null || string.CompareOrdinal(other.FinancialYear, best.FinancialYear) > 0))
                best = other;
        return best;
    }

    public static Dictionary<string, double> PriorBalances(ClientDocument doc, Engagement eng)
    {
        var prior = PriorYear(doc, eng);
        if (prior == null)
            return new Dictionary<string, double>();
        var balances = new Dictionary<string, double>();
        foreach (var l in prior.FinLedgers)
            balances[NormLedger(l.Name)] = l.Signed;
        return balances;
    }

    public sealed record Suggestion(string Head, string Line, string Source);

    /// <summary>
    /// Another year's head-and-note answer for each of this engagement's ledgers, matched on
    /// the ledger name. Only mappings from engagements under the same pack, whose head the pack
    /// still has, are offered, and where a ledger was grouped in more than one year, the most
    /// recent grouping wins. Cash-flow tags are not carried over.
    /// </summary>
    public static Dictionary<string, Suggestion> Suggestions(
        ClientDocument doc, Engagement eng, FinPack pack)
    {
        var chosen = new Dictionary<string, string>();                // key -> financial year
        var mapOf = new Dictionary<string, (string head, string line)>();
        foreach (var other in doc.Engagements)
        {
            if (ReferenceEquals(other, eng)) continue;
            if (other.FinMeta.GetValueOrDefault("pack", "") != pack.Pack) continue;   // a pack's match is only valid under it
            foreach (var l in other.FinLedgers.Where(l => l.Mapped && pack.ByName.ContainsKey(l.Head)))
            {
                // "Sundry Debtors (Misc.)" becomes "sundry debtors misc". Non-ASCII letters are
                // dropped, and inner spaces are kept.
                string key = NormLedger(l.Name);
                // Because of the <=, a later engagement with the same year replaces an earlier
                // one, so the last one enumerated wins a tie.
                if (!chosen.TryGetValue(key, out var fy) || string.CompareOrdinal(fy, other.FinancialYear) <= 0)
                {
                    chosen[key] = other.FinancialYear;
                    mapOf[key] = (l.Head, l.Line);
                }
            }
        }
        var result = new Dictionary<string, Suggestion>();
        foreach (var l in eng.FinLedgers)
            if (mapOf.TryGetValue(NormLedger(l.Name), out var m))
                result[l.Name] = new Suggestion(m.head, m.line, $"FY {chosen[NormLedger(l.Name)]}");
        return result;
    }

    /// <summary>
    /// Apply the suggested answers to the ledgers still unmapped. Prior balances are filled in
    /// wherever a ledger does not have one, regardless of whether the ledger is mapped. Returns
    /// the number of ledgers given a suggested mapping.
    /// </summary>
    public static int ApplySuggestions(ClientDocument doc, Engagement eng, FinPack pack)
    {
        var sugg = Suggestions(doc, eng, pack);
        var prior = PriorBalances(doc, eng);
        int n = 0;
        foreach (var l in eng.FinLedgers)
        {
            // Only an empty Py is filled. A balance already on the ledger is kept.
            if (l.Py == null && prior.TryGetValue(NormLedger(l.Name), out double py))
                l.Py = py;
            if (!l.Mapped && sugg.TryGetValue(l.Name, out var sg))
            {
                l.Head = sg.Head; l.Line = sg.Line;
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// "Reserves and Surplus" becomes "H_Reserves_and_Surplus". Each name defines one workbook
    /// range, so head names must stay distinct after this replacement.
    /// </summary>
    internal static string RangeName(string headName) =>
        "H_" + Regex.Replace(headName, @"[^A-Za-z0-9]", "_");

    /// <summary>
    /// The validation lists, on a hidden sheet of their own. Every drop-down reads from here:
    /// the heads of the chosen pack with each head's own note lines alongside, one named range per head for the
    /// per-head note-line list, and the cash-flow tags — so nothing is typed twice.
    /// </summary>
    internal static void WriteLists(XlsxBook wb, FinPack pack)
    {
        var ws = wb.Add("Lists");
        ws.Hidden = true;
        ws.At(1, 1, "Head");
        ws.At(1, 2, "RangeName");
        ws.At(1, 3, "CFS Tags");
        for (int i = 0; i < FinPack.CfsTags.Length; i++)
            ws.At(i + 2, 3, FinPack.CfsTags[i]);
        wb.Name("CFSTags", $"Lists!$C$2:${'C'}${FinPack.CfsTags.Length + 1}");
        for (int h = 0; h < pack.Heads.Count; h++)
        {
            var head = pack.Heads[h];
            int r = h + 2;
            ws.At(r, 1, head.Name);
            ws.At(r, 2, RangeName(head.Name));
            // Head lists start after the three fixed columns, so the first head lands in D and the
            // second in E.
            int col = h + 4;
            ws.At(1, col, head.Name);
            for (int j = 0; j < head.Lines.Count; j++)
                ws.At(j + 2, col, XlsxBook.Lit(head.Lines[j].Name));
            wb.Name(RangeName(head.Name),
                $"Lists!${XlsxBook.Col(col)}$2:${XlsxBook.Col(col)}${Math.Max(2, head.Lines.Count + 1)}");
        }
        wb.Name("Heads", $"Lists!$A$2:$A${pack.Heads.Count + 1}");
        wb.Name("HeadMap", $"Lists!$A$2:$B${pack.Heads.Count + 1}");
    }

    /// <summary>
    /// Drop-downs over the mapping columns. Every validation is a warning, not a stop: the
    /// auditor keeps the say-so, and import decides what is accepted.
    /// </summary>
    internal static void AddMappingValidations(
        XlsxBook.Sheet ws, int firstRow, int lastRow, string headCol, string lineCol, string cfsCol)
    {
        ws.Dropdown($"{headCol}{firstRow}:{headCol}{lastRow}", "Heads", reject: true,
            style: "warning", title: "Not in the head list",
            msg: "That is not a head of this format. A formula is fine if what it works out to is a valid head; anything else is refused when the sheet is imported.");
        // The head reference has an absolute column and a relative row, so each cell's list
        // follows the head in its own row. VLOOKUP takes the range name from column 2 of HeadMap.
        ws.Dropdown($"{lineCol}{firstRow}:{lineCol}{lastRow}", $"INDIRECT(VLOOKUP(${headCol}{firstRow},HeadMap,2,0))", reject: true,
            style: "warning", title: "A note line of your own",
            msg: "That is not one of this head's lines — it will be added as a line of its own in this head's note. Continue?");
        ws.Dropdown($"{cfsCol}{firstRow}:{cfsCol}{lastRow}", "CFSTags", reject: true,
            style: "warning", title: "Not a cash-flow tag",
            msg: "That is not one of the cash-flow tags. Leave it blank to use the note line's own tag; anything else is refused when the sheet is imported.");
    }

    /// <summary>
    /// The status of a row: a mapped row reads OK when its line is in its head's list, NEW line
    /// when it is not, and X invalid head when the head is not in the list; an unmapped row
    /// reads nil when it has no balance and X unmapped otherwise.
    /// </summary>
    internal static string StatusFormula(int r, string headCol, string lineCol, string drCol, string crCol) =>
        $"=IF(AND(${headCol}{r}<>\"\",${lineCol}{r}<>\"\"),"
        + $"IF(ISNA(MATCH(${headCol}{r},Heads,0)),\"X invalid head\","
        +   $"IF(ISNUMBER(MATCH(${lineCol}{r},INDIRECT(VLOOKUP(${headCol}{r},HeadMap,2,0)),0)),\"OK\",\"NEW line\")),"
        + $"IF(ROUND(${drCol}{r}-${crCol}{r},2)=0,\"- nil\",\"X unmapped\"))";

    public static void Export(ClientDocument doc, Engagement eng, FinPack pack, string path)
    {
        // Lines the ledgers already use that the pack lacks are added to the pack first,
        // so they are in the lists and do not read as invalid.
        pack.AddCustomLines(eng.FinLedgers);

        var sugg = Suggestions(doc, eng, pack);
        var prior = PriorBalances(doc, eng);

        var wb = new XlsxBook();
        var ws = wb.Add(SheetName);
        WriteLists(wb, pack);
        // Import reads only the first sheet, so Grouping has to stay first.
        wb.Order(SheetName, "Lists");

        int r = 1;
        ws.At(r++, 1, $"{doc.CompanyName} — {eng.FinancialYear} — {pack.Title}. "
            + "Give every ledger with a balance a major head and a note line, then import this file back.").Bold().Size(11);
        string[] headers =
        [
            "Ledger Name", "Parent", "Debit", "Credit", "PY Balance (Dr +ve)",
            "Major Head", "Note Line", "CFS Tag (blank = the line's own)", "Source", "Status",
        ];
        for (int c = 0; c < headers.Length; c++)
            ws.At(r, c + 1, headers[c]).Bold().Fill(GreyFill).Wrap();
        int first = r + 1;
        int last = first + eng.FinLedgers.Count - 1;
        for (int i = 0; i < eng.FinLedgers.Count; i++)
        {
            var l = eng.FinLedgers[i];
            int row = first + i;
            ws.At(row, 1, XlsxBook.Lit(l.Name));
            ws.At(row, 2, XlsxBook.Lit(l.Parent));
            // Positives print plain, negatives in parentheses and zero as a dash.
            ws.At(row, 3, l.Debit).Num("#,##0.00;(#,##0.00);\"-\"");
            ws.At(row, 4, l.Credit).Num("#,##0.00;(#,##0.00);\"-\"");
            // The ledger's own Py comes first. Here the prior year's balance is only shown, not
            // stored.
            double? prv = l.Py ?? (prior.TryGetValue(NormLedger(l.Name), out double pv) ? pv : null);
            if (prv != null) ws.At(row, 5, prv.Value).Num("#,##0.00;(#,##0.00);\"-\"");

            // The engagement's own mapping is written as it stands; only a ledger without one
            // gets a suggestion, filled yellow, with its source noted.
            if (l.Mapped)
            {
                ws.At(row, 6, XlsxBook.Lit(l.Head));
                ws.At(row, 7, XlsxBook.Lit(l.Line));
                if (l.Cfs.Length > 0) ws.At(row, 8, XlsxBook.Lit(l.Cfs));
            }
            else if (sugg.TryGetValue(l.Name, out var sg))
            {
                ws.At(row, 6, XlsxBook.Lit(sg.Head)).Fill(SuggestFill);
                ws.At(row, 7, XlsxBook.Lit(sg.Line)).Fill(SuggestFill);
                ws.At(row, 9, $"suggested ({sg.Source})");
            }
            // These column letters must match the columns written above: F head, G line, C debit,
            // D credit. Every status that needs action starts with X, which is what the totals
            // COUNTIF counts.
            ws.At(row, 10, StatusFormula(row, "F", "G", "C", "D"));
        }
        AddMappingValidations(ws, first, last, "F", "G", "H");
        ws.At(last + 2, 1, "Totals").Bold();
        ws.At(last + 2, 3, $"=SUM(C{first}:C{last})").Num("#,##0.00;(#,##0.00);\"-\"");
        ws.At(last + 2, 4, $"=SUM(D{first}:D{last})").Num("#,##0.00;(#,##0.00);\"-\"");
        ws.At(last + 2, 10,
            $"=IF(COUNTIF(J{first}:J{last},\"X*\")=0,\"ALL MAPPED\","
            + $"COUNTIF(J{first}:J{last},\"X*\")&\" still to map\")").Bold();
        ws.SetWidths(42, 24, 14, 14, 16, 30, 42, 20, 18, 16);
        // Freezing at the first data row keeps the title and headers in view.
        ws.Freeze = $"A{first}";
        wb.Save(path);
    }

    public sealed record ImportResult(List<FinLedger> Mapping, List<string> Errors, List<string> Warnings);

    public static ImportResult Import(Engagement eng, FinPack pack, string path)
    {
        List<List<string>> rows;
        try { rows = Xlsx.ReadAll(path)[0]; }
        catch (Exception e) { throw new FinancialsException($"Could not open {Path.GetFileName(path)}: {e.Message}"); }
        // Fewer than three rows means there is no data row under the title and headers.
        if (rows.Count < 3 || Cell(rows, 1, 0) != "Ledger Name")
            throw new FinancialsException(
                "That is not a grouping sheet — import the workbook this tab produced. "
                + "(Its first sheet must be the Grouping sheet, with 'Ledger Name' as the first heading.)");

        // Every ledger is expected exactly once, by its own name.
        var byName = eng.FinLedgers.ToDictionary(r => r.Name);
        // The dictionary above throws if two ingested ledgers share a name.
        var errors = new List<string>();
        var warnings = new List<string>();
        var mapping = new List<FinLedger>();
        var seen = new HashSet<string>();
        // Row 0 holds the title and row 1 the headers, so data starts at index 2 and a row's sheet
        // number is i + 1. Export must keep this layout.
        for (int i = 2; i < rows.Count; i++)
        {
            string name = Cell(rows, i, 0).Trim();
            // Blank rows are skipped, and so is the Totals row written below the data.
            if (name.Length == 0 || name == "Totals") continue;
            int sheetRow = i + 1;
            // A duplicate is refused before lookup, so the second row never replaces the first.
            if (!seen.Add(name)) { errors.Add($"Row {sheetRow}: duplicate ledger '{name}' in the grouping sheet. Keep one row per ledger."); continue; }
            if (!byName.TryGetValue(name, out var r)) { errors.Add($"Row {sheetRow}: '{name}' is not in the ingested trial balance (added or renamed here)."); continue; }
            // A blank amount counts as zero. A difference over 0.01 on either side refuses the
            // row.
            double dr = TrialBalanceImport.Num(Cell(rows, i, 2)) ?? 0, cr = TrialBalanceImport.Num(Cell(rows, i, 3)) ?? 0;
            if (Math.Abs(dr - r.Debit) > 0.01 || Math.Abs(cr - r.Credit) > 0.01)
            { errors.Add($"Row {sheetRow}: the amounts for '{name}' differ from the ingested trial balance. " + "Adjustments belong in Out of Book Entries in the financials workbook, not here."); continue; }
            string head = Cell(rows, i, 5).Trim(), line = Cell(rows, i, 6).Trim();
            string cfs = Cell(rows, i, 7).Trim();
            double? py = TrialBalanceImport.Num(Cell(rows, i, 4));
            if (head.Length == 0 || line.Length == 0)
            {
                // An ungrouped row with no current or prior balance is accepted silently. Either
                // way the ledger and its PY stay in the mapping.
                if (r.Signed != 0 || (py ?? 0) != 0) errors.Add($"Row {sheetRow}: '{name}' has a balance but is not fully grouped.");
                mapping.Add(new FinLedger { Name = r.Name, Parent = r.Parent, Debit = r.Debit, Credit = r.Credit, Py = py });
                continue;
            }
            // Only the head is checked against the pack. A line outside the head's list is
            // accepted as a new note line.
            if (!pack.ByName.TryGetValue(head, out var fh)) { errors.Add($"Row {sheetRow}: '{name}' is under '{head}', which is not a head of {pack.Pack}."); continue; }
            if (cfs.Length > 0 && !FinPack.CfsTags.Contains(cfs)) { errors.Add($"Row {sheetRow}: '{name}' carries an unknown cash-flow tag '{cfs}'."); continue; }
            double s = r.Signed;
            // A zero balance is never flagged. A balance whose sign differs from the head's Sign
            // gets a warning, not an error.
            if (s != 0 && (s > 0) != fh.Sign > 0)
                warnings.Add($"'{name}': a {(s < 0 ? "credit" : "debit")} balance of {Math.Abs(s):N2} " +
                             $"is under '{head}' — an abnormal sign. Confirm it.");
            if (fh.Cfs == "cash" && s < 0)
                warnings.Add($"'{name}': a negative cash or bank balance — a bank overdraft belongs under Short-term Borrowings.");
            mapping.Add(new FinLedger { Name = r.Name, Parent = r.Parent, Debit = r.Debit, Credit = r.Credit,
                                        Py = py, Head = head, Line = line, Cfs = cfs.Length > 0 ? cfs : "" });
        }
        // Rows deleted from the sheet that carry no balance are dropped without error. Sorting
        // keeps the messages in a stable order.
        foreach (var name in byName.Keys.Where(k => !seen.Contains(k)).OrderBy(k => k))
            if (byName[name].Signed != 0 || (byName[name].Py ?? 0) != 0) errors.Add($"'{name}' has a balance and was deleted from the grouping sheet.");
        // Row problems do not throw. The caller decides what to do with a result that carries
        // errors.
        return new ImportResult(mapping, errors, warnings);
    }

    static string Cell(List<List<string>> rows, int r, int c) =>
        r < rows.Count && c < rows[r].Count ? rows[r][c] : "";
}
