/*
 * Shows and edits the engagement's risk register (Eng.Risks) as a WPF tab, and turns the same
 * register into printable HTML. Build makes the header buttons once and then calls Rebuild, which
 * clears and refills _body with the grid, per-row documentation bands and a summary of gaps. Text
 * edits only mark the session dirty, while check-box, combo, add, delete and seed changes go
 * through Touch, which also rebuilds so that counts, conditional fields and warnings follow the
 * change. Html is static and needs only an Engagement, so the printed register does not depend on
 * the tab's state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>SA 315 risk assessment at the assertion level, and the audit response (SA 330) each
/// risk drives — the work that ties the understanding of the entity to the nature, timing and
/// extent of the procedures later in the engagement.</summary>
public sealed class RiskTab
{
    /// <summary>
    /// Marked dirty on every edit; it also supplies the company name for the print title and is
    /// handed to the sign-off chips.
    /// </summary>
    private DocumentSession session;
    private EngagementWindow win;
    /// <summary>
    /// Created once in the constructor and kept for the tab's lifetime: Rebuild replaces only the
    /// children of _body and the text of _badge, so the header made in Build stays valid.
    /// </summary>
    private readonly StackPanel _body;
    private readonly TextBlock _badge;
    public RiskTab(DocumentSession session, EngagementWindow win)
    {
        this.session = session;
        this.win = win;
        _body = new StackPanel();
        _badge = Ui.Text("", 12, false, "muted");
    }

    /// <summary>
    /// Both are read through the window on every access, so each rebuild uses the window's current
    /// engagement and lock state.
    /// </summary>
    private Engagement Eng => win.Eng;
    private bool Locked => win.IsLocked;

    /// <summary>
    /// The combo choices; Summary counts high inherent risk by comparing against the exact string
    /// "High", and Seed writes "High" and "Medium".
    /// </summary>
    private static readonly string[] Levels = { "Low", "Medium", "High" };

    /// <summary>
    /// The add and seed buttons take their enabled state from Locked only here, while the grid
    /// cells take it again on every rebuild.
    /// </summary>
    public FrameworkElement Build()
    {
        var add = Ui.Button("+ ADD RISK", Add, "GhostButton");
        add.IsEnabled = !Locked;
        var seed = Ui.Button("SEED STANDARD RISKS", Seed, "GhostButton");
        seed.IsEnabled = !Locked;
        seed.ToolTip = "Add the risks presumed by the standards (revenue recognition fraud risk, management override) as a starting point";

        // Fills _body before it is placed in the page, so the tab never shows empty.
        Rebuild();
        return Ui.TabPage("Risk Assessment — SA 315 / SA 330",
            Reg.Header(_badge, add, seed, Ui.Button("PRINT", Print, "GhostButton")), _body, true);
    }

    /// <summary>
    /// Used for edits that change what is drawn (flags, levels, row count), where marking dirty
    /// alone would leave the grid and summary stale.
    /// </summary>
    private void Touch() { session.MarkDirty(); Rebuild(); }

    private void Rebuild()
    {
        _body.Children.Clear();
        var significant = Eng.Risks.Count(r => r.Significant);
        var fraud = Eng.Risks.Count(r => r.Fraud);
        // A response holding only spaces counts as missing. Example: 3 risks, 1 significant, 0
        // fraud, one blank response gives "3 risks · 1 significant · 0 fraud · 1 without a planned
        // response".
        var unresponded = Eng.Risks.Count(r => r.Response.Trim().Length == 0);
        _badge.Text = Eng.Risks.Count == 0 ? "No risks identified"
            : $"{Eng.Risks.Count} risks · {significant} significant · {fraud} fraud"
              + (unresponded > 0 ? $" · {unresponded} without a planned response" : "");

        // Text columns call MarkDirty without rebuilding, so the badge and summary counts that
        // depend on text (blank responses, unnamed areas) only refresh at the next Touch. Combo
        // and check columns call Touch and redraw the whole grid.
        var cols = new List<Reg.Col<RiskRow>>
        {
            Reg.C<RiskRow>("Area", 150, r => Reg.Text(() => r.Area, v => { r.Area = v; session.MarkDirty(); }, Locked)),
            Reg.Flex<RiskRow>("Risk of material misstatement (what could go wrong)",
                r => Reg.Text(() => r.Description, v => { r.Description = v; session.MarkDirty(); }, Locked, multi: true), 1.3),
            Reg.C<RiskRow>("Assertions", 120, r => Reg.Text(() => r.Assertions, v => { r.Assertions = v; session.MarkDirty(); }, Locked)),
            Reg.C<RiskRow>("Inherent", 100, r => Reg.Combo(Levels, () => r.Inherent, v => { r.Inherent = v; Touch(); }, Locked)),
            Reg.C<RiskRow>("Control", 100, r => Reg.Combo(Levels, () => r.Control, v => { r.Control = v; Touch(); }, Locked)),
            Reg.C<RiskRow>("FS-lvl", 52, r => Reg.Check(() => r.FsLevel, v => { r.FsLevel = v; Touch(); }, Locked,
                "Financial-statement-level (pervasive) risk rather than an assertion-level one (SA 315.32(c))")),
            Reg.C<RiskRow>("Sig.", 44, r => Reg.Check(() => r.Significant, v => { r.Significant = v; Touch(); }, Locked,
                "Significant risk (SA 315.28)")),
            Reg.C<RiskRow>("Fraud", 48, r => Reg.Check(() => r.Fraud, v => { r.Fraud = v; Touch(); }, Locked,
                "Fraud risk (SA 240)")),
            Reg.Flex<RiskRow>("Planned response (SA 330)",
                r => Reg.Text(() => r.Response, v => { r.Response = v; session.MarkDirty(); }, Locked, multi: true), 1.3),
            Reg.C<RiskRow>("Ref.", 80, r => Reg.Text(() => r.Reference, v => { r.Reference = v; session.MarkDirty(); }, Locked)),
            Reg.C<RiskRow>("Sign-off", 120, r => Ui.SignOffChips(r.Sign, () => session.MarkDirty(), Locked,
                session, Eng.Id, "Risk — " + r.Description)),
        };

        _body.Children.Add(Ui.Text(
            "Identify the risks of material misstatement at the assertion level, assess them, and "
            + "record the audit response to each. Risks marked significant require substantive "
            + "procedures specifically responsive to them (SA 330.21).", 12, false, "muted"));

        // Delete is the per-row remove callback, the string is shown when the register is empty,
        // and Documentation builds the expandable band under each row.
        var grid = Reg.Build(Eng.Risks, cols, Locked, Delete,
            "No risks recorded yet. Use “SEED STANDARD RISKS” for the presumed risks, then add the engagement-specific ones.",
            Documentation);
        grid.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(grid);

        // The summary is skipped for an empty register; the badge already reports that case.
        if (Eng.Risks.Count > 0) _body.Children.Add(Summary());
    }

    /// <summary>What SA 315 expects to see recorded against a risk: the controls understood over
    /// it (.32(d)), the elements of the understanding (.32(b)), and why it is significant (.28).</summary>
    private FrameworkElement Documentation(RiskRow r)
    {
        // The SubstantiveInsufficient flag goes through Touch because it decides whether the
        // controls field below is shown.
        var items = new List<FrameworkElement>
        {
            Reg.Field("SA 315.32(b) — key elements of the understanding, and its sources",
                () => r.Understanding, v => { r.Understanding = v; session.MarkDirty(); }, Locked, 1.2, multiline: true),
            Reg.Field("SA 315.32(b) — risk-assessment procedures performed",
                () => r.Procedures, v => { r.Procedures = v; session.MarkDirty(); }, Locked, 1, multiline: true),
            Reg.Flag("SA 315.30", () => r.SubstantiveInsufficient,
                v => { r.SubstantiveInsufficient = v; Touch(); }, Locked,
                "Substantive alone insufficient", 0.7),
        };
        // The controls field is shown for significant risks or those flagged
        // substantive-insufficient. Clearing both flags hides the field but leaves r.Controls as
        // it was, and Html still prints it when it is non-blank.
        if (r.Significant || r.SubstantiveInsufficient)
            items.Add(Reg.Field("SA 315.29 / .32(d) — controls understood over this risk",
                () => r.Controls, v => { r.Controls = v; session.MarkDirty(); }, Locked, 1.2, multiline: true));
        // The significant-because field likewise only hides; its text stays on the row.
        if (r.Significant)
            items.Add(Reg.Field("SA 315.28 — why significant (fraud / recent developments / complexity / related-party / subjectivity / outside normal course)",
                () => r.SignificantBecause, v => { r.SignificantBecause = v; session.MarkDirty(); }, Locked, 1.2, multiline: true));
        return Reg.Band("Documentation — SA 315.32", items.ToArray());
    }

    /// <summary>
    /// Builds a stacked list of findings; "danger" lines mark missing responses, fraud risks and
    /// controls, and "muted" lines mark the softer documentation gaps.
    /// </summary>
    private FrameworkElement Summary()
    {
        var highInherent = Eng.Risks.Where(r => r.Inherent == "High").ToList();
        var unresponded = Eng.Risks.Where(r => r.Response.Trim().Length == 0).ToList();
        var warnings = new List<UIElement>
        {
            Ui.Display("Assessment summary", 15, true, "text"),
            Ui.Text($"{Eng.Risks.Count(r => r.Significant)} significant risk(s); "
                + $"{Eng.Risks.Count(r => r.Fraud)} fraud risk(s); {highInherent.Count} assessed as high inherent risk.", 12.5, false, "text"),
        };
        if (unresponded.Count > 0)
            warnings.Add(Ui.Text($"{unresponded.Count} risk(s) have no planned response recorded: "
                + string.Join("; ", unresponded.Select(g => g.Area.Length > 0 ? g.Area : "(unnamed)")), 12.5, false, "danger"));
        // Fires whenever no row has the fraud flag, whatever the descriptions say.
        if (!Eng.Risks.Any(r => r.Fraud))
            warnings.Add(Ui.Text("No fraud risk is recorded. SA 240 presumes a risk of fraud in revenue "
                + "recognition — rebut it explicitly if it does not apply.", 12.5, false, "danger"));
        // SA 315.32(c) asks for the identified risks at both the financial-statement level and
        // the assertion level; a register with nothing at the pervasive level records neither.
        if (!Eng.Risks.Any(r => r.FsLevel))
            warnings.Add(Ui.Text("No risk is recorded at the financial-statement level. SA 315.32(c) asks "
                + "for the identified risks at BOTH levels; a pervasive risk — an aggressive tone at the "
                + "top, a going-concern strain, a control environment that cannot be relied on — has nowhere "
                + "else to sit.", 12.5, false, "muted"));
        // A risk marked significant and no controls understood over it is the one case the standard
        // calls out by name: the auditor CANNOT conclude that no relevant control exists for it.
        var thin = Eng.Risks.Where(r => (r.Significant || r.SubstantiveInsufficient)
                                        && r.Controls.Trim().Length == 0).ToList();
        // This uses the same condition that shows the controls field in Documentation, so every
        // risk counted here has that field visible.
        if (thin.Count > 0)
            warnings.Add(Ui.Text($"{thin.Count} risk(s) marked significant, or as ones substantive procedures "
                + "alone cannot answer, record no controls understood over them — SA 315.29 and .30 both make "
                + "that understanding mandatory, and .32(d) makes it a documentation item.", 12.5, false, "danger"));
        // A risk counts as bare only when both fields are blank; filling either one clears it from
        // this count.
        var bare = Eng.Risks.Count(r => r.Understanding.Trim().Length == 0 && r.Procedures.Trim().Length == 0);
        if (bare > 0)
            warnings.Add(Ui.Text($"{bare} risk(s) record neither the key elements of the understanding obtained "
                + "nor the risk-assessment procedures performed (SA 315.32(b)).", 12.5, false, "muted"));

        return Reg.Panel(Ui.VStack(6, warnings.ToArray()));
    }

    /// <summary>
    /// The new row takes the defaults of RiskRow and appears at the end of the grid after the
    /// rebuild.
    /// </summary>
    private void Add() { Eng.Risks.Add(new RiskRow()); Touch(); }

    private void Seed()
    {
        // Tuples of area, description, assertions, fraud, FS-level, reason for significance and
        // response. Both entries are seeded as significant fraud risks; only the
        // management-override one is marked at financial-statement level.
        var presumed = new[]
        {
            ("Revenue", "Presumed fraud risk in revenue recognition — revenue recorded in the wrong period or for "
                        + "transactions that did not occur (SA 240.26).", "Occurrence, Cut-off", true, false,
                        "Risk of fraud (SA 315.28(a)); the presumption in SA 240.26 applies unless rebutted.",
                        "Test revenue recognised either side of the year end to despatch/completion evidence; "
                        + "review credit notes issued after the year end; analytical review of margins by month."),
            ("Financial reporting", "Management override of controls — journal entries and other adjustments recorded to manipulate the results (SA 240.32).",
                        "Occurrence, Accuracy", true, true,
                        "Risk of fraud (SA 315.28(a)); pervasive to the financial statements as a whole, since override can reach any assertion.",
                        "Test journal entries selected on risk criteria (round sums, backdated, unusual accounts, entries posted outside working hours); "
                        + "review accounting estimates for bias; evaluate the business rationale for significant unusual transactions."),
        };
        var added = 0;
        foreach ((string area, string risk, string assertions, bool fraud, bool fsLevel, string because, string response) in presumed)
        {
            // A presumed risk counts as present when an existing description starts with its first
            // 20 characters, ignoring case. A seeded row whose opening words were edited is no
            // longer matched, and pressing seed again adds it a second time.
            if (Eng.Risks.Any(r => r.Description.StartsWith(risk[..20], System.StringComparison.OrdinalIgnoreCase))) continue;
            Eng.Risks.Add(new RiskRow
            {
                Area = area, Description = risk, Assertions = assertions,
                Inherent = "High", Control = "Medium", Significant = true, Fraud = fraud,
                FsLevel = fsLevel,
                SignificantBecause = because, Response = response,
            });
            added++;
        }
        // Touch still runs after this message, so the grid is redrawn whether or not anything was
        // added.
        if (added == 0) MessageBox.Show("The presumed risks are already on the register.", "Nothing to add");
        Touch();
    }

    private void Delete(RiskRow r)
    {
        // Any answer but Yes, including closing the dialog, leaves the register untouched.
        if (MessageBox.Show("Delete this risk?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Eng.Risks.Remove(r); Touch();
    }

    /// <summary>
    /// The title combines the document's company name with the tab's heading, and the body comes
    /// from the same static Html used elsewhere.
    /// </summary>
    private void Print()
        => HtmlPrinter.Print("Risk Assessment (SA 315/330) — " + session.Doc.CompanyName, Eng.Label, Html(Eng), false);

    /// <summary>Printable register.</summary>
    public static string Html(Engagement eng)
    {
        // An empty register prints only this line, with no table and no totals footer.
        if (eng.Risks.Count == 0) return "<p>No risks of material misstatement recorded.</p>";
        var sb = new System.Text.StringBuilder();
        sb.Append("<table><tr><th>#</th><th>Area</th><th style=\"width:28%\">Risk of material misstatement</th>"
            + "<th>Assertions</th><th>Inherent</th><th>Control</th><th>Level</th><th>Significant</th><th>Fraud</th>"
            + "<th style=\"width:26%\">Planned response</th><th>Ref.</th><th>Sign-off</th></tr>");
        // Index pairs each row with its zero-based position, printed as i + 1 so the first risk is
        // numbered 1.
        foreach ((int i, RiskRow r) in eng.Risks.Index())
        {
            // Every user-entered field passes through Esc; level, significant and fraud are
            // written as fixed words, not as raw booleans.
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(r.Area)}</td>"
                + $"<td class=\"obs\">{HtmlPrinter.Esc(r.Description)}</td><td>{HtmlPrinter.Esc(r.Assertions)}</td>"
                + $"<td>{HtmlPrinter.Esc(r.Inherent)}</td><td>{HtmlPrinter.Esc(r.Control)}</td>"
                + $"<td>{(r.FsLevel ? "FS level" : "Assertion")}</td>"
                + $"<td>{(r.Significant ? "Yes" : "—")}</td><td>{(r.Fraud ? "Yes" : "—")}</td>"
                + $"<td class=\"obs\">{HtmlPrinter.Esc(r.Response)}</td><td>{HtmlPrinter.Esc(r.Reference)}</td>"
                + $"<td>{HtmlPrinter.SignOffLine(r.Sign)}</td></tr>");
            // the SA 315/330 documentation under each risk, so the printed register carries the
            // what-the-standard-asks-for fields and not just the assessment row
            var doc = new List<string>();
            Note("Understanding obtained and its sources (SA 315.32(b)):", r.Understanding, doc);
            Note("Risk-assessment procedures performed (SA 315.32(b)):", r.Procedures, doc);
            if (r.SubstantiveInsufficient)
                doc.Add("<b>SA 315.30:</b> substantive procedures alone will not provide sufficient appropriate audit evidence.");
            Note("Controls understood over this risk (SA 315.29, .32(d)):", r.Controls, doc);
            Note("Why significant (SA 315.28):", r.SignificantBecause, doc);
            // The note row is added only when at least one note exists. It spans 11 cells, which
            // with the empty number cell matches the 12 header columns.
            if (doc.Count > 0)
                sb.Append($"<tr><td></td><td colspan=\"11\" class=\"obs\">{string.Join("<br>", doc)}</td></tr>");
        }
        sb.Append("</table>");
        // These totals count flags across all rows, including rows whose notes are blank.
        sb.Append($"<p>{eng.Risks.Count(r => r.Significant)} significant risk(s) · {eng.Risks.Count(r => r.Fraud)} fraud risk(s) · "
            + $"{eng.Risks.Count(r => r.FsLevel)} at the financial-statement level · "
            + $"{eng.Risks.Count(r => r.SubstantiveInsufficient)} where substantive procedures alone will not suffice.</p>");
        return sb.ToString();
    }

    private static void Note(string caption, string text, List<string> doc)
    {
        // Blank or whitespace-only text adds nothing. The caption is inserted as-is because
        // callers pass fixed markup, while the user's text is escaped.
        if (text.Trim().Length > 0) doc.Add("<b>" + caption + "</b> " + HtmlPrinter.Esc(text));
    }
}
