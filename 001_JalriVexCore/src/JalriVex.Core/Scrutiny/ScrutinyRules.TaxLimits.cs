/*
 * Rules that scan the period's vouchers, ledger rows and closing balances in a ScrutinyContext and
 * report each hit through Sink.Raise, with finished wording, an amount and often a severity. The
 * cash-limit rules walk CashVouchers and compare debit (positive) or credit (negative) legs
 * against ScrutinyThresholds, grouping by date and normalised ledger name where the limit
 * aggregates. The narration rules take the rows that Keyword returns for a word list and attach
 * the row itself rather than a voucher. The TDS and statutory-dues rules compare books with
 * challans or with closing balances. Each rule reads only the context and writes only to the sink,
 * and the aggregated cash rule is built to stay silent wherever the single-payment rule would
 * report.
 */
using System;
using System.Linq;
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny
{
    /// <summary>
    /// Rules, each answering a question an auditor has actually been paid to
    /// settle. Every one of them is arithmetic over the vouchers — none reads an opinion.
    /// The wording is written to be pasted into working papers without further edit.
    /// </summary>
    public static partial class ScrutinyRules
    {
        // ---------------------------------------------------------------------
        // the cash limits
        // ---------------------------------------------------------------------

        /// <summary>s.40A(3) limb one: a single cash payment above the limit.</summary>
        public static void CashPaymentLimit(ScrutinyContext c, Sink s)
        {
            // Walks each positive (debit) leg of an outgoing cash voucher, leaving out legs posted
            // to a cash-on-hand ledger so that the cash side of the voucher is never reported as a
            // payment.
            foreach (var v in CashVouchers(c, outflow: true))
            foreach (var l in v.Legs.Where(l => l.Amount > 0 && !c.IsCashOnHand(l.Ledger)))
            {
                // The limit is chosen per leg, so one voucher can test a transporter leg against
                // the transporter limit and another leg against the general one.
                double limit = IsTransporter(c, l) ? ScrutinyThresholds.CashPaymentTransporter
                                                   : ScrutinyThresholds.CashPaymentLimit;
                // The test is strictly greater than: a payment exactly at the limit is not
                // reported.
                if (l.Amount <= limit) continue;
                // The transporter wording is added by comparing the chosen limit with the
                // transporter threshold, and the narration is quoted only when it is non-empty.
                s.Raise($"{Rs(l.Amount)} paid in cash on {D(v.Date)} by {v.Label}, debited to " +
                        $"{l.Ledger}, above the s.40A(3) limit of {limit:N0}" +
                        (limit == ScrutinyThresholds.CashPaymentTransporter ? " for a transporter" : "") +
                        (l.Narration.Length > 0 ? " — \"" + l.Narration + "\"" : "") +
                        ". The limit is per person per day: identify the payee before concluding, since one account can carry payments to several.",
                    voucher: v, ledger: l.Ledger, head: c.H(l.Ledger), amount: l.Amount, sev: "high");
            }
        }

        /// <summary>s.40A(3) aggregated: split into two smaller ones of the same day.</summary>
        public static void CashPaymentAggregated(ScrutinyContext c, Sink s)
        {
            // Flattens the same debit legs as CashPaymentLimit into (voucher, leg) pairs and
            // groups them by the leg's date and normalised ledger name, so spelling variants of
            // one account fall into a single day's bucket.
            foreach (var g in CashVouchers(c, outflow: true)
                     .SelectMany(v => v.Legs.Where(l => l.Amount > 0 && !c.IsCashOnHand(l.Ledger)).Select(l => (v, l)))
                     .GroupBy(x => (x.l.Date, x.l.Ledger.NormLedger())))
            {
                // Sums the debit amounts of the day's bucket; for a limit of 10,000, legs of 6,000
                // and 7,000 give 13,000.
                double total = g.Sum(x => x.l.Amount);
                // The transporter test is made on the first leg only and then applied to the whole
                // group.
                double limit  = IsTransporter(c, g.First().l)
                              ? ScrutinyThresholds.CashPaymentTransporter
                              : ScrutinyThresholds.CashPaymentLimit;
                // A day whose total does not exceed the limit has nothing to report.
                if (total <= limit) continue;
                // Skips a lone payment and any group holding a single payment above the limit,
                // since CashPaymentLimit already reports those; with a 10,000 limit, 6,000 plus
                // 7,000 is raised here, while 6,000 plus 12,000 is left to CashPaymentLimit.
                if (g.Count() < 2 || g.Any(x => x.l.Amount > limit)) continue;   // CashPaymentLimit's report
                // The detail lists each voucher label with its amount, so the reader sees how the
                // aggregate was built.
                s.Raise($"{g.Count()} cash payments debited to {g.First().l.Ledger} on {D(g.Key.Date)} " +
                        $"come to {Rs(total)} in aggregate, above the s.40A(3) limit of {limit:N0} — no " +
                        "one of them on its own does. The limit aggregates per person per day, so this " +
                        "is a disallowance only where the payee is the same person; the account is where the enquiry starts.",
                    ledger: g.First().l.Ledger, head: c.H(g.First().l.Ledger), amount: total,
                    detail: g.Select(x => x.v.Label + "  " + Rs(x.l.Amount)), sev: "high");
            }
        }

        /// <summary>s.269ST: 2,00,000 or more received in cash.</summary>
        public static void CashReceiptLimit(ScrutinyContext c, Sink s)
        {
            // Takes the credit legs of incoming cash vouchers, again without cash-on-hand ledgers,
            // and groups them per leg date and normalised ledger so receipts from one account on
            // one day are added together.
            foreach (var g in CashVouchers(c, inflow: true)
                     .SelectMany(v => v.Legs.Where(l => l.Amount < 0 && !c.IsCashOnHand(l.Ledger)).Select(l => (v, l)))
                     .GroupBy(x => (x.l.Date, x.l.Ledger.NormLedger())))
            {
                // Credits are negative, so Abs turns them into positive receipt amounts before
                // summing.
                double total = g.Sum(x => x.l.Abs);
                // Unlike the payment rules, this one reports at the threshold itself as well as
                // above it, matching the "at or above" wording.
                if (total < ScrutinyThresholds.CashReceiptLimit) continue;
                s.Raise($"{Rs(total)} received in cash from {g.First().l.Ledger} on {D(g.Key.Date)}, at or " +
                        "above the s.269ST limit of 2,00,000 — per person per day, per transaction and per event, all three limbs.",
                    ledger: g.First().l.Ledger, head: c.H(g.First().l.Ledger), amount: total,
                    detail: g.Select(x => x.v.Label + "  " + Rs(x.l.Abs)), sev: "high");
            }
        }

        /// <summary>s.269SS: a loan or deposit taken in cash at 20,000 or more.</summary>
        public static void CashLoanTaken(ScrutinyContext c, Sink s)
        {
            // Each credit leg of an incoming cash voucher is tested on its own, without
            // aggregation, and only where IsLoanLedger accepts the ledger and the absolute amount
            // reaches LoanCashLimit.
            foreach (var v in CashVouchers(c, inflow: true))
            foreach (var l in v.Legs.Where(l => l.Amount < 0 && l.Abs >= ScrutinyThresholds.LoanCashLimit && IsLoanLedger(c, l.Ledger)))
            {
                s.Raise($"{Rs(l.Abs)} taken in cash from {l.Ledger} on {D(v.Date)} — a loan or deposit " +
                        "at or above the s.269SS limit of 20,000, accepted otherwise than by account-payee cheque.",
                    voucher: v, ledger: l.Ledger, head: c.H(l.Ledger), amount: l.Abs, sev: "high");
            }
        }

        /// <summary>s.269T: the same repayment made in cash.</summary>
        public static void CashLoanRepaid(ScrutinyContext c, Sink s)
        {
            // Mirror of CashLoanTaken for debit legs of outgoing cash vouchers: each repayment leg
            // to a loan ledger at or above LoanCashLimit is reported separately.
            foreach (var v in CashVouchers(c, outflow: true))
            foreach (var l in v.Legs.Where(l => l.Amount > 0 && l.Amount >= ScrutinyThresholds.LoanCashLimit && IsLoanLedger(c, l.Ledger)))
            {
                s.Raise($"{Rs(l.Amount)} repaid in cash to {l.Ledger} on {D(v.Date)} — at or above the " +
                        "s.269T limit of 20,000.",
                    voucher: v, ledger: l.Ledger, head: c.H(l.Ledger), amount: l.Amount, sev: "high");
            }
        }

        /// <summary>s.269SS second limb: a specified sum for immovable property taken in cash.</summary>
        public static void CashForImmovableProperty(ScrutinyContext c, Sink s)
        {
            // The words are matched as case-insensitive substrings of the whole voucher narration,
            // so "sale deed" and "Plot No." both count.
            var words = new[] { "land", "building", "property", "flat", "plot", "site", "immovable", "sale deed" };
            foreach (var v in CashVouchers(c, inflow: true).Where(v => words.Any(w => v.Narration.Contains(w, StringComparison.OrdinalIgnoreCase))))
            {
                // The test uses the voucher's total Value rather than any single leg, against the
                // same LoanCashLimit as the loan rules.
                if (v.Value < ScrutinyThresholds.LoanCashLimit) continue;
                s.Raise($"{v.Label} takes {Rs(v.Value)} in cash and its narration names immovable " +
                        $"property — \"{v.Narration}\". A specified sum for the transfer of immovable " +
                        "property is caught by the second limb of s.269SS.",
                    voucher: v, sev: "high");
            }
        }

        // ---------------------------------------------------------------------
        // related parties and capital versus revenue
        // ---------------------------------------------------------------------

        /// <summary>SA 550: every transaction with a party on the register is a related-party transaction.</summary>
        public static void RelatedPartyListed(ScrutinyContext c, Sink s)
        {
            // Takes every row whose normalised ledger name is on the related-party register,
            // whatever its sign or head, and groups per normalised ledger.
            foreach (var g in c.Rows.Where(r => c.RelatedNames.Contains(r.Ledger.NormLedger())).GroupBy(r => r.Ledger.NormLedger()))
            {
                // The total adds Abs, so debits and credits both add to the amount transacted; the
                // detail lists at most the 40 earliest entries by date.
                s.Raise($"{g.First().Ledger} is on the SA 550 register and transacted {Rs(g.Sum(r => r.Abs))} over " +
                        $"{g.Count()} entr{(g.Count() == 1 ? "y" : "ies")}. " +
                        "Clause 23 wants the particulars, and s.40A(2)(b) asks whether the payment was excessive or unreasonable.",
                    ledger: g.First().Ledger, head: c.H(g.First().Ledger), amount: g.Sum(r => r.Abs),
                    detail: g.OrderBy(r => r.Date).Take(40)
                            .Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {Rs(r.Amount)}"),
                    sev: "high");
            }
        }

        /// <summary>
        /// A party that is material by size but is not on the register. This is the rule
        /// that earns its keep: it is the one a reviewer asks about first.
        /// </summary>
        public static void RelatedPartyUnlisted(ScrutinyContext c, Sink s)
        {
            // Takes rows under the payable, receivable, loan, advance and borrowing heads whose
            // ledgers are not on the register, grouped by normalised ledger name.
            foreach (var g in c.Rows
                               .Where(r => c.HeadIs(r.Ledger, new[] { "Trade Payable", "Trade Receivable", "Loans", "Advances", "Borrowings" })
                                        && !c.RelatedNames.Contains(r.Ledger.NormLedger()))
                               .GroupBy(r => r.Ledger.NormLedger()))
            {
                // Turnover is the sum of absolute amounts, so money in and money out both count
                // toward the test.
                double total = g.Sum(r => r.Abs);
                // A performance materiality of zero or less turns the rule off entirely instead of
                // letting every party reach the threshold; otherwise a party is listed from
                // exactly that figure upward.
                if (c.T.Performance <= 0 || total < c.T.Performance) continue;
                // No severity is passed, so this finding carries whatever default Raise applies,
                // in line with its wording that it is not a finding.
                s.Raise($"{g.First().Ledger} transacted {Rs(total)} in the year — above performance " +
                        "materiality — and is not on the SA 550 register. Not a finding: SA 550.15 asks " +
                        "the auditor to test the completeness of management's list, and this is the " +
                        "list of parties to put to them.",
                    ledger: g.First().Ledger, head: c.H(g.First().Ledger), amount: total);
            }
        }

        /// <summary>s.37(1): a penalty or fine is no business expenditure at all.</summary>
        public static void PenaltyOrFine(ScrutinyContext c, Sink s)
        {
            // Each row Keyword returns for these words is raised on its own; the row goes in as
            // ledgerRow while ledger is empty, amount zero and voucher null, the pattern every
            // narration rule below follows.
            var words = new[] { "penalty", "penal", "fine", "late fee", "late fees", "compounding", "interest on late", "delayed payment charge" };
            foreach (var r in Keyword(c, words))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". A penalty or fine " +
                        "for an infraction of law is disallowed under s.37(1) and disclosed in clause 21(a).",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r, sev: "high");
        }

        /// <summary>Donations and political contributions are not business expenditure.</summary>
        public static void DonationOrPolitical(ScrutinyContext c, Sink s)
        {
            // Applies to every matching row regardless of section, so a receipt whose narration
            // says "contribution to" is reported as readily as an expense.
            var words = new[] { "donation", "charity", "csr", "corporate social", "political", "party fund", "electoral", "contribution to" };
            foreach (var r in Keyword(c, words))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". A donation is not " +
                        "business expenditure: it is a Chapter VI-A deduction if it qualifies, CSR if it is s.135 spend, and disallowed outright if it is political.",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r);
        }

        /// <summary>A capitalisation above the capitalisation limit, charged to revenue by name.</summary>
        public static void CapitalExpenditureInRevenue(ScrutinyContext c, Sink s)
        {
            // Only rows in the EXPENSES section whose amount is strictly above CapitalisationLimit
            // are raised; a debit of exactly the limit is not.
            var words = new[] { "purchase of", "installation", "fabrication", "new machine", "capital", "erection", "civil work", "renovation", "improvement" };
            foreach (var r in Keyword(c, words).Where(r => c.SectionOf(r.Ledger) == "EXPENSES" && r.Amount > c.T.CapitalisationLimit))
                s.Raise($"{Rs(r.Amount)} debited to {r.Ledger} on {D(r.Date)} — \"{r.Narration}\". The " +
                        "narration reads as capital expenditure charged to revenue.",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r, sev: "high");
        }

        /// <summary>Personal, drawings, household and director's-own expenditure charged as business.</summary>
        public static void PrivateExpenditure(ScrutinyContext c, Sink s)
        {
            // Restricted to EXPENSES so that drawings posted to a capital or partner account,
            // where they belong, are not reported.
            var words = new[] { "personal", "self", "drawings", "household", "domestic", "family", "director's own", "proprietor" };
            foreach (var r in Keyword(c, words).Where(r => c.SectionOf(r.Ledger) == "EXPENSES"))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Personal " +
                        "expenditure is disclosed in clause 21(a) and disallowed.",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r);
        }

        /// <summary>Entertainment, gifts, club membership and hospitality.</summary>
        public static void EntertainmentOrGifts(ScrutinyContext c, Sink s)
        {
            // Raised at low severity and without a conclusion in the wording, since these heads
            // are often allowable.
            var words = new[] { "club", "membership", "entertainment", "hospitality", "party", "hotel stay", "banquet", "gift", "resort" };
            foreach (var r in Keyword(c, words).Where(r => c.SectionOf(r.Ledger) == "EXPENSES"))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\".",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r, sev: "low");
        }

        /// <summary>s.37(2B): advertisement in a political party's publication is disallowed.</summary>
        public static void PoliticalAdvertisement(ScrutinyContext c, Sink s)
        {
            // Rows are first found by any of the four words, then kept only if the narration also
            // contains "advert" or contains "political" (the words after Skip(3)), so a brochure
            // purchase without advertising is not reported.
            var words = new[] { "souvenir", "brochure", "pamphlet", "political" };
            foreach (var r in Keyword(c, words).Where(r => r.Narration.Contains("advert", StringComparison.OrdinalIgnoreCase)
                                                       || words.Skip(3).Any(w => r.Narration.Contains(w, StringComparison.OrdinalIgnoreCase))))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Advertisement in " +
                        "a souvenir, brochure or pamphlet of a political party is disallowed by s.37(2B).",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r);
        }

        /// <summary>Current-year charge that relates to a year other than the current one.</summary>
        public static void PriorPeriodInYear(ScrutinyContext c, Sink s)
        {
            // Every matching row is raised whatever its ledger or section, so arrears received are
            // reported alongside arrears paid.
            var words = new[] { "prior period", "previous year", "earlier year", "last year", "arrear", "relating to fy", "pertaining to fy", "belated" };
            foreach (var r in Keyword(c, words))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Prior-period " +
                        "items are disclosed separately under AS 5 and in clause 27(b).",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r);
        }

        // ---------------------------------------------------------------------
        // TDS and the deducted-but-not-deposited register
        // ---------------------------------------------------------------------

        /// <summary>TDS by section: aggregate paid against the section's threshold, gross basis.</summary>
        public static void TdsSectionThreshold(ScrutinyContext c, Sink s)
        {
            // Each TdsSections entry supplies a section number, a description, an annual threshold
            // and the ledger lines it covers, and every section is tested independently.
            foreach (var (sec, desc, limit, lines) in ScrutinyThresholds.TdsSections)
            {
                // Only debit rows on the section's lines are collected; a section with no such
                // rows is skipped before any grouping.
                var rows = c.Rows.Where(r => r.Amount > 0 && c.LineIs(r.Ledger, lines)).ToList();
                if (rows.Count == 0) continue;
                // The threshold is applied per normalised ledger, treating each ledger as one
                // payee.
                foreach (var g in rows.GroupBy(r => r.Ledger.NormLedger()))
                {
                    double total = g.Sum(r => r.Amount);
                    // The total is gross: the year's debits are summed and compared with the
                    // threshold, and a total equal to the threshold is reported.
                    if (total < limit) continue;
                    // An entry counts as deducted when its voucher also credits a TDS, TDS Payable
                    // or Statutory Dues ledger; a row whose VoucherOf is null counts as not
                    // deducted.
                    int withTds = g.Count(r =>
                    {
                        var v = c.VoucherOf(r);
                        return v != null && v.Legs.Any(x => c.Tagged(x.Ledger,
                            "Tax Deducted at Source", "TDS Payable", "Statutory Dues") && x.Amount < 0);
                    });
                    // With 5 entries and 3 carrying a deduction the rule reports "2 of 5 entries";
                    // only when all 5 carry one does it stay silent.
                    if (withTds == g.Count()) continue;       // deducted on every entry — the rule has nothing to say
                    // The detail lists at most the 30 earliest entries by date.
                    s.Raise($"{g.First().Ledger} — {Rs(total)} in the year, which crosses the s.{sec} " +
                            $"threshold of {limit:N0} for {desc}. {g.Count() - withTds} of {g.Count()} " +
                            $"entr{(g.Count() == 1 ? "y has" : "ies have")} no tax deducted in the same voucher.",
                        ledger: g.First().Ledger, head: c.H(g.First().Ledger), amount: total,
                        detail: g.OrderBy(r => r.Date).Take(30)
                                .Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {Rs(r.Amount)}"),
                        sev: "high");
                }
            }
        }

        /// <summary>The year's TDS copied from the books agrees with the challans paid.</summary>
        public static void TdsChallanCheck(ScrutinyContext c, Sink s)
        {
            // Books-side TDS is the sum of credits to TDS-tagged ledgers across all rows, turned
            // positive with Abs.
            double fromJournals = c.Rows.Where(r => r.Amount < 0 && c.Tagged(r.Ledger, "Tax Deducted at Source", "TDS Payable", "TDS")).Sum(r => r.Abs);
            // The challan side adds only challans whose Head is "TDS".
            double challan      = c.Eng.Challans.Where(ch => ch.Head is "TDS").Sum(ch => ch.Amount);
            // A year with a rupee or less of TDS in the books is not tested, so an entity that
            // deducts nothing is not reported against stray challans.
            if (fromJournals <= 1) return;
            // Tolerance is 1% of the books figure with a floor of one rupee: for 50,000 deducted,
            // challans of 49,600 differ by 400 against a tolerance of 500 and pass.
            if (Math.Abs(fromJournals - challan) <= Math.Max(1, fromJournals * 0.01)) return;
            // The difference is signed as books minus challans, so a negative amount means more
            // was paid than the books show deducted.
            s.Raise($"The daybook shows {Rs(fromJournals)} deducted at source in the year; the challan register " +
                    $"shows {Rs(challan)} paid. The difference of {Rs(fromJournals - challan)} has to be reconciled " +
                    "before clause 34 is concluded — the two registers are different sources, and this module only says they disagree.",
                amount: fromJournals - challan, sev: "high");
        }

        /// <summary>PF, ESI, bonus, gratuity, interest on loans and other statutory dues unpaid at the balance-sheet date.</summary>
        public static void StatutoryDuesUnpaid(ScrutinyContext c, Sink s)
        {
            string[] lines = { "Statutory Dues", "Provident Fund", "Employees' State Insurance", "Bonus",
                               "Leave Encashment", "Gratuity", "Micro and Small", "Interest on Loans", "Duties and Taxes" };
            // Looks at mapped financial ledgers closing in credit by more than one rupee whose
            // tags match these lines, with TaggedNot given the "other than" term.
            foreach (var m in c.Eng.FinLedgers.Where(m => m.Mapped && m.Signed < -1 && c.TaggedNot(m.Name, new[] { "other than" }, lines)))
            {
                // Worth then drops balances that are not large enough to report; the balance is
                // passed on signed, so the amount stays negative.
                if (!c.Worth(m.Signed)) continue;
                s.Raise($"{m.Name} closes at {Rs(m.Signed)} unpaid. s.43B allows the deduction only in the " +
                        "year of payment unless it was paid by the due date of the return — clause 26 asks for both columns.",
                    ledger: m.Name, head: m.Head, amount: m.Signed, sev: "high");
            }
        }

        /// <summary>Late-payment interest is expenditure for s.37.</summary>
        public static void InterestOnStatutory(ScrutinyContext c, Sink s)
        {
            // Catches narration phrases for late-payment interest; "interest on late" is also in
            // PenaltyOrFine's list, so such a row is raised by both rules.
            var words = new[] { "interest on tds", "interest on gst", "interest on pf", "interest on late", "delay in payment", "interest u/s 234", "interest on statutory" };
            foreach (var r in Keyword(c, words))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Interest for late " +
                        "payment of a statutory due is compensatory, but the penal element is a s.37 disallowance in substance.",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r);
        }

        /// <summary>A hundi is a loan or a receipt taken otherwise than by a cheque — s.69D deems income.</summary>
        public static void HundiDeemedIncome(ScrutinyContext c, Sink s)
        {
            // Keyword is called here with the words passed directly rather than as an array, and
            // every hit is raised at high severity.
            foreach (var r in Keyword(c, "hundi", "hundee"))
                s.Raise($"{Rs(r.Amount)} on {D(r.Date)} to {r.Ledger} — \"{r.Narration}\". s.69D deems an " +
                        "amount borrowed or repaid on a hundi otherwise than by account-payee cheque to be income.",
                    ledger: "", head: c.H(r.Ledger), amount: 0, voucher: null, ledgerRow: r, sev: "high");
        }

        /// <summary>Deduction routed through reserves instead of the profit and loss (clause 16’s standard case).</summary>
        public static void DeductionThroughReserves(ScrutinyContext c, Sink s)
        {
            // Considers paired vouchers that put a credit leg on a Reserves or Capital Account
            // ledger.
            foreach (var v in c.Paired.Where(v => c.LegsUnder(v, "Reserves", "Capital Account").Any(l => l.Amount < 0)))
            {
                // The other side must be a debit to cash, bank or a trade receivable, so only
                // money or a claim to money taken to reserves counts.
                var inflow = v.Legs.Where(l => l.Amount > 0 && (c.IsCash(l.Ledger) || c.IsBank(l.Ledger) || c.HeadIs(l.Ledger, "Trade Receivable"))).ToList();
                // A voucher with no such debit leg, or whose total value Worth rejects, is
                // skipped; the ledger names in the message are de-duplicated.
                if (inflow.Count == 0 || !c.Worth(v.Value)) continue;
                s.Raise($"{v.Label} credits a reserve against {string.Join(", ", inflow.Select(l => l.Ledger).Distinct())} — " +
                        $"{Rs(v.Value)} received and taken straight to reserves without passing through the profit and loss. Clause 16 is exactly this.",
                    voucher: v, sev: "high");
            }
        }
    }
}
