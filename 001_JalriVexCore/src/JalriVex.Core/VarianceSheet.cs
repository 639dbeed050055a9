namespace JalriVex.Core;

/// <summary>The variance tables as one worksheet to edit in Excel and read back. Each line carries its statement
/// (BS or PL), its id and its type; the id is what keeps a total's formula on its line.</summary>
public static class VarianceSheet
{
    static readonly string[] Headings = ["Statement", "Id", "Type", "Line item"];

    public static readonly double[] Widths = [11, 14, 9, 52, 18, 18, 44];

    /// <summary>The heading row, then the balance sheet and the profit and loss lines. Figures that read as amounts
    /// go out as numbers; a total shows what it adds up to.</summary>
    public static List<IReadOnlyList<object?>> ToSheet(VarianceAnalysis va)
    {
        var rows = new List<IReadOnlyList<object?>>
        {
            new object?[] { Headings[0], Headings[1], Headings[2], Headings[3], va.CyLabel, va.PyLabel, "Remarks" },
        };
        foreach (var (statement, lines) in new[] { ("BS", va.RowsBs), ("PL", va.RowsPl) })
        {
            var computed = Variance.Compute(lines);
            foreach (var r in lines)
            {
                object? cy = null, py = null;
                if (r.Type == "item") { cy = Figure(r.Cy); py = Figure(r.Py); }
                else if (r.Type != "header" && computed.TryGetValue(r.Id, out var t)) { cy = t.cy; py = t.py; }
                rows.Add(new object?[] { statement, r.Id, r.Type, r.Label, cy, py, r.Remarks });
            }
        }
        return rows;
    }

    static object? Figure(string text)
    {
        if (text.Trim().Length == 0) return null;
        try { return Variance.ParseAmount(text); }
        catch (FormatException) { return text; }
    }

    /// <summary>The lines of an edited sheet, in its order, split into the balance sheet and the profit and loss. A
    /// line whose id is among <paramref name="known"/> keeps its formula; a line without an id is a new one. A total's
    /// figures are worked out again, not read.</summary>
    public static (List<VarianceRow> Bs, List<VarianceRow> Pl) FromSheet(List<List<string>> rows, IEnumerable<VarianceRow> known)
    {
        string Cell(List<string> row, int i) => i < row.Count ? (row[i] ?? "").Trim() : "";
        if (rows.Count == 0 || !Headings.Select((h, i) => string.Equals(Cell(rows[0], i), h, StringComparison.OrdinalIgnoreCase)).All(x => x))
            throw new InvalidDataException("That is not the variance sheet: its first row must carry the headings "
                + string.Join(", ", Headings) + ", then the two years and Remarks, as EXCEL TEMPLATE writes them.");

        var byId = new Dictionary<string, VarianceRow>();
        foreach (var k in known) byId.TryAdd(k.Id, k);
        var bs = new List<VarianceRow>();
        var pl = new List<VarianceRow>();
        var used = new HashSet<string>();
        for (int n = 1; n < rows.Count; n++)
        {
            var row = rows[n];
            if (row.All(c => string.IsNullOrWhiteSpace(c))) continue;
            var statement = Cell(row, 0).ToUpperInvariant();
            var into = statement switch
            {
                "BS" => bs,
                "PL" => pl,
                _ => throw new InvalidDataException($"Row {n + 1}: the Statement column says “{Cell(row, 0)}” — it must be BS or PL."),
            };
            var id = Cell(row, 1);
            var line = byId.TryGetValue(id, out var was) && id.Length > 0 ? was.Clone() : new VarianceRow { Id = id };
            if (id.Length == 0 || !used.Add(id))
            {
                line.Id = "row_" + Guid.NewGuid().ToString("N")[..8];
                used.Add(line.Id);
            }
            var type = Cell(row, 2).ToLowerInvariant();
            line.Type = type is "header" or "item" or "total" ? type : was?.Type ?? "item";
            line.Label = Cell(row, 3);
            line.Cy = line.Type == "item" ? Cell(row, 4) : "";
            line.Py = line.Type == "item" ? Cell(row, 5) : "";
            line.Remarks = Cell(row, 6);
            into.Add(line);
        }
        return (bs, pl);
    }
}
