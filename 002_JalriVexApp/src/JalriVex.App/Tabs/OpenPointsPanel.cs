/*
 * Shows and edits the open points (QueryNote entries in the engagement's OpenPoints) attached to
 * one item through its SourceKey. Build creates a panel whose local Rebuild clears and recreates
 * every card after each add, clear, reopen or delete. Card receives that closure so its buttons
 * can refresh the whole panel, badge included. FlagButton opens the same panel in a modal window
 * and recounts uncleared points once the window closes. Text edits write straight into the
 * QueryNote objects and mark the session dirty.
 */
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>Per-item open-points list.</summary>
public static class OpenPointsPanel
{
    /// <summary>
    /// Exact SourceKey match, kept in list order, with cleared points included.
    /// </summary>
    public static List<QueryNote> For(Engagement eng, string sourceKey)
        => eng.OpenPoints.Where(p => p.SourceKey == sourceKey).ToList();

    /// <summary>
    /// Counts only uncleared points, matched in the same way as For.
    /// </summary>
    public static int OpenCount(Engagement eng, string sourceKey)
        => eng.OpenPoints.Count(p => p.SourceKey == sourceKey && !p.Cleared);

    /// <summary>A self-refreshing panel for the item identified by <paramref name="sourceKey"/>, with "+ Open point".</summary>
    public static FrameworkElement Build(DocumentSession session, Engagement eng, bool locked, string sourceKey, string sourceLabel)
    {
        var list = new StackPanel();
        var badge = Ui.Text("", 11, false, "muted");
        badge.VerticalAlignment = VerticalAlignment.Center;
        void Rebuild()
        {
            list.Children.Clear();
            var items = For(eng, sourceKey);
            var open = items.Count(p => !p.Cleared);
            // Example: three points, one of them cleared, gives "2 open · 1 cleared".
            badge.Text = items.Count == 0 ? "No open points on this item" : $"{open} open · {items.Count - open} cleared";
            foreach (var p in items) list.Children.Add(Card(session, eng, locked, p, Rebuild));
        }

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // The button's behaviour is attached further down through Click; the delegate passed here
        // does nothing.
        var add = Ui.Button("+ OPEN POINT", () => { }, "GhostButton");
        add.FontSize = 10; add.Padding = new Thickness(7, 1, 7, 1); add.IsEnabled = !locked;
        add.ToolTip = "Raise a query against this item — it appears on the Open Points tab";
        // The dock must be set before the button is added. The badge is added last, so it takes
        // the remaining width.
        DockPanel.SetDock(add, Dock.Right);
        head.Children.Add(add);
        head.Children.Add(badge);
        add.Click += (_, _) =>
        {
            // The raiser's initials come from the app preferences; the source label records where
            // the point was raised.
            eng.OpenPoints.Add(new QueryNote { RaisedBy = App.Prefs.Initials, SourceKey = sourceKey, Source = sourceLabel });
            session.MarkDirty(); Rebuild();
        };
        // Fills the list once before the panel is first shown.
        Rebuild();
        return Ui.VStack(4, head, list);
    }

    /// <summary>Small inline flag button showing the open count — for a single row/line.</summary>
    public static Button FlagButton(DocumentSession session, Engagement eng, bool locked, string sourceKey, string sourceLabel, Window owner)
    {
        var btn = Ui.Button("", () => { }, "GhostButton");
        btn.FontSize = 10; btn.Padding = new Thickness(5, 1, 5, 1);
        void Set()
        {
            var n = OpenCount(eng, sourceKey);
            btn.Content = n == 0 ? "⚑" : $"⚑{n}";
            btn.ToolTip = n == 0 ? "Raise an open point on this line" : $"{n} open point(s) on this line";
            btn.SetResourceReference(Control.ForegroundProperty, n == 0 ? "C.muted" : "C.danger");
        }
        btn.Click += (_, _) =>
        {
            // The dialog is owned by the given window, and ShowDialog blocks until it closes.
            var w = new Window { Owner = owner, Width = 620, Height = 460, Title = "Open Points — " + sourceLabel };
            w.SetResourceReference(Control.BackgroundProperty, "C.bg");
            w.Content = new Border { Padding = new Thickness(20),
                Child = Ui.Scroll(Ui.VStack(8, Ui.Display(sourceLabel, 15, true, "text"), Build(session, eng, locked, sourceKey, sourceLabel))) };
            w.ShowDialog();
            // Recounts after the dialog returns, so the flag reflects points added, cleared or
            // deleted inside it.
            Set();
        };
        Set();
        return btn;
    }

    /// <summary>
    /// Builds one point's card. Edits to the point's text and resolution are bound directly to p.
    /// </summary>
    static Border Card(DocumentSession session, Engagement eng, bool locked, QueryNote p, Action rebuild)
    {
        var text = Ui.Input(p.Text, multi: true); text.MinHeight = 40; text.FontSize = 12;
        text.IsEnabled = !locked;
        text.TextChanged += (_, _) => { p.Text = text.Text; session.MarkDirty(); };
        var resp = Ui.Input(p.Response, multi: true); resp.MinHeight = 34; resp.FontSize = 12;
        resp.IsEnabled = !locked;
        resp.TextChanged += (_, _) => { p.Response = resp.Text; session.MarkDirty(); };

        var actions = Ui.HStack(4);
        // A locked view gets no clear or delete buttons, and its text boxes are already disabled.
        if (!locked)
        {
            // Toggles Cleared, then rebuilds so the card's label, style and the badge counts all
            // update.
            var clear = Ui.Button(p.Cleared ? "REOPEN" : "CLEAR", () => { p.Cleared = !p.Cleared; session.MarkDirty(); rebuild(); }, p.Cleared ? "GhostButton" : "FlatButton");
            clear.FontSize = 9.5; clear.Padding = new Thickness(6, 1, 6, 1);
            var del = Ui.Button("✕", () =>
            {
                // Deletion proceeds only on an explicit Yes.
                if (MessageBox.Show("Delete this open point?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                eng.OpenPoints.Remove(p); session.MarkDirty(); rebuild();
            }, "GhostButton");
            del.FontSize = 9.5; del.Padding = new Thickness(6, 1, 6, 1);
            del.SetResourceReference(Control.ForegroundProperty, "C.danger");
            actions.Children.Add(clear); actions.Children.Add(del);
        }
        var head = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        head.Children.Add(actions);
        var meta = new List<string>();
        if (p.RaisedBy.Length > 0) meta.Add(p.RaisedBy);
        // The date is shown as dd-MM-yyyy and only when CreatedAt parses; otherwise the line shows
        // just the initials.
        if (DateTime.TryParse(p.CreatedAt, out var dt)) meta.Add(dt.ToString("dd-MM-yyyy"));
        // Cleared points are prefixed "CLEARED · " and use the success colour.
        var metaText = Ui.Text(p.Cleared ? "CLEARED · " + string.Join(" · ", meta) : string.Join(" · ", meta), 10,
            p.Cleared, p.Cleared ? "success" : "muted");
        metaText.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(metaText);

        var box = Ui.Card(Ui.VStack(4, head, text, Ui.Text("Resolution:", 10, false, "muted"), resp), 10);
        box.Margin = new Thickness(0, 0, 0, 6);
        // Cleared cards are dimmed but kept in the list.
        if (p.Cleared) box.Opacity = 0.65;
        return box;
    }
}
