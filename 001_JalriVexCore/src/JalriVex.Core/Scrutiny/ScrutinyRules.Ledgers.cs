using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The journal tests — direct tests of a ledger and schedules that read the whole book through
/// a classification. Every one of them raises a flag on the <see cref="Sink"/> for the operator
/// to deal with.
///
/// **Materiality is advisory.** Nothing here suppresses a finding. Below the engagement's
/// threshold a flag is either not raised where the test asks <c>Worth</c>, or it is <c>Low</c>,
/// so the default view stays worth reading.
///
/// **No round-number tolerance.** Where a figure is matched against a balance, a penny is not
/// "close": it is either the same number or it is not.
/// </summary>
public static partial class ScrutinyRules
{
	// --------------------------------------------------------------- the direct tests

	/// <summary>
	/// TEST 1 — P-2. Top parties as a share of a category.
	/// <para/>
	/// Concentration is a going-concern and a related-party question before it is anything else,
	/// which is why it is raised once the top parties clear 60%.
	/// </summary>
	static void TopParties(ScrutinyContext c, Sink s)
	{
		foreach (var (name, head) in new (string N, string H)[] { ("purchases", "Trade Payable"), ("sales", "Trade Receivable") })
		{
			var rows = c.Rows.Where(r => c.HeadIs(r.Ledger, head));
			var byParty = rows.GroupBy(r => FinGrouping.NormLedger(r.Ledger)).Select(g => (Name: g.First().Ledger, Value: g.Sum(r => r.Abs)))
				.OrderByDescending(x => x.Value).ToList();
			var total = byParty.Sum(x => x.Value);
			// A category needs more parties than the top count, or the top parties would trivially
			// hold 100%.
			if (total <= 0 || byParty.Count <= c.T.TopParties) continue;
			var top = byParty.Take(c.T.TopParties).Sum(x => x.Value);
			if (top / total < 0.60) continue;
			s.Raise($"The top {c.T.TopParties} parties carry {top / total:P0} of {name} " +
				$"({Rs(top)} of {Rs(total)}) across {byParty.Count} accounts. Concentration is a " +
				"going-concern and a related-party question before it is anything else.",
				value: top,
				detail: byParty.Take(c.T.TopParties).Select(x => $"{x.Name}  {Rs(x.Value)}  ({x.Value / total:P1})").ToList());
		}
	}

	/// <summary>
	/// TEST 2 — P-5. Material transactions. Every single voucher at or above performance
	/// materiality is listed, whatever it is for; that is the schedule an assistant works
	/// through, and it is made over the whole book rather than a sample of it.
	/// </summary>
	static void MaterialTxns(ScrutinyContext c, Sink s)
	{
		// With no performance materiality, nothing is listed and only a note is recorded.
		if (c.T.Performance <= 0) { s.Note("G17 was not run: no performance materiality is determined on this engagement."); return; }
		foreach (var v in c.Vouchers.Where(v => v.Value >= c.T.Performance).OrderByDescending(v => v.Value))
			s.Raise($"{v.Label} — {Rs(v.Value)}. The \"look at all the big ones\" schedule, made over the whole book rather than a sample.",
				v, severity: "low");
	}

	/// <summary>
	/// TEST 3 — P-6. New ledger: an account that is not on last year's trial balance and carries
	/// material movement this year.
	/// </summary>
	static void NewLedger(ScrutinyContext c, Sink s)
	{
		foreach (var g in ByLedger(c))
		{
			var l = c.Ledgers.GetValueOrDefault(g.Key);
			// A ledger with a null Py is not on last year's trial balance. A ledger not found in
			// c.Ledgers is skipped.
			if (l == null || l.Py != null) continue;
			var abs = g.Sum(r => r.Abs);
			if (!c.Worth(abs)) continue;
			s.Raise($"{g.First().Ledger} is not on last year's trial balance and carries {Rs(abs)} " +
				$"over {g.Count()} entr{(g.Count() == 1 ? "y" : "ies")} this year. A new account with " +
				"material movement is worth knowing the purpose of.",
				head: g.First().Ledger, lineItem: l.Head, value: abs);
		}
	}

	/// <summary>
	/// TEST 4 — P-7. Itemwise mean versus aggregated mean: an entry several times the median of
	/// its own ledger.
	/// </summary>
	static void ItemwiseMean(ScrutinyContext c, Sink s)
	{
		// A ledger needs at least eight entries before its median is used as "typical".
		foreach (var g in ByLedger(c).Where(g => g.Count() >= 8))
		{
			var typical = Median(g.Select(r => r.Amount));
			// A median of 0 means every entry is zero, and comparing against it would divide by
			// zero.
			if (typical <= 0) continue;
			foreach (var r in g.Where(r => r.Abs > typical * c.T.OutlierMultiple && c.Worth(r.Abs)))
				s.Raise($"{Rs(r.Amount)} on {D(r.Date)} in {r.Ledger} is {r.Abs / typical:N0}x the median " +
					$"entry of {Rs(typical)} in that ledger.", row: r, lineItem: H(c, r.Ledger));
		}
	}

	/// <summary>P-8. Narration keywords — the firm's own list, so it is editable.</summary>
	static void Keywords(ScrutinyContext c, Sink s)
	{
		// A row whose narration matches several keywords is counted under each of them.
		foreach (var g in c.Rows.Where(r => r.Narration.Length > 0)
			.SelectMany(r => c.T.Keywords.Where(k => r.Narration.Contains(k, StringComparison.OrdinalIgnoreCase)).Select(k => (K: k, R: r)))
			.GroupBy(x => x.K))
			s.Raise($"'{g.Key}' appears in the narration of {g.Count():N0} entr{(g.Count() == 1 ? "y" : "ies")}, for {Rs(g.Sum(x => x.R.Abs))}. The keyword list " +
				"is the firm's own and is editable.",
				value: g.Sum(x => x.R.Abs), detail: g.OrderByDescending(x => x.R.Abs).Take(25).Select(x => $"{D(x.R.Date)}  {x.R.Ledger}  {Rs(x.R.Amount)}  \"{x.R.Narration}\"").ToList());
	}

	/// <summary>P-9. No explanation.</summary>
	static void NoExplanation(ScrutinyContext c, Sink s)
	{
		var bare = c.Vouchers.Where(v => v.Narration.Trim().Length == 0).ToList();
		if (bare.Count == 0) return;
		// c.Vouchers cannot be empty here, because bare is non-empty.
		var share = (double)bare.Count / c.Vouchers.Count;
		s.Raise($"{bare.Count:N0} of {c.Vouchers.Count:N0} vouchers ({share:P0}) carry no narration at " +
			$"all, for {Rs(bare.Sum(v => v.Value))}. s.128 requires the books to explain the " +
			"transactions they record.",
			value: bare.Sum(v => v.Value), severity: share > 0.25 ? "high" : "low");
	}

	/// <summary>P-10. Reuse of narration.</summary>
	static void NarrationReuse(ScrutinyContext c, Sink s)
	{
		// Narrations are matched trimmed and case-insensitively. A narration must be longer than 3
		// characters and shared by more than 20 vouchers.
		foreach (var g in c.Vouchers.Where(v => v.Narration.Trim().Length > 3).GroupBy(v => v.Narration.Trim().ToLowerInvariant()).Where(g => g.Count() > 20))
		{
			var heads = g.SelectMany(v => v.Legs).Select(l => H(c, l.Ledger)).Where(h => h.Length > 0).Distinct().Count();
			if (heads >= 4) s.Raise($"\"{g.First().Narration}\" is the narration on {g.Count():N0} vouchers spanning {heads} different heads, for {Rs(g.Sum(v => v.Value))}. A narration that explains " +
				"everything explains nothing.", value: g.Sum(v => v.Value));
		}
	}

	/// <summary>
	/// P-12. Square-off entries — an entry whose amount is exactly the ledger's closing balance
	/// or its opening (last year's) balance.
	/// <para/>
	/// The ban on tolerance is observed: a penny is not "close", it is either the same number or
	/// it is not.
	/// </summary>
	static void BalancingFigure(ScrutinyContext c, Sink s)
	{
		foreach (var g in ByLedger(c))
		{
			var l = c.Ledgers.GetValueOrDefault(g.Key);
			if (l == null) continue;
			// When Py is null it becomes NaN, so the opening comparison is always false. Entries
			// of 1 or less are skipped so that tiny entries do not match near-zero balances.
			foreach (var r in g.Where(r => r.Abs > 1 && (Math.Abs(r.Abs - Math.Abs(l.Signed)) < 0.01
				|| Math.Abs(r.Abs - Math.Abs(l.Py ?? double.NaN)) < 0.01)))
				s.Raise($"{Rs(r.Amount)} on {D(r.Date)} in {r.Ledger} is exactly the ledger's " +
					$"{(Math.Abs(r.Abs - Math.Abs(l.Signed)) < 0.01 ? "closing" : "opening")} balance — a squaring-off entry rather than a transaction.",
					row: r, lineItem: l.Head);
		}
	}

	/// <summary>
	/// Posting frequency — the share of the year's working days on which entries were posted.
	/// A book posted on very few days, or on nearly every day, is raised.
	/// </summary>
	static void Frequency(ScrutinyContext c, Sink s)
	{
		var days = c.Rows.Select(r => r.Date.Date).Distinct().ToHashSet();
		// Both ends are counted. For example, 1 Apr to 31 Mar gives 365 days, or 366 in a leap
		// year.
		var year = (int)(c.FyEnd - c.FyStart).TotalDays + 1;
		var working = Enumerable.Range(0, year).Select(i => c.FyStart.AddDays(i)).Where(d => !c.T.IsHoliday(d)).ToList();
		var used = working.Count(d => days.Contains(d.Date));
		if (working.Count == 0) return;
		var share = (double)used / working.Count;
		s.Note($"Entries were posted on {used:N0} of {working.Count:N0} working days ({share:P0}).");
		// The book is raised at 20% or less of working days, or at 90% or more.
		if (share <= 0.20 || share >= 0.90) s.Raise($"Entries fall on {used:N0} of {working.Count:N0} working days ({share:P0}). " +
			(share <= 0.20 ? "A book posted on so few days of the year is written up periodically rather than kept — which is a s.128 question about whether the books are maintained."
			               : "A book posted on nearly every day, holidays included, is worth a glance at how entries are actually made."),
			severity: "low");
	}

	/// <summary>
	/// Recurring charges that the monthly schedule flags as irregular over the year, where the
	/// year's total is worth the line.
	/// </summary>
	static void RecurringCharges(ScrutinyContext c, Sink s)
	{
		foreach (var r in ScrutinySchedules.Recurring(c.Monthly, c.Eng).Where(r => r.Flag))
		{
			if (!c.Worth(r.Total)) continue;
			s.Raise($"{r.Ledger} ({r.Line}) — {Rs(r.Total)} for the year over {r.Active} of {r.Expected} months. {r.Verdict}",
				head: r.Ledger, lineItem: r.Head, value: r.Total,
				detail: new[]
				{
					$"Average of the months charged: {r.Average:N2}",
					$"Largest month: {r.Peak} at {r.PeakAmount:N2}" + (r.Swing > 0 ? $" ({r.Swing:N1}x the average)" : ""),
					r.Missing.Length > 0 ? "Months with no charge: " + r.Missing : "Charged in every month of the year"
				});
		}
	}

	/// <summary>
	/// P-16. Vouchers dated on the last day of the year — the year-end scrutiny schedule, made
	/// over the whole book.
	/// </summary>
	static void YearEnd(ScrutinyContext c, Sink s)
	{
		var on = c.Vouchers.Where(v => v.Date.Date == c.FyEnd.Date).ToList();
		if (on.Count == 0) return;
		s.Raise($"{on.Count:N0} vouchers are dated {D(c.FyEnd)}, for {Rs(on.Sum(v => v.Value))} — the " +
			"classic year-end scrutiny schedule, made over the whole book.",
			value: on.Sum(v => v.Value), detail: on.OrderByDescending(v => v.Value).Take(60).Select(v => v.Label + "  " + Rs(v.Value) + (v.Narration.Length > 0 ? "  (" + v.Narration + ")" : "")).ToList());
	}

	/// <summary>
	/// TEST 11 — P-14 / P-17. Backdated entries: a revenue entry in the last days of the year
	/// reversed within a fortnight of the close. Revenue recognised before the close and taken
	/// back after it is the cut-off question in its purest form.
	/// </summary>
	static void Backdated(ScrutinyContext c, Sink s)
	{
		// Credits to revenue in the last 5 days of the year.
		var openTs = c.Rows.Where(r => c.InLastDays(r.Date, 5) && r.Amount < 0 && c.HeadIs(r.Ledger, "Revenue")).ToList();
		// A reversal is a debit to revenue up to 15 days after FyEnd. It must match in amount to
		// within 1 and be on the same normalised ledger.
		var reversals = c.Rows.Where(r => r.Date > c.FyEnd && r.Date <= c.FyEnd.AddDays(15) && r.Amount > 0 && c.HeadIs(r.Ledger, "Revenue")).ToList();
		foreach (var fwd in openTs)
			foreach (var rev in reversals.Where(b => Math.Abs(b.Amount + fwd.Amount) < 1 && FinGrouping.NormLedger(b.Ledger) == FinGrouping.NormLedger(fwd.Ledger)))
				s.Raise($"{Rs(fwd.Abs)} of revenue booked on {D(fwd.Date)} into {fwd.Ledger} is reversed on {D(rev.Date)}, in the new year. Revenue recognised in the last week and taken " +
					"back in the first is the cut-off question in its purest form.",
					row: fwd, value: fwd.Abs, lineItem: H(c, fwd.Ledger), severity: "high");
	}

	/// <summary>
	/// TEST 11 (liability half) — P-17. Backdated purchases: a purchase voucher dated in the year
	/// that was entered after the year-end.
	/// </summary>
	static void BackdatedPurchases(ScrutinyContext c, Sink s)
	{
		// A null EnteredAt compares as false, so EnteredAt.Value is only read when it has a value.
		foreach (var v in c.Vouchers.Where(v => v.Type == "Purchase" && c.InYear(v.Date) && v.EnteredAt?.Date > c.FyEnd))
			s.Raise($"{v.Label} is dated in the year but was not entered until {D(v.EnteredAt!.Value)}. Goods received before the close and booked after it is the other half of cut-off.",
				voucher: v, severity: "high");
	}

	// --------------------------------------------------- forensic tests of a balance sheet ledger
	/// <summary>
	/// P-18 — round-sum provisions credited on the last day of the year.
	/// </summary>
	static void Forensic(ScrutinyContext c, Sink s)
	{
		// Credits dated on the last day of the year, in a multiple of 1,000 of at least 1,000, on
		// a provision head or line.
		foreach (var row in c.Rows.Where(r => r.Date.Date == c.FyEnd.Date && r.Amount < 0 && RoundSum(r.Amount)
			&& (c.HeadIs(r.Ledger, "Provision") || c.LineIs(r.Ledger, "Provision"))))
			s.Raise($"{row.Ledger} is credited exactly {Rs(row.Amount)} on the last day of the year. " +
				"AS 29 wants a best estimate of a present obligation, and a round figure passed at the close is rarely one.",
				row: row, lineItem: H(c, row.Ledger), severity: "high");
	}

	/// <summary>
	/// P-19 — the share of the year's journals passed in the last week of it.
	/// <para/>
	/// SA 240 points the scrutiny at entries made close to the end of the period.
	/// </summary>
	static void Closing(ScrutinyContext c, Sink s)
	{
		var src = c.Journals.ToList();
		if (src.Count == 0) return;
		var lastWeek = src.Where(v => c.InLastDays(v.Date, 7)).ToList();
		// When the year's journals total zero, the share is 0 and nothing is raised.
		var shareValue = src.Sum(v => v.Value) > 0 ? lastWeek.Sum(v => v.Value) / src.Sum(v => v.Value) : 0;
		s.Note($"Journals in the closing week: {lastWeek.Count:N0} of {src.Count:N0} by count " +
			$"({(double)lastWeek.Count / src.Count:P0}) and {shareValue:P0} by value.");
		// The entry is raised when the closing week holds 30% or more of the year's journal value.
		if (shareValue < 0.30) return;
		s.Raise($"{shareValue:P0} of the value of every journal in the year was passed in the closing week " +
			$"— {Rs(lastWeek.Sum(v => v.Value))} across {lastWeek.Count:N0} entries. Two per cent of the year " +
			"carrying a third of the adjustments is where SA 240 says to look.",
			value: lastWeek.Sum(v => v.Value), severity: "high");
	}

	/// <summary>
	/// P-20 — the year-end spike: expenses debited in the closing month far above the average of
	/// the year's other months. Compared against the year's own months, so it needs nothing
	/// external.
	/// </summary>
	static void Spike(ScrutinyContext c, Sink s)
	{
		var byMonth = c.Rows.Where(r => c.SectionOf(r.Ledger) == "EXPENSES")
			.GroupBy(r => r.Date.ToString("yyyy-MM"))
			.ToDictionary(g => g.Key, g => g.Sum(r => r.Debit));
		// Fewer than six months of expense debits leave no average worth comparing against.
		if (byMonth.Count < 6) return;
		// When the closing month has no expense rows, its value is 0 and the spike is never
		// raised.
		var spring = byMonth.GetValueOrDefault(c.FyEnd.ToString("yyyy-MM"));
		// Every month except the closing month goes into the average, including any months after
		// the year that appear in the rows.
		var rest = byMonth.Where(m => m.Key != c.FyEnd.ToString("yyyy-MM")).ToList();
		if (rest.Count == 0) return;
		var avg = rest.Average(m => m.Value);
		if (avg <= 0 || spring < avg * c.T.MarchSpikeMultiple) return;
		s.Raise($"Expenses of {Rs(spring)} in {c.FyEnd:MMMM yyyy} against a monthly average of {Rs(avg)} " +
			$"— {spring / avg:N1}x. Either the year's accruals were all passed at the close, or " +
			"something was brought forward into it.",
			value: spring, detail: byMonth.OrderBy(m => m.Key).Select(m => m.Key + "  " + Rs(m.Value)).ToList(), severity: "high");
	}
}
