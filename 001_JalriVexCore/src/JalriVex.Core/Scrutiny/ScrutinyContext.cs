using JalriVex.Core;
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>The knobs the tests read. Kept in one place so the preview shows the same numbers the report prints.</summary>
public sealed class ScrutinyThresholds
{
    /// <summary>Performance materiality (SA 320) — from this engagement's MATERIALITY tab. 0 = none on file, which means every rule that needs it skips rather than guesses.</summary>
    public double Performance { get; set; }
    /// <summary>The clearly trivial amount (SA 450).</summary>
    public double Trivial { get; set; }

    /// <summary>A working bar for the rules whose work is not measured against a figure: the level above which a single entry is large enough to ask about. Statutory figures (CashPaymentLimit and the rest) are never derived from this — they are the law's own.</summary>
    public double Material { get; set; }
    public int BackDatedDays { get; set; } = 7;
    public int ReversalDays { get; set; } = 7;
    public int NearDuplicateDays { get; set; } = 3;
    public int RepeatedAmountTimes { get; set; } = 5;
    /// <summary>
    /// Hours on a 24-hour clock; the report prints them as 07:00 to 21:00.
    /// </summary>
    public int BusinessHourStart { get; set; } = 7;
    public int BusinessHourEnd { get; set; } = 21;
    /// <summary>
    /// The report pairs this figure with the rule that the amount ends in at least three zeros.
    /// </summary>
    public double RoundSum { get; set; } = 100000;
    public int CompoundLegs { get; set; } = 8;
    public double OutlierMultiple { get; set; } = 10;
    public int DormantMonths { get; set; } = 11;
    public int TopParties { get; set; } = 5;

    /// <summary>
    /// Whole percent: 25 means 25%.
    /// </summary>
    public double YoyDriftPct { get; set; } = 25;
    public double MarchSpikeMultiple { get; set; } = 2;

    /// <summary>Repairs above this are treated as a capitalisation question.</summary>
    public double CapitalisationLimit { get; set; } = 50000;
    /// <summary>Cash on hand is queried above this on any day.</summary>
    public double CashCeiling { get; set; } = 200000;

    /// <summary>SA 240 para A44 — keywords that deserve a look in the narration.</summary>
    public List<string> Keywords { get; set; } = new()
    {
        "suspense", "difference", "temporary", "provisional", "adjustment",
        "as per", "balance written off", "w/off", "written off", "reversal", "correction",
        "personal", "gift", "penalty", "fine", "donation", "advance", "imprest", "cash paid", "self"
    };

    /// <summary>Fixed national holidays as MM-dd; Sundays count as holidays too (see IsHoliday).</summary>
    public List<string> Holidays { get; set; } = new() { "01-26", "08-15", "10-02" };
    /// <summary>
    /// A burst is strictly more than this many vouchers in one minute. The smallest count that
    /// qualifies is BulkMinVouchers.
    /// </summary>
    public int BurstPerMinute { get; set; } = 20;
    /// <summary>The fewest vouchers in one minute that make a burst: more than <see cref="BurstPerMinute"/>.</summary>
    public int BulkMinVouchers => BurstPerMinute + 1;
    public int RareUserEntries { get; set; } = 5;

    /// <summary>A Sunday or one of the fixed holidays.</summary>
    public bool IsHoliday(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday || Holidays.Contains(d.ToString("MM-dd"));

    /// <summary>s.269SS / 269T — a loan or deposit taken or repaid in cash at or above this.</summary>
    public static double LoanCashLimit => 20000;
    /// <summary>The thresholds as printed in the report and the preview.</summary>
    public List<string> Lines() => new()
    {
        Performance > 0 ? $"Performance materiality (SA 320, from the MATERIALITY tab): {Performance:N0}" : "Performance materiality: not determined on this engagement — every rule sized against it was not run.",
        $"\"Material\" for a rule with no statutory figure of its own: {Material:N0}",
        $"Round-sum entry: {RoundSum:N0} and above, ending in at least three zeros",
        $"Back-dated entry: created more than {BackDatedDays} day(s) after the voucher date",
        $"Reversal / near-duplicate window: {ReversalDays} and {NearDuplicateDays} day(s)",
        $"Business hours: {BusinessHourStart:00}:00 to {BusinessHourEnd:00}:00",
        $"Bulk-posting burst: more than {BurstPerMinute} vouchers created in one minute",
        $"A rarely-used login: fewer than {RareUserEntries} entries in the year",
        $"Compound entry: more than {CompoundLegs} ledgers in one voucher",
        $"Outlier: more than {OutlierMultiple:N0}x the median entry of its own ledger",
        $"Repairs treated as a capitalisation question above: {CapitalisationLimit:N0}",
        $"Cash on hand queried above: {CashCeiling:N0} on any day",
        $"Dormant ledger: no movement for {DormantMonths} month(s), then a material entry",
        $"Year-on-year drift queried beyond: {YoyDriftPct:N0}%",
        $"March spike: a month more than {MarchSpikeMultiple:N1}x the other eleven",
        $"s.40A(3) cash payment: 10,000 in a day to one person (35,000 to a transporter) — the Act",
        $"s.269ST cash receipt: 2,00,000 — the Act",
        $"s.269SS / 269T loan or deposit in cash: 20,000 — the Act",
        $"s.43B(h) / MSMED s.15: {MsmeDays} days — the Act",
        $"TDS section thresholds: {string.Join(", ", TdsSections.Select(t => $"{t.section} {t.threshold:N0}"))} — the Finance Act in force",
    };

    /// <summary>s.43B(h) / MSMED s.15 — the days within which a micro or small enterprise must be paid.</summary>
    public int MsmeDays { get; set; } = 45;

    /// <summary>s.40A(3) — the limit for a cash payment to one person in a day.</summary>
    public static double CashPaymentLimit => 10000;
    /// <summary>s.40A(3) — the higher limit for a cash payment to a transporter.</summary>
    public static double CashPaymentTransporter => 35000;
    /// <summary>s.269ST — you may not RECEIVE cash of 2,00,000 or more from any one person in a day, in respect of any one transaction, or in respect of transactions in relation to one event or occasion.</summary>
    public static double CashReceiptLimit => 200000;
    /// <summary>The TDS section a payment to a ledger would attract, with the words that point a ledger to it.</summary>
    public static readonly (string section, string ledgerHint, double threshold, string[] words)[] TdsSections =
    {
        ("194C", "payments to contractors", 100000, new[] { "Contract", "Job Work", "Labour", "Transport", "Freight", "Carriage", "Sub-contract" }),
        ("194J", "fees for professional or technical services", 30000, new[] { "Legal and Professional Charges", "Professional", "Consultancy", "Technical", "Payments to Auditors", "Audit Fees" }),
        ("194I", "rent", 240000, new[] { "Rent", "Lease Rent", "Hire Charges" }),
        ("194H", "commission or brokerage", 15000, new[] { "Commission and Brokerage", "Commission", "Brokerage" }),
        ("194A", "interest other than on securities", 40000, new[] { "Interest Expense", "Interest on Loans", "Interest Others", "Finance Costs" }),
        ("194Q", "purchase of goods", 5000000, new[] { "Purchases", "Purchase of Goods", "Cost of Materials Consumed" }),
    };
}

/// <summary>
/// Everything the tests share, built once. Most tests need the daybook alone; the ones that reason about
/// a ledger's nature need the mapping; the ones that reason about "might have known", about context, or
/// about what related the ledgers to each other need that too — and each test checks for what it needs and
/// falls quiet without it, the same way an engagement with nothing mapped still gets the daybook read.
/// </summary>
public sealed class ScrutinyContext
{
    public required List<DayRow> Rows { get; init; }
    public required List<Voucher> Vouchers { get; init; }
    public required ScrutinyThresholds T { get; init; }
    public required DaybookReader.Read Read { get; init; }
    public ClientDocument Doc { get; init; }
    public Engagement Eng { get; init; }
    public FinPack Pack { get; init; }
    public DateTime FyStart { get; init; }
    public DateTime FyEnd { get; init; }

    public Dictionary<string, FinLedger> Ledgers { get; } = new();
    public Dictionary<string, FinHead> Heads { get; } = new();

    /// <summary>
    /// Filled in Build, ordered by ledger then month.
    /// </summary>
    public List<ScrutinyMonth> Monthly { get; } = new();
    public Dictionary<string, Voucher> ByKey { get; } = new();
    public List<string> LedgerNames { get; } = new();
    public Dictionary<string, double> Movement { get; } = new();
    public Dictionary<string, double> MovementInYear { get; } = new();
    public Dictionary<string, int> Counts { get; } = new();
    public Dictionary<string, string> AsWritten { get; } = new();
    /// <summary>
    /// This finds a voucher only when its Key has this same type|number|date shape. Otherwise it
    /// returns null.
    /// </summary>
    public Voucher VoucherOf(DayRow r) => ByKey.GetValueOrDefault($"{r.VoucherType}|{r.VoucherNo}|{r.Date:yyyy-MM-dd}");
    /// <summary>True when the engagement has mapped ledgers.</summary>
    public bool HasMapping => Ledgers.Count > 0;
    /// <summary>
    /// Set only in Build.
    /// </summary>
    public bool HasTrail { get; private set; }
    public bool HasNarration { get; private set; }
    public bool HasPriorYear { get; private set; }
    public bool HasRelatedParties => RelatedNames.Count > 0;
    /// <summary>
    /// With no engagement the comparison is on null and gives false.
    /// </summary>
    public bool HasChallans => Eng?.Challans.Count > 0;

    /// <summary>
    /// When there is no engagement, this short-circuits to false before CaroNa is read.
    /// </summary>
    public bool CaroApplies => (Eng?.Profile.Has(Mod.Caro) ?? false) && !Eng.CaroNa;
    /// <summary>"Related" for this engagement's own purposes — the related-party register, plus any other names a test has been handed.</summary>
    public HashSet<string> RelatedNames { get; } = new();

    /// <summary>The engagement's mapped ledger for a daybook ledger name; null when it isn't mapped.</summary>
    public FinLedger Led(string name) => Ledgers.GetValueOrDefault(FinGrouping.NormLedger(name ?? ""));
    public FinLedger Led(DayRow r) => Led(r.Ledger);
    /// <summary>The head this engagement put a ledger under; "" when there's no mapping or no head.</summary>
    public string HeadOf(string ledger) => Led(ledger)?.Head ?? "";
    public string H(string ledger) => HeadOf(ledger);
    public string LineOf(string ledger) => Led(ledger)?.Line ?? "";
    /// <summary>
    /// Returns null when the ledger is unmapped, has no head, or names a head the pack does not
    /// hold.
    /// </summary>
    public FinHead HeadRec(string ledger)
    {
        var l = Led(ledger);
        return string.IsNullOrEmpty(l?.Head) ? null : Heads.GetValueOrDefault(l.Head);
    }
    /// <summary>
    /// 0 when the head record is not found.
    /// </summary>
    public int SignOf(string ledger) => HeadRec(ledger)?.Sign ?? 0;
    public string StatementOf(string ledger) => HeadRec(ledger)?.Statement ?? "";
    public string SectionOf(string ledger) => HeadRec(ledger)?.Section ?? "";

    /// <summary>Revenue on the trial balance this year and last, as positive figures.</summary>
    public double Revenue => -(Eng?.FinLedgers.Where(ScrutinyRules.IsRevenue).Sum(l => l.Signed) ?? 0);
    /// <summary>
    /// A ledger with no prior-year figure adds 0.
    /// </summary>
    public double PriorRevenue => -(Eng?.FinLedgers.Where(ScrutinyRules.IsRevenue).Sum(l => l.Py ?? 0) ?? 0);

    /// <summary>
    /// "" when the ledger is unmapped or there is no pack.
    /// </summary>
    public string CfsOf(string ledger)
    {
        var l = Led(ledger);
        return l == null || Pack == null ? "" : Pack.CfsFor(l.Head, l.Line, l.Cfs);
    }

    /// <summary>Whether the ledger's mapped head contains any of the words. An unmapped ledger never matches.</summary>
    public bool HeadIs(string ledger, params string[] words)
    {
        var h = HeadOf(ledger);
        return h.Length > 0 && words.Any(w => h.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether the ledger's mapped line contains any of the words. An unmapped ledger never matches.</summary>
    public bool LineIs(string ledger, params string[] words)
    {
        var l = LineOf(ledger);
        return l.Length > 0 && words.Any(w => l.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unmapped ledgers never match. Any unless word on the line vetoes the match, even when a
    /// wanted word is also present.
    /// </summary>
    public bool LineIsNot(string ledger, string[] unless, params string[] words)
    {
        var l = LineOf(ledger);
        if (l.Length == 0) return false;
        if (unless.Any(u => l.Contains(u, StringComparison.OrdinalIgnoreCase))) return false;
        return words.Any(w => l.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A ledger's nature: its mapped line first, then the daybook name itself.</summary>
    public bool Tagged(string ledger, params string[] words)
        => LineIs(ledger, words) || words.Any(w => (ledger ?? "").Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The unless words are checked only against a mapped line. An unmapped ledger falls back to a
    /// plain name match in Tagged, with no veto.
    /// </summary>
    public bool TaggedNot(string ledger, string[] unless, params string[] words)
    {
        var l = LineOf(ledger);
        if (l.Length > 0 && unless.Any(u => l.Contains(u, StringComparison.OrdinalIgnoreCase))) return false;
        return Tagged(ledger, words);
    }

    /// <summary>Cash on hand — the "Cash on Hand" line, or a "cash" cash-flow tag under a Cash head.</summary>
    public bool IsCash(string ledger) => LineIs(ledger, "Cash on Hand") || (CfsOf(ledger) == "cash" && HeadIs(ledger, "Cash"));
    /// <summary>
    /// Narrower than IsCash, since it checks the line alone with no cash-flow fallback. IsBank uses
    /// it so a Cash on Hand line is never also a bank.
    /// </summary>
    public bool IsCashOnHand(string ledger) => LineIs(ledger, "Cash on Hand");

    /// <summary>A bank account, from the engagement's own line.</summary>
    public bool IsBank(string ledger) => LineIs(ledger, "Balances with Banks", "Bank", "Current Account", "Deposit Account") && !IsCashOnHand(ledger);

    public IEnumerable<Voucher> Journals => Vouchers.Where(v => VoucherTypes.IsJournal(v.Type));
    public IEnumerable<Voucher> Paired => Vouchers.Where(v => v.Paired);

    /// <summary>The legs of a voucher whose mapped head contains any of the words.</summary>
    public IEnumerable<DayRow> LegsUnder(Voucher v, params string[] headWords) => v.Legs.Where(l => HeadIs(l.Ledger, headWords));
    /// <summary>
    /// Legs on unmapped ledgers never count.
    /// </summary>
    public bool Touches(Voucher v, params string[] headWords) => LegsUnder(v, headWords).Any();
    /// <summary>Whether a date falls in the last n days of the year.</summary>
    public bool InLastDays(DateTime d, int n) => d > FyEnd.AddDays(-n) && d <= FyEnd;
    /// <summary>
    /// Both ends are included.
    /// </summary>
    public bool InYear(DateTime d) => d >= FyStart && d <= FyEnd;

    /// <summary>Whether an amount reaches the material bar; with no bar set, every amount does.</summary>
    public bool Worth(double amount) => T.Material <= 0 || Math.Abs(amount) >= T.Material;

    public static ScrutinyContext Build(DaybookReader.Read read, ScrutinyThresholds t, ClientDocument doc,
        Engagement eng, FinPack pack, DateTime fyStart, DateTime fyEnd, IEnumerable<string> alsoRelated = null)
    {
        // Vouchers are produced once here, and ByKey and every test share these same instances.
        var ctx = new ScrutinyContext { Rows = read.Rows, Vouchers = read.Vouchers(), T = t, Read = read,
            Doc = doc, Eng = eng, Pack = pack, FyStart = fyStart, FyEnd = fyEnd };
        // Keyed by the same normalised name that Led looks up. If two ledgers normalise alike, the
        // later one replaces the earlier.
        if (eng != null) foreach (var l in eng.FinLedgers) ctx.Ledgers[FinGrouping.NormLedger(l.Name)] = l;
        if (pack != null) foreach (var h in pack.Heads) ctx.Heads[h.Name] = h;

        // One row with a modification time or text is enough to treat the whole daybook as having
        // an edit trail.
        ctx.HasTrail = read.Rows.Any(r => r.LastModified.HasValue || r.LastModifiedText != "");
        ctx.HasNarration = read.Columns.ContainsKey("narration");
        // A prior year counts as present only if at least one ledger has a non-zero opening or
        // closing prior-year figure. All zeros mean none.
        ctx.HasPriorYear = eng != null && eng.FinLedgers.Any(l => l.OpeningPy != 0 || l.ClosingPy != 0);

        // Names are normalised the same way as ledgers, so they can be compared with a normalised
        // ledger key. Empty names are skipped.
        if (eng != null) foreach (var p in eng.RelatedParties) if (p.Name.Length > 0) ctx.RelatedNames.Add(FinGrouping.NormLedger(p.Name));
        foreach (var n in alsoRelated ?? Enumerable.Empty<string>()) if (n.Length > 0) ctx.RelatedNames.Add(FinGrouping.NormLedger(n));

        // A later voucher with the same Key replaces an earlier one in ByKey.
        foreach (var v in ctx.Vouchers) ctx.ByKey[v.Key] = v;

        // Keyed by normalised ledger and month.
        var monthly = new Dictionary<(string, string), ScrutinyMonth>();
        foreach (var r in read.Rows)
        {
            var key = FinGrouping.NormLedger(r.Ledger);
            // Movement totals every row read, including rows dated outside FyStart to FyEnd.
            // MovementInYear totals only rows inside those dates.
            ctx.Movement[key] = ctx.Movement.GetValueOrDefault(key) + r.Amount;
            if (ctx.InYear(r.Date)) ctx.MovementInYear[key] = ctx.MovementInYear.GetValueOrDefault(key) + r.Amount;
            ctx.Counts[key] = ctx.Counts.GetValueOrDefault(key) + 1;
            // The first spelling seen for a normalised name is kept, and LedgerNames gets one
            // entry per ledger, in the order of first appearance.
            if (!ctx.AsWritten.ContainsKey(key)) { ctx.AsWritten[key] = r.Ledger; ctx.LedgerNames.Add(r.Ledger); }

            // Months are keyed by the normalised name, so rows spelt differently for one ledger
            // fall into the same month. Rows outside the year still get their own months.
            var mk = (key, r.Date.ToString("yyyy-MM"));
            if (!monthly.TryGetValue(mk, out var m)) monthly[mk] = m = new ScrutinyMonth { Ledger = r.Ledger, Month = mk.Item2 };
            m.Debit += r.Debit; m.Credit += r.Credit; m.Count++;
        }
        // Sorts by the spelling each month took from its first row, then by month; "yyyy-MM" sorts
        // as text in calendar order, so "2024-03" comes before "2024-11".
        ctx.Monthly.AddRange(monthly.Values.OrderBy(m => m.Ledger).ThenBy(m => m.Month));
        return ctx;
    }
}
