/*
 * Builds the workpapers tab for one engagement: a filterable, sortable list of tracker rows on the
 * left and a detail editor for the selected row on the right. Rows come from WorkpaperList, and
 * per-row state lives in Eng.Workpapers, keyed by row key; entries are created lazily through
 * EnsureWp the first time something is written. Every edit writes straight into the engagement and
 * calls S.MarkDirty. The left list is then rebuilt, or just recoloured through _strips, so
 * stripes, hidden markers and the progress line stay in step. The notes profile adds renaming and
 * custom notes, and printing renders the same data as HTML through HtmlPrinter.
 */
using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.App.Theme;

namespace JalriVex.App.Tabs;

/// <summary>Profile-driven trackers: main checklist or ASRS/NZQSRE notes (E.8/E.9).</summary>
public sealed class WorkpapersTab
{
    /// <summary>
    /// S supplies document-level services (dirty flag, attachments, company name), and W supplies
    /// the engagement, the lock state and item claims.
    /// </summary>
    DocumentSession S; EngagementWindow W;
    TextBox _filter = null!;
    bool _showHidden, _sortDesc;
    readonly StackPanel _list = new();
    readonly ContentControl _detail = new();
    readonly TextBlock _progress = Ui.Text("", 12, color: "muted");
    /// <summary>
    /// Maps each listed row key to its left status stripe, so a status change can recolour one row
    /// without a rebuild; it is cleared and refilled on every RebuildList.
    /// </summary>
    readonly Dictionary<string, Border> _strips = new();
    /// <summary>
    /// Key of the row whose detail is open; RebuildList uses it to paint that strip with the
    /// selection brush.
    /// </summary>
    string? _selectedKey;

    public WorkpapersTab(DocumentSession session, EngagementWindow win)
    { S = session; W = win; }

    /// <summary>
    /// These properties read through W on every access, so they always reflect the window's current
    /// engagement and lock state.
    /// </summary>
    Engagement Eng => W.Eng;
    bool Locked => W.IsLocked;
    string NumLabel => Eng.Profile.Workpapers.Noun;
    bool IsNotes => Eng.Profile.Workpapers.IsNotes;

    List<WorkpaperList.Row> AllRows() => WorkpaperList.Rows(Eng);

    public FrameworkElement Build()
    {
        _filter = Ui.Input();
        ChecklistTabs.SetPlaceholder(_filter, $"Filter {NumLabel.ToLowerInvariant()}s…");
        _filter.TextChanged += (_, _) => RebuildList();
        _filter.Margin = new Thickness(0, 0, 0, 6);

        var sort = Ui.Button("SORT", () => { _sortDesc = !_sortDesc; RebuildList(); }, "GhostButton");
        var showHidden = Ui.Button("HIDDEN", () => { _showHidden = !_showHidden; RebuildList(); }, "GhostButton");
        var addCustom = Ui.Button("+ CUSTOM", AddCustomNote, "GhostButton");
        // Custom notes cannot be added while the engagement is locked; the button's state is fixed
        // when the page is built.
        addCustom.IsEnabled = !Locked;
        var printAll = Ui.Button("PRINT ALL", PrintAll, "GhostButton");
        foreach (var b in new[] { sort, showHidden, addCustom, printAll }) b.FontSize = 11;
        var left = new DockPanel { Margin = new Thickness(0, 0, 16, 0) };
        _filter.Margin = new Thickness(0, 0, 0, 8);
        _progress.Margin = new Thickness(2, 8, 0, 0);
        DockPanel.SetDock(_filter, Dock.Top);
        DockPanel.SetDock(_progress, Dock.Bottom);
        left.Children.Add(_filter);
        left.Children.Add(_progress);
        left.Children.Add(Ui.Scroll(_list));

        var placeholder = Ui.Text($"Select a {NumLabel.ToLowerInvariant()} on the left to view details.", "MutedText");
        placeholder.HorizontalAlignment = HorizontalAlignment.Center;
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        _detail.Content = placeholder;
        var right = new Border
        {
            Padding = new Thickness(20, 4, 20, 4),
            BorderThickness = new Thickness(1),
            Child = Ui.Scroll(_detail)
        };
        right.SetResourceReference(Border.BackgroundProperty, "C.panel");
        right.SetResourceReference(Border.BorderBrushProperty, "C.border");

        // The list and progress line are filled before the page is returned, so the tab opens
        // populated.
        var grid = Ui.SplitGrid(left, right, 380, 240, 380);
        RebuildList();
        UpdateProgress();
        // In notes mode the title carries the accounting standard, falling back to "AS"; for
        // example TabTitle "Notes" with no standard set gives "Notes (AS)".
        var page = Ui.TabPage(Eng.Profile.Workpapers.TabTitle + (IsNotes ? " (" + (Eng.AccountingStandard ?? "AS") + ")" : ""),
            Provisional(sort, showHidden, addCustom, printAll), grid);
        // M7: catalog consumed by UI without self-audit sign-off must be flagged, not silently final.
        var catalogWarning = Catalog.CatalogWarning(Eng);
        // The warning rail is added only when the catalog reports a warning, and is docked at the
        // top of the page.
        if (catalogWarning is not null)
        {
            var rail = Ui.WarningRail(catalogWarning);
            DockPanel.SetDock(rail, Dock.Top);
            page.Children.Insert(2, rail);
        }
        return page;
    }

    // D.0.1b: if this catalog has unchecked items, every tab shows a standing PROVISIONAL stamp.
    FrameworkElement Provisional(params UIElement[] actions)
    {
        // Counts catalog items not marked Verified; with none, the actions are returned as-is with
        // 4px spacing. With, say, 3 of 40 unverified, a red PROVISIONAL stamp is placed before the
        // actions and its tooltip reads "3 of 40 items…".
        int unverified = Catalog.ItemsFor(Eng).Count(i => !i.Verified);
        if (unverified == 0) return Ui.HStack(4, actions);
        var stamp = Ui.Stamp("PROVISIONAL", "danger");
        stamp.ToolTip = $"{unverified} of {Catalog.ItemsFor(Eng).Count} items in this catalog have not yet been " +
                        "checked against the published form. Verify before reporting.";
        return Ui.HStack(8, new UIElement[] { stamp }.Concat(actions).ToArray());
    }

    void RebuildList()
    {
        // Both the visual rows and the stripe lookup are discarded, so _strips only ever holds
        // keys of rows currently shown.
        _list.Children.Clear(); _strips.Clear();
        var f = ChecklistTabs.FilterText(_filter);
        var rows = AllRows();
        if (_sortDesc) rows.Reverse();
        // The hidden total is counted over all rows before the hidden and text filters run, so the
        // footer reports every hidden row, whether or not it matches the filter.
        int hiddenCount = rows.Count(r => r.Hidden);

        foreach (var (key, num, name, manuallyHidden) in rows)
        {
            if (manuallyHidden && !_showHidden) continue;
            // A row passes the filter if either its name or its number contains the text, ignoring
            // case; an empty filter passes everything.
            if (f.Length > 0 && !name.Contains(f, StringComparison.OrdinalIgnoreCase)
                && !num.Contains(f, StringComparison.OrdinalIgnoreCase)) continue;
            var wp = Eng.Workpapers.GetValueOrDefault(key);
            // Rows without an entry are treated as "Not Started" for colour and labelling; nothing
            // is created here.
            var status = wp?.Status ?? "Not Started";
            var stripe = new Border { Width = 3, Background = ThemeManager.StatusBrush(status) };
            _strips[key] = stripe;
            // In notes mode a hidden row whose status is N/A is labelled as hidden because of N/A,
            // as opposed to a plain manual hide.
            bool naHidden = manuallyHidden && IsNotes && status == "N/A";
            var label = Ui.Text($"{num}.  {name}" + (naHidden ? "  (N/A — hidden)" : manuallyHidden ? "  (hidden)" : ""),
                12, color: "text");
            if (manuallyHidden) label.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
            var body = new Border { Child = label, Padding = new Thickness(8, 5, 4, 5) };
            var row = new DockPanel();
            DockPanel.SetDock(stripe, Dock.Left);
            row.Children.Add(stripe);
            row.Children.Add(body);
            var strip = new Border
            {
                Child = row,
                Margin = new Thickness(0, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            strip.SetResourceReference(Border.BackgroundProperty, key == _selectedKey ? "C.list_sel" : "C.sidebar");
            strip.MouseLeftButtonUp += (_, _) => Select(key, num, name);
            var menu = new ContextMenu();
            // Context menus are attached only when unlocked, so a locked engagement offers no
            // hide, rename or delete actions.
            if (!Locked)
            {
                // The menu toggles the entry's own Hidden flag, which can differ from the row's
                // hidden state: a note hidden only by N/A shows "Hide", plus a tooltip explaining
                // that changing status brings it back.
                bool manual = wp?.Hidden ?? false;
                var toggle = new MenuItem
                {
                    Header = manual ? "Unhide" : "Hide",
                    ToolTip = naHidden && !manual ? "This note is hidden because it is marked N/A — set "
                        + "another status to bring it back." : null
                };
                toggle.Click += (_, _) => { EnsureWp(key).Hidden = !manual; S.MarkDirty(); RebuildList(); };
                menu.Items.Add(toggle);
                if (IsNotes)
                {
                    var rename = new MenuItem { Header = "Edit number / name" };
                    rename.Click += (_, _) => RenameNote(key);
                    menu.Items.Add(rename);
                }
                // Only keys with the custom prefix can be deleted; catalog rows can only be
                // hidden.
                if (key.StartsWith("note_CUSTOM_", StringComparison.Ordinal))
                {
                    var del = new MenuItem { Header = "Delete custom note" };
                    del.Click += (_, _) => DeleteCustomNote(key);
                    menu.Items.Add(del);
                }
                strip.ContextMenu = menu;
            }
            _list.Children.Add(strip);
        }
        if (hiddenCount > 0)
        {
            var hiddenNote = Ui.Text(_showHidden ? $"Showing {hiddenCount} hidden item(s)" : $"{hiddenCount} hidden item(s) — click HIDDEN to show",
                11, color: "muted");
            hiddenNote.Margin = new Thickness(4, 6, 0, 0);
            _list.Children.Add(hiddenNote);
        }
    }

    WorkpaperEntry EnsureWp(string key)
    {
        // Entries are created on first write; catalog rows start with the catalog's process note,
        // while custom notes start with none.
        if (!Eng.Workpapers.TryGetValue(key, out var wp))
        {
            Eng.Workpapers[key] = wp = new WorkpaperEntry();   // ラベルは自動で付かない（D.0.2-1）
            if (!key.StartsWith("note_CUSTOM_", StringComparison.Ordinal))
                wp.ProcessNotes = Catalog.ProcessNoteFor(key, Eng);
        }
        return wp;
    }

    void Select(string key, string num, string name)
    {
        _selectedKey = key; 
        // Rebuilding the list is how the selection highlight moves to the newly chosen strip.
        RebuildList();
        var wp = Eng.Workpapers.GetValueOrDefault(key);
        bool custom = key.StartsWith("note_CUSTOM_", StringComparison.Ordinal);
        // D.4.1: claims apply to the 1500-series items; `auto_` and `note_CUSTOM_` are not claimed.
        var held = W.ClaimItem(key);
        bool heldOut = Locked || held != null;

        var statusBtns = Ui.StatusButtons(Catalog.Statuses.Workpaper,
            () => Eng.Workpapers.GetValueOrDefault(key)?.Status ?? "Not Started",
            s =>
            {
                EnsureWp(key).Status = s; S.MarkDirty();
                // The stripe is recoloured in place and the progress line refreshed, with no full
                // rebuild outside notes mode.
                if (_strips.TryGetValue(key, out var b)) b.Background = ThemeManager.StatusBrush(s);
                UpdateProgress();
                if (IsNotes)
                {
                    RebuildList();   // MarkNA hides; keep the clause pane aligned (C.30)
                    var rowNow = AllRows().FirstOrDefault(x => x.Key == key);
                    // In notes mode a status change can hide or renumber notes, so the pane
                    // re-selects itself when the row's number has changed, keeping the header in
                    // line with the list.
                    if (rowNow != null && rowNow.Num != num) Select(key, rowNow.Num, rowNow.Name);
                }
            }, !heldOut);
        var obs = Ui.Input(wp?.Observations ?? "", multi: true);
        obs.MinHeight = 140; obs.IsEnabled = !heldOut;
        // Each keystroke writes the text into the entry and marks the document dirty; there is no
        // separate save step.
        obs.TextChanged += (_, _) => { EnsureWp(key).Observations = obs.Text; S.MarkDirty(); };
        // Initial text falls back to the catalog's process note for catalog rows and to blank for
        // custom notes when no entry exists yet.
        var proc = Ui.Input(wp?.ProcessNotes ?? (custom ? "" : Catalog.ProcessNoteFor(key, Eng)), multi: true);
        proc.MinHeight = 140; proc.IsEnabled = !heldOut;
        proc.TextChanged += (_, _) => { EnsureWp(key).ProcessNotes = proc.Text; S.MarkDirty(); };

        var printBtn = Ui.Button("PRINT", () => PrintOne(key, num, name), "GhostButton");
        printBtn.FontSize = 11;
        var header = new DockPanel();
        DockPanel.SetDock(printBtn, Dock.Right);
        header.Children.Add(printBtn);
        // Calling EnsureWp here means that opening a row's detail creates its entry if it was
        // missing, because the sign-off chips edit that entry's Sign object.
        var sign = Ui.SignOffChips(EnsureWp(key).Sign, S.MarkDirty, heldOut, S, Eng.Id, $"Workpaper {key}");
        sign.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(sign, Dock.Right);
        header.Children.Add(sign);
        if (IsNotes && !heldOut)
        {
            var ren = Ui.Button("EDIT", () => RenameNote(key), "GhostButton");
            ren.FontSize = 11;
            DockPanel.SetDock(ren, Dock.Right);
            header.Children.Add(ren);
        }
        header.Children.Add(Ui.Display($"{NumLabel} {num} — {name}", 16, true));
        var panel = Ui.VStack(10, header,       // 235: clause title + print + sign
            Ui.HeldNote(held),   // §8.3
            Ui.Text("Status:", color: "muted"), statusBtns,
            Ui.Text("Audit procedure / process notes:", color: "muted"), proc,
            Ui.Text("Observations:", color: "muted"), obs,
            Ui.Text("Attachments:", color: "muted"),
            new AttachmentPanel(S, Eng.Id, "wp", key, heldOut),
            Ui.Text("Open points:", color: "muted"), OpenPointsPanel.Build(S, Eng, heldOut, "wp:" + key, $"{Eng.Profile.Workpapers.TabTitle} — {NumLabel} {num}. {name}")
        );
        // D.7.1e: the published JSA schedule belongs under its clause (339).
        var schedule = Catalog.ScheduleFor(key, Eng);
        // A schedule card is added only for keys the catalog links to a published schedule.
        if (schedule != null) panel.Children.Insert(3, ScheduleCard(key, num, name, schedule));
        _detail.Content = panel;
    }

    FrameworkElement ScheduleCard(string key, string num, string name, ClauseSchedule sched)
    {
        // The button's label and enabled state come from the schedule's progress tallies; with
        // prefilled equal to 0 it reads "SEE THE FORM" and is disabled.
        var (prefilled, cells) = Schedules.Progress(Eng, key, sched);
        var facts = Ui.VStack(4);
        foreach (var t in sched.Tables) facts.Children.Add(Wrapped("· " + t.Caption));
        foreach (var n in sched.Notes) facts.Children.Add(Wrapped(n));
        var open = Ui.Button(prefilled == 0 ? "SEE THE FORM" : $"OPEN SCHEDULE  ({cells}/{prefilled} filled)",
            () =>
            {
                SchedulesTab.Open(S, W, key, num, name);
                // SchedulesTab.Open is followed by re-selecting the row, which rebuilds this card
                // with fresh tallies.
                Select(key, num, name);   // refresh the card's tallies after returning
            }, "PrimaryButton");
        TextBlock Wrapped(string text) { var t = Ui.Text(text, color: "muted"); t.TextWrapping = TextWrapping.Wrap; return t; }
        open.FontSize = 11; open.HorizontalAlignment = HorizontalAlignment.Left;
        open.IsEnabled = prefilled > 0;
        open.Margin = new Thickness(0, 6, 0, 0);
        var card = (FrameworkElement)Ui.Card(Ui.VStack(8,
            Ui.SectionHead("What the Form requires for this clause", "accent"), Ui.Detach(facts), open), 12);
        card.Margin = new Thickness(0, 4, 0, 4);
        return card;
    }

    // M-42: custom note creation
    void AddCustomNote()
    {
        var num = Ui.Input(); var name = Ui.Input();
        var dlg = new Window();
        var err = Ui.Text("", color: "danger");
        var btns = Ui.HStack(8, Ui.Button("Create", () =>
        {
            // A blank name leaves DialogResult unset, so the dialog stays open with an error; the
            // number may be left blank.
            if (string.IsNullOrWhiteSpace(name.Text)) { err.Text = "Name is required."; return; }
            dlg.DialogResult = true;
        }, "PrimaryButton"), Ui.Button("Cancel", () => { dlg.DialogResult = false; }, "FlatButton"));
        btns.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, "Add Custom Note", Ui.VStack(10,
            Ui.Text("Add custom " + NumLabel.ToLowerInvariant(), "HeadingText"),
            Ui.Text(NumLabel + " number (e.g. 12A):", "MutedText"), num,
            Ui.Text("Name:", "MutedText"), name, err, btns), 460);
        dlg.Owner = W;
        if (dlg.ShowDialog() != true) return;
        // The key is the custom prefix plus the first 8 hex digits of a new GUID, e.g.
        // "note_CUSTOM_3f9a1c2b"; the prefix is what marks the row as deletable and skips catalog
        // seeding elsewhere.
        var key = "note_CUSTOM_" + Guid.NewGuid().ToString("N")[..8];
        Eng.Workpapers[key] = new WorkpaperEntry
        {
            DisplayNum = num.Text.Trim(),
            DisplayName = name.Text.Trim()
        };
        S.MarkDirty(); RebuildList();
    }

    void RenameNote(string key)
    {
        var isCustom = key.StartsWith("note_CUSTOM_", StringComparison.Ordinal);
        // For catalog notes the row key is "note_" plus the catalog item key, which is how the
        // catalog label is found.
        var catalogItem = isCustom ? null : Catalog.ItemsFor(Eng).FirstOrDefault(i => "note_" + i.Key == key);
        var wp = Eng.Workpapers.GetValueOrDefault(key);
        // A custom note without an entry has nothing to edit, so the dialog is not shown.
        if (isCustom && wp == null) return;
        var num = Ui.Input(wp?.DisplayNum ?? "");
        var name = Ui.Input(!string.IsNullOrWhiteSpace(wp?.DisplayName) ? wp.DisplayName : (catalogItem?.Label ?? ""));
        var dlg = new Window();
        var btns = Ui.HStack(8, Ui.Button("Save", () => dlg.DialogResult = true, "PrimaryButton"),
            Ui.Button("Cancel", () => { dlg.DialogResult = false; }, "FlatButton"));
        btns.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, "Edit Note", Ui.VStack(10,
            Ui.Text(isCustom ? "Edit custom note" : "Edit note number / name", "HeadingText"),
            isCustom ? new TextBlock() : Ui.Text(
            "Leave the number blank to keep the automatic 1, 2, 3… numbering, and the name blank to restore the catalog wording.", "MutedText"),
            Ui.Text(NumLabel + " number:", "MutedText"), num, Ui.Text("Name:", "MutedText"), name, btns), 460);
        dlg.Owner = W;
        if (dlg.ShowDialog() != true) return;
        var e = EnsureWp(key);
        e.DisplayNum = num.Text.Trim();
        // A name equal to the catalog label is stored as empty, so the row keeps following the
        // catalog wording; for example, typing back "Revenue" over a catalog label "Revenue"
        // stores "".
        e.DisplayName = name.Text.Trim() == catalogItem?.Label ? "" : name.Text.Trim();
        if (isCustom)
        {
            if (e.DisplayNum.Length == 0) e.DisplayNum = num.Text.Trim();
            if (e.DisplayName.Length == 0) e.DisplayName = name.Text.Trim();
        }
        S.MarkDirty(); RebuildList();
        // If the renamed row is open, its fresh number and name are re-read from the row list and
        // the pane is rebuilt.
        if (_selectedKey == key)
        {
            var row = AllRows().FirstOrDefault(r => r.Key == key);
            if (row != null) Select(row.Key, row.Num, row.Name);
        }
    }

    void DeleteCustomNote(string key)
    {
        if (MessageBox.Show("Delete this custom note and its data?", "Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Eng.Workpapers.Remove(key);
        // Attachments are removed only when they match this engagement, the "wp" bucket and this
        // key, the same triple that AttachmentPanel was given.
        S.Doc.Attachments.RemoveAll(a => a.EngId == Eng.Id && a.Bucket == "wp" && a.ItemKey == key);
        // If the deleted note was open, the selection is cleared and the pane emptied, so no
        // editor keeps writing to a removed key.
        if (_selectedKey == key) { _selectedKey = null; _detail.Content = Ui.Text("", "MutedText"); }
        S.MarkDirty(); RebuildList();
    }

    void UpdateProgress()
    {
        // Only visible rows count. N/A counts toward the percentage, and integer division
        // truncates; for example 3 completed and 2 N/A out of 10 gives "3 done · 2 N/A · 50% of
        // 10", and 1 of 3 gives 33%.
        var active = WorkpaperList.Visible(Eng).Select(r => r.Key).ToList();
        int total = active.Count;
        int done = active.Count(k => Eng.Workpapers.GetValueOrDefault(k)?.Status == "Completed");
        int na = active.Count(k => Eng.Workpapers.GetValueOrDefault(k)?.Status == "N/A");
        int pct = total > 0 ? (done + na) * 100 / total : 0;
        _progress.Text = $"{done} done · {na} N/A · {pct}% of {total}";
    }

    string ClauseHtml(string key, string num, string name)
    {
        var wp = Eng.Workpapers.GetValueOrDefault(key);
        var atts = S.Doc.AttachmentsFor(Eng.Id, "wp", key).Select(a => a.Filename).ToList();
        // All user text goes through HtmlPrinter.Esc; a missing entry prints as "Not Started" with
        // the catalog process note.
        return $"<h2>{HtmlPrinter.Esc($"{NumLabel} {num} — {name}")}</h2>\r\n" +
            $"<p>Status: {HtmlPrinter.StatusBadge(wp?.Status ?? "Not Started")}</p>\r\n" +
            // 339 + README D.7.1e: the published schedule sits right under its clause
            ScheduleHtml(key) + "\r\n" +
            "<table><tr><th style=\"width:50%\">Audit procedure</th><th>Observations</th></tr>\r\n" +
            $"<tr><td class=\"obs\">{HtmlPrinter.Esc(wp?.ProcessNotes ?? Catalog.ProcessNoteFor(key, Eng))}</td>\r\n" +
            $"<td class=\"obs\">{HtmlPrinter.Esc(wp?.Observations)}</td></tr></table>\r\n" +
            (atts.Count > 0 ? "<p>Attachments: " + HtmlPrinter.Esc(string.Join(", ", atts)) + "</p>" : "") + "\r\n" +
            HtmlPrinter.SignOffLine(wp?.Sign);
    }

    // 235 / SchedulesTab D.7.1e: an engagement sheet is meaningless unprinted.
    string ScheduleHtml(string key) => SchedulesTab.Html(Eng, key);

    void PrintOne(string key, string num, string name)
        => HtmlPrinter.Print($"{NumLabel} {num} — {S.Doc.CompanyName}", Eng.Label, ClauseHtml(key, num, name));

    void PrintAll()
    {
        // Only rows WorkpaperList.Visible returns are printed, each as its own clause fragment, in
        // one print job.
        var html = string.Join("\n", WorkpaperList.Visible(Eng).Select(r => ClauseHtml(r.Key, r.Num, r.Name)));
        HtmlPrinter.Print($"{Eng.Profile.Workpapers.TabTitle} — {S.Doc.CompanyName}", Eng.Label, html);
    }
}
