/*
 * Checks a daybook export against itself and against the trial balance it should produce. Each
 * rule reads a ScrutinyContext and reports to a Sink in three ways: Block for a problem that
 * undermines the whole file, Raise for a finding with an amount, optional detail lines and a
 * severity, and Note for a test that was skipped or passed. The rules cover file-wide and
 * per-voucher balancing, ledger movement and ledger presence on both sides, entries dated outside
 * the financial year, and gaps in voucher numbering. Amount comparisons allow a difference of up
 * to 1.
 */
namespace JalriVex.Core.Scrutiny;

using System.Collections.Generic;
using System.Linq;
using JalriVex.Core.Financials;

/// <summary>
/// The rule bodies.
/// </summary>
public static partial class ScrutinyRules
{
    /// <summary>True where the ledger name reads as a suspense or holding account.</summary>
    internal static bool IsSuspenseLike(string name) =>
        new[] { "suspense", "difference", "temporary", "provisional", "unadjusted", "misc" }
            .Any(w => name.Contains(w, System.StringComparison.OrdinalIgnoreCase));
    static bool zw(string name) => IsSuspenseLike(name);

    /// <summary>
    /// Totals every row's debit and credit; a difference of 1 or less counts as balanced, so debits
    /// of 1000.50 against credits of 1000 pass.
    /// </summary>
    static void DaybookBalances(ScrutinyContext c, Sink s)
    {
        var dr = c.Rows.Sum(r => r.Debit);
        var cr = c.Rows.Sum(r => r.Credit);
        if (System.Math.Abs(dr - cr) <= 1)
            return;

        s.Block(
            $"The daybook does not balance: debits {Rs(dr)} against credits {Rs(cr)}, " +
            $"a difference of {Rs(dr - cr)}.");
        s.Raise(
            $"Over the whole file, debits of {Rs(dr)} do not equal credits of {Rs(cr)} — " +
            $"a difference of {Rs(dr - cr)}. Either the export is incomplete or a column has " +
            "been misread.",
            severity: "high");
    }

    /// <summary>
    /// A voucher needs more than one leg to be tested, so single-leg vouchers are never reported
    /// here. The findings are listed with the largest imbalance first.
    /// </summary>
    static void VouchersBalance(ScrutinyContext c, Sink s)
    {
        var unbalanced = c.Vouchers.Where(v => v.Legs.Count > 1 && !v.Balanced).ToList();
        if (unbalanced.Count == 0)
            return;

        s.Block($"{unbalanced.Count} voucher(s) do not balance and are excluded from every pairing rule.");
        foreach (var voucher in unbalanced.OrderByDescending(v => System.Math.Abs(v.Debits - v.Credits)))
        {
            s.Raise(
                $"{voucher.Label} debits {Rs(voucher.Debits)} against credits {Rs(voucher.Credits)}. " +
                "A voucher that does not balance cannot be trusted for pairing, so families C, D and E skip it.",
                voucher, null, "", "", System.Math.Abs(voucher.Debits - voucher.Credits), null, "high");
        }
    }

    /// <summary>
    /// Without a prior year there is no opening balance, so the test cannot run and only a note is
    /// written.
    /// </summary>
    static void MovementTiesToTrialBalance(ScrutinyContext c, Sink s)
    {
        if (!c.HasPriorYear)
        {
            s.Note("Ledger-wise tie to the trial balance was not computed: this file carries no prior year, so there is no opening balance to take the movement from.");
            return;
        }

        var untied = 0;
        // Ledgers with no opening balance are skipped rather than counted as untied.
        foreach (var ledger in c.Eng.FinLedgers.Where(f => f.Py.HasValue))
        {
            // Movement is closing less opening, so a closing of 500 on an opening of 200 gives
            // 300. A ledger missing from MovementInYear is treated as having a daybook movement of
            // 0.
            var tb = ledger.Signed - ledger.Py.Value;
            var book = c.MovementInYear.GetValueOrDefault(FinGrouping.NormLedger(ledger.Name));
            if (System.Math.Abs(tb - book) <= 1)
                continue;

            untied++;
            s.Raise(
                $"{ledger.Name}: the trial balance moves {Rs(tb)} over the year " +
                $"(closing {Rs(ledger.Signed)} less opening {Rs(ledger.Py.Value)}) but the daybook shows {Rs(book)}" +
                $" — a difference of {Rs(tb - book)}.",
                null, null, ledger.Name, ledger.Head, tb - book, null, "high");
        }

        // The closing note is reached only when no ledger failed, because the Block branch returns
        // first.
        if (untied > 0)
        {
            s.Block(
                $"{untied} ledger(s) do not tie between the daybook and the trial balance. If the " +
                "daybook is not the book behind the statements, no finding drawn from it means anything.");
            return;
        }

        s.Note("Every ledger with an opening balance ties: daybook movement equals the trial balance's closing less opening.");
    }

    /// <summary>
    /// The daybook groups are matched against c.Ledgers by their key. The message takes the name
    /// from the first row, and the amount passed is the signed net of the rows while the text shows
    /// the gross absolute total.
    /// </summary>
    static void DaybookLedgerOnTrialBalance(ScrutinyContext c, Sink s)
    {
        foreach (var rows in ByLedger(c))
        {
            if (c.Ledgers.ContainsKey(rows.Key))
                continue;

            var name = rows.First().Ledger;
            s.Raise(
                $"'{name}' is posted to {rows.Count()} time(s) in the daybook, for {Rs(rows.Sum(r => r.Abs))}, " +
                "but it is not on the trial balance the audit is working " +
                "from. Either the trial balance is not the one this book produced, or the ledger was renamed between the two.",
                null, null, name, "", rows.Sum(r => r.Amount), null, "high");
        }
    }

    static void TrialBalanceMovementInDaybook(ScrutinyContext c, Sink s)
    {
        foreach (var ledger in c.Eng.FinLedgers.Where(f => f.Py.HasValue))
        {
            var moved = System.Math.Abs(ledger.Signed - ledger.Py.Value);
            // A ledger is reported only if it moved by more than 1 and has no key in c.Movement at
            // all.
            if (moved <= 1 || c.Movement.ContainsKey(FinGrouping.NormLedger(ledger.Name)))
                continue;

            s.Raise(
                ledger.Name + " moved " + Rs(moved) + " over the year but the daybook carries no entry for it at all. " +
                "The export is not the whole book, or the ledger is posted to under another name.",
                null, null, ledger.Name, ledger.Head, moved, null, "high");
        }
    }

    static void EntriesInYear(ScrutinyContext c, Sink s)
    {
        // Out-of-year rows are grouped by calendar month. Ordering the "yyyy-MM" keys as text also
        // puts them in date order.
        var months = c.Rows
            .Where(r => !c.InYear(r.Date))
            .GroupBy(r => r.Date.ToString("yyyy-MM"))
            .OrderBy(m => m.Key);

        foreach (var month in months)
        {
            var count = month.Count();
            s.Raise(
                $"{count} entr{(count == 1 ? "y is" : "ies are")} dated {month.Key}, which is " +
                $"outside {D(c.FyStart)} to {D(c.FyEnd)}, for {Rs(month.Sum(r => r.Abs))}.",
                null, null, "", "", month.Sum(r => r.Abs),
                month.Take(20).Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {r.Ledger}  {Rs(r.Amount)}"),
                "high");
        }
    }

    static void VoucherNumberGaps(ScrutinyContext c, Sink s)
    {
        foreach (var series in c.Vouchers.GroupBy(v => v.Type))
        {
            // Unaffixed removes the part that all numbers in the series share, and Zip pairs each
            // raw number with its stripped form for the message.
            var numbers = series.Select(v => v.No.Trim()).ToList();
            var bare = Unaffixed(numbers);
            var unreadable = numbers.Zip(bare)
                .FirstOrDefault(x => x.Second.Length == 0 || !x.Second.All(char.IsDigit));
            // FirstOrDefault returns a default tuple whose First is null when every stripped
            // number is all digits, so a non-null First means the series cannot be read.
            if (unreadable.First != null)
            {
                s.Note(
                    "A7 did not test the " + series.Key + " series for gaps: its voucher numbers do not read as one " +
                    "numbered series once the part they all share is taken off (for example “" + unreadable.First +
                    "”), and a gap in a series this module cannot read is not a gap.");
                continue;
            }

            var seen = bare
                .Select(x => (ok: int.TryParse(x, out var n), n))
                .Where(x => x.ok)
                .Select(x => x.n)
                .Distinct()
                .OrderBy(n => n)
                .ToList();
            // Numbers that fail int.TryParse are dropped, and a series with fewer than 5 distinct
            // numbers is too short to judge.
            if (seen.Count < 5)
                continue;

            var gaps = new List<int>();
            // Both loops stop at 200 gaps. For example, seen values 1, 2, 5, 6, 9 yield the gaps
            // 3, 4, 7, 8.
            for (var i = 1; i < seen.Count && gaps.Count < 200; i++)
                for (var missing = seen[i - 1] + 1; missing < seen[i] && gaps.Count < 200; missing++)
                    gaps.Add(missing);
            if (gaps.Count == 0)
                continue;

            // The amount passed is 0 and the severity null. The detail line shows the first 60
            // gaps and ends with an ellipsis when there are more.
            s.Raise(
                $"The {series.Key} series runs {seen[0]} to {seen[^1]} with {gaps.Count} number(s) " +
                "missing. A gap is normally a cancelled voucher; the point is to establish which.",
                null, null, "", "", 0,
                new[] { string.Join(", ", gaps.Take(60)) + (gaps.Count > 60 ? " …" : "") },
                null);
        }
    }
}
