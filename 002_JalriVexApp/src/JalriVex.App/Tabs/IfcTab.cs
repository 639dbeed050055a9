/*
 * Builds the IFC checklist tab: a name-sorted sidebar of sections, a grid of question cards for
 * the selected section, a badge counting answered questions, and an engagement-wide not-applicable
 * overlay. Answers live in Eng.Ifc, a map from section key to question key to IfcAnswer, whose
 * entries Ensure creates on demand. Clicking a section sets _section and calls ShowSection, which
 * claims the section through the window and rebuilds its cards. Response, N/A and comment edits
 * write into those answers and call _session.MarkDirty. Sidebar counts refresh on the session's
 * Changed event while the host is loaded, and Print renders the same data as HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using WpfThickness = System.Windows.Thickness;
using WpfCursors = System.Windows.Input.Cursors;
using WpfVisibility = System.Windows.Visibility;

namespace JalriVex.App.Tabs;

/// <summary>The IFC checklist tab — one checklist per section, with NA overlay enforcement.</summary>
public sealed class IfcTab
{
    private DocumentSession _session; private EngagementWindow _win;
    private JalriVex.Core.Engagement Eng => _win.Eng;
    /// <summary>
    /// Read only when controls are built, so a change in lock or holder shows up only after the
    /// cards or tab are rebuilt.
    /// </summary>
    private bool Locked => _win.IsLocked || _heldBy != null;
    private string? _heldBy; private readonly System.Windows.Controls.ContentControl _heldNote; private readonly System.Windows.Controls.TextBlock _badge;
    private readonly System.Windows.Controls.Primitives.UniformGrid _questions;
    private readonly System.Windows.Controls.Border _fileReviewNote;
    private string? _section;          // null → resolved to the first checklist's Key
    /// <summary>
    /// Uses the catalog's own order, not the sidebar's name order, so the first section shown may
    /// not be the top button. The catalog must return at least one checklist for the index to
    /// succeed.
    /// </summary>
    private string CurrentSection => _section ??= Catalog.IfcChecklistsFor(Eng)[0].Key;

    public IfcTab(DocumentSession session, EngagementWindow win)
    {
        _session = session; _win = win; _heldNote = new(); _badge = Ui.Text("", 12, false, "muted");
        // Starts at two columns; the SizeChanged handler in Build switches between one and two.
        _questions = new(); _questions.Columns = 2;
        _fileReviewNote = new System.Windows.Controls.Border { Visibility = WpfVisibility.Collapsed };
    }

    public System.Windows.FrameworkElement Build()
    {
        var sidebar = new System.Windows.Controls.StackPanel();
        Dictionary<string, System.Windows.Controls.Border> secButtons = new();
        foreach (var sec in Catalog.IfcChecklistsFor(Eng).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
        {
            var sub = Ui.Text("", 10, false, "muted");
            var button = new System.Windows.Controls.Border
            {
                Child = Ui.VStack(1, Ui.Text(sec.Name, 12, bold: true), sub),
                Padding = new WpfThickness(10, 6, 10, 6), Margin = new WpfThickness(0, 1, 0, 1),
                Cursor = WpfCursors.Hand, Tag = sub
            };
            button.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "C.sidebar");
            var key = sec.Key;
            button.MouseLeftButtonUp += (_, _) =>
            {
                _section = key;
                // Repaints every button so only the clicked section shows the selected background.
                foreach (var (k, b) in secButtons)
                    b.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, k == key ? "C.list_sel" : "C.sidebar");
                ShowSection();
            };
            secButtons[sec.Key] = button;
            sidebar.Children.Add(button);
        }
        void RefreshStats()
        {
            foreach (var sec in Catalog.IfcChecklistsFor(Eng))
            {
                // A question counts as answered if its response is Yes, No or Partial, or it is
                // marked N/A. For example, with 3 Yes, 1 N/A and 6 untouched out of 10, the label
                // reads "4 / 10".
                int answered = sec.Questions.Count(q =>
                    Eng.Ifc.GetValueOrDefault(sec.Key)?.GetValueOrDefault(q.Key) is { } a
                    && (a.Response is "Yes" or "No" or "Partial" || a.Na));
                ((System.Windows.Controls.TextBlock)secButtons[sec.Key].Tag).Text =
                    (Catalog.IsFileReview(sec.Key) ? "our file · " : "") + $"{answered} / {sec.Questions.Count}";
            }
        }
        RefreshStats();
        // CurrentSection must be one of the keys added above, or the lookup throws.
        secButtons[CurrentSection].SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "C.list_sel");

        var printBtn = Ui.Button("PRINT", Print, "GhostButton"); printBtn.FontSize = 11;
        var naToggle = Ui.Button("", () => { }, "FlatButton"); naToggle.FontSize = 10.5; naToggle.IsEnabled = !Locked;
        // N/A overlay must come before the handler so it can reference the overlay variable.
        System.Windows.Controls.Border overlay = null!;
        void SyncNa()
        {
            overlay.Visibility = Eng.IfcNa ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            naToggle.Content = Eng.IfcNa ? "IFC APPLICABLE" : "NOT APPLICABLE";
            UpdateBadge();
        }
        // Both the header toggle and the overlay call this, so flag, dirty state, overlay, caption
        // and badge always change together.
        void ToggleNa() { Eng.IfcNa = !Eng.IfcNa; _session.MarkDirty(); SyncNa(); }
        // Scrollable sidebar + questions + native splitter; columns collapse to 1 when narrow
        var sideScroll = Ui.Scroll(sidebar);
        // Body stack: held note + file-review note + questions
        var cardStack = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(_heldNote, System.Windows.Controls.Dock.Top);
        cardStack.Children.Add(_heldNote);
        System.Windows.Controls.DockPanel.SetDock(_fileReviewNote, System.Windows.Controls.Dock.Top);
        cardStack.Children.Add(_fileReviewNote);
        cardStack.Children.Add(_questions);
        var cardScroll = Ui.Scroll(cardStack);
        var grid = Ui.SplitGrid(sideScroll, cardScroll, 250, 180, 380);
        // Below 900 px the grid uses one column. It is assigned only when the count differs, which
        // avoids a relayout on every resize.
        cardScroll.SizeChanged += (_, e) => { var c = e.NewSize.Width < 900 ? 1 : 2; if (_questions.Columns != c) _questions.Columns = c; };
        var page = Ui.TabPage("Internal Financial Controls", Ui.HStack(8, _badge, naToggle, printBtn), grid, false);
        // Locked is evaluated once here, so the overlay keeps the lock state it had at build time.
        overlay = NaOverlay.Build(_session, Locked, "IFC Checklist",
            () => Eng.IfcNaReason, v => Eng.IfcNaReason = v, NaOverlay.IfcItems, Eng.IfcApplicability, ToggleNa);
        naToggle.Click += (_, _) => ToggleNa(); UpdateBadge(); ShowSection(); SyncNa();
        var host = new System.Windows.Controls.Grid();
        host.Children.Add(page); host.Children.Add(overlay);
        // Removing the handler before adding it means repeated Loaded events do not stack
        // duplicate handlers.
        host.Loaded += (_, _) => { _session.Changed -= RefreshStats; _session.Changed += RefreshStats; RefreshStats(); };
        host.Unloaded += (_, _) => _session.Changed -= RefreshStats; // no leaks across reopened tabs
        return host;
    }

    /// <summary>
    /// Fills in the missing section map and the missing answer inside Eng.Ifc, so later writes
    /// persist. Otherwise it returns the existing objects.
    /// </summary>
    private IfcAnswer Ensure(string sec, string q)
    {
        if (!Eng.Ifc.TryGetValue(sec, out var m)) Eng.Ifc[sec] = m = new Dictionary<string, IfcAnswer>();
        if (!m.TryGetValue(q, out var a)) m[q] = a = new IfcAnswer();
        return a;
    }

    private void UpdateBadge()
    {
        // While the whole checklist is N/A, the badge shows that instead of counts.
        if (Eng.IfcNa) { _badge.Text = "N/A"; return; }
        var all = Catalog.IfcChecklistsFor(Eng);
        // With sections of 5 and 7 questions, the total is 12 and the badge reads "k of 12
        // answered".
        int total = all.Sum(s => s.Questions.Count);
        int answered = all.Sum(s => s.Questions.Count(q =>
            Eng.Ifc.GetValueOrDefault(s.Key)?.GetValueOrDefault(q.Key) is { } a
            && (a.Response is "Yes" or "No" or "Partial" || a.Na)));
        _badge.Text = $"{answered} of {total} answered";
    }

    private void ShowSection()
    {
        _questions.Children.Clear();
        // The claim runs on every section switch. A non-null holder makes Locked true for the
        // cards built below.
        _heldBy = _win.ClaimItem(CurrentSection);
        _heldNote.Content = Ui.HeldNote(_heldBy);
        var sec = Catalog.IfcChecklistsFor(Eng).First(s => s.Key == CurrentSection);
        SetFileReviewNote(Catalog.IsFileReview(sec.Key));
        foreach (var q in sec.Questions)
            _questions.Children.Add(BuildQuestionCard(sec.Key, q.Key, q.Label));
    }

    private void SetFileReviewNote(bool on)
    {
        _fileReviewNote.Visibility = on ? WpfVisibility.Visible : WpfVisibility.Collapsed;
        // The warning is built on first need and afterwards only shown or hidden.
        if (!on || _fileReviewNote.Child != null) return;
        _fileReviewNote.Child = Ui.WarningRail(
            "This section reviews OUR OWN compliance with the Standard, not the client's internal " +
            "financial controls. Answers here never reach Annexure B, the section 143(3)(i) opinion " +
            "or the SA 265 letter.", "accent");
    }

    private System.Windows.Controls.Border BuildQuestionCard(string secKey, string qKey, string qText)
    {
        var ans = Eng.Ifc.GetValueOrDefault(secKey)?.GetValueOrDefault(qKey);
        bool qNa = ans?.Na ?? false;
        // For example, "q_12" becomes "12". Every occurrence of "q_" is removed.
        string qNum = qKey.Replace("q_", "");

        // Compliance status buttons
        var statusPanel = Ui.StatusButtons(Catalog.Statuses.IfcResponses, () => Eng.Ifc.GetValueOrDefault(secKey)?.GetValueOrDefault(qKey)?.Response ?? "", r =>
        {
            // Clicks are ignored while the question is N/A, even if the buttons were enabled when
            // built.
            var a = Ensure(secKey, qKey); if (a.Na) return;   // locked while N/A
            // Clicking the active response again clears it to an empty string, which no longer
            // counts as answered.
            a.Response = a.Response == r ? "" : r;  // toggle
            _session.MarkDirty(); UpdateBadge();
        }, !Locked && !qNa);
        var naBtn = Ui.Button(qNa ? "CLEAR N/A" : "N/A", () => { }, qNa ? "DangerButton" : "GhostButton"); naBtn.FontSize = 10; naBtn.IsEnabled = !Locked;
        var comment = Ui.Input(ans?.Comment ?? "", multi: true); comment.MinHeight = 44; comment.IsEnabled = !Locked;
        // Each keystroke creates the answer if it is missing and marks the session dirty.
        comment.TextChanged += (_, _) => { Ensure(secKey, qKey).Comment = comment.Text; _session.MarkDirty(); };
        // N/A BEFORE the handler so `card` is definitely-assigned when the lambda reads it.
        System.Windows.Controls.Border card = null!;
        naBtn.Click += (_, _) =>
        {
            var a = Ensure(secKey, qKey); a.Na = !a.Na; _session.MarkDirty();
            UpdateBadge();
            // The card is replaced at the same index so its caption, styles and enabled states
            // match the new N/A state. This requires the card to already sit in a Panel.
            var parent = (System.Windows.Controls.Panel)card.Parent;
            int idx = parent.Children.IndexOf(card);
            parent.Children.RemoveAt(idx); parent.Children.Insert(idx, BuildQuestionCard(secKey, qKey, qText));
        };
        // Calling Ensure here means just displaying a card adds an empty answer entry to Eng.Ifc.
        var sign = Ensure(secKey, qKey).Sign; var act = Ui.SignOffChips(sign, _session.MarkDirty, Locked || qNa,
            _session, Eng.Id, $@"IFC — {secKey}/{qKey}");
        var sections = Catalog.IfcChecklistsFor(Eng);
        card = Ui.Tile(Ui.Card(Ui.VStack(8,
            Ui.Text($@"{qNum}.  {qText}", 12),
            Ui.HStack(6, statusPanel, naBtn, act),
            Ui.Text(qNa ? "Reason not applicable:" : "Comments:", 11, false, "muted"), comment,
            new AttachmentPanel(_session, Eng.Id, "ifc", $@"{secKey}_{qKey}", Locked || qNa, true, null),
            OpenPointsPanel.Build(_session, Eng, Locked || qNa, $@"ifc:{secKey}:{qKey}",
                $@"IFC — {sections.First(s => s.Key == secKey).Name}: {qNum}. {qText}")), 12), 520);
        // N/A cards are dimmed in addition to having their controls disabled.
        if (qNa) card.Opacity = 0.6;
        return card;
    }

    private void Print()
    {
        var parts = new StringBuilder();
        // When the checklist is N/A, the printout holds only the reason and the applicability
        // items, not the questions.
        if (Eng.IfcNa) { parts.Append($"<p><b>Marked Not Applicable.</b> Reason: {HtmlPrinter.Esc(Eng.IfcNaReason)}</p>"); parts.Append(NaOverlay.PrintHtml(NaOverlay.IfcItems, Eng.IfcApplicability)); }
        else foreach (var sec in Catalog.IfcChecklistsFor(Eng))
        {
            string rows = string.Join("", sec.Questions.Select(q =>
            {
                var a = Eng.Ifc.GetValueOrDefault(sec.Key)?.GetValueOrDefault(q.Key);
                // N/A takes precedence over any stored response, and a missing or empty response
                // prints as a dash.
                var status = a?.Na == true ? "N/A" : string.IsNullOrEmpty(a?.Response) ? "—" : a!.Response;
                return $@"<tr><td>{HtmlPrinter.Esc(q.Label)}</td><td>{HtmlPrinter.StatusBadge(status)}</td><td class=""obs"">{HtmlPrinter.Esc(a?.Comment)}</td></tr>";
            }));
            parts.Append($@"<h2>{HtmlPrinter.Esc(sec.Name)}</h2><table><tr><th style=""width:60%"">Question</th><th>Response</th><th>Comments</th></tr>{rows}</table>");
        }
        // The fourth argument is false here, as in the TabPage call.
        HtmlPrinter.Print($"IFC Checklist — {_session.Doc.CompanyName}", Eng.Label, parts.ToString(), false);
    }
}
