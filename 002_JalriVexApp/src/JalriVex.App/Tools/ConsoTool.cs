/*
 * Reads caret-delimited conso files on a background task, keeps the result as a map from record
 * type to table, and shows an overview tab plus one tab per record type, where rows can be
 * searched, sorted and exported to an .xlsx workbook. Dropping files, picking files or picking a
 * folder all end in Ingest, which marks the tool busy, rebuilds the page, reads, then swaps in the
 * new tables and rebuilds again on the UI context. Opening a record tab rebuilds the search box,
 * column picker, list and count label, and Refresh reads all four together with the remembered
 * sort. The rows Refresh last put on screen are kept so that exporting the current view writes
 * exactly those rows.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using JalriVex.Core.Conso;
using WpfComboBox = System.Windows.Controls.ComboBox;

namespace JalriVex.App.Tools;

// THE CONSO READER.
//
// A conso file from TRACES is caret-delimited text. This reads them — each file, or a whole
// year's folder — groups what it finds by record type, and lets the auditor search and sort
// the records and take them away as a workbook.

public sealed class ConsoTool
{
    private readonly ToolHost _host;
    private readonly DockPanel _page;
    /// <summary>
    /// Record type to its table, replaced whole by each successful read and left as it was when a
    /// read fails.
    /// </summary>
    private Dictionary<string, ConsoTable> _tables = new();
    /// <summary>
    /// _source is the first file's name without extension, used to name the workbook when there is
    /// no client name; _status is the line shown under the pick buttons.
    /// </summary>
    private string _source = "", _status = "";
    /// <summary>
    /// True while a read is running: it disables the pick buttons and makes Ingest ignore further
    /// files.
    /// </summary>
    private bool _busy;

    // The browser, rebuilt when a new record type or a year's worth arrives.
    private WpfComboBox? _column;
    private TextBox? _search;
    private ListView? _list;
    private TextBlock? _count;
    /// <summary>
    /// Key of the record type on screen; empty means the overview, and Current looks the table up
    /// by it.
    /// </summary>
    private string _rec = "";
    /// <summary>
    /// Header text of the sort column, or empty for the order the reader produced; cleared whenever
    /// columns are rebuilt or new files arrive.
    /// </summary>
    private string _sortCol = "";
    private bool _sortDesc;
    /// <summary>
    /// Rows as last filtered and sorted by Refresh; Export writes these for the current view.
    /// </summary>
    private List<object[]> _rows = new();
    /// <summary>
    /// Always index 0 of the column picker, so header i sits at index i + 1.
    /// </summary>
    private const string AllColumns = "All columns";

    public ConsoTool(ToolHost host)
    {
        _host = host;
        _page = new DockPanel();
    }

    public FrameworkElement Build()
    {
        // Filling _page before wrapping it means the tab page opens with the pick card already in
        // place.
        Render();

        var body = Ui.TabPage("TDS/TCS Conso Reader", null, _page, scroll: false);
        body.AllowDrop = true;
        body.Drop += (_, e) =>
        {
            // Dropped paths, files and folders alike, go through the same ConsoFile.Expand call
            // the folder picker uses before being read.
            if (e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] dropped)
                Ingest(ConsoFile.Expand(dropped));
        };
        body.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            // Marking the event handled keeps the Copy or None effect set here from being
            // overridden.
            e.Handled = true;
        };
        return body;
    }

    // -------------------------------------------------------------------- rebuild

    private void Rebuild()
    {
        // Render only appends children, so without this clear every rebuild would stack a second
        // copy of the page.
        _page.Children.Clear();
        Render();
    }

    private void Render()
    {
        var cube = BringThemIn();
        DockPanel.SetDock(cube, Dock.Top);
        _page.Children.Add(cube);

        // With nothing read there is only the pick card and an empty panel, which the DockPanel
        // stretches as its last child.
        if (_tables.Count == 0)
        {
            _page.Children.Add(new StackPanel());
            return;
        }

        // Overview first, then each record type with its row count.
        var items = new List<(string Key, string Label)> { ("overview", "OVERVIEW") };
        // Ordinal order keeps the tabs stable between reads; a table of 1234 rows is labelled with
        // its key and "(1,234)" in the current culture.
        foreach (var key in _tables.Keys.OrderBy(k => k, StringComparer.Ordinal))
            items.Add((key, $"{key}  ({_tables[key].Rows.Count:N0})"));

        // The last record tab is reopened if it still exists; after a fresh read _rec is empty, so
        // the overview is selected.
        var tabs = Ui.TabStrip(items, Page, _tables.ContainsKey(_rec) ? _rec : "overview");
        tabs.Margin = new(0, 6, 0, 0);
        _page.Children.Add(tabs);
    }

    private FrameworkElement Page(string key)
    {
        if (key == "overview") return ConsoOverview.Build(_tables);
        // _rec must be set before Records runs, because Refresh finds the table through Current.
        _rec = key;
        return Records(_tables[key]);
    }

    // ---------------------------------------------------------------- one record

    private FrameworkElement Records(ConsoTable t)
    {
        var panel = new DockPanel();

        var tools = Bar(t);
        DockPanel.SetDock(tools, Dock.Top);
        panel.Children.Add(tools);

        _count = Ui.Text("", 11, true, "accent");
        _count.Margin = new(2, 8, 0, 4);
        DockPanel.SetDock(_count, Dock.Top);
        panel.Children.Add(_count);

        // Table must run before Columns: Columns returns early when no list exists and otherwise
        // would give the new columns to the list from the previous tab.
        panel.Children.Add(Table());
        Columns(t);
        return panel;
    }

    // -------------------------------------------------------------- bring them in

    private FrameworkElement BringThemIn()
    {
        var files = Ui.Button("CHOOSE FILES…", ChooseFiles, "PrimaryButton");
        var folder = Ui.Button("CHOOSE FOLDER…", ChooseFolder, "FlatButton");
        foreach (var b in new[] { files, folder })
        {
            b.FontSize = 11;
            // The card is rebuilt on every Rebuild, so the buttons pick up the current _busy value
            // each time.
            b.IsEnabled = !_busy;
        }

        var help = Ui.Text(
            "Drop the conso files TRACES issued — a quarter each, or the whole year's folder. They are the .txt (or .tds) files inside the download.",
            12,
            false,
            "text"
        );
        help.TextWrapping = TextWrapping.Wrap;

        var rows = new List<UIElement>
        {
            help,
            Ui.HStack(8, files, folder),
        };
        if (_status.Length > 0)
        {
            var status = Ui.Text(_status, 11, false, "muted");
            status.TextWrapping = TextWrapping.Wrap;
            rows.Add(status);
        }

        var head = Ui.SectionHead("Bring the conso files in", "accent");
        head.Margin = new(0, 0, 0, 10);
        return Ui.VStack(0, head, Ui.Card(Ui.VStack(8, rows.ToArray())));
    }

    private void ChooseFiles()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Conso files",
            Filter = "Conso files (*.txt;*.tds)|*.txt;*.tds|All files (*.*)|*.*",
            Multiselect = true,
        };
        // ShowDialog returns a nullable bool; only an explicit true continues, so a cancelled
        // dialog reads nothing.
        if (dlg.ShowDialog(Window.GetWindow(_page)) == true)
            Ingest(dlg.FileNames.ToList());
    }

    private void ChooseFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Folder of conso files" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) == true)
            Ingest(ConsoFile.Expand([dlg.FolderName]));
    }

    private void Ingest(List<string> paths)
    {
        // A second batch arriving mid-read, or an empty expansion of a folder, is ignored.
        if (_busy || paths.Count == 0)
            return;

        _busy = true;
        _status = $"Reading {paths.Count} file{(paths.Count == 1 ? "" : "s")}…";
        _source = System.IO.Path.GetFileNameWithoutExtension(paths[0]);
        // Rebuilding here shows the reading message and disables the buttons before the background
        // work starts.
        Rebuild();

        // ConsoFile.Read is handed this list and its count afterwards is taken as the files not
        // read.
        var skipped = new List<string>();
        Task.Run(() => ConsoFile.Read(paths, skipped))
            .ContinueWith(
                t =>
                {
                    // The continuation runs on the synchronization context captured when Ingest
                    // was called, so it can change fields and controls directly.
                    _busy = false;
                    if (t.IsFaulted)
                    {
                        _status =
                            "Could not read those files: " + (t.Exception?.GetBaseException().Message ?? "unknown error");
                    }
                    else
                    {
                        _tables = t.Result;
                        // The old sort column may not exist in the new tables, so sorting starts
                        // over.
                        _sortCol = "";

                        // Land on the overview.
                        _rec = "";

                        // For example 5 paths with 1 skipped gives "4 files read — … across 3
                        // record types.", then the skipped note.
                        var read = paths.Count - skipped.Count;
                        var total = _tables.Values.Sum(v => v.Rows.Count);
                        _status = _tables.Count == 0
                            ? $"{paths.Count} file{(paths.Count == 1 ? "" : "s")} read, and there was no "
                                + "conso record in them. A conso file is caret-delimited text — this is something else."
                            : $"{read} file{(read == 1 ? "" : "s")} read "
                                + $"— {total:N0} record{(total == 1 ? "" : "s")} across {_tables.Count} "
                                + $"record type{(_tables.Count == 1 ? "" : "s")}.";

                        // At most three skipped names are listed; with 5 skipped the note ends ";
                        // and 2 more".
                        if (skipped.Count > 0)
                            _status +=
                                $"   ·   {skipped.Count} file{(skipped.Count == 1 ? "" : "s")} could not be "
                                + $"read and {(skipped.Count == 1 ? "is" : "are")} not in this: "
                                + string.Join("; ", skipped.Take(3))
                                + (skipped.Count > 3 ? $"; and {skipped.Count - 3} more" : "");
                    }

                    Rebuild();
                },
                TaskScheduler.FromCurrentSynchronizationContext()
            );
    }

    // -------------------------------------------------------------------- browse

    private FrameworkElement Bar(ConsoTable t)
    {
        // Bar runs on each record tab's build, so these fields always point at the controls of the
        // tab on screen.
        _search = Ui.Input();
        _search.MinWidth = 220;
        _search.TextChanged += (_, _) => Refresh();

        // The picker lists the table's own headers, so its indexes line up with row positions
        // after subtracting one.
        _column = Ui.Combo([AllColumns, .. t.Headers]);
        _column.SelectedIndex = 0;
        _column.MinWidth = 200;
        _column.SelectionChanged += OnColumnChanged;

        var clear = Ui.Button(
            "CLEAR",
            () =>
            {
                // Each reset fires its own change event and so its own Refresh; nothing further is
                // needed here.
                _search.Text = "";
                _column.SelectedIndex = 0;
            },
            "FlatButton"
        );
        clear.FontSize = 11;

        var bar = Ui.HStack(
            8,
            Ui.Text(t.Label.ToUpperInvariant(), 10, true, "muted"),
            Ui.Text("SEARCH", 10, true, "muted"),
            _search,
            Ui.Text("IN", 10, true, "muted"),
            _column,
            clear
        );
        foreach (var el in bar.Children.OfType<FrameworkElement>())
            el.VerticalAlignment = VerticalAlignment.Center;

        var exportView = Ui.Button("EXPORT THIS VIEW…", () => Export(true), "PrimaryButton");
        var exportAll = Ui.Button("EXPORT ALL…", () => Export(false), "FlatButton");
        foreach (var b in new[] { exportView, exportAll })
        {
            b.FontSize = 11;
            // When App.ReadOnly is set both exports are disabled and carry the licence tooltip
            // instead.
            b.IsEnabled = !App.ReadOnly;
            if (App.ReadOnly)
                b.ToolTip = "The licence has expired — nothing can be exported";
        }

        // ??= keeps the read-only tooltip when one was set above.
        exportAll.ToolTip ??= "Every record type, every row, one sheet each, with the two Form 3CD tables";
        exportView.ToolTip ??= "The record type and the rows on screen, exactly as filtered";

        // Docked right and added before the bar, so the search bar takes the remaining width.
        var actions = Ui.HStack(8, exportAll, exportView);
        actions.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(actions, Dock.Right);

        var row = new DockPanel { Margin = new(0, 14, 0, 0) };
        row.Children.Add(actions);
        row.Children.Add(bar);
        return Ui.Card(row, 12);
    }

    /// <summary>
    /// Null on the overview or when the remembered record type is no longer among the tables.
    /// </summary>
    private ConsoTable? Current => _tables.GetValueOrDefault(_rec);

    /// <summary>
    /// One column per field, named the way TRACES names it, columns sized to their headers.
    /// </summary>
    private void Columns(ConsoTable t)
    {
        if (_list is null)
            return;
        _sortCol = "";

        var grid = new GridView();
        for (var i = 0; i < t.Headers.Length; i++)
        {
            // Each row is an object array, so the binding path "[i]" reads cell i and CellText
            // formats it by that column's kind.
            grid.Columns.Add(
                new GridViewColumn
                {
                    Header = t.Headers[i],
                    DisplayMemberBinding = new Binding($"[{i}]")
                    {
                        Converter = new CellText(t.Kinds[i]),
                    },

                    // By the header, not the data — measuring every row of a thousand-row
                    // table on every filter change is what makes the screen lag.
                    Width = Math.Clamp(t.Headers[i].Length * 7.5 + 26, 90, 300),
                }
            );
        }

        _list.View = grid;
        // Refresh fills the new grid and also shows the count for the tab just opened.
        Refresh();
    }

    private void OnColumnChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    /// <summary>
    /// Display-bound, one converter per column, carrying that column's kind. The source stays
    /// whatever the reader found — a number, a date — so sorting orders the amounts as
    /// amounts, not as text.
    /// </summary>
    private sealed class CellText(Fld kind) : IValueConverter
    {
        /// <summary>
        /// Formats with the same Show the search uses, so what matches is exactly what is
        /// displayed.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            Show(value, kind);

        /// <summary>
        /// The list only displays cells, so nothing is ever converted back.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    private FrameworkElement Table()
    {
        _list = new ListView
        {
            FontSize = Ui.Fs(11),
            BorderThickness = new(1),
            Margin = new(0, 0, 0, 4),
        };
        _list.SetResourceReference(Control.BackgroundProperty, "C.panel");
        _list.SetResourceReference(Control.ForegroundProperty, "C.text");
        _list.SetResourceReference(Control.BorderBrushProperty, "C.border");
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Auto);
        // Column headers are buttons, so their clicks bubble up to the list as
        // ButtonBase.ClickEvent and reach OnHeaderClick.
        _list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        return _list;
    }

    /// <summary>
    /// Applies the search and the column pick, then the sort, which is remembered by column
    /// name.
    /// </summary>
    private void Refresh()
    {
        // Returns on the overview or before the record tab's controls have been built.
        if (Current is not { } t || _list is null || _count is null)
            return;

        var shown = Filter(t);
        if (_sortCol.Length > 0)
        {
            // The sort is looked up by header name; if this table has no such column, rows stay in
            // reader order.
            var i = Array.IndexOf(t.Headers, _sortCol);
            if (i >= 0)
            {
                // Sorting compares the (Group, Num, Str) tuples from SortKey, so numbers and dates
                // come first, then text, then blanks; descending reverses the whole order, blanks
                // included.
                shown = (_sortDesc
                        ? shown.OrderByDescending(r => SortKey(r[i]))
                        : shown.OrderBy(r => SortKey(r[i]))
                ).ToList();
            }
        }

        _rows = shown;
        _list.ItemsSource = shown;

        // The flag compares counts only, so a search that matches every row is not marked
        // filtered.
        var filtered = shown.Count != t.Rows.Count;
        _count.Text =
            $"{t.Label} — {shown.Count:N0} of {t.Rows.Count:N0} row{(t.Rows.Count == 1 ? "" : "s")}"
            + (filtered ? "   (filtered)" : "");
    }

    private List<object[]> Filter(ConsoTable t)
    {
        // An empty or all-space search returns the table's own row list without copying.
        var q = _search?.Text.Trim() ?? "";
        if (q.Length == 0)
            return t.Rows;

        // SelectedIndex 0 gives -1 and searches every cell; an index past the headers also falls
        // back to every cell.
        var pick = (_column?.SelectedIndex ?? 0) - 1; // 0 = all columns
        return
        [
            .. t.Rows.Where(r =>
                pick < 0 || pick >= t.Headers.Length
                    ? r.Where((v, i) => Show(v, t.Kinds[i]).Contains(q, StringComparison.OrdinalIgnoreCase)).Any()
                    : Show(r[pick], t.Kinds[pick]).Contains(q, StringComparison.OrdinalIgnoreCase)
            ),
        ];
    }

    /// <summary>
    /// How the screen reads a cell: dates as dd-MM-yyyy, amounts with two decimals, other
    /// numbers as they are.
    /// </summary>
    private static string Show(object? v, Fld kind) =>
        v switch
        {
            null => "",
            DateTime d => d.ToString("dd-MM-yyyy"),
            double f => kind == Fld.Money ? f.ToString("N2") : f.ToString(CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };

    /// <summary>
    /// A key the comparer can order by: dates, amounts and whole numbers as themselves, so 10
    /// does not sort in between 1 and 2; blanks last when ascending. The wanted direction is
    /// applied around all three, not folded into the keys — negating an amount is not a
    /// reversal when the amounts are negative.
    /// </summary>
    private static (int Group, double Num, string Str) SortKey(object? v) =>
        v switch
        {
            null => (2, 0, ""),
            DateTime d => (0, d.ToOADate(), ""),
            double f => (0, f, ""),
            long l => (0, l, ""),
            _ => (1, 0, v.ToString()!.ToLowerInvariant()),
        };

    // --------------------------------------------------------------------- save

    /// <summary>
    /// Either the record type on screen with the rows as filtered, or every record type, one
    /// sheet each.
    /// </summary>
    private void Export(bool thisViewOnly)
    {
        // Export only works from a record tab; on the overview Current is null and nothing
        // happens.
        if (Current is not { } t)
            return;

        var who = _host.ClientName;
        // The file is named after the client if one is set, else the first file read, else
        // "Conso".
        if (who.Length == 0)
            who = _source.Length > 0 ? _source : "Conso";
        var what = thisViewOnly ? t.Record + " filtered" : "all fields";

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(who) + " - Conso (" + what + ").xlsx",
        };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true)
            return;

        try
        {
            // The rows as they stand on screen.
            var rows = _rows;
            if (thisViewOnly)
                ConsoFile.Save(new Dictionary<string, ConsoTable> { [t.Record] = t }, dlg.FileName, _ => rows);
            else
                ConsoFile.Save(_tables, dlg.FileName);
            if (
                MessageBox.Show(
                    Window.GetWindow(_page),
                    $"Saved to:{Environment.NewLine}{Environment.NewLine}{dlg.FileName}{Environment.NewLine}{Environment.NewLine}"
                        + "Open it now?",
                    "TDS/TCS Conso Reader",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                ) == MessageBoxResult.Yes
            )
            {
                // UseShellExecute opens the workbook with whatever program the system associates
                // with .xlsx.
                Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
            }
        }
        catch (IOException ex)
        {
            MessageBox.Show(
                Window.GetWindow(_page),
                $"Could not write the workbook — {System.IO.Path.GetFileName(dlg.FileName)} "
                    + $"may be open in Excel.\n\n{ex.Message}",
                "TDS/TCS Conso Reader",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Window.GetWindow(_page),
                "Could not write the workbook: " + ex.Message,
                "TDS/TCS Conso Reader",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
    }

    private static string Clean(string s)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        // Characters not allowed in file names are dropped, not replaced, so "A/B" becomes "AB".
        return new(s.Where(c => !invalid.Contains(c)).ToArray());
    }

    // ------------------------------------------------------------------ sorting

    /// <summary>
    /// Column headers sort the screen: the first click ascends, the second descends, and a
    /// click on a different column ascends again.
    /// </summary>
    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        // Clicks from other buttons inside the list, or on a header with no text, are ignored.
        var col = (e.OriginalSource as GridViewColumnHeader)?.Content as string;
        if (string.IsNullOrEmpty(col))
            return;

        // Same column while ascending turns descending; same column while descending, or any other
        // column, turns ascending.
        _sortDesc = col == _sortCol && !_sortDesc;
        _sortCol = col;
        Refresh();
    }
}
