/*
 * Runs the GST family of scrutiny checks. Each of the five rules takes the built context and a
 * sink, reads the context's rows through its ledger head and tag lookups, and reports through the
 * sink. Three rules compare totals: output tax against monthly revenue, input credit against
 * purchases, and challan-register GST against book debits. The other two scan narrations by
 * keyword for reverse charge and blocked credits. Every finding is raised at "low" severity, and
 * only the first rule writes a note when it has nothing to show.
 */
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The rules themselves. Each is small enough to read in one sitting.
///
/// The GST rules: output tax against turnover, input credit against purchases,
/// challans against the book, reverse charge and blocked credits.
/// </summary>
public static partial class ScrutinyRules
{
    #region Family I — GST

    /// <summary>Output tax as a proportion of turnover, month by month.</summary>
    static void I1OutputTaxRatio(ScrutinyContext c, Sink s)
    {
        // Months are keyed as "yyyy-MM" text, which sorts in calendar order, so the lines come out
        // chronologically; only months with at least one row appear.
        var months = c.Rows.Select(r => r.Date.ToString("yyyy-MM")).Distinct().OrderBy(m => m).ToList();
        var lines = new List<string>();
        foreach (var m in months)
        {
            // Turnover is the credits to Revenue-headed ledgers alone; debits to those ledgers are
            // not netted off.
            double turnover = c.Rows.Where(r => r.Date.ToString("yyyy-MM") == m && c.HeadIs(r.Ledger, new[] { "Revenue" }))
                                    .Sum(r => r.Credit);
            // Tax is the credits to any ledger carrying one of these tags, so credits of 18,000
            // against turnover of 100,000 print as 18.0%.
            double tax = c.Rows.Where(r => r.Date.ToString("yyyy-MM") == m &&
                                           c.Tagged(r.Ledger, new[] { "Output", "GST Payable", "CGST", "SGST", "IGST" }))
                               .Sum(r => r.Credit);
            // A month with no positive turnover is left out, which also keeps the division below
            // from hitting zero; that month's tax goes unreported.
            if (turnover > 0)
                lines.Add($"{m}  turnover {ScrutinyRules.Rs(turnover)}  output tax {ScrutinyRules.Rs(tax)}  ({tax / turnover:P1})");
        }

        // The list is empty only when no month had turnover above zero, and then a note takes the
        // place of the finding.
        if (lines.Count == 0)
        {
            s.Note("I1 found no GST output heads in the mapping.");
            return;
        }

        // All months go into one exception as its detail lines, with a zero amount.
        s.Raise("Output tax as a proportion of turnover, month by month. A month out of line with the rest is either a different rate mix or a return that will not reconcile.",
                null, null, "", "", 0, lines, "low");
    }

    /// <summary>Input tax credit against purchases.</summary>
    static void I2InputCredit(ScrutinyContext c, Sink s)
    {
        // Both sides are debit totals over the whole file, with no split by month.
        double purchases = c.Rows.Where(r => c.HeadIs(r.Ledger, new[] { "Purchases", "Cost of Materials" })).Sum(r => r.Debit);
        double credit    = c.Rows.Where(r => c.Tagged(r.Ledger, new[] { "Input", "Input Tax Credit", "ITC" })).Sum(r => r.Debit);
        // With no positive purchases nothing is raised, even if credit exists, and the ratio never
        // divides by zero; for example, 500,000 of purchases and 60,000 of credit give 12.0%, with
        // 60,000 as the amount.
        if (purchases <= 0) return;

        s.Raise($"Purchases of {ScrutinyRules.Rs(purchases)} carried input tax credit of {ScrutinyRules.Rs(credit)} ({credit / purchases:P1}). " +
                "The ratio is worth agreeing to GSTR-2B; this module sees only the book.",
                null, null, "", "", credit, null, "low");
    }

    /// <summary>GST paid per the challan register against GST debited in the daybook.</summary>
    static void I3ChallansAgainstBook(ScrutinyContext c, Sink s)
    {
        // A challan counts only when its head is exactly "GST" or "GSTR3B".
        double paid   = c.Eng.Challans.Where(ch => ch.Head is "GST" or "GSTR3B").Sum(ch => ch.Amount);
        double booked = c.Rows.Where(r => c.Tagged(r.Ledger, new[] { "GST Payable", "Output", "Electronic Cash Ledger" })).Sum(r => r.Debit);
        // The rule is skipped only when both sides are zero or less; if one side is zero, the
        // other is still reported.
        if (paid <= 0 && booked <= 0) return;

        // The amount is the absolute gap, so 120,000 paid against 100,000 booked gives 20,000;
        // equal positive totals still raise, with zero.
        s.Raise($"The challan register carries {ScrutinyRules.Rs(paid)} of GST paid; the daybook debits {ScrutinyRules.Rs(booked)} to " +
                "the GST payable and cash-ledger accounts. The two are different sources and this only reports that they differ.",
                null, null, "", "", Math.Abs(booked - paid), null, "low");
    }

    /// <summary>Entries whose narration speaks of reverse charge.</summary>
    static void I4ReverseCharge(ScrutinyContext c, Sink s)
    {
        // One exception is raised per row that Keyword returns, carrying the row and its ledger's
        // head.
        foreach (var r in ScrutinyRules.Keyword(c, new[] { "reverse charge", "rcm", "u/s 9(3)", "u/s 9(4)" }))
            s.Raise($"{ScrutinyRules.Rs(r.Amount)} on {ScrutinyRules.D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Reverse charge is " +
                    "paid in cash and cannot be set off against credit; the self-invoice has to exist.",
                    null, r, "", ScrutinyRules.H(c, r.Ledger), 0, null, "low");
    }

    /// <summary>Entries on which input tax is blocked by s.17(5).</summary>
    static void I5BlockedCredits(ScrutinyContext c, Sink s)
    {
        // Each entry pairs the wording used in the finding with the narration words that trigger
        // it.
        var blocked = new (string What, string[] Words)[]
        {
            ("motor vehicle", new[] { "motor", "car", "vehicle", "petrol", "diesel", "insurance of car" }),
            ("food and beverage / outdoor catering", new[] { "food", "catering", "refreshment", "canteen", "tea" }),
            ("club, health and fitness", new[] { "club", "gym", "fitness", "health club" }),
            ("works contract for immovable property", new[] { "works contract", "civil", "construction", "building work" }),
        };

        // Keyword is called once per category, so a row it returns for two categories is raised
        // twice, once under each.
        foreach (var (what, words) in blocked)
        {
            foreach (var r in ScrutinyRules.Keyword(c, words))
                s.Raise($"{ScrutinyRules.Rs(r.Amount)} on {ScrutinyRules.D(r.Date)} to {r.Ledger} — \"{r.Narration}\". Input tax on {what} is blocked by s.17(5); if credit was taken on it, it has to come back.",
                        null, r, "", ScrutinyRules.H(c, r.Ledger), 0, null, "low");
        }
    }
    #endregion
}
