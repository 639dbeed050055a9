using System.Text.Json;

namespace JalriVex.Core.Financials;

// Where the financial statements stand on an engagement, and the operations over them.
public static class FinModule
{
    public enum Step { NotAvailable, NoTrialBalance, Grouping, Ready }

    public sealed record State(Step Step, string Pack, string Why, int Ledgers, int Mapped, int ToDo)
    {
        /// <summary>
        /// Zero when no active row exists, so an empty grouping never divides by zero; 3 mapped and
        /// 1 to do gives 0.75.
        /// </summary>
        public double Progress => Mapped + ToDo == 0 ? 0d : (double)Mapped / (Mapped + ToDo);
    }

    public static State Status(ClientDocument doc, Engagement eng)
    {
        var pack = FinPack.PackFor(doc, eng, out var why);
        if (pack == null) return new(Step.NotAvailable, null, why, 0, 0, 0);

        var rows = eng.FinLedgers;
        if (rows.Count == 0) return new(Step.NoTrialBalance, pack, "", 0, 0, 0);

        // A row with nothing on it is a dormant account, not work to do. Counting it would leave
        // the bar permanently below 100% and tell the senior that something is outstanding that
        // in fact isn't.
        var active = rows.Where(r => r.Signed != 0 || r.Py.GetValueOrDefault() != 0).ToList();
        var mapped = active.Count(r => r.Mapped);
        var todo = active.Count - mapped;
        return new(todo == 0 ? Step.Ready : Step.Grouping, pack, "", rows.Count, mapped, todo);
    }

    public static FinPack PackOf(ClientDocument doc, Engagement eng)
    {
        var pack = FinPack.PackFor(doc, eng, out var why)
                   ?? throw new FinancialsException(why);
        var p = FinPack.Load(pack);
        p.Remap(eng.FinLedgers);
        return p;
    }

    // Read a trial balance and bind it in. Everything already mapped is carried across by name.
    // Returns the import result so the conversation can say what was kept.
    public static TrialBalanceImport.Result Ingest(ClientDocument doc, Engagement eng, string path,
                                                   TrialBalanceImport.ColumnMap? map = null)
    {
        var imported = TrialBalanceImport.Parse(path, map);
        // Resolved before the ledgers are cleared, so a missing pack throws with the old rows
        // still intact.
        var pack = PackOf(doc, eng);

        // Carry the senior's decisions across a re-ingest, by name.
        var prior = eng.FinLedgers.Where(r => r.Mapped)
            .GroupBy(r => FinGrouping.NormLedger(r.Name))
            .ToDictionary(g => g.Key, g => g.First());
        foreach (var row in imported.Rows)
        {
            // An old mapping is reused only if its head still exists in the current pack.
            // Otherwise the row is left for the suggestions below.
            if (prior.TryGetValue(FinGrouping.NormLedger(row.Name), out var old)
                && pack.ByName.ContainsKey(old.Head))
            {
                row.Head = old.Head; row.Line = old.Line; row.Cfs = old.Cfs; row.Py = old.Py;
            }
        }

        eng.FinLedgers.Clear();
        eng.FinLedgers.AddRange(imported.Rows);
        eng.FinMeta["pack"] = pack.Pack;
        eng.FinMeta["pack_version"] = pack.Version;
        eng.FinMeta["ingested"] = DateTime.Now.ToString("s");
        eng.FinMeta["source"] = Path.GetFileName(path);
        // TryAdd keeps a rounding already chosen. Every other entry is overwritten on each ingest.
        eng.FinMeta.TryAdd("rounding", FinancialsWorkbook.Rounding[0].Label);
        eng.FinMeta["warnings"] = string.Join("\n", imported.Warnings);

        FinGrouping.ApplySuggestions(doc, eng, pack);
        return imported;
    }

    public static void ApplyMapping(Engagement eng, IReadOnlyList<FinLedger> mapping)
    {
        // Matches exact names, not normalised ones, and throws if the mapping repeats a name.
        var byName = mapping.ToDictionary(m => m.Name);
        foreach (var row in eng.FinLedgers)
        {
            if (byName.TryGetValue(row.Name, out var m))
            {
                row.Head = m.Head; row.Line = m.Line; row.Cfs = m.Cfs; row.Py = m.Py;
            }
        }
    }

    public static string FileName(ClientDocument doc, Engagement eng, string what)
    {
        var num = new string(doc.CompanyName.Where(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_').ToArray()).Trim();
        if (num.Length == 0) num = "Client";
        // A slash is a path separator, so it cannot appear in the file name.
        var year = eng.FinancialYear.Replace("/", "-");
        return $"{num} — {what} {year}.xlsx";
    }
}
