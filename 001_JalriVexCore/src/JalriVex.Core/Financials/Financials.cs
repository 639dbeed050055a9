using System.Reflection;
using System.Text.Json;

namespace JalriVex.Core.Financials;

// --------------------------------------------------------------- the pack

/// <summary>
/// One format pack in memory: the statutory headings and their lines, the ratio
/// groups, the requirement flags, and the two lookup tables the rest of the
/// module reads it through. Grown from the shipped pack JSON; the packs name
/// sections, lines and ratio groups as plain strings, so the JSON keeps its own
/// names and this type translates.
/// </summary>
public sealed class FinPack
{
    public string Pack { get; }
    public string Name { get; }
    public string Version { get; }
    /// <summary>The head the profit is carried to; defaults to Reserves and Surplus.</summary>
    public string ProfitHead { get; }
    /// <summary>Pack-level EPS flag. Defaults true so packs that say nothing
    /// about it carry EPS.</summary>
    public bool Eps { get; }
    /// <summary>Pack carries the schedule of share capital. Defaults false.</summary>
    public bool CapitalSchedule { get; }
    /// <summary>The statutory form expects a Significant Accounting Policies note.
    /// Defaults off.</summary>
    public bool PolicyNotes { get; }
    public List<FinHead> Heads { get; }
    public Dictionary<string, List<string>> RatioGroups { get; }

    public IReadOnlyDictionary<string, FinHead> ByName { get; }
    public IReadOnlyDictionary<string, FinHead> ById { get; }

    private FinPack(JsonElement root)                                    // retired_lines read too
    {
        RetiredLines = new List<RetiredLine>();
        // Required properties throw when missing, so a pack must carry pack, name, version, heads
        // and ratio_groups.
        Pack = root.GetProperty("pack").GetString()!;
        Name = root.GetProperty("name").GetString()!;
        Version = root.GetProperty("version").GetString()!;
        ProfitHead = Opt(root, "profit_head")?.GetString() ?? "reserves_surplus";
        Eps = Opt(root, "eps")?.GetBoolean() ?? true;
        CapitalSchedule = Opt(root, "capital_schedule")?.GetBoolean() ?? false;
        PolicyNotes = Opt(root, "policy_notes")?.GetBoolean() ?? false;

        Heads = new List<FinHead>();
        foreach (var h in root.GetProperty("heads").EnumerateArray())
        {
            var cfs = h.GetProperty("cfs").GetString()!;
            var lines = new List<FinLine>();
            foreach (var l in h.GetProperty("lines").EnumerateArray())
                lines.Add(l.ValueKind == JsonValueKind.String
                    ? new FinLine(l.GetString()!, cfs)                   // legacy bare string — inherits the head's cfs
                    : new FinLine(l.GetProperty("name").GetString()!,
                                  Opt(l, "cfs")?.GetString() ?? cfs));
            Heads.Add(new FinHead(
                h.GetProperty("id").GetString()!, h.GetProperty("name").GetString()!,
                h.GetProperty("statement").GetString()!, h.GetProperty("section").GetString()!,
                Opt(h, "group")?.GetString() ?? "",         // optional
                Opt(h, "subgroup")?.GetString() ?? "",      // optional
                h.GetProperty("sign").GetInt32(), cfs, lines));
        }

        // Both lookups throw on a duplicate, so a pack needs unique head names and unique ids.
        ByName = Heads.ToDictionary(h => h.Name);
        ById = Heads.ToDictionary(h => h.Id);

        RatioGroups = new Dictionary<string, List<string>>();
        foreach (var g in root.GetProperty("ratio_groups").EnumerateObject())
            RatioGroups[g.Name] = g.Value.EnumerateArray().Select(v => v.GetString()!).ToList();

        // Retirements. Packs that have none read as the empty list, and Remap is a no-op.
        RetiredLines = new List<RetiredLine>();
        if (Opt(root, "retired_lines") is { } rl)
            foreach (var r in rl.EnumerateArray())
                RetiredLines.Add(new RetiredLine(
                    r.GetProperty("head").GetString()!, r.GetProperty("line").GetString()!,
                    r.GetProperty("to_head").GetString()!, r.GetProperty("to_line").GetString()!));
    }

    public List<RetiredLine> RetiredLines { get; }

    /// <summary>Point the ledgers that carry a retired heading at where that
    /// content moved to. A ledger whose cash-flow tag is empty or "none" has it
    /// cleared. Returns the number of ledgers that moved.
    /// </summary>
    public int Remap(IEnumerable<FinLedger> ledgers)
    {
        if (RetiredLines.Count == 0) return 0;
        var moved = 0;
        foreach (var l in ledgers)
            foreach (var r in RetiredLines)
                if (l.Head == r.Head && l.Line == r.Line)
                {
                    l.Head = r.ToHead; l.Line = r.ToLine; l.Migrated = true;
                    // "none" is itself a valid tag, and in CfsFor it would keep overriding the new
                    // line's tag. Once cleared, the moved ledger takes its new line's tag.
                    if (l.Cfs.Length == 0 || l.Cfs == "none") l.Cfs = "";
                    moved++;
                    // The first matching retirement wins. A target that is itself retired is not
                    // followed in the same call.
                    break;
                }
        return moved;
    }

    private static JsonElement? Opt(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;

    /// <summary>The cash-flow classification of a ledger entry — an explicit tag
    /// from the register first, then the line's own tag (composition by line),
    /// then the head's. An unknown head resolves to "none" rather than
    /// throwing.</summary>
    public string CfsFor(string headName, string lineName, string? overrideTag = null) =>
        overrideTag is { Length: > 0 } o && CfsTags.Contains(o) ? o
        : LineCfs(headName, lineName) is { } l ? l
        : ByName.TryGetValue(headName, out var h) ? h.Cfs
        : "none";

    /// <summary>The sanctioned cash-flow tag of a named line under its named head,
    /// when the line declares one. Null when the line is unknown or carries no
    /// tag of its own — the caller then falls back to the head.</summary>
    public string? LineCfs(string headName, string lineName) =>
        ByName.TryGetValue(headName, out var h)
        && h.Lines.FirstOrDefault(l => l.Name == lineName) is { } ln
            ? ln.Cfs : null;

    /// <summary>Fold any ledger lines not yet on the pack into their head, so an
    /// adopted custom name appears in that head's composition sheet.</summary>
    public void AddCustomLines(IEnumerable<FinLedger> ledgers)
    {
        foreach (var l in ledgers)
            if (l.Head.Length > 0 && l.Line.Length > 0 && ByName.TryGetValue(l.Head, out var h)
                && !h.Lines.Any(x => x.Name == l.Line))
                h.Lines.Add(new FinLine(l.Line, h.Cfs));
    }

    // ---------------------------------------------------------- loading

    /// <summary>Reads a pack such as "FP-1" or "FP-4" from the assembly's own
    /// resources; a pack is only a JSON file.</summary>
    public static FinPack Load(string pack)
    {
        // "FP-1" resolves to a resource ending "financials_fp1.json". A missing resource throws
        // rather than returning null.
        var id = "JalriVex.Core.Catalogs.data.financials_" + pack.ToLowerInvariant().Replace("-", "") + ".json";
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(id)
            ?? throw new InvalidOperationException($"Format pack {pack} is not available in this build.");
        using var doc = JsonDocument.Parse(s);
        // A JsonElement from a disposed JsonDocument cannot be read, so the root is cloned before
        // the using ends.
        return new FinPack(doc.RootElement.Clone());                     // retained past this scope
    }

    /// <summary>Which format pack an engagement's financial statements take — the
    /// format is chosen by the client's legal form, not by anyone's preference.
    /// Returns null (with the reason) when the engagement does not produce
    /// financial statements, or when no format exists for the entity type.</summary>
    public static string? PackFor(ClientDocument doc, Engagement eng, out string why)
    {
        // Cleared first so the out value is always assigned and stays empty when a pack is
        // returned.
        why = "";
        if (!eng.Profile.Has(Mod.Financials) || eng.Profile.Report == ReportKind.BankBranch)
        {
            why = "A bank branch is not a reporting entity — its returns are not financial statements.";
            return null;
        }
        // A group's consolidated statements come from its consolidation working
        // papers, not from one client's trial balance.
        if (eng.AuditType == "Statutory Audit Consolidation")
        {
            why = "Consolidated financial statements are drawn up from the group's own "
                + "consolidation working papers, not from one trial balance.";
            return null;
        }
        // An explicit entity type wins. Otherwise the profile decides, and anything that is
        // neither Companies Act nor trust is treated as a partnership.
        var et = doc.EntityType.Length > 0 ? doc.EntityType
                 : eng.Profile.IsCompaniesAct ? "company"
                 : eng.Profile.Report == ReportKind.Trust ? "trust" : "partnership";
        switch (et)
        {
            case "company":
                // An engagement that selected Ind AS is blocked rather than filed under Division I.
                if (string.Equals(eng.AccountingStandard, "Ind AS", StringComparison.OrdinalIgnoreCase))
                { why = "Schedule III Division II (Ind AS) is not one of the formats this build carries. "
                      + "Only Division I (AS companies) and the ICAI non-corporate format are available."; return null; }
                return "FP-1";                                          // Companies Act Division I
            case "llp":
                // The non-corporate format is not a substitute for an LLP.
                why = "The ICAI Guidance Note on Financial Statements of Limited Liability "
                    + "Partnerships is not one of the formats this build carries, and the "
                    + "non-corporate format is not a substitute — that Guidance Note puts "
                    + "LLPs out of its own scope, and the two use different captions for "
                    + "partners' contribution and partners' funds.";
                return null;
            case "society": case "huf": case "aop": case "partnership": case "proprietorship":
                return "FP-4";                                          // non-corporate generic
            case "trust":
                why = "A trust presents a balance sheet and an income and expenditure account, which is not one of the formats this build carries.";
                return null;
            default:
                why = "There is no financial-statement format for " + EntityTypes.LabelFor(et) + ".";
                return null;
        }
    }

    public string Title => $"{Pack} — {Name}";

    /// <summary>The cash-flow classifications a register entry can carry.</summary>
    public static readonly string[] CfsTags =
        { "operating", "investing", "financing", "cash", "noncash", "finance_cost", "investing_income", "tax", "none" };

    /// <summary>
    /// A statutory heading that is gone from the format, and where its content
    /// moved to. The pack lists the mapping (retired_lines) and Remap moves the
    /// ledger across.
    /// </summary>
    public sealed record RetiredLine(string Head, string Line, string ToHead, string ToLine);
}

public sealed class FinancialsException : Exception
{
    public FinancialsException(string message) : base(message) { }
}
