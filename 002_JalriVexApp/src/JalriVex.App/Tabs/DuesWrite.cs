using System.Text;
using JalriVex.App.Services; // DocumentSession
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Dues;

namespace JalriVex.App.Tabs;

/// <summary>
/// What a branch of the workup is prepared to <em>write into the workpapers</em>.
///
/// A compliance fact belongs in a checklist store. The essay beside the audit report clauses
/// writes through <see cref="EngagementWrite.IntoClause"/>.
///
/// Which fact lands where:
/// <list type="bullet">
///   <item>contributions  → the clause-20 essay.</item>
///   <item>late           → the clause-26 essay.</item>
///   <item>CARO 3(vii)(a) → engagement.Caro["caro_7a"]; <c>caro_7b</c> is not offered.</item>
///   <item>open gaps      → raised in Open Points as a prefilled query.</item>
/// </list>
///
/// Every write carries a Profile gate: clause 20/26 on {Mod.Workpapers} for tax engagements,
/// the 3(vii)(a) line on {Mod.Caro}. The gate is on the <b>action</b>, not the view.
/// </summary>
public static class DuesWrite
{
    /// <summary>
    /// What the button should offer for this finding, or nothing. The caller enables the button iff this
    /// is non-null, so a cell that has nothing to say does not wear a live button.
    /// </summary>
    public static (string Label, Action Do)? For(
        DuesFindings.Finding f, DocumentSession session, Engagement eng,
        System.Windows.Window owner, bool locked, Action? onChanged = null)
    {
        // Each case below offers its action only when the engagement profile and type allow it. A
        // finding matching no guarded case gets no button.
        var p = eng.Profile;
        switch (f.Key)
        {
            // caro_7b is not here: the file carries no base wages, so the button would be offering
            // to assert something the file does not evidence.
            case "caro_vii_a" when p.Has(Mod.Caro) && !eng.CaroNa:
                // The CARO write is not offered once CARO is marked N/A for the engagement.
                return ("write into CARO 3(vii)(a)", () => Into(eng.Caro, "caro_7a",
                    "CARO clause 3(vii)(a)", "CARO", f, session, owner, locked));
            case "contributions" when p.Has(Mod.Workpapers) && eng.IsTax:
                return ("write into clause 20", () =>
                    IntoClause("cl_20", "clause 20", f, session, eng, owner, locked));
            // Clause 26 is offered only when the late finding is not clean.
            case "late" when !f.Clean && p.Has(Mod.Workpapers) && eng.IsTax:
                return ("write into clause 26", () =>
                    IntoClause("cl_26", "clause 26", f, session, eng, owner, locked));
            // Raising open points depends on no profile module, only on the gaps finding being
            // unclean.
            case "gaps" when !f.Clean:
                return ("raise open points", () => RaiseGaps(session, eng, owner, locked, onChanged));
        }
        return null;
    }

    private static void Into(Dictionary<string, StatusText> store, string key, string what, string goTo,
                             DuesFindings.Finding f, DocumentSession session, System.Windows.Window owner, bool locked)
        => EngagementWrite.IntoChecklist(session, store, key, what, goTo, Draft(f), owner, locked);

    private static void IntoClause(string clauseKey, string what,
                                   DuesFindings.Finding f, DocumentSession session, Engagement eng,
                                   System.Windows.Window owner, bool locked)
        => EngagementWrite.IntoClause(session, eng, clauseKey, what, Draft(f), owner, locked);

    /// <summary>Each gap becomes one open point, deduplicated on SourceKey.</summary>
    private static void RaiseGaps(DocumentSession session, Engagement eng,
                                  System.Windows.Window owner, bool locked, Action? onChanged)
    {
        // A locked engagement returns here without a message.
        if (locked) return;
        int n = 0;
        foreach (var (head, months) in DuesModule.Gaps(eng.Challans, eng.FinancialYear))
        {
            // The key is per head and lowercased. A head is skipped while an uncleared point with
            // its key exists. Once that point is cleared, pressing again raises a fresh one.
            var key = "dues:" + head.ToLowerInvariant();
            if (eng.OpenPoints.Any(o => o.SourceKey == key && !o.Cleared)) continue;
            eng.OpenPoints.Add(new QueryNote
            {
                SourceKey = key,
                Source = "Statutory Dues — " + Heads.Label(head),
                Text = $"No {Heads.Label(head)} challan on file for {string.Join(", ", months.Select(Pretty))}. " +
                       "Obtain the challans, or establish that nothing was payable.",
                RaisedBy = App.Prefs.Initials,
            });
            n++;
        }
        // The session is marked dirty and the view refreshed even when nothing new was raised.
        session.MarkDirty();
        onChanged?.Invoke();
        System.Windows.MessageBox.Show(owner,
            n == 0 ? "Every gap is already on the open points list." : $"{n} open point(s) raised.",
            "Statutory Dues", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>
    /// The drafted text says what the register says and where it came from.
    /// It is not an auditor's signature.
    /// </summary>
    private static string Draft(DuesFindings.Finding f)
    {
        var sb = new StringBuilder();
        // The stamp is the date the draft is written, not the date of the challans.
        sb.AppendLine($"[From the statutory dues register — {DateTime.Now:dd MMM yyyy}]");
        sb.AppendLine(f.Verdict);
        if (f.Detail.Length > 0)
        {
            sb.AppendLine();
            foreach (var d in f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                sb.AppendLine($"  • {d}");
        }
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// This is the same period formatting as DuesTab: a year-month gets "-01" appended, and an
    /// unparseable value prints as it stands.
    /// </summary>
    private static string Pretty(string iso) =>
        iso.Length == 0 ? "—" : DateTime.TryParse(iso + "-01", out var d) ? d.ToString("MMM yyyy") : iso;
}
