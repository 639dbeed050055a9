/*
 * Defines the fixed engagement profiles, keyed by audit-type name, and the entity types that limit
 * which audit types may be chosen. Each profile bundles a module bit set, a report kind and a
 * workpaper mode. Profiles.For resolves a name to a profile and falls back to Statutory.
 * EntityTypes links an entity key to its allowed audit types and falls back to the full selectable
 * list. KeyFor turns free text into a key by trying the exact key, then an exact label, then
 * substring rules in a fixed order; the ID and address labels are then derived from that key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core;

/// <summary>
/// The engagement configuration for one audit type — which modules, which
/// report, which workpaper mode.
/// </summary>
public sealed record EngagementProfile(
    string AuditType,
    string CatalogSet,
    string Stamp,
    string AccentKey,
    bool IsFsAudit,
    bool IsCompaniesAct,
    WorkpaperMode Workpapers,
    ReportKind Report,
    Mod Modules)
{
    /// <summary>
    /// True when any bit of m is set in Modules. With a combined mask it returns true if at least
    /// one of those modules is on, not only when all of them are.
    /// </summary>
    public bool Has(Mod m) => (Modules & m) != 0;
}

public static class Profiles
{
    public const string Statutory = "Statutory Audit";
    public const string Tax = "Tax Audit";
    public const string Consol = "Statutory Audit Consolidation";
    public const string NonCorporate = "Statutory Audit Non-Corporate";
    public const string BankBranch = "Bank Branch Audit";
    public const string Trust = "Trust Audit";

    private const Mod Planning = Mod.PreAudit | Mod.Financials | Mod.Risk;
    private const Mod Completion = Mod.GoingConcern | Mod.EngLetter | Mod.Mrl | Mod.Sa265 | Mod.Quality;

    /// <summary>
    /// These workpaper modes are single shared instances; Notes is reused by the Statutory, Consol
    /// and NonCorporate profiles.
    /// </summary>
    private static readonly WorkpaperMode Notes = new("note_", "Note", "Notes to Accounts", "NOTES");
    private static readonly WorkpaperMode TaxClauses = new("cl_", "Clause", "Tax Audit Clauses", "TAX CLAUSES");
    private static readonly WorkpaperMode BranchProgramme = new("bb_", "Area", "Branch Audit Programme", "PROGRAMME");
    private static readonly WorkpaperMode TrustClauses = new("t10_", "Clause", "Form 10B / 10BB Annexure", "10B CLAUSES");

    /// <summary>
    /// Each key is the same constant as the profile's AuditType. The dictionary uses the default
    /// comparer, so lookups need the exact, case-sensitive audit-type string.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EngagementProfile> All = new Dictionary<string, EngagementProfile>
    {
        [Statutory] = new EngagementProfile(
            Statutory, "statutory", "STATUTORY", "accent", true, true, Notes, ReportKind.CompaniesAct,
            Mod.PreAudit | Mod.Financials | Mod.Variance | Mod.Materiality | Mod.Risk | Mod.Workpapers
            | Mod.Sch3 | Mod.Ifc | Mod.Caro | Mod.LegalSec | Mod.Confirmations | Mod.RelatedParties
            | Mod.Components | Mod.GoingConcern | Mod.EngLetter | Mod.Mrl | Mod.Sa265 | Mod.Dues
            | Mod.Scrutiny | Mod.Fjt | Mod.Quality),
        [Consol] = new EngagementProfile(
            Consol, "statutory", "CONSOLIDATION", "accent4", true, true, Notes, ReportKind.CompaniesAct,
            Mod.Financials | Mod.Materiality | Mod.Risk | Mod.RelatedParties | Mod.Components
            | Mod.GoingConcern | Mod.Mrl | Mod.Sa265 | Mod.ConsolDocs | Mod.Quality),
        [Tax] = new EngagementProfile(
            Tax, "tax", "TAX AUDIT", "accent2", false, false, TaxClauses, ReportKind.Form3CD,
            Mod.PreAudit | Mod.Financials | Mod.Risk | Mod.Workpapers | Mod.EngLetter | Mod.Mrl | Mod.Dues | Mod.Scrutiny | Mod.Fjt),
        [NonCorporate] = new EngagementProfile(
            NonCorporate, "noncorp", "NON-CORPORATE", "accent3", true, false, Notes, ReportKind.NonCorporate,
            Mod.PreAudit | Mod.Financials | Mod.Variance | Mod.Materiality | Mod.Risk | Mod.Workpapers
            | Mod.Confirmations | Mod.RelatedParties | Mod.Components | Mod.GoingConcern | Mod.EngLetter
            | Mod.Mrl | Mod.Sa265 | Mod.Deed | Mod.Dues | Mod.Scrutiny | Mod.Fjt | Mod.Quality),
        [BankBranch] = new EngagementProfile(
            BankBranch, "bank", "BANK BRANCH", "accent5", true, false, BranchProgramme, ReportKind.BankBranch,
            Mod.PreAudit | Mod.Financials | Mod.Variance | Mod.Materiality | Mod.Risk | Mod.Workpapers
            | Mod.Confirmations | Mod.EngLetter | Mod.Mrl | Mod.Lfar | Mod.Advances | Mod.Moc
            | Mod.Certificates | Mod.GhoshJilani | Mod.Quality),
        [Trust] = new EngagementProfile(
            Trust, "trust", "TRUST", "accent6", true, false, TrustClauses, ReportKind.Trust,
            Mod.PreAudit | Mod.Financials | Mod.Variance | Mod.Materiality | Mod.Risk | Mod.Workpapers
            | Mod.Confirmations | Mod.RelatedParties | Mod.Components | Mod.GoingConcern | Mod.EngLetter
            | Mod.Mrl | Mod.Sa265 | Mod.TrustCompliance | Mod.Dues | Mod.Scrutiny | Mod.Fjt | Mod.Quality)
    };

    /// <summary>
    /// An unknown audit type quietly gets the Statutory profile instead of an error. A null
    /// argument throws from TryGetValue, because Dictionary rejects null keys.
    /// </summary>
    public static EngagementProfile For(string auditType) =>
        All.TryGetValue(auditType, out var p) ? p : All[Statutory];

    /// <summary>
    /// This is the fallback list for the "other" entity type and for unrecognised entity keys. Its
    /// order differs from the dictionary above, where Consol comes before Tax.
    /// </summary>
    public static readonly string[] Selectable =
        [Statutory, Tax, Consol, NonCorporate, BankBranch, Trust];
}

/// <summary>
/// The kind of legal person being audited — company, LLP, partnership,
/// proprietorship, bank branch and so on — and the audit types open to it.
/// </summary>
public sealed record EntityType(
    string Key,
    string Label,
    string[] AuditTypes,
    string EntityForm = "");

public static class EntityTypes
{
    /// <summary>"Not stated" — every entity before this setting was introduced.</summary>
    public const string Unstated = "";

    /// <summary>
    /// One array instance is shared by six entity types, so changing an element here changes the
    /// audit types of all six.
    /// </summary>
    private static readonly string[] NonCorpAndTax =
        [Profiles.NonCorporate, Profiles.Tax];

    /// <summary>
    /// Company, trust and bank_branch give no EntityForm, so theirs is the empty default.
    /// </summary>
    public static readonly EntityType[] All =
    [
        new("company", "Company (private / public / Section 8)",
            [Profiles.Statutory, Profiles.Consol, Profiles.Tax]),
        new("llp", "Limited Liability Partnership", NonCorpAndTax, "LLP"),
        new("partnership", "Partnership Firm", NonCorpAndTax, "Firm"),
        new("proprietorship", "Sole Proprietorship", NonCorpAndTax, "Proprietorship"),
        new("huf", "Hindu Undivided Family", NonCorpAndTax, "HUF"),
        new("aop", "Association of Persons / Body of Individuals", NonCorpAndTax, "AOP-BOI"),
        new("society", "Co-operative Society", NonCorpAndTax, "Society"),
        new("trust", "Trust / Society / NGO", [Profiles.Trust, Profiles.Tax]),
        new("bank_branch", "Bank Branch", [Profiles.BankBranch]),
        new("other", "Other / not sure", Profiles.Selectable),
    ];

    /// <summary>
    /// Linear scan with an exact, case-sensitive key match. It returns null for Unstated, since no
    /// entry has an empty key.
    /// </summary>
    public static EntityType? For(string key) => All.FirstOrDefault(e => e.Key == key);

    /// <summary>
    /// An empty or unknown key yields every selectable audit type. The stored array itself is
    /// returned, not a copy.
    /// </summary>
    public static string[] AuditTypesFor(string key) => For(key)?.AuditTypes ?? Profiles.Selectable;

    /// <summary>
    /// Maps free text (spreadsheet columns, a legacy entity string) onto a key;
    /// "" when nothing recognizable is there.
    /// </summary>
    public static string KeyFor(string text)
    {
        // Lowercasing first makes the direct key check case-insensitive, so " LLP " returns "llp"
        // at the next step. A null text throws here.
        var t = text.Trim().ToLowerInvariant();
        if (t.Length == 0) return Unstated;
        if (For(t) != null) return t;
        foreach (var e in All)
            if (string.Equals(e.Label, t, StringComparison.OrdinalIgnoreCase)) return e.Key;
        // The order of these checks decides overlaps. "Limited Liability Partnership Firm" becomes
        // llp before the partner rule is reached. "Co-operative Bank" becomes bank_branch because
        // bank is tested before co-op. "NGO Society" becomes trust because trust and ngo come
        // before societ.
        if (t.Contains("llp") || t.Contains("limited liability")) return "llp";
        if (t.Contains("bank")) return "bank_branch";
        if (t.Contains("trust") || t.Contains("ngo")) return "trust";
        if (t.Contains("societ") || t.Contains("co-op") || t.Contains("coop")) return "society";
        if (t.Contains("compan") || t.Contains("pvt") || t.Contains("private") || t.Contains("ltd")) return "company";
        // "firm" counts only as the whole text, so "proprietary firm" skips this line and becomes
        // proprietorship at the next check.
        if (t.Contains("partner") || t == "firm") return "partnership";
        if (t.Contains("propriet")) return "proprietorship";
        if (t.Contains("huf") || t.Contains("hindu")) return "huf";
        if (t.Contains("aop") || t.Contains("boi") || t.Contains("association")) return "aop";
        return Unstated;
    }

    /// <summary>
    /// An empty key shows "Not stated", and an unrecognised key is shown as the raw key.
    /// </summary>
    public static string LabelFor(string key) => key.Length == 0 ? "Not stated" : For(key)?.Label ?? key;

    /// <summary>The entity-ID label, short then long.</summary>
    public static string IdLabel(string key) => key switch
    {
        "company" => "CIN",
        "llp" => "LLPIN",
        Unstated => "CIN / PAN",
        _ => "PAN",
    };
    /// <summary>
    /// Uses the same cases as IdLabel, so every non-company, non-LLP key, including unknown ones,
    /// gets PAN.
    /// </summary>
    public static string IdLabelLong(string key) => key switch
    {
        "company" => "CIN (Corporate Identity Number)",
        "llp" => "LLPIN (LLP Identification Number)",
        Unstated => "CIN / PAN",
        _ => "PAN (Permanent Account Number)",
    };

    /// <summary>The address label — statutory office for a company or LLP.</summary>
    public static string AddressLabel(string key) =>
        key is "company" or "llp" ? "Registered office address" : "Address";
}
