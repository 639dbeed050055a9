/*
 * Reads JSON catalogs embedded in the assembly into static read-only fields when the Catalog type
 * is first used, then answers which checklist, note, clause, letter or guidance list applies to a
 * given Engagement. Loading goes through helpers that find a resource by name suffix and
 * deserialize it with snake_case names; some files are maps of named sets whose
 * underscore-prefixed keys are skipped. Lookups take the engagement's stamped version or, when
 * that is empty, the FY-to-version default from DefaultVersion, and fall back to the
 * last-enumerated set when that version is absent. MakeEngagement stamps all these versions up
 * front.
 */
using System.Text.Json;

namespace JalriVex.Core.Catalogs;

/// <summary>
/// Every catalog field is built by a static initializer, so a missing resource, two resources
/// sharing a suffix, or malformed JSON surfaces as a TypeInitializationException on first access to
/// any member of this class.
/// </summary>
public static class Catalog
{
    /// <summary>
    /// Declared before the catalog fields because static initializers run in textual order; a field
    /// placed above this one would deserialize with null options and lose the snake_case mapping
    /// and case-insensitive matching.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Resolves the file by manifest-name suffix, so "changelog.json" matches any
    /// namespace-qualified name ending in ".changelog.json"; Single throws when no resource, or
    /// more than one, ends that way.
    /// </summary>
    private static T Load<T>(string name)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("." + name, StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        return JsonSerializer.Deserialize<T>(s, Opts)!;
    }

    /// <summary>
    /// Reads a root object whose properties are named sets and deserializes each property value
    /// into a list. Properties whose names start with '_' are skipped, so such keys can sit in the
    /// file without becoming sets. A repeated property name overwrites the earlier set.
    /// </summary>
    private static Dictionary<string, List<T>> LoadSets<T>(string name)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("." + name, StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var doc = JsonDocument.Parse(s);
        var dict = new Dictionary<string, List<T>>();
        foreach (var p in doc.RootElement.EnumerateObject())
            if (!p.Name.StartsWith('_')) dict[p.Name] = JsonSerializer.Deserialize<List<T>>(p.Value.GetRawText(), Opts)!;
        return dict;
    }

    /// <summary>
    /// Same set-per-property traversal and '_' filter as LoadSets, but each set is a flat
    /// string-to-string map.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> LoadKeyed(string name)
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith("." + name, StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var doc = JsonDocument.Parse(s);
        var dict = new Dictionary<string, Dictionary<string, string>>();
        foreach (var p in doc.RootElement.EnumerateObject())
            if (!p.Name.StartsWith('_')) dict[p.Name] = JsonSerializer.Deserialize<Dictionary<string, string>>(p.Value.GetRawText(), Opts)!;
        return dict;
    }

    // ---- Engagement-type data ----

    public static readonly List<string> FinancialYears = Load<List<string>>("financial_years.json");

    /// <summary>
    /// Merges the extra sections into every version's checklist. An extra section whose key already
    /// exists in that version has its questions appended; otherwise a new section is added. The new
    /// section gets its own copy of the question list, so a later append cannot change the extra
    /// file's list or another version's section.
    /// </summary>
    private static Dictionary<string, List<IfcSection>> LoadIfcChecklists()
    {
        var ifc = Load<Dictionary<string, List<IfcSection>>>("ifc_checklists.json");
        var extra = Load<List<IfcSection>>("ifc_checklists_extra.json");
        foreach (var cl in ifc.Values)
        {
            foreach (var sec in extra)
            {
                var hit = cl.FirstOrDefault(s => s.Key == sec.Key);
                if (hit == null) cl.Add(new IfcSection(sec.Key, sec.Name, new List<KeyLabel>(sec.Questions)));
                else hit.Questions.AddRange(sec.Questions);
            }
        }
        return ifc;
    }

    public static readonly List<ChangelogEntry> Changelog = Load<List<ChangelogEntry>>("changelog.json");

    // Key -> label lists.
    public static readonly Dictionary<string, List<KeyLabel>> TaxAuditClauses = Load<Dictionary<string, List<KeyLabel>>>("tax_audit_clauses.json");
    public static readonly Dictionary<string, List<KeyLabel>> AsNotes = Load<Dictionary<string, List<KeyLabel>>>("as_notes.json");
    public static readonly Dictionary<string, List<KeyLabel>> IndAsNotes = Load<Dictionary<string, List<KeyLabel>>>("ind_as_notes.json");
    public static readonly Dictionary<string, List<KeyLabelKind>> CaroItems = Load<Dictionary<string, List<KeyLabelKind>>>("caro_items.json");

    // Clause/note -> process guidance.
    public static readonly Dictionary<string, Dictionary<string, string>> TaxProcessNotes = Load<Dictionary<string, Dictionary<string, string>>>("tax_process_notes.json");
    /// <summary>
    /// Keyed by the resolved tax form version, then by clause key with "cl_" removed, which is how
    /// ScheduleFor looks it up.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, ClauseSchedule>> TaxSchedules = Load<Dictionary<string, Dictionary<string, ClauseSchedule>>>("form26_schedules.json");
    public static readonly Dictionary<string, Dictionary<string, string>> AsProcessNotes = Load<Dictionary<string, Dictionary<string, string>>>("as_process_notes.json");
    public static readonly Dictionary<string, Dictionary<string, string>> IndAsProcessNotes = Load<Dictionary<string, Dictionary<string, string>>>("ind_as_process_notes.json");
    /// <summary>
    /// Bucket, then item key, then guidance text; read by GuidanceFor.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> ChecklistGuidance = LoadKeyed("checklist_guidance.json");

    // IfC
    public static readonly Dictionary<string, List<IfcSection>> IfcChecklists = LoadIfcChecklists();

    // Sch III / legal / consolidation / going concern.
    public static readonly Dictionary<string, List<KeyLabelKind>> LegalSecItems = Load<Dictionary<string, List<KeyLabelKind>>>("legal_sec_items.json");
    public static readonly List<KeyLabelKind> ConsolItems = Load<List<KeyLabelKind>>("consol_items.json");
    public static readonly List<KeyLabelKind> GoingConcernItems = Load<List<KeyLabelKind>>("going_concern_items.json");
    public static readonly Dictionary<string, List<KeyLabelKind>> Sch3Items = Load<Dictionary<string, List<KeyLabelKind>>>("sch3_items.json");
    public static readonly List<KeyLabel> FinChecklistItems = Load<List<KeyLabel>>("fin_checklist_items.json");

    // New engagement types.
    public static readonly Dictionary<string, List<KeyLabel>> NcNotes = LoadSets<KeyLabel>("nc_notes.json");
    public static readonly Dictionary<string, Dictionary<string, string>> NcProcessNotes = Load<Dictionary<string, Dictionary<string, string>>>("nc_process_notes.json");
    public static readonly Dictionary<string, List<KeyLabel>> BbProgramme = LoadSets<KeyLabel>("bb_programme.json");
    /// <summary>
    /// Built with LoadSets2, which skips '_'-prefixed set names just as LoadSets does.
    /// </summary>
    public static readonly Dictionary<string, Dictionary<string, string>> BbProcessNotes = LoadSets2("bb_process_notes.json");
    public static readonly Dictionary<string, List<KeyLabel>> T10Clauses = LoadSets<KeyLabel>("t10_clauses.json");
    public static readonly Dictionary<string, Dictionary<string, string>> T10ProcessNotes = LoadSets2("t10_process_notes.json");
    /// <summary>
    /// These files hold their list under an "items" property, read through the ItemsFile wrapper.
    /// </summary>
    public static readonly List<DeedItem> DeedItems = Load<ItemsFile<DeedItem>>("nc_deed_items.json").Items;
    public static readonly Dictionary<string, List<KeyLabelKind>> LfarItems = LoadSets<KeyLabelKind>("lfar_items.json");
    public static readonly List<KeyLabelKind> BankCertItems = Load<ItemsFile<KeyLabelKind>>("bank_cert_items.json").Items;
    public static readonly List<KeyLabelKind> GhoshJilaniItems = Load<ItemsFile<KeyLabelKind>>("ghosh_jilani_items.json").Items;
    public static readonly List<KeyLabelKind> TrustComplianceItems = Load<List<KeyLabelKind>>("trust_compliance_items.json");

    // ---- IRAC asset classification ----
    public sealed record IracClass(
        string Key, string Label, string Group, double? SecuredPct, double? UnsecuredPct,
        string Note = "", string Rule = "prorata",
        double? UnsecuredTestPct = null, double? InfraEscrowPct = null);

    public sealed record IracCatalog(string Version, List<IracClass> Classes);

    public static readonly IracCatalog Irac = Load<IracCatalog>("irac_classes.json");

    /// <summary>
    /// Statutory and Tax index Sets on each access, so they throw KeyNotFoundException when the
    /// file has no set with that name.
    /// </summary>
    public sealed record PreAuditDocs(Dictionary<string, List<KeyLabel>> Sets)
    {
        public List<KeyLabel> Statutory => Sets["statutory"];
        public List<KeyLabel> Tax => Sets["tax"];
    }

    public static readonly PreAuditDocs PreAudit = new(LoadSets<KeyLabel>("pre_audit_docs.json"));
    public static readonly Dictionary<string, List<KeyLabel>> PermanentFile =
        LoadSets<KeyLabel>("permanent_file.json");

    public sealed record MrlParas(Dictionary<string, List<MrlItem>> Sets)
    {
        public List<MrlItem> Statutory => Sets["statutory"];
        public List<MrlItem> Tax => Sets["tax"];
    }

    public static readonly MrlParas Mrl = new(LoadSets<MrlItem>("mrl_paras.json"));
    public static readonly List<CaroReportItem> CaroReport = Load<CaroReportCatalog>("caro_report.json").Items;

    public sealed record EngLetterParas(Dictionary<string, List<LetterItem>> Sets)
    {
        public List<LetterItem> Statutory => Sets["statutory"];
        public List<LetterItem> Tax => Sets["tax"];
    }

    public static readonly EngLetterParas EngLetter = new(LoadSets<LetterItem>("eng_letter_paras.json"));

    public sealed record DeedItem(string Key, string Label, string Kind,
        List<string>? Applies = null, string Ref = "", string Src = "", bool Verified = true);

    /// <summary>
    /// Wrapper for files whose root is an object holding the list under "items".
    /// </summary>
    public sealed record ItemsFile<T>(List<T> Items);

    public sealed record FinDocs(Dictionary<string, List<KeyLabelKind>> Sets, Dictionary<string, string> SectionLabels)
    {
        public List<KeyLabelKind> Statutory => Sets["statutory"];
        public List<KeyLabelKind> Tax => Sets["tax"];
    }

    public static readonly FinDocs FinancialsDocs = LoadFinDocs();

    /// <summary>
    /// Splits financials_docs.json: the "section_labels" property becomes the label map and every
    /// other top-level property becomes a document set, with no '_' filter here. If the file has no
    /// section_labels, the label map stays empty.
    /// </summary>
    private static FinDocs LoadFinDocs()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames()
            .Single(n => n.EndsWith(".financials_docs.json", StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var doc = JsonDocument.Parse(s);
        var sets = new Dictionary<string, List<KeyLabelKind>>();
        var labels = new Dictionary<string, string>();
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (p.Name == "section_labels") labels = JsonSerializer.Deserialize<Dictionary<string, string>>(p.Value.GetRawText(), Opts)!;
            else sets[p.Name] = JsonSerializer.Deserialize<List<KeyLabelKind>>(p.Value.GetRawText(), Opts)!;
        }
        return new FinDocs(sets, labels);
    }

    public sealed record VarianceDefaults(List<VarianceRow> Bs, List<VarianceRow> Pl,
        List<VarianceRow> BsIndAs, List<VarianceRow> PlIndAs, double ThresholdPct);

    public static readonly VarianceDefaults DefaultVariance = LoadVarianceDefaults();

    /// <summary>
    /// Requires bs, pl, bs_indas, pl_indas and threshold_pct at the root; GetProperty throws
    /// KeyNotFoundException for any that is missing. Row arrays go through
    /// LegacyJson.ParseVarianceRows instead of the serializer options.
    /// </summary>
    private static VarianceDefaults LoadVarianceDefaults()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames().Single(n => n.EndsWith(".default_variance_rows.json", StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var doc = JsonDocument.Parse(s);
        var root = doc.RootElement;
        var bs = LegacyJson.ParseVarianceRows(root.GetProperty("bs"));
        var pl = LegacyJson.ParseVarianceRows(root.GetProperty("pl"));
        var bsIndAs = LegacyJson.ParseVarianceRows(root.GetProperty("bs_indas"));
        var plIndAs = LegacyJson.ParseVarianceRows(root.GetProperty("pl_indas"));
        var pct = root.GetProperty("threshold_pct").GetDouble();
        return new VarianceDefaults(bs, pl, bsIndAs, plIndAs, pct);
    }

    // Link sections: ICAI Guidance Notes and other resources.
    public static readonly List<LinkSection> IcaiGuidanceNotes = Load<List<LinkSection>>("icai_guidance_notes.json");
    public static readonly List<LinkSection> OtherResources = Load<List<LinkSection>>("other_resources.json");

    // FY -> version defaults.
    public sealed record VersionByFy(
        Dictionary<string, string> Form3cd,
        Dictionary<string, string> Caro,
        Dictionary<string, string> NotesAs,
        Dictionary<string, string> NotesIndas,
        Dictionary<string, string> Sch3,
        Dictionary<string, string> LegalSec,
        Dictionary<string, string> Ifc);

    public static readonly VersionByFy VersionsByFy = Load<VersionByFy>("version_by_fy.json");

    /// <summary>
    /// An exact key wins. Otherwise keys containing a four-digit year are sorted by that year, and
    /// the latest one not after fy's year is used; the earliest is used when fy is older or has no
    /// year. Example: keys "2019-20"-&gt;a and "2021-22"-&gt;b give a for "2020-21", b for
    /// "2023-24" and a for "2017-18". If no key has a year, the last value is returned; an empty
    /// map throws InvalidOperationException.
    /// </summary>
    public static string DefaultVersion(Dictionary<string, string> fyMap, string fy)
    {
        if (fyMap.TryGetValue(fy, out var exact)) return exact;
        // Keys without a year (FyYear 0) are dropped. OrderBy is stable, so two keys with the same
        // year keep map order, and Last picks the later one.
        var keyed = fyMap.Where(kv => FyYear(kv.Key) > 0).OrderBy(kv => FyYear(kv.Key)).ToList();
        if (keyed.Count == 0) return fyMap.Values.Last();
        var year = FyYear(fy);
        if (year <= 0 || year < FyYear(keyed[0].Key)) return keyed[0].Value;
        return keyed.Last(kv => FyYear(kv.Key) <= year).Value;
    }

    // First run of four digits in the FY string, or 0 if there is none.
    private static int FyYear(string fy)
    {
        // Checking each char first stops int.TryParse from accepting a window such as "-123" or "
        // 202". For "FY2021-22" the window at index 2 gives 2021.
        for (var i = 0; i + 4 <= fy.Length; i++)
            if (fy.AsSpan(i, 4).ToArray().All(char.IsAsciiDigit) && int.TryParse(fy.AsSpan(i, 4), out var y))
                return y;
        return 0;
    }

    public static readonly Dictionary<string, PadTemplate> PadTemplates = Load<Dictionary<string, PadTemplate>>("pad_templates.json");

    // Tax engagements read VersionsByFy.Form3cd rather than the accounting standard's map.
    public static string TaxFormVersion(Engagement eng) =>
        string.IsNullOrEmpty(eng.Form3cdVersion) ? DefaultVersion(VersionsByFy.Form3cd, eng.FinancialYear) : eng.Form3cdVersion!;
    /// <summary>
    /// True only for tax engagements whose resolved form version begins with "form26"; SetFor uses
    /// it to prefer a "tax26" set.
    /// </summary>
    public static bool IsForm26(Engagement eng) => eng.IsTax && TaxFormVersion(eng).StartsWith("form26", StringComparison.Ordinal);

    /// <summary>
    /// Returns the legacy warning only for a tax engagement whose resolved form version is exactly
    /// "3cd_2018", and null for everything else, including every non-tax type.
    /// </summary>
    public static string? CatalogWarning(Engagement eng)
    {
        if (!eng.IsTax || TaxFormVersion(eng) != "3cd_2018") return null;
        return "LEGACY CLAUSE LIST — this engagement is pinned to the pre-amendment Form 3CD clause list carried over from the old app. Its clause captions are shifted by 2 to 4 positions against the notified form, and so are the process notes: what this tab calls clause 26 is section 43B in the notified form, clause 21 is the whole 21(a)-(i) inadmissibles block, and clause 4 is indirect-tax registrations. Read every caption against the notified form before relying on it, and start a new engagement on the current clause list for any report you intend to sign.";
    }


    // ---- Pre-audit / setup: per-type sets ----
    private static List<T> SetFor<T>(Dictionary<string, List<T>> sets, Engagement eng, List<T> fallback) =>
        IsForm26(eng) && sets.TryGetValue("tax26", out var t) ? t : sets.TryGetValue(eng.Profile.CatalogSet, out var s) ? s : fallback;

    // Item lists for the newer audit types; null for types that use ItemsFor's clause/note sets.
    private static List<KeyLabel>? NewTypeItemsFor(Engagement eng) => eng.AuditType switch
    {
        "Statutory Audit Non-Corporate" => Latest(NcNotes),
        "Bank Branch Audit" => Latest(BbProgramme),
        "Trust Audit" => T10Clauses.TryGetValue(eng.TrustForm == "10B" ? "t10b_2023" : "t10bb_2023", out var t) ? t : T10Clauses.Values.Last(),
        _ => null,
    };

    /// <summary>
    /// Returns null for audit types other than the three newer ones, which tells ProcessNoteFor to
    /// fall through to the tax and notes lookups. For the newer types a missing note gives "", so
    /// no fall-through happens. Non-corporate and bank branch notes come from the last-enumerated
    /// set. Trust notes use the 10B set when TrustForm is "10B" and the 10BB set for any other
    /// value, including null, falling back to the last set when that key is absent.
    /// </summary>
    private static string? NewTypeProcessNote(Engagement eng, string num) => eng.AuditType switch
    {
        "Statutory Audit Non-Corporate" => NcProcessNotes.Values.Last().GetValueOrDefault(num, ""),
        "Bank Branch Audit" => BbProcessNotes.Values.Last().GetValueOrDefault(num, ""),
        "Trust Audit" => (T10ProcessNotes.TryGetValue(eng.TrustForm == "10B" ? "t10b_2023" : "t10bb_2023", out var t) ? t : T10ProcessNotes.Values.Last()).GetValueOrDefault(num, ""),
        _ => null,
    };

    // set name -> {key -> value}
    private static Dictionary<string, Dictionary<string, string>> LoadSets2(string name)
    {
        // Same traversal and '_' filter as LoadKeyed, returning the same set-name to string-map
        // shape.
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var resource = asm.GetManifestResourceNames().Single(n => n.EndsWith("." + name, StringComparison.Ordinal));
        using var s = asm.GetManifestResourceStream(resource)!;
        using var doc = JsonDocument.Parse(s);
        var dict = new Dictionary<string, Dictionary<string, string>>();
        foreach (var p in doc.RootElement.EnumerateObject())
            if (!p.Name.StartsWith('_')) dict[p.Name] = JsonSerializer.Deserialize<Dictionary<string, string>>(p.Value.GetRawText(), Opts)!;
        return dict;
    }

    /// <summary>
    /// Treats the last-enumerated version as the current one and throws InvalidOperationException
    /// when the dictionary is empty.
    /// </summary>
    private static List<T> Latest<T>(Dictionary<string, List<T>> byVer) => byVer.Values.Last();
    public static List<KeyLabelKind> LfarItemsFor(Engagement eng) => Latest(LfarItems);

    /// <summary>
    /// "partnership", "proprietorship", "huf", "aop" and "society" all share the "firm" list,
    /// matched case-sensitively. Other types use their own list if present, else "default", which
    /// must exist or KeyNotFoundException is thrown.
    /// </summary>
    public static List<KeyLabel> PermanentFileFor(string entityType)
    {
        var key = entityType is "partnership" or "proprietorship" or "huf" or "aop" or "society" ? "firm" : entityType;
        return PermanentFile.TryGetValue(key, out var v) ? v : PermanentFile["default"];
    }
    /// <summary>
    /// SetFor tries "tax26" for Form 26 engagements, then the set named by the profile's
    /// CatalogSet, then the fallback. The fallback PreAudit.Statutory is evaluated before the call,
    /// so a file without a "statutory" set throws here even when another set would match.
    /// </summary>
    public static List<KeyLabel> PreAuditFor(Engagement eng) => SetFor(PreAudit.Sets, eng, PreAudit.Statutory);
    public static List<MrlItem> MrlItemsFor(Engagement eng) => SetFor(Mrl.Sets, eng, Mrl.Statutory);
    public static List<LetterItem> EngLetterItemsFor(Engagement eng) => SetFor(EngLetter.Sets, eng, EngLetter.Statutory);

    // Deed items that do not apply to this entity form are dropped.
    public static List<KeyLabelKind> DeedItemsFor(Engagement eng)
    {
        // An empty or null EntityForm counts as "Firm". Entries whose Kind is not "item" are
        // always kept, as are items with a null or empty Applies list; other items need the form
        // in Applies, matched case-sensitively. Example: an item applying only to "Trust" is
        // dropped for an engagement with no EntityForm.
        var form = string.IsNullOrEmpty(eng.EntityForm) ? "Firm" : eng.EntityForm!;
        return DeedItems.Where(i => i.Kind != "item" || i.Applies is not { Count: > 0 } || i.Applies.Contains(form))
            .Select(i => new KeyLabelKind(i.Key, i.Label, i.Kind, i.Src, i.Verified)).ToList();
    }

    public static List<KeyLabelKind> FinancialsDocsFor(Engagement eng) => SetFor(FinancialsDocs.Sets, eng, FinancialsDocs.Statutory);

    /// <summary>Items for which <paramref name="verified"/> returns false.</summary>
    public static IEnumerable<T> Unverified<T>(IEnumerable<T> items, Func<T, bool> verified) => items.Where(i => !verified(i));

    /// <summary>
    /// Newer audit types take their list from NewTypeItemsFor, and tax engagements use the clause
    /// list for the resolved form version. Everything else uses Ind AS notes when
    /// AccountingStandard is exactly "Ind AS", and AS notes otherwise, including when it is null.
    /// Each path falls back to the last-enumerated version when the resolved one is missing.
    /// </summary>
    public static List<KeyLabel> ItemsFor(Engagement eng)
    {
        var newType = NewTypeItemsFor(eng);
        if (newType != null) return newType;
        if (eng.IsTax)
        {
            var key = TaxFormVersion(eng);
            return TaxAuditClauses.TryGetValue(key, out var t) ? t : TaxAuditClauses.Values.Last();
        }
        var std = eng.AccountingStandard ?? "AS";
        if (std == "Ind AS")
        {
            var iv = string.IsNullOrEmpty(eng.NotesIndasVersion) ? DefaultVersion(VersionsByFy.NotesIndas, eng.FinancialYear) : eng.NotesIndasVersion!;
            return IndAsNotes.TryGetValue(iv, out var t) ? t : IndAsNotes.Values.Last();
        }
        else
        {
            var v = string.IsNullOrEmpty(eng.NotesAsVersion) ? DefaultVersion(VersionsByFy.NotesAs, eng.FinancialYear) : eng.NotesAsVersion!;
            return AsNotes.TryGetValue(v, out var t) ? t : AsNotes.Values.Last();
        }
    }

    /// <summary>
    /// Each uses the engagement's stamped version, or the FY default when the stamp is empty,
    /// through Pick.
    /// </summary>
    public static List<KeyLabelKind> CaroItemsFor(Engagement eng) => Pick(CaroItems, eng.CaroVersion, VersionsByFy.Caro, eng.FinancialYear);
    public static List<KeyLabelKind> Sch3ItemsFor(Engagement eng) => Pick(Sch3Items, eng.Sch3Version, VersionsByFy.Sch3, eng.FinancialYear);
    public static List<KeyLabelKind> LegalSecItemsFor(Engagement eng) => Pick(LegalSecItems, eng.LegalSecVersion, VersionsByFy.LegalSec, eng.FinancialYear);
    public static List<IfcSection> IfcChecklistsFor(Engagement eng) => Pick(IfcChecklists, eng.IfcVersion, VersionsByFy.Ifc, eng.FinancialYear);

    /// <summary>
    /// The two filters split sections by the "sa_" key prefix, so every section lands in exactly
    /// one of them.
    /// </summary>
    public static List<IfcSection> IfcEntityChecklistsFor(Engagement eng) => IfcChecklistsFor(eng).Where(s => !IsFileReview(s.Key)).ToList();
    public static List<IfcSection> IfcFileReviewChecklistsFor(Engagement eng) => IfcChecklistsFor(eng).Where(s => IsFileReview(s.Key)).ToList();
    public static bool IsFileReview(string sectionKey) => sectionKey.StartsWith("sa_", StringComparison.Ordinal);

    /// <summary>
    /// A stamped version that no catalog contains yields the last-enumerated list rather than an
    /// error.
    /// </summary>
    private static List<T> Pick<T>(Dictionary<string, List<T>> byVer, string? stamp, Dictionary<string, string> fyMap, string fy)
    {
        var k = string.IsNullOrEmpty(stamp) ? DefaultVersion(fyMap, fy) : stamp!;
        return byVer.TryGetValue(k, out var t) ? t : byVer.Values.Last();
    }

    /// <summary>Process guidance keyed by the checklist/note key, e.g. "cl_20_ii".</summary>
    public static string ProcessNoteFor(string key, Engagement eng)
    {
        // Item keys are "{domain}_{item}"; the newer types look up the part after the domain.
        var num = key[(key.IndexOf('_') + 1)..];
        // For "cl_20_ii" num is "20_ii"; a key without '_' gives IndexOf -1, so num is the whole
        // key.
        var noteNew = NewTypeProcessNote(eng, num);
        if (noteNew != null) return noteNew;

        if (eng.IsTax)
        {
            // Replace removes every "cl_", not only the prefix. The result is looked up in the
            // note map for the resolved form version, and a missing note yields "".
            var k = key.Replace("cl_", "");
            return (TaxProcessNotes.TryGetValue(TaxFormVersion(eng), out var t) ? t : TaxProcessNotes.Values.Last()).GetValueOrDefault(k, "");
        }
        // Non-tax keys lose every "note_" substring, so "note_12" becomes "12" before the lookup
        // in the chosen standard's notes.
        var note = key.Replace("note_", "");
        var std = eng.AccountingStandard ?? "AS";
        if (std == "Ind AS")
        {
            var iv = string.IsNullOrEmpty(eng.NotesIndasVersion) ? DefaultVersion(VersionsByFy.NotesIndas, eng.FinancialYear) : eng.NotesIndasVersion!;
            return (IndAsProcessNotes.TryGetValue(iv, out var t) ? t : IndAsProcessNotes.Values.Last()).GetValueOrDefault(note, "");
        }
        var v = string.IsNullOrEmpty(eng.NotesAsVersion) ? DefaultVersion(VersionsByFy.NotesAs, eng.FinancialYear) : eng.NotesAsVersion!;
        return (AsProcessNotes.TryGetValue(v, out var s) ? s : AsProcessNotes.Values.Last()).GetValueOrDefault(note, "");
    }

    // ---- Drill-down: bucket -> key -> guidance ----
    public static string GuidanceFor(string bucket, string key) =>
        ChecklistGuidance.TryGetValue(bucket, out var m) ? m.GetValueOrDefault(key, "") : "";

    /// <summary>
    /// Null for non-tax engagements, for a form version with no schedule map, and for a clause with
    /// no schedule. The key loses "cl_" as in ProcessNoteFor.
    /// </summary>
    public static ClauseSchedule? ScheduleFor(string key, Engagement eng)
    {
        if (!eng.IsTax || !TaxSchedules.TryGetValue(TaxFormVersion(eng), out var m)) return null;
        return m.GetValueOrDefault(key.Replace("cl_", ""));
    }

    /// <summary>
    /// Decoded once during type initialization; a value that is not valid base64 throws
    /// FormatException inside the static initializer.
    /// </summary>
    public static readonly byte[] FirmLogoPng = Convert.FromBase64String(Load<Dictionary<string, string>>("firm_logo_just.json")["png_b64"]);

    // ---- Finalisation: report-status option lists ----
    public sealed record StatusLists(
        List<string> Workpaper, List<string> IfcResponses, List<string> LegalSec,
        List<string> FinChecklist, List<string> Sch3);

    public static readonly StatusLists Statuses = Load<StatusLists>("statuses.json");

    /// <summary>
    /// Throws ArgumentException for an audit type not found in Profiles.All. Every version field is
    /// stamped from the FY maps at creation, so later lookups use a non-empty stamp as is instead
    /// of recomputing from the FY. Tax Audit gets a null AccountingStandard.
    /// </summary>
    public static Engagement MakeEngagement(string auditType, string fy, string std)
    {
        if (!Profiles.All.ContainsKey(auditType)) throw new ArgumentException("Unknown audit type: " + auditType, nameof(auditType));
        var e = new Engagement { AuditType = auditType };
        e.AccountingStandard = auditType == "Tax Audit" ? null : std;
        e.FinancialYear = fy;
        e.Form3cdVersion = DefaultVersion(VersionsByFy.Form3cd, fy);
        e.CaroVersion = DefaultVersion(VersionsByFy.Caro, fy);
        e.NotesAsVersion = DefaultVersion(VersionsByFy.NotesAs, fy);
        e.NotesIndasVersion = DefaultVersion(VersionsByFy.NotesIndas, fy);
        e.Sch3Version = DefaultVersion(VersionsByFy.Sch3, fy);
        e.LegalSecVersion = DefaultVersion(VersionsByFy.LegalSec, fy);
        e.IfcVersion = DefaultVersion(VersionsByFy.Ifc, fy);
        // Ind AS variance rows apply only when std is exactly "Ind AS" and the type is not Tax
        // Audit. Each default row goes through Clone into a fresh list, so the engagement never
        // holds the DefaultVariance lists themselves.
        var indas = std == "Ind AS" && auditType != "Tax Audit";
        e.Variance.RowsBs = (indas ? DefaultVariance.BsIndAs : DefaultVariance.Bs).Select(r => r.Clone()).ToList();
        e.Variance.RowsPl = (indas ? DefaultVariance.PlIndAs : DefaultVariance.Pl).Select(r => r.Clone()).ToList();
        return e;
    }

}
