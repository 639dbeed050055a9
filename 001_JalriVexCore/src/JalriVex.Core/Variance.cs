using System.Globalization;
using JalriVex.Core.PeerReview;

namespace JalriVex.Core;

/// <summary>The arithmetic of the variance tables: amounts as typed, the totals worked from them, and last year's
/// figures taken from the prior engagement.</summary>
public static class Variance
{
    /// <summary>An amount as the auditor types it: grouping commas, a rupee sign or "Rs.", and a negative either
    /// with a minus or in brackets. Blank or anything else is a <see cref="FormatException"/>.</summary>
    public static double ParseAmount(string text)
    {
        var s = (text ?? "").Trim();
        foreach (var sym in new[] { "₹", "Rs.", "Rs", "INR", ",", " ", "\u00A0" })
            s = s.Replace(sym, "", StringComparison.OrdinalIgnoreCase);
        bool bracketed = s.Length > 2 && s[0] == '(' && s[^1] == ')';
        if (bracketed) s = s[1..^1];
        if (!double.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v))
            throw new FormatException($"“{text}” is not an amount.");
        return bracketed ? -v : v;
    }

    static double Safe(string text)
    {
        try { return ParseAmount(text); }
        catch (FormatException) { return 0; }
    }

    /// <summary>The current- and prior-year value of every line, by row id. An item is its own figures; a total is its
    /// formula of signed rows, or without one, the items that stand above it up to the previous heading or total.</summary>
    public static Dictionary<string, (double cy, double py)> Compute(IReadOnlyList<VarianceRow> rows)
    {
        var values = new Dictionary<string, (double cy, double py)>();
        var index = new Dictionary<string, int>();
        for (int i = 0; i < rows.Count; i++) index.TryAdd(rows[i].Id, i);
        var open = new HashSet<string>();

        (double cy, double py) Of(int i)
        {
            var r = rows[i];
            if (values.TryGetValue(r.Id, out var known)) return known;
            if (r.Type == "header" || !open.Add(r.Id)) return (0, 0);   // a formula that reaches itself adds nothing
            double cy = 0, py = 0;
            if (r.Type == "item")
            {
                cy = Safe(r.Cy);
                py = Safe(r.Py);
            }
            else if (r.Formula is { Count: > 0 } formula)
            {
                foreach (var t in formula)
                    if (index.TryGetValue(t.Ref, out var j))
                    {
                        var v = Of(j);
                        cy += t.Sign * v.cy;
                        py += t.Sign * v.py;
                    }
            }
            else
            {
                for (int j = i - 1; j >= 0 && rows[j].Type == "item"; j--)
                {
                    cy += Safe(rows[j].Cy);
                    py += Safe(rows[j].Py);
                }
            }
            open.Remove(r.Id);
            return values[r.Id] = (cy, py);
        }

        for (int i = 0; i < rows.Count; i++) Of(i);
        return values;
    }

    /// <summary>Fills this year's PY column with the CY figures of the same engagement type for the year before,
    /// line by line — by row id, else by the line's wording. False when no such engagement has CY figures.</summary>
    public static bool AutofillPy(Engagement eng, IEnumerable<Engagement> others)
    {
        int year = PrForm1.StartYear(eng.FinancialYear);
        var prior = others
            .Where(o => o != eng && year > 0 && o.AuditType == eng.AuditType
                        && PrForm1.StartYear(o.FinancialYear) == year - 1
                        && o.Variance.RowsBs.Concat(o.Variance.RowsPl).Any(r => r.Type == "item" && r.Cy.Trim().Length > 0))
            .OrderByDescending(o => o.AccountingStandard == eng.AccountingStandard)
            .FirstOrDefault();
        if (prior is null) return false;
        Fill(eng.Variance.RowsBs, prior.Variance.RowsBs);
        Fill(eng.Variance.RowsPl, prior.Variance.RowsPl);
        return true;
    }

    static void Fill(List<VarianceRow> rows, List<VarianceRow> from)
    {
        var items = from.Where(r => r.Type == "item").ToList();
        foreach (var r in rows.Where(r => r.Type == "item"))
        {
            var p = items.FirstOrDefault(x => r.Id.Length > 0 && x.Id == r.Id)
                    ?? items.FirstOrDefault(x => string.Equals(x.Label.Trim(), r.Label.Trim(), StringComparison.OrdinalIgnoreCase));
            if (p is not null) r.Py = p.Cy;
        }
    }
}
