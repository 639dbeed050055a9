/*
 * Drives a scrutiny run. It takes a daybook read, either by reading the workbook or from the
 * caller, builds the context with the client's format pack when one loads, and fills a manifest
 * describing the input. Families run in the order ScrutinyRules.Families gives. A rule whose data
 * needs are unmet is skipped with its reason recorded, and blocking items from Family A hold back
 * every later family. One sink is shared by all rules; its rule, notes and blocks are reset as the
 * run moves on, and the findings are sorted by severity and then by rule. CarryDispositions later
 * copies auditor decisions from an earlier result onto a fresh one by fingerprint.
 */
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The orchestrator.
///
/// Two entry points: a path, when there is one and the book has not been read yet;
/// or a read already taken.
/// </summary>
public static class ScrutinyRun
{
    /// <summary>Read the file, then run every applicable family. The common path.</summary>
    public static LedgerScrutiny Run(string path, ClientDocument doc, Engagement eng,
        ScrutinyThresholds? thresholds = null, string runBy = "", int sheetIndex = 0,
        IReadOnlyDictionary<string, int>? map = null, Action<string>? progress = null)
    {
        progress?.Invoke("Reading the daybook…");
        // Sheet index and column map pass straight to the reader; Rule then does all the scrutiny
        // work on the read.
        var read = DaybookReader.ReadWorkbook(path, sheetIndex, map);
        var result = Rule(read, doc, eng, thresholds, runBy, progress);

        // File facts are filled after Rule returns, because Rule works from a read alone and never
        // sees the path; HashOf is given the path, not the read.
        var fi = new FileInfo(path);
        result.Manifest.FileName = fi.Name;
        result.Manifest.Size     = fi.Length;
        result.Manifest.Sha256   = DaybookReader.HashOf(path);
        return result;
    }

    /// <summary>
    /// Run over a read already taken.
    ///
    /// <paramref name="alsoRelated"/> is passed through to the context.
    /// </summary>
    public static LedgerScrutiny Rule(DaybookReader.Read read, ClientDocument doc, Engagement eng,
        ScrutinyThresholds? thresholds = null, string runBy = "", Action<string>? progress = null,
        IEnumerable<string>? alsoRelated = null)
    {
        // Caller thresholds take precedence; otherwise the engagement's materiality figures are
        // used, or plain defaults.
        var t = thresholds ?? DefaultThresholds(eng);
        var (fyStart, fyEnd) = YearOf(eng, read);

        // The mapping, if the client has one.
        FinPack? pack = null;
        string? packPath = null;
        // A pack is sought only when both document and engagement are present. An
        // InvalidOperationException from Load is swallowed, leaving pack null so the run goes on;
        // any other exception from Load escapes Rule.
        if (doc is not null && eng is not null)
        {
            packPath = FinPack.PackFor(doc, eng, out _);
            if (packPath is not null)
            {
                try { pack = FinPack.Load(packPath); }
                catch (InvalidOperationException) { }
            }
        }

        // ── Before any rule runs ────────────────────────────────────────────
        var ctx = ScrutinyContext.Build(read, t, doc, eng, pack, fyStart, fyEnd, alsoRelated);
        // Value is the sum of all debits. First and last entries are empty strings when there are
        // no rows. RunAt is local time in sortable "s" form.
        var man = new ScrutinyManifest
        {
            Dialect     = read.Dialect,
            HeaderRow   = read.HeaderRow,
            LinesRead   = read.LinesRead,
            Vouchers    = ctx.Vouchers.Count,
            Unpaired    = ctx.Vouchers.Count(v => !v.Paired),
            LedgersSeen = ctx.LedgerNames.Count,
            LedgersGrouped = ctx.LedgerNames.Count(n => ctx.Led(n)?.Mapped == true),
            Value       = ctx.Rows.Sum(r => r.Debit),
            FirstEntry  = ctx.Rows.Count > 0 ? ctx.Rows.Min(r => r.Date).ToString("yyyy-MM-dd") : "",
            LastEntry   = ctx.Rows.Count > 0 ? ctx.Rows.Max(r => r.Date).ToString("yyyy-MM-dd") : "",
            DayFirst    = read.DayFirst,
            RunAt       = DateTime.Now.ToString("s"),
            RunBy       = runBy,
            Thresholds  = t.Lines(),
        };
        man.Notes.AddRange(read.Warnings);

        // This fires when grouping exists but no pack was found or loaded, so rules keyed on major
        // heads pass the Mapping check yet see no heads.
        if (ctx.HasMapping && ctx.Pack is null)
            man.Notes.Add("The trial balance is grouped, but no Schedule III / ICAI format pack is available for this engagement, so no " +
                          "ledger resolves to a major head. Every test keyed on a head — abnormal balances, wrong-direction movements, the " +
                          "cash-flow tags, the section-level analytics — ran and could see nothing. They found nothing because they could " +
                          "not look, not because there is nothing there. The tests keyed on the note line the auditor chose are unaffected.");

        if (read.TrailSource.Length > 0)
            man.Notes.Add($"The audit trail was taken from a second workbook, {read.TrailSource}, and " +
                          $"joined to the daybook on voucher number — {read.TrailMatched:N0} of {read.Rows.Count:N0} entries were matched. Family B ran on those entries and " +
                          "on no others.");

        // ── Run ─────────────────────────────────────────────────────────────
        var exceptions = new List<ScrutinyException>();
        // One sink serves every rule, capped at the manifest's limit; sink.Rule is reassigned
        // before each rule so its raises are attributed to it.
        var sink = new Sink(exceptions, man.Cap);

        // The flag is set only once Family A has finished, so it gates only the families that come
        // after A in Families.
        bool dtBroken = false;
        foreach (var family in ScrutinyRules.Families.Select(f => f.key))
        {
            // Family A decides whether the rest run at all. Those held back are on the
            // paper with the reason, so nobody reads silence as a clean book.
            if (family != "A" && dtBroken)
            {
                man.NotRun.Add("Family " + family + " was not run: the daybook does not tie (see the blocking items above). " +
                               "A finding drawn from a book that is not the audited one is not a finding.");
                continue;
            }

            var rules = ScrutinyRules.All.Where(r => r.Family == family);
            foreach (var rule in rules)
            {
                // Missing gives the first unmet need in its fixed order, so a rule lacking several
                // inputs records one reason.
                var missing = Missing(rule.Needs, ctx);
                if (missing is not null)
                {
                    man.NotRun.Add($"{rule.Id} — {rule.Title}: not run, {missing}.");
                    continue;
                }

                progress?.Invoke($"{rule.Id} — {rule.Title}");
                sink.Rule = rule;
                // A family is listed as run once at least one of its rules has started, even if
                // that rule then throws.
                if (!man.FamiliesRun.Contains(family))
                    man.FamiliesRun.Add(family);
                // A throwing rule is recorded and the loop moves on, so one failing rule does not
                // end the run.
                try { rule.Run(ctx, sink); }
                catch (Exception ex)
                {
                    man.NotRun.Add($"{rule.Id} — {rule.Title}: stopped on an error ({ex.GetType().Name}: {ex.Message}). Nothing from this rule is on the paper.");
                }
                // This is checked after every rule, using the sink's running counts.
                if (sink.Dropped > 0)
                    man.Notes.Add($"{rule.Id} raised {sink.Raised:N0} exceptions; the first {man.Cap:N0} are " +
                                  "kept and the rest are not. Narrow the threshold, or take the family to the workbook.");
            }

            // Notes are moved to the manifest and cleared each family, so no note is copied twice.
            man.Notes.AddRange(sink.Notes);
            sink.Notes.Clear();

            if (family == "A")
            {
                // The gate: blocking items from Family A hold back every later family.
                man.Blocking.AddRange(sink.Blocks);
                dtBroken = sink.Blocks.Count > 0;
            }
            // Blocks raised by any family other than A are cleared without being copied, so only
            // Family A's blocks reach the manifest.
            sink.Blocks.Clear();
        }

        return new LedgerScrutiny
        {
            Manifest   = man,
            Exceptions = exceptions
                .OrderBy(e => e.Severity switch { "high" => 0, "medium" => 1, _ => 2 })
                .ThenBy(e => e.Rule, StringComparer.Ordinal)
                .ToList(),
            Monthly = ctx.Monthly,
        };
    }

    /// <summary>
    /// Returns null when every flag in needs is met; otherwise it returns the reason text for the
    /// first unmet one.
    /// </summary>
    static string? Missing(Needs needs, ScrutinyContext c)
    {
        if (needs.HasFlag(Needs.Mapping)  && !c.HasMapping)
            return "the trial balance has not been grouped on the FINANCIALS tab, so no ledger has a major head";
        if (needs.HasFlag(Needs.Narration) && !c.HasNarration)
            return "the daybook carries no narration column";
        if (needs.HasFlag(Needs.Trail)    && !c.HasTrail)
            return "the daybook carries no record of who created each entry or when";
        if (needs.HasFlag(Needs.Prior)    && !c.HasPriorYear)
            return "there is no prior year for this client in this file";
        if (needs.HasFlag(Needs.Register) && !c.HasRelatedParties)
            return "the SA 550 related-party register is empty, and no related-party workbook was read";
        if (needs.HasFlag(Needs.Dues)     && !c.HasChallans)
            return "the statutory dues register is empty — run the challans tool first";
        // All is true on an empty list, so an export with no vouchers also fails the Paired need.
        if (needs.HasFlag(Needs.Paired)   && c.Vouchers.All(v => !v.Paired))
            return "no voucher in the export carries its other side, so nothing can be paired";
        if (needs.HasFlag(Needs.Caro)     && !c.CaroApplies)
            return "CARO 2020 does not apply to this engagement";
        if (needs.HasFlag(Needs.Gstin)    && !c.Read.Columns.ContainsKey("gstin"))
            return "the daybook carries no GSTIN column";
        return null;
    }

    /// <summary>
    /// The materiality set for this engagement is the default.
    /// Never silent: the manifest lists the figure used.
    /// </summary>
    public static ScrutinyThresholds DefaultThresholds(Engagement? eng)
    {
        var t = new ScrutinyThresholds();
        // Without an engagement, or without the materiality module, the bare defaults come back
        // unchanged.
        if (eng is null || !eng.Profile.Has(Mod.Materiality)) return t;

        var (pm, trivial) = (MaterialityCalc.Performance(eng), MaterialityCalc.Trivial(eng));
        t.Performance = (double)pm;
        t.Trivial     = (double)trivial;
        // Material follows Trivial when Trivial is positive and is zero otherwise.
        t.Material    = t.Trivial > 0 ? t.Trivial : 0;
        return t;
    }

    /// <summary>FY start and end — from the engagement, failing that from the date span of the file.</summary>
    public static (DateTime Start, DateTime End) YearOf(Engagement? eng, DaybookReader.Read read)
    {
        // The engagement's year is used only when both its start and its end resolve.
        if (eng is not null &&
            StatutoryCalendar.FyStart(eng.FinancialYear) is { } s &&
            StatutoryCalendar.FyEnd(eng.FinancialYear)   is { } e)
            return (s, e);

        var d = read.Rows.Count > 0 ? read.Rows.Min(r => r.Date) : DateTime.Today;
        // Falls back to an April–March year around the earliest entry. For example, 15 Feb 2024
        // has month 2 < 4, so y = 2023, giving 1 Apr 2023 to 31 Mar 2024. With no rows, today's
        // date is used.
        var y = d.Month >= 4 ? d.Year : d.Year - 1;
        return (new DateTime(y, 4, 1), new DateTime(y + 1, 3, 31));
    }

    /// <summary>
    /// The other half of a re-run: everything the auditor settled on the earlier run is
    /// carried onto the fresh one by what the exception said, not where it was.
    /// Matches on the fingerprint, so order and source-file path are both irrelevant.
    /// </summary>
    public static int CarryDispositions(LedgerScrutiny old, LedgerScrutiny fresh)
    {
        var prev = new Dictionary<string, ScrutinyException>();
        // Only settled exceptions carry over; when two share a fingerprint, TryAdd keeps the first
        // one met.
        foreach (var e in old.Exceptions.Where(e => e.Disposition != "open"))
            prev.TryAdd(e.Match, e);

        int carried = 0;
        foreach (var e in fresh.Exceptions)
        {
            // Every fresh exception with a matching fingerprint receives the same settlement and
            // is counted, so duplicates on the new run each count once.
            if (!prev.TryGetValue(e.Match, out var p)) continue;
            e.Disposition   = p.Disposition;
            e.Reason        = p.Reason;
            e.ClearedBy     = p.ClearedBy;
            e.ClearedAt     = p.ClearedAt;
            e.MisstatementId = p.MisstatementId;
            carried++;
        }
        return carried;
    }
}
