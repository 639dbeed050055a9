using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core.Catalogs;

/// <summary>
/// Generic accessors over an <see cref="Engagement"/>'s attachment / sign-off
/// stores for reports. Lives in core so the native report writer doesn't have
/// to duplicate store-shape knowledge.
///
/// Attachment item keys per module:
///     wp                → workpaper key
///     pad               → <c>pad_&lt;key&gt;</c>       (pre-audit doc slot)
///     fin               → <c>&lt;key&gt;</c>            (financials doc)
///     ifc               → <c>&lt;secKey&gt;_q_&lt;qKey&gt;</c>
///     caro / ls / sch3  → <c>&lt;itemKey&gt;</c>
///     consol            → <c>&lt;itemKey&gt;</c>
///
/// Sign stores:
/// • <c>Workpapers[key].Sign</c>
/// • <c>Ifc[secKey][qKey].Sign</c>
/// • <c>FinChecklist/Caro/Sch3/LegalSec/Consol[itemKey].Sign</c>
/// </summary>
public static class EngagementReport
{
    /// <summary>Human label for a module bucket. Falls back to the bucket's
    /// uppercase form for unknown buckets.</summary>
    public static string BucketName(string bucket) => bucket switch
    {
        "wp"    => "Notes / Clauses",
        "pad"   => "Pre-Audit Documents",
        "fin"   => "Financials",
        "ifc"   => "IFC Checklist",
        "caro"  => "CARO Checklist",
        "ls"    => "Legal & Secretarial",
        "sch3"  => "Schedule III",
        "consol"=> "Consolidation Documents",
        _       => bucket.ToUpperInvariant(),
    };

    /// <summary>Resolve a human label for an item key found in an attachment's
    /// Header. Honours the per-engagement renumbering for workpapers.</summary>
    public static string AttachmentLabel(Engagement eng, string bucket, string itemKey)
        => bucket switch
        {
            "wp"   => WorkpaperLabel(eng, itemKey),
            "pad"  => Catalog.PreAudit.Statutory.Concat(Catalog.PreAudit.Tax)
                          .FirstOrDefault(d => $"pad_{d.Key}" == itemKey)?.Label
                      ?? Strip(itemKey, "pad_"),
            "fin"  => Catalog.FinancialsDocs.Statutory.Concat(Catalog.FinancialsDocs.Tax)
                          .FirstOrDefault(d => d.Key == itemKey)?.Label ?? itemKey,
            "ifc"  => IfcLabelByAttachKey(eng, itemKey),
            "caro" => Label(Catalog.CaroItemsFor(eng),    itemKey),
            "ls"   => Label(Catalog.LegalSecItemsFor(eng), itemKey),
            "sch3" => Label(Catalog.Sch3ItemsFor(eng),     itemKey),
            "consol"=> Catalog.ConsolItems.FirstOrDefault(i => i.Key == itemKey)?.Label ?? itemKey,
            _      => itemKey,
        };

    /// <summary>Every user-set signature on the engagement, flattened into
    /// (section, label, sign) rows for report rendering.</summary>
    public static IEnumerable<SignItem> SignedItems(Engagement eng)
    {
        // Workpapers.
        foreach (var (key, ws) in eng.Workpapers)
        {
            // Unsigned entries are skipped, so only sign-offs that were actually set produce rows.
            if (ws.Sign.IsEmpty) continue;
            yield return new SignItem(eng.Profile.Workpapers.TabTitle, WorkpaperLabel(eng, key), ws.Sign);
        }
        // Financials checklist.
        foreach (var it in StatusItems("Financials — Checklist",
            Catalog.FinChecklistItems.Select(i => (i.Key, i.Label)),
            eng.FinChecklist))
            yield return it;
        // IFC.
        foreach (var (sec, questions) in eng.Ifc)
            foreach (var (qk, an) in questions)
            {
                if (an.Sign.IsEmpty) continue;
                yield return new SignItem("IFC Checklist", IfcQuestionLabel(eng, sec, qk), an.Sign);
            }
        // CARO/Sch3/LegalSec/Consol — status grids.
        foreach (var it in StatusItems("CARO Checklist",
            Catalog.CaroItemsFor(eng).Where(i => i.Kind == "item").Select(i => (i.Key, i.Label)),
            eng.Caro)) yield return it;
        foreach (var it in StatusItems("Schedule III",
            Catalog.Sch3ItemsFor(eng).Where(i => i.Kind == "item").Select(i => (i.Key, i.Label)),
            eng.Sch3)) yield return it;
        foreach (var it in StatusItems("Legal & Secretarial",
            Catalog.LegalSecItemsFor(eng).Where(i => i.Kind == "item").Select(i => (i.Key, i.Label)),
            eng.LegalSec)) yield return it;
        foreach (var it in StatusItems("Consolidation Documents",
            Catalog.ConsolItems.Where(i => i.Kind == "item").Select(i => (i.Key, i.Label)),
            eng.Consol)) yield return it;
    }

    /// <summary>
    /// Rows follow the store's enumeration order, not catalog order. Store keys absent from the
    /// catalog keep the raw key as their label.
    /// </summary>
    private static IEnumerable<SignItem> StatusItems(
        string section,
        IEnumerable<(string Key, string Label)> catalog,
        Dictionary<string, StatusText> store)
    {
        // ToDictionary throws on a duplicate key, so catalog keys passed here must be unique. Only
        // "item" rows reach this point, so store keys belonging to headings fall back to the raw
        // key.
        var labels = catalog.ToDictionary(c => c.Key, c => c.Label);
        foreach (var (key, st) in store)
        {
            if (st.Sign.IsEmpty) continue;
            yield return new SignItem(section, labels.GetValueOrDefault(key, key), st.Sign);
        }
    }

    /// <summary>Resolve a workpaper key to its current display label
    /// ("Notes 1 — Corporate Information"), honouring per-engagement renumbering.
    /// The eyebrow noun follows the subsection's workpaper mode (Notes / Clauses).</summary>
    public static string WorkpaperLabel(Engagement eng, string key)
    {
        var noun = eng.Profile.Workpapers.Noun;
        var row = WorkpaperList.Rows(eng).FirstOrDefault(r => r.Key == key);
        // TrimEnd removes a dangling separator when the name is empty, so "Notes 3 — " becomes
        // "Notes 3". Any trailing spaces or dashes in the name itself are removed too.
        if (row is not null) return $"{noun} {row.Num} — {row.Name}".TrimEnd(' ', '—');
        var ws = eng.Workpapers.GetValueOrDefault(key);
        // This handles a key missing from the current rows. The stored DisplayNum is used when
        // set; otherwise the key minus the profile prefix is used. With no stored entry at all,
        // the label is just the noun and the stripped key.
        var num = string.IsNullOrWhiteSpace(ws?.DisplayNum) ? Strip(key, eng.Profile.Workpapers.Prefix) : ws.DisplayNum;
        return $"{noun} {num} — {ws?.DisplayName}".TrimEnd(' ', '—');
    }

    /// <summary>Resolve an IFC qkey to a display label. Format:
    /// "Section name: number. Question text", or "section key · number" when
    /// the question is not in the catalog.</summary>
    public static string IfcQuestionLabel(Engagement eng, string sec, string qk)
    {
        var section = Catalog.IfcChecklistsFor(eng).FirstOrDefault(s => s.Key == sec);
        var q = section?.Questions.FirstOrDefault(x => x.Key == qk);
        // Strip the q_ prefix (display the raw number).
        var num = qk.Replace("q_", "");
        return q is not null
            ? $"{section!.Name}: {num}. {q.Label}"
            : $"{sec} · {num}";
    }

    private static string IfcLabelByAttachKey(Engagement eng, string attachKey)
    {
        // Only the first "_q_" splits the key, so section keys must not contain it. For example,
        // "sec1_q_4" splits at index 4 into section "sec1" and qkey "q_4"; idx + 3 skips the three
        // characters of "_q_".
        var idx = attachKey.IndexOf("_q_", StringComparison.Ordinal);
        if (idx < 0) return attachKey;
        return IfcQuestionLabel(eng, attachKey[..idx], "q_" + attachKey[(idx + 3)..]);
    }


    private static string Label(List<KeyLabelKind> items, string key)
        => items.FirstOrDefault(i => i.Key == key)?.Label ?? key;

    /// <summary>
    /// The comparison is ordinal, and a string without the prefix is returned unchanged.
    /// </summary>
    private static string Strip(string s, string prefix)
        => s.StartsWith(prefix, StringComparison.Ordinal) ? s[prefix.Length..] : s;
}

/// <summary>One row in the report's signature column. Section groups rows; Label is the
/// per-row header (workpaper title, question text, or checklist item); Sign is the
/// row's sign-off.</summary>
public sealed record SignItem(string Section, string Label, SignOff Sign);
