using System.Globalization;
using System.Text.RegularExpressions;

namespace JalriVex.Core.Financials;

/// <summary>
/// Trial balance ingest. xlsx only. Maps ledger rows into the unified <see cref="FinLedger"/> model
/// (debit/credit — closing balance as DR or CR).
///
/// Column detection is header-based, not positional: every sheet's first 15 rows are scanned for a row (or a
/// two-row heading band) that has a ledger column and either Debit/Credit columns or a Balance column. A sheet
/// with no recognisable header is handled by <see cref="ColumnMap"/>. Amounts are parsed in the invariant
/// culture with thousands separators stripped; NaN and the infinities are dropped.
/// </summary>
public static class TrialBalanceImport
{
    static readonly string[] NameHeaders = ["ledger", "particular", "account", "name"];   // tally "Ledger Name", sage "Particulars"
    static readonly string[] ParentHeaders = ["parent", "group", "under"];
    static readonly string[] BalanceHeaders = ["balance", "amount"];
    static readonly Regex DrRe = new(@"\b(debit|dr)\b", RegexOptions.Compiled);
    static readonly Regex CrRe = new(@"\b(credit|cr)\b", RegexOptions.Compiled);
    static readonly Regex TotalsRe = new(@"^(grand\s+|sub\s*)?totals?$", RegexOptions.Compiled);   // a rendered total band, not a ledger
    static readonly Regex DrCrSuffix = new(@"^(.*?)\s*(dr|cr)\.?$", RegexOptions.IgnoreCase | RegexOptions.Compiled); // "945,452.00 Dr" / "386,772.00 Cr": the side is written after the amount
    static readonly string[] AmountKeys = ["opening", "opening_dr", "opening_cr", "debit", "credit", "balance", "closing_dr", "closing_cr"];

    public sealed record Result(List<FinLedger> Rows, List<string> Warnings);

    /// <summary>
    /// A column per field, naming the column instead of guessing it — for trial balances the auto-detector
    /// cannot read. Columns are letters as shown at the top of each column in the workbook ("B", "AA").
    /// </summary>
    public sealed class ColumnMap
    {
        public string? Name { get; set; }
        public string? Parent { get; set; }
        public string? Opening { get; set; }
        public string? Debit { get; set; }
        public string? Credit { get; set; }
        public string? Balance { get; set; }

        /// <summary>1-based row holding the column headings.</summary>
        public int HeaderRow { get; set; } = 1;
    }

    public static Result Parse(string path, ColumnMap? map = null)
    {
        // Only the .xls extension is refused up front. Any other file goes to the xlsx reader and
        // fails there if it cannot be read.
        if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
            throw new FinancialsException("Legacy .xls files are not supported — open the file in Excel and save it as .xlsx.");

        List<List<List<string>>> sheets;
        try
        {
            sheets = Xlsx.ReadAll(path);
        }
        catch (FinancialsException) { throw; }
        catch (Exception ex) { throw new FinancialsException($"Could not open {Path.GetFileName(path)}: {ex.Message}"); }

        // The ledger sheet is not always the first one, so every sheet is tried and the first whose header row
        // the detector recognises wins. A manual column map always reads the first sheet.
        List<List<string>> grid;
        int headerRow;
        Dictionary<string, int> col;
        if (map is not null)
        {
            grid = sheets[0];
            // HeaderRow is 1-based and the grid is 0-based. Data is read from the row after this
            // one.
            headerRow = map.HeaderRow - 1;
            col = new Dictionary<string, int>();
            AddCol("name", map.Name); AddCol("parent", map.Parent); AddCol("opening", map.Opening);
            AddCol("debit", map.Debit); AddCol("credit", map.Credit); AddCol("balance", map.Balance);
            if (!col.ContainsKey("name"))
                throw new FinancialsException("A manual column map must at least say which column holds the ledger name.");
        }
        else
        {
            var found = sheets.Select(s => (s, TryDetect(s))).FirstOrDefault(x => x.Item2 is not null);
            if (found.Item2 is null)
                throw new FinancialsException("Could not find the header row. The app looks in the first 15 rows of each sheet for a row naming a ledger column and either Debit and Credit or a Balance column. Rename the headings, or map the columns by hand.");
            grid = found.s;
            (headerRow, var cols) = found.Item2.Value;
            col = cols;
        }

        void AddCol(string key, string? letter)
        {
            if (!string.IsNullOrWhiteSpace(letter)) col[key] = ColumnOf(letter);
        }

        var warnings = new List<string>();
        var rows = new List<FinLedger>();
        var seen = new Dictionary<string, int>();   // ledgers are unique by name in Tally, but merges must not overwrite

        for (var r = headerRow + 1; r < grid.Count; r++)
        {
            var line = grid[r];
            // Null when the field has no column, or the row ends before that column.
            string? V(string key) => col.TryGetValue(key, out var c) && c < line.Count ? line[c] : null;

            var name = V("name")?.Trim();
            // Matches "total", "totals", "grand total", "sub total" and "subtotal" once
            // lowercased.
            if (string.IsNullOrEmpty(name) || TotalsRe.IsMatch(name.ToLowerInvariant()))
                continue;   // a blank row, or a rendered "GRAND TOTALS" band sitting inside the list

            double? Amt(string key)
            {
                var raw = V(key)?.Trim();
                // A dash or an em dash is read as blank, not as an error.
                if (string.IsNullOrEmpty(raw) || raw is "-" or "—") return null;
                var n = Num(raw);
                // r + 1 turns the 0-based grid index into a 1-based row number for the message.
                if (n is null) throw new FinancialsException($"'{name}', row {r + 1}: {key.Replace('_', ' ')} contains '{raw}', which is not an amount.");
                return n;
            }

            // A signed amount: either one column, or a Dr/Cr pair netted as debit minus credit.
            double? Side(string key, string keyDr, string keyCr)
            {
                // If either Dr/Cr column is present, the single signed column for the same field
                // is ignored.
                if (col.ContainsKey(keyDr) || col.ContainsKey(keyCr))
                {
                    var sideDr = Amt(keyDr);
                    var sideCr = Amt(keyCr);
                    if (sideDr is null && sideCr is null) return null;
                    // The result is signed, debit minus credit. A Dr of 500 with a blank Cr gives
                    // 500; a blank Dr with a Cr of 300 gives -300.
                    return (sideDr ?? 0) - (sideCr ?? 0);
                }
                return Amt(key);
            }

            var debit = Amt("debit");
            var credit = Amt("credit");
            var balance = Side("balance", "closing_dr", "closing_cr");
            var opening = Side("opening", "opening_dr", "opening_cr");
            var hasOpening = col.ContainsKey("opening") || col.ContainsKey("opening_dr") || col.ContainsKey("opening_cr");

            // A stated closing balance wins; without one, an opening balance plus the period's movements gives it;
            // otherwise Debit and Credit are the closing balances themselves.
            if (balance is double closing)
            {
                // A closing balance of exactly zero lands on the debit side with both amounts 0.
                if (closing >= 0) { debit = closing; credit = 0; }
                else { debit = 0; credit = -closing; }
            }
            else if (hasOpening)
            {
                // A row whose opening and movement cells are all blank is dropped without a
                // warning.
                if (opening is null && debit is null && credit is null) continue;
                // An opening of 1000 with debit 250 and credit 400 gives 850 on the debit side. An
                // opening of -500 with debit 100 gives a credit of 400.
                var delta = (opening ?? 0) + (debit ?? 0) - (credit ?? 0);
                if (delta >= 0) { debit = delta; credit = 0; }
                else { debit = 0; credit = -delta; }
            }
            else
            {
                // Reached also when a balance column exists but this row's cell is blank. In that
                // case only Debit/Credit columns can keep the row.
                if (!col.ContainsKey("debit") && !col.ContainsKey("credit")) continue;
                debit ??= 0;
                credit ??= 0;
                if (debit == 0 && credit == 0)
                    warnings.Add($"'{name}': zero balance (kept).");
            }

            if (seen.TryGetValue(name, out var n0))
            {
                seen[name] = n0 + 1;
                // The second occurrence becomes "Name (2)" and the third "Name (3)". The first
                // keeps its name.
                var renamed = $"{name} ({n0 + 1})";
                warnings.Add($"Duplicate ledger '{name}' renamed to '{renamed}'.");
                name = renamed;
            }
            else seen[name] = 1;

            rows.Add(new FinLedger
            {
                Name = name,
                Parent = V("parent")?.Trim() ?? "",
                Debit = Math.Round(debit ?? 0, 2),
                Credit = Math.Round(credit ?? 0, 2),
            });
        }

        if (rows.Count == 0)
            throw new FinancialsException("No ledger rows were found below the header row. Check the file, or map the columns by hand.");

        // The totals are taken over the rounded amounts, so the balance check sees what is stored.
        var dr = rows.Sum(r => r.Debit);
        var cr = rows.Sum(r => r.Credit);
        // Up to one currency unit of difference is accepted, which absorbs rounding over many
        // rows.
        if (Math.Abs(dr - cr) > 1)
            throw new FinancialsException($"The trial balance does not balance: total debits {dr:N2} against total credits {cr:N2}, a difference of {dr - cr:N2}. Correct the export and ingest it again.");

        return new Result(rows, warnings);
    }

    /// <summary>
    /// Finds the header row and the column-to-field assignment. Each of the first 15 rows is read on its own and
    /// together with the row below it (a wide heading spans the columns beneath it, so its words are carried
    /// across and joined with the sub-heading). The usable reading naming the most amount columns wins.
    /// </summary>
    static (int HeaderRow, Dictionary<string, int> Columns)? TryDetect(List<List<string>> grid)
    {
        (int Score, int HeaderRow, Dictionary<string, int> Cols)? best = null;
        for (int r = 0; r < Math.Min(15, grid.Count); r++)
        {
            var headers = grid[r].Select(NormHeader).ToList();
            var oneRow = ClassifyRow(headers);
            var two = new Dictionary<string, int>();
            if (r + 1 < grid.Count)
            {
                var under = grid[r + 1].Select(NormHeader).ToList();
                var width = Math.Max(headers.Count, under.Count);
                var filled = new List<string>();
                var carry = "";
                for (int i = 0; i < width; i++)
                {
                    // A blank heading cell takes the nearest non-blank heading to its left. So
                    // "Closing Balance" over "Dr" and "Cr" reads "closing balance dr" and "closing
                    // balance cr", which become closing_dr and closing_cr.
                    if (i < headers.Count && headers[i].Length > 0) carry = headers[i];
                    filled.Add(carry);                                  // a wide header spans the columns beneath it
                }
                two = ClassifyRow([.. Enumerable.Range(0, width).Select(i => $"{filled[i]} {(i < under.Count ? under[i] : "")}".Trim())]);
            }
            foreach (var cand in new[] { (cols: oneRow, headerRow: r), (cols: two, headerRow: r + 1) })
            {
                if (!Usable(cand.cols)) continue;
                // The number of amount fields found is the score, so a reading that also finds
                // opening and closing columns beats one with just Debit/Credit.
                var score = AmountKeys.Count(cand.cols.ContainsKey);
                // Only a strictly higher score replaces the best reading. On a tie the earlier row
                // wins, and the one-row reading beats the two-row reading of the same row.
                if (best is null || score > best.Value.Score) best = (score, cand.headerRow, cand.cols);
            }
        }
        return best is null ? null : (best.Value.HeaderRow, best.Value.Cols);
    }

    /// <summary>
    /// Whitespace runs, including line breaks inside a cell, collapse to one space, so
    /// "Ledger\nName" matches like "Ledger Name".
    /// </summary>
    static string NormHeader(string? v) => Regex.Replace((v ?? "").Trim().ToLowerInvariant(), @"\s+", " ");

    static Dictionary<string, int> ClassifyRow(List<string> headers)
    {
        var col = new Dictionary<string, int>();
        for (int i = 0; i < headers.Count; i++)
        {
            var key = Classify(headers[i]);
            // When several columns name the same field, the leftmost one wins.
            if (key is not null && !col.ContainsKey(key)) col[key] = i;
        }
        return col;
    }

    /// <summary>The field a normalised header cell names, or null if it names none.</summary>
    static string? Classify(string h)
    {
        if (h.Length == 0) return null;
        // Checked before parent, so "Parent Group" or "Group Name" never becomes the name column.
        if (NameHeaders.Any(h.Contains) && !ParentHeaders.Any(h.Contains)) return "name";
        if (ParentHeaders.Any(h.Contains)) return "parent";
        bool hasDr = DrRe.IsMatch(h), hasCr = CrRe.IsMatch(h);
        // Before the bare debit/credit reads, so "Opening Balance Dr" / "Closing Balance Cr" keep their balance role.
        if (h.Contains("opening"))
            return hasDr ? "opening_dr" : (hasCr ? "opening_cr" : "opening");
        if (h.Contains("closing"))
            return hasDr ? "closing_dr" : (hasCr ? "closing_cr" : "balance");
        if (hasDr) return "debit";
        if (hasCr) return "credit";
        // Checked last, so "Debit Amount" stays debit and "Opening Amount" stays opening.
        if (BalanceHeaders.Any(h.Contains)) return "balance";
        return null;
    }

    /// <summary>A reading is usable when it names the ledger and either a balance or both Debit and Credit.</summary>
    static bool Usable(Dictionary<string, int> col) => col.ContainsKey("name") && (col.ContainsKey("balance") || col.ContainsKey("closing_dr") || col.ContainsKey("closing_cr") || (col.ContainsKey("debit") && col.ContainsKey("credit")));

    /// <summary>
    /// Turns a written amount into a number, or null if it is not one. Commas and the rupee sign are stripped,
    /// accounting brackets or a trailing "Cr" make it negative, and NaN and the infinities are refused.
    /// </summary>
    public static double? Num(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        var raw = v.Replace(",", "").Replace("₹", "").Trim();
        string? suffix = null;
        { var m = DrCrSuffix.Match(raw); if (m.Success && m.Groups[1].Value.Any(char.IsDigit)) { raw = m.Groups[1].Value; suffix = m.Groups[2].Value.ToLowerInvariant(); } }
        // Brackets and a Cr suffix do not cancel: "(500) Cr" is still -500.
        var negative = raw.StartsWith('(') && raw.EndsWith(')');
        raw = raw.Trim('(', ')').Trim();
        if (!double.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) return null;
        if (!double.IsFinite(n)) return null;   // NaN and the infinities are not amounts, whatever the cell said
        return negative || suffix == "cr" ? -n : n;
    }

    /// <summary>Excel column letters to a 0-based index: "B" is 1, "AA" is 26. Any other character stops the read.</summary>
    static int ColumnOf(string letters)
    {
        int c = 0;
        foreach (var ch in letters.Trim())
        {
            if (!char.IsLetter(ch)) break;
            // "AA" gives 1 * 26 + 1 = 27, and the final minus one makes it 26. A value with no
            // leading letter reads as column A.
            c = c * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        }
        return Math.Max(0, c - 1);
    }

    /// <summary>
    /// A starter workbook: the headings on row 1 of the "Trial Balance" sheet, the instructions on a sheet of
    /// their own.
    /// </summary>
    public static void WriteTemplate(string path)
    {
        var book = new XlsxBook();
        var t = book.Add("Trial Balance");
        // These headings are the ones the detector recognises: name, parent, opening and balance.
        // Renaming them can break automatic detection of the template.
        var headings = new[] { "Ledger Name", "Parent Group", "Opening Balance", "Debit", "Credit", "Closing Balance" };
        for (int i = 0; i < headings.Length; i++) t.At(1, i + 1, headings[i]).Bold();
        t.SetWidths(36, 26, 16, 16, 16, 16);

        var help = book.Add("How to fill");
        var lines = new[]
        {
            "Fill one row per ledger under the headings on the 'Trial Balance' sheet.",
            "",
            "Simplest: Ledger Name, with Debit and Credit as the closing balances (both positive).",
            "Or: Ledger Name and a signed Closing Balance (positive = debit, negative = credit).",
            "",
            "With movements: fill Opening Balance (signed) as well. Debit and Credit are then the",
            "period's transaction totals, and the closing balance is taken from the Closing Balance",
            "column if it is filled, or worked out as Opening + Debit - Credit if it is not.",
            "",
            "Parent Group is optional (the Tally group, e.g. 'Sundry Debtors').",
            "Delete any column you do not use. Total debits must equal total credits.",
        };
        for (int i = 0; i < lines.Length; i++) help.At(i + 1, 1, lines[i]);
        help.Width(1, 100);

        book.Save(path);
    }
}
