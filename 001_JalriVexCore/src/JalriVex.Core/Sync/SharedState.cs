using System.Globalization;
using System.Text;
using JalriVex.Core.Db;

namespace JalriVex.Core.Sync;

/// <summary>
/// The shared half of the sync protocol (docs/sync-spec.md §10): every
/// field that affects the bundle, extracted from a database and collapsed
/// into keyed cells so three copies of it can be merged.
///
/// Deliberately self-describing. The column list comes from
/// <c>PRAGMA table_info</c> at run time, not from a copy of the schema
/// in this file — so a table or column added by a newer build is carried
/// through untouched.
///
/// What is not shared is not here at all rather than read here and
/// skipped later: the private half stays on the device, and
/// <c>sync_issued_key</c> must survive a merge or the counter rewinds.
/// </summary>
public static class SharedState
{
    /// <summary>
    /// Unit separator between a row's key columns in one cell's key.
    /// 0x1F cannot occur in the hex / integer / enum-code keys these
    /// tables use, so the join is unambiguous.
    /// </summary>
    private const char Sep = (char)0x1F;

    /// One keyed datum of shared state: Column '' marks that a whole row
    /// exists.
    public readonly record struct Cell(string Table, string Pk, string Column);

    /// <summary>A cell both sides changed to different values.</summary>
    public sealed record Conflict(Cell Cell, string? Mine, string? Theirs, string Device);

    /// <summary>Build/schema bookkeeping, excluded by name (spec §10.1): they
    /// change on every build without any user change, and a meta conflict
    /// would drown a real one.</summary>
    private static bool Volatile_(Cell c) =>
        (c.Table == "meta" && c.Pk is "app_version" or "format") ||
        (c.Table == "company" && c.Column == "modified_at");

    /// <summary>Every shared cell in <paramref name="dbPath"/>.</summary>
    public static Dictionary<Cell, string?> Shred(string dbPath)
    {
        var cells = new Dictionary<Cell, string?>();
        // Read-only and unpooled, so extracting never writes to the database and leaves no handle
        // open on it once the connection is disposed.
        using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False");
        conn.Open();
        foreach (var table in Tables(conn))
        {
            var (cols, pks) = Columns(conn, table);
            // No primary key → no stable identity → don't sync it (rowids
            // are not stable across the two sides).
            if (pks.Count == 0) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM " + Q(table);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // Key columns are joined in primary-key order. A NULL key column joins as "", so
                // keys (1, NULL) and (1, '') give the same Pk.
                var pk = string.Join(Sep,
                    pks.Select(p => Text(r, r.GetOrdinal(p)) ?? ""));
                foreach (var c in cols)
                {
                    // Key columns travel in Pk and are never cells of their own.
                    if (pks.Contains(c)) continue;
                    var cell = new Cell(table, pk, c);
                    // Volatile cells are never stored, so they can neither change nor conflict in
                    // a merge.
                    if (!Volatile_(cell)) cells[cell] = Text(r, r.GetOrdinal(c));
                }
                // The row marker is written even when every other column was skipped. A key-only
                // row still exists, and a deleted row shows as its marker missing.
                cells[new Cell(table, pk, "")] = "";
            }
        }
        return cells;
    }

    /// <summary>Create <paramref name="dbPath"/> as a shared-state bundle
    /// from its cells — rows survive exactly when some cell survived.</summary>
    public static void Write(string dbPath, Dictionary<Cell, string?> cells, string schema)
    {
        if (File.Exists(dbPath)) File.Delete(dbPath); // fresh bundle — no stale tables survive
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // The schema is created before any insert, so Columns below reads the bundle's layout
            // rather than the source's.
            cmd.CommandText = schema;
            cmd.ExecuteNonQuery();
        }
        using var tx = conn.BeginTransaction();
        foreach (var table in cells.Keys.Select(k => k.Table).Distinct())
        {
            var (cols, pks) = Columns(conn, table); // the new bundle's own columns
            // A table the schema does not create has no columns here, and its cells are dropped.
            if (cols.Count == 0) continue;
            foreach (var group in cells.Where(kv => kv.Key.Table == table)
                                       .GroupBy(kv => kv.Key.Pk))
            {
                var values = group.ToDictionary(kv => kv.Key.Column, kv => kv.Value);
                var keyParts = group.Key.Split(Sep);
                using var cmd = conn.CreateCommand();
                // Key columns plus the columns that have a cell. The row marker's "" matches no
                // column, so a marker alone inserts just the key and leaves the other columns to
                // their defaults.
                var useCols = cols.Where(c => pks.Contains(c) || values.ContainsKey(c)).ToList();
                cmd.CommandText =
                    $"INSERT OR REPLACE INTO {Q(table)} ({string.Join(",", useCols.Select(Q))}) " +
                    $"VALUES ({string.Join(",", useCols.Select((_, i) => "$p" + i))})";
                for (int i = 0; i < useCols.Count; i++)
                {
                    int kp = pks.IndexOf(useCols[i]);
                    // Key values come back out of the Pk by position. A missing part is written as
                    // "".
                    object? val = kp >= 0
                        ? (kp < keyParts.Length ? keyParts[kp] : "")
                        : values.GetValueOrDefault(useCols[i]);
                    // A null cell is written as SQL NULL.
                    cmd.Parameters.AddWithValue("$p" + i, val ?? DBNull.Value);
                }
                cmd.ExecuteNonQuery();
            }
        }
        tx.Commit();
        // The pool holds these handles open on their own (see
        // Database.RecoverStrandedSync): flush it before the imported
        // bundle is archived over this very path.
        SqliteConnection.ClearPool(conn);
    }

    /// <summary>
    /// Per-cell three-way merge of the mobile shared half (spec §10.4).
    /// Cells never collapse into rows here: a row lives once in the store
    /// and the join in <c>MobileBridge.MirrorSeed</c> re-assembles it.
    /// </summary>
    public static (Dictionary<Cell, string?> Merged, List<Conflict> Conflicts)
        ThreeWay(Dictionary<Cell, string?> baseline, Dictionary<Cell, string?> mine,
                 Dictionary<Cell, string?> theirs, string device = "another PC")
    {
        // Starting from mine keeps every cell only this side has. The loop visits only keys that
        // theirs or the baseline holds.
        var merged = new Dictionary<Cell, string?>(mine);
        var conflicts = new List<Conflict>();
        foreach (var k in theirs.Keys.Union(baseline.Keys))
        {
            bool inB = baseline.TryGetValue(k, out var vb);
            bool inM = mine.TryGetValue(k, out var vm);
            bool inT = theirs.TryGetValue(k, out var vt);
            // A side has changed when the cell is present on one side only, or present on both
            // with a different value. Example: the baseline lacks the cell and mine has it, so
            // mine changed.
            bool mineChanged = inM != inB || (inM && !Same(vm, vb));
            bool theirsChanged = inT != inB || (inT && !Same(vt, vb));
            // Theirs unchanged: mine stands, including a deletion mine made.
            if (!theirsChanged) continue;
            // Only theirs changed: take its value, or its deletion.
            if (!mineChanged) { if (inT) merged[k] = vt; else merged.Remove(k); continue; }
            if (inM == inT && Same(vm, vt)) continue; // converged
            // Both changed, differently. A structured column merges
            // node-wise where it can and names the fields when it can't;
            // every other cell is last-write-wins with a named loser.
            if (IsStructured(k))
            {
                var unit = new List<string>();
                // The node-wise result replaces the cell. Each path JsonMerge reports becomes a
                // conflict on "column:path", carrying both whole values.
                merged[k] = JsonMerge.Merge(vb, vm, vt, unit);
                foreach (var path in unit)
                    conflicts.Add(new Conflict(k with { Column = k.Column + ":" + path }, vm, vt, device));
            }
            else if (k.Column.Length > 0)
            {
                // Merged already holds mine's value, so mine wins and theirs is named as the
                // loser.
                conflicts.Add(new Conflict(k, vm, vt, device));
            }
        }
        return (merged, conflicts);
    }

    /// <summary>
    /// Ordinal comparison. Two nulls are equal, but null and "" are not.
    /// </summary>
    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.Ordinal);

    /// <summary>Cells whose winner is computed node-wise rather than taken
    /// whole (TECHNICAL_OWNERSHIP §3). Everywhere else a conflict is
    /// last-write-wins.</summary>
    private static bool IsStructured(Cell c) =>
        c is ("eng_json", _, "payload") or ("item_state", _, "extra");

    /// <summary>
    /// Double quotes inside a name are doubled: my"t becomes "my""t".
    /// </summary>
    private static string Q(string ident) => "\"" + ident.Replace("\"", "\"\"") + "\"";

    private static List<string> Tables(SqliteConnection conn)
    {
        var t = new List<string>();
        using var cmd = conn.CreateCommand();
        // SQLite's own internal tables are skipped.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
        using var r = cmd.ExecuteReader();
        while (r.Read()) t.Add(r.GetString(0));
        return t;
    }

    private static (List<string> All, List<string> Pk) Columns(SqliteConnection conn, string table)
    {
        var all = new List<string>(); var pk = new List<(string, int)>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + Q(table) + ")";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string name = r.GetString(1);
            all.Add(name);
            // Field 5 of table_info is the column's 1-based place in the primary key, or 0 for a
            // column outside it. Sorting by it gives the key order that Shred joins and Write
            // splits.
            int pkOrd = r.GetInt32(5);
            if (pkOrd > 0) pk.Add((name, pkOrd));
        }
        return (all, pk.OrderBy(p => p.Item2).Select(p => p.Item1).ToList());
    }

    /// <summary>Any column → string for key/compare; BLOB → base64.</summary>
    private static string? Text(SqliteDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        return r.GetFieldType(i) == typeof(byte[])
            ? Convert.ToBase64String((byte[])r.GetValue(i))
            : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
    }
}
