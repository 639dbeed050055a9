using System.Text.RegularExpressions;

namespace JalriVex.Core.Fjt;

/// <summary>
/// Finds duplicate and recurring vouchers in the preloaded transactions.
/// </summary>
/// <remarks>
/// The useful sweep is cross-party rather than in-party. A person occasionally
/// keys an invoice against the wrong ledger or spells a vendor differently, and
/// the payment then sits against a creditor that has no such bill — an
/// advance, or a duplicate that nobody will ever chase, because the real
/// payment went to a different name. Matching on invoice number and amount
/// across parties, with no required link between them, is what finds that.
/// </remarks>
public static class Duplicates
{
    /// <summary>Characters every wrapper agrees do not distinguish invoice numbers.</summary>
    private static readonly Regex NotAlnum = new(@"[^A-Z0-9]", RegexOptions.Compiled);

    /// <summary>Zeros standing alone or after a separator carry no meaning of their own.</summary>
    private static readonly Regex LeadingZeros = new(@"(?<!\d)0+(\d)", RegexOptions.Compiled);

    /// <summary>
    /// The glyphs that read identically to a shaky scan.
    /// </summary>
    private static readonly Dictionary<char, char> Confusable = new()
    {
        ['O'] = '0', ['I'] = '1', ['L'] = '1', ['S'] = '5', ['B'] = '8', ['Z'] = '2', ['G'] = '6',
    };

    /// <summary>
    /// Applied while separators are still in place, so zeros after a separator count as leading:
    /// "12-007" becomes "12-7" and then "127", where stripping separators first would leave "12007"
    /// untouched.
    /// </summary>
    private static readonly Regex ZeroPadding = new(@"(?<!\d)0+(\d)", RegexOptions.Compiled);

    /// <summary>
    /// Treated as a signal, not an automatic exclusion — a sales adjustment to
    /// the same party and amount is usually a legitimate second entry, but it
    /// is also exactly how an invoice gets booked twice by one hand.
    /// </summary>
    public static readonly Regex NoteWords = new(
        @"debit note|credit note|\bdr\.? ?note|\bcr\.? ?note|adjust|knock ?off|knocked off|set ?off|advance adj|part payment|on account",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The strategies and what each one is known to catch, for the report to say.</summary>
    public static readonly (string Key, string Catches, int Weight)[] Strategies =
    {
        ("exact", "the same party, the same invoice number and the same amount", 95),
        ("fuzzy", "the same party and amount, with invoice numbers differing only in formatting — leading zeros, separators, O for 0, I for 1, S for 5, or a revision suffix", 88),
        ("cross", "the same invoice number and amount booked against two parties with different PANs", 85),
        ("tolerance", "the same party and invoice number, with the amounts apart but within tolerance — the shape of one booked gross and one net of tax deducted", 76),
        ("amount", "the same party and the same amount, under different invoice numbers", 68),
        ("transposed", "the same party, and the two amounts are digit transpositions of each other", 58),
    };

    /// <summary>
    /// ToDictionary throws on a repeated key when the type initialises, so every Key in Strategies
    /// must be unique.
    /// </summary>
    private static readonly Dictionary<string, (string Catches, int Weight)> Strat =
        Strategies.ToDictionary(s => s.Key, s => (s.Catches, s.Weight));

    /// <summary>Knobs the caller can turn, defaulting to the conservative setting.</summary>
    public sealed class Options
    {
        /// <summary>
        /// A percentage of the larger of the two amounts, not of their average.
        /// </summary>
        public double TolerancePct { get; set; } = 12.0;
        public bool SameFinancialYear { get; set; } = true;
        /// <summary>
        /// A gap above NearDays but not above FarDays leaves confidence unchanged.
        /// </summary>
        public int NearDays { get; set; } = 30;
        public int FarDays { get; set; } = 180;
        /// <summary>
        /// Compared after the score is clamped to 3..99, so a value of 3 or less admits every
        /// scored pair.
        /// </summary>
        public int MinConfidence { get; set; } = 25;
        /// <summary>
        /// Applies only to the exact-amount sweep; the other sweeps are bounded only by the
        /// 400-posting limit in PairsIn.
        /// </summary>
        public int GroupCap { get; set; } = 60;
        /// <summary>
        /// The monthly-spread fallback in Recurring needs one posting more than this.
        /// </summary>
        public int RecurringMin { get; set; } = 3;

        /// <summary>
        /// Amounts below this are left out of the pairwise match. Small-value
        /// invoices are numerous and genuinely repetitive — the same small
        /// amount against the same supplier every month — and pairing them all
        /// off reports thousands of "duplicates" that are ordinary business.
        /// Zero keeps everything.
        /// </summary>
        public double Floor { get; set; }

        /// <summary>
        /// The caveats the report must carry when this run was made.
        /// </summary>
        public IEnumerable<string> Lines()
        {
            // A zero Floor still drops amounts under one paisa, so the caveat is only owed when a
            // real floor was set.
            if (Floor > 0)
                yield return $"Postings below ₹{Floor:N0} were not searched.";
            yield return $"Two amounts within {TolerancePct:0.#}% of each other were treated as one " +
                         "invoice booked twice.";
            yield return SameFinancialYear
                ? "Matching was scoped within one financial year, because GST invoice series restart on 1 April and " +
                  "the same number recurring in the next year is normal."
                : "Matching ran across financial years, so an invoice series that restarts on 1 April will produce " +
                  "pairs that are not duplicates.";
            yield return $"Postings up to {NearDays} days apart were weighed up, and more than {FarDays} days apart weighed down.";
            yield return $"Pairs scoring under {MinConfidence} were not reported.";
            yield return $"More than {GroupCap} postings of one amount to one party were reported as a " +
                         "pattern rather than paired off individually.";
        }
    }

    /// <summary>
    /// Finds duplicate pairs and recurring patterns across the given postings.
    /// </summary>
    /// <remarks>
    /// Pairwise comparison is quadratic, so the number of postings of one exact
    /// amount to one party has to be bounded before that happens. Above
    /// <see cref="Options.GroupCap"/> such a group is reported as one cluster
    /// rather than paired off posting by posting.
    /// </remarks>
    public static DupResult Find(IReadOnlyList<PartyItem> items, Options opt)
    {
        // Offsets are never paired, but they are still counted, and SideCounts later uses them to
        // lower booking pairs.
        var live = items.Where(i => i.Side != "offset" && Math.Abs(i.Amount) >= Math.Max(0.01, opt.Floor)).ToList();
        var result = new DupResult
        {
            Bookings = live.Count(i => i.Side == "booking"),
            Settlements = live.Count(i => i.Side == "settlement"),
            Offsets = items.Count(i => i.Side == "offset"),
            Parties = live.Select(i => i.PartyKey).Distinct().Count(),
        };
        // The counts are still returned, so an empty or one-posting run reports its totals.
        if (live.Count < 2) return result;

        // A pair reached by more than one strategy is recorded once,
        // with every rule that raised it, not once for each.
        var hits = new Dictionary<(int A, int B), HashSet<string>>();
        // With the year switched off this is the same for every posting, so the year drops out of
        // every bucket key.
        string FyKey(PartyItem i) => opt.SameFinancialYear ? i.Fy : "";

        // Buckets hold indexes into live in ascending order; a null key leaves the posting out of
        // that sweep.
        Dictionary<string, List<int>> Bucket(Func<PartyItem, string?> key)
        {
            var g = new Dictionary<string, List<int>>();
            for (var ix = 0; ix < live.Count; ix++)
            {
                var k = key(live[ix]);
                if (k is null) continue;
                if (!g.TryGetValue(k, out var l)) g[k] = l = new();
                l.Add(ix);
            }
            return g;
        }

        void Add(int i, int j, string strategy)
        {
            // An ordered key, so (i, j) and (j, i) from different sweeps land in one entry.
            var key = i < j ? (i, j) : (j, i);
            if (!hits.TryGetValue(key, out var s)) hits[key] = s = new();
            s.Add(strategy);
        }

        static IEnumerable<(int, int)> PairsIn(List<int> g)
        {
            // A group above 400 yields no pairs at all; 400 postings already give 400·399/2 =
            // 79,800 pairs.
            if (g.Count < 2 || g.Count > 400) yield break;
            for (var a = 0; a < g.Count; a++)
                for (var b = a + 1; b < g.Count; b++)
                    yield return (g[a], g[b]);
        }

        // ---- exact invoice, exact amount, same party ------------------------
        foreach (var (_, g) in Bucket(i => $"{i.Side}|{FyKey(i)}|{i.PartyKey}|{i.Paise}"))
        {
            if (g.Count > opt.GroupCap)
            {
                var first = live[g[0]];
                result.Clusters.Add(new DupCluster(first.Label, first.Side, first.Amount, g.Count,
                    $"{g.Count:N0} postings of one amount to one party is too many to pair off — " +
                    "there are more combinations than there are entries, and every one of them would be noise. " +
                    "Examine the pattern as a whole."));
                continue;
            }
            // The pair is "exact" only when both postings carry the same non-empty invoice number;
            // otherwise the amount alone matched.
            foreach (var (a, b) in PairsIn(g))
                Add(a, b, live[a].InvoiceNorm.Length > 0 && live[a].InvoiceNorm == live[b].InvoiceNorm
                    ? "exact" : "amount");
        }

        // ---- same invoice, same amount, different party ---------------------
        // The hardest one to see and the most valuable: payment against a
        // creditor that has no such bill, or the same bill recorded twice under
        // two spellings of the vendor.
        foreach (var (_, g) in Bucket(i => i.InvoiceNorm.Length == 0 ? null
            : $"{i.Side}|{FyKey(i)}|{i.InvoiceNorm}|{i.Paise}"))
        {
            // Same-party pairs in this bucket were already raised by the exact sweep.
            foreach (var (a, b) in PairsIn(g))
                if (live[a].PartyKey != live[b].PartyKey) Add(a, b, "cross");
        }

        // ---- fuzzy invoice, exact amount, same party ------------------------
        foreach (var (_, g) in Bucket(i => i.InvoiceFuzzy.Length == 0 ? null
            : $"{i.Side}|{FyKey(i)}|{i.PartyKey}|{i.InvoiceFuzzy}|{i.Paise}"))
        {
            // Equal normalised numbers were already raised as exact, so fuzzy only adds pairs that
            // normalisation alone would miss.
            foreach (var (a, b) in PairsIn(g))
                if (live[a].InvoiceNorm != live[b].InvoiceNorm) Add(a, b, "fuzzy");
        }

        // ---- tolerance: a gross booking and the net of tax deducted ---------
        var tol = opt.TolerancePct / 100.0;
        // The amount is left out of this key so differing amounts can meet.
        foreach (var (_, g) in Bucket(i => i.InvoiceFuzzy.Length == 0 ? null
            : $"{i.Side}|{FyKey(i)}|{i.PartyKey}|{i.InvoiceFuzzy}"))
        {
            foreach (var (a, b) in PairsIn(g))
            {
                var x = live[a].Amount; var y = live[b].Amount;
                // Equal amounts belong to the exact and fuzzy sweeps.
                if (x == y) continue;
                // With 12%, 1,00,000 and 90,000 differ by 10,000, within 12,000, so they match;
                // 1,00,000 and 85,000 do not.
                if (Math.Abs(x - y) <= tol * Math.Max(x, y)) Add(a, b, "tolerance");
            }
        }

        // ---- same party, amounts that are digit transpositions --------------
        var trans = Bucket(i => $"{i.Side}|{FyKey(i)}|{i.PartyKey}|{(long)Math.Round(i.Amount)}");
        // Transpositions are looked up against whole-rupee keys, so paise play no part in this
        // match.
        for (var ix = 0; ix < live.Count; ix++)
        {
            foreach (var t in Transpositions(live[ix].Amount))
            {
                if (!trans.TryGetValue($"{live[ix].Side}|{FyKey(live[ix])}|{live[ix].PartyKey}|{t}", out var g)) continue;
                // When both postings transpose into each other the pair is reached twice and
                // merges in the set.
                foreach (var j in g) if (ix != j) Add(ix, j, "transposed");
            }
        }

        // ---- recurring: the same amount to the same party every month -------
        // This is not a duplicate to remove. It is a charge that recurs, and a
        // person acting on it would cancel a tenancy. It lowers confidence and
        // is named in the report so nobody has to guess.
        var recurring = Recurring(items, opt.RecurringMin);
        // Counted over every item, including offsets and postings below the floor, and without
        // regard to year.
        var counts = SideCounts(items);

        // Patterns are keyed by what was repeated — side, party, amount — and the
        // member count is total, so nothing here consults the pair being
        // examined.
        var patterns = new Dictionary<string, PatternSoFar>();

        foreach (var ((a, b), how) in hits)
        {
            var x = live[a]; var y = live[b];
            if (x.Line == y.Line) continue;

            var rkey = $"{x.Side}|{x.PartyKey}|{x.Paise}";
            // The recurring key has no year in it, so a charge repeating across years withholds
            // pairs even when matching is year-scoped.
            if (x.Paise == y.Paise && recurring.TryGetValue(rkey, out var gap))
            {
                // The first pair seen supplies the posting that represents the pattern.
                var p = patterns.GetValueOrDefault(rkey, new PatternSoFar(x, gap, 0));
                patterns[rkey] = p with { Pairs = p.Pairs + 1 };
                continue;
            }

            // The score starts from the strongest rule that raised the pair.
            var confidence = how.Select(s => Strat[s].Weight).Max();
            var reasons = how.OrderByDescending(s => Strat[s].Weight).Select(s => Strat[s].Catches).ToList();
            var notes = new List<string>();

            // For example, fuzzy (88) and amount (68) together score 88 + 8 = 96.
            if (how.Count > 1) { confidence += 8; notes.Add($"raised independently by {how.Count} match rules"); }

            var gapDays = Math.Abs((x.Date - y.Date).Days);
            if (gapDays <= opt.NearDays) { confidence += 5; notes.Add($"only {gapDays} day(s) apart"); }
            else if (gapDays > opt.FarDays) { confidence -= 10; notes.Add($"{gapDays} days apart, which is a long gap for one liability paid twice"); }

            // Placed after the date adjustments, but the continue discards them.
            if (x.VoucherType == y.VoucherType && x.VoucherNo == y.VoucherNo && x.Date == y.Date)
            {
                // Two legs of one voucher are one entry, however they were
                // counted earlier — never offered as a duplicate of themselves.
                continue;
            }

            // Both adjustments need the two amounts equal to the paisa, because the counts are
            // keyed on paise.
            if (x.Paise == y.Paise && counts.TryGetValue($"{x.PartyKey}|{x.Paise}", out var sc))
            {
                // With 2 bookings and 2 settlements of one amount, each settlement has a booking
                // to answer it.
                if (x.Side == "settlement" && sc.Bookings >= sc.Settlements)
                {
                    confidence -= 30;
                    notes.Add($"SUPPRESSED — {sc.Bookings} booking(s) of this amount stand against " +
                              $"{sc.Settlements} settlement(s) of it, so the settlements are accounted for");
                }
                else if (x.Side == "booking" && sc.Offsets > 0)
                {
                    confidence -= 30;
                    notes.Add($"SUPPRESSED — {sc.Offsets} debit note, credit note or adjustment of this " +
                              "amount exists for this party");
                }
            }

            var narr = (x.Narration + " " + y.Narration).Trim();
            if (NoteWords.IsMatch(narr)) { confidence -= 12; notes.Add("the narration describes an adjustment rather than a fresh liability"); }

            if (x.InvoiceNorm.Length == 0 && y.InvoiceNorm.Length == 0)
            { confidence -= 8; notes.Add("neither posting carries an invoice number, so only the amount matched"); }

            // Clamped before the threshold: 95 + 8 + 5 = 108 is stored as 99.
            confidence = Math.Clamp(confidence, 3, 99);
            // A "SUPPRESSED" pair is lowered, not removed: exact at 95 − 30 = 65 still clears the
            // default 25.
            if (confidence < opt.MinConfidence) continue;

            // The smaller amount is recorded, so a tolerance pair counts only the part common to
            // both postings.
            result.Pairs.Add(new DupPair(x, y, confidence, x.Side, reasons, notes, gapDays, Math.Round(Math.Min(x.Amount, y.Amount), 2)));
        }

        // Highest confidence first; ties go to the larger amount.
        result.Pairs.Sort((p, q) => p.Confidence == q.Confidence ? q.Amount.CompareTo(p.Amount) : q.Confidence.CompareTo(p.Confidence));
        // Members are counted over all items, so postings below the floor and from other years are
        // included.
        result.Patterns.AddRange(patterns.Values.Select(p => new DupPattern(p.It.Label, p.It.Side, p.It.Amount,
                items.Count(x => x.Side == p.It.Side && x.PartyKey == p.It.PartyKey && x.Paise == p.It.Paise),
                p.Pairs, p.Note))
            .OrderByDescending(p => p.PairsWithheld));
        result.Clusters.Sort((a, b) => b.Postings.CompareTo(a.Postings));

        // Only pairs whose Band is not "Low" count, each adding its smaller amount.
        result.SettlementExposure = Math.Round(result.Pairs.Where(p => p.Side == "settlement" && p.Band != "Low").Sum(p => p.Amount), 2);
        result.BookingExposure = Math.Round(result.Pairs.Where(p => p.Side == "booking" && p.Band != "Low").Sum(p => p.Amount), 2);
        return result;
    }

    /// <summary>
    /// Charges that repeat the same amount at the same party across months or
    /// years. Found up front so that pairwise matching can withhold its own
    /// guesses about them rather than leaving a reader to work out why a
    /// standing charge appeared as a duplicate forty-nine times.
    /// </summary>
    private static Dictionary<string, string> Recurring(IReadOnlyList<PartyItem> items, int min)
    {
        var by = new Dictionary<string, List<DateTime>>();
        // Built from all items rather than the live set, so postings below the floor still
        // establish a pattern.
        foreach (var i in items.Where(i => i.Side != "offset"))
        {
            var k = $"{i.Side}|{i.PartyKey}|{i.Paise}";
            if (!by.TryGetValue(k, out var l)) by[k] = l = new();
            l.Add(i.Date);
        }

        (int Lo, int Hi, string Name)[] cadence =
        {
            (26, 36, "monthly"), (55, 68, "two-monthly"), (84, 96, "quarterly"),
            (175, 190, "half-yearly"), (350, 380, "annual"),
        };

        var result = new Dictionary<string, string>();
        foreach (var (k, l) in by)
        {
            if (l.Count < min) continue;
            var dates = l.OrderBy(d => d).ToList();
            var gaps = dates.Zip(dates.Skip(1), (a, b) => (b - a).Days).ToList();
            if (gaps.Count == 0) continue;
            // The upper middle gap for an even count: gaps 28, 30, 31, 33 give 31.
            var med = gaps.OrderBy(g => g).ElementAt(gaps.Count / 2);
            // Every gap must lie within max(7, 30% of the median) of it; a median of 30 allows 21
            // to 39 days. The bands do not overlap, so at most one can match.
            var match = cadence.FirstOrDefault(c => med >= c.Lo && med <= c.Hi
                && gaps.All(g => Math.Abs(g - med) <= Math.Max(7, med * 0.3)));
            // A default tuple has a null Name when no cadence matched.
            if (match.Name is not null)
                result[k] = $"a {match.Name} recurring charge — {dates.Count} postings of the same amount, " +
                            $"median gap {med} days";
            else if (dates.Select(d => (d.Year, d.Month)).Distinct().Count() == dates.Count && dates.Count >= min + 1)
                result[k] = $"the same amount in {dates.Count} different months — a standing charge rather " +
                            "than one liability recorded twice";
        }
        return result;
    }

    /// <summary>
    /// How many bookings and how many settlements of each amount a party has.
    /// A booking with no settlement against it may be the very same entry as that
    /// payment, so when a settlement of the same amount to the same party exists,
    /// the settlement side is where the duplicate almost always is.
    /// </summary>
    private static Dictionary<string, (int Bookings, int Settlements, int Offsets)> SideCounts(IReadOnlyList<PartyItem> items)
    {
        var by = new Dictionary<string, (int b, int s, int o)>();
        foreach (var i in items)
        {
            var k = $"{i.PartyKey}|{i.Paise}";
            // A new key starts at (0, 0, 0); any side other than booking or settlement is counted
            // as an offset.
            var c = by.GetValueOrDefault(k);
            by[k] = i.Side switch
            {
                "booking" => (c.b + 1, c.s, c.o),
                "settlement" => (c.b, c.s + 1, c.o),
                _ => (c.b, c.s, c.o + 1),
            };
        }
        return by;
    }

    /// <summary>
    /// The invoice number reduced to the part a human means by it. Case,
    /// internal spacing and the punctuation wrappers disagree on are removed.
    /// </summary>
    public static string NormInvoice(string? s) => NotAlnum.Replace((s ?? "").ToUpperInvariant(), "");

    /// <summary>
    /// The invoice number reduced past <see cref="NormInvoice"/> to the part a
    /// person actually means by it.
    /// </summary>
    /// <remarks>
    /// Two compact heuristics: a leading zero ahead of a non-zero digit
    /// carries no extra information ("INV007" and "INV7" are one number written
    /// twice), and a single letter after a digit at the very end of the number
    /// is a revision marker ("026A" is not a different bill from "026"). The
    /// trailing-letter rule is restricted to one character on purpose — an
    /// arbitrary suffix such as "26AB" means something else, and matching on it
    /// is where fuzzy duplicate detection starts to invent work for a human.
    /// </remarks>
    public static string FuzzyInvoice(string? s)
    {
        // Uppercasing comes first because NotAlnum keeps only A–Z and 0–9 and would otherwise drop
        // lowercase letters.
        var u = (s ?? "").ToUpperInvariant();
        u = ZeroPadding.Replace(u, "$1");
        u = NotAlnum.Replace(u, "");
        // An empty result makes every bucket key return null, so the posting stays out of the
        // invoice sweeps.
        if (u.Length == 0) return "";
        // A single trailing letter after a digit is a revision marker, not a different bill.
        if (u.Length > 1 && char.IsLetter(u[^1]) && u[..^1].Any(char.IsDigit)) u = u[..^1];
        // Confusable glyphs are a shaky scan or a person's echo, not a different number.
        u = new string(u.Select(c => Confusable.GetValueOrDefault(c, c)).ToArray());
        // A second zero pass, because the glyph mapping can create new leading zeros: "INVO7"
        // becomes "1NV07" and then "1NV7".
        return LeadingZeros.Replace(u, "$1");
    }

    /// <summary>Everything one digit transposition of the amount could be, deduplicated.</summary>
    public static IEnumerable<long> Transpositions(double amount)
    {
        // The sign and paise are dropped, and the amount is truncated, not rounded.
        var s = ((long)Math.Abs(amount)).ToString();
        // The original is seeded in seen so it is never yielded as its own transposition.
        var seen = new HashSet<long> { (long)Math.Abs(amount) };
        for (var ix = 0; ix < s.Length - 1; ix++)
        {
            // Swapping two equal digits reproduces the same number.
            if (s[ix] == s[ix + 1]) continue;
            // Swaps digits ix and ix+1: 1250 gives 2150, 1520 and 1205.
            var v = s[..ix] + s[ix + 1] + s[ix] + s[(ix + 2)..];
            // A swap that puts a zero first is skipped: 1052 does not give 152.
            if (v[0] == '0' || !long.TryParse(v, out var n)) continue;
            if (seen.Add(n)) yield return n;
        }
    }

    /// <summary>A financial year named the way an accountant speaks — "2025-26".</summary>
    public static string FyOf(DateTime d)
    {
        // The year starts in April: February 2026 falls in 2025-26.
        var y = d.Month >= 4 ? d.Year : d.Year - 1;
        // The second year is taken modulo 100 and padded, so 2099 gives "2099-00".
        return $"{y}-{(y + 1) % 100:00}";
    }

    private sealed record PatternSoFar(PartyItem It, string Note, int Pairs);
}
