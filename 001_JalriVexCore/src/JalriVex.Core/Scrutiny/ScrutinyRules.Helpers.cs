using JalriVex.Core.Financials;
namespace JalriVex.Core.Scrutiny;

public static partial class ScrutinyRules
{
    /// <summary>
    /// The sign is dropped, so messages state the direction in words such as "credited" or
    /// "debited".
    /// </summary>
    static string Rs(double v) => Math.Abs(v).ToString("N2");
    static string D(DateTime d) => d.ToString("dd MMM yyyy");
    /// <summary>
    /// For example, 25,000 is a round sum but 25,500 and 999,999.5 are not, and anything under
    /// 1,000 never is.
    /// </summary>
    static bool RoundSum(double a) => Math.Abs(a) >= 1000 && Math.Abs(a) % 1000 == 0;
    static IEnumerable<IGrouping<string, DayRow>> ByLedger(ScrutinyContext c) => c.Rows.GroupBy(r => FinGrouping.NormLedger(r.Ledger));
    /// <summary>
    /// Zeros are dropped before sorting. An even count takes the upper middle: for 1, 2, 3, 4 the
    /// median is 3. With no non-zero amounts it returns 0.
    /// </summary>
    static double Median(IEnumerable<double> xs) { var a = xs.Select(Math.Abs).Where(x => x > 0).OrderBy(x => x).ToArray(); return a.Length == 0 ? 0 : a[a.Length / 2]; }
    static string H(ScrutinyContext c, string ledger) => c.HeadOf(ledger);
    /// <summary>A ledger grouped under a revenue head: revenue from operations or other income.</summary>
    internal static bool IsRevenue(FinLedger m) => m.Mapped && (m.Head.Contains("Revenue", StringComparison.OrdinalIgnoreCase) || m.Head.Contains("Other Income", StringComparison.OrdinalIgnoreCase));
    /// <summary>Whether a ledger's head or note line names the tag.</summary>
    static bool HeadTagMatches((string Head, string Line) at, string tag)
        => at.Head.Contains(tag, StringComparison.OrdinalIgnoreCase) || at.Line.Contains(tag, StringComparison.OrdinalIgnoreCase);

    // Strips the longest common prefix/suffix, leaving any digits at their edges in place.
    static List<string> Unaffixed(List<string> written)
    {
        if (written.Count == 0) return written;
        var minLen = written.Min(w => w.Length);
        // The common prefix is found first, then stepped back over trailing digits. For example,
        // "Bank 01" and "Bank 02" share "Bank 0", which backs off to "Bank ", leaving "01" and
        // "02".
        int prefix = 0; while (prefix < minLen && written.All(w => w[prefix] == written[0][prefix])) prefix++;
        while (prefix > 0 && char.IsDigit(written[0][prefix - 1])) prefix--;
        // The suffix is capped at minLen - prefix, so in the shortest string the prefix and suffix
        // never overlap.
        int suffix = 0; while (suffix < minLen - prefix && written.All(w => w[w.Length - 1 - suffix] == written[0][written[0].Length - 1 - suffix])) suffix++;
        while (suffix > 0 && char.IsDigit(written[0][written[0].Length - suffix])) suffix--;
        return written.Select(w => w.Length < prefix + suffix ? "" : w.Substring(prefix, w.Length - suffix - prefix)).ToList();
    }

    /// <summary>Cut-off date — earliest of report date and AGM date.</summary>
    static DateTime? Cut(ScrutinyContext c)
    {
        var d = new List<DateTime>();
        var e = c.Eng; if (e == null) return null;
        // A date that does not parse is skipped. When neither date parses, the result is null.
        if (DateTime.TryParse(e.Report.Date, out var r)) d.Add(r);
        if (DateTime.TryParse(e.AgmDate, out var a)) d.Add(a);
        return d.Count == 0 ? null : d.Min();
    }

    /// <summary>True when vouchers <paramref name="a"/> and <paramref name="b"/> contain exactly the same ledgers with equal magnitude net amounts but opposite signs.</summary>
    static bool Opposite(Voucher a, Voucher b)
    {
        var da = a.Legs.GroupBy(l => FinGrouping.NormLedger(l.Ledger)).ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
        var db = b.Legs.GroupBy(l => FinGrouping.NormLedger(l.Ledger)).ToDictionary(g => g.Key, g => g.Sum(l => l.Amount));
        // Two vouchers with no legs are never opposite. Net amounts are compared per normalised
        // ledger, and they cancel when they sum to less than 1.
        return da.Count > 0 && da.Count == db.Count &&
               da.All(kv => db.TryGetValue(kv.Key, out var v) && Math.Abs(kv.Value + v) < 1);
    }

    /// <summary>
    /// Yields one "debitHead|creditHead" string for each pairing of debit and credit heads. Legs
    /// with no head are dropped.
    /// </summary>
    static IEnumerable<string> HeadPairs(ScrutinyContext c, Voucher v)
    {
        var debits = v.Legs.Where(l => l.Amount > 0).Select(l => H(c, l.Ledger)).Where(h => h.Length > 0).Distinct();
        // Credits are made into a list because they are read once for every debit head.
        var credits = v.Legs.Where(l => l.Amount < 0).Select(l => H(c, l.Ledger)).Where(h => h.Length > 0).Distinct().ToList();
        foreach (var d in debits) foreach (var cr in credits) yield return d + "|" + cr;
    }

    /// <summary>Cash-handling vouchers, filtered by direction of the cash leg: cash coming in, going out, or both.</summary>
    static IEnumerable<Voucher> CashVouchers(ScrutinyContext c, bool inflow = false, bool outflow = false)
        => c.Paired.Where(v => v.Legs.Any(l => c.IsCashOnHand(l.Ledger) && (inflow && l.Amount > 0 || outflow && l.Amount < 0)));

    static bool IsTransporter(ScrutinyContext c, DayRow l) => c.Tagged(l.Ledger, "Freight", "Carriage", "Transport", "Lorry", "Truck");
    static bool IsLoanLedger(ScrutinyContext c, string ledger) => c.HeadIs(ledger, "Borrowings", "Loans") || c.LineIs(ledger, "Loan", "Deposit", "Unsecured Loan");

    /// <summary>Rows whose narration contains any of the words, excluding cash and bank ledgers.</summary>
    static IEnumerable<DayRow> Keyword(ScrutinyContext c, params string[] words)
    {
        var list = words.ToArray();
        return c.Rows.Where(r => r.Narration.Length > 0 && list.Any(w => r.Narration.Contains(w, StringComparison.OrdinalIgnoreCase))
            && !c.IsCash(r.Ledger) && !c.IsCashOnHand(r.Ledger) && !c.IsBank(r.Ledger));
    }

    /// <summary>Benford's Law analysis of leading significant-digit conformity for a list of transaction amounts.</summary>
    static (double Score, string Band, int[] Observed, double[] Expected) Benford(List<double> amounts)
    {
        var counts = new int[9]; double sum = 0;
        foreach (var a in amounts)
        {
            // Only the rounded integer part is read. An amount under 0.5 gives "0", trims to empty
            // and is skipped, while 0.7 rounds to "1".
            double v = Math.Abs(a); string s = v.ToString("F0").TrimStart('0');
            if (s.Length == 0 || !char.IsDigit(s[0]) || s[0] == '0') continue;
            counts[s[0] - '1']++;
        }
        int n = counts.Sum();
        // Expected share of leading digit d is log10(1 + 1/d). For example, d = 1 gives about
        // 0.301.
        var expected = Enumerable.Range(1, 9).Select(d => Math.Log10(1.0 + 1.0 / d)).ToArray();
        if (n == 0) return (0, "no usable amounts", counts, expected);
        // Mean absolute deviation over the nine digits. For example, a MAD of 0.010 falls in
        // "acceptable conformity".
        sum = Enumerable.Range(0, 9).Sum(i => Math.Abs((double)counts[i] / n - expected[i]));
        double mad = sum / 9.0;
        string band = mad < 0.006 ? "close conformity" : mad < 0.012 ? "acceptable conformity" : mad < 0.015 ? "marginal conformity" : "non-conformity";
        return (mad, band, counts, expected);
    }
}
