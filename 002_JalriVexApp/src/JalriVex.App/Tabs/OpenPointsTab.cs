/*
 * Builds a WPF tab that shows two views of one engagement. The first is an engagement-wide list of
 * outstanding items from Outstanding.For, summarised and grouped into section tiles. The second is
 * the engagement's OpenPoints as editable cards, narrowed by a status filter and a search term.
 * Build creates the kept panels once and fills them. After that, the filter buttons, search box
 * and card actions redraw only those panels through RebuildOutstanding and RebuildPoints. Card
 * edits write straight into the QueryNote objects and call MarkDirty on the session, and Print
 * renders both lists, unfiltered, to HTML through HtmlPrinter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// The review sheet for an engagement. Every point raised on it collates here (a note, an IFC
/// question, a checklist item, a variance line), and this tab is where they are cleared. The work
/// still outstanding across the engagement is listed above the points.
public sealed class OpenPointsTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;
    /// <summary>
    /// Read through the window on every access rather than captured when the tab is constructed.
    /// </summary>
    private Engagement Eng => _win.Eng;
    /// <summary>
    /// Checked only when a control is built, so a change in lock state shows on the add button
    /// after Build runs again, and on cards after the next RebuildPoints.
    /// </summary>
    private bool Locked => _win.IsLocked;

    public OpenPointsTab(DocumentSession session, EngagementWindow win) { _session = session; _win = win; }

    /// What the list shows. Left to itself the tab shows what is actually outstanding; "All" is
    /// there for looking back at the whole engagement.
    private enum Filter { Open, Cleared, All }
    /// <summary>
    /// The starting view, so the sheet opens on what still needs clearing.
    /// </summary>
    private Filter _filter = Filter.Open;

    /// No source against a point: it belongs to the engagement, and the review sheet says so.
    private const string General = "Raised on the review sheet";

    // Kept as fields so a filter or a search can redraw the list without rebuilding the tab around it.
    private readonly StackPanel _outstanding = new();
    private readonly StackPanel _list = new();
    private readonly TextBlock _badge = Ui.Text("", 12, false, "muted");
    private readonly TextBox _search = Ui.Input("");
    private readonly Dictionary<Filter, Button> _filterBtns = new();
    /// <summary>
    /// Flipped by the HIDE/SHOW button; it hides only the section tiles, never the heading or the
    /// one-line summary.
    /// </summary>
    private bool _showOutstanding = true;

    private const int TileRows = 4;

    public System.Windows.FrameworkElement Build()
    {
        // Enabled state is fixed here at build time from Locked.
        var add = Ui.Button("+ ADD POINT", AddPoint, "GhostButton");
        add.FontSize = 11;
        add.IsEnabled = !Locked;

        var printBtn = Ui.Button("PRINT", Print, "GhostButton");
        printBtn.FontSize = 11;

        _search.Width = 190;
        _search.ToolTip = "Filter the review sheet by any word in the point, the response or where it was raised";
        // Every keystroke redraws the points list; the outstanding half is left alone because
        // search does not affect it.
        _search.TextChanged += (_, _) => RebuildPoints();

        // Filt registers each button in _filterBtns, and this has to happen before RebuildPoints
        // below so the current filter is highlighted on first draw.
        var filters = Ui.HStack(4,
            Filt(Filter.Open, "OPEN"),
            Filt(Filter.Cleared, "CLEARED"),
            Filt(Filter.All, "ALL"));
        RebuildOutstanding();
        RebuildPoints();

        // The right-hand group is docked first, so the section head, added last, fills whatever
        // width is left.
        var bar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 26, 0, 0) };
        var searchLabel = Ui.Text("SEARCH", 10, true, "muted");
        searchLabel.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var right = Ui.HStack(8, filters, searchLabel, _search);
        right.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(right, System.Windows.Controls.Dock.Right);
        bar.Children.Add(right);
        var head = Ui.SectionHead("Review sheet", "accent");
        head.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        head.Margin = new System.Windows.Thickness(0, 0, 14, 0);
        bar.Children.Add(head);

        // Order on screen: outstanding summary and tiles, then the filter/search bar, then the
        // points.
        var stack = Ui.VStack(0, _outstanding, bar, _list);
        _list.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        return Ui.TabPage("Open Points & Completion",
            Ui.HStack(8, _badge, add, printBtn),
            stack,
            fillHeight: true);
    }

    // ------------------------------------------------------------------
    // Outstanding — the engagement-wide half of the sheet.
    // ------------------------------------------------------------------

    private void RebuildOutstanding()
    {
        _outstanding.Children.Clear();

        // Recomputed on every rebuild, so clearing or deleting a point here, or work done on other
        // tabs, shows up the next time this runs.
        var outstanding = JalriVex.Core.Catalogs.Outstanding.For(_session.Doc, Eng);
        int openPoints = Eng.OpenPoints.Count(p => !p.Cleared);

        // The toggle redraws only this half; the points list and its scroll content are untouched.
        var toggle = Ui.Button("", () => { _showOutstanding = !_showOutstanding; RebuildOutstanding(); }, "GhostButton");
        toggle.FontSize = 10;
        toggle.Content = _showOutstanding ? "HIDE" : "SHOW";
        toggle.VerticalAlignment = System.Windows.VerticalAlignment.Center;

        var head = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(toggle, System.Windows.Controls.Dock.Right);
        head.Children.Add(toggle);
        var heading = Ui.SectionHead("Still outstanding", "accent");
        heading.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        heading.Margin = new System.Windows.Thickness(0, 0, 14, 0);
        head.Children.Add(heading);
        _outstanding.Children.Add(head);

        // GroupBy keeps sections in the order their first item appears in the list returned by
        // Outstanding.For.
        var grouped = outstanding.GroupBy(i => i.Section).ToList();
        // Three cases. No items and no open points gives the ready message. No items but some open
        // points says every tab is complete. Otherwise, for example 5 items over 2 sections with 3
        // open points, it reads "5 items outstanding across 2 sections, plus 3 open points on the
        // sheet below." The success colour is used only when no items are outstanding.
        var summary = Ui.Text(
            outstanding.Count == 0
                ? (openPoints == 0
                    ? "Nothing outstanding anywhere on this engagement, and no open points. It is ready for review."
                    : $"Every tab is complete. {Plural(openPoints, "open point")} still to clear on the sheet below.")
                : $"{Plural(outstanding.Count, "item")} outstanding across {Plural(grouped.Count, "section")}" +
                  (openPoints > 0 ? $", plus {Plural(openPoints, "open point")} on the sheet below." : ".") +
                  "  Counted the same way each tab counts its own work.",
            12.5, false, outstanding.Count == 0 ? "success" : "muted");
        summary.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        _outstanding.Children.Add(summary);

        // The summary is always shown; the tiles are skipped when the user has hidden them or
        // there is nothing to list.
        if (!_showOutstanding || outstanding.Count == 0)
            return;

        var grid = Ui.Wrap(330);
        grid.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        foreach (var section in grouped)
            grid.Children.Add(Ui.Tile<System.Windows.Controls.Border>(
                OutstandingTile(section.Key, section.ToList()), 330));
        _outstanding.Children.Add(grid);
    }

    /// One section's outstanding items: how many, the first few of them, and a way to the tab
    /// that owns them.
    private System.Windows.Controls.Border OutstandingTile(string section, List<JalriVex.Core.Catalogs.OpenItem> items)
    {
        var panel = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        // Docked right and added before the name, so the name takes the remaining width and wraps
        // rather than pushing the count off the card.
        var count = Ui.Stamp(items.Count.ToString(), "danger");
        count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.DockPanel.SetDock(count, System.Windows.Controls.Dock.Right);
        panel.Children.Add(count);

        var name = Ui.Display(section, 14, true, "text");
        name.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        name.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        name.TextWrapping = System.Windows.TextWrapping.Wrap;
        panel.Children.Add(name);

        var lines = Ui.VStack(0, panel);
        // For example, a section with 7 items lists the first 4 and then "+ 3 more".
        const int showing = 4;
        foreach (var item in items.Take(showing))
            lines.Children.Add(Ui.Detach(OutstandingRow(item)));
        if (items.Count > showing)
        {
            var more = Ui.Text($"+ {items.Count - showing} more", 11, false, "muted");
            more.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            lines.Children.Add(more);
        }

        // Each section's rows point at the tab that owns them.
        string tab = items[0].Tab;
        // GroupBy never yields an empty group, so items[0] exists. The whole section takes its tab
        // from that first item, and the link appears only if the window has that tab.
        if (_win.HasTab(tab))
        {
            var go = Ui.Button($"OPEN {tab} →", () => _win.GoTo(tab), "GhostButton");
            go.FontSize = 10;
            go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            go.Margin = new System.Windows.Thickness(0, 10, 0, 0);
            lines.Children.Add(go);
        }

        return Ui.Card(lines, 13);
    }

    /// One outstanding item: what is missing, and the rule behind it. Label left, reason right.
    private static System.Windows.UIElement OutstandingRow(JalriVex.Core.Catalogs.OpenItem it)
    {
        // The label column takes the remaining width and trims with an ellipsis, with the full
        // label in its tooltip. The reason column sizes to its text, so the reason itself is never
        // cut.
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 3, 0, 0) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var label = Ui.Text(it.Label, 12, false, "text");
        label.TextWrapping = System.Windows.TextWrapping.NoWrap;
        label.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
        label.ToolTip = it.Label;
        label.Margin = new System.Windows.Thickness(0, 0, 10, 0);
        var why = Ui.Text(it.Why, 11, false, "muted");
        why.TextWrapping = System.Windows.TextWrapping.NoWrap;
        why.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.Grid.SetColumn(why, 1);

        grid.Children.Add(label);
        grid.Children.Add(why);
        return grid;
    }

    /// <summary>
    /// For example, (1, "item") gives "1 item", while (0, "item") gives "0 items" and (2,
    /// "section") gives "2 sections".
    /// </summary>
    private static string Plural(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

    private System.Windows.Controls.Button Filt(Filter f, string label)
    {
        // The lambda captures this button's own filter value, so each button sets its filter and
        // redraws.
        var b = Ui.Button(label, () => { _filter = f; RebuildPoints(); }, "FlatButton");
        b.FontSize = 10;
        b.FontWeight = System.Windows.FontWeights.Bold;
        b.Padding = new System.Windows.Thickness(9, 4, 9, 4);
        _filterBtns[f] = b;
        return b;
    }

    /// Rebuilds the list below the filter bar. The filter buttons and the search box both land
    /// here, so one rebuild path serves every way of narrowing.
    private void RebuildPoints()
    {
        // Resource references rather than fixed brushes, so the highlight follows a theme change
        // without a redraw.
        foreach (var (f, b) in _filterBtns)
        {
            bool on = f == _filter;
            b.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, on ? "C.accent" : "C.sidebar");
            b.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, on ? "C.bg" : "C.muted");
        }

        _list.Children.Clear();

        // The badge always counts the whole sheet, whatever view is being looked at.
        int open = Eng.OpenPoints.Count(p => !p.Cleared);
        int cleared = Eng.OpenPoints.Count - open;
        _badge.Text = Eng.OpenPoints.Count == 0
            ? "No open points"
            : $"{open} open · {cleared} cleared";

        // Kept here only to word the empty-list message; Searched reads the box again for each
        // point.
        string term = _search.Text.Trim();
        var shown = Eng.OpenPoints.Where(Matches).Where(Searched).ToList();
        // Messages are chosen in order: no points at all, then no match for a search term, then an
        // Open view with everything cleared, then any other empty filter.
        if (shown.Count == 0)
        {
            _list.Children.Add(Ui.Text(
                Eng.OpenPoints.Count == 0
                    ? "No open points raised yet. Raise one against a note, an IFC question, a checklist item or a variance line — they collate here — or use “+ ADD POINT” for a point that belongs to no single item."
                    : term.Length > 0
                    ? $"No point matches “{term}”."
                    : _filter == Filter.Open
                    ? "Every point has been cleared. Use “CLEARED” or “ALL” to review them."
                    : "No point matches this filter.",
                "MutedText"));
            return;
        }

        // Numbered across the whole list, not within the filtered view, so a point keeps its
        // number whatever filter is applied. Built once per rebuild rather than `IndexOf` per line.
        var numbers = Eng.OpenPoints
            .Select((p, i) => (p, i: i + 1))
            .ToDictionary(x => x.p, x => x.i);

        // Grouped by where each point was raised; points raised on the sheet itself come first.
        foreach (var group in shown
            .GroupBy(p => p.Source.Length > 0 ? p.Source : General)
            .OrderBy(g => g.Key == General ? 0 : 1))
        {
            var head = Ui.SectionHead(group.Key, "muted");
            head.Margin = new System.Windows.Thickness(0, 14, 0, 8);
            _list.Children.Add(head);
            foreach (var p in group) _list.Children.Add(Card(p, numbers[p]));
        }
    }

    private bool Matches(QueryNote p) => _filter switch
    {
        Filter.Open => !p.Cleared,
        Filter.Cleared => p.Cleared,
        _ => true,
    };

    /// <summary>
    /// The four fields are joined with spaces and searched as one case-insensitive substring. A
    /// term such as a person's initials therefore matches on RaisedBy alone, and a term containing
    /// a space can match across two adjacent fields.
    /// </summary>
    private bool Searched(QueryNote p)
    {
        string term = _search.Text.Trim();
        if (term.Length == 0) return true;
        return $"{p.Text} {p.Response} {p.Source} {p.RaisedBy}"
            .Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gives null for cleared points and for a CreatedAt that does not parse. Otherwise it counts
    /// whole days between dates: a point raised three days ago gives "open 3 days", and zero or a
    /// negative count gives "raised today".
    /// </summary>
    private static string? Age(QueryNote p) =>
        !p.Cleared && DateTime.TryParse(p.CreatedAt, out var raised)
            ? (int)(DateTime.Today - raised.Date).TotalDays is var d and > 0
                ? "open " + Plural(d, "day")
                : "raised today"
            : null;

    private System.Windows.Controls.Border Card(QueryNote p, int number)
    {
        var meta = new List<string>();
        if (p.RaisedBy.Length > 0) meta.Add($"raised by {p.RaisedBy}");
        // The date is parsed with the current culture and shown as day-month-year; an unparsable
        // value simply leaves the date out of the subline.
        if (DateTime.TryParse(p.CreatedAt, out var raised)) meta.Add(raised.ToString("dd-MM-yyyy"));

        var sub = Ui.Text(string.Join(" · ", meta), 11, false, "muted");

        var header = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };

        var btns = Ui.HStack(6);
        // A locked engagement gets no clear, reopen or delete buttons.
        if (!Locked)
        {
            var toggle = Ui.Button(p.Cleared ? "REOPEN" : "MARK CLEARED", () =>
            {
                // Both halves are redrawn, because the open-point count appears in the outstanding
                // summary as well as the badge and filter.
                p.Cleared = !p.Cleared;
                _session.MarkDirty();
                // The point leaves or rejoins the OPEN filter, so the outstanding summary changes too.
                RebuildOutstanding();
                RebuildPoints();
            }, p.Cleared ? "GhostButton" : "FlatButton");
            toggle.FontSize = 10;
            var delete = Ui.Button("DELETE", () =>
            {
                // Anything but Yes leaves the list unchanged.
                if (System.Windows.MessageBox.Show("Delete this open point?", "Delete",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                    != System.Windows.MessageBoxResult.Yes) return;
                // Removing a point shifts the numbers of every later point down by one on the
                // redraw.
                Eng.OpenPoints.Remove(p);
                _session.MarkDirty();
                RebuildOutstanding();
                RebuildPoints();
            }, "GhostButton");
            delete.FontSize = 10;
            delete.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            delete.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "C.danger");
            btns.Children.Add(toggle);
            btns.Children.Add(delete);
        }
        System.Windows.Controls.DockPanel.SetDock(btns, System.Windows.Controls.Dock.Right);
        header.Children.Add(btns);

        var identity = Ui.Display($"Point {number}", 15, true, "text");
        identity.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        sub.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        sub.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        var left = Ui.HStack(8, identity);
        var stamp = p.Cleared ? Ui.Stamp("CLEARED", "success") : Ui.Stamp("OPEN", "danger");
        stamp.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        stamp.Margin = new System.Windows.Thickness(10, 0, 0, 0);
        left.Children.Add(stamp);
        if (Age(p) is { } age)
        {
            var ageText = Ui.Text(age, 11, false, "muted");
            ageText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            ageText.Margin = new System.Windows.Thickness(10, 0, 0, 0);
            left.Children.Add(ageText);
        }
        left.Children.Add(sub);
        header.Children.Add(left);

        var text = Ui.Input(p.Text, true);
        text.MinHeight = 56;
        text.IsEnabled = !Locked;
        // Writes through on every keystroke without a redraw, so the badge and search filter catch
        // up only on the next RebuildPoints. A point edited so it no longer matches the search
        // stays visible until then.
        text.TextChanged += (_, _) => { p.Text = text.Text; _session.MarkDirty(); };

        var resp = Ui.Input(p.Response, true);
        resp.MinHeight = 44;
        resp.IsEnabled = !Locked;
        resp.TextChanged += (_, _) => { p.Response = resp.Text; _session.MarkDirty(); };

        var body = Ui.VStack(6, header,
            Ui.Text("Point / query:", 11, false, "muted"), text,
            Ui.Text("Resolution / response:", 11, false, "muted"), resp);

        var card = Ui.Card(body, 14);
        card.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        // Cleared cards stay readable but recede next to open ones in the ALL view.
        if (p.Cleared) card.Opacity = 0.7;
        return card;
    }

    private void AddPoint()
    {
        // A fresh point is open and empty, so reset the filter and the search term or it would
        // land out of view.
        Eng.OpenPoints.Add(new QueryNote { RaisedBy = App.Prefs.Initials });
        // The points list is redrawn below, but the outstanding summary is not rebuilt here.
        _session.MarkDirty();
        _filter = Filter.Open;
        // Clearing a non-empty box raises TextChanged and one redraw on its own, and the call
        // below redraws again with the reset filter.
        _search.Text = "";
        RebuildPoints();
    }

    private void Print()
    {
        // Numbered by list position with the same +1 as the cards, so printed numbers match the
        // on-screen "Point n". Every point is printed, whatever filter or search is active, with
        // Cleared shown as Completed and anything else as In Progress.
        var rows = string.Join("", Eng.OpenPoints.Select((p, i) =>
        {
            string raised = DateTime.TryParse(p.CreatedAt, out var d) ? d.ToString("dd-MM-yyyy") : "";
            // Joins the date and initials with " · " only when both are present, so a missing date
            // leaves just the initials.
            if (p.RaisedBy.Length > 0) raised = (raised.Length > 0 ? raised + " · " : "") + p.RaisedBy;
            return $"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(p.Source.Length > 0 ? p.Source : General)}</td>" +
                   $"<td class=\"obs\">{HtmlPrinter.Esc(p.Text)}</td>" +
                   $"<td class=\"obs\">{HtmlPrinter.Esc(p.Response)}</td>" +
                   $"<td>{HtmlPrinter.StatusBadge(p.Cleared ? "Completed" : "In Progress")}</td>" +
                   $"<td>{HtmlPrinter.Esc(raised)}</td></tr>";
        }));
        string body = Eng.OpenPoints.Count == 0
            ? "<p>No open points recorded.</p>"
            : "<table><tr><th>#</th><th style=\"width:20%\">Raised against</th>" +
              "<th style=\"width:30%\">Point / query</th><th style=\"width:26%\">Resolution</th>" +
              "<th>Status</th><th>Raised</th></tr>" + rows + "</table>";

        // Fetched again at print time and printed in full, even when the tiles are hidden on
        // screen.
        var items = JalriVex.Core.Catalogs.Outstanding.For(_session.Doc, Eng);
        string outstandingRows = string.Join("", items.Select((it, i) =>
            $"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(it.Section)}</td>" +
            $"<td class=\"obs\">{HtmlPrinter.Esc(it.Label)}</td><td>{HtmlPrinter.Esc(it.Why)}</td></tr>"));
        string outstanding = items.Count == 0
            ? "<p>Nothing outstanding — every tab on this engagement is complete.</p>"
            : "<table><tr><th>#</th><th style=\"width:24%\">Section</th>" +
              "<th style=\"width:56%\">Item</th><th>Status</th></tr>" + outstandingRows + "</table>";

        // The title carries the document's company name, and the engagement label is passed
        // alongside it. Both sections go into one body, outstanding work first.
        HtmlPrinter.Print($"Open Points & Completion — {_session.Doc.CompanyName}", Eng.Label,
            "<h2>Still outstanding</h2>" + outstanding + "<h2>Open points &amp; queries</h2>" + body, false);
    }
}
