using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core.Licensing;

/// <summary>What the signed-in seat may use. A null payload, or one with
/// no features, is unrestricted.</summary>
public sealed class Entitlements
{
    public static readonly Entitlements Unrestricted = new(null, "");
    /// <summary>
    /// Stays unrestricted until something assigns it.
    /// </summary>
    public static Entitlements Current { get; set; } = Unrestricted;

    private readonly HashSet<string>? _features;
    public const string IndAs = "indas";

    /// <summary>Engagement types and their feature codes.</summary>
    public static readonly IReadOnlyDictionary<string, string> EngagementFeatures =
        new Dictionary<string, string>
        {
            ["Statutory Audit"] = "stat",
            ["Tax Audit"] = "tax",
            ["Statutory Audit Consolidation"] = "consol",
            ["Statutory Audit Non-Corporate"] = "noncorp",
            ["Bank Branch Audit"] = "bank",
            ["Trust Audit"] = "trust",
        };

    public string Tier { get; }
    private Entitlements(HashSet<string>? features, string tier) { _features = features; Tier = tier; }
    public bool Restricted => _features is not null;
    public bool Has(string feature) => _features is null || _features.Contains(feature);

    /// <summary>Whether the seat's plan covers an engagement type and — for
    /// Ind AS work — the accounting standard set.</summary>
    public bool Covers(string? auditType, string? accountingStandard = null)
        => (auditType is null || !EngagementFeatures.TryGetValue(auditType, out var f) || Has(f))
        && (accountingStandard != "Ind AS" || Has(IndAs));

    public static Entitlements From(LicensePayload? payload)
    {
        if (payload is null) return Unrestricted;
        // Codes are trimmed, blanks dropped and lowercased, so "Stat, ,TAX" gives {stat, tax}. Has
        // compares case-sensitively, so callers must pass lowercase codes.
        var f = payload.Features.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.ToLowerInvariant()).ToHashSet();
        // A payload whose feature list is empty after parsing is unrestricted, and its tier is
        // dropped.
        return f.Count == 0 ? Unrestricted : new Entitlements(f, payload.Tier.Trim());
    }

    /// <summary>The upsell line shown where a gated action is refused.</summary>
    public string UpsellFor(string what)
        => $"{what} is not included in your {(Tier.Length > 0 ? Tier + " " : "")}plan.\n\n"
           + $"Contact {Brand.Vendor} to add it — {Brand.Site}";
}
