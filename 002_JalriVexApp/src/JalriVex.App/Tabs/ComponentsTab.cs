/*
 * Builds the WPF tab that keeps the register of an engagement's components and branches, and
 * renders the same register as HTML for printing. Build puts a badge, add and print buttons over a
 * body panel; Rebuild then empties that panel and refills it from Eng.Components each time it
 * runs. Edits that change counts, the summary or which documentation fields appear go through
 * Touch, which marks the session dirty and rebuilds; all other edits only mark it dirty.
 * Components with a named auditor also get a documentation band, and the panel below the table
 * lists their gaps. Html is static and needs only an Engagement.
 */
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>Register of components and branches — SA 600.</summary>
public sealed class ComponentsTab
{
    /// <summary>
    /// Options for the Relationship column's combo box; the values are stored on the component as
    /// plain strings.
    /// </summary>
    private static readonly string[] Relationships =
        { "Subsidiary", "Step-down Subsidiary", "Associate", "Joint Venture", "Branch", "Division", "Other" };
    /// <summary>
    /// Status strings are compared literally elsewhere: "Not Started" and "Instructions Sent" count
    /// as awaiting a response, and "Not Applicable" excludes a component from most summary checks,
    /// so renaming an entry here changes those results.
    /// </summary>
    private static readonly string[] Statuses =
        { "Not Started", "Instructions Sent", "Response Received", "Reviewed", "Visited", "Not Applicable" };

    private DocumentSession _session;
    private EngagementWindow _win;
    /// <summary>
    /// The same panel instance is passed to TabPage in Build, so Rebuild can replace its children
    /// without rebuilding the page.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Created once and placed in the header; Rebuild only rewrites its Text.
    /// </summary>
    private readonly TextBlock _badge = Ui.Text("", 12, false, "muted");

    public ComponentsTab(DocumentSession session, EngagementWindow win) { _session = session; _win = win; }
    /// <summary>
    /// Read through the window on each use, so every rebuild sees the window's current engagement
    /// and lock state.
    /// </summary>
    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;

    public FrameworkElement Build()
    {
        // Enabled state is set only here, when the page is built, not on each Rebuild.
        var add = Ui.Button("+ ADD COMPONENT", Add, "GhostButton"); add.IsEnabled = !Locked;
        // Fills the body and badge before the page is returned.
        Rebuild();
        return Ui.TabPage("Components & Branch Auditors — SA 600", Reg.Header(_badge, add, Ui.Button("PRINT", Print, "GhostButton")), _body, true);
    }

    /// <summary>
    /// Rebuilding discards and recreates every row's controls, so it is used only where the edit
    /// affects the badge, the summary or which fields are shown.
    /// </summary>
    private void Touch() { _session.MarkDirty(); Rebuild(); }

    private void Rebuild()
    {
        _body.Children.Clear();
        int significant = Eng.Components.Count(c => c.Significant);
        // Example: three components with statuses Not Started, Reviewed and Instructions Sent, one
        // of them significant, give "3 components · 1 significant · 2 awaiting response".
        int awaiting = Eng.Components.Count(c => c.Status == "Not Started" || c.Status == "Instructions Sent");
        _badge.Text = Eng.Components.Count == 0
            ? "No components recorded"
            : $"{Eng.Components.Count} components · {significant} significant · {awaiting} awaiting response";

        // Significant, Status and the two flags rebuild because the badge and summary depend on
        // them; a change to Auditor only marks dirty, so its documentation band and its place in
        // the summary appear at the next rebuild.
        var cols = new List<Reg.Col<AuditComponent>>
        {
            Reg.Flex<AuditComponent>("Component", c => Reg.Text(() => c.Name, v => { c.Name = v; _session.MarkDirty(); }, Locked)),
            Reg.C<AuditComponent>("Relationship", 165, c => Reg.Combo(Relationships, () => c.Relationship, v => { c.Relationship = v; _session.MarkDirty(); }, Locked)),
            Reg.C<AuditComponent>("Sig.", 44, c => Reg.Check(() => c.Significant, v => { c.Significant = v; Touch(); }, Locked, "Significant component")),
            Reg.Flex<AuditComponent>("Component auditor (blank = audited by us)", c => Reg.Text(() => c.Auditor, v => { c.Auditor = v; _session.MarkDirty(); }, Locked), 0.9),
            Reg.C<AuditComponent>("Materiality", 115, c => Reg.Amount(() => c.MaterialityAssigned, v => { c.MaterialityAssigned = v; _session.MarkDirty(); }, Locked)),
            Reg.C<AuditComponent>("Instructions", 118, c => Reg.Date(() => c.InstructionsSentOn, v => { c.InstructionsSentOn = v; _session.MarkDirty(); }, Locked)),
            Reg.C<AuditComponent>("Response", 118, c => Reg.Date(() => c.ResponseReceivedOn, v => { c.ResponseReceivedOn = v; _session.MarkDirty(); }, Locked)),
            Reg.C<AuditComponent>("Status", 165, c => Reg.Combo(Statuses, () => c.Status, v => { c.Status = v; Touch(); }, Locked)),
            Reg.Flex<AuditComponent>("Work performed / conclusions", c => Reg.Text(() => c.Remarks, v => { c.Remarks = v; _session.MarkDirty(); }, Locked, multi: true), 1.2),
            Reg.C<AuditComponent>("Sign-off", 120, c => Ui.SignOffChips(c.Sign, _session.MarkDirty, Locked, _session, Eng.Id, "Component — " + c.Name)),
        };
        _body.Children.Add(Ui.Text("List every component and branch included in these financial statements. For each one audited by another auditor, record the instructions issued, the materiality communicated and the review of their work (SA 600.14–.18).", 12, false, "muted"));
        // Reg.Build receives Delete for removing rows and Documentation as the builder of each
        // row's extra band.
        var table = Reg.Build(Eng.Components, cols, Locked, Delete,
            "No components recorded. Add each subsidiary, associate, joint venture, branch or division.",
            Documentation);
        table.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(table);

        // The summary panel is added only when at least one component exists.
        if (Eng.Components.Count > 0) _body.Children.Add(Summary());
    }

    /// <summary>
    /// What SA 600.18 requires an auditor to document where they are using another auditor's work —
    /// and what SA 600.23/.25 oblige them to disclose in the report. These are the facts that decide
    /// whether the division-of-responsibility paragraph can be written at all.
    /// </summary>
    private FrameworkElement? Documentation(AuditComponent c)
    {
        // A blank or whitespace-only Auditor means no band; Trim requires Auditor to be non-null.
        if (c.Auditor.Trim().Length == 0) return null;     // work of this component is our own
        // The two flags call Touch because ReportModified decides whether the handling field is
        // added and both flags feed the summary.
        var fields = new List<FrameworkElement>
        {
            Reg.Field("SA 600.18 / .25 — share of assets", () => c.ShareAssets, v => { c.ShareAssets = v; _session.MarkDirty(); }, Locked, 0.5),
            Reg.Field("share of revenue", () => c.ShareRevenue, v => { c.ShareRevenue = v; _session.MarkDirty(); }, Locked, 0.5),
            Reg.Field("share of profit", () => c.ShareProfit, v => { c.ShareProfit = v; _session.MarkDirty(); }, Locked, 0.5),
            Reg.Field("SA 600.18 — procedures performed on the other auditor's work, and the conclusions reached",
                      () => c.ProceduresPerformed, v => { c.ProceduresPerformed = v; _session.MarkDirty(); }, Locked, 1.6, multiline: true),
            Reg.Flag("SA 600.12(b)", () => c.ComplianceRepresentation, v => { c.ComplianceRepresentation = v; Touch(); }, Locked,
                     "Compliance representation obtained", 0.8),
            Reg.Flag("SA 600.18", () => c.ReportModified, v => { c.ReportModified = v; Touch(); }, Locked,
                     "Their report is modified", 0.7),
        };
        // The handling field is shown only while the report is marked modified; unticking hides it
        // but keeps its text, which the summary then ignores.
        if (c.ReportModified)
            fields.Add(Reg.Field("SA 600.18 — how the qualification or adverse remark was dealt with in framing our report",
                                 () => c.ModifiedReportHandling, v => { c.ModifiedReportHandling = v; _session.MarkDirty(); }, Locked, 1.6, multiline: true));
        // Non-significant components also have to record why they are not material.
        if (!c.Significant)
            fields.Add(Reg.Field("SA 600.18 — basis for concluding this component is not material",
                                 () => c.NotMaterialBasis, v => { c.NotMaterialBasis = v; _session.MarkDirty(); }, Locked, 1.2, multiline: true));
        // The competence field is added for every externally audited component, whatever the other
        // flags.
        fields.Add(Reg.Field("SA 600.11 — competence assessment (required where the other auditor is not an ICAI member)",
                             () => c.CompetenceAssessment, v => { c.CompetenceAssessment = v; _session.MarkDirty(); }, Locked, 1.2, multiline: true));
        // The fields are returned as one band in the order they were added.
        return Reg.Band("Documentation — SA 600.18", fields.ToArray());
    }

    /// <summary>
    /// Work that cannot be used without going back to the component auditor, gathered in one place.
    /// An instruction date recorded is not, by itself, proof that instructions went out — and where
    /// the other auditor's work is used, SA 600.18 asks for the procedures performed and their result.
    /// </summary>
    private FrameworkElement Summary()
    {
        var items = new List<UIElement> { Ui.Display("Reliance on other auditors", 15, true) };
        // "Audited by another auditor" means a non-blank Auditor after trimming, the same test
        // that Documentation uses.
        var audited = Eng.Components.Where(c => c.Auditor.Trim().Length > 0).ToList();
        // Example: five components, two with an auditor, give "2 component(s) audited by another
        // auditor; 3 audited by us."
        items.Add(Ui.Text($"{audited.Count} component(s) audited by another auditor; {Eng.Components.Count - audited.Count} audited by us.", 12.5));

        // Only externally audited components not marked Not Applicable are checked for a missing
        // instruction date.
        var noInstructions = audited.Where(c =>
            c.InstructionsSentOn.Length == 0 && c.Status != "Not Applicable").ToList();
        if (noInstructions.Count > 0)
            items.Add(Ui.Text("No instruction date recorded for: " + string.Join("; ", noInstructions.Select(x => x.Name.Length > 0 ? x.Name : "(unnamed)")), 12.5, false, "danger"));

        // Unlike the other checks, this one covers every significant component, including those
        // audited by us.
        var missing = Eng.Components.Where(c =>
            c.Significant && (c.Status == "Not Started" || c.Status == "Instructions Sent")).ToList();
        if (missing.Count > 0)
            items.Add(Ui.Text("Significant component(s) with no response yet: " + string.Join("; ", missing.Select(m => m.Name.Length > 0 ? m.Name : "(unnamed)")), 12.5, false, "danger"));

        // work of the other auditor used in the group audit, with nothing recorded about it
        var noWork = audited
            .Where(c => c.Status != "Not Applicable" && c.ProceduresPerformed.Trim().Length == 0).ToList();
        if (noWork.Count > 0)
            items.Add(Ui.Text("No procedures on the other auditor's work recorded for: " + string.Join("; ", noWork.Select(c => c.Name.Length > 0 ? c.Name : "(unnamed)")) + " — SA 600.18 asks for the procedures performed and the conclusions reached.", 12.5, false, "danger"));

        // and where they are used, their significance to the financial information as a whole
        // supplies the division-of-responsibility disclosure (SA 600.25), so it should not be blank
        var noFigures = audited
            .Where(c => c.Status != "Not Applicable"
                        && c.ShareAssets.Trim().Length == 0 && c.ShareRevenue.Trim().Length == 0 && c.ShareProfit.Trim().Length == 0).ToList();
        if (noFigures.Count > 0)
            items.Add(Ui.Text("No significance figures recorded for: " + string.Join("; ", noFigures.Select(c => c.Name.Length > 0 ? c.Name : "(unnamed)")) + " — SA 600.18 asks for their significance to the financial information as a whole, and SA 600.25's division-of-responsibility paragraph is written from it.", 12.5, false, "danger"));

        // a modified report of the other auditor — SA 600.18 and SA 600.23
        var modified = audited.Where(c => c.ReportModified && c.ModifiedReportHandling.Trim().Length == 0).ToList();
        if (modified.Count > 0)
            items.Add(Ui.Text($"{modified.Count} component report(s) are marked modified with nothing recorded " +
                              "about how the qualification was dealt with in framing our own report (SA 600.18, and SA 600.23 on whether it requires a modification of ours).",
                              12.5, false, "danger"));

        // Shown in the muted style rather than as a danger warning.
        var noCompliance = audited.Where(c => c.Status != "Not Applicable" && !c.ComplianceRepresentation).ToList();
        if (noCompliance.Count > 0)
            items.Add(Ui.Text($"{noCompliance.Count} component auditor(s) have not given the SA 600.12(b) representation as to " +
                              "compliance with the significant accounting, auditing and reporting requirements advised to them.",
                              12.5, false, "muted"));

        if (audited.Count > 0)
        {
            // Each share is converted with Reg.Parse and summed; for example, assets parsed as
            // 1200 and 800 give "assets 2,000" under N0 formatting.
            double a = audited.Sum(c => Reg.Parse(c.ShareAssets));
            double r = audited.Sum(c => Reg.Parse(c.ShareRevenue));
            double p = audited.Sum(c => Reg.Parse(c.ShareProfit));
            // The aggregate line is left out when all three totals are zero.
            if (a != 0 || r != 0 || p != 0)
                items.Add(Ui.Text($"Audited by other auditors, in aggregate: assets {a:N0} · revenue {r:N0} " +
                                  $"· profit {p:N0}. These are the figures the division-of-responsibility paragraph states.", 12.5));
            // This reminder appears whenever any component is audited by another auditor, whether
            // or not figures exist.
            items.Add(Ui.Text("Where the report refers to the work of another auditor, that division of responsibility must be stated in the auditor's report (SA 600.25).", 12, false, "muted"));
        }
        return Reg.Panel(Ui.VStack(6, items.ToArray()));
    }

    /// <summary>
    /// Adds a component with default values and rebuilds, so the new row and updated badge appear
    /// at once.
    /// </summary>
    private void Add() { Eng.Components.Add(new AuditComponent()); Touch(); }
    private void Delete(AuditComponent c)
    {
        // Nothing is removed unless the user answers Yes.
        if (MessageBox.Show("Delete this component?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Eng.Components.Remove(c); Touch();
    }

    /// <summary>
    /// Prints the same HTML that the static Html method builds for the current engagement.
    /// </summary>
    private void Print() => HtmlPrinter.Print("Components (SA 600) — " + _session.Doc.CompanyName, Eng.Label, Html(Eng));

    /// <summary>
    /// Parses with the current culture; any text that does not parse, including empty text, prints
    /// as an empty cell.
    /// </summary>
    private static string D(string iso) => DateTime.TryParse(iso, out var d) ? d.ToString("dd-MM-yyyy") : "";

    public static string Html(Engagement eng)
    {
        if (eng.Components.Count == 0) return "<p>No components or branches recorded.</p>";
        var sb = new System.Text.StringBuilder();
        sb.Append("<table><tr><th>#</th><th style=\"width:18%\">Component</th><th>Relationship</th><th>Significant</th>");
        sb.Append("<th style=\"width:16%\">Component auditor</th><th class=\"num\">Materiality</th><th>Instructions</th><th>Response</th>");
        sb.Append("<th>Status</th><th style=\"width:22%\">Work performed / conclusions</th><th>Sign-off</th></tr>");
        // Index yields zero-based (index, item) pairs, hence x + 1 in the numbering column.
        foreach (var (x, c) in eng.Components.Index())
        {
            // All user-entered text goes through HtmlPrinter.Esc before being placed in the
            // markup.
            sb.Append($"<tr><td class=\"num\">{x + 1}</td><td>{HtmlPrinter.Esc(c.Name)}</td><td>{HtmlPrinter.Esc(c.Relationship)}</td>");
            sb.Append($"<td>{(c.Significant ? "Yes" : "—")}</td><td>{HtmlPrinter.Esc(c.Auditor.Length > 0 ? c.Auditor : "Audited by us")}</td>");
            // Materiality is reparsed and shown with N0 grouping; an empty value prints as a dash.
            sb.Append($"<td class=\"num\">{(c.MaterialityAssigned.Length > 0 ? Reg.Parse(c.MaterialityAssigned).ToString("N0") : "—")}</td>");
            sb.Append($"<td>{D(c.InstructionsSentOn)}</td><td>{D(c.ResponseReceivedOn)}</td><td>{HtmlPrinter.Esc(c.Status)}</td>");
            sb.Append($"<td class=\"obs\">{HtmlPrinter.Esc(c.Remarks)}</td><td>{HtmlPrinter.SignOffLine(c.Sign)}</td></tr>");

            // documentation required of the auditor where the other auditor's work is used (SA 600.18)
            if (c.Auditor.Trim().Length != 0)
            {
                // doc holds the documentation lines for this component; figs holds whichever
                // significance figures are present, as entered rather than parsed.
                var doc = new List<string>();
                var figs = new List<string>();
                if (c.ShareAssets.Trim().Length > 0)  figs.Add("assets " + HtmlPrinter.Esc(c.ShareAssets));
                if (c.ShareRevenue.Trim().Length > 0) figs.Add("revenue " + HtmlPrinter.Esc(c.ShareRevenue));
                if (c.ShareProfit.Trim().Length > 0)  figs.Add("profit " + HtmlPrinter.Esc(c.ShareProfit));
                // The significance line is written only when at least one figure is present.
                if (figs.Count > 0) doc.Add("<b>Significance to the whole (SA 600.18, .25):</b> " + string.Join(" · ", figs));
                Doc(doc, "Procedures performed on the other auditor's work, and conclusions (SA 600.18):", c.ProceduresPerformed);
                // A modified report always produces a line; if no handling is recorded, it says so
                // instead of being left out like the Doc sections.
                if (c.ReportModified)
                    doc.Add("<b>The component auditor's report is modified.</b> " +
                            (c.ModifiedReportHandling.Trim().Length > 0
                                ? HtmlPrinter.Esc(c.ModifiedReportHandling)
                                : "How it was dealt with in framing our report is not recorded (SA 600.18)."));
                Doc(doc, "Basis for concluding the component is not material (SA 600.18):", c.NotMaterialBasis);
                Doc(doc, "Competence assessment (SA 600.11):", c.CompetenceAssessment);
                // The compliance line is always added, so doc is never empty and the detail row
                // below is always written for an externally audited component.
                doc.Add(c.ComplianceRepresentation
                    ? "<b>SA 600.12(b):</b> representation as to compliance obtained."
                    : "<b>SA 600.12(b):</b> no representation as to compliance recorded.");
                // The empty first cell plus colspan 10 spans all eleven header columns, keeping
                // the detail under the component's own cells.
                sb.Append($"<tr><td></td><td colspan=\"10\" class=\"obs\">{string.Join("<br>", doc)}</td></tr>");
            }
        }
        sb.Append("</table>");
        return sb.ToString();
    }

    /// <summary>
    /// Adds a captioned, escaped line only when the text is not blank, so empty sections vanish
    /// from the printout.
    /// </summary>
    private static void Doc(List<string> into, string caption, string text)
    {
        if (text.Trim().Length > 0) into.Add("<b>" + caption + "</b> " + HtmlPrinter.Esc(text));
    }
}
