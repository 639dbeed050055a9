using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Scrutiny;

using static JalriVex.Core.Scrutiny.ScrutinyFindings;
using System.Windows;

namespace JalriVex.App.Tabs;

/// <summary>
/// The write-forward for the scrutiny tab. It uses <see cref="EngagementWrite"/> to carry a finding
/// into a tax-return clause, a CARO checklist entry or the open-point register. The target
/// <i>and its label</i> are looked up here, keyed on the finding, rather than carried on the finding.
/// </summary>
public static class ScrutinyWrite
{
    /// <summary>
    /// The tax-return clause a ledger finding engages, keyed on the finding. A finding whose key
    /// this table does not map falls through to the CARO schedule or the open-point register.
    /// </summary>
    private static readonly Dictionary<string, (string Ledger, string Label)> Clauses = new()
    {
        ["cash"] = ("cl_21", "clause 21"),
        ["cash_receipts"] = ("cl_31", "clause 31"),
        ["related"] = ("cl_23", "clause 23"),
        ["prior"] = ("cl_27", "clause 27"),
        ["s43b"] = ("cl_26", "clause 26"),
        ["tds"] = ("cl_34", "clause 34"),
        ["disallow"] = ("cl_21", "clause 21"),
        ["hundi"] = ("cl_30", "clause 30"),
        ["reserves"] = ("cl_16", "clause 16"),
        ["msme"] = ("cl_22", "clause 22"),
        ["fixed"] = ("cl_18", "clause 18"),
        ["gst"] = ("cl_44", "clause 44"),
    };

    // The CARO checklist entry a finding engages, keyed on the finding.
    private static readonly Dictionary<string, (string Key, string Label)> Caro = new()
    {
        ["related"] = ("caro_13a", "CARO clause 3(xiii)"),
        ["s43b"] = ("caro_7a", "CARO clause 3(vii)(a)"),
        ["borrowings"] = ("caro_9a", "CARO clause 3(ix)(a)"),
        ["cashloss"] = ("caro_17a", "CARO clause 3(xvii)"),
        ["csr"] = ("caro_20a", "CARO clause 3(xx)(a)"),
        ["fraud"] = ("caro_11a", "CARO clause 3(xi)(a)"),
    };

    /// <summary>
    /// The finding's write-forward action, or none for a clean finding. On a tax engagement with the
    /// tax return, the finding's clause; otherwise the CARO schedule's entry for the finding, then the
    /// open-point register — every finding can always be raised.
    /// </summary>
    public static (string Label, Action Run)? For(Finding f, DocumentSession? session, Engagement? eng, Window owner, bool locked, Action? onChanged = null)
    {
        if (f.Clean) return null;
        // A finding that is not clean needs an engagement, and its actions need a session; a null
        // engagement throws here.
        var p = eng!.Profile;
        // The tax clause wins over CARO, so "related" and "s43b" reach the CARO schedule only when
        // this branch does not apply.
        if (eng.IsTax && p.Has(Mod.Workpapers) && Clauses.TryGetValue(f.Key, out var clause))
            return ("write into " + clause.Label, () => EngagementWrite.IntoClause(session!, eng!, clause.Ledger, clause.Label, Draft(f), owner, locked));
        // A CARO-eligible key still goes to the open-point register when CARO is marked not
        // applicable.
        if (p.Has(Mod.Caro) && !eng!.CaroNa && Caro.TryGetValue(f.Key, out var entry))
            return ("write into " + entry.Label, () => EngagementWrite.IntoChecklist(session!, eng.Caro, entry.Key, entry.Label, "CARO", Draft(f), owner, locked));
        // This fallback means every finding that is not clean gets an action.
        return ("raise as an open point", () => RaiseOpenPoint(f, session!, eng!, owner, locked, onChanged));
    }

    private static void RaiseOpenPoint(Finding f, DocumentSession session, Engagement eng, Window owner, bool locked, Action? onChanged)
    {
        // A locked engagement raises nothing, fires no change callback and shows no message.
        if (locked) return;
        // The "scrutiny:" key ties the open point to this finding, so a second raise while one is
        // outstanding returns false. Detail follows a blank line only when there is some.
        var added = EngagementWrite.RaiseOpenPoint(session, eng, "scrutiny:" + f.Key, "Ledger Scrutiny — " + f.Title, f.Verdict + (f.Detail.Length > 0 ? "\n\n" + f.Detail : ""));
        // This runs whether or not a point was added, and before the modal message box blocks.
        onChanged?.Invoke();
        MessageBox.Show(owner, added ? "Raised on the open points list." : "An open point is already outstanding against this finding.", "Ledger Scrutiny", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The schedule-grade draft for a finding — verdict then the per-row detail.</summary>
    public static string Draft(Finding f) => EngagementWrite.Draft("the ledger scrutiny of the daybook",
        f.Verdict, f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Append("These entries are raised for enquiry under SA 240.32(a)(i). They are not, and are not stated to be, findings of fraud, misstatement or non-compliance."));
}
