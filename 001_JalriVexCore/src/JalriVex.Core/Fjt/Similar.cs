using System.Text.RegularExpressions;

namespace JalriVex.Core.Fjt;

/// <summary>
/// Name and address comparison for counterparty masters. A master that has
/// been keyed twice with a different punctuation is the commonest way a
/// real supplier acquires a second identity. This is that comparison.
///
/// It produces similarity scores and candidate blocks, never conclusions.
/// </summary>
public static class Similar
{
    static readonly Regex CorpNoise = new(@"\b(private|pvt|limited|ltd|llp|inc|incorporated|corp|corporation|company|co|and|the|ms)\b", RegexOptions.Compiled);
    /// <summary>
    /// This runs before lowercasing, hence IgnoreCase. It matches only at the start and only when
    /// whitespace follows, e.g. "M/s. ", "M S " or "Ms ".
    /// </summary>
    static readonly Regex MsPrefix = new(@"^\s*m\s*/?\s*s\.?\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// This expects lowercase input. Anything outside a-z and 0-9, non-Latin letters included,
    /// becomes a space, so a name written wholly in another script canonicalises to empty.
    /// </summary>
    static readonly Regex NonAlnum = new(@"[^a-z0-9 ]+", RegexOptions.Compiled);
    static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    static readonly Regex Pin = new(@"\b\d{6}\b", RegexOptions.Compiled);

    /// <summary>The canonical form of a name — what two spellings have in
    /// common once the noise is taken off: a leading M/s, the trading style
    /// words, and punctuation.</summary>
    public static string Name(string s)
    {
        var x = MsPrefix.Replace(s ?? "", " ");
        // For example, "M/s. Shree Traders Pvt. Ltd." becomes "shree traders".
        x = NonAlnum.Replace(x.ToLowerInvariant(), " ");
        x = CorpNoise.Replace(x, " ");
        return Spaces.Replace(x, " ").Trim();
    }

    /// <summary>Token-sorted, for the reversed-name case.</summary>
    public static string Sorted(string s)
        => string.Join(" ", Name(s).Split(' ').Order(StringComparer.Ordinal));

    /// <summary>Jaro similarity — the standard measure for transposed
    /// letters, which is what a typo in a vendor master is.</summary>
    public static double Jaro(string a, string b)
    {
        // Two empty strings score 0, not 1, because this check comes before the equality test.
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 1;
        // Lengths 8 and 6 give a window of 3. For strings of one or two characters it floors at 0.
        var window = Math.Max(0, Math.Max(a.Length, b.Length) / 2 - 1);
        var aDone = new bool[a.Length];
        var bDone = new bool[b.Length];
        int matches = 0;
        for (int i = 0; i < a.Length; i++)
        {
            for (int j = Math.Max(0, i - window); j < Math.Min(b.Length, i + window + 1); j++)
            {
                if (bDone[j] || b[j] != a[i]) continue;
                aDone[i] = bDone[j] = true;
                matches++;
                break;
            }
        }
        if (matches == 0) return 0;

        int transposed = 0;
        // The matched characters of both strings are walked in order. j cannot run off b because
        // both sides hold the same number of matches.
        for (int i = 0, j = 0; i < a.Length; i++)
        {
            if (!aDone[i]) continue;
            while (!bDone[j]) j++;
            if (a[i] != b[j]) transposed++;
            j++;
        }
        transposed /= 2;

        // MARTHA against MARHTA gives 6 matches and 1 transposition, so (1 + 1 + 5/6) / 3 = 0.944.
        return ((double)matches / a.Length + (double)matches / b.Length
              + (double)(matches - transposed) / matches) / 3.0;
    }

    public static double JaroWinkler(string a, string b, double p = 0.1)
    {
        var j = Jaro(a, b);
        // The boost applies only from 0.7 up, with the prefix capped at 4. MARTHA and MARHTA share
        // 3, giving 0.961. A p above 0.25 could lift the score past 1.
        if (j < 0.7) return j;
        int prefix = 0;
        for (int i = 0; i < Math.Min(4, Math.Min(a.Length, b.Length)) && a[i] == b[i]; i++) prefix++;
        return j + prefix * p * (1 - j);
    }

    /// <summary>The strongest of the name comparisons.</summary>
    public static double Names(string a, string b)
    {
        var x = Name(a); var y = Name(b);
        if (x.Length == 0 || y.Length == 0) return 0;
        if (SeriesApart(x, y)) return 0;
        return Math.Max(JaroWinkler(x, y), JaroWinkler(Sorted(a), Sorted(b)));
    }

    /// <summary>
    /// Two names that are the <i>same</i> body of letters and different
    /// numbers are <b>different enterprises</b>, not one filed twice: a
    /// company's unit 2 and its unit 4. Jaro reads every one of those as
    /// very close, so they are turned away here: the two records are
    /// different places, not one place filed under two names.
    /// </summary>
    public static bool SeriesApart(string a, string b)
    {
        string Letters(string s) => new(s.Where(c => !char.IsDigit(c)).ToArray());
        string Digits(string s) => new(s.Where(char.IsDigit).ToArray());
        static string squeeze(string s) => Spaces.Replace(s, " ").Trim();
        // Digits are compared as one run, so "unit 12" and "unit 1 2" are not apart.
        if (string.Equals(squeeze(Letters(a)), squeeze(Letters(b)), StringComparison.Ordinal)
            && Digits(a) != Digits(b))
            return true;
        return false;
    }

    /// <summary>Similarity of two addresses, after discarding the filler that
    /// both of them always carry.</summary>
    public static double Address(string a, string b)
    {
        var x = Name(a); var y = Name(b);
        if (SeriesApart(x, y)) return 0;
        var tx = x.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        var ty = y.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        if (tx.Count == 0 || ty.Count == 0) return 0;
        // Two addresses that each carry a PIN code and share none of them
        // are in different places, whatever words they have in common.
        var px = Pin.Matches(a ?? "").Select(m => m.Value).ToHashSet();
        var py = Pin.Matches(b ?? "").Select(m => m.Value).ToHashSet();
        if (px.Count > 0 && py.Count > 0 && !px.Overlaps(py)) return 0;
        // This is Dice on token sets: {12, mg, road, pune} against {12, mg, road, mumbai} gives
        // 2·3/8 = 0.75.
        return 2.0 * tx.Count(ty.Contains) / (tx.Count + ty.Count);
    }

    /// <summary>
    /// Candidate pairs by shared token. The alternative — compare every
    /// record with every record — is quadratic in a masters file that runs
    /// to thousands of vendors. Blocking on the tokens of the <i>name</i>
    /// keeps it linear in the number of tokens, and the similarity threshold
    /// does the rest.
    ///
    /// A token that appears in more than <paramref name="commonCap"/>
    /// records is too common to block on and is dropped, or it would pair
    /// everything with everything and the blocking would have bought
    /// nothing.
    /// </summary>
    public static Dictionary<string, List<int>> Block<T>(IReadOnlyList<T> records, Func<T, string> field, int commonCap = 200)
    {
        var blocks = new Dictionary<string, List<int>>();
        for (int i = 0; i < records.Count; i++)
        {
            foreach (var tok in Name(field(records[i])).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct())
            {
                // Tokens of two characters or fewer are not blocked on, so a name made only of
                // them is never a candidate.
                if (tok.Length <= 2) continue;
                if (!blocks.TryGetValue(tok, out var l)) blocks[tok] = l = [];
                l.Add(i);
            }
        }
        // Only a count strictly above commonCap is dropped. ToList is needed because the
        // dictionary cannot change while it is being enumerated. The same pair can still sit in
        // several blocks.
        foreach (var big in blocks.Where(kv => kv.Value.Count > commonCap).Select(kv => kv.Key).ToList())
            blocks.Remove(big);
        return blocks;
    }
}
