using JalriVex.Core.Catalogs;

namespace JalriVex.Core;

/// <summary>The Management Representation Letter: the catalog's sections and asks, each ask
/// overridable per engagement, plus engagement-specific (custom) paragraphs woven into any section or
/// carried at the end. Each row carries its catalog reference beside it.
///
/// Only what the user changes is stored: each override is keyed by catalog key in the engagement's
/// paragraphs, and one with unchanged text and default inclusion is dropped.</summary>
public static class Mrl {
    /// <summary>Section key that custom paragraphs with no catalog section fall back to.</summary>
    public const string OrphanSection = "mr_extra_h";
    /// <summary>Heading the carried-over paragraphs sit under.</summary>
    public const string OrphanSectionLabel = "Additional Representations";

    /// <summary>Key of a new engagement-specific (custom) paragraph.</summary>
    public static string NewCustomKey() => "cx_" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>True for an engagement-specific paragraph, told by its "cx_" key: custom paragraphs
    /// are extra and removable, never defaulted in or restored when trimmed.</summary>
    public static bool IsCustom(string key) => key.StartsWith("cx_", StringComparison.Ordinal);

    /// <summary>One displayed line: a canonical ask (key/ref/section) or an engagement
    /// paragraph (custom), with inclusion, the edited flag, and the catalog reference beside it.</summary>
    public sealed record Row(string Key, string Section, string Text, string Ref, bool IsHeader,
        bool Included, bool Custom, bool Edited);

    /// <summary>Whether a canonical ask is in the letter by default: every item without a standard,
    /// and of the standard-specific ones only those for the engagement's accounting standard.</summary>
    static bool DefaultIncluded(MrlItem item, Engagement eng) => item.Kind == "item"
        && (item.Std.Length == 0 || item.Std == (eng.AccountingStandard ?? "AS"));

    /// <summary>Sections in document order, each followed by its engagement paragraphs; a custom
    /// paragraph with no catalog section lands at the end so it's never lost.</summary>
    public static List<Row> Rows(Engagement eng) {
        var canon = Catalog.MrlItemsFor(eng);
        var overrides = eng.Mrl.Paras.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last()); // last wins
        var rows = new List<Row>(); var placed = new HashSet<string>(StringComparer.Ordinal); string current = "";
        void addCustomIn(string sectionKey) {
            foreach (var p in eng.Mrl.Paras.Where(p => IsCustom(p.Key) && p.Section == sectionKey)) {
                rows.Add(new Row(p.Key, sectionKey, p.Text, "", false, p.Included, true, false));
                placed.Add(p.Key);
            }
        }
        foreach (var item in canon) {
            if (item.Kind == "header") {
                // Flush the custom paragraphs of the section just finished before opening the next
                // one. On the first header this puts any paragraph with an empty section ahead of
                // every heading.
                addCustomIn(current); current = item.Key;
                rows.Add(new Row(item.Key, item.Key, item.Label, item.Ref, true, true, false, false));
                continue;
            }
            overrides.TryGetValue(item.Key, out var o);
            // An override with empty text changes only inclusion, so the catalog label still shows
            // and the row is not marked edited.
            bool edited = o is not null && o.Text.Length > 0 && o.Text != item.Label;
            rows.Add(new Row(item.Key, current, edited ? o!.Text : item.Label, item.Ref, false,
                o?.Included ?? DefaultIncluded(item, eng), false, edited));
        }
        // The last section has no following header to flush it, so its custom paragraphs are added
        // here.
        addCustomIn(current);
        // Custom paragraphs whose section matched no header are gathered under one trailing
        // heading rather than dropped.
        var orphans = eng.Mrl.Paras.Where(p => IsCustom(p.Key) && !placed.Contains(p.Key)).ToList();
        if (orphans.Count > 0) {
            rows.Add(new Row(OrphanSection, OrphanSection, OrphanSectionLabel, "", true, true, false, false));
            foreach (var p in orphans) rows.Add(new Row(p.Key, OrphanSection, p.Text, "", false, p.Included, true, false));
        }
        return rows;
    }

    /// <summary>The letter grouped as letter paragraphs under section headings, in document order,
    /// keeping only the included, non-blank ones.</summary>
    public static List<(string Heading, List<Row> Rows)> Letter(Engagement eng) {
        var sections = new List<(string Heading, List<Row> Rows)>();
        string heading = ""; var current = new List<Row>();
        foreach (var r in Rows(eng)) {
            if (r.IsHeader) {
                // A heading whose paragraphs are all excluded or blank never reaches the letter.
                if (current.Count > 0) sections.Add((heading, current));
                heading = r.Text; current = [];
            } else if (r.Included && r.Text.Trim().Length > 0) {
                current.Add(r);
            }
        }
        if (current.Count > 0) sections.Add((heading, current));
        return sections;
    }

    public static void SetIncluded(Engagement eng, string key, bool included)
        => Update(eng, key, p => p.Included = included);
    public static void SetText(Engagement eng, string key, string text) => Update(eng, key, p => p.Text = text);

    /// <summary>Adds an engagement-specific paragraph (custom) to a section; it is stored for this
    /// engagement and woven into the letter under that section.</summary>
    public static MrlPara AddCustom(Engagement eng, string sectionKey, string text = "") {
        var p = new MrlPara { Key = NewCustomKey(), Section = sectionKey, Text = text, Included = true };
        eng.Mrl.Paras.Add(p);
        return p;
    }

    /// <summary>Removes an engagement-specific paragraph (custom).</summary>
    public static void Remove(Engagement eng, string key) => eng.Mrl.Paras.RemoveAll(p => p.Key == key);

    /// <summary>Creates the override on first touch; one whose text is unchanged and included by
    /// default isn't kept, so the store only ever holds real changes.</summary>
    static void Update(Engagement eng, string key, Action<MrlPara> change) {
        var para = eng.Mrl.Paras.FirstOrDefault(x => x.Key == key);
        if (para is null) {
            var item = Catalog.MrlItemsFor(eng).FirstOrDefault(i => i.Key == key);
            // A key that is neither stored nor in the catalog stores nothing. This includes a
            // custom key that was already removed.
            if (item is null) return;
            // Seed inclusion from the default so a text-only edit does not silently change whether
            // the ask is in the letter.
            para = new MrlPara { Key = key, Included = DefaultIncluded(item, eng) };
            eng.Mrl.Paras.Add(para);
        }
        change(para);
        if (IsCustom(para.Key)) return;   // the user's own paragraph, kept as he left it
        var canon = Catalog.MrlItemsFor(eng).FirstOrDefault(i => i.Key == key);
        // Empty text counts as unchanged, matching how Rows shows the catalog label for it.
        if (canon is not null && para.Included == DefaultIncluded(canon, eng)
            && (para.Text.Length == 0 || para.Text == canon.Label))
            eng.Mrl.Paras.Remove(para);   // back to plain default: drop the override
    }

    /// <summary>Counts over the paragraph rows: included, total, and how many are custom.</summary>
    public static (int Included, int Total, int Custom) Counts(Engagement eng) {
        // Header rows are left out, including the trailing orphan heading, so only paragraphs are
        // counted.
        var rows = Rows(eng).Where(r => !r.IsHeader).ToList();
        return (rows.Count(r => r.Included), rows.Count, rows.Count(r => r.Custom));
    }
}
