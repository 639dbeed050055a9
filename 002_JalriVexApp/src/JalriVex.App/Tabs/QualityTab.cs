/*
 * Builds a WPF tab that records an engagement's quality review: the partner's completion
 * conclusion, whether a quality control review is required and its details, and a grid of
 * consultations, differences of opinion and ethical issues. Build places a header badge and
 * buttons once, and Rebuild then clears and regenerates the body's three bordered panels from the
 * current Engagement. Editors write straight into Eng.Quality or into QualityMatter objects. Text
 * edits usually only mark the session dirty, while edits that change which rows, warnings or badge
 * counts appear call Touch or Rebuild. The static Html method renders the same data as an HTML
 * string for HtmlPrinter, without using any UI state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>SA 220 documentation that no working paper otherwise carries (audit regime;
/// SQM 1/SQC 1 quality management overlay, mandatory 1 April 2026).</summary>
public sealed class QualityTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;
    /// <summary>
    /// Container that Rebuild empties and refills on every rebuild; it is placed in the tab page
    /// only once, in Build.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// A single TextBlock that Build puts in the header once, so SetBadge updates its text rather
    /// than replacing the element.
    /// </summary>
    private readonly TextBlock _badge = Ui.Text("", 12);

    public QualityTab(DocumentSession session, EngagementWindow win)
    {
        _session = session; _win = win;
    }

    /// <summary>
    /// These read through the window on every access instead of caching, so each rebuild sees the
    /// window's current engagement, lock state and report date.
    /// </summary>
    private Engagement Eng => _win.Eng;
    private QualityReview Q => Eng.Quality;
    private bool Locked => _win.IsLocked;
    private string ReportDate => Eng.Report.Date;

    public FrameworkElement Build()
    {
        var add = Ui.Button("+ ADD A MATTER", Add, "GhostButton");
        // The enabled state is set only here, because the header is not part of what Rebuild
        // regenerates.
        add.IsEnabled = !Locked;

        // Filling the body and badge before handing them to TabPage means the page shows content
        // on first display.
        Rebuild();
        return Ui.TabPage("Quality Management — SA 220",
            Reg.Header(_badge, add,
                Ui.Button("PRINT", () => Print(), "GhostButton")),
            _body,
            scroll: true);
    }

    /// <summary>
    /// Used by edits that change which rows, warnings or badge counts appear; it marks the session
    /// dirty and then regenerates the whole body.
    /// </summary>
    private void Touch()
    {
        _session.MarkDirty();
        Rebuild();
    }

    private void Add()
    {
        // A new matter starts with only RaisedBy set, from the user's initials in preferences, and
        // appears as a blank grid row after the rebuild.
        Eng.QualityMatters.Add(new QualityMatter { RaisedBy = App.Prefs.Initials });
        Touch();
    }

    private void Delete(QualityMatter m)
    {
        Eng.QualityMatters.Remove(m);
        Touch();
    }

    private void SetBadge()
    {
        // Counts matters whose Resolution is blank after trimming, including rows with no matter
        // text at all; the panel warning in MattersPanel skips those rows, so the two counts can
        // differ.
        int unresolved = Eng.QualityMatters.Count(m => m.Resolution.Trim().Length == 0);
        var bits = new List<string>
        {
            Q.PartnerConclusion.Trim().Length > 0
                ? "partner's conclusion recorded" : "partner's conclusion NOT recorded",
        };
        // The review item appears only when a review is required, and completion is judged by
        // CompletedAt being non-empty, without trimming.
        if (Q.EqcrRequired)
            bits.Add(Q.CompletedAt.Length > 0 ? "EQC review complete" : "EQC review outstanding");
        if (Eng.QualityMatters.Count > 0)
            bits.Add($"{Eng.QualityMatters.Count} matter(s)"
                     + (unresolved > 0 ? $", {unresolved} unresolved" : ""));
        // With a recorded conclusion, a required but incomplete review and three matters of which
        // one lacks a resolution, the badge reads "partner's conclusion recorded · EQC review
        // outstanding · 3 matter(s), 1 unresolved".
        _badge.Text = string.Join(" · ", bits);
    }

    private void Rebuild()
    {
        // Clearing first keeps panels from piling up, since every call appends a fresh set.
        _body.Children.Clear();
        SetBadge();

        _body.Children.Add(Ui.Text(
            "SA 220 (Revised) requires four things to be documented that no working paper carries: the "
            + "engagement partner's conclusion that sufficient appropriate audit evidence has been "
            + "obtained (¶17), the engagement quality control review where one is required (¶19-21, ¶25), "
            + "consultations and their conclusions (¶18, ¶24(d)), and differences of opinion and ethical "
            + "issues and how they were resolved (¶22, ¶24(a)). SQC 1 is the regime in force; SQM 1 ¶13 "
            + "requires a system of quality management to be designed and implemented by 1 April 2026.", 12));

        _body.Children.Add(Spaced(PartnerPanel()));
        _body.Children.Add(Spaced(EqcrPanel()));
        _body.Children.Add(Spaced(MattersPanel()));
    }

    private static FrameworkElement Spaced(FrameworkElement e)
    {
        // Sets the element's margin in place and returns the same instance, overwriting any margin
        // it already had.
        e.Margin = new Thickness(0, 14, 0, 0);
        return e;
    }

    // --- SA 220.17 ---------------------------------------------------------------------------
    private FrameworkElement PartnerPanel()
    {
        // Computed once when the panel is built; the date editor below rebuilds the body so this
        // check runs again after the date changes.
        var late = Q.PartnerConclusionLate(ReportDate);

        // The conclusion text setter refreshes only the badge, so the "Not recorded" hint below
        // stays on screen until something else triggers a rebuild.
        var rows = new List<UIElement>
        {
            Ui.Display("The engagement partner's completion conclusion — SA 220.17", 15),
            Ui.Text(
                "“On or before the date of the auditor's report, the engagement partner shall … be "
                + "satisfied that sufficient appropriate audit evidence has been obtained to support the "
                + "conclusions reached and for the auditor's report to be issued.” The reviewer chips on "
                + "the other tabs are the review of a working paper; this is the partner's conclusion on "
                + "the engagement.", 12),
            Reg.Band("The conclusion",
                Reg.Field("SA 220.17 — the basis on which the partner was satisfied",
                    () => Q.PartnerConclusion,
                    v => { Q.PartnerConclusion = v; _session.MarkDirty(); SetBadge(); },
                    Locked, 3, multiline: true),
                Reg.Flag("SA 220.17",
                    () => Q.DocumentationReviewed,
                    v => { Q.DocumentationReviewed = v; _session.MarkDirty(); },
                    Locked,
                    "Audit documentation reviewed and the engagement team discussed", 1.4)),
        };

        // The date setter rebuilds rather than only marking dirty, because the date decides
        // whether the late warning is shown.
        var stack = Ui.HStack(10,
            Ui.Text("DATE OF THE CONCLUSION", 9.5, color: "muted"),
            Reg.Date(() => Q.PartnerConclusionAt,
                v => { Q.PartnerConclusionAt = v; _session.MarkDirty(); Rebuild(); }, Locked));
        stack.Margin = new Thickness(0, 8, 0, 0);
        rows.Add(stack);

        // The late warning takes precedence: a conclusion that is blank and also dated late shows
        // only the late warning.
        if (late)
            rows.Add(Warn($"The partner's conclusion is dated after the auditor's report ("
                          + $"{Fmt(ReportDate)}). SA 220.17 requires it on or before that date."));
        else if (Q.PartnerConclusion.Trim().Length == 0)
            rows.Add(Ui.Text("Not recorded. Without it the file does not carry the one conclusion the "
                             + "whole report rests on.", 12.5, color: "muted"));

        return Panel(rows);
    }

    // --- SA 220.19-.21, .25 --------------------------------------------------------------------
    private FrameworkElement EqcrPanel()
    {
        // Toggling the requirement calls Touch because it switches between two entirely different
        // panel layouts and changes the badge.
        var rows = new List<UIElement>
        {
            Ui.Display("Engagement quality control review — SA 220.19-.21, .25", 15),
            Reg.Flag("Is an EQC review required for this engagement?",
                () => Q.EqcrRequired, v => { Q.EqcrRequired = v; Touch(); }, Locked,
                "An EQC review is required (a listed entity, or an engagement the firm's own "
                + "quality-management policies bring in)", 3),
        };

        // Returns early with only the basis field. Reviewer data already entered stays on Q but is
        // hidden here, and Html hides it in the same way.
        if (!Q.EqcrRequired)
        {
            rows.Add(Reg.Band("Where no review is required, why not — that is itself the record",
                Reg.Field("The basis on which the engagement falls outside the firm's EQC review criteria",
                    () => Q.NotRequiredBasis, v => { Q.NotRequiredBasis = v; _session.MarkDirty(); },
                    Locked, 3, multiline: true)));
            return Panel(rows);
        }

        rows.Add(Reg.Band("The reviewer — SA 220.19",
            Reg.Field("Reviewer appointed", () => Q.ReviewerName,
                v => { Q.ReviewerName = v; _session.MarkDirty(); SetBadge(); }, Locked, 2)));
        // Only the completion date triggers a rebuild, since it feeds both the badge and the
        // report-date warnings; the appointment date only marks dirty.
        var reviewerDates = Ui.HStack(10,
            Ui.Text("APPOINTED ON", 9.5, color: "muted"),
            Reg.Date(() => Q.ReviewerAppointedAt,
                v => { Q.ReviewerAppointedAt = v; _session.MarkDirty(); }, Locked),
            Ui.Text("REVIEW COMPLETED ON", 9.5, color: "muted"),
            Reg.Date(() => Q.CompletedAt,
                v => { Q.CompletedAt = v; _session.MarkDirty(); Rebuild(); }, Locked));
        reviewerDates.Margin = new Thickness(0, 8, 0, 4);
        rows.Add(reviewerDates);

        rows.Add(Reg.Band("The review — SA 220.20-.21",
            Reg.Field("SA 220.20 — significant matters and significant judgements discussed with the "
                      + "engagement partner", () => Q.MattersDiscussed,
                v => { Q.MattersDiscussed = v; _session.MarkDirty(); }, Locked, 1.5, multiline: true),
            Reg.Field("SA 220.21 — the reviewer's objective evaluation of the significant judgements made "
                      + "and the conclusions reached", () => Q.ObjectiveEvaluation,
                v => { Q.ObjectiveEvaluation = v; _session.MarkDirty(); }, Locked, 1.5, multiline: true)));

        rows.Add(Reg.Band("The reviewer's own documentation — SA 220.25",
            Reg.Flag("SA 220.25(a)", () => Q.ProceduresPerformed,
                v => { Q.ProceduresPerformed = v; _session.MarkDirty(); }, Locked,
                "The procedures required by the firm's policies were performed", 1.2),
            Reg.Flag("SA 220.25(c)", () => Q.NoUnresolvedMatters,
                v => { Q.NoUnresolvedMatters = v; _session.MarkDirty(); }, Locked,
                "The reviewer is not aware of any unresolved matter that would cause them to believe "
                + "the significant judgements and conclusions were not appropriate", 1.6),
            Reg.Field("The reviewer's notes", () => Q.ReviewerNotes,
                v => { Q.ReviewerNotes = v; _session.MarkDirty(); }, Locked, 1.2, multiline: true)));

        // The first branch relies on QualityReview's own date comparison. The second covers a
        // report that has a date when no completion date has been recorded at all.
        if (Q.ReportDatedEarly(ReportDate))
            rows.Add(Warn($"The auditor's report is dated {Fmt(ReportDate)}, before the EQC review was "
                          + $"completed ({Fmt(Q.CompletedAt)}). SA 220.20: “the auditor's report shall not "
                          + "be dated until the completion of the engagement quality control review.”"));
        else if (Q.CompletedAt.Length == 0 && ReportDate.Length > 0)
            rows.Add(Warn($"The auditor's report is dated {Fmt(ReportDate)} and no EQC review completion "
                          + "date is recorded. SA 220.20 does not allow the report to be dated until the "
                          + "review is complete."));

        return Panel(rows);
    }

    // --- SA 220.18, .22, .24 ------------------------------------------------------------------
    private FrameworkElement MattersPanel()
    {
        // Kind and Resolution setters call Touch because they feed the warnings below and the
        // badge. The "Before the report" check only marks dirty, so the differences warning
        // updates at the next rebuild. The sign-off label uses the matter text, or the kind when
        // that text is empty.
        var cols = new List<Reg.Col<QualityMatter>>
        {
            Reg.C<QualityMatter>("Kind", 175, m =>
                Reg.Combo(QualityMatter.Kinds,
                    () => m.Kind, v => { m.Kind = v; Touch(); }, Locked)),
            Reg.Flex<QualityMatter>("The matter", m =>
                Reg.Text(() => m.Matter, v => { m.Matter = v; _session.MarkDirty(); }, Locked, multi: true), 1.6),
            Reg.Flex<QualityMatter>("Who was involved", m =>
                Reg.Text(() => m.Parties, v => { m.Parties = v; _session.MarkDirty(); }, Locked, multi: true), 1),
            Reg.Flex<QualityMatter>("Conclusion reached", m =>
                Reg.Text(() => m.Conclusion, v => { m.Conclusion = v; _session.MarkDirty(); }, Locked, multi: true), 1.4),
            Reg.Flex<QualityMatter>("How it was resolved, and that the conclusion was implemented", m =>
                Reg.Text(() => m.Resolution, v => { m.Resolution = v; Touch(); }, Locked, multi: true), 1.4),
            Reg.C<QualityMatter>("Before the report", 118, m =>
                Reg.Check(() => m.ResolvedBeforeReport,
                    v => { m.ResolvedBeforeReport = v; _session.MarkDirty(); }, Locked, null)),
            Reg.C<QualityMatter>("Sign-off", 120, m =>
                Ui.SignOffChips(m.Sign, _session.MarkDirty, Locked, _session, Eng.Id,
                    "Quality matter — " + (m.Matter.Length > 0 ? m.Matter : m.Kind))),
        };

        var rows = new List<UIElement>
        {
            Ui.Display("Consultations, differences of opinion and ethical issues", 15),
            Ui.Text(
                "SA 220.24(d) asks for the nature and scope of, and the conclusions resulting from, every "
                + "consultation; ¶22 for each difference of opinion, how it was resolved, and that the "
                + "conclusion was implemented; ¶24(a) for each ethical issue identified and how it was "
                + "resolved. ¶22 also requires that the report is not dated before a difference of "
                + "opinion is resolved.", 12),
            Reg.Build(Eng.QualityMatters, cols, Locked, Delete,
                empty: "Nothing recorded. A consultation that was had and not written down is a "
                       + "consultation the file cannot show."),
        };

        // Rows with blank matter text are left out, so an untouched new row does not raise this
        // warning. Each preview is cut to 60 characters plus an ellipsis, so a 75-character matter
        // shows its first 60.
        var unresolved = Eng.QualityMatters
            .Where(m => m.Resolution.Trim().Length == 0 && m.Matter.Trim().Length > 0).ToList();
        if (unresolved.Count > 0)
            rows.Add(Warn($"{unresolved.Count} matter(s) record no resolution: "
                          + string.Join("; ", unresolved.Select(m => m.Matter.Length > 60
                              ? m.Matter[..60] + "…" : m.Matter))));

        // Kind is matched against this exact string, so it must stay identical to the
        // corresponding entry in QualityMatter.Kinds. The warning appears only once the report has
        // a date.
        var openDifferences = Eng.QualityMatters
            .Where(m => m.Kind == "Difference of opinion" && !m.ResolvedBeforeReport).ToList();
        if (openDifferences.Count > 0 && ReportDate.Length > 0)
            rows.Add(Warn($"{openDifferences.Count} difference(s) of opinion are not marked resolved "
                          + "before the report was dated. SA 220.22 does not allow the report to be dated "
                          + "until they are."));

        return Panel(rows);
    }

    // ------------------------------------------------------------------------------------------
    private static string Fmt(string iso) =>
        DateTime.TryParse(iso, out var d) ? d.ToString("dd-MM-yyyy") : iso;

    private static UIElement Warn(string text)
    {
        // Warnings wrap and use the "danger" colour key, set off from the preceding row by an
        // 8-unit top margin.
        var t = Ui.Text(text, 12.5, color: "danger");
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 8, 0, 0);
        return t;
    }

    private static FrameworkElement Panel(IEnumerable<UIElement> rows)
    {
        var stack = Ui.VStack(6, rows.ToArray());
        stack.Margin = new Thickness(12, 10, 12, 12);
        var border = new Border { BorderThickness = new Thickness(1) };
        // A resource reference, not a fixed brush, so the border follows any later change to the
        // "C.border" resource.
        border.SetResourceReference(Border.BorderBrushProperty, "C.border");
        border.Child = stack;
        return border;
    }

    // --- Print -------------------------------------------------------------------------------
    private void Print() => HtmlPrinter.Print(
        "Quality Management — SA 220 (Revised)",
        $"{_session.Doc.CompanyName} · {Eng.FinancialYear}",
        Html(Eng));

    /// <summary>Printable mirror of the tab.</summary>
    public static string Html(Engagement eng)
    {
        // Builds the same three sections as the tab. Every user-entered string passes through
        // HtmlPrinter.Esc, either directly or through Row.
        var q = eng.Quality;
        var sb = new System.Text.StringBuilder();

        sb.Append("<h2>Quality Management — SA 220 (Revised)</h2>");
        sb.Append("<h3>The engagement partner's completion conclusion — SA 220.17</h3>");
        sb.Append("<table><tbody>");
        Row(sb, "The basis on which the partner was satisfied", q.PartnerConclusion);
        Row(sb, "Audit documentation reviewed and the team discussed",
            q.DocumentationReviewed ? "Yes" : "Not recorded");
        Row(sb, "Date of the conclusion", Fmt(q.PartnerConclusionAt));
        sb.Append("</tbody></table>");
        // Runs the same lateness check as PartnerPanel against the report date.
        if (q.PartnerConclusionLate(eng.Report.Date))
            sb.Append($"<p><b>The partner's conclusion is dated after the auditor's report "
                      + $"({Fmt(eng.Report.Date)}), which SA 220.17 does not allow.</b></p>");

        sb.Append("<h3>Engagement quality control review — SA 220.19-.21, .25</h3>");
        // When no review is required, the basis paragraph is printed only if it is non-blank;
        // there is no "Not recorded" placeholder for it.
        if (!q.EqcrRequired)
        {
            sb.Append("<p>No EQC review is required for this engagement.</p>");
            if (q.NotRequiredBasis.Trim().Length > 0)
                sb.Append($"<p>{HtmlPrinter.Esc(q.NotRequiredBasis)}</p>");
        }
        else
        {
            sb.Append("<table><tbody>");
            Row(sb, "Reviewer", q.ReviewerName);
            Row(sb, "Appointed on", Fmt(q.ReviewerAppointedAt));
            Row(sb, "Review completed on", Fmt(q.CompletedAt));
            Row(sb, "Significant matters and judgements discussed (¶20)", q.MattersDiscussed);
            Row(sb, "Objective evaluation of the judgements and conclusions (¶21)", q.ObjectiveEvaluation);
            Row(sb, "Firm's required procedures performed (¶25(a))",
                q.ProceduresPerformed ? "Yes" : "Not recorded");
            Row(sb, "No unresolved matters (¶25(c))",
                q.NoUnresolvedMatters ? "Yes" : "Not recorded");
            Row(sb, "Reviewer's notes", q.ReviewerNotes);
            sb.Append("</tbody></table>");

            // Only the early-dating warning is printed. The missing-completion warning and the
            // matter warnings shown on the tab have no printed counterpart.
            if (q.ReportDatedEarly(eng.Report.Date))
                sb.Append($"<p><b>The auditor's report is dated {Fmt(eng.Report.Date)}, before the "
                          + $"review was completed ({Fmt(q.CompletedAt)}). SA 220.20 does not allow this.</b></p>");
        }

        sb.Append("<h3>Consultations, differences of opinion and ethical issues</h3>");
        if (eng.QualityMatters.Count == 0)
            sb.Append("<p>Nothing recorded.</p>");
        else
        {
            sb.Append("<table><thead><tr><th>#</th><th>Kind</th><th>The matter</th>"
                      + "<th>Who was involved</th><th>Conclusion</th><th>How resolved</th>"
                      + "<th>Before the report</th></tr></thead><tbody>");
            // Pairs each matter with its zero-based index, which is printed as i + 1, so rows are
            // numbered from 1.
            foreach (var (m, i) in eng.QualityMatters.Select((m, i) => (m, i)))
            {
                sb.Append($"<tr><td>{i + 1}</td><td>{HtmlPrinter.Esc(m.Kind)}</td>"
                          + $"<td>{HtmlPrinter.Esc(m.Matter)}</td><td>{HtmlPrinter.Esc(m.Parties)}</td>"
                          + $"<td>{HtmlPrinter.Esc(m.Conclusion)}</td><td>{HtmlPrinter.Esc(m.Resolution)}</td>"
                          + $"<td>{(m.ResolvedBeforeReport ? "Yes" : "—")}</td></tr>");
            }
            sb.Append("</tbody></table>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Blank or whitespace values print as italic "Not recorded". This includes dates Fmt returned
    /// empty, because Fmt passes an empty string through unchanged.
    /// </summary>
    private static void Row(System.Text.StringBuilder b, string label, string value) =>
        b.Append($"<tr><th style=\"text-align:left\">{HtmlPrinter.Esc(label)}</th>"
                 + $"<td>{(value.Trim().Length == 0 ? "<i>Not recorded</i>" : HtmlPrinter.Esc(value))}</td></tr>");
}
