/*
 * Builds the review tab. The header holds a count badge, three filter buttons and a print button,
 * and the body holds the prepared checklist items grouped by section, then the annexure sheet,
 * then the audit trail. Rebuild refills the shared _list and _badge from
 * EngagementReport.SignedItems whenever the filter changes or a sign-off chip changes. Print
 * passes through the same Filtered method as the screen, so a printout matches the current view.
 * The annexure sheet and the audit trail are built once in Build and are not touched by Rebuild.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.App.Services;
using JalriVex.App.Windows;

namespace JalriVex.App.Tabs;

/// <summary>
/// Tab 12 — review &amp; annexures: every prepared checklist item with its sign-off chips,
/// filtered by review state, with a print of the current view, and the annexure sheet
/// and the audit trail below it.
/// </summary>
public sealed class ReviewTab
{
    private enum Filter { Awaiting, Reviewed, All }

    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;

    public ReviewTab(DocumentSession session, EngagementWindow win) { _session = session; _win = win; }

    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;

    /// <summary>
    /// The tab opens on items still awaiting review.
    /// </summary>
    private Filter _filter = Filter.Awaiting;
    private readonly StackPanel _list = new();
    private readonly TextBlock _badge = Ui.Text("", 12, false, "muted");
    private readonly Dictionary<Filter, Button> _filterBtns = new();

    public FrameworkElement Build()
    {
        // Filter switch + print.
        var filters = Ui.HStack(4);
        (Filter f, string label)[] filterDefs =
        {
            (Filter.Awaiting, "AWAITING REVIEW"), (Filter.Reviewed, "REVIEWED"), (Filter.All, "ALL"),
        };
        foreach (var (f, label) in filterDefs)
        {
            // Each button's lambda captures its own loop variable f, so clicking it selects that
            // button's filter before rebuilding.
            var b = Ui.Button(label, () => { _filter = f; Rebuild(); }, "FlatButton");
            b.FontSize = 10; b.FontWeight = FontWeights.Bold; b.Padding = new Thickness(9, 4, 9, 4);
            _filterBtns[f] = b;
            filters.Children.Add(b);
        }
        var printBtn = Ui.Button("PRINT", Print, "GhostButton");
        printBtn.FontSize = 11;

        // Runs after every filter button is in _filterBtns, so the first render already highlights
        // the Awaiting button.
        Rebuild();

        FrameworkElement annex = AnnexuresTab.Build(_session, _win);
        annex.Margin = new Thickness(0, 28, 0, 16);

        FrameworkElement trail = BuildTrail();
        trail.Margin = new Thickness(0, 28, 0, 16);

        return Ui.TabPage("Review & Annexures",
            header: Ui.HStack(10, _badge, filters, printBtn),
            body: Ui.VStack(0, _list, annex, trail));
    }

    /// <summary>The tamper-evident log: who prepared and reviewed what, and when, in order.
    /// Entries written before this log existed simply aren't here — the trail is shown
    /// from the point it began. Any entry whose recorded hash no longer matches its
    /// content, or whose link to the previous entry is broken, is flagged.</summary>
    private FrameworkElement BuildTrail()
    {
        List<AuditEvent> events = AuditTrail.For(_session.Doc, Eng.Id);
        // Verify runs over the whole document, and the result is turned into a set so each row's
        // Contains check below can pick the danger colour.
        HashSet<AuditEvent> tampered = AuditTrail.Verify(_session.Doc).ToHashSet();
        var list = Ui.VStack(2);
        if (events.Count == 0)
            list.Children.Add(Ui.Text(
                "Nothing recorded yet. Sign-offs, locks, and annexures added or removed "
                    + "are recorded here from now on.", 11.5, false, "muted"));
        if (tampered.Count > 0)
            list.Children.Add(Ui.WarningRail(
                $"{tampered.Count} entries below do not match their own hash, or their link " +
                "to the previous entry is broken. This file's record has been altered or damaged.", "danger"));
        // At most 200 entries are listed. For example, with 250 events, 200 rows are shown
        // followed by "…and 50 earlier entries."
        foreach (AuditEvent e in events.Take(200))
        {
            string at = e.At;
            // A parseable timestamp is shown as day-month-year with a 24-hour time. Otherwise the
            // raw At string is shown unchanged.
            if (DateTime.TryParse(e.At, out var dt)) at = dt.ToString("dd-MM-yyyy HH:mm");
            var row = Ui.Text($"{at}  ·  {AuditTrail.Describe(e)}  ·  {e.Account}",
                11, false, tampered.Contains(e) ? "danger" : "muted");
            row.FontFamily = Ui.Mono;
            row.TextWrapping = TextWrapping.Wrap;
            list.Children.Add(row);
        }
        if (events.Count > 200)
            list.Children.Add(Ui.Text($"…and {events.Count - 200} earlier entries.", 11, false, "muted"));

        return Ui.VStack(6, Ui.SectionHead("Audit trail"), list);
    }

    /// <summary>
    /// An item counts as reviewed only when ReviewedBy is non-empty. All is the default arm.
    /// </summary>
    private IEnumerable<SignItem> Filtered(List<SignItem> all) => _filter switch
    {
        Filter.Awaiting => all.Where(i => i.Sign.ReviewedBy.Length == 0),
        Filter.Reviewed => all.Where(i => i.Sign.ReviewedBy.Length > 0),
        _ => all,
    };

    private void Rebuild()
    {
        foreach (var (f, b) in _filterBtns)
        {
            bool on = f == _filter;
            // Theme resource references are used instead of fixed brushes, so the highlight
            // follows the theme.
            b.SetResourceReference(Control.BackgroundProperty, on ? "C.accent" : "C.sidebar");
            b.SetResourceReference(Control.ForegroundProperty, on ? "C.bg" : "C.muted");
        }

        _list.Children.Clear();
        var all = EngagementReport.SignedItems(Eng).ToList();
        int awaiting = all.Count(i => i.Sign.ReviewedBy.Length == 0);
        // The counts cover all prepared items, whatever the filter. For example, 5 items with 2
        // unreviewed gives "5 prepared · 2 awaiting review".
        _badge.Text = all.Count == 0
            ? "Nothing prepared yet"
            : $"{all.Count} prepared · {awaiting} awaiting review";

        List<SignItem> shown = Filtered(all).ToList();
        if (shown.Count == 0)
        {
            // Picks the empty-state message. "No items" means nothing is prepared at all. An empty
            // Awaiting view means everything has been reviewed. Any other empty view gets the
            // generic message.
            _list.Children.Add(Ui.Text(
                all.Count == 0
                    ? "No items have been signed off yet. As you prepare checklist items (the “PREP” chip on each), they’ll appear here for review."
                    : _filter == Filter.Awaiting
                        ? "Nothing is awaiting review — every prepared item has been reviewed."
                        : "No items match this filter.",
                "MutedText"));
            return;
        }

        // GroupBy keeps sections in the order they first appear in SignedItems.
        foreach (var group in shown.GroupBy(i => i.Section))
        {
            FrameworkElement head = Ui.SectionHead(group.Key);
            head.Margin = new Thickness(0, 14, 0, 6);
            _list.Children.Add(head);
            foreach (var item in group)
                _list.Children.Add(Row(item));
        }
    }

    private UIElement Row(SignItem item)
    {
        var grid = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        // After any chip change, the session is marked dirty and the list is rebuilt. That way an
        // item just reviewed leaves the Awaiting view and the badge counts update.
        StackPanel chips = Ui.SignOffChips(item.Sign, () =>
        {
            _session.MarkDirty();
            Rebuild();
        }, Locked, _session, Eng.Id, item.Label);
        chips.VerticalAlignment = VerticalAlignment.Center;
        // The chips are docked right and added first, so the label, as the last child, takes the
        // remaining width.
        DockPanel.SetDock(chips, Dock.Right);
        grid.Children.Add(chips);

        var label = Ui.Text(item.Label, 12);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(label);
        return grid;
    }

    private void Print()
    {
        // Signed items are re-read at print time, so the printout reflects sign-offs made since
        // the last Rebuild.
        var shown = Filtered(EngagementReport.SignedItems(Eng).ToList());
        var body = new StringBuilder();
        foreach (var group in shown.GroupBy(i => i.Section))
        {
            // Labels and section names go through HtmlPrinter.Esc. SignOffLine's result is
            // inserted into the HTML as returned.
            string rows = string.Join("", group.Select(i =>
                $"<tr><td>{HtmlPrinter.Esc(i.Label)}</td><td>{HtmlPrinter.SignOffLine(i.Sign)}</td></tr>"));
            body.Append($"<h2>{HtmlPrinter.Esc(group.Key)}</h2><table><tr><th style=\"width:55%\">Item</th>" +
                        $"<th>Sign-off</th></tr>{rows}</table>");
        }
        // The body stays empty only when the filter matches no items, so the page prints a short
        // notice instead.
        if (body.Length == 0) body.Append("<p>No items match this filter.</p>");
        HtmlPrinter.Print("Review Status — " + _session.Doc.CompanyName, Eng.Label, body.ToString());
    }
}
