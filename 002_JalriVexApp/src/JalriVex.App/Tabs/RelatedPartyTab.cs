using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>
/// RELATED PARTIES (SA 550): the register of the entity's related parties and of every transaction with them —
/// filled by hand, or from the client's workbook through the scrutiny tool.
/// </summary>
public sealed class RelatedPartyTab(DocumentSession session, EngagementWindow win)
{
    private static readonly string[] Relationships =
        { "Holding Company", "Subsidiary", "Fellow Subsidiary", "Associate", "Joint Venture", "Key Managerial Personnel",
          "Relative of KMP / Director", "Enterprise controlled by KMP or relatives", "Other" };
    private static readonly string[] Natures =
        { "Sale of goods", "Purchase of goods", "Services rendered", "Services received", "Rent", "Loan given", "Loan taken",
          "Interest", "Guarantee", "Remuneration", "Other" };
    private static readonly string[] Approvals = { "Board", "Audit Committee", "Shareholders", "Not required", "Pending" };

    private Engagement Eng => win.Eng;
    private bool Locked => win.IsLocked;

    private readonly StackPanel _body = new();
    private readonly TextBlock _badge = Ui.Text("", 12, color: "muted");
    private Button? _addTxn;                                   // a transaction needs a party to belong to

    public FrameworkElement Build()
    {
        Button addParty = Ui.Button("+ ADD PARTY", AddParty, "GhostButton"); addParty.IsEnabled = !Locked;
        _addTxn = Ui.Button("+ ADD TRANSACTION", AddTxn, "GhostButton");
        Rebuild();
        return Ui.TabPage("Related Parties — SA 550", Reg.Header(_badge, addParty, _addTxn, Ui.Button("PRINT", Print, "GhostButton")), _body, true);
    }

    private void Touch() { session.MarkDirty(); Rebuild(); }
    private void Dirty() => session.MarkDirty();

    private static string NameOf(Engagement eng, string partyId) => eng.RelatedParties.FirstOrDefault(p => p.Id == partyId)?.Name ?? "(not on the register)";

    private void Rebuild()
    {
        _body.Children.Clear();
        if (_addTxn is not null) _addTxn.IsEnabled = !Locked && Eng.RelatedParties.Count > 0;
        int pending = Eng.RelatedPartyTxns.Count(t => t.Approval == "Pending");
        int outside = Eng.RelatedPartyTxns.Count(t => t.OutsideNormalCourse);
        _badge.Text = Eng.RelatedParties.Count == 0
            ? "No related parties recorded"
            : $"{Eng.RelatedParties.Count} parties · {Eng.RelatedPartyTxns.Count} transactions · {pending} approval pending · {outside} outside the normal course";

        List<Reg.Col<RelatedParty>> parties =
        [
            Reg.Flex<RelatedParty>("Related party", p =>
            {
                TextBox t = Reg.Text(() => p.Name, v => { p.Name = v; Dirty(); }, Locked);
                if (p.Source.Length > 0) t.ToolTip = p.Source;
                return t;
            }, 1.2),
            Reg.C<RelatedParty>("Relationship", 210, p => Reg.Combo(Relationships, () => p.Relationship, v => { p.Relationship = v; Dirty(); }, Locked)),
            Reg.C<RelatedParty>("PAN", 120, p => Reg.Text(() => p.Pan, v => { p.Pan = v.Trim().ToUpperInvariant(); Dirty(); }, Locked)),
            Reg.Flex<RelatedParty>("Remarks", p => Reg.Text(() => p.Notes, v => { p.Notes = v; Dirty(); }, Locked, true), 1),
            Reg.Flex<RelatedParty>("Not disclosed by management — response (SA 550.22)",
                p => Reg.Text(() => p.UndisclosedResponse, v => { p.UndisclosedResponse = v; Dirty(); }, Locked, true), 1.2),
        ];
        _body.Children.Add(Ui.Text("Every related party management has identified, and any the audit found that management did not disclose " +
            "(SA 550.13, .22). A party read from the client's workbook carries the relationship the client stated.", 12, color: "muted"));
        FrameworkElement pGrid = Reg.Build(Eng.RelatedParties, parties, Locked, DeleteParty,
            "No related parties recorded. Add them here, or read the client's related-party workbook with the scrutiny tool.");
        pGrid.Margin = new Thickness(0, 10, 0, 18);
        _body.Children.Add(pGrid);

        List<Reg.Col<RelatedPartyTxn>> txns =
        [
            Reg.C<RelatedPartyTxn>("Party", 200, t => Reg.Combo(() => Eng.RelatedParties.Select(p => p.Name),
                () => NameOf(Eng, t.PartyId), v => { t.PartyId = Eng.RelatedParties.FirstOrDefault(p => p.Name == v)?.Id ?? t.PartyId; Dirty(); }, Locked)),
            Reg.C<RelatedPartyTxn>("Nature", 160, t => Reg.Combo(Natures, () => t.Nature, v => { t.Nature = v; Dirty(); }, Locked)),
            Reg.C<RelatedPartyTxn>("Amount", 110, t => Reg.Amount(() => t.Amount, v => { t.Amount = v; Dirty(); }, Locked)),
            Reg.C<RelatedPartyTxn>("Closing balance", 110, t => Reg.Amount(() => t.Balance, v => { t.Balance = v; Dirty(); }, Locked)),
            Reg.C<RelatedPartyTxn>("Arm's length", 80, t => Reg.Check(() => t.ArmsLength, v => { t.ArmsLength = v; Touch(); }, Locked,
                "Management asserts the transaction was on terms equivalent to an arm's length transaction (SA 550.24).")),
            Reg.C<RelatedPartyTxn>("Approval", 130, t => Reg.Combo(Approvals, () => t.Approval, v => { t.Approval = v; Touch(); }, Locked)),
            Reg.C<RelatedPartyTxn>("Outside normal course", 90, t => Reg.Check(() => t.OutsideNormalCourse, v => { t.OutsideNormalCourse = v; Touch(); }, Locked,
                "A significant transaction outside the entity's normal course of business (SA 550.23).")),
            Reg.Flex<RelatedPartyTxn>("Remarks", t => Reg.Text(() => t.Remarks, v => { t.Remarks = v; Dirty(); }, Locked, true), 1),
        ];
        _body.Children.Add(Ui.SectionHead("Transactions"));
        FrameworkElement tGrid = Reg.Build(Eng.RelatedPartyTxns, txns, Locked, DeleteTxn,
            "No related-party transactions recorded.", Documentation);
        tGrid.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(tGrid);
    }

    private FrameworkElement? Documentation(RelatedPartyTxn t)
    {
        var bands = new StackPanel();
        if (t.OutsideNormalCourse)
            bands.Children.Add(Reg.Band("Outside the normal course of business — SA 550.23",
                Reg.Field("Purpose", () => t.Purpose, v => { t.Purpose = v; Dirty(); }, Locked),
                Reg.Field("Business rationale (or its lack)", () => t.BusinessRationale, v => { t.BusinessRationale = v; Dirty(); }, Locked, 1.3),
                Reg.Flag("SA 550.23(a)", () => t.ContractInspected, v => { t.ContractInspected = v; Dirty(); }, Locked, "Contract or agreement inspected"),
                Reg.Flag("SA 550.23(a)(ii)", () => t.TermsConsistent, v => { t.TermsConsistent = v; Dirty(); }, Locked, "Terms consistent with management's explanations"),
                Reg.Field("SA 550.23(b) — authorisation and approval", () => t.ApprovalEvidence, v => { t.ApprovalEvidence = v; Dirty(); }, Locked, 1.2)));
        if (t.ArmsLength)
            bands.Children.Add(Reg.Band("Arm's length asserted — SA 550.24",
                Reg.Field("Evidence obtained for the assertion", () => t.ArmsLengthEvidence, v => { t.ArmsLengthEvidence = v; Dirty(); }, Locked)));
        return bands.Children.Count > 0 ? bands : null;
    }

    private void AddParty() { Eng.RelatedParties.Add(new RelatedParty()); Touch(); }

    private void AddTxn() { Eng.RelatedPartyTxns.Add(new RelatedPartyTxn { PartyId = Eng.RelatedParties[0].Id }); Touch(); }

    private void DeleteParty(RelatedParty p)
    {
        int n = Eng.RelatedPartyTxns.Count(t => t.PartyId == p.Id);
        if (MessageBox.Show("Delete this related party" + (n > 0 ? $" and its {n} transaction(s)?" : "?"), "Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Eng.RelatedPartyTxns.RemoveAll(t => t.PartyId == p.Id);
        Eng.RelatedParties.Remove(p);
        Touch();
    }

    private void DeleteTxn(RelatedPartyTxn t)
    {
        if (MessageBox.Show("Delete this transaction?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Eng.RelatedPartyTxns.Remove(t);
        Touch();
    }

    private void Print() => HtmlPrinter.Print($"Related Parties (SA 550) — {session.Doc.CompanyName}", Eng.Label, Html(Eng));

    /// <summary>The register and its transactions as HTML, a pure function of the engagement.</summary>
    public static string Html(Engagement eng)
    {
        if (eng.RelatedParties.Count == 0 && eng.RelatedPartyTxns.Count == 0) return "<p>No related parties were recorded.</p>";
        var sb = new StringBuilder("<table><tr><th>#</th><th style=\"width:24%\">Related party</th><th>Relationship</th><th>PAN</th>"
            + "<th>Remarks</th><th>Not disclosed by management — response</th></tr>");
        foreach (var (i, p) in eng.RelatedParties.Index())
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(p.Name)}</td><td>{HtmlPrinter.Esc(p.Relationship)}</td>"
                + $"<td>{HtmlPrinter.Esc(p.Pan)}</td><td class=\"obs\">{HtmlPrinter.Esc(p.Notes)}</td><td class=\"obs\">{HtmlPrinter.Esc(p.UndisclosedResponse)}</td></tr>");
        sb.Append("</table>");
        if (eng.RelatedPartyTxns.Count == 0) return sb.Append("<p>No related-party transactions were recorded.</p>").ToString();

        sb.Append("<table><tr><th>#</th><th style=\"width:20%\">Party</th><th>Nature</th><th class=\"num\">Amount</th><th class=\"num\">Closing balance</th>"
            + "<th>Arm's length</th><th>Approval</th><th>Outside normal course</th><th style=\"width:22%\">Remarks</th></tr>");
        foreach (var (i, t) in eng.RelatedPartyTxns.Index())
        {
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(NameOf(eng, t.PartyId))}</td><td>{HtmlPrinter.Esc(t.Nature)}</td>"
                + $"<td class=\"num\">{Reg.Parse(t.Amount):N0}</td><td class=\"num\">{Reg.Parse(t.Balance):N0}</td>"
                + $"<td>{(t.ArmsLength ? "Yes" : "No")}</td><td>{HtmlPrinter.Esc(t.Approval)}</td><td>{(t.OutsideNormalCourse ? "Yes" : "No")}</td>"
                + $"<td class=\"obs\">{HtmlPrinter.Esc(t.Remarks)}</td></tr>");
            var doc = new List<string>();
            if (t.OutsideNormalCourse)
            {
                if (t.Purpose.Trim().Length > 0) doc.Add($"<b>Purpose:</b> {HtmlPrinter.Esc(t.Purpose)}");
                if (t.BusinessRationale.Trim().Length > 0) doc.Add($"<b>Business rationale:</b> {HtmlPrinter.Esc(t.BusinessRationale)}");
                doc.Add($"<b>SA 550.23:</b> contract {(t.ContractInspected ? "inspected" : "NOT recorded as inspected")}; terms "
                    + (t.TermsConsistent ? "consistent with management's explanations" : "NOT recorded as consistent with management's explanations") + ".");
                if (t.ApprovalEvidence.Trim().Length > 0) doc.Add($"<b>Authorisation and approval:</b> {HtmlPrinter.Esc(t.ApprovalEvidence)}");
            }
            if (t.ArmsLength && t.ArmsLengthEvidence.Trim().Length > 0) doc.Add($"<b>Arm's length evidence (SA 550.24):</b> {HtmlPrinter.Esc(t.ArmsLengthEvidence)}");
            if (doc.Count > 0) sb.Append($"<tr><td></td><td colspan=\"8\" class=\"obs\">{string.Join("<br>", doc)}</td></tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }
}
