using System.Globalization;
using JalriVex.Core.PeerReview;

namespace JalriVex.Core;

/// <summary>The dates the law fixes for an engagement: its financial year, and the ordinary due dates of the
/// filings that follow the audit. Extensions notified by the CBDT or the MCA are not reflected.</summary>
public static class StatutoryCalendar
{
    /// <summary>One statutory date. <paramref name="Assumed"/>: run from the last day the AGM could be held,
    /// because no AGM date is recorded.</summary>
    public sealed record Due(string Label, DateTime Date, bool Assumed);

    /// <summary>"2024-25" → 1 April 2024; null when the year cannot be read.</summary>
    public static DateTime? FyStart(string fy) =>
        PrForm1.StartYear(fy) is > 0 and var y ? new DateTime(y, 4, 1) : null;

    /// <summary>"2024-25" → 31 March 2025; null when the year cannot be read.</summary>
    public static DateTime? FyEnd(string fy) =>
        PrForm1.StartYear(fy) is > 0 and var y ? new DateTime(y + 1, 3, 31) : null;

    /// <summary>The engagement's statutory dates in date order.</summary>
    public static List<Due> All(Engagement eng)
    {
        var list = new List<Due>();
        if (FyEnd(eng.FinancialYear) is not { } end) return list;
        int ay = end.Year;
        switch (eng.AuditType)
        {
            case Profiles.Statutory or Profiles.Consol:
                bool assumed = !DateTime.TryParse(eng.AgmDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var agm);
                if (assumed)
                {
                    agm = end.AddMonths(eng.FirstFinancialYear ? 9 : 6);
                    list.Add(new Due(eng.FirstFinancialYear ? "First AGM — s.96(1)" : "AGM — s.96(1)", agm, false));
                }
                list.Add(new Due(eng.IsConsol ? "AOC-4 CFS — s.137(1)" : "AOC-4 — s.137(1)", agm.AddDays(30), assumed));
                if (!eng.IsConsol)
                {
                    list.Add(new Due("MGT-7 — s.92(4)", agm.AddDays(60), assumed));
                    list.Add(new Due("Income-tax return — s.139(1)", new DateTime(ay, 10, 31), false));
                }
                break;
            case Profiles.Tax:
                list.Add(new Due("Tax audit report — s.44AB", new DateTime(ay, 9, 30), false));
                list.Add(new Due("Income-tax return — s.139(1)", new DateTime(ay, 10, 31), false));
                break;
            case Profiles.Trust:
                list.Add(new Due("Audit report in Form " + (eng.TrustForm == "10B" ? "10B" : "10BB"), new DateTime(ay, 9, 30), false));
                list.Add(new Due("Income-tax return (ITR-7) — s.139(4A)", new DateTime(ay, 10, 31), false));
                break;
            case Profiles.NonCorporate:
                if (eng.EntityForm == "LLP")
                {
                    list.Add(new Due("LLP Form 11 — annual return", new DateTime(ay, 5, 30), false));
                    list.Add(new Due("LLP Form 8 — statement of account and solvency", new DateTime(ay, 10, 30), false));
                }
                list.Add(new Due("Income-tax return — s.139(1)", new DateTime(ay, 10, 31), false));
                break;
        }
        return list.OrderBy(d => d.Date).ToList();
    }

    /// <summary>The first of the engagement's statutory dates that falls on or after <paramref name="today"/>; once
    /// all have passed, the last of them, which is then overdue. Null when the engagement has none.</summary>
    public static Due? Next(Engagement eng, DateTime today)
    {
        var all = All(eng);
        return all.FirstOrDefault(d => d.Date.Date >= today.Date) ?? all.LastOrDefault();
    }
}
