/*
 * Builds the checklist tabs for an engagement and prints them. Each public Build method puts a
 * catalogue item list, the engagement's status dictionary for that area, a bucket key and a
 * remarks label into a Spec and hands it to Build. Build assembles a filterable item list on the
 * left, a detail pane on the right and a header with counts and a print button. Selecting an item
 * calls BuildDetail, which writes status, remarks and sign-offs into the same dictionary and calls
 * back to repaint that one row. Only the CARO spec turns on not-applicable support, which lays an
 * overlay over the page, and PrintChecklist renders the dictionary as HTML tables grouped by
 * section headers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// One status-text checklist: item list down the left, detail pane on the right,
/// keyboard navigation between items. Marks write into a supplied dictionary,
/// so every checklist carries through to the report.
/// </summary>
public static class ChecklistTabs
{
    /// <summary>
    /// The order is load-bearing: index 0 to 3 is what keys 1 to 4 select in SetStatus, and "Not
    /// Checked" is also the status shown for any item with no stored entry.
    /// </summary>
    static readonly string[] Statuses = { "Not Checked", "Compliant", "Non-Compliant", "N/A" };

    /// <summary>
    /// Static, so it is shared by every checklist and every detail pane: hiding guidance on one
    /// item keeps it hidden for the next item opened, in any tab.
    /// </summary>
    static bool _guidanceOpen = true;

    public static FrameworkElement BuildCaro(DocumentSession session, EngagementWindow win)
    {
        return Build(session, win, CaroSpec(win.Eng));
    }

    /// <summary>
    /// The only spec with NaSupport; its delegates read and write the engagement's CaroNa and
    /// CaroNaReason directly, so the toggle and reason persist on the Engagement, and
    /// AplItems/AplStore feed the overlay's own applicability list.
    /// </summary>
    static Spec CaroSpec(JalriVex.Core.Engagement eng) => new(
            "CARO 2020 Checklist", Catalog.CaroItemsFor(eng), eng.Caro, "caro", "Observations",
            NaSupport: true,
            GetNa: () => eng.CaroNa,
            SetNa: v => { eng.CaroNa = v; },
            GetNaReason: () => eng.CaroNaReason,
            SetNaReason: v => { eng.CaroNaReason = v; },
            AplItems: NaOverlay.CaroItems,
            AplStore: eng.CaroApplicability);

    public static FrameworkElement BuildConsol(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Consolidation Documents", Catalog.ConsolItems,
                win.Eng.Consol, "consol", "Observations"));

    public static FrameworkElement BuildGoingConcern(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Going Concern & Written Representations — SA 570 / SA 580", Catalog.GoingConcernItems,
            win.Eng.GoingConcern, "gc", "Evidence & conclusion"));

    public static FrameworkElement BuildLegalSec(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Legal & Secretarial Compliance", Catalog.LegalSecItemsFor(win.Eng),
                win.Eng.LegalSec, "ls", "Notes"));

    public static FrameworkElement BuildSch3(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Schedule III — Additional Disclosures", Catalog.Sch3ItemsFor(win.Eng),
                win.Eng.Sch3, "sch3", "Observations"));

    public static FrameworkElement BuildDeed(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Deed & Constitution", Catalog.DeedItemsFor(win.Eng),
                win.Eng.Deed, "deed", "Observations"));

    public static FrameworkElement BuildLfar(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Long Form Audit Report — RBI branch format", Catalog.LfarItemsFor(win.Eng),
                win.Eng.Lfar, "lfar", "Answer"));

    public static FrameworkElement BuildBankCerts(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Certificates", Catalog.BankCertItems,
                win.Eng.BankCerts, "bank_certs", "Basis & figures certified"));

    public static FrameworkElement BuildGhoshJilani(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Ghosh & Jilani Committee Compliance", Catalog.GhoshJilaniItems,
                win.Eng.GhoshJilani, "ghosh_jilani", "Observations"));

    public static FrameworkElement BuildTrustCompliance(DocumentSession session, EngagementWindow win)
        => Build(session, win, new Spec("Registration & Compliance", Catalog.TrustComplianceItems,
                win.Eng.TrustCompliance, "trust_compliance", "Evidence & conclusion"));

    // ---------- skeleton ----------

    sealed record Spec(string Title, List<KeyLabelKind> Items, Dictionary<string, StatusText> Store,
                       string Bucket, string TextLabel, bool NaSupport = false,
                       Func<bool>? GetNa = null, Action<bool>? SetNa = null,
                       Func<string>? GetNaReason = null, Action<string>? SetNaReason = null,
                       (string key, string label)[]? AplItems = null,
                       Dictionary<string, StatusText>? AplStore = null);

    /// <summary>
    /// Every local function below shares one closure, including selectedKey and the three row
    /// dictionaries, so list rebuilds, selection, keyboard moves and status changes all act on the
    /// same state.
    /// </summary>
    static FrameworkElement Build(DocumentSession session, EngagementWindow win, Spec spec)
    {
        var locked = win.IsLocked;
        var eng    = win.Eng;

        var badge     = Ui.Text("", 12, false, "muted");
        void Refresh()
        {
            // Only entries of Kind "item" are counted, and keys with no stored entry count as
            // neither done nor non-compliant; with 10 items, 3 Compliant and 1 Non-Compliant the
            // badge reads "✓ 3 ✗ 1 of 10 items", whatever the filter shows.
            var keys = spec.Items.Where(i => i.Kind == "item").Select(i => i.Key).ToList();
            var done = keys.Count(k => spec.Store.GetValueOrDefault(k)?.Status == "Compliant");
            var nc   = keys.Count(k => spec.Store.GetValueOrDefault(k)?.Status == "Non-Compliant");
            badge.Text = $"✓ {done}   ✗ {nc}   of {keys.Count} items";
        }
        Refresh();

        var listPanel = new StackPanel();
        var filter    = Ui.Input();
        filter.Margin = new Thickness(0, 0, 0, 8);
        SetPlaceholder(filter, "Filter items…");

        // Row references for keyboard navigation.
        var rowStrips  = new Dictionary<string, Border>();
        var rowLabels  = new Dictionary<string, TextBlock>();
        var rowCards   = new Dictionary<string, Border>();
        // Kept outside RebuildList so the highlight survives a filter change whenever the selected
        // item is still among the matches.
        string? selectedKey = null;
        var detailHost = new ContentControl();

        // Runs on every filter keystroke and recreates all rows; clearing the dictionaries first
        // means Step and RefreshRow see only the rows currently on screen.
        void RebuildList()
        {
            listPanel.Children.Clear();
            rowStrips.Clear(); rowLabels.Clear(); rowCards.Clear();
            var f = FilterText(filter);
            foreach (var raw in spec.Items)
            {
                if (raw.Kind == "header")
                {
                    // While any filter text is present, section headers are dropped and matching
                    // items are listed flat.
                    if (f.Length > 0) continue;
                    var sec = Ui.SectionHead(raw.Label, "accent");
                    sec.Margin = new Thickness(2, 14, 4, 6);
                    listPanel.Children.Add(sec);
                    continue;
                }
                // Case-insensitive substring match on the label only; the key is never searched.
                if (f.Length > 0 && !raw.Label.Contains(f, StringComparison.OrdinalIgnoreCase)) continue;

                var st = spec.Store.GetValueOrDefault(raw.Key)?.Status ?? "Not Checked";
                var strip = new Border { Width = 3, Background = ThemeManager.StatusBrush(st) };
                var stLbl = Ui.Text(st.ToUpperInvariant(), 9, true);
                stLbl.Foreground = ThemeManager.StatusBrush(st);
                var text = Ui.VStack(2, Ui.Text(raw.Label, 12), stLbl);
                text.Margin = new Thickness(10, 6, 6, 6);

                var grid = new DockPanel();
                DockPanel.SetDock(strip, Dock.Left);
                grid.Children.Add(strip);
                grid.Children.Add(text);

                var row = new Border
                {
                    Child = grid, Margin = new Thickness(0, 1.5, 0, 1.5), Cursor = Cursors.Hand,
                    // Focusable so Up/Down work once a row has focus (a plain
                    // Border never takes focus, so the PreviewKeyDown handler
                    // below could never fire).
                    Focusable = true, FocusVisualStyle = null,
                };
                // A resource reference rather than a fixed brush, so the row recolours if the
                // theme's resources change.
                row.SetResourceReference(Border.BackgroundProperty, raw.Key == selectedKey ? "C.list_sel" : "C.sidebar");
                var key = raw.Key; var lab = raw.Label;
                row.MouseLeftButtonUp += (_, _) => { row.Focus(); Select(key, lab); };
                rowStrips[key] = strip; rowLabels[key] = stLbl; rowCards[key] = row;
                listPanel.Children.Add(row);
            }
        }
        // Repaints just the strip and status label in place instead of rebuilding the list, then
        // recomputes the badge; a key whose row is filtered out is skipped by TryGetValue.
        void RefreshRow(string key)
        {
            var st = spec.Store.GetValueOrDefault(key)?.Status ?? "Not Checked";
            if (rowStrips.TryGetValue(key, out var s)) s.Background = ThemeManager.StatusBrush(st);
            if (rowLabels.TryGetValue(key, out var l)) { l.Text = st.ToUpperInvariant(); l.Foreground = ThemeManager.StatusBrush(st); }
            Refresh();
        }
        // Re-highlights every visible row and replaces the detail pane with a fresh BuildDetail,
        // whose callback repaints this key's row after each edit.
        void Select(string key, string label)
        {
            selectedKey = key;
            foreach (var kv in rowCards)
                kv.Value.SetResourceReference(Border.BackgroundProperty, kv.Key == key ? "C.list_sel" : "C.sidebar");
            detailHost.Content = BuildDetail(session, win, spec, key, label, () => RefreshRow(key));
        }

        filter.TextChanged += (_, _) => RebuildList();
        RebuildList();

        // Walks only item rows currently shown, in catalogue order; with no selection, or a
        // selection hidden by the filter, FindIndex gives -1 and the first item is chosen whatever
        // the direction. Clamping stops at the ends: with 5 visible and the last selected, Down
        // gives Clamp(5, 0, 4) = 4 and stays put.
        void Step(int delta)
        {
            var keys = spec.Items.Where(i => i.Kind == "item" && rowCards.ContainsKey(i.Key)).ToList();
            if (keys.Count == 0) return;
            int idx = keys.FindIndex(v => v.Key == selectedKey);
            if (idx < 0) idx = 0; else idx = Math.Clamp(idx + delta, 0, keys.Count - 1);
            var target = keys[idx];
            Select(target.Key, target.Label);
            if (rowCards.TryGetValue(target.Key, out var row)) { row.Focus(); row.BringIntoView(); }
        }
        // Ignored when the window is locked, nothing is selected or the index is past the list; a
        // non-null ClaimItem result, which BuildDetail also treats as locking the item, stops the
        // change too.
        void SetStatus(int i)
        {
            if (locked || selectedKey is null || i >= Statuses.Length) return;
            if (win.ClaimItem(selectedKey) is not null) return;
            // Creates the entry on first mark so items never touched still have no entry.
            if (!spec.Store.TryGetValue(selectedKey, out var st)) spec.Store[selectedKey] = st = new StatusText();
            st.Status = Statuses[i];
            session.MarkDirty();
            RefreshRow(selectedKey);
            var lab = spec.Items.FirstOrDefault(x => x.Key == selectedKey)?.Label ?? "";
            // Rebuilds the detail pane so its status buttons show the value set from the keyboard;
            // the label lookup falls back to "" if the key is not found.
            Select(selectedKey, lab);
        }

        listPanel.PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                // Key.D1 to Key.D4 are consecutive, so subtracting D1 gives the Statuses index:
                // pressing 3 sets "Non-Compliant".
                case >= Key.D1 and <= Key.D4: SetStatus(e.Key - Key.D1); e.Handled = true; break;
                case Key.NumPad1 or Key.NumPad2 or Key.NumPad3 or Key.NumPad4:
                    SetStatus(e.Key - Key.NumPad1); e.Handled = true; break;
                case Key.Up:   Step(-1); e.Handled = true; break;
                case Key.Down: Step(1);  e.Handled = true; break;
            }
        };

        // Filter is docked top and the hint bottom; the scrolling list, added last, fills what
        // remains.
        var dock = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
        DockPanel.SetDock(filter, Dock.Top);
        // Discoverable keys for the keyboard moves.
        var keysHint = Ui.Text("↑ ↓ move · 1–4 set status", 10, false, "muted");
        keysHint.Margin = new Thickness(2, 0, 0, 6);
        DockPanel.SetDock(keysHint, Dock.Bottom);
        dock.Children.Add(filter);
        dock.Children.Add(keysHint);
        dock.Children.Add(Ui.Scroll(listPanel));

        // Left: list; Right: detail
        var placeholder = Ui.Text("Select an item on the left to review it.", "MutedText");
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.VerticalAlignment   = VerticalAlignment.Center;
        detailHost.Content = placeholder;
        detailHost.VerticalAlignment = VerticalAlignment.Stretch;

        var host = new Border
        {
            Padding = new Thickness(20, 4, 20, 4), BorderThickness = new Thickness(1),
            Child = Ui.Scroll(detailHost),
        };
        host.SetResourceReference(Border.BackgroundProperty, "C.panel");
        host.SetResourceReference(Border.BorderBrushProperty, "C.border");
        var split = Ui.SplitGrid(dock, host, 380, 240, 380);

        var print = Ui.Button("PRINT", () => PrintChecklist(session, eng, spec), "GhostButton");
        print.FontSize = 11;

        // Stamped only while catalogue items are still unverified.
        int unverified = spec.Items.Count(i => !i.Verified);
        var head = unverified > 0
            ? Ui.HStack(10, Ui.Stamp("PROVISIONAL", "danger", 10), badge, print)
            : Ui.HStack(10, badge, print);
        if (unverified > 0)
            head.Children[0].SetValue(ToolTipService.ToolTipProperty,
                $"{unverified} of {spec.Items.Count} items in this catalog have not yet been checked against the " +
                "published source. Verify before reporting.");
        var body = Ui.TabPage(spec.Title, head, split, false);

        // Specs without NA support return the page as built.
        if (!spec.NaSupport) return body;

        var outer = new Grid();
        outer.Children.Add(body);
        var na = Ui.Button("", () => { }, "FlatButton");   // label set by RefreshNa() below
        na.FontSize = 10.5;
        na.IsEnabled = !locked;
        // Declared before assignment because RefreshNa and Toggle refer to it and Toggle must
        // exist before NaOverlay.Build receives it; RefreshNa first runs only after the overlay is
        // assigned.
        Border? overlay = null;
        void RefreshNa()
        {
            var isNa = spec.GetNa!();
            overlay!.Visibility = isNa ? Visibility.Visible : Visibility.Collapsed;
            na.Content = isNa ? "APPLICABLE" : "MARK NOT APPLICABLE";
        }
        void Toggle()
        {
            // Flips the flag through the spec's delegates and repaints; the header button and the
            // overlay both call this same method, so either one can switch the state back.
            spec.SetNa!(!spec.GetNa!());
            session.MarkDirty();
            RefreshNa();
        }
        overlay = NaOverlay.Build(session, locked, spec.Title, () => spec.GetNaReason!(), v => spec.SetNaReason!(v),
            spec.AplItems!, spec.AplStore!, Toggle);
        na.Click += (_, _) => Toggle();
        head.Children.Insert(0, na);   // before the badge, beside PRINT
        RefreshNa();
        // Added after the page into the same Grid cell, so when visible it sits on top of the
        // whole checklist.
        outer.Children.Add(overlay);
        return outer;
    }

    /// <summary>
    /// An item whose ClaimItem result is non-null is shown read-only even if the window itself is
    /// unlocked.
    /// </summary>
    static FrameworkElement BuildDetail(DocumentSession session, EngagementWindow win,
        Spec spec, string key, string label, Action updateRow)
    {
        var held   = win.ClaimItem(key);
        var locked = win.IsLocked || held is not null;
        // Creates the entry on demand, so every writer below writes into the spec's dictionary
        // rather than a detached object.
        StatusText Store()
        {
            if (!spec.Store.TryGetValue(key, out var st)) spec.Store[key] = st = new StatusText();
            return st;
        }
        // Read without creating, only to seed the remarks box; the Store().Sign call for the
        // sign-off chips creates the entry as soon as the pane is built.
        StatusText? existing = spec.Store.TryGetValue(key, out var found) ? found : null;
        var row  = Ui.StatusButtons(Statuses,
            () => spec.Store.GetValueOrDefault(key)?.Status ?? "Not Checked",
            s => { Store().Status = s; session.MarkDirty(); updateRow(); },
            !locked);

        var text = Ui.Input(existing?.Text ?? "", true);
        text.MinHeight = 150;
        text.IsEnabled = !locked;
        // Each keystroke copies the whole text into the entry and marks the session dirty.
        text.TextChanged += (_, _) => { Store().Text = text.Text; session.MarkDirty(); };

        var header = new DockPanel();
        var chips = Ui.SignOffChips(Store().Sign, session.MarkDirty, locked,
            session, win.Eng.Id, $"{spec.Title} — {label}");
        DockPanel.SetDock(chips, Dock.Right);
        header.Children.Add(chips);
        var title = Ui.Display(label, 16, true, "text");
        title.TextWrapping = TextWrapping.Wrap;
        header.Children.Add(title);

        // Attachments are filed under bucket and key, and open points under "bucket:key", so the
        // same key in two checklists stays separate.
        var body = Ui.VStack(10,
                Ui.Text(spec.Title.ToUpperInvariant(), 10.5, true, "accent"),
                Ui.HeldNote(held),
                header,
                Guidance(spec.Bucket, key),
                Ui.Text("Status:", 12, false, "muted"),
                row,
                Ui.Text(spec.TextLabel + ":", 12, false, "muted"),
                text,
                Ui.Text("Attachments:", 12, false, "muted"),
                new AttachmentPanel(session, win.Eng.Id, spec.Bucket, key, locked, true, null),
                Ui.Text("Open points:", 12, false, "muted"),
                OpenPointsPanel.Build(session, win.Eng, locked, $"{spec.Bucket}:{key}",
                    $"{Caption(spec.Title)} — {label}"));
        body.Margin = new Thickness(0, 12, 0, 12);
        // Without Brand.StatusColour the pane has no rail; with it, the rail colour is taken from
        // the status at the moment the pane is built.
        if (!Brand.StatusColour) return body;
        var rail = Ui.Rail(ThemeManager.StatusKey(Store().Status), 0);
        rail.Margin = new Thickness(0, 12, 12, 12);
        var rtb = new DockPanel();
        DockPanel.SetDock(rail, Dock.Left);
        rtb.Children.Add(rail);
        rtb.Children.Add(body);
        return rtb;
    }

    static UIElement Guidance(string bucket, string key)
    {
        var guidance = Catalog.GuidanceFor(bucket, key);
        // Returns a collapsed element rather than nothing, so the caller's stack always receives a
        // child.
        if (guidance.Length == 0) return new TextBlock { Visibility = Visibility.Collapsed };
        var body = Ui.Text(guidance, 12, false, "muted");
        // Explicit, proportionate line height: on a page where every other line is padded
        // by its control, unpadded prose read as disproportionately tight against it.
        body.LineHeight = Ui.Fs(12) * 1.5;
        body.Visibility = _guidanceOpen ? Visibility.Visible : Visibility.Collapsed;
        var toggle = Ui.Button("", () => { }, "GhostButton");
        toggle.FontSize = 10;
        // Flips the shared static flag and repaints only this card; other panes pick up the new
        // state when they are next built.
        toggle.Click += (_, _) => { _guidanceOpen = !_guidanceOpen; Refresh(); };
        void Refresh()
        {
            body.Visibility = _guidanceOpen ? Visibility.Visible : Visibility.Collapsed;
            toggle.Content = _guidanceOpen ? "HIDE" : "SHOW";
        }
        Refresh();
        // A band on the left marks this out as guidance (not an editable field).
        var header = new DockPanel();
        DockPanel.SetDock(toggle, Dock.Right);
        header.Children.Add(toggle);
        header.Children.Add(Ui.Text("GUIDANCE", 10.5, true, "accent"));
        var strip = Ui.Rail("accent", 14);
        var card = new DockPanel();
        DockPanel.SetDock(strip, Dock.Left);
        card.Children.Add(strip);
        card.Children.Add(Ui.VStack(8, header, body));
        return Ui.Card(card, 14);
    }

    /// <summary>
    /// Keeps the text before the first " — ": "Going Concern &amp; Written Representations — SA 570
    /// / SA 580" becomes "Going Concern &amp; Written Representations".
    /// </summary>
    static string Caption(string title) => title.Split(" — ")[0];

    // ---------- print ----------

    static void PrintChecklist(DocumentSession session, Engagement eng, Spec spec)
    {
        // Builds the HTML body for HtmlPrinter; label, remarks and reason text pass through
        // HtmlPrinter.Esc.
        var sb = new System.Text.StringBuilder();
        if (spec.NaSupport && spec.GetNa!())
        {
            // Conscious full-block NA: say so (with the recorded reason) instead of
            // printing a page of "Not Checked" rows nobody ticked.
            sb.Append($"<p><b>Marked Not Applicable.</b> Reason: {HtmlPrinter.Esc(spec.GetNaReason!())}</p>");
            // The applicability list prints only when both its items and its store are present.
            if (spec.AplItems is not null && spec.AplStore is not null)
                sb.Append(NaOverlay.PrintHtml(spec.AplItems, spec.AplStore));
        }
        else
        {
            // Rows build up for the current section, and Flush writes a heading and table only
            // when rows exist, so a header with no items below it prints nothing. Items before the
            // first header go under the spec title: [A, header H, B] prints a table titled by the
            // spec with A, then one titled H with B.
            var rows = "";
            void Flush(string? hdr)
            {
                if (rows.Length == 0) return;
                sb.Append($"<h2>{HtmlPrinter.Esc(hdr)}</h2><table><tr><th style=\"width:50%\">Item</th><th>Status</th><th>Remarks</th><th>Sign-off</th></tr>{rows}</table>");
                rows = "";
            }
            var curHdr = spec.Title;
            foreach (var raw in spec.Items)
            {
                if (raw.Kind == "header") { Flush(curHdr); curHdr = raw.Label; continue; }
                var st = spec.Store.GetValueOrDefault(raw.Key);
                rows += $"<tr><td>{HtmlPrinter.Esc(raw.Label)}</td><td>{HtmlPrinter.StatusBadge(st?.Status ?? "Not Checked")}</td><td class=\"obs\">{HtmlPrinter.Esc(st?.Text)}</td><td>{HtmlPrinter.SignOffLine(st?.Sign)}</td></tr>";
            }
            // Writes the last section, which no following header would flush.
            Flush(curHdr);
        }
        HtmlPrinter.Print($"{spec.Title} — {session.Doc.CompanyName}", eng.Label, sb.ToString(), false);
    }

    /// <summary>
    /// Text equal to the placeholder stored in Tag counts as no filter, as does whitespace-only
    /// text once trimmed.
    /// </summary>
    public static string FilterText(System.Windows.Controls.TextBox box)
        => box.Text == (string?)box.Tag ? "" : box.Text.Trim();

    /// <summary>
    /// The muted flag tracks whether the box shows the placeholder: focus clears it only then, and
    /// losing focus with empty text puts it back. Each assignment to Text raises TextChanged, so
    /// the filter list rebuilds each time, and FilterText reads the placeholder as empty.
    /// </summary>
    public static void SetPlaceholder(System.Windows.Controls.TextBox box, string placeholder)
    {
        bool muted = true;
        box.Tag = placeholder;
        box.Text = placeholder;
        box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "C.muted");
        box.GotFocus += (_, _) =>
        {
            if (!muted) return;
            box.Text = "";
            box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "C.text");
            muted = false;
        };
        box.LostFocus += (_, _) =>
        {
            if (box.Text.Length > 0) return;
            muted = true;
            box.Text = placeholder;
            box.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "C.muted");
        };
    }
}
