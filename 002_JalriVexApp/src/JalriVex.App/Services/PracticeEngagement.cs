using System.Linq;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Licensing;

namespace JalriVex.App.Services;

/// <summary>
/// A throwaway company and engagement for the guided tour, so every tab has
/// something to edit while a tooltip points at it.
/// </summary>
public static class PracticeEngagement
{
    public const string Company = "Meridian Textiles Private Limited";

    /// <summary>
    /// The tour client, or null when this licence covers no engagement type worth
    /// touring.
    /// </summary>
    public static (ClientDocument Client, Engagement Engagement)? Create()
    {
        var type = PickType();
        // A null here makes Create return null, so no practice client is made when the licence
        // covers no selectable type.
        if (type is null) return null;

        // Only the two statutory audit types mark the client as a company; every other type uses
        // "other".
        var client = new ClientDocument
        {
            CompanyName   = Company,
            EntityType    = type == "Statutory Audit" || type == "Statutory Audit Consolidation"
                ? "company" : "other",
            CompanyCin    = "U17110KA2016PTC090211",
            CompanyAddr   = "Plot 42, Industrial Estate, Hubballi, Karnataka 580029",
            CompanyNotes  = "A practice client, made by the guided tour. Nothing in it is real and nothing you do to it is kept — it lives in this window and goes when the tour closes.",
        };

        // Uses the first catalogued year, and throws if that list is empty.
        var year = Catalog.FinancialYears[0];
        var engagement = Catalog.MakeEngagement(type, year, "AS");
        // Falls back to an empty firm name when the licence has no payload or no firm.
        engagement.FirmName = Licensing.LicenseService.Status.Payload?.Firm ?? "";
        engagement.EngagementNotes = "A practice engagement. Every tab, checklist and report in it " +
                                     "behaves exactly as it will on a real audit.";
        client.Engagements.Add(engagement);
        return (client, engagement);
    }

    /// <summary>
    /// Prefer the statutory audit; otherwise the first selectable type the licence covers.
    /// </summary>
    private static string? PickType()
    {
        var ent = Entitlements.Current;
        if (ent.Covers("Statutory Audit", "AS")) return "Statutory Audit";
        return Profiles.Selectable.FirstOrDefault(t => ent.Covers(t, "AS"));
    }
}
