using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// The IRAC classification tab: one row per borrower account examined, recording the classification and provision the branch applied against the ones the audit concludes on.
///
/// The classification itself is NOT computed: the examiner records it. The "IRAC suggests" column works the provision from the catalog's rates for the audit's class, as an
/// arithmetic aid only. Where the branch and the audit differ, a Memorandum of Changes can be raised onto the misstatement schedule.
/// </summary>
public sealed class AdvancesTab(DocumentSession session, EngagementWindow win)
{
    private Engagement Eng => win.Eng;
    private bool Locked => win.IsLocked;

    private readonly StackPanel _body = new();
    private readonly TextBlock _badge = Ui.Text("", 12, color: "muted");     // rebuilt by SetBadge
    private readonly Reg.Derived _derived = new();
    private readonly Border _summary = new();                 // the classification summary's host, refilled in place

    private static List<Catalog.IracClass> Classes => Catalog.Irac.Classes;

    // The catalog Key is stored on the row; the combo box shows the label.
    private static string LabelOf(string key) => Classes.FirstOrDefault(c => c.Key == key)?.Label ?? key;
    /// <summary>
    /// An unknown key or label passes through unchanged, so a class missing from the catalog still
    /// round-trips.
    /// </summary>
    private static string KeyOf(string label) => Classes.FirstOrDefault(c => c.Label == label)?.Key ?? label;

    public FrameworkElement Build()
    {
        Button addBtn = Ui.Button("+ ADD ACCOUNT", Add, "GhostButton"); addBtn.IsEnabled = !Locked;
        Rebuild();
        return Ui.TabPage("Advances & IRAC Classification",
            Reg.Header(_badge, addBtn, Ui.Button("PRINT", Print, "GhostButton")), _body, true);
    }

    // ---- editing ----
    private void Touch() { session.MarkDirty(); Rebuild(); }
    /// <summary>
    /// An amount edit only refreshes the derived cells and the summary. Edits that change the class
    /// or the MOC state go through Touch and rebuild the grid.
    /// </summary>
    private void Figure() { session.MarkDirty(); _derived.Run(); }

    // ---- suggestion + flag: the MOC cell and the summary both read these ----
    /// <summary>The provision the catalog's rates give for the audit's classification of the account. Null where the class carries no rates.</summary>
    public static double? Suggested(AdvanceRow a)
    {
        Catalog.IracClass? c = Classes.FirstOrDefault(x => x.Key == a.ClassAudit);
        // A class without both a secured and an unsecured rate gets no suggestion and shows "—".
        if (c?.SecuredPct is not double sec || c.UnsecuredPct is not double unsec) return null;
        // Balance is floored at zero, and security at zero and at the balance. For example, with a
        // whole-account class, balance 1,000,000 and security 80,000: 80,000 × 100 ≤ 1,000,000 ×
        // 10, so a 25% unsecured rate gives 250,000, or 200,000 at a 20% infra-and-escrow rate.
        double balance = Math.Max(Reg.Parse(a.Balance), 0), security = Math.Min(Math.Max(Reg.Parse(a.Security), 0), balance);
        // A whole-account rule: where the security is no more than the test percentage of the balance, the unsecured rate (or the infrastructure-and-escrow
        // rate, where that applies) is taken on the whole balance; otherwise the secured rate is.
        if (c.Rule == "whole_account")
            return balance * (balance > 0 && security * 100 <= balance * (c.UnsecuredTestPct ?? 10)
                ? (a.InfraEscrow ? c.InfraEscrowPct ?? c.UnsecuredPct.Value : c.UnsecuredPct.Value) : c.SecuredPct.Value) / 100;
        // For example, balance 1,000,000, security 600,000, secured 25% and unsecured 100% give
        // 150,000 + 400,000 = 550,000.
        return security * c.SecuredPct.Value / 100 + Math.Max(balance - security, 0) * c.UnsecuredPct.Value / 100;
    }

    /// <summary>
    /// Provisions within 0.005 of each other are treated as equal, so rounding noise does not flag
    /// a difference.
    /// </summary>
    public static bool Differs(AdvanceRow a) => a.ClassBranch != a.ClassAudit || Math.Abs(Reg.Parse(a.ProvisionAudit) - Reg.Parse(a.ProvisionBranch)) > 0.005;

    // ---- rendering ----
    private void SetBadge()
    {
        // The NPA count follows the audit's class, not the branch's.
        int npa = Eng.Advances.Count(a => Classes.FirstOrDefault(c => c.Key == a.ClassAudit)?.Group == "NPA");
        int differ = Eng.Advances.Count(Differs);
        _badge.Text = Eng.Advances.Count == 0
            ? "No accounts examined"
            : $"{Eng.Advances.Count} accounts · {npa} NPA per audit · {differ} with a difference";
    }

    // Rebuilds the register and the classification summary; the derived figures are cleared and registered afresh.
    private void Rebuild()
    {
        _body.Children.Clear();
        // The old cells are discarded with the grid, so their derived updaters are cleared too,
        // and SetBadge is registered again.
        _derived.Clear();
        SetBadge(); _derived.Add(SetBadge);

        List<string> labels = Classes.Select(c => c.Label).ToList();
        List<Reg.Col<AdvanceRow>> cols =
        [
            Reg.Flex<AdvanceRow>("Borrower",
                (a) => Reg.Text(() => a.Borrower, v => { a.Borrower = v; session.MarkDirty(); }, Locked), 1.3),
            Reg.C<AdvanceRow>("Facility", 150, (a) => Reg.Combo(Facilities, () => a.Facility, v => { a.Facility = v; session.MarkDirty(); }, Locked)),
            // The amounts the suggestion below is worked from.
            Reg.C<AdvanceRow>("Limit",    105, (a) => Reg.Amount(() => a.Limit,    v => { a.Limit = v;    session.MarkDirty(); }, Locked)),
            Reg.C<AdvanceRow>("Balance",  105, (a) => Reg.Amount(() => a.Balance,  v => { a.Balance = v;  Figure(); }, Locked)),
            Reg.C<AdvanceRow>("Security", 105, (a) => Reg.Amount(() => a.Security, v => { a.Security = v; Figure(); }, Locked)),
            // The classification the branch has applied and the one the audit concludes on.
            Reg.C<AdvanceRow>("Class per branch", 175, (a) => Reg.Combo(labels, () => LabelOf(a.ClassBranch), v => { a.ClassBranch = KeyOf(v); Touch(); }, Locked)),
            Reg.C<AdvanceRow>("Class per audit",  175, (a) => Reg.Combo(labels, () => LabelOf(a.ClassAudit),  v => { a.ClassAudit = KeyOf(v);  Touch(); }, Locked)),
            Reg.C<AdvanceRow>("Provision — branch", 115, (a) => Reg.Amount(() => a.ProvisionBranch, v => { a.ProvisionBranch = v; Figure(); }, Locked)),
            Reg.C<AdvanceRow>("Provision — audit",  115, (a) => Reg.Amount(() => a.ProvisionAudit,  v => { a.ProvisionAudit = v;  Figure(); }, Locked)),
            // The infrastructure-and-escrow concession, which changes the sub-standard rate.
            Reg.C<AdvanceRow>("Infra + escrow", 90, (a) => Reg.Check(() => a.InfraEscrow, v => { a.InfraEscrow = v; Touch(); }, Locked,
                "Infrastructure account with a pre-determined cash stream escrowed to the lenders. Where such an account is sub-standard AND unsecured ab-initio, the provision is 20% of the whole outstanding rather than 25%. No effect on any other classification.")),
            Reg.C<AdvanceRow>("IRAC suggests", 110, (a) =>
            {
                FrameworkElement cell = Reg.Computed(() => Suggested(a) is { } s ? s.ToString("N0") : "—", "muted", _derived);
                cell.ToolTip = "Computed from the IRAC percentages in the catalog. Sub-standard is all-or-nothing on the whole outstanding (15%, or 25% where the realisable security was 10% or less of it ab initio); doubtful and loss are 100% of the unsecured portion plus the class rate on the secured portion. An arithmetic aid — never the number that gets reported without checking.";
                return cell;
            }),
            // The Memorandum of Changes raised on the account, if any
            Reg.C<AdvanceRow>("MOC", 96, (a) => MocCell(a)),
            Reg.Flex<AdvanceRow>("Remarks", (a) => Reg.Text(() => a.Remarks, v => { a.Remarks = v; session.MarkDirty(); }, Locked, true), 1),
        ];
        _body.Children.Add(Ui.Text("One row per borrower account examined. Record the classification the branch has applied and the classification the audit concludes on; where they differ, or the provision differs, raise a Memorandum of Changes — it is filed as an uncorrected misstatement of the branch returns and prints on the MOC tab.", 12, color: "muted"));
        FrameworkElement grid = Reg.Build(Eng.Advances, cols, Locked, Delete, "No advances recorded. Add the accounts selected for examination against the branch's cut-off.");
        grid.Margin = new Thickness(0, 10, 0, 0); _body.Children.Add(grid);
        // The summary is refilled through the derived list, so amount edits update it without a
        // rebuild.
        _summary.Child = Eng.Advances.Count > 0 ? Summary() : null; _derived.Add(delegate { _summary.Child = Eng.Advances.Count > 0 ? Summary() : null; });
        _body.Children.Add(Ui.Detach(_summary));
    }

    private FrameworkElement MocCell(AdvanceRow a)
    {
        // A MocId that no longer matches any misstatement, for example after that misstatement is
        // deleted, shows RAISE again.
        if (Eng.Misstatements.FirstOrDefault(m => m.Id == a.MocId) != null)
        {
            Button open = Ui.Button("MOC ✓", () => win.GoTo("MOC"), "GhostButton"); open.FontSize = 11;
            open.ToolTip = "Raised — open the Memorandum of Changes"; open.SetResourceReference(Control.ForegroundProperty, "C.accent2");
            return open;
        }
        Button raise = Ui.Button("⚑ RAISE", () => RaiseMoc(a), "GhostButton"); raise.FontSize = 11; raise.IsEnabled = !Locked;
        raise.ToolTip = Differs(a) ? "The branch and the audit differ on this account — raise the change" : "Raise a Memorandum of Changes on this account";
        if (Differs(a)) raise.SetResourceReference(Control.ForegroundProperty, "C.danger");
        return raise;
    }

    // The difference becomes a factual misstatement, with the classification move as its description.
    private void RaiseMoc(AdvanceRow a)
    {
        // For example, audit 120,000 against branch 100,000 gives diff 20,000 and an Amount of
        // "-20000". A zero diff leaves Amount empty and files under Advances.
        double diff = Reg.Parse(a.ProvisionAudit) - Reg.Parse(a.ProvisionBranch);
        Misstatement m = new()
        {
            Description = $"{(a.Borrower.Length > 0 ? a.Borrower : "(unnamed account)")} — classified {LabelOf(a.ClassBranch)} by the Branch; {LabelOf(a.ClassAudit)} per our examination.",
            Caption = "Advances / Provision for non-performing assets",
            // The provision difference as signed: a shortfall (the audit provision larger) reduces income.
            Kind = "Factual", Amount = diff == 0 ? "" : (-diff).ToString("0"), MocCategory = diff == 0 ? "Advances" : "Provisions", RaisedBy = App.Prefs.Initials,
        };
        // Linking the MocId and rebuilding turns this row's cell into the MOC ✓ button.
        Eng.Misstatements.Add(m); a.MocId = m.Id; Touch();
    }

    // The classification summary at the foot of the tab, per class.
    private FrameworkElement Summary()
    {
        List<UIElement> rows = [Ui.Display("Classification summary", 15), ];
        foreach (var g in Eng.Advances.GroupBy(a => LabelOf(a.ClassAudit)).OrderBy(g => g.Key))
            rows.Add(Ui.Text($"{g.Key}: {g.Count()} account(s) · balance {g.Sum(a => Reg.Parse(a.Balance)):N0} · " +
                $"provision per audit {g.Sum(a => Reg.Parse(a.ProvisionAudit)):N0}"));
        double diff = Eng.Advances.Sum(a => Reg.Parse(a.ProvisionAudit) - Reg.Parse(a.ProvisionBranch));
        rows.Add(Ui.Text($"Aggregate provision per audit less provision per branch: {diff:N0}", color: Math.Abs(diff) > 0.005 ? "danger" : "muted"));
        // This counts rows that differ and whose MocId matches no current misstatement.
        int unraised = Eng.Advances.Count(a => Differs(a) && Eng.Misstatements.All(m => m.Id != a.MocId));
        if (unraised > 0) rows.Add(Ui.Text($"{unraised} account(s) differ from the branch with no Memorandum of Changes raised.", color: "danger"));
        rows.Add(Ui.Text("IRAC percentages in this app are transcribed from a secondary reproduction of the RBI Master Circular and are marked unverified. Check the classification and the provision against the current-year Master Circular before reporting.", 11.5, color: "muted"));
        return Reg.Panel(Ui.VStack(6, [.. rows]));
    }

    private static readonly string[] Facilities = ["Cash Credit", "Overdraft", "Term Loan", "Bill Purchased / Discounted", "Letter of Credit", "Bank Guarantee", "Other"];

    private void Add() { Eng.Advances.Add(new AdvanceRow()); Touch(); }

    private void Delete(AdvanceRow a)
    {
        // Only the row is removed; its misstatement is left in place.
        if (MessageBox.Show("Delete this account? The Memorandum of Changes raised from it, if any, stays on the misstatement schedule.", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Eng.Advances.Remove(a); Touch();
    }

    private void Print() => HtmlPrinter.Print($"Advances & IRAC Classification — {session.Doc.CompanyName}", Eng.Label, Html(Eng));

    /// <summary>The tab's table as HTML, a pure function of the engagement.</summary>
    public static string Html(Engagement eng)
    {
        if (eng.Advances.Count == 0) return "<p>No advances were recorded as examined.</p>";
        StringBuilder sb = new("<table><tr><th>#</th><th style=\"width:18%\">Borrower</th><th>Facility</th><th class=\"num\">Limit</th>"
            + "<th class=\"num\">Balance</th><th class=\"num\">Security</th><th>Class — branch</th><th>Class — audit</th>"
            + "<th class=\"num\">Provision — branch</th><th class=\"num\">Provision — audit</th><th>MOC</th><th style=\"width:18%\">Remarks</th></tr>");
        // Rows are numbered from 1 in the order they were recorded.
        foreach ((int i, AdvanceRow a) in eng.Advances.Select((a, i) => (i, a)))
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(a.Borrower)}</td><td>{HtmlPrinter.Esc(a.Facility)}</td>"
                + $"<td class=\"num\">{Reg.Parse(a.Limit):N0}</td><td class=\"num\">{Reg.Parse(a.Balance):N0}</td>"
                + $"<td class=\"num\">{Reg.Parse(a.Security):N0}</td><td>{HtmlPrinter.Esc(LabelOf(a.ClassBranch))}</td>"
                + $"<td>{HtmlPrinter.Esc(LabelOf(a.ClassAudit))}</td>"
                + $"<td class=\"num\">{Reg.Parse(a.ProvisionBranch):N0}</td><td class=\"num\">{Reg.Parse(a.ProvisionAudit):N0}</td>"
                + $"<td>{(eng.Misstatements.Any(m => m.Id == a.MocId) ? "Raised" : Differs(a) ? "Not raised" : "—")}</td>"
                + $"<td class=\"obs\">{HtmlPrinter.Esc(a.Remarks)}</td></tr>");
        sb.Append("</table>");
        return sb.ToString();
    }
}
