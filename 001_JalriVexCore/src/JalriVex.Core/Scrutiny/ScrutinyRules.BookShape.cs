/*
 * Each public method is one scrutiny rule. It reads the rows, vouchers, journals, ledgers and
 * reader counts held on a ScrutinyContext, and reports through a Sink, either with Raise (a
 * finding with optional evidence, ledger, head, amount and severity) or with Note (plain
 * information). The shown rules only read the context and write to the sink, so no rule depends on
 * another having run first. They fall into five groups: whether the book was read at all,
 * single-voucher tests on dates and the audit trail, concentration of posting in one user or
 * minute, absence of a trail, and journals that touch sensitive heads. Evidence lists are capped
 * at 20 or 30 rows in two rules, while their counts still report the full total.
 */
namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The rules. Each one is small on purpose: it looks at the shape of the book,
/// raises a number the auditor can trace to rows they can open, and says what it
/// is <i>not</i> able to conclude. The point of every one of them is the same
/// point the trial-balance scrutiny sheet makes — the book is a list of journal
/// entries, and an entry either carries a story or it was constructed.
/// </summary>
public static partial class ScrutinyRules
{
    // ---------------------------------------------------------------- Z — reading
    // Rules about whether the book was read rather than about what it says.

    public static void UnclassifiedLedger(ScrutinyContext c, Sink s)
    {
        // Trim makes a ledger made only of spaces count as unnamed, so such a row is reported here
        // rather than passing as a real account.
        var unnamed = c.Rows.Where(r => r.Ledger.Trim().Length == 0).ToList();
        if (unnamed.Count > 0)
        {
            // The count covers every unnamed row, but the evidence shows only the first 20 of them
            // in the order the rows are held.
            s.Raise($"{unnamed.Count} row(s) name no ledger. An entry with no account cannot be "
                  + "classified and is not in any of the head-aware tests.",
                evidence: unnamed.Take(20).Select(r => $"row {r.Line}: {D(r.Date)}  {Rs(r.Amount)}"),
                severity: "high");
        }
        // This is checked separately from the unnamed rows above, so one run can raise both
        // findings.
        if (c.Read.Skipped > 0)
        {
            s.Raise($"{c.Read.Skipped} row(s) carried no date and no earlier row to carry one down "
                  + "from, and were not read.",
                severity: "high");
        }
    }

    public static void ZeroAmountPostings(ScrutinyContext c, Sink s)
    {
        // Rows with no ledger are excluded here because UnclassifiedLedger already reports them,
        // so a blank nil row is raised only once.
        var zero = c.Rows.Where(r => r.Amount == 0 && r.Ledger.Trim().Length > 0).ToList();
        if (zero.Count == 0) return;
        // The wording follows the count: 1 gives "1 entry carries" and 3 gives "3 entries carry".
        // The evidence is capped at 30 rows.
        s.Raise($"{zero.Count} entr{(zero.Count == 1 ? "y carries" : "ies carry")} a nil amount. A nil "
              + "posting is usually a cancelled entry left in the book, and is worth establishing.",
            evidence: zero.Take(30).Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {r.Ledger}"),
            severity: "low");
    }

    public static void LedgersWithoutMajorHead(ScrutinyContext c, Sink s)
    {
        // A ledger on the trial balance with no head is invisible to the head-aware tests.
        // Say how much of the year it is.
        foreach (var group in ByLedger(c))
        {
            // A ledger name missing from c.Ledgers is skipped, so such rows produce no finding
            // from this rule.
            var ledger = c.Ledgers.GetValueOrDefault(group.Key);
            if (ledger is null) continue;

            // A ledger is headless if it is unmapped, or if it is mapped to a head the pack does
            // not list. When Pack is null, only Mapped decides. For example, a ledger mapped to a
            // head the pack does not contain is reported as mapped but ungrouped.
            var headless = !ledger.Mapped
                           || (c.Pack is not null && !c.Pack.ByName.ContainsKey(ledger.Head));
            if (!headless) continue;

            var count = group.Count();
            // The null-forgiving c.Pack! holds because a mapped ledger reaches this point only
            // through the second clause, and that clause already required Pack to be non-null.
            // Amounts are summed as Abs, so debits and credits add up instead of cancelling.
            s.Raise($"'{group.First().Ledger}' is on the trial balance but "
                  + (ledger.Mapped ? $"is grouped under '{ledger.Head}', which is not a head of {c.Pack!.Pack}" : "has no major head")
                  + $", so none of the head-aware tests could look at it — {count} "
                  + $"entr{(count == 1 ? "y" : "ies")} for {Rs(group.Sum(r => r.Abs))} "
                  + (count == 1 ? "is" : "are") + " outside this scrutiny. "
                  + (ledger.Mapped ? "Re-group it" : "Group it") + " on the FINANCIALS tab and run again.",
                ledger: group.First().Ledger,
                amount: group.Sum(r => r.Abs),
                severity: "high");
        }
    }

    public static void OpeningBalanceMidYear(ScrutinyContext c, Sink s)
    {
        // The match is a case-insensitive substring test, "opening" in the narration or "open" in
        // the voucher number. Only vouchers strictly after FyStart are raised, so one dated on the
        // first day passes.
        foreach (var v in c.Vouchers.Where(v =>
                     (v.Narration.Contains("opening", StringComparison.OrdinalIgnoreCase)
                      || v.No.Contains("open", StringComparison.OrdinalIgnoreCase))
                     && v.Date > c.FyStart))
        {
            s.Raise($"{v.Label} reads as an opening-balance entry but is dated {D(v.Date)}, after the "
                  + $"first day of the year ({D(c.FyStart)}). Opening balances belong on day one.",
                v);
        }
    }

    public static void NegativesNormalised(ScrutinyContext c, Sink s)
    {
        // This is written as a note, not a finding, because the reader kept these amounts and only
        // switched their side.
        if (c.Read.NegativesNormalised == 0) return;
        s.Note($"{c.Read.NegativesNormalised} amount(s) arrived as a negative in the debit or credit "
             + "column and were read as the opposite side. The reader normalised them; nothing was dropped.");
    }

    public static void YearCoverage(ScrutinyContext c, Sink s)
    {
        // The guard is needed because Min and Max throw on an empty sequence.
        if (c.Rows.Count == 0) return;
        var first = c.Rows.Min(r => r.Date);
        var last = c.Rows.Max(r => r.Date);

        // Each end of the year allows seven days of slack, and TotalDays keeps any fraction of a
        // day. A book starting 8 days after FyStart gives 8 > 7 and raises, while 7 days does not.
        var start = (first - c.FyStart).TotalDays > 7;
        var end = (c.FyEnd - last).TotalDays > 7;
        if (!start && !end) return;

        s.Raise($"The book runs {D(first)} to {D(last)}, against a financial year of "
              + $"{D(c.FyStart)} to {D(c.FyEnd)}. The scrutiny covers only what was given: every rule below is silent "
              + "about the part of the year that is not here.",
              severity: "high");
    }

    // ---------------------------------------------------------------- E — single-entry
    // Rules that need no second entry to contradict the first.

    public static void VoucherTypeMix(ScrutinyContext c, Sink s)
    {
        // A book of fewer than 50 vouchers skips the whole rule, including the mix note below.
        if (c.Vouchers.Count < 50) return;
        // A book with no payment or receipt voucher at all is not necessarily fraudulent,
        // but it is the first thing to establish before reading any other number on the sheet.
        foreach (var expected in new[] { "Payment", "Receipt" })
            if (!c.Vouchers.Any(v => v.Type == expected))
                s.Raise($"There is not one {expected} voucher in the whole year, in a book of "
                      + $"{c.Vouchers.Count:N0} vouchers. Either the export was filtered or the client "
                      + "records these another way — establish which before reading anything below.",
                    severity: "high");

        // Types are listed by descending count. OrderByDescending is stable, so types with equal
        // counts keep the order in which they first appear.
        var mix = c.Vouchers.GroupBy(v => v.Type).OrderByDescending(g => g.Count())
                   .Select(g => $"{g.Key} {g.Count():N0}");
        s.Note("Voucher-type mix: " + string.Join(" · ", mix));
    }

    public static void SameNumberDifferentDates(ScrutinyContext c, Sink s)
    {
        // Vouchers are grouped by type and number together. Payment 12 on two dates is raised, but
        // Payment 12 and Receipt 12 are not compared. Blank numbers are left out so they are not
        // grouped together.
        foreach (var g in c.Vouchers.Where(v => v.No.Length > 0)
                            .GroupBy(v => (v.Type, v.No))
                            .Where(g => g.Select(v => v.Date).Distinct().Count() > 1))
        {
            // The evidence covers every voucher in the group, with no cap.
            s.Raise(g.Key.Type + " voucher " + g.Key.No + " is dated "
                  + string.Join(" and ", g.Select(v => D(v.Date)).Distinct())
                  + ". A number reused on another date is either a re-used series or two entries the book cannot tell apart.",
                evidence: g.SelectMany(v => Sink.Evidence(v)));
        }
    }

    public static void BackDatedEntry(ScrutinyContext c, Sink s)
    {
        // Only the date part of EnteredAt is compared, so the time of day cannot push a voucher
        // over the limit. The test is strictly greater: with BackDatedDays of 30, a 31-day gap is
        // raised and a 30-day gap is not. Results are ordered largest gap first.
        foreach (var v in c.Vouchers.Where(v => v.EnteredAt is { } e
                     && (e.Date - v.Date).TotalDays > c.T.BackDatedDays)
                    .OrderByDescending(v => (v.EnteredAt!.Value.Date - v.Date).TotalDays))
        {
            s.Raise($"{v.Label} was created on {D(v.EnteredAt!.Value)} — "
                  + $"{(v.EnteredAt!.Value.Date - v.Date).TotalDays:N0} days after the date it is booked "
                  + "under.", v);
        }
    }

    public static void PostedAfterYearEnd(ScrutinyContext c, Sink s)
    {
        // Both conditions are needed: the voucher date must lie inside the year, and the creation
        // date must fall after FyEnd.
        foreach (var v in c.Vouchers.Where(v => c.InYear(v.Date)
                     && v.EnteredAt is { } e && e.Date > c.FyEnd))
        {
            s.Raise(v.Label + " falls in the year but was not created until " + D(v.EnteredAt!.Value)
                  + ", after the year end. Cut-off, and the prior-period question under clause 27(b).",
                v, severity: "high");
        }
    }

    public static void PostedAfterReportDate(ScrutinyContext c, Sink s)
    {
        // Cut gives a nullable date. When it is null, the rule leaves a note and stops instead of
        // raising anything.
        var cut = Cut(c);
        if (cut is null)
        {
            s.Note("B3 could not run: neither a report date nor an AGM date is recorded.");
            return;
        }
        // The comparison is strictly after, so an entry created on the cut date itself is not
        // raised.
        foreach (var v in c.Vouchers.Where(v => v.EnteredAt is { } e && e.Date > cut))
        {
            s.Raise($"{v.Label} was created on {D(v.EnteredAt!.Value)}, after {D(cut.Value)}. An entry "
                  + "made into an audited year after that date is an SA 560 matter.",
                v, severity: "high");
        }
    }

    public static void AlteredAfterCreation(ScrutinyContext c, Sink s)
    {
        // Altered vouchers are reported with the largest value first.
        foreach (var v in c.Vouchers.Where(v => v.Altered).OrderByDescending(v => v.Value))
        {
            s.Raise(v.Label + " was modified after it was first created. The Rule 11(g) assertion is that the trail recorded this, not that it did not happen.",
                v);
        }
    }

    public static void CancelledOrDeleted(ScrutinyContext c, Sink s)
    {
        // A cancelled or deleted voucher usually survives in the export as a row with the word
        // "Cancel"/"Delete" in its narration. Matching on wording is the only way to see it, so
        // say it is wording that is matched.
        foreach (var v in c.Vouchers.Where(v => v.Legs.Any(l =>
                     l.Narration.Contains("cancel", StringComparison.OrdinalIgnoreCase)
                     || l.Narration.Contains("delet", StringComparison.OrdinalIgnoreCase))))
        {
            // Any one leg is enough to match. Because the test is a substring match, "cancel" also
            // catches "cancelled" and "delet" catches "delete", "deleted" and "deletion".
            s.Raise(v.Label + " appears to have been cancelled or deleted after creation.", v);
        }
    }

    public static void CreatedOutsideBusinessHours(ScrutinyContext c, Sink s)
    {
        // A stamp of exactly midnight is skipped, so stamps that carry only a date are not
        // reported. The start hour is inclusive and the end hour exclusive: with 9 and 18, 08:59
        // and 18:00 are raised but 17:59 is not.
        foreach (var v in c.Vouchers.Where(v => v.EnteredAt is { } e
                     && e.TimeOfDay != TimeSpan.Zero
                     && (e.Hour < c.T.BusinessHourStart || e.Hour >= c.T.BusinessHourEnd)))
        {
            s.Raise($"{v.Label} was created at {v.EnteredAt!.Value:HH:mm} on {D(v.EnteredAt!.Value)}, "
                  + $"outside {c.T.BusinessHourStart:00}:00–{c.T.BusinessHourEnd:00}:00.", v,
                severity: "low");
        }
    }

    public static void CreatedOnHoliday(ScrutinyContext c, Sink s)
    {
        // IsHoliday receives the full creation timestamp, not the voucher date.
        foreach (var v in c.Vouchers.Where(v => v.EnteredAt is { } e && c.T.IsHoliday(e)))
        {
            s.Raise($"{v.Label} was created on {v.EnteredAt!.Value:dddd dd MMM yyyy}.",
                v, severity: "low");
        }
    }

    // ---------------------------------------------------------------- C — concentration

    public static void JournalConcentratedInOnePerson(ScrutinyContext c, Sink s)
    {
        // Journals with a blank EnteredBy are left out of both the user counts and the total.
        // Fewer than 20 attributed journals skips the rule.
        var who = c.Journals.Where(v => v.EnteredBy.Length > 0).ToList();
        if (who.Count < 20) return;

        foreach (var g in who.GroupBy(v => v.EnteredBy))
        {
            var countShare = (double)g.Count() / who.Count;
            // A zero total value gives a value share of 0, which avoids dividing by zero. Either
            // share reaching 0.6 raises: a user with 50 of 100 journals (50%) but 70% of the value
            // is reported.
            var valueShare = who.Sum(v => v.Value) > 0 ? g.Sum(v => v.Value) / who.Sum(v => v.Value) : 0;
            if (countShare < 0.6 && valueShare < 0.6) continue;
            s.Raise($"'{g.Key}' posted {g.Count():N0} of {who.Count:N0} journals ({countShare:P0}) and "
                  + $"{valueShare:P0} of their value. Not a finding in itself — the point is whether one "
                  + "person both posts and approves.",
                amount: g.Sum(v => v.Value));
        }
    }

    public static void RareUser(ScrutinyContext c, Sink s)
    {
        // Only users below RareUserEntries are raised: with a limit of 5, four entries are
        // reported and five are not. Every entry of the user is listed as evidence.
        foreach (var g in c.Rows.Where(r => r.EnteredBy.Length > 0).GroupBy(r => r.EnteredBy))
        {
            if (g.Count() >= c.T.RareUserEntries) continue;
            s.Raise($"'{g.Key}' posted only {g.Count()} entr{(g.Count() == 1 ? "y" : "ies")} in the "
                  + $"whole year, for {Rs(g.Sum(r => r.Abs))}. An account used this rarely is worth "
                  + "establishing.",
                evidence: g.Select(r => $"{D(r.Date)}  {r.VoucherType} {r.VoucherNo}  {r.Ledger}  {Rs(r.Amount)}"),
                amount: g.Sum(r => r.Abs));
        }
    }

    public static void SoleUserOfAHead(ScrutinyContext c, Sink s)
    {
        // A head that a single person ever posted to is a different signal from one person
        // being busy: it means nobody else touched it all year.
        var usersPerHead = c.Rows.Where(r => r.EnteredBy.Length > 0 && H(c, r.Ledger).Length > 0)
                            .GroupBy(r => (r.EnteredBy, Head: H(c, r.Ledger))).ToList();

        // Counting the pair groups under each head gives the number of distinct users per head.
        var headUsers = usersPerHead.GroupBy(g => g.Key.Head)
                                    .ToDictionary(g => g.Key, g => g.Count());

        // Only meaningful when the head has other users.
        foreach (var g in usersPerHead.Where(g => g.Count() == 1 && headUsers[g.Key.Head] > 1))
        {
            // Judge materiality before deciding to report.
            var row = g.Single();
            // The row is reported only if it passes Worth. For example, where user A posted once
            // and user B forty times to the same head, A's single row is raised if it passes
            // Worth. A head that only A ever touched, once, has one user and is not raised.
            if (!c.Worth(row.Abs)) continue;
            s.Raise($"'{g.Key.EnteredBy}' posted to {g.Key.Head} exactly once all year — {row.Ledger}, "
                  + $"{Rs(row.Amount)} on {D(row.Date)} — while every other posting to that "
                  + "head came from somebody else.",
                head: g.Key.Head, row: row);
        }
    }

    public static void BulkAutomatedBurst(ScrutinyContext c, Sink s)
    {
        // The key is the creation time formatted to the minute, so 10:00:59 and 10:01:00 land in
        // different buckets. The user is not part of the key, so vouchers from different users in
        // the same minute count together.
        foreach (var g in c.Vouchers.Where(v => v.EnteredAt is not null && v.EnteredBy.Length > 0)
                             .GroupBy(v => v.EnteredAt!.Value.ToString("yyyy-MM-dd HH:mm"))
                             .Where(g => g.Count() >= c.T.BulkMinVouchers))
        {
            s.Raise($"{g.Count():N0} vouchers were created within the minute of "
                  + $"{g.Key} — a bulk "
                  + "import or a script, rather than somebody keying entries. Establish what ran.",
                amount: g.Sum(v => v.Value));
        }
    }

    // ---------------------------------------------------------------- K — trail absent

    public static void TrailMissingFromDaybook(ScrutinyContext c, Sink s)
    {
        // The rule runs only when the context has no trail. When the trail is present it says
        // nothing.
        if (c.HasTrail) return;
        s.Raise("The daybook given carries no record of who created each entry or when. Family B was "
              + "therefore not run at all — this is not a finding that the trail is absent, it is that "
              + "the evidence was not obtained. The auditor's report asserts under Rule 11(g) that the "
              + "accounting software preserved an audit trail; this module holds no evidence for that "
              + "assertion unless the Tally Audit / Alteration report (or the ERP's equivalent) is "
              + "given as the second workbook.",
            severity: "high");
    }

    public static void EntryTimeCarriesNoSeconds(ScrutinyContext c, Sink s)
    {
        var stamped = c.Vouchers.Where(v => v.EnteredAt is not null).ToList();
        // Fewer than 20 stamped vouchers is too few to judge, so the rule stays silent.
        if (stamped.Count < 20) return;

        // A single voucher whose creation date differs from its booked date is enough to keep the
        // rule silent. It raises only when every stamped voucher matches to the day.
        if (stamped.Any(v => v.EnteredAt!.Value.Date != v.Date)) return; // the trail differs from the voucher date somewhere — nothing to say

        s.Raise($"Every one of {stamped.Count:N0} vouchers was created on exactly the date it is booked "
              + "under, to the day, and no entry in the year has a creation time later than its voucher "
              + "date. A trail that never differs from the voucher date is not recording when entries "
              + "were actually made.",
            severity: "high");
    }

    // ---------------------------------------------------------------- J — journals

    public static void JournalInvolvingCash(ScrutinyContext c, Sink s)
    {
        // Only journals with Paired set are tested. A journal with both a cash and a bank leg is
        // raised both here and by JournalInvolvingBank.
        foreach (var v in c.Journals.Where(v => v.Paired && v.Legs.Any(l => c.IsCashOnHand(l.Ledger))))
        {
            s.Raise(v.Label + " moves cash by journal rather than through a receipt or a payment. "
                  + "SA 240 names journals to cash as the classic place to look.", v, severity: "high");
        }
    }

    public static void JournalInvolvingBank(ScrutinyContext c, Sink s)
    {
        foreach (var v in c.Journals.Where(v => v.Paired && v.Legs.Any(l => c.IsBank(l.Ledger))))
        {
            s.Raise(v.Label + " moves a bank balance by journal. A bank movement normally has a receipt, "
                  + "a payment or a contra behind it.", v, severity: "high");
        }
    }

    public static void JournalToRevenue(ScrutinyContext c, Sink s)
    {
        // Touches receives more than one head name, so the related head names listed are all
        // checked for this test.
        foreach (var v in c.Journals.Where(v => v.Paired && c.Touches(v, "Revenue from Operations", "Revenue")))
        {
            s.Raise(v.Label + " posts to revenue by journal rather than by a sales voucher. Revenue "
                  + "recognition is a presumed fraud risk under SA 240.26.", v, severity: "high");
        }
    }

    public static void JournalMovesReserves(ScrutinyContext c, Sink s)
    {
        // The same Paired filter applies here. The reserve and capital head names are passed
        // together, so touching any listed head raises.
        foreach (var v in c.Journals.Where(v => v.Paired
                     && c.Touches(v, "Reserves and Surplus", "Reserves", "Share Capital", "Capital Account")))
        {
            s.Raise(v.Label + " moves reserves or share capital directly. An amount taken to a reserve "
                  + "rather than through the profit and loss is exactly what clause 16 asks about.",
                v, severity: "high");
        }
    }

    public static void JournalAtYearEnd(ScrutinyContext c, Sink s)
    {
        // Unlike the other journal rules there is no Paired filter here: any journal in the last
        // seven days that passes Worth is raised.
        foreach (var v in c.Journals.Where(v => c.InLastDays(v.Date, 7) && c.Worth(v.Value)))
        {
            s.Raise(v.Label + " — a journal in the closing week of the year, for " + Rs(v.Value) + ".", v);
        }
    }
}
