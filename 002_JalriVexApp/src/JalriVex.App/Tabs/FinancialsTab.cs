using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Financials;

namespace JalriVex.App.Tabs;

/// <summary>
/// The Financials tab. It holds the statements drawn up from the trial balance, the
/// financial-statement documents of the engagement with their attachments, and, for Companies Act
/// entities, the additional financial checklist. The engagement letter document is left out here.
/// </summary>
public sealed class FinancialsTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;
    /// <summary>The live "N file(s) / Not attached" label under each document row, by document key —
    /// rewritten from the attachment graph whenever the session raises Changed, so linking from
    /// another engagement shows here without leaving the tab.</summary>
    private readonly Dictionary<string, TextBlock> _countLabels = new();
    /// <summary>The coloured rail stamped beside each document row, by document key — recoloured
    /// from the attachment graph the same way.</summary>
    private readonly Dictionary<string, Border> _rails = new();

    public FinancialsTab(DocumentSession session, EngagementWindow win)
    {
        _session = session;
        _win = win;
    }

    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;
    private List<KeyLabelKind> Docs =>
        Catalog.FinancialsDocsFor(Eng).Where(d => d.Key != "fin_rep_engletter").ToList();

    public FrameworkElement Build()
    {
        var page = new StackPanel();

        // The statements drawn up from the trial balance — left out where there is nothing to
        // draw them up for.
        if (StatementsCard() is { } statements)
            page.Children.Add(statements);

        // The document checklist, grouped by section.
        var sections = Docs.GroupBy(d => d.Kind).ToList();
        foreach (var section in sections)
        {
            var head = Ui.SectionHead(Catalog.FinancialsDocs.SectionLabels
                .GetValueOrDefault(section.Key, section.Key), "accent");
            head.Margin = new Thickness(0, 14, 0, 10);
            page.Children.Add(head);

            var wrap = Ui.Wrap(400);
            foreach (var doc in section)
            {
                var count = Ui.Text("", 11, false, "muted");
                // Kept by document key so that OnSessionChanged can rewrite the label later. The
                // count set just below is only the value at build time.
                _countLabels[doc.Key] = count;

                var fileCount = _session.Doc.AttachmentsFor(Eng.Id, "fin", doc.Key).Count();
                // 0 gives "Not attached", 1 gives "1 file", and 3 gives "3 files".
                // OnSessionChanged uses the same wording.
                count.Text = fileCount == 0 ? "Not attached" : $"{fileCount} file{(fileCount == 1 ? "" : "s")}";

                var docPanel = new DockPanel();
                if (_win.DocumentButton(doc.Key) is { } generate)
                {
                    DockPanel.SetDock(generate, Dock.Right);
                    docPanel.Children.Add(generate);
                }
                var name = Ui.Text(doc.Label, 13, true, "text");
                name.TextWrapping = TextWrapping.Wrap;
                docPanel.Children.Add(Ui.HStack(8, name, count));
                UIElement doccard = Ui.VStack(6,
                    docPanel,
                    new AttachmentPanel(_session, Eng.Id, "fin", doc.Key, Locked));
                // With status colours on, a rail beside the row shows whether anything is attached.
                if (Brand.StatusColour)
                {
                    var rail = Ui.Rail(DocRailKey(doc.Key), 12);
                    _rails[doc.Key] = rail;
                    var outer = new DockPanel();
                    DockPanel.SetDock(rail, Dock.Left);
                    outer.Children.Add(rail);
                    outer.Children.Add(doccard);
                    doccard = outer;
                }
                wrap.Children.Add(Ui.Tile(Ui.Card(doccard, 12), 400));
            }
            page.Children.Add(wrap);
        }

        // Companies Act entities get the additional financial checklist as its own sub-section.
        if (Eng.Profile.IsCompaniesAct)
        {
            var head = Ui.SectionHead("Additional Financial Checklist", "accent");
            head.Margin = new Thickness(0, 22, 0, 10);
            page.Children.Add(head);

            var wrap = Ui.Wrap(620);
            foreach (var item in Catalog.FinChecklistItems)
                wrap.Children.Add(Ui.Tile(BuildChecklistCard(item.Key, item.Label), 620));
            page.Children.Add(wrap);
        }

        var tab = Ui.TabPage("Financials", LinkButton(), page, scrollHorizontally: true);
        tab.Loaded += (_, _) =>
        {
            // Detaching first keeps a tab that is loaded more than once from subscribing twice and
            // refreshing every row twice per change.
            _session.Changed -= OnSessionChanged;
            _session.Changed += OnSessionChanged;
            // Changes raised while the tab was unloaded were never seen, so the labels and rails
            // are refreshed once as the tab comes back.
            OnSessionChanged();
        };
        // Unsubscribing while hidden stops the session from updating a tab that is not shown, and
        // from keeping it referenced.
        tab.Unloaded += (_, _) => _session.Changed -= OnSessionChanged;
        return tab;
    }

    /// <summary>
    /// The card for the financial statements drawn up from the trial balance, with a status line:
    /// no trial balance, still grouping, or ready. Opens the statements window.
    /// </summary>
    private FrameworkElement? StatementsCard()
    {
        var s = FinModule.Status(_session.Doc, Eng);
        // Null leaves out both the card and its "From the Trial Balance" heading.
        if (s.Step == FinModule.Step.NotAvailable) return null;

        string line = s.Step switch
        {
            FinModule.Step.NoTrialBalance => "No trial balance ingested yet",
            FinModule.Step.Grouping => $"{s.Mapped} of {s.Mapped + s.ToDo} ledgers grouped — {s.ToDo} still to do",
            _ => $"{s.Ledgers} ledgers grouped — ready to draw up",
        };
        // Every step short of Ready, including no trial balance, shows the not-started colour.
        string key = s.Step == FinModule.Step.Ready ? "status_done" : "status_ns";

        var open = _win.AuxButton("statements", "OPEN", "Financial Statements",
            () => new StatementsTab(_session, Eng, _win, () => Locked).Build(),
            "Draw the financial statements up from the client's trial balance");

        // The strip beside the name is the status — done once the statements are drawn up, not
        // started until then. OPEN sits to its right.
        var head = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        var title = Ui.Text("Draw up the Financial Statements", 13, true, "text");
        title.TextWrapping = TextWrapping.Wrap;
        // A null pack gives an empty stamp.
        head.Children.Add(Ui.HStack(8, title, Ui.Stamp(s.Pack ?? "", "accent", 8.5)));
        var body = Ui.VStack(6, head, Ui.Text(line, 11, false, "muted"),
            Ui.Text("Balance sheet, profit and loss, cash flow, notes and ratios — every figure a formula over the trial balance, in the format this entity reports in.",
                11, false, "muted"));
        // This reaches only the text directly in body. The title sits inside head and is set to
        // wrap on its own above.
        foreach (var t in body.Children.OfType<TextBlock>())
            t.TextWrapping = TextWrapping.Wrap;
        UIElement chrome = body;
        if (Brand.StatusColour)
        {
            var stripe = Ui.Rail(key, 12);
            var side = new DockPanel();
            DockPanel.SetDock(stripe, Dock.Left);
            side.Children.Add(stripe);
            side.Children.Add(body);
            chrome = side;
        }
        var wrap = Ui.Wrap(620);
        wrap.Children.Add(Ui.Tile(Ui.Card(chrome, 14), 620));

        var head2 = Ui.SectionHead("From the Trial Balance", "accent");
        head2.Margin = new Thickness(0, 0, 0, 10);
        return Ui.VStack(0, head2, wrap);
    }

    private FrameworkElement? LinkButton()
    {
        // A locked engagement offers no linking. Neither does one with no other engagement to take
        // from.
        if (Locked) return null;
        var sources = Linkage.SourcesFor(_session.Doc, Eng);
        if (sources.Count == 0) return null;

        var button = Ui.Button("LINK FROM …", () => Link(sources), "GhostButton");
        button.FontSize = 11;
        button.ToolTip = "Attach the financial statements already filed against another engagement of this year";
        return button;
    }

    private void Link(List<Engagement> sources)
    {
        // A single source skips the picker. Cancelling the picker returns null and ends the link.
        var from = sources.Count == 1 ? sources[0] : PickSource(sources);
        if (from is null) return;

        var offered = Linkage.Offers(_session.Doc, from, Eng);
        if (offered.Count == 0)
        {
            MessageBox.Show(
                $"{from.Label} has nothing this engagement is missing — either its financial statements are not attached yet, or they are already filed here.",
                "Link Documents", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var list = string.Join("\n", offered.Select(o => $"  • {o.What} — {string.Join(", ", o.Files.Select(f => f.Filename))}"));
        var ask = MessageBox.Show(
            $"File these against this engagement as well?\n\n{list}\n\nThey are the same documents, filed twice — one copy is stored. Each becomes an annexure of this engagement, and removing it here leaves {from.Label} untouched.",
            "Link Documents", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ask != MessageBoxResult.Yes) return;

        // The number placed goes to the audit trail. The tabs are then rebuilt so the new
        // attachments appear in every panel.
        var placed = Linkage.Apply(_session.Doc, Eng, offered);
        AuditTrail.Append(_session.Doc, Eng.Id, "attachment.linked", $"{placed} document(s) from {from.Label}", App.Prefs.Initials);
        _session.MarkDirty();
        _win.RebuildTabs();
    }

    private Engagement? PickSource(List<Engagement> sources)
    {
        var dlg = new Window();
        Engagement? chosen = null;
        var combo = Ui.Combo(sources.Select(e => e.Label), sources[0].Label);
        var panel = Ui.VStack(10,
            Ui.Text("Take the financial statements filed against:", "MutedText"),
            combo);
        // The index lines up with sources because the combo items are built from that list in the
        // same order.
        var ok = Ui.Button("Continue", () => { chosen = sources[combo.SelectedIndex]; dlg.DialogResult = true; }, "PrimaryButton");
        var cancel = Ui.Button("Cancel", () => dlg.DialogResult = false, "FlatButton");
        var actions = Ui.HStack(8, ok, cancel);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        panel.Children.Add(actions);
        Ui.MakeDialogShell(dlg, "Link Documents", panel, 460);
        dlg.Owner = _win;
        dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A choice counts only when the dialog was accepted. Closing it any other way returns
        // null.
        return dlg.ShowDialog() == true ? chosen : null;
    }

    /// <summary>Keeps every document's attachment count and rail current from the shared graph —
    /// subscribed while this tab is shown.</summary>
    private void OnSessionChanged()
    {
        foreach (var (doc, label) in _countLabels)
        {
            var fileCount = _session.Doc.AttachmentsFor(Eng.Id, "fin", doc).Count();
            label.Text = fileCount == 0 ? "Not attached" : $"{fileCount} file{(fileCount == 1 ? "" : "s")}";
            // Rails are stored only when status colours are on, so a document may have a count
            // label and no rail.
            if (_rails.TryGetValue(doc, out var rail))
                rail.SetResourceReference(Border.BackgroundProperty, "C." + DocRailKey(doc));
        }
    }

    /// <summary>The rail colour key for a document row — done once anything is attached.</summary>
    private string DocRailKey(string key) =>
        _session.Doc.AttachmentsFor(Eng.Id, "fin", key).Any() ? "status_done" : "status_ns";

    #region Checklist card

    private Border BuildChecklistCard(string key, string label)
    {
        // Only the first " — " splits, so "Title — detail — more" keeps "detail — more" together.
        // A label with no separator gives one part, and the detail row becomes an empty TextBlock.
        var parts = label.Split(" — ", 2);
        var st = Eng.FinChecklist.GetValueOrDefault(key) ?? new StatusText();
        // Writing the entry back makes the card's edits go into the engagement. Building the card
        // adds an entry for every catalog item, even one that is never touched.
        Eng.FinChecklist[key] = st;
        // The status of the row is on the left rail; the status buttons recolour it.
        Border? fcRail = Brand.StatusColour ? Ui.Rail(JalriVex.App.Theme.ThemeManager.StatusKey(st.Status), 14) : null;
        var statusButtons = Ui.StatusButtons(Catalog.Statuses.FinChecklist, () => st.Status,
            s => { st.Status = s; _session.MarkDirty(); fcRail?.SetResourceReference(Border.BackgroundProperty, "C." + JalriVex.App.Theme.ThemeManager.StatusKey(s)); }, enabled: !Locked);
        statusButtons.Margin = new Thickness(0, 6, 0, 6);
        var obs = Ui.Input(st.Text ?? "", multi: true);
        obs.MinHeight = 60;
        obs.IsEnabled = !Locked;
        // Every keystroke marks the session dirty.
        obs.TextChanged += (_, _) => { st.Text = obs.Text; _session.MarkDirty(); };
        // The sign-off chips sit on the right edge of the title row.
        var headerRow = new DockPanel();
        var signs = Ui.SignOffChips(st.Sign, _session.MarkDirty, Locked, _session, Eng.Id, $"Financials — {key}");
        DockPanel.SetDock(signs, Dock.Right);
        headerRow.Children.Add(signs);
        var titleText = Ui.Text(parts[0], 13, true, "text");
        titleText.TextWrapping = TextWrapping.Wrap;
        headerRow.Children.Add(titleText);

        var inner = Ui.VStack(2,
            headerRow,
            parts.Length > 1 ? Ui.Text(parts[1], 11, false, "muted") : new TextBlock(),
            statusButtons,
            Ui.Text("Observations:", 11, false, "muted"),
            obs,
            OpenPointsPanel.Build(_session, Eng, Locked, $"fc:{key}", $"Financial Review — {parts[0]}"));
        if (fcRail == null) return Ui.Card(inner, 14);
        var innerOuter = new DockPanel();
        DockPanel.SetDock(fcRail, Dock.Left);
        innerOuter.Children.Add(fcRail);
        innerOuter.Children.Add(inner);
        return Ui.Card(innerOuter, 14);
    }
    #endregion
}
