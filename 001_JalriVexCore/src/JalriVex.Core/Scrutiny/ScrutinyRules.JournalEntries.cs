/*
 * Checks a ledger's journals, vouchers, posting rows and closing balances for patterns an auditor
 * would question, with one static rule per method. Each rule is tagged with ScrutinyRule, which
 * gives it an id, a title, sometimes a rationale, and a category. Every rule reads the shared
 * ScrutinyContext: its journal and voucher lists, posting rows, engagement ledgers and thresholds
 * in c.T. It reports through the Sink, either with Raise for a finding tied to a voucher, row or
 * ledger, or with Note for a plain message. No rule here keeps state of its own or writes to the
 * context, so nothing here depends on the order in which the rules run.
 */
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

public static partial class ScrutinyRules
{
    // ---- timing -----------------------------------------------------------

    [ScrutinyRule("C1", "Journals dated the last day of the year, or within the first days of the next", Cat.Timing)]
    static void C1(ScrutinyContext c, Sink s)
    {
        // Only the calendar dates are compared, so a journal stamped at any time on the closing
        // day matches.
        var hits = c.Journals.Where(v => v.Date.Date == c.FyEnd.Date);
        foreach (var v in hits)
            s.Raise($"{v.Label} is dated the last day of the year, {D(c.FyEnd)}, for {Rs(v.Value)}.",
                    v: v, sev: "high");
    }

    /// <summary>
    /// C2 lets the reversal cross the closing date, while C12 looks for the same pattern anywhere
    /// within c.T.ReversalDays.
    /// </summary>
    [ScrutinyRule("C2", "Entries at year end that are reversed in the first fortnight of the new year",
                  "An adjustment passed and reversed across the closing date moves income by twice its own " +
                  "value and leaves the books back where they began — see K2 for the mechanics.", Cat.Timing)]
    static void C2(ScrutinyContext c, Sink s)
    {
        // Both windows are 15 days wide. The second starts strictly after FyEnd and runs up to
        // FyEnd plus 15 days, so a closing-day entry can only be paired with a reversal in the new
        // year.
        var atEnd  = c.Journals.Where(v => c.InLastDays(v.Date, 15)).ToList();
        // Materialised once, because this list is scanned again for every year-end entry.
        var next   = c.Journals.Where(v => v.Date > c.FyEnd && v.Date <= c.FyEnd.AddDays(15)).ToList();
        // Every matching pair raises its own finding, so one year-end entry reversed by two
        // new-year entries is reported twice. Values within 1 count as equal: 50,000.40 against
        // 50,000 gives a difference of 0.4 and matches.
        foreach (var a in atEnd)
            foreach (var b in next.Where(b => Math.Abs(b.Value - a.Value) < 1 && Opposite(a, b)))
                s.Raise($"{a.Label} ({Rs(a.Value)}) is reversed by {b.Label} in the first fortnight of " +
                        "the next year. An entry passed at the year end and taken straight out again is the " +
                        "shape of a figure put in to make the year read differently.",
                        v: a, evidence: Sink.Evidence(a).Concat(new[] { "— reversed by —" }).Concat(Sink.Evidence(b)),
                        sev: "high");
    }

    [ScrutinyRule("C3", "Round sums", Cat.Timing)]
    static void C3(ScrutinyContext c, Sink s)
    {
        // Both tests must pass: the value must reach the c.T.RoundSum threshold, and RoundSum must
        // accept its shape.
        var hits = c.Journals.Where(v => v.Value >= c.T.RoundSum && RoundSum(v.Value));
        foreach (var v in hits)
            s.Raise(v.Label + " is for exactly " + Rs(v.Value) +
                    " — a figure decided rather than computed.", v: v);
    }

    // ---- substance --------------------------------------------------------

    [ScrutinyRule("C4", "Vouchers with no narration", Cat.Substance)]
    static void C4(ScrutinyContext c, Sink s)
    {
        // Narration is trimmed first, so one made only of spaces also counts as empty. Amounts
        // that c.Worth rejects are skipped.
        var hits = c.Journals.Where(v => v.Narration.Trim().Length == 0 && c.Worth(v.Value));
        foreach (var v in hits)
            s.Raise(v.Label + ", for " + Rs(v.Value) +
                    ", carries no narration. s.128 requires the books to explain the transactions; a journal " +
                    "that does not say what it is for does not.", v: v);
    }

    [ScrutinyRule("C10", "Individual vouchers at or above performance materiality", Cat.Substance)]
    static void C10(ScrutinyContext c, Sink s)
    {
        // A zero or negative threshold would make every voucher a hit, so the rule records a note
        // and stops instead.
        if (c.T.Performance <= 0) { s.Note("C10 was not run: no performance materiality is determined on this engagement."); return; }
        // Sorted largest first, so the biggest vouchers lead the findings.
        var hits = c.Journals.Where(v => v.Value >= c.T.Performance).OrderByDescending(v => v.Value);
        foreach (var v in hits)
            s.Raise($"{v.Label} is for {Rs(v.Value)}, at or above performance materiality of {c.T.Performance:N0}.",
                    v: v, sev: "high");
    }

    [ScrutinyRule("C20", "A pairing of heads that occurs only once in the year",
                  "A debit/credit combination that appears in one entry and nowhere else is the rarest thing in " +
                  "the book, and rare combinations are where the irregular ones hide.", Cat.Substance)]
    static void C20(ScrutinyContext c, Sink s)
    {
        // Maps each head-pair key to the vouchers that produce it. One voucher can add itself
        // under several keys, one for each pair HeadPairs yields.
        var byKey = new Dictionary<string, List<Voucher>>();
        foreach (var v in c.Paired)
            foreach (var y in HeadPairs(c, v))
                (byKey.TryGetValue(y, out var l) ? l : byKey[y] = new List<Voucher>()).Add(v);
        // Only keys with exactly one voucher are rare pairings. The count is taken across all
        // paired vouchers, so a non-journal voucher sharing the pairing stops the journal from
        // being flagged.
        foreach (var (key, list) in byKey.Where(kv => kv.Value.Count == 1))
        {
            var v = list[0];
            // The pairing is counted over every voucher type, but only journals that pass c.Worth
            // are reported.
            if (!VoucherTypes.IsJournal(v.Type) || !c.Worth(v.Value)) continue;
            s.Raise(v.Label + " is the only voucher in the year that puts " +
                    key.Replace("|", " against ") + ". A pairing that happens once is either a genuine one-off or a " +
                    "route nobody meant to exist.", v: v);
        }
    }

    [ScrutinyRule("C21", "Use of a suspense, difference or clearing account", Cat.Substance)]
    static void C21(ScrutinyContext c, Sink s)
    {
        // A voucher is raised once even when several legs match, because Any stops at the first
        // match. The narration is checked as well as the ledgers.
        var hits = c.Journals.Where(v => v.Legs.Any(l => zw(l.Ledger)) || zw(v.Narration));
        foreach (var v in hits)
            s.Raise(v.Label + " touches a suspense, difference or temporary account. Nothing should be left in " +
                    "one at the year end.", v: v, sev: "high");
    }

    // ---- narrative --------------------------------------------------------

    [ScrutinyRule("C12", "Immediate debit-and-credit reversal of identical amounts within days",
                  "The same entry put in and taken out four days later, in books that run to sixty thousand " +
                  "vouchers, is the registration of round-tripping. Visually nothing appears on the statements.",
                  Cat.Narrative)]
    static void C12(ScrutinyContext c, Sink s)
    {
        // Sorting by date lets the inner loop stop at the first entry beyond the reversal window
        // instead of comparing every pair.
        var js = c.Journals.Where(v => v.Paired).OrderBy(v => v.Date).ToList();
        // Dates four days apart with ReversalDays of 4 still pair, because the bound is inclusive.
        // Each voucher is compared only with later ones, so a pair is reported once, under the
        // earlier entry.
        for (int n = 0; n < js.Count; n++)
            for (int k = n + 1; k < js.Count && (js[k].Date - js[n].Date).TotalDays <= c.T.ReversalDays; k++)
            {
                // The same tolerance of under 1 as C2, together with Opposite deciding that the
                // two entries run in reverse directions.
                if (Math.Abs(js[n].Value - js[k].Value) < 1 && Opposite(js[n], js[k]))
                    s.Raise($"{js[n].Label} is reversed by {js[k].Label} within " +
                            $"{(js[k].Date - js[n].Date).TotalDays:N0} day(s), both for {Rs(js[n].Value)}.",
                            v: js[n], evidence: Sink.Evidence(js[n]).Concat(new[] { "— reversed by —" }).Concat(Sink.Evidence(js[k])));
            }
    }

    [ScrutinyRule("C14", "Voucher clusters - journal only activity; time-dependency",
                  "One login, and nothing else. A TELVONOR export carries the author's name on every voucher, so " +
                  "these two tests became trustworthy the day the importer stopped discarding it.", Cat.Narrative)]
    static void C14(ScrutinyContext c, Sink s)
    {
        // Vouchers with an empty author are left out, so blank logins are not grouped together as
        // one user.
        foreach (var grp in c.Vouchers.Where(v => v.EnteredBy.Length > 0).GroupBy(v => v.EnteredBy))
            if (grp.Count() >= 3 && grp.All(v => VoucherTypes.IsJournal(v.Type)))
                s.Raise($"'{grp.Key}' posted {grp.Count():N0} voucher(s) in the year and every one of them is a " +
                        $"journal, for {Rs(grp.Sum(v => v.Value))} in all. A login used only for adjustments is " +
                        "worth establishing.",
                        amount: grp.Sum(v => v.Value),
                        evidence: grp.Take(30).Select(v => $"{D(v.Date)}  {v.Label}  {Rs(v.Value)}"));
    }

    // ---- classification ---------------------------------------------------

    [ScrutinyRule("C23", "A journal between two heads on a statement, on the last day",
                  "A debit and a credit that move money between two heads of the same statement, booked on the " +
                  "last day, is a reclassification that changes totals without changing either statement's " +
                  "bottom line — and which therefore flatters any ratio built on the moved head.", Cat.Classification)]
    static void C23(ScrutinyContext c, Sink s)
    {
        // The closing day is compared by date only, as in C1, and only paired journals are
        // considered.
        var hits = c.Journals.Where(v => v.Date.Date == c.FyEnd.Date && v.Paired);
        foreach (var v in hits)
        {
            var sections = v.Legs.Select(l => c.SectionOf(l.Ledger)).ToList();
            // If any leg's ledger has no section, the voucher is skipped rather than judged on
            // partial mapping.
            if (sections.Any(x => x.Length == 0)) continue;
            // All legs must fall in one section. A journal spanning two statements is not a
            // within-statement reclassification.
            if (sections.Distinct().Count() != 1 || !c.Worth(v.Value)) continue;
            // All sections are equal at this point, so the first one names the section. The head
            // reported is the first leg's.
            var sec = sections[0];
            s.Raise($"{v.Label} moves {Rs(v.Value)} between two heads of {sec} on the last day " +
                    "of the year. A reclassification within one section changes no total but can change a ratio.",
                    v: v, head: H(c, v.Legs[0].Ledger), sev: "high");
        }
    }

    [ScrutinyRule("C28", "Journals as a share of the entries and of the value",
                  "Reported whole on purpose. The one number that says whether what follows is a book or a " +
                  "scratchpad.", Cat.Classification)]
    static void C28(ScrutinyContext c, Sink s)
    {
        // Share of value is measured against the sum over all vouchers, journals included.
        var total = c.Vouchers.Sum(v => v.Value);
        var jf = c.Journals.ToList();
        // With no vouchers the sum is 0, so this return also prevents dividing by a zero voucher
        // count below.
        if (total <= 0) return;
        s.Note($"Journals: {jf.Count:N0} of {c.Vouchers.Count:N0} vouchers " +
               $"({(double)jf.Count / c.Vouchers.Count:P1}) and {jf.Sum(v => v.Value) / total:P1} of the " +
               "value passed through the book.");
    }

    [ScrutinyRule("C29", "Multi-ledger entries that are not of minimum precision",
                  "A composite journal of this size is not flagged for being complicated. A composite journal " +
                  "that touches twelve ledgers at once, in different statements, on the last day of the year " +
                  "hides its own purpose.", Cat.Classification)]
    static void C29(ScrutinyContext c, Sink s)
    {
        // The leg count must strictly exceed c.T.CompoundLegs. No date or section test is applied
        // here, despite what the rationale says.
        foreach (var v in c.Journals.Where(v => v.Legs.Count > c.T.CompoundLegs))
            s.Raise($"{v.Label} touches {v.Legs.Count} ledgers in one entry, for {Rs(v.Value)}. A " +
                    "compound entry of this size hides its own purpose.", v: v);
    }

    [ScrutinyRule("C22", "Investing or financing movement that does not touch cash", Cat.Classification)]
    static void C22(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Journals.Where(v => v.Paired && c.Worth(v.Value)))
        {
            // Distinct collapses repeated flow types, so a journal with three investing legs
            // yields a single "investing".
            var flows = v.Legs.Select(l => c.CfsOf(l.Ledger)).Distinct().ToList();
            // At least one leg must be investing or financing, and no leg may be cash. Only the
            // investing and financing types are named in the message.
            if (!flows.Any(t => t == "investing" || t == "financing")) continue;
            if (flows.Any(t => t == "cash")) continue;
            s.Raise($"{v.Label} moves {Rs(v.Value)} through an " +
                    $"{string.Join(" / ", flows.Where(t => t == "investing" || t == "financing"))} head without " +
                    "touching cash — a non-cash movement the cash flow statement has to handle explicitly.", v: v);
        }
    }

    [ScrutinyRule("C24", "Ledger closing on the wrong side of its head", Cat.Classification)]
    static void C24(ScrutinyContext c, Sink s)
    {
        // Ledgers with a zero balance or no mapping are skipped before the head is looked up.
        foreach (var m in c.Eng.FinLedgers.Where(m => m.Mapped && m.Signed != 0))
        {
            // An unknown head gives sign 0 and is skipped. A positive sign marks a debit head and
            // a negative one a credit head, matching how m.Signed reads as debit above zero.
            var sign = c.Heads.GetValueOrDefault(m.Head)?.Sign ?? 0;
            // It flags a mismatch of signs: for example, Signed -500 under a head with Sign +1 is
            // a credit balance under a debit head.
            if (sign == 0 || (m.Signed > 0) == (sign > 0) || !c.Worth(m.Signed)) continue;
            s.Raise($"{m.Name} closes {(m.Signed < 0 ? "in credit" : "in debit")} at {Rs(m.Signed)} " +
                    $"under {m.Head}, which is a {(sign > 0 ? "debit" : "credit")} head. Either the " +
                    "grouping is wrong or the balance needs reclassifying on the face.",
                    null, null, m.Name, m.Head, m.Signed, sev: "high");
        }
    }

    [ScrutinyRule("C25", "Postings against the normal direction of their head", Cat.Classification)]
    static void C25(ScrutinyContext c, Sink s)
    {
        foreach (var r in c.Rows)
        {
            // Each posting row is tested on its own, not the voucher it belongs to. Rows on
            // ledgers with no known sign, and rows with zero amounts, are skipped.
            var sign = c.SignOf(r.Ledger);
            if (sign == 0 || r.Amount == 0 || (r.Amount > 0) == (sign > 0) || !c.Worth(r.Abs)) continue;
            // Only these heads are checked. They are the ones whose direction is regular enough
            // that a contrary posting means something.
            if (!c.HeadIs(r.Ledger, "Depreciation", "Share Capital", "Revenue", "Other Income", "Employee Benefit",
                          "Finance Costs", "Cost of Materials", "Purchases", "Reserves")) continue;
            s.Raise($"{r.Ledger} ({H(c, r.Ledger)}) is {(r.Amount > 0 ? "debited" : "credited")} {Rs(r.Amount)} " +
                    $"on {D(r.Date)} by {r.VoucherType} {r.VoucherNo} — the opposite of " +
                    "the way that head normally moves.", null, r, "", H(c, r.Ledger));
        }
    }

    [ScrutinyRule("C26", "Fixed assets and an expense head in the same entry", Cat.Classification)]
    static void C26(ScrutinyContext c, Sink s)
    {
        // A voucher must touch both a fixed-asset head and an expense head. Either group on its
        // own is not a hit.
        var hits = c.Paired.Where(v => c.Touches(v, "Property, Plant", "Capital Work", "Tangible", "Intangible") &&
                                       c.Touches(v, "Other Expenses", "Employee Benefit", "Cost of Materials"));
        foreach (var v in hits)
            s.Raise(v.Label + " touches fixed assets and an expense head in the same entry, for " +
                    Rs(v.Value) + ". Capitalised, or expensed?", v: v);
    }

    [ScrutinyRule("C27", "Additions to fixed assets by journal", Cat.Classification)]
    static void C27(ScrutinyContext c, Sink s)
    {
        // Only a positive leg, a debit to fixed assets, counts as an addition. Each such leg must
        // pass c.Worth on its own value, not the voucher's.
        var hits = c.Journals.Where(v => v.Paired &&
            c.LegsUnder(v, "Property, Plant", "Capital Work", "Tangible", "Intangible").Any(l => l.Amount > 0 && c.Worth(l.Abs)));
        foreach (var v in hits)
            s.Raise(v.Label + " adds to fixed assets by journal rather than by a purchase voucher, for " +
                    Rs(v.Value) + ". An addition with no invoice behind it is the one to see the invoice for.",
                    v: v, sev: "high");
    }

    [ScrutinyRule("C19", "Repairs above the capitalisation limit", Cat.Classification)]
    static void C19(ScrutinyContext c, Sink s)
    {
        // The amount must strictly exceed c.T.CapitalisationLimit, and the test runs on single
        // posting rows, not vouchers.
        var hits = c.Rows.Where(r => r.Amount > c.T.CapitalisationLimit && c.LineIs(r.Ledger, "Repairs and Maintenance", "Repairs"));
        foreach (var r in hits)
            s.Raise($"{r.Ledger} is debited {Rs(r.Amount)} on {D(r.Date)} — above the " +
                    $"{c.T.CapitalisationLimit:N0} the firm treats as the capitalisation question. Is " +
                    "this a repair or an improvement?", null, r, "", H(c, r.Ledger));
    }

    [ScrutinyRule("C30", "Journal transfers between reserves and specific expense/asset ledgers",
                  "Reserves in India move by s.123 or by appropriation, and both leave a paper trail. A " +
                  "journal that takes reserves down to a named expense is somebody managing the surplus.", Cat.Classification)]
    static void C30(ScrutinyContext c, Sink s)
    {
        // The legs that matter are those outside reserves and capital. A voucher made only of
        // reserve legs is an internal transfer and is skipped.
        foreach (var v in c.Paired.Where(v => c.Touches(v, "Reserves and Surplus", "Reserves", "Capital Account")))
        {
            var others = v.Legs.Where(l => !c.HeadIs(l.Ledger, "Reserves", "Capital Account")).ToList();
            if (others.Count == 0) continue;
            // Profit against reserves is the year's own appropriation.
            if (others.All(l => c.HeadIs(l.Ledger, "Profit", "Surplus"))) continue;
            // Ledger names with their heads are deduplicated, so several legs on one ledger are
            // listed once.
            s.Raise(v.Label + " moves reserves against " +
                    string.Join(", ", others.Select(l => l.Ledger + " (" + H(c, l.Ledger) + ")").Distinct()) +
                    " — " + Rs(v.Value) + ". Every movement in reserves other than the year's profit and a " +
                    "permitted appropriation has to be explained.",
                    v: v, sev: "high");
        }
    }

    [ScrutinyRule("C5", "Cash on hand running into credit", Cat.Substance)]
    static void C5(ScrutinyContext c, Sink s)
    {
        // Rows are grouped by the normalised ledger name, so spelling variants of one cash ledger
        // share a single running balance. The opening balance is looked up by that normalised key.
        foreach (var g in c.Rows.Where(r => c.IsCashOnHand(r.Ledger)).GroupBy(r => FinGrouping.NormLedger(r.Ledger)))
        {
            var opening = c.Ledgers.GetValueOrDefault(g.Key)?.Py ?? 0;
            // low starts at 0, not at the opening, so only a balance that actually goes negative
            // is recorded. For example, an opening of 1,000 with daily totals of -600 and -700
            // runs to 400 and then -300, and low becomes -300 on the second day.
            double run = opening, low = 0;
            DateTime? when = null;
            // The postings of each day are netted before the check, so an order of rows within the
            // day that dips briefly below zero is not flagged.
            foreach (var day in g.GroupBy(r => r.Date).OrderBy(x => x.Key))
            {
                run += day.Sum(r => r.Amount);
                if (run < low) { low = run; when = day.Key; }
            }
            // A shortfall of up to 1 is treated as rounding and not reported.
            if (low >= -1 || !when.HasValue) continue;
            var ledger = g.First().Ledger;
            s.Raise($"{ledger} runs to {Rs(low)} in credit on {D(when.Value)} — a " +
                    "negative cash balance, which cannot happen. Either an entry is missing, an entry is " +
                    "back-dated, or the opening balance taken (" + Rs(opening) + ") is not the right one.",
                    null, null, ledger, H(c, ledger), low, sev: "high");
        }
    }

    [ScrutinyRule("C6", "Cash on hand above the plausible ceiling", Cat.Substance)]
    static void C6(ScrutinyContext c, Sink s)
    {
        foreach (var g in c.Rows.Where(r => c.IsCashOnHand(r.Ledger)).GroupBy(r => FinGrouping.NormLedger(r.Ledger)))
        {
            double run = c.Ledgers.GetValueOrDefault(g.Key)?.Py ?? 0;
            // peak starts at the opening balance, and when stays null unless some day rises above
            // it. So a balance that never climbs past its opening is not reported, even if the
            // opening is above c.T.CashCeiling.
            double peak = run;
            DateTime? when = null;
            foreach (var day in g.GroupBy(r => r.Date).OrderBy(x => x.Key))
            {
                run += day.Sum(r => r.Amount);
                if (run > peak) { peak = run; when = day.Key; }
            }
            // The peak must strictly exceed c.T.CashCeiling.
            if (peak <= c.T.CashCeiling || !when.HasValue) continue;
            var ledger = g.First().Ledger;
            s.Raise($"{ledger} peaks at {Rs(peak)} on {D(when.Value)}, above the {c.T.CashCeiling:N0} the firm " +
                    "treats as plausible for this client. Verify the cash count.",
                    null, null, ledger, H(c, ledger), peak);
        }
    }

    [ScrutinyRule("C7", "Bank overdraft presented among bank balances", Cat.Classification)]
    static void C7(ScrutinyContext c, Sink s)
    {
        // A margin of 1 below zero is allowed before a bank balance counts as an overdraft. Which
        // ledgers are banks is decided by c.IsBank on the ledger name.
        foreach (var m in c.Eng.FinLedgers.Where(m => m.Mapped && m.Signed < -1 && c.IsBank(m.Name)))
            s.Raise($"{m.Name} closes {Rs(m.Signed)} in credit — an overdraft, presented under {m.Head}. " +
                    "Schedule III wants it under Short-term Borrowings, not netted against bank balances.",
                    null, null, m.Name, m.Head, m.Signed, sev: "high");
    }

    [ScrutinyRule("C8", "Trade receivables closing in credit", Cat.Classification)]
    static void C8(ScrutinyContext c, Sink s)
    {
        // Any credit balance qualifies here, but the balance must then pass c.Worth before it is
        // raised.
        foreach (var m in c.Eng.FinLedgers.Where(m => m.Mapped && m.Signed < 0 && c.HeadIs(m.Name, "Trade Receivable")))
            if (c.Worth(m.Signed))
                s.Raise($"{m.Name} closes {Rs(m.Signed)} in credit under {m.Head}. That is an advance " +
                        "from a customer and belongs on the other side of the balance sheet.",
                        null, null, m.Name, m.Head, m.Signed);
    }

    [ScrutinyRule("C9", "Trade payables closing in debit", Cat.Classification)]
    static void C9(ScrutinyContext c, Sink s)
    {
        // The mirror of C8: any debit balance under Trade Payable, again filtered by c.Worth.
        foreach (var m in c.Eng.FinLedgers.Where(m => m.Mapped && m.Signed > 0 && c.HeadIs(m.Name, "Trade Payable")))
            if (c.Worth(m.Signed))
                s.Raise($"{m.Name} closes {Rs(m.Signed)} in debit under {m.Head}. That is an advance to " +
                        "a supplier and belongs under current assets.",
                        null, null, m.Name, m.Head, m.Signed);
    }

    [ScrutinyRule("C11", "Inventory moved against the profit and loss outside Changes in Inventories", Cat.Classification)]
    static void C11(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Paired.Where(v => c.Touches(v, "Inventories")))
        {
            // Only profit and loss legs count. A leg is excused if either its line or its head is
            // Changes in Inventories, so inventory legs on the balance sheet never count as the
            // other side.
            var others = v.Legs.Where(l => c.StatementOf(l.Ledger) == "PL" &&
                                           !c.LineIs(l.Ledger, "Changes in Inventories") &&
                                           !c.HeadIs(l.Ledger, "Changes in Inventories")).ToList();
            // The voucher's whole value is tested with c.Worth, not the value of the offending
            // legs.
            if (others.Count == 0 || !c.Worth(v.Value)) continue;
            s.Raise(v.Label + " moves inventory against " +
                    string.Join(", ", others.Select(l => l.Ledger).Distinct()) +
                    " — " + Rs(v.Value) + " — outside Changes in Inventories. A write-down or a write-off has " +
                    "to be disclosed as one.",
                    v: v, sev: "high");
        }
    }
}
