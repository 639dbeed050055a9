/*
 * Turns a client's trial balance into the statements workbook, as a WPF panel that is thrown away
 * and redrawn from FinModule.Status after every change that alters what it shows. Render uses the
 * status step to pick the cards: a note when there is no format, only the ingest card when nothing
 * has been ingested, and otherwise the ingest, grouping and draw-up cards. The grouping card edits
 * FinLedger rows in place through head and note-line combo boxes. Filter, search text and page
 * length are kept in fields so a redraw keeps the user's view. Ingest, fill and import first check
 * App.BlockedReadOnly, and they add an audit entry and mark the session dirty only once the core
 * call has returned; file writes report failures through Guard or matching catches and then offer
 * to open the file.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.Core;
using JalriVex.Core.Financials;

namespace JalriVex.App.Tabs;

/// <summary>
/// The Statements tab (v0.9.3): the second layer of the financials package — turning the
/// client's trial balance into financial statements, notes and ratios.
///
/// Three steps, each of which leaves the engagement runnable on its own:
///
/// 1. **Get the trial balance in.** The client's workbook → `FinLedger` rows. The format is
///    read off the file ([TrialBalanceImport.Analyse]), so signed balances, the
///    standard plain sheet, a paired Dr/Cr sheet and a Tally export all work without being
///    told. Shown as a short read-back: ledgers, the totals, and what came in.
/// 2. **Group every ledger.** Export a workbook, group it in Excel (the package's
///    Grouping sheet, with its dropdowns), bring it back. Or (v0.9.4.9) group the ledgers here,
///    where you can see them. Grouping already done is carried over by ledger name on a
///    re-ingest, so bringing in a corrected trial balance does not throw this step away.
/// 3. **Draw up.** Save the statements workbook — every figure a formula into the workings.
///    Re-savable at any time, and an issued copy is attached back on the Financials tab.
///
/// Once the engagement is locked nothing here changes engagement data, but the workbook can
/// still be regenerated and read after issue.
/// </summary>
public sealed class StatementsTab(DocumentSession session, Engagement eng, Window owner, Func<bool> locked)
{
    // v0.9.4.9: the grouping list, and the work of grouping in it.
    //
    // Ingest left a list of ledgers with every one of them ungrouped, and the only way to group
    // them was an .xlsx exported, filled in elsewhere and dragged back. That is the right tool
    // for giving an established job its grouping up front, and it stays (above) — but it is no
    // way to *do* the job, because it happens off the grid, with no link between a row in the
    // workbook and a row on screen, and no amounts to tell two sets of books apart.
    private enum Filter
    {
        ToDo,
        All,
        Grouped
    }

    /// <summary>
    /// Number of grid rows drawn at first and added by each SHOW MORE press. With 130 matching rows
    /// the grid shows 60, then 120, then all 130.
    /// </summary>
    private const int PageSize = 60;

    /// <summary>
    /// View state for the grouping grid. It lives on the instance and not in the controls because
    /// every Rebuild discards the controls. _shown goes back to PageSize whenever the filter, the
    /// search text or the ledger set changes, so a new view starts at one page.
    /// </summary>
    private Filter _filter;
    private string _search = "";
    private int _shown = PageSize;
    /// <summary>
    /// Set by the search box's TextChanged handler so that the redrawn search box, which is a new
    /// control, takes focus again. Without it, each keystroke would leave focus on a box that has
    /// just been discarded.
    /// </summary>
    private bool _refocusSearch;

    /// <summary>
    /// Shorthands over the constructor parameters. Locked invokes the supplied delegate each time,
    /// so every render reads the lock state fresh and never keeps a captured value.
    /// </summary>
    private Engagement Eng => eng;
    private ClientDocument Doc => session.Doc;
    private bool Locked => locked();
    private Window Owner => owner;

    /// <summary>
    /// The package is looked up once, on first use through Pack, and then kept for the life of this
    /// tab object. _page is the body panel that Render fills; it stays null until Build runs, and
    /// Rebuild checks for that.
    /// </summary>
    private FinPack? _pack;
    private StackPanel? _page;

    private FinPack Pack =>
        _pack ??= FinModule.PackOf(Doc, Eng);

    /// <summary>
    /// Dialog owner: the window that actually holds the page once it is attached. It falls back to
    /// the owner passed in before Build has run, or while the page is not yet in a window.
    /// </summary>
    private Window Host => _page == null ? Owner : Window.GetWindow(_page) ?? Owner;

    // ------------------------------------------------------------------ build

    public FrameworkElement Build()
    {
        // Must run before any drawing, because Render writes into _page through a null-forgiving
        // access and Rebuild does nothing until this is set.
        _page = new StackPanel();
        Render();
        return Ui.TabPage("Financial Statements", null, _page, true);
    }

    /// <summary>Redraw the body — called after anything that changes the picture: an ingest,
    /// a grouping import, a lock.</summary>
    private void Rebuild()
    {
        // Before Build there is no panel to fill, so the call is ignored.
        if (_page == null)
            return;
        // Every card and control is recreated from the current engagement data, not patched in
        // place.
        _page.Children.Clear();
        Render();
    }

    private void Render()
    {
        // Status is read afresh on each render, so the counts and the enabled state of the buttons
        // follow the latest ingest or grouping.
        var state = FinModule.Status(Doc, Eng);

        // Without a format the page is a single explanatory card, and none of the three steps is
        // offered.
        if (state.Step == FinModule.Step.NotAvailable)
        {
            _page!.Children.Add(Ui.Card(Ui.VStack(8,
                Ui.Display("No format for these statements", 15, true),
                Wrapped(state.Why),
                Wrapped("The other Financials work — the documents on file and the financial review — is unaffected; only the drawing-up of statements from a trial balance needs a format.", "text"))));
            return;
        }

        _page!.Children.Add(Masthead(state));
        _page.Children.Add(StepOne(state));

        // Grouping and drawing up appear only once a trial balance exists; before that, step one
        // is the whole page.
        if (state.Step != FinModule.Step.NoTrialBalance)
        {
            _page.Children.Add(StepTwo(state));
            _page.Children.Add(StepThree(state));
        }
    }

    /// <summary>
    /// Header strip: the package code as an accent stamp docked left, with the package's full name
    /// wrapping in the remaining width.
    /// </summary>
    private FrameworkElement Masthead(FinModule.State state)
    {
        var pack = Pack;
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };

        var stamp = Ui.Stamp(pack.Pack, "accent");
        DockPanel.SetDock(stamp, Dock.Left);
        stamp.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(stamp);

        var name = Ui.Text(pack.Name, 12, color: "muted");
        name.TextWrapping = TextWrapping.Wrap;
        name.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(name);

        return panel;
    }

    // ============================================================== 1. ingest ==

    private FrameworkElement StepOne(FinModule.State state)
    {
        var body = new StackPanel();
        body.Children.Add(StepHead(1, "Trial balance",
            state.Step == FinModule.Step.NoTrialBalance ? "Nothing ingested yet"
                : $"{state.Ledgers} ledgers"));

        if (state.Step == FinModule.Step.NoTrialBalance)
            body.Children.Add(Wrapped("Bring in the client's trial balance as an .xlsx. The headings are worked out for you — a plain Ledger / Debit / Credit sheet, a signed closing balance, paired Dr and Cr columns, or a Tally export with its two-row heading. Total debits must equal total credits."));
        else
        {
            // Only debits are summed because the ingest requires equal debit and credit totals, so
            // one figure stands for both sides, as the "each side" wording says.
            var debits = Eng.FinLedgers.Sum(r => r.Debit);
            var from = Eng.FinMeta.GetValueOrDefault("source", "");
            // The ingest stamp is cut to its first ten characters for display. If it is shorter it
            // is left out altogether, which also keeps the range slice from throwing on a short or
            // empty value.
            var stamp = Eng.FinMeta.GetValueOrDefault("ingested", "");
            body.Children.Add(Wrapped(
                $"{state.Ledgers} ledgers, {debits:N2} each side"
                + (from.Length > 0 ? " — from " + from : "")
                + (stamp.Length >= 10 ? ", ingested " + stamp[..10] : "") + "."));

            // Warnings are stored as one newline-separated string. Newlines are replaced with
            // double spaces so the warnings read as one wrapped paragraph.
            var warnings = Eng.FinMeta.GetValueOrDefault("warnings", "");
            if (warnings.Trim().Length > 0)
                body.Children.Add(Wrapped("Noted on the way in: " + warnings.Replace("\n", "  "), "muted"));
        }

        // The same button does the first ingest and every later re-ingest; only its label and
        // style change with the step.
        var go = Ui.Button(state.Step == FinModule.Step.NoTrialBalance
            ? "INGEST TRIAL BALANCE…" : "RE-INGEST A CORRECTED TRIAL BALANCE…",
            Ingest, state.Step == FinModule.Step.NoTrialBalance ? "PrimaryButton" : "GhostButton");
        // Ingest is disabled on a locked engagement. The template button is not, because the
        // template call is given only a file path.
        go.IsEnabled = !Locked;
        go.ToolTip = "Grouping already done is carried over by ledger name, so a corrected trial balance does not throw away an afternoon's work";

        var template = Ui.Button("BLANK TEMPLATE", Template);
        template.ToolTip = "Save an empty trial balance in the shape this reads without being told anything";

        var row = Ui.HStack(8, go, template);
        row.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(row);

        return Ui.Card(body);
    }

    /// <summary>
    /// Reads the chosen workbook into the engagement's ledgers through FinModule.Ingest and records
    /// it. It then resets the grid to its first page and redraws before showing a summary.
    /// </summary>
    private void Ingest()
    {
        if (App.BlockedReadOnly("Ingesting a trial balance", Host))
            return;
        var dlg = new OpenFileDialog { Title = "The client's trial balance", Filter = "Excel workbook (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(Host) != true)
            return;

        try
        {
            // If this throws, nothing below runs, so a failed read leaves no audit entry, no dirty
            // flag and no redraw.
            var result = FinModule.Ingest(Doc, Eng, dlg.FileName);

            AuditTrail.Append(session.Doc, Eng.Id, "financials.tb_ingested",
                $"{result.Rows.Count} ledgers from {Path.GetFileName(dlg.FileName)}", App.Prefs.Initials);
            session.MarkDirty();
            // A new ledger set starts the grid back at one page.
            _shown = PageSize;
            Rebuild();

            // Status is taken after the ingest, so the closing count of ledgers still to group
            // covers the new rows.
            var state = FinModule.Status(Doc, Eng);
            var nl = Environment.NewLine;
            // Ledgers already mapped straight after ingest are the ones whose grouping was carried
            // over. The summary lists at most 12 warnings, so 15 warnings show 12 lines and then
            // "…and 3 more."
            var mapped = Eng.FinLedgers.Count(r => r.Mapped);
            var note = $"{result.Rows.Count} ledgers ingested."
                + (mapped > 0 ? $"{nl}{nl}{mapped} of them are already grouped, from last year's " +
                                "engagement in this file or from the grouping already done here." : "")
                + (result.Warnings.Count > 0
                    ? nl + nl + string.Join(nl, result.Warnings.Take(12))
                             + (result.Warnings.Count > 12 ? $"{nl}…and {result.Warnings.Count - 12} more." : "")
                    : "")
                + $"{nl}{nl}{state.ToDo} still to group.";
            MessageBox.Show(Host, note, "Trial Balance",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (FinancialsException ex)
        {
            // FinancialsException messages are shown as they stand, as a warning, and are not
            // logged.
            MessageBox.Show(Host, ex.Message, "Trial Balance", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            // A corrupt or password-protected workbook is an expected input, not a crash.
            App.LogError(ex);
            // Any other failure is logged and reported as an error, with its message appended.
            MessageBox.Show(Host, "Could not read that workbook: " + ex.Message,
                "Trial Balance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves the blank trial balance layout to a chosen path. The suggested name is built for this
    /// engagement and stripped of characters a file name cannot hold.
    /// </summary>
    private void Template()
    {
        if (App.BlockedReadOnly("Saving the template", Host))
            return;
        var dlg = new SaveFileDialog
        {
            Title = "Save a blank trial balance",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(FinModule.FileName(Doc, Eng, "Trial Balance Template"))
        };
        if (dlg.ShowDialog(Host) != true)
            return;
        // Guard reports a failed write, and Offer runs only if the write returned.
        Guard(() =>
        {
            TrialBalanceImport.WriteTemplate(dlg.FileName);
            Offer(dlg.FileName, "Trial Balance");
        });
    }

    // ============================================================= 2. group ==

    private FrameworkElement StepTwo(FinModule.State state)
    {
        // Header summary: with 40 mapped and 10 still to do it reads "40 of 50 grouped", and with
        // nothing to do it reads "Every ledger grouped".
        var body = new StackPanel();
        body.Children.Add(StepHead(2, "Grouping",
            state.ToDo == 0 ? "Every ledger grouped"
                : $"{state.Mapped} of {state.Mapped + state.ToDo} grouped"));

        body.Children.Add(Wrapped("Give every ledger that carries a balance a major head and a note line. A line of your own is allowed — it becomes an extra row in that head's note."));

        var get = Ui.Button("1.  GET THE GROUPING SHEET", ExportGrouping, "GhostButton");
        get.ToolTip = "Save the grouping as an .xlsx with the head and note-line dropdowns in it";

        // Import is disabled when the engagement is locked, while the export button stays enabled.
        var bring = Ui.Button("2.  IMPORT THE COMPLETED SHEET…", ImportGrouping, "PrimaryButton");
        bring.IsEnabled = !Locked;
        bring.ToolTip = "Replace the grouping with a completed copy of that sheet";

        var buttons = Ui.HStack(8, get, bring);
        buttons.Margin = new Thickness(0, 10, 0, 4);

        var howTo = Ui.VStack(4,
            Ui.Text("Group it in Excel", 13, true),
            Wrapped("Take the sheet out, fill in the Major Head and Note Line columns — copy and paste a whole column at a time, the dropdowns and the note-line lists travel with it — then bring it back. Amounts are checked on the way in and cannot be edited there.", "muted"),
            buttons);
        body.Children.Add(Ui.Card(howTo, pad: 12));

        var gridTitle = Ui.Text("Or group here — and read back what came in from Excel", 13, true);
        gridTitle.Margin = new Thickness(0, 18, 0, 2);
        body.Children.Add(gridTitle);

        var tabs = Ui.HStack(6);
        // Each chip captures its own filter value. Choosing one resets paging and redraws, and the
        // chip that matches the current filter is drawn as primary.
        foreach (var (filter, label) in new[]
                 { (Filter.ToDo, "STILL TO GROUP"), (Filter.All, "ALL"), (Filter.Grouped, "GROUPED") })
        {
            var chip = Ui.Button(label, () =>
            {
                _filter = filter;
                _shown = PageSize;
                Rebuild();
            }, _filter == filter ? "PrimaryButton" : "GhostButton");
            chip.FontSize = 10;
            tabs.Children.Add(chip);
        }
        var search = Ui.Input(_search, false);
        search.Width = 190;
        search.ToolTip = "Find a ledger by name";
        // Every keystroke stores the text, returns to one page and redraws the whole body, which
        // replaces this box. The flag makes the replacement box take focus.
        search.TextChanged += (_, _) => { _search = search.Text; _shown = PageSize; _refocusSearch = true; Rebuild(); };
        if (_refocusSearch)
        {
            _refocusSearch = false;
            // Focus is deferred to Loaded priority because the new box is not yet in the visual
            // tree when this runs. The caret goes to the end so typing carries on where it left
            // off.
            search.Dispatcher.InvokeAsync(() =>
            {
                search.Focus();
                search.CaretIndex = search.Text.Length;
            }, DispatcherPriority.Loaded);
        }

        var fill = Ui.Button("FILL FROM LAST YEAR", FillFromLastYear, "GhostButton");
        fill.FontSize = 10;
        // Offered only when the engagement is unlocked and this document holds an earlier year
        // with grouping to copy.
        fill.IsEnabled = !Locked && FinGrouping.PriorYear(Doc, Eng) != null;
        fill.ToolTip = fill.IsEnabled
            ? "Group the ledgers the way they were grouped in this client's earlier year in this file"
            : "There is no earlier year with a grouped trial balance in this file";

        // The strip docks the fill button on the right and leaves the remaining width to the
        // chips, the label and the search box.
        var bar = new DockPanel { Margin = new Thickness(0, 8, 0, 8) };
        var actions = Ui.HStack(6, fill);
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        var find = Ui.Text("Find:", 11, color: "muted");
        bar.Children.Add(Ui.HStack(10,
            tabs,
            find,
            search));
        // Vertically centre everything on the strip.
        foreach (UIElement child in new UIElement[] { actions, tabs, find, search })
            if (child is FrameworkElement fe)
                fe.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(bar);

        // The full filtered list is built each time and then cut to _shown. The more button
        // appears only while rows remain beyond that.
        var rows = Rows();
        var page = rows.Take(_shown).ToList();
        body.Children.Add(Grid(page));

        if (rows.Count > page.Count)
        {
            // Offers the smaller of a page and what is left, so the last press names the exact
            // remainder; at 120 of 130 it reads "SHOW 10 MORE".
            var more = Ui.Button($"SHOW {Math.Min(PageSize, rows.Count - page.Count)} MORE  " +
                                 $"({page.Count} of {rows.Count} shown)",
                () => { _shown += PageSize; Rebuild(); }, "GhostButton");
            more.Margin = new Thickness(0, 10, 0, 0);
            body.Children.Add(more);
        }

        return Ui.Card(body);
    }

    private List<FinLedger> Rows()
    {
        IEnumerable<FinLedger> rows = Eng.FinLedgers;
        rows = _filter switch
        {
            Filter.ToDo    => rows.Where(r => !r.Mapped && (r.Signed != 0 || r.Py.GetValueOrDefault() != 0)),
            Filter.Grouped => rows.Where(r => r.Mapped),
            _              => rows
        };
        if (_search.Trim().Length > 0)
            rows = rows.Where(r => r.Name.Contains(_search.Trim(), StringComparison.OrdinalIgnoreCase));
        return rows.ToList();
    }

    private FrameworkElement Grid(List<FinLedger> rows)
    {
        if (rows.Count == 0)
            return Ui.Text(_filter == Filter.ToDo ? "Nothing left to group." : "No ledger matches.", "MutedText");

        // Columns: the name, with the client's own group as a tooltip when there is one; debit and
        // credit, each shown as a dash when zero; the prior year, shown as a dash when absent;
        // then the two editable combos.
        var cols = new List<Reg.Col<FinLedger>>
        {
            Reg.Flex<FinLedger>("Ledger", r =>
            {
                var text = Ui.Text(r.Name, 12);
                text.TextWrapping = TextWrapping.Wrap;
                text.ToolTip = r.Parent.Length > 0 ? "Client's group: " + r.Parent : null;
                return text;
            }, weight: 2),
            Reg.C<FinLedger>("Debit", 92, r => Reg.Computed(() => r.Debit != 0 ? r.Debit.ToString("N2") : "—")),
            Reg.C<FinLedger>("Credit", 92, r => Reg.Computed(() => r.Credit != 0 ? r.Credit.ToString("N2") : "—")),
            Reg.C<FinLedger>("Prior year", 92, r => Reg.Computed(() => r.Py is { } p ? p.ToString("N2") : "—", "muted")),
            Reg.Flex<FinLedger>("Major head", r => HeadCell(r), weight: 2),
            Reg.Flex<FinLedger>("Note line", r => LineCell(r), weight: 2)
        };

        return Reg.Build(rows, cols, Locked, null, "");
    }

    /// <summary>
    /// Offers a blank entry followed by every head in the pack, with the row's current head
    /// preselected.
    /// </summary>
    private FrameworkElement HeadCell(FinLedger row)
    {
        var heads = new List<string> { "" };
        heads.AddRange(Pack.Heads.Select(h => h.Name));

        var combo = Ui.Combo(heads, row.Head);
        combo.IsEnabled = !Locked;
        // A line belongs to one head, so changing the head clears the line and refills the
        // line list for the new head.
        combo.SelectionChanged += (_, _) =>
        {
            var chosen = combo.SelectedItem as string ?? "";
            // Choosing the head the row already has changes nothing and does not mark the document
            // dirty.
            if (chosen == row.Head)
                return;
            row.Head = chosen;
            row.Line = "";
            // Cfs is cleared along with the line, so after a head change both have to be chosen
            // again.
            row.Cfs = "";
            session.MarkDirty();

            // The line box in the same row, if it has been drawn, is refilled in place without
            // redrawing the page, so the new head's lines are offered at once.
            if (_lineBoxes.TryGetValue(row, out var box))
                FillLines(box, row);
        };
        return combo;
    }

    /// <summary>
    /// Links each ledger row to its note-line combo so the head combo can reach the line combo in
    /// the same row. Each time a row is drawn again, its entry is overwritten.
    /// </summary>
    private readonly Dictionary<FinLedger, ComboBox> _lineBoxes = new();

    private FrameworkElement LineCell(FinLedger row)
    {
        // Starts empty; FillLines supplies the items and the selection. It is registered in
        // _lineBoxes before being filled, so the head handler can find it.
        var combo = Ui.Combo(new List<string>(), null);
        combo.IsEnabled = !Locked;
        _lineBoxes[row] = combo;
        FillLines(combo, row);

        combo.SelectionChanged += (_, _) =>
        {
            var chosen = combo.SelectedItem as string ?? "";
            // A selection equal to the current line is ignored. That covers the blank selection
            // FillLines makes after a head change, so refilling does not mark the document dirty.
            if (chosen == row.Line)
                return;
            row.Line = chosen;
            session.MarkDirty();
        };
        return combo;
    }

    /// <summary>The note lines this head offers — its own, plus the one already chosen even if
    /// it has been taken off the head since (so nothing is lost by the list changing under it).</summary>
    private void FillLines(ComboBox combo, FinLedger row)
    {
        // Example: a head offering lines A and B, on a row holding C, gives the list blank, A, B,
        // C with C still selected. An unknown or blank head gives only the blank entry plus any
        // line already chosen.
        var lines = new List<string> { "" };
        if (Pack.ByName.TryGetValue(row.Head, out var head))
            lines.AddRange(head.Lines.Select(l => l.Name));
        if (row.Line.Length > 0 && !lines.Contains(row.Line))
            lines.Add(row.Line);

        combo.ItemsSource = lines;
        combo.SelectedItem = lines.Contains(row.Line) ? row.Line : "";
    }

    /// <summary>
    /// Has FinGrouping apply the earlier year's grouping, then reports how many ledgers it changed.
    /// The page is redrawn even when none changed.
    /// </summary>
    private void FillFromLastYear()
    {
        if (App.BlockedReadOnly("Filling the grouping", Host))
            return;
        int n = FinGrouping.ApplySuggestions(Doc, Eng, Pack);
        if (n > 0)
        {
            // Only with the rows it wrote — so an action that touched nothing writes nothing,
            // and the entry carries what was done.
            AuditTrail.Append(session.Doc, Eng.Id, "financials.grouping_suggested",
                $"{n} ledgers grouped from an earlier year", App.Prefs.Initials);
            session.MarkDirty();
        }
        Rebuild();
        MessageBox.Show(Host, n == 0
            ? "Nothing further could be matched against the earlier year — the remaining ledgers are new, or renamed past recognition."
            : $"{n} ledgers grouped the way they were in the earlier year, and their prior-year figures " +
              "brought across. Check them: a suggestion is an offer, not an answer.",
            "Grouping", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Writes the grouping workbook for the current ledgers. The lock does not disable this button;
    /// only the read-only check can stop it.
    /// </summary>
    private void ExportGrouping()
    {
        if (App.BlockedReadOnly("Saving the grouping sheet", Host))
            return;
        var dlg = new SaveFileDialog
        {
            Title = "Save the grouping workbook",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(FinModule.FileName(Doc, Eng, "Grouping"))
        };
        if (dlg.ShowDialog(Host) != true)
            return;

        Guard(() =>
        {
            FinGrouping.Export(Doc, Eng, FinModule.PackOf(Doc, Eng), dlg.FileName);
            Offer(dlg.FileName, "Grouping",
                "Fill in the Major Head and Note Line for every ledger with a balance — both are dropdowns, and the note-line list follows the head. Then use IMPORT EXCEL to bring it back. Do not change the amounts: an adjustment belongs in Out of Book Entries in the financials workbook, where it shows as an adjustment.");
        });
    }

    /// <summary>
    /// Reads a completed grouping workbook and applies it all or nothing. Any error aborts and
    /// lists the problems, warnings need an explicit Yes, and only then is the mapping applied,
    /// audited and marked dirty.
    /// </summary>
    private void ImportGrouping()
    {
        if (App.BlockedReadOnly("Importing the grouping", Host))
            return;
        var dlg = new OpenFileDialog { Title = "The completed grouping workbook", Filter = "Excel workbook (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(Host) != true)
            return;

        try
        {
            var result = FinGrouping.Import(Eng, FinModule.PackOf(Doc, Eng), dlg.FileName);
            var nl = Environment.NewLine;

            // Errors stop the import before ApplyMapping, so the engagement is untouched. At most
            // 20 are listed, so 23 errors show 20 bullets and then "…and 3 more."
            if (result.Errors.Count > 0)
            {
                MessageBox.Show(Host,
                    "Nothing was imported. Put these right in the workbook and import it again:" + nl + nl +
                    "• " + string.Join(nl + "• ", result.Errors.Take(20)) +
                    (result.Errors.Count > 20 ? $"{nl}{nl}…and {result.Errors.Count - 20} more." : ""),
                    "Grouping", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any answer other than Yes, including closing the box, abandons the import with
            // nothing applied.
            if (result.Warnings.Count > 0 &&
                MessageBox.Show(Host,
                    "The grouping can be taken, but look at these first:" + nl + nl +
                    "• " + string.Join(nl + "• ", result.Warnings.Take(20)) +
                    (result.Warnings.Count > 20 ? $"{nl}{nl}…and {result.Warnings.Count - 20} more." : "") +
                    nl + nl + "Take it anyway?",
                    "Grouping", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Reached only when there are no errors and the warnings are either absent or
            // accepted.
            FinModule.ApplyMapping(Eng, result.Mapping);
            AuditTrail.Append(session.Doc, Eng.Id, "financials.grouping_imported",
                Path.GetFileName(dlg.FileName), App.Prefs.Initials);
            session.MarkDirty();
            Rebuild();

            // Status is read after the mapping is applied, so the closing message counts what is
            // still to group.
            var state = FinModule.Status(Doc, Eng);
            MessageBox.Show(Host,
                state.ToDo == 0
                    ? "Grouping imported. Every ledger with a balance is grouped — the statements can be drawn up."
                    : $"Grouping imported. {state.ToDo} ledgers still to group.",
                "Grouping", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (FinancialsException ex)
        {
            MessageBox.Show(Host, ex.Message, "Grouping", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MessageBox.Show(Host, "Could not read that workbook: " + ex.Message,
                "Grouping", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // =========================================================== 3. draw up ==

    private FrameworkElement StepThree(FinModule.State state)
    {
        // Drawing up is enabled only when the status step is Ready. Otherwise the header shows how
        // many ledgers still need grouping.
        var body = new StackPanel();
        var ready = state.Step == FinModule.Step.Ready;

        body.Children.Add(StepHead(3, "Financial statements",
            ready ? "Ready to draw up" : $"{state.ToDo} ledgers still to group"));

        // The capital-accounts clause appears only for packs that have a capital schedule.
        body.Children.Add(Wrapped("A workbook in which every figure is a formula: the balance sheet, the statement of profit and loss, the cash flow statement, the notes, the Schedule III ratios" + (Pack.CapitalSchedule ? ", the partners' capital accounts" : "") + " and a Checks sheet that must read PASS throughout. Audit adjustments go in the Out of Book Entries sheet and flow through the whole workbook."));

        // The rounding choice is stored in FinMeta under "rounding" by its label. It falls back to
        // the first option when nothing is stored or the selection is cleared.
        var rounding = Ui.Combo(FinancialsWorkbook.Rounding.Select(r => r.Label),
            Eng.FinMeta.GetValueOrDefault("rounding", FinancialsWorkbook.Rounding[0].Label));
        rounding.Width = 190;
        rounding.IsEnabled = !Locked;
        rounding.SelectionChanged += (_, _) =>
        {
            Eng.FinMeta["rounding"] = rounding.SelectedItem as string
                ?? FinancialsWorkbook.Rounding[0].Label;
            session.MarkDirty();
        };

        var go = Ui.Button("DRAW UP THE STATEMENTS…", Generate, "PrimaryButton");
        // This button follows readiness, not the lock, so the workbook can still be regenerated
        // after issue. The rounding combo, which changes engagement data, does follow the lock.
        go.IsEnabled = ready;
        go.ToolTip = ready ? "Write the financial statements workbook"
            : "Every ledger with a balance has to be grouped first";

        var row = Ui.HStack(10, Ui.Text("Figures shown as:", 12, color: "muted"), rounding, go);
        row.Margin = new Thickness(0, 12, 0, 0);
        foreach (FrameworkElement child in row.Children)
            child.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(row);

        return Ui.Card(body);
    }

    /// <summary>
    /// Writes the statements workbook to a chosen path, then audits the save and marks the session
    /// dirty. It carries its own catches, the same as Guard's, so the audit entry sits on the
    /// success path.
    /// </summary>
    private void Generate()
    {
        if (App.BlockedReadOnly("Drawing up the statements", Host))
            return;
        var dlg = new SaveFileDialog
        {
            Title = "Save the financial statements",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(FinModule.FileName(Doc, Eng, "Financial Statements"))
        };
        if (dlg.ShowDialog(Host) != true)
            return;

        try
        {
            FinancialsWorkbook.Emit(Doc, Eng, FinModule.PackOf(Doc, Eng), dlg.FileName);

            // Only when the workbook actually wrote, so a refused save records nothing.
            AuditTrail.Append(session.Doc, Eng.Id, "financials.statements_drawn",
                Path.GetFileName(dlg.FileName), App.Prefs.Initials);
            // Marked dirty because an audit entry has just been added to the document.
            session.MarkDirty();

            Offer(dlg.FileName, "Financial Statements",
                "Look at the Checks sheet first: every row must read PASS. The basic details on the MS " +
                "sheet have been filled in from this engagement — the yellow cells are the ones left to " +
                "you. Attach the signed copy back on the Financials tab when it is issued.");
        }
        catch (FinancialsException ex)
        {
            MessageBox.Show(Host, ex.Message, "Financial Statements", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MessageBox.Show(Host, "Could not write the workbook: " + ex.Message,
                "Financial Statements", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ------------------------------------------------------------- layout bits

    private static FrameworkElement StepHead(int n, string title, string summary)
    {
        // Step number as a stamp on the left, summary docked right, title filling the middle. The
        // title is added last because a DockPanel's last child takes the remaining space.
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

        var stamp = Ui.Stamp(n.ToString(), "accent");
        DockPanel.SetDock(stamp, Dock.Left);
        stamp.Margin = new Thickness(0, 0, 10, 0);
        line.Children.Add(stamp);

        var summ = Ui.Text(summary, 11, color: "muted");
        DockPanel.SetDock(summ, Dock.Right);
        summ.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(summ);

        var head = Ui.Display(title, 15, true);
        head.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(head);

        return line;
    }

    /// <summary>
    /// A wrapping 12-point paragraph with a small top margin, coloured by theme key, "text" by
    /// default.
    /// </summary>
    private static TextBlock Wrapped(string text, string colorKey = "text")
    {
        var block = Ui.Text(text, 12, color: colorKey);
        block.TextWrapping = TextWrapping.Wrap;
        block.Margin = new Thickness(0, 2, 0, 0);
        return block;
    }

    /// <summary>
    /// Removes every character that is invalid in a file name by splitting on them and joining the
    /// pieces, so "A/B: C" becomes "AB C".
    /// </summary>
    private static string Clean(string name) =>
        string.Concat(name.Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Runs a file-writing action. FinancialsException messages are shown as warnings, and any
    /// other exception is logged before it is reported. The titles are fixed to Financial
    /// Statements whichever step calls it.
    /// </summary>
    private void Guard(Action act)
    {
        try
        {
            act();
        }
        catch (FinancialsException ex)
        {
            MessageBox.Show(Host, ex.Message, "Financial Statements", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MessageBox.Show(Host, "Could not write the workbook: " + ex.Message,
                "Financial Statements", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Confirms where a file was saved, with an optional note, and asks whether to open it.
    /// </summary>
    private void Offer(string path, string title, string? note = null)
    {
        var nl = Environment.NewLine;
        // On Yes, the file opens with its associated application. UseShellExecute must be true for
        // a document path to open that way and not be run as a program, and on current .NET it
        // defaults to false.
        if (MessageBox.Show(Host, "Saved to:" + nl + nl + path + (note == null ? "" : nl + nl + note) +
                nl + nl + "Open it now?",
                title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
