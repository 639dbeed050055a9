/*
 * Flags unusual posting patterns in a year's ledger rows, vouchers and ledger balances. Each
 * public method is a separate rule: it reads a ScrutinyContext and reports each finding through
 * Sink.Raise with a message, usually a ledger or head, an amount, optional context lines and
 * sometimes a confidence label. Most row rules drop zero amounts, group by normalized ledger,
 * date, amount or head, and compare the group figures with thresholds read from c.T and with
 * c.Worth. The comparative rules at the end work on current and prior-year ledger balances instead
 * of rows. The rules share nothing but the context and sink passed in.
 */
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

public static partial class ScrutinyRules
{
    /// <summary>
    /// Two or more entries on the same ledger, on the same day, with an identical amount and narration.
    /// </summary>
    public static void SameDayTwinEntries(ScrutinyContext c, Sink s)
    {
        // The key is date, normalized ledger, the amount rounded to two places and the narration
        // compared exactly, so 1000.004 and 1000.00 fall together but a one-letter narration
        // difference does not. Rounding uses Math.Round's default to-even midpoint rule.
        var twins = c.Rows.Where(r => r.Amount != 0)
            .GroupBy(r => (r.Date, Norm: FinGrouping.NormLedger(r.Ledger), A: Math.Round(r.Amount, 2), r.Narration))
            .Where(g => g.Count() > 1);

        // One finding per group, however many copies it holds; the ledger spelling shown comes
        // from the group's first row.
        foreach (var g in twins)
        {
            // The narration clause is added only when the narration is non-empty, and the context
            // lists every row in the group.
            s.Raise(
                $"{g.Count()} identical entries: {g.First().Ledger}, {Rs(g.Key.A)} on {D(g.Key.Date)}" +
                $"{(g.Key.Narration.Length > 0 ? ", \"" + g.Key.Narration + "\"" : "")}.",
                ledger: g.First().Ledger, head: H(c, g.First().Ledger),
                amount: g.Key.A,
                context: g.Select(r => $"{r.VoucherType} {r.VoucherNo} (row {r.Line})"),
                confidence: "high");
        }
    }

    /// <summary>
    /// The same figure on the same ledger twice, a handful of days apart — the kind of thing a
    /// fat-fingered re-entry produces.
    /// </summary>
    public static void NearDuplicateWeek(ScrutinyContext c, Sink s)
    {
        // The signed amount is kept, so a debit and a credit of the same figure never share a
        // group here.
        foreach (var g in c.Rows.Where(r => r.Amount != 0)
                               .GroupBy(r => (Norm: FinGrouping.NormLedger(r.Ledger), A: Math.Round(r.Amount, 2))))
        {
            // Dates are made distinct so same-day copies give no zero gap, and sorted so each
            // adjacent pair is the closest pair.
            var days = g.Select(r => r.Date).Distinct().OrderBy(d => d).ToList();
            for (int i = 1; i < days.Count; i++)
            {
                // With dates 1st, 10th and 13th and a limit of 5 days, the gaps are 9 and 3, so
                // the 10th and 13th are reported.
                if ((days[i] - days[i - 1]).TotalDays <= c.T.NearDuplicateDays)
                {
                    s.Raise(
                        $"{g.First().Ledger} carries {Rs(g.Key.A)} on both {D(days[i - 1])} and {D(days[i])}, " +
                        $"{(days[i] - days[i - 1]).TotalDays:N0} day(s) apart.",
                        ledger: g.First().Ledger, head: H(c, g.First().Ledger), amount: g.Key.A,
                        context: g.Where(r => r.Date == days[i - 1] || r.Date == days[i])
                                  .Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}"));
                    // Stops after the earliest qualifying pair, so a group raises at most once.
                    break;
                }
            }
        }
    }

    /// <summary>A figure recurring many times on one ledger is either a standing charge or a standing problem.</summary>
    public static void RepeatedAmount(ScrutinyContext c, Sink s)
    {
        // Same ledger and rounded amount key as NearDuplicateWeek, across all dates.
        var g = c.Rows.Where(r => r.Amount != 0)
            .GroupBy(r => (Norm: FinGrouping.NormLedger(r.Ledger), A: Math.Round(r.Amount, 2)));

        // The count must exceed RepeatedAmountTimes, so a setting of 5 needs six rows, and the
        // amount reported is the figure times the count.
        foreach (var grp in g.Where(x => x.Count() > c.T.RepeatedAmountTimes))
        {
            s.Raise(
                $"{Rs(grp.Key.A)} appears {grp.Count()} times in {grp.First().Ledger}. Often a standing " +
                $"charge; occasionally the same invoice booked repeatedly.",
                ledger: grp.First().Ledger,
                head: H(c, grp.First().Ledger), amount: grp.Key.A * grp.Count(), confidence: "low");
        }
    }

    /// <summary>
    /// A head whose closing month is a multiple of its average over the other months.
    /// </summary>
    public static void ShareCapitalRecurring(ScrutinyContext c, Sink s)
    {
        // Rows whose head comes back empty are skipped, and the rest are grouped by head.
        foreach (var g in c.Rows.Where(r => H(c, r.Ledger).Length > 0).GroupBy(r => H(c, r.Ledger)))
        {
            // Absolute amounts are totalled per calendar month, keyed as year-month text.
            var months = g.GroupBy(r => r.Date.ToString("yyyy-MM"))
                          .ToDictionary(m => m.Key, m => m.Sum(r => r.Abs));
            // Heads active in fewer than six months are skipped, as their average would rest on
            // too little.
            if (months.Count < 6) continue;
            // If the closing month has no rows, its total reads as zero.
            var last   = months.GetValueOrDefault(c.FyEnd.ToString("yyyy-MM"));
            var others = months.Where(m => m.Key != c.FyEnd.ToString("yyyy-MM")).ToList();
            if (others.Count == 0) continue;
            // The average covers only months that had rows, so quiet months do not dilute it; ten
            // months totalling 1,000,000 give 100,000, and a multiple of 3 then needs 300,000 in
            // the closing month.
            var avg = others.Average(m => m.Value);
            // Requiring a positive average also keeps the ratio in the message from dividing by
            // zero.
            if (avg <= 0 || last < avg * c.T.MarchSpikeMultiple || !c.Worth(last - avg)) continue;
            s.Raise(
                $"{g.Key}: {Rs(last)} in {c.FyEnd:MMMM yyyy} against a monthly average of {Rs(avg)} for the other {others.Count} months — {last / avg:N1}x. A closing-month " +
                $"spike is a cut-off question first and an analytical one second.",
                ledger: "", head: g.Key, amount: last,
                context: months.OrderBy(m => m.Key).Select(m => m.Key + "  " + Rs(m.Value)), confidence: "high");
        }
    }

    /// <summary>
    /// A head with a quarter or more of the year's movement in the last seven days of the year.
    /// </summary>
    public static void ConduitLedger(ScrutinyContext c, Sink s)
    {
        foreach (var g in c.Rows.Where(r => H(c, r.Ledger).Length > 0).GroupBy(r => H(c, r.Ledger)))
        {
            // Absolute amounts, so debits and credits both add to the head's movement.
            var total = g.Sum(r => r.Abs);
            var last  = g.Where(r => c.InLastDays(r.Date, 7)).Sum(r => r.Abs);
            // With a total of 800,000, a last-week figure of 200,000 is exactly 25% and is
            // reported; the total check comes first so the ratio never divides by zero.
            if (total <= 0 || last / total < 0.25 || !c.Worth(last)) continue;
            s.Raise(
                $"{g.Key}: {Rs(last)} of {Rs(total)} ({last / total:P0}) falls in the " +
                $"last seven days of the year. Two per cent of the year carrying a quarter of the movement is a cut-off question.",
                ledger: "", head: g.Key, amount: last, confidence: "high");
        }
    }

    /// <summary>
    /// Vouchers dated on a day the thresholds treat as a holiday.
    /// </summary>
    public static void HolidayPostings(ScrutinyContext c, Sink s)
    {
        // One finding per holiday date, in date order.
        foreach (var g in c.Vouchers.Where(v => c.T.IsHoliday(v.Date)).GroupBy(v => v.Date).OrderBy(g => g.Key))
        {
            // Count and value cover every voucher that day, while the context lists only the first
            // 20.
            s.Raise(
                $"{g.Count():N0} voucher(s) are dated {g.Key:dddd dd MMM yyyy}, for {Rs(g.Sum(v => v.Value))}.",
                amount: g.Sum(v => v.Value),
                context: g.Take(20).Select(v => v.Label + "  " + Rs(v.Value)),
                confidence: "low");
        }
    }

    /// <summary>A ledger with no prior-year balance that moves in only a few months of the year, for a material amount.</summary>
    public static void LedgerFirstSeenAfterMarch(ScrutinyContext c, Sink s)
    {
        foreach (var g in ByLedger(c))
        {
            var ledger = c.Ledgers.GetValueOrDefault(g.Key);
            // A missing prior-year balance counts as zero, so a ledger passes if it has no prior
            // figure or one within ±1.
            if (ledger == null || Math.Abs(ledger.Py ?? 0) > 1) continue;
            // Counts distinct calendar months with movement.
            var halves = g.Select(r => r.Date.ToString("yyyy-MM")).Distinct().Count();
            var amount = g.Sum(r => r.Abs);
            // With DormantMonths at 9, the ledger is reported only if it moves in three months or
            // fewer and the total is material.
            if (halves > 12 - c.T.DormantMonths || !c.Worth(amount)) continue;
            s.Raise(
                $"{g.First().Ledger} had no opening balance and moves in only {halves} month(s) of " +
                $"the year, for {Rs(amount)}. A dormant account that wakes up for one material entry " +
                $"is worth the enquiry.",
                ledger: g.First().Ledger, head: H(c, g.First().Ledger), amount: amount,
                context: g.OrderBy(r => r.Date).Take(20).Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {Rs(r.Amount)}"));
        }
    }

    /// <summary>A ledger posted to exactly once in the whole year, and that once is material.</summary>
    public static void LedgerPostedOnce(ScrutinyContext c, Sink s)
    {
        // Only ledgers with exactly one row in the year.
        foreach (var g in ByLedger(c).Where(g => g.Count() == 1))
        {
            var r = g.Single();
            if (!c.Worth(r.Abs)) continue;
            // Arguments are positional here, so their order must match Raise's parameter list.
            s.Raise($"{r.Ledger} is posted to exactly once all year — {Rs(r.Amount)} on {D(r.Date)} by {r.VoucherType} {r.VoucherNo}.",
                    null, r, "", H(c, r.Ledger), 0, null, "low");
        }
    }

    /// <summary>Debited and credited for roughly the same amount, closing nil.</summary>
    public static void FlowThroughLedger(ScrutinyContext c, Sink s)
    {
        foreach (var g in ByLedger(c))
        {
            var ledger = c.Ledgers.GetValueOrDefault(g.Key);
            // A closing Signed balance within ±1 counts as nil.
            if (ledger == null || Math.Abs(ledger.Signed) > 1) continue;
            var deb = g.Sum(r => r.Debit);
            // The debit total must be material, and a single row cannot move money through, so at
            // least two rows are needed.
            if (!c.Worth(deb) || g.Count() < 2) continue;
            s.Raise(
                $"{g.First().Ledger} carried {Rs(deb)} through it over {g.Count()} entries and " +
                $"closes at nil. Money through and nothing left is what a conduit account looks like.",
                ledger: g.First().Ledger,
                head: ledger.Head, amount: deb, confidence: "high");
        }
    }

    /// <summary>
    /// A debit and a credit of the same value on the same ledger, in two different vouchers within days.
    /// </summary>
    public static void OffsettingEntries(ScrutinyContext c, Sink s)
    {
        // Grouping on the absolute amount puts a debit and a credit of equal size in the same
        // group.
        var g = c.Rows.Where(r => r.Amount != 0)
            .GroupBy(r => (Norm: FinGrouping.NormLedger(r.Ledger), A: Math.Round(r.Abs, 2)));

        foreach (var grp in g)
        {
            // Materiality is judged on the single figure, not the group total.
            if (!c.Worth(grp.Key.A)) continue;
            var debs = grp.Where(r => r.Amount > 0).OrderBy(r => r.Date).ToList();
            var creds = grp.Where(r => r.Amount < 0).OrderBy(r => r.Date).ToList();
            if (debs.Count == 0 || creds.Count == 0) continue;
            // Each credit is paired with at most one debit; debits go in date order and each takes
            // the earliest free credit in range.
            var taken = new HashSet<DayRow>();
            foreach (var d in debs)
            {
                // The credit must fall within ReversalDays before or after the debit and sit in a
                // different voucher, judged by number and type together.
                var m = creds.FirstOrDefault(x => !taken.Contains(x)
                            && Math.Abs((x.Date - d.Date).TotalDays) <= c.T.ReversalDays
                            && (x.VoucherNo != d.VoucherNo || x.VoucherType != d.VoucherType));
                if (m == null) continue;
                taken.Add(m);
                s.Raise(
                    $"{d.Ledger}: {Rs(d.Amount)} on {D(d.Date)} and the exact opposite on {D(m.Date)}, in different vouchers.",
                    ledger: d.Ledger, head: H(c, d.Ledger), amount: d.Abs,
                    context: new[] { $"{D(d.Date)}  {d.VoucherType} {d.VoucherNo}  {Rs(d.Amount)}",
                                     $"{D(m.Date)}  {m.VoucherType} {m.VoucherNo}  {Rs(m.Amount)}" });
            }
        }
    }

    // ---------------------------------------------------------- comparative ---

    /// <summary>
    /// Current against prior, head by head.
    /// </summary>
    public static void YoyGrossClosingDrift(ScrutinyContext c, Sink s)
    {
        // Only ledgers not migrated and with both current and prior balances beyond ±1 count,
        // grouped by head.
        foreach (var g in c.Eng.FinLedgers.Where(m => !m.Migrated && m.Py != null
                                                      && Math.Abs(m.Signed) > 1 && Math.Abs(m.Py.Value) > 1)
                             .GroupBy(m => m.Head))
        {
            var cur = g.Sum(m => m.Signed);
            var prior = g.Sum(m => m.Py!.Value);
            // A head's prior total can net to almost nothing even when each ledger passed the
            // filter, which would blow up the percentage.
            if (Math.Abs(prior) < 1) continue;
            // Prior 200,000 and current 260,000 give +30%.
            var pct = (cur - prior) / Math.Abs(prior) * 100;
            if (Math.Abs(pct) < c.T.YoyDriftPct || !c.Worth(cur - prior)) continue;
            s.Raise(
                $"{g.Key} moves from {Rs(prior)} to {Rs(cur)} — {pct:+0.0;-0.0}%. Above the {c.T.YoyDriftPct:N0}% the firm queries. If the VARIANCE tab already explains it, " +
                $"put the two side by side.",
                ledger: "", head: g.Key, amount: cur - prior);
        }
    }

    /// <summary>Each revenue head's share of revenue against its share last year.</summary>
    public static void RevenueMix(ScrutinyContext c, Sink s)
    {
        foreach (var g in c.Eng.FinLedgers.Where(m => !m.Migrated && m.Py != null && IsRevenue(m)).GroupBy(m => m.Head))
        {
            // The same yearly revenue totals apply to every head, and a year without positive
            // revenue stops the comparison.
            var rev = c.Revenue; var prevRev = c.PriorRevenue;
            if (rev <= 0 || prevRev <= 0) continue;
            // Sums are negated before dividing, so a head whose Signed total is negative gives a
            // positive share.
            var cur = -g.Sum(m => m.Signed) / rev * 100;
            var prior = -g.Sum(m => m.Py!.Value) / prevRev * 100;
            // A fixed two-point band; 12.0% against 14.5% is reported.
            if (Math.Abs(cur - prior) < 2) continue;
            s.Raise(
                $"{g.Key} is {cur:N1}% of revenue this year against {prior:N1}% last year — {cur - prior:+0.0;-0.0} points.",
                ledger: "", head: g.Key, amount: g.Sum(m => m.Signed));
        }
    }

    /// <summary>Month-by-month gross margin against the average of the other months.</summary>
    public static void MonthlyMarginMove(ScrutinyContext c, Sink s)
    {
        // Twelve year-month keys starting at FyStart, matching the format used to bucket rows.
        var months = Enumerable.Range(0, 12)
            .Select(i => c.FyStart.AddMonths(i).ToString("yyyy-MM")).ToList();

        var margins = new List<(string Month, double Gm)>();
        foreach (var m in months)
        {
            // Month revenue is the credits on Revenue-head rows; cost is the debits on the three
            // cost heads.
            var rev = c.Rows.Where(r => r.Date.ToString("yyyy-MM") == m && c.HeadIs(r.Ledger, new[] { "Revenue" })).Sum(r => r.Credit);
            var cos = c.Rows.Where(r => r.Date.ToString("yyyy-MM") == m && c.HeadIs(r.Ledger, new[] { "Cost of Materials", "Purchases", "Changes in Inventories" })).Sum(r => r.Debit);
            // Months without revenue are left out and do not count toward the average.
            if (rev <= 0) continue;
            margins.Add((m, (rev - cos) / rev * 100));
        }
        // At least six months with revenue are needed for a usable average.
        if (margins.Count < 6) return;
        var avg = margins.Average(x => x.Gm);
        // A fixed ten-point band; against an average of 30%, a month at 18% is reported.
        foreach (var (m, gm) in margins.Where(x => Math.Abs(x.Gm - avg) > 10))
            s.Raise($"Gross margin in {m} is {gm:N1}% against a yearly average of {avg:N1}%.",
                    context: margins.Select(y => $"{y.Month}  {y.Gm:N1}%"));
    }
}
