namespace JalriVex.Core.Fjt;

/// <summary>
/// The front door for running the party tests. The caller hands in the daybook it already read and the masters it
/// already opened. What comes back is a manifest and the exceptions, ready for the saver to put on the paper.
/// </summary>
public static class FjtEngine
{
    public static FjtRun Run(
        Scrutiny.DaybookReader.Read? book,
        IEnumerable<MasterReader.Read> masters,
        ClientDocument doc,
        Engagement eng,
        PartyThresholds? thresholds = null,
        string runBy = "",
        Action<string>? progress = null)
    {
        // Without thresholds from the caller, only performance materiality is filled in.
        var th = thresholds ?? DefaultThresholds(eng);
        // Materialised because the masters are enumerated twice, once by PartyContext.Build and
        // again for the sources.
        var master = masters.ToList();
        var (from, to) = YearOf(eng, book);

        progress?.Invoke("Matching the masters to the book…");
        var ctx = PartyContext.Build(book, master, th, doc, eng, from, to);

        // Below two postings Dup is left as the context built it.
        if (ctx.Items.Count > 1)
        {
            progress?.Invoke("Searching for one liability recorded twice…");
            ctx.Dup = Duplicates.Find(ctx.Items, th.Dup);
        }

        // First and last entry dates stay empty when there are no items, because Min and Max throw
        // on an empty sequence.
        var man = new FjtManifest
        {
            Vendors = ctx.Of("vendor").Count, Customers = ctx.Of("customer").Count, Employees = ctx.Of("employee").Count,
            Parties = ctx.Parties.Count, Postings = ctx.Items.Count, Value = ctx.Items.Sum(i => i.Amount),
            Unidentified = ctx.Unidentified, UnidentifiedValue = ctx.UnidentifiedValue, Coverage = Math.Round(ctx.Coverage, 2),
            FirstEntry = ctx.Items.Count > 0 ? ctx.Items.Min(i => i.Date).ToString("yyyy-MM-dd") : "",
            LastEntry = ctx.Items.Count > 0 ? ctx.Items.Max(i => i.Date).ToString("yyyy-MM-dd") : "",
            RunAt = DateTime.Now.ToString("s"), RunBy = runBy, Thresholds = th.Lines(),
        };
        foreach (var m in master)
        {
            // Only the first 16 characters of the hash are shown.
            man.Sources.Add($"{MasterKind.Title(m.Kind)}: {m.FileName} — {m.Rows.Count:N0} record(s), " +
                            $"header on row {m.HeaderRow}, sha256 {Short(m.Sha256)}");
            man.Notes.AddRange(m.Warnings);
        }
        if (book is not null)
            man.Sources.Add($"Daybook: {book.Dialect}, {book.LinesRead:N0} entries read" +
                            (book.TrailSource.Length > 0 ? $", trail joined from {book.TrailSource}" : ""));
        else
            man.Notes.Add("No daybook was read, so nothing in this run says what the book did with any of these parties. " +
                          "The identity family is what ran.");

        if (book is not null)
            man.Notes.Add(ctx.HasMapping
                ? "Whether a ledger is a counterparty account was taken from the grouping on the FINANCIALS tab, so the " +
                  "coverage figure is measured against the trade payables and receivables and against nothing else."
                : "The trial balance has not been grouped, so whether a ledger could be a counterparty was decided from " +
                  "its name. The coverage figure is an estimate: group the trial balance and it becomes a measurement.");

        // ------------------------------------------------------------------ the rules, in the manifest's order
        var exceptions = new List<PartyException>();
        var sink = new PartySink(exceptions, man.Cap);
        var barred = false;                         // Family A found the masters do not describe this book

        // barred is only set once family A has run, so A must come before the other families for
        // the bar to take effect.
        foreach (var family in PartyRules.Families.Select(f => f.key))
        {
            if (family != "A" && barred)
            {
                man.NotRun.Add($"Family {family} was not run: the masters do not describe this book (see the blocking items above).");
                continue;
            }
            foreach (var rule in PartyRules.All.Where(r => r.Family == family))
            {
                // A rule missing an input is listed as not run and is not run on partial data.
                var missing = Missing(rule.Needs, ctx);
                if (missing is not null) { man.NotRun.Add($"{rule.Id} — {rule.Title}: not run, {missing}."); continue; }

                progress?.Invoke($"{rule.Id} — {rule.Title}");
                // Set before running, so whatever the sink receives is attributed to this rule.
                sink.Rule = rule;
                // A family counts as run once any of its rules is attempted, even if that rule
                // then throws.
                if (!man.FamiliesRun.Contains(family)) man.FamiliesRun.Add(family);

                // One rule throwing does not stop the rules after it.
                try { rule.Run(ctx, sink); }
                catch (Exception e)
                {
                    man.NotRun.Add($"{rule.Id} — {rule.Title}: stopped on an error " +
                                   $"({e.GetType().Name}: {e.Message}). Nothing from this rule is on the paper.");
                }
                if (sink.Dropped > 0)
                    man.Notes.Add($"{rule.Id} raised {sink.Raised:N0} matters; the first {man.Cap:N0} are kept " +
                                  $"and the rest are not. Narrow the threshold, or take the family to the workbook.");
            }
            // Notes are flushed after each family so they stay in family order.
            if (sink.Notes.Count > 0) { man.Notes.AddRange(sink.Notes); sink.Notes.Clear(); }
            // Only family A's blocks reach the manifest; blocks from any other family are cleared
            // at 512 without being recorded.
            if (family == "A")
            {
                man.Blocking.AddRange(sink.Blocks);
                barred = sink.Blocks.Count > 0;
            }
            sink.Blocks.Clear();
        }

        // Most serious first, and read in the order the rules are numbered within that.
        var ordered = exceptions
            .OrderBy(e => e.Severity switch { "high" => 0, "medium" => 1, _ => 2 })
            .ThenBy(e => e.Rule.Length).ThenBy(e => e.Rule, StringComparer.Ordinal)
            .ToList();

        return new FjtRun { Manifest = man, Exceptions = ordered, Parties = Summarise(ctx, ordered) };
    }

    private static string Short(string sha) => sha.Length <= 16 ? sha : sha[..16] + "…";

    /// <summary>Why a rule cannot run, or null. A rule that cannot run says so; it does not run on what it has.</summary>
    private static string? Missing(PNeeds needs, PartyContext c)
    {
        // Checks run in a fixed order, and only the first unmet need is reported.
        if (needs.HasFlag(PNeeds.Vendors) && !c.HasVendors) return "no vendor master was read";
        if (needs.HasFlag(PNeeds.Customers) && !c.HasCustomers) return "no customer master was read";
        if (needs.HasFlag(PNeeds.Employees) && !c.HasEmployees) return "no employee master was read, and the payroll cross-match is the whole of this test";
        if (needs.HasFlag(PNeeds.Book) && !c.HasBook) return "no daybook was read, so nothing is known about what the book did";
        if (needs.HasFlag(PNeeds.Accounts) && !c.HasAccounts) return "not one master record carries a bank account number";
        if (needs.HasFlag(PNeeds.Pans) && !c.HasPans) return "not one master record carries a PAN";
        if (needs.HasFlag(PNeeds.Addresses) && !c.HasAddresses) return "not one master record carries an address";
        if (needs.HasFlag(PNeeds.Created) && !c.HasCreated) return "the masters carry no date on which each record was opened";
        if (needs.HasFlag(PNeeds.Mapping) && !c.HasMapping) return "the trial balance has not been grouped on the FINANCIALS tab";
        if (needs.HasFlag(PNeeds.Invoices) && !c.HasInvoiceNumbers) return "no entry in the daybook carries the supplier's own invoice number";
        // Satisfied by either figure, and NoPan itself falls back to Performance.
        if (needs.HasFlag(PNeeds.Materiality) && c.T.Performance <= 0 && c.T.NoPan <= 0)
            return "this engagement has no SA 320 performance materiality, and no amount was stated in its place";
        // Limits of zero or less do not count as stated.
        if (needs.HasFlag(PNeeds.Limits) && c.T.ApprovalLimits.Count(l => l > 0) == 0) return "no delegation-of-authority limits were stated";
        return null;
    }

    private static List<PartySummary> Summarise(PartyContext c, List<PartyException> exceptions)
    {
        // Grouped without regard to case and looked up by each party's Label.
        var raised = exceptions.GroupBy(e => e.Party, StringComparer.OrdinalIgnoreCase)
                               .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        // Largest combined booked and settled value first, then by name.
        return c.Parties.Values.Select(p => new PartySummary
        {
            Key = p.Key, Kind = p.Kind, Name = p.Name,
            Code = p.Master?.Code ?? "", Pan = p.Pan,
            Gstin = p.Records.Select(r => r.Gstin).FirstOrDefault(g => g.Trim().Length > 0) ?? "",
            Records = p.Records.Count, Postings = p.Items.Count,
            Booked = Math.Round(p.Booked, 2), Settled = Math.Round(p.Settled, 2),
            First = p.First?.ToString("yyyy-MM-dd") ?? "", Last = p.Last?.ToString("yyyy-MM-dd") ?? "",
            Exceptions = raised.GetValueOrDefault(p.Label, 0),
        }).OrderByDescending(p => p.Booked + p.Settled).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The defaults: the performance materiality where the engagement carries the materiality module,
    /// and nothing else set.</summary>
    public static PartyThresholds DefaultThresholds(Engagement eng)
    {
        var t = new PartyThresholds();
        // A null engagement, or one without the materiality module, leaves every figure at zero,
        // so materiality-keyed rules report themselves not run.
        if (eng is null || !eng.Profile.Has(Mod.Materiality)) return t;
        t.Performance = (double)MaterialityCalc.Performance(eng);
        return t;
    }

    /// <summary>The year to read: the one the engagement is for, else the year the book itself begins in.</summary>
    public static (DateTime From, DateTime To) YearOf(Engagement? eng, Scrutiny.DaybookReader.Read? read)
    {
        // The engagement's year is used only when the calendar resolves both ends of it.
        if (eng is not null && StatutoryCalendar.FyStart(eng.FinancialYear) is { } f
            && StatutoryCalendar.FyEnd(eng.FinancialYear) is { } t) return (f, t);
        // With no rows read, today's date sets the year.
        var first = read?.Rows is { Count: > 0 } rows ? rows.Min(r => r.Date) : DateTime.Today;
        // An earliest entry in January 2025 gives 1 April 2024 to 31 March 2025.
        var start = first.Month >= 4 ? first.Year : first.Year - 1;
        return (new DateTime(start, 4, 1), new DateTime(start + 1, 3, 31));
    }

    /// <summary>Dispositions recorded against an earlier run, carried to an exception that appears in this one.
    /// Matching is on <c>Match</c>. Only non-open dispositions carry, and where more than one answers to the same
    /// match the first one is kept.</summary>
    public static int CarryDispositions(FjtRun old, FjtRun fresh)
    {
        var was = new Dictionary<string, PartyException>();
        int taken = 0;
        // Open dispositions are never carried, and TryAdd keeps the first of several with one
        // Match.
        foreach (var e in old.Exceptions.Where(e => e.Disposition != "open")) was.TryAdd(e.Match, e);
        foreach (var now in fresh.Exceptions)
        {
            if (!was.TryGetValue(now.Match, out var prev)) continue;
            // The carried fields overwrite whatever the fresh exception held.
            now.Disposition = prev.Disposition; now.Reason = prev.Reason;
            now.ClearedBy = prev.ClearedBy;     now.ClearedAt = prev.ClearedAt;
            now.MisstatementId = prev.MisstatementId;
            taken++;
        }
        return taken;
    }
}

/// <summary>Everything a test is measured against.</summary>
public sealed class PartyThresholds
{
    public double Performance { get; set; }             // SA 320 materiality, taken off the MATERIALITY tab
    public double NoPanValue { get; set; }              // 0 = performance materiality
    public double SingleTransactionValue { get; set; }  // 0 = performance materiality

    /// <summary>
    /// Zero or a negative value falls back to performance materiality, which may itself be zero.
    /// </summary>
    public double NoPan => NoPanValue > 0 ? NoPanValue : Performance;
    public double SingleTransaction => SingleTransactionValue > 0 ? SingleTransactionValue : Performance;

    /// <summary>Two party names scoring at least this on Jaro-Winkler set down as one party.</summary>
    public double NameSimilarity { get; set; } = 0.90;
    /// <summary>Two addresses sharing at least this proportion of their words set down as one address.</summary>
    public double AddressSimilarity { get; set; } = 0.85;
    /// <summary>Days with no posting before a party is treated as reactivated.</summary>
    public int DormantDays { get; set; } = 365;
    /// <summary>The step a round-figure pattern is read about: amounts that are exact multiples of it.</summary>
    public double RoundStep { get; set; } = 1000;
    /// <summary>At least this many round postings before the pattern is raised at all.</summary>
    public int RoundMin { get; set; } = 3;
    /// <summary>Delegation-of-authority limits tested for payments split to stay under them.</summary>
    public List<double> ApprovalLimits { get; set; } = new();
    /// <summary>How far below a limit still counts as being under it, as a percentage.</summary>
    public double ApprovalBandPct { get; set; } = 5;
    /// <summary>How many parties the concentration test lists either way.</summary>
    public int TopParties { get; set; } = 5;
    /// <summary>At or above this share of a side's turnover, a party is named by the concentration test.</summary>
    public double ConcentrationPct { get; set; } = 25;
    /// <summary>The payment period in days under s.15 of the MSMED Act 2006.</summary>
    public int MsmeDays { get; set; } = 45;
    /// <summary>The settings of the search for one liability recorded twice.</summary>
    public Duplicates.Options Dup { get; set; } = new();

    /// <summary>The thresholds as sentences for the manifest, one line each, followed by the duplicate search's own lines.</summary>
    public List<string> Lines()
    {
        var l = new List<string> {
            Performance > 0
                ? $"Performance materiality (SA 320): ₹{Performance:N0}, taken from the MATERIALITY tab."
                : "No performance materiality is set for this engagement, so the tests keyed to it did not run.",
            $"Two party names scoring {NameSimilarity:0.00} or more on Jaro-Winkler were put up as one party.",
            $"Two addresses sharing {AddressSimilarity:0.00} of their words — and not differing in PIN code " +
              $"— were put up as one address.",
            $"A party with no PAN was named where it was transacted with for ₹{NoPan:N0} or more " +
              $"(s.206AA: deduction at the higher of the specified rate or 20%, and the shortfall is the deductor's).",
            $"A party with one transaction only was named where it was ₹{SingleTransaction:N0} or more.",
            $"A quiet period of {DormantDays} days or more before a posting was treated as a reactivation.",
            $"{RoundMin} or more postings, every one an exact multiple of ₹{RoundStep:N0}, were raised as a " +
              $"round-figure pattern.",
            ApprovalLimits.Count > 0
                ? "Delegation-of-authority limits tested for splitting: " +
                  string.Join(", ", ApprovalLimits.Select(a => $"₹{a:N0}")) + $", each with a {ApprovalBandPct:0.#}% band below it."
                : "No delegation-of-authority limits were stated, so no test for payments split to stay within authority was run.",
            $"A party taking more than {ConcentrationPct:0.#}% of the year's purchases or sales was named, " +
              $"and the top {TopParties} were listed either way.",
            $"Micro and small enterprise dues were measured against the {MsmeDays}-day period in s.15 of " +
              $"the MSMED Act 2006."};
        // The duplicate search's caveats always come last.
        l.AddRange(Dup.Lines());
        return l;
    }
}
