namespace JalriVex.Core.Conso;

public static partial class ConsoFile
{
    static string SectionOf(object?[] row)
    {
        foreach (int c in SectionSlots)
            if (Context.Length + c < row.Length && row[Context.Length + c] is string s && SectionShape.IsMatch(s)) return s;
        return "";
    }

    /// <summary>
    /// Field numbers are offsets past the Context columns. A row too short for the field yields
    /// null rather than throwing.
    /// </summary>
    static object? Field(object?[] row, int field) => Context.Length + field < row.Length ? row[Context.Length + field] : null;

    /// <summary>
    /// Anything not stored as a double, including null or a boxed int, counts as 0.
    /// </summary>
    static double Amount(object?[] row, int field) => Field(row, field) as double? ?? 0;

    public static object? At(object?[] row, int field) => Field(row, field);

    /// <summary>One line per deductor, TAN, form and quarter found in the challan or deductee
    /// records, with the challan count and the tax summed from the challans (Total TDS), the
    /// deductee count and the tax summed from the deductee rows, and the difference.</summary>
    public static List<object?[]> ChallanTie(IReadOnlyDictionary<string, ConsoTable> tables)
    {
        var cd = tables.TryGetValue("CD", out var a) ? a.Rows : new();
        var dd = tables.TryGetValue("DD", out var c) ? c.Rows : new();
        if (cd.Count == 0 && dd.Count == 0) return new();

        // Key columns are read from raw row positions, not Context offsets. Missing names group
        // together under "".
        var challans = cd.GroupBy(r => (Deductor: r[4] as string ?? "", TAN: r[3] as string ?? "", Form: r[1] as string ?? "", Quarter: r[2] as string ?? "")).ToDictionary(
            g => g.Key, g => (n: g.Count(), total: g.Sum(r => Amount(r, 32))));
        var deductees = dd.GroupBy(r => (Deductor: r[4] as string ?? "", TAN: r[3] as string ?? "", Form: r[1] as string ?? "", Quarter: r[2] as string ?? "")).ToDictionary(
            g => g.Key, g => (n: g.Count(), total: g.Sum(r => Amount(r, 16))));

        return challans.Keys.Concat(deductees.Keys).Distinct()
            .OrderBy(k => k.Deductor, StringComparer.OrdinalIgnoreCase).ThenBy(k => k.Form, StringComparer.Ordinal).ThenBy(k => k.Quarter, StringComparer.Ordinal)
            .Select(k => {
                // A key found only among deductees gets (0, 0) here, so its difference equals
                // minus the deductee tax.
                var (kn, kt) = challans.GetValueOrDefault(k);
                var (dn, dt) = deductees.GetValueOrDefault(k);
                return new object?[] { k.Deductor, k.TAN, k.Form, k.Quarter, (double)kn, kt, (double)dn, dt, kt - dt };
            }).ToList();
    }

    /// <summary>Clause 34(a) of Form 3CD: one line per deductor and section across the deductee
    /// records, with the amount paid and the tax deducted summed.</summary>
    public static List<object?[]> SectionSummary(IReadOnlyDictionary<string, ConsoTable> tables)
    {
        if (!tables.TryGetValue("DD", out var dd)) return new();
        return dd.Rows.GroupBy(r => (Name: r[4] as string ?? "", TAN: r[3] as string ?? "", Section: SectionOf(r)))
            .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Key.Section, StringComparer.Ordinal)
            .Select(g => new object?[] { g.Key.Name, g.Key.TAN, g.Key.Section is { Length: > 0 } s ? s : "—", g.Sum(r => Amount(r, 21)), g.Sum(r => Amount(r, 16)) })
            .ToList();
    }

    /// <summary>Clause 34(c) — interest under 201(1A)/206C(7): a line per challan that carries
    /// interest, with the challan date. A conso file records only interest that was deposited, so
    /// payable and paid are one number here, and interest that fell due and was never paid leaves
    /// no challan and cannot appear.</summary>
    public static List<object?[]> InterestPaid(IReadOnlyDictionary<string, ConsoTable> tables)
    {
        if (!tables.TryGetValue("CD", out var cd)) return new();
        // Rows whose quarter field is not a DateTime sort before dated ones within a deductor.
        return cd.Rows.Where(r => Amount(r, 24) != 0)
            .Select(r => new object?[] { r[4], r[3], Amount(r, 24), Amount(r, 24), Field(r, FQuarter) })
            .OrderBy(r => r[0] as string ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r[4] is DateTime d ? d : DateTime.MinValue)
            .ToList();
    }
}
