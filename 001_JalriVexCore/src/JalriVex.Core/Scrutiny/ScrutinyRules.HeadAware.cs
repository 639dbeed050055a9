namespace JalriVex.Core.Scrutiny;

using System;
using System.Collections.Generic;
using System.Linq;
using JalriVex.Core.Financials;

public static partial class ScrutinyRules
{
    /// <summary>
    /// A mapped ledger that sat under one head in the prior year and sits under another now. A reclassification needs the comparatives restating, or the reason disclosing.
    /// </summary>
    static void E1(ScrutinyContext c, Sink s)
    {
        // prior is null when Doc or Eng is missing or no prior year is found, and the rule then
        // raises nothing. The return is also what makes c.Eng non-null on the loop below.
        var prior = c.Doc is null || c.Eng is null ? null : FinGrouping.PriorYear(c.Doc, c.Eng);
        if (prior is null)
        {
            return;
        }
        // Mapped prior ledgers are keyed by normalised name, and the first ledger of each group is
        // kept. This stops two ledgers that normalise alike from throwing in ToDictionary.
        var head = prior.FinLedgers.Where(x => x.Mapped).GroupBy(x => FinGrouping.NormLedger(x.Name)).ToDictionary(g => g.Key, g => g.First());
        foreach (var m in c.Eng.FinLedgers.Where(x => x.Mapped))
        {
            // A ledger that has no mapped match last year is skipped. Only a head change between
            // two years that both exist is raised.
            if (head.GetValueOrDefault(FinGrouping.NormLedger(m.Name)) is { } was && was.Head != m.Head)
            {
                s.Raise($"{m.Name} was under {was.Head} last year and is under {m.Head} this year. A "
                    + "reclassification needs the comparative restating, or the reason disclosing.",
                    ledger: m.Name, head: m.Head, rupees: m.Signed);
            }
        }
    }

    /// <summary>
    /// A provision that moved on one side only in the year: created with nothing utilised, or utilised with nothing created against it.
    /// </summary>
    static void E2(ScrutinyContext c, Sink s)
    {
        foreach (var g in c.Rows.Where(r => c.HeadIs(r.Ledger, "Provision") || c.LineIs(r.Ledger, "Provision")).GroupBy(r => FinGrouping.NormLedger(r.Ledger)))
        {
            var cr = g.Sum(r => r.Credit);
            var dr = g.Sum(r => r.Debit);
            // The rule fires when either side is 1 or less, so a movement on one side only is what
            // gets raised. When both sides are at most 1, the message takes the "used with nothing
            // created" branch.
            if (cr <= 1 || dr <= 1)
            {
                if (c.Worth(cr + dr))
                {
                    s.Raise($"{g.First().Ledger}: {Rs(cr)} created and {Rs(dr)} utilised in the year. "
                        + (cr <= 1
                            ? "A provision used with nothing created against it means the charge fell in an earlier year, or the utilisation is really a payment."
                            : "A provision created with nothing utilised has to be shown to still be needed."),
                        ledger: g.First().Ledger, head: H(c, g.First().Ledger), rupees: Math.Max(cr, dr));
                }
            }
        }
    }

    /// <summary>
    /// A depreciation head the year touches in one month only. Depreciation has to be allocated across the year; charged once at the year end, every interim figure the client relied on was wrong, and an addition during the year cannot have been apportioned.
    /// </summary>
    static void E3(ScrutinyContext c, Sink s)
    {
        foreach (var g in c.Rows.Where(r => c.HeadIs(r.Ledger, "Depreciation") || c.LineIs(r.Ledger, "Depreciation")).GroupBy(r => FinGrouping.NormLedger(r.Ledger)))
        {
            // Months are keyed by "yyyy-MM", so the same month in two calendar years counts as
            // two. A group always has at least one row, so in effect this test means exactly one
            // month.
            var months = g.Select(r => r.Date.ToString("yyyy-MM")).Distinct().Count();
            if (months <= 1)
            {
                s.Raise($"{g.First().Ledger} is charged in one month only ({g.First().Date:MMM yyyy}), {Rs(g.Sum(r => r.Abs))} in all. "
                    + "Depreciation charged once at the year end means "
                    + "every interim figure the client relied on was wrong, and additions during the year may not be time-apportioned.",
                    ledger: g.First().Ledger, head: H(c, g.First().Ledger), rupees: g.Sum(r => r.Abs));
            }
        }
    }

    /// <summary>
    /// Finance cost with no borrowings moving at all. Interest is charged by a lender; a company paying it is, at that moment, in debt — and the books say otherwise.
    /// </summary>
    static void E9(ScrutinyContext c, Sink s)
    {
        // Only debits are summed as interest, so a credit reversing interest does not reduce the
        // figure. Any movement on borrowings, in either direction, counts through Abs.
        var interest = c.Rows.Where(r => c.HeadIs(r.Ledger, "Finance Costs")).Sum(r => r.Debit);
        var debt = c.Rows.Where(r => c.HeadIs(r.Ledger, "Borrowings")).Sum(r => r.Abs);
        if (interest > 1 && debt <= 1)
        {
            s.Raise("Finance costs of " + Rs(interest) + " were charged in the year but no borrowings head moved at all. Interest on what?",
                ledger: string.Empty, head: string.Empty, rupees: interest, severity: "high");
        }
    }

    /// <summary>
    /// The opposite: borrowings moving, no finance cost in the year at all. An interest-free borrowing is a related-party question and, where the company has lent, an s.186 one.
    /// </summary>
    static void E8(ScrutinyContext c, Sink s)
    {
        var interest = c.Rows.Where(r => c.HeadIs(r.Ledger, "Finance Costs")).Sum(r => r.Debit);
        var debt = c.Rows.Where(r => c.HeadIs(r.Ledger, "Borrowings")).Sum(r => r.Abs);
        // This condition is the mirror of E9's, so on any one book at most one of the two rules
        // fires.
        if (debt > 1 && interest <= 1)
        {
            s.Raise("Borrowings moved " + Rs(debt) + " in the year with no finance cost charged at all. An interest-free borrowing is a related-party question and, where the company has lent, an s.186 one.",
                ledger: string.Empty, head: string.Empty, rupees: debt, severity: "high");
        }
    }

    /// <summary>
    /// A statutory-dues head with a balance outstanding at the year end, stated with what the challan register shows paid after it. s.43B allows only what was paid by the due date of the return, so the split matters for clause 26.
    /// </summary>
    static void E6(ScrutinyContext c, Sink s)
    {
        // Signed < -1 keeps only credit balances above one: dues still owed at the year end.
        foreach (var m in c.Eng.FinLedgers.Where(x => x.Mapped && x.Signed < -1 && c.LineIs(x.Name, "Statutory Dues")))
        {
            // This is the register's total of every challan paid after FyEnd, so each ledger
            // raised here shows the same figure. A PaidOn that does not parse is left out.
            var after = c.Eng.Challans.Where(ch => DateTime.TryParse(ch.PaidOn, out var d) && d > c.FyEnd).Sum(ch => ch.Amount);
            s.Raise($"{m.Name} carries {Rs(m.Signed)} unpaid at the year end. The challan register shows {Rs(after)} paid after {D(c.FyEnd)} — s.43B allows a deduction only for what was "
                + "actually paid by the due date of the return, so the split matters for clause 26.",
                ledger: m.Name, head: m.Head, rupees: m.Signed, severity: "high");
        }
    }

    /// <summary>
    /// Income debited after the year end — a reversal of the year's revenue, which is a cut-off question.
    /// </summary>
    static void E11(ScrutinyContext c, Sink s)
    {
        // A positive Amount is a debit, so this picks revenue debited after FyEnd. It depends on
        // c.Rows carrying entries dated after the year.
        foreach (var r in c.Rows.Where(x => x.Date > c.FyEnd && x.Amount > 0 && c.HeadIs(x.Ledger, "Revenue") && c.Worth(x.Abs)))
        {
            s.Raise($"{r.Ledger} is debited {Rs(r.Amount)} on {D(r.Date)}, after the year end — a "
                + "reversal of revenue recognised in the year under audit.", voucher: r, head: H(c, r.Ledger), severity: "high");
        }
    }

    /// <summary>
    /// Expense credited — a reversal of a charge. Whether the original charge or the reversal is wrong needs the client's explanation.
    /// </summary>
    static void E4(ScrutinyContext c, Sink s)
    {
        // A negative Amount is a credit. "PL" and "EXPENSES" are matched exactly as those strings.
        foreach (var r in c.Rows.Where(x => x.Amount < 0 && c.StatementOf(x.Ledger) == "PL" && c.SectionOf(x.Ledger) == "EXPENSES" && c.Worth(x.Abs)))
        {
            s.Raise($"{r.Ledger} is credited {Rs(r.Amount)} on {D(r.Date)} by {r.VoucherType} {r.VoucherNo} — an expense reversal. Establish whether the original charge was "
                + "wrong or the reversal is.", voucher: r, head: H(c, r.Ledger));
        }
    }

    /// <summary>
    /// A material amount posted to a catch-all line, each entry listed. "Miscellaneous expenses — others", "other current liabilities", "sundry" and their kind hide anything the name doesn't say.
    /// </summary>
    static void E5(ScrutinyContext c, Sink s)
    {
        string[] catchAlls = ["Miscellaneous Expenses", "Other Payables", "Other Provisions",
            "Other Current Assets", "Other Current Liabilities", "Sundry", "Other Expenses — Others", "Miscellaneous"];
        foreach (var r in c.Rows.Where(x => c.Worth(x.Abs) && c.LineIs(x.Ledger, catchAlls)))
        {
            s.Raise($"{Rs(r.Amount)} on {D(r.Date)} is posted to {r.Ledger}, grouped under "
                + $"'{c.LineOf(r.Ledger)}'. A material amount in a catch-all line is a disclosure "
                + "question before it is anything else.",
                voucher: r, head: H(c, r.Ledger));
        }
    }

    /// <summary>
    /// A ledger tagged 'none' for the cash flow statement that moves against cash in the same entry — a movement through cash the statement cannot see, so it will not tie.
    /// </summary>
    static void E14(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Paired)
        {
            // Only vouchers with at least one leg tagged "cash" for the cash flow statement go on.
            // The list is used only to test that it is non-empty.
            if (v.Legs.Where(l => c.CfsOf(l.Ledger) == "cash").ToList() is not { Count: > 0 } cashLegs)
            {
                continue;
            }
            foreach (var leg in v.Legs.Where(l => c.CfsOf(l.Ledger) == "none" && c.Worth(l.Abs)))
            {
                s.Raise($"{leg.Ledger} is tagged 'none' for the cash flow statement but moves against cash "
                    + $"in {v.Label} for {Rs(leg.Amount)}. A movement through cash that the statement "
                    + "cannot see is a statement that will not tie.",
                    v, ledger: leg.Ledger, head: H(c, leg.Ledger), rupees: leg.Abs);
            }
        }
    }

    /// <summary>
    /// A journal putting a balance-sheet head straight against a profit-and-loss head, with no cash, bank or party account in the entry.
    /// </summary>
    static void E16(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Journals.Where(v => v.Paired && c.Worth(v.Value)))
        {
            // Statements are collected as distinct non-empty values, so an unclassified leg drops
            // out. The [_, _] pattern needs exactly two different statements in the entry.
            var hit = v.Legs.Select(l => c.StatementOf(l.Ledger)).Where(x => x.Length > 0).Distinct().ToList();
            if (hit is not [_, _])
            {
                continue;
            }
            // A cash, bank or trade party leg marks the entry as an ordinary transaction, so it is
            // not raised.
            if (v.Legs.Any(l => c.IsCash(l.Ledger) || c.IsBank(l.Ledger) || c.HeadIs(l.Ledger, "Trade Receivable", "Trade Payable")))
            {
                continue;
            }
            s.Raise("" + v.Label + " puts a balance-sheet head straight against a profit-and-loss head for " + Rs(v.Value) + ", with no cash, bank or party account in the entry.", v);
        }
    }

    /// <summary>
    /// Deferred tax moved on a date other than the year end — it is a year-end computation and should be posted once, there, and not at any other time in the year.
    /// </summary>
    static void E17(ScrutinyContext c, Sink s)
    {
        // Only the dates are compared, so a time of day on either value makes no difference.
        foreach (var r in c.Rows.Where(r => c.HeadIs(r.Ledger, "Deferred Tax") && r.Date.Date != c.FyEnd.Date))
        {
            s.Raise($"{r.Ledger} moves {Rs(r.Amount)} on {D(r.Date)}, which is not the year end. "
                + "Deferred tax is a computation made once, at the close.", voucher: r, head: H(c, r.Ledger));
        }
    }

    /// <summary>
    /// An entry touching a tax head against something other than bank, cash, advance tax, a TDS account or the surplus.
    /// </summary>
    static void E19(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Paired.Where(v => c.Touches(v, "Current Tax", "Tax Expense", "Provision for Tax")))
        {
            // The entry is raised only when no leg is bank, cash, a tagged tax asset or the
            // surplus, and the voucher's value is worth raising.
            if (!v.Legs.Any(l => c.IsBank(l.Ledger) || c.IsCash(l.Ledger)
                || c.Tagged(l.Ledger, "Advance Tax", "TDS Receivable", "Tax Deducted at Source") || c.HeadIs(l.Ledger, "Profit", "Surplus")) && c.Worth(v.Value))
            {
                s.Raise(v.Label + " moves the tax account " + Rs(v.Value) + " against something other than advance tax, a TDS adjustment, a payment or the provision.", v);
            }
        }
    }

    /// <summary>
    /// Every entry on an exceptional or extraordinary head or line — always surfaced, whatever the amount.
    /// </summary>
    static void E23(ScrutinyContext c, Sink s)
    {
        // There is no Worth test here, so every entry is raised whatever its size.
        foreach (var r in c.Rows.Where(x => c.HeadIs(x.Ledger, "Exceptional", "Extraordinary") || c.LineIs(x.Ledger, "Exceptional", "Extraordinary")))
        {
            s.Raise($"{r.Ledger} — {Rs(r.Amount)} on {D(r.Date)}. Always shown, never guessed at: an "
                + "exceptional item has its own line on the face and its own note.", voucher: r, head: H(c, r.Ledger), severity: "high");
        }
    }

    /// <summary>
    /// Sales and purchase with one ledger in common, same day, same value — what round-tripping looks like.
    /// </summary>
    static void E18(ScrutinyContext c, Sink s)
    {
        var sales = c.Vouchers.Where(v => v.Type == "Sales").ToList();
        // Purchases are indexed by their exact Date value, so a sale is compared only with
        // purchases carrying that same value.
        var purchases = c.Vouchers.Where(v => v.Type == "Purchase").GroupBy(v => v.Date).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var v1 in sales)
        {
            foreach (var v2 in purchases.GetValueOrDefault(v1.Date) ?? [])
            {
                // Values within 1 of each other count as equal.
                if (Math.Abs(v2.Value - v1.Value) >= 1)
                {
                    continue;
                }
                var la = v1.Legs.Select(l => FinGrouping.NormLedger(l.Ledger)).ToList();
                var lb = v2.Legs.Select(l => FinGrouping.NormLedger(l.Ledger)).ToList();
                // The first normalised ledger the two vouchers share is named. AsWritten gives
                // back its written form and falls back to the normalised name.
                if (la.Intersect(lb).ToList() is not [var shared, ..])
                {
                    continue;
                }
                s.Raise($"{v1.Label} and {v2.Label} are both dated {D(v1.Date)}, both for {Rs(v1.Value)}, and " + $"both touch {c.AsWritten.GetValueOrDefault(shared, shared)}. Sales and " + "purchases with one party that cancel out are what round-tripping looks like.", v1,
                    extra: Sink.Evidence(v1).Concat(new[] { "— and —" }).Concat(Sink.Evidence(v2)), severity: "high");
            }
        }
    }

    /// <summary>
    /// A related-party line moving in the year: its total and every movement, up to forty, listed for the s.185 / s.186, CARO and clause 23 questions.
    /// </summary>
    static void E20(ScrutinyContext c, Sink s)
    {
        // The total and the count cover every row in the group. Only the detail list is cut to the
        // 40 earliest.
        foreach (var g in c.Rows.Where(r => c.LineIs(r.Ledger, "Loans and Advances to Related Parties", "Loans from Directors", "Inter-corporate Loans from Related Parties", "Directors' Remuneration", "Loans to Related Parties"))
            .GroupBy(r => FinGrouping.NormLedger(r.Ledger)))
        {
            s.Raise($"{g.First().Ledger} ({c.LineOf(g.First().Ledger)}) moved {Rs(g.Sum(r => r.Abs))} over {g.Count()} entr{(g.Count() == 1 ? "y" : "ies")}. "
                + "Every movement on this line is a s.185 / s.186 question, a CARO 3(iii) / 3(iv) question and a clause 23 disclosure.",
                ledger: g.First().Ledger, head: H(c, g.First().Ledger), rupees: g.Sum(r => r.Abs),
                extra: g.OrderBy(r => r.Date).Take(40).Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {Rs(r.Amount)}"
                    + (r.Narration.Length > 0 ? "  (" + r.Narration + ")" : "")), severity: "high");
        }
    }

    /// <summary>
    /// A trade payable outstanding at the year end, with the age of the latest credit to it: s.43B(h) disallows what stays unpaid beyond the MSME limit.
    /// </summary>
    static void E7(ScrutinyContext c, Sink s)
    {
        foreach (var m in c.Eng.FinLedgers.Where(x => x.Mapped && x.Signed < 0 && c.LineIs(x.Name, "Trade Payables", "Trade Payable")))
        {
            // This matches the ledger name case-insensitively but is not normalised, unlike the
            // grouping elsewhere. A credit is an entry with a negative Amount.
            var latestCredit = c.Rows.Where(r => r.Ledger.Equals(m.Name, StringComparison.OrdinalIgnoreCase) && r.Amount < 0).OrderByDescending(r => r.Date).FirstOrDefault();
            // The age is measured from FyEnd and cut to whole days. For example, a credit 89.5
            // days before it gives 89. A credit dated after FyEnd gives a negative age, and with
            // no credit at all the age clause is left out of the message.
            var lag = latestCredit is null ? (int?)null : (int)(c.FyEnd - latestCredit.Date).TotalDays;
            s.Raise(m.Name + " carries " + Rs(m.Signed) + " outstanding at the year end" + (lag is { } l ? $", and the most recent credit to it is {l} days old" : "")
                + ". Anything unpaid beyond " + c.T.MsmeDays + " days is disallowed under s.43B(h) and has "
                + "to be disclosed under clause 22 and in the MSMED note.", ledger: m.Name, head: m.Head, rupees: m.Signed, severity: "high");
        }
    }

    /// <summary>
    /// An interest-free advance to an employee left outstanding: a perquisite question on top of a recoverability one.
    /// </summary>
    static void E21(ScrutinyContext c, Sink s)
    {
        // A positive Signed is a debit balance, meaning an advance still recoverable.
        foreach (var m in c.Eng.FinLedgers.Where(x => x.Mapped && x.Signed > 0 && c.Tagged(x.Name, "Advances to Employees", "Employee Advance", "Imprest")))
        {
            if (c.Worth(m.Signed))
            {
                s.Raise(m.Name + " closes at " + Rs(m.Signed) + ". An interest-free advance outstanding to an employee is a perquisite question under s.17(2) as well as a recoverability one.", ledger: m.Name, head: m.Head, rupees: m.Signed);
            }
        }
    }

    /// <summary>
    /// Each observation of a breakup schedule, raised with the schedule's rows.
    /// </summary>
    static void E22(ScrutinyContext c, Sink s)
    {
        foreach (var sch in ScrutinySchedules.For(c.Monthly, c.Eng).Where(x => x.Title.EndsWith("breakup")))
        {
            foreach (var o in sch.Observations)
            {
                // The head is the title with " — breakup" removed. A title ending in "breakup"
                // without that exact dash and spacing keeps its full text.
                s.Raise(o, ledger: "", head: sch.Title.Replace(" — breakup", ""), extra: sch.Rows.Select(r => $"{r.Label}  {r.Cy:N2}  ({r.Note})"));
            }
        }
    }

    /// <summary>
    /// Each observation of a movement schedule, raised with every row's closing and opening figures.
    /// </summary>
    static void E24(ScrutinyContext c, Sink s)
    {
        foreach (var sch in ScrutinySchedules.For(c.Monthly, c.Eng).Where(x => x.Title.EndsWith("movement")))
        {
            foreach (var o in sch.Observations)
            {
                s.Raise(o, ledger: "", head: sch.Title.Replace(" — movement", ""), extra: sch.Rows.Select(r => $"{r.Label}  closing {r.Cy:N2}  " + $"opening {r.Py:N2}  ({r.Note})"));
            }
        }
    }
}
