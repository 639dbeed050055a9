using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalriVex.App.Services;
using JalriVex.App.Tabs;
using JalriVex.Core;
using JalriVex.Core.Financials;
using JalriVex.Core.Sampling;
using JalriVex.Core.Scrutiny;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDataFormats = System.Windows.DataFormats;
using WpfMessageBox = System.Windows.MessageBox;
using WpfRectangle = System.Windows.Shapes.Rectangle;

namespace JalriVex.App.Tools;

/// <summary>
/// DRAW A STATISTICAL SAMPLE.
///
/// Takes the population of a sheet — a voucher register, a ledger, a list of
/// bills — selects the items to be tested, and shows that they resemble the
/// population they came from on the mean, the median and the standard
/// deviation, each against its own tolerance.
/// </summary>
public sealed class SamplingTool
{
    ToolHost _host;
    DockPanel _root = new();

    List<SampleItem> _pop = new();
    List<string> _extraHeaders = new();
    string _from = ""; string _what = "";
    /// <summary>
    /// The number of rows whose amount could not be read, for the population now held.
    /// </summary>
    int _unreadable;

    /// <summary>
    /// What was found in each line tested — an amount, in rupees — keyed by the
    /// item's own line. SA 530.14-.15 require the misstatements found in a
    /// sample to be <i>projected</i> to the population; a line that was examined
    /// and found correct is simply not entered.
    /// </summary>
    readonly Dictionary<int, double> _errors = new();
    /// <summary>
    /// Created once and kept, so the typed figure outlives re-renders.
    /// </summary>
    TextBox _tolerableBox;
    readonly Border _projection = new();

    // The source being read. Either a sheet awaiting its columns, or a population
    // already read off it. The two are kept separate so the columns can be
    // changed and the draw run again without reading the file a second time.
    List<List<string>> _sheet;
    List<string> _headers = new();
    string _sheetPath = "";
    int _headerRow;
    /// <summary>
    /// -1 means no column chosen.
    /// </summary>
    int _amountCol = -1, _refCol = -1;
    bool _daybookAvailable;

    /// <summary>
    /// The method picker is built from this array in order, and SelectedIndex is read back into it.
    /// Every Method the options can hold must appear here, or First at the picker throws.
    /// </summary>
    static readonly (Method M, string Label)[] Methods =
    {
        (Method.SimpleRandom,  "Simple random"),
        (Method.MonetaryUnit,  "Monetary-unit (by value)"),
        (Method.Stratified,    "Stratified by amount"),
    };

    readonly SamplingOptions _opt = new();
    SampleRun _run;

    TextBox _who, _fy;              // the client, when there is no engagement behind this window

    string _status = "", _focus = "";
    /// <summary>
    /// The generation counter for draws, incremented on each one.
    /// </summary>
    int _drawing;
    bool _searching;

    public SamplingTool(ToolHost host) { _host = host; }

    public FrameworkElement Build()
    {
        // A fresh seed for each time the window is opened. Once a seed has been
        // typed, the selection follows it: the same sheet with the same seed
        // selects the same items.
        _opt.Seed = NewSeed();
        PrefillThreshold();

        _root = new DockPanel { Margin = new Thickness(26, 18, 28, 16), AllowDrop = true };

        // A whole sheet can be dropped anywhere on the window.
        _root.Drop += (_, e) =>
        {
            // Only the first of several dropped files is read.
            if (e.Data.GetData(WpfDataFormats.FileDrop) is string[] paths && paths.Length > 0) ReadWorkbook(paths[0]);
        };
        _root.DragOver += (_, e) =>
        {
            // Only file drops show the copy cursor; anything else is refused.
            e.Effects = e.Data.GetDataPresent(WpfDataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };

        Render();
        return _root;
    }

    void Rebuild() => Render();

    /// <summary>A seed the operator did not choose, so nobody draws the same sample twice by accident.</summary>
    static int NewSeed() => new Random().Next(1_000_000, 10_000_000);

    // ---------------------------------------------------------------- rendering

    void Render()
    {
        _root.Children.Clear();

        Top(Heading());
        Top(SourceLine());

        // A sheet has been read but its columns are not yet named — show the
        // shape of the page and ask.
        if (_sheet != null) { _root.Children.Add(Ui.Scroll(ColumnPicker())); return; }

        // Nothing read yet — the page asks.
        if (_pop.Count == 0)
        {
            _root.Children.Add(DropZone());
            return;
        }

        // Drawing, possibly for seconds. Say so.
        if (_searching) Top(Searching());

        // With no run yet, there is nothing to show but the heading, the source line and any
        // progress line.
        if (_run == null)
        {
            // While drawing, or after a failed draw, an empty panel takes the fill position.
            _root.Children.Add(new StackPanel());
            return;
        }

        // The footer is docked before the body is added. The body, as the last child, fills the
        // space left between the heading and the footer.
        Bottom(Foot(_run));
        _root.Children.Add(Body(_run));
    }

    // --------------------------------------------------------------- heading

    /// <summary>Docks an element to the top of the page, above the scrolling area.</summary>
    void Top(UIElement e) { DockPanel.SetDock(e, Dock.Top); _root.Children.Add(e); }

    /// <summary>Docks an element to the bottom of the page — the action strip.</summary>
    void Bottom(UIElement e) { DockPanel.SetDock(e, Dock.Bottom); _root.Children.Add(e); }

    FrameworkElement Body(SampleRun run)
    {
        // Three columns: the inputs and notes, a hairline, and the result.
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(376) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        body.ColumnDefinitions.Add(new ColumnDefinition());

        var stack = Ui.VStack(0, Controls());
        // Notes describe a drawn sample, so a refused run shows the controls alone.
        if (run.Problem == null) stack.Children.Add(Notes(run));
        var left = Ui.Scroll(stack);
        left.Margin = new Thickness(0, 16, 22, 0);
        Grid.SetColumn(left, 0);

        // A hairline, not a border: the two columns read as halves of one page.
        var divider = new Border { Width = 1, Margin = new Thickness(0, 16, 0, 0) };
        divider.SetResourceReference(Border.BackgroundProperty, "C.border");
        Grid.SetColumn(divider, 1);

        FrameworkElement right = run.Problem != null ? Refused(run.Problem) : Result(run);
        right.Margin = new Thickness(22, 16, 0, 0);
        Grid.SetColumn(right, 2);

        body.Children.Add(left); body.Children.Add(divider); body.Children.Add(right);
        return body;
    }

    FrameworkElement Result(SampleRun run)
    {
        var page = new DockPanel();

        // The verdict and the panel are pinned to the top and the table is left
        // to scroll.
        void Fix(UIElement e) { DockPanel.SetDock(e, Dock.Top); page.Children.Add(e); }

        Fix(Verdict(run));
        Fix(Panel(run));        // the comparison the whole thing is judged by — three statistics and three verdicts
        Fix(CoverageStrip(run));
        Fix(ProjectionSection(run));
        int n = run.KeyItems.Count + run.Sample.Count;

        var listed = Ui.SectionHead(n == 1 ? "The item selected" : $"The {n:N0} items selected", "accent");
        listed.Margin = new Thickness(0, 22, 0, 8);
        Fix(listed);
        // The total is of signed amounts, while the coverage strip works in absolute values.
        // Credits reduce this figure but add to coverage.
        var total = Ui.Text($"Selected   {run.KeyItems.Concat(run.Sample).Sum(i => i.Amount):N2}", 12.5, true, "text");
        total.FontFamily = Ui.Mono;
        total.Margin = new Thickness(34, 8, 0, 0);
        // The total is docked to the bottom before the listing is added, so the listing takes the
        // remaining height and scrolls.
        DockPanel.SetDock(total, Dock.Bottom);
        page.Children.Add(total);
        page.Children.Add(Ui.Scroll(Listing(run)));
        return page;
    }


    // ----------------------------------------------------------------- heading

    FrameworkElement Heading()
    {
        var title = Ui.Display("Statistical sample", 22, true, "text");
        title.VerticalAlignment = VerticalAlignment.Bottom;

        UIElement who;
        if (_host.InEngagement)
        {
            // Read-only orientation: the client, the audit and the year.
            var ctx = Ui.Text(
                $"{_host.ClientName}   ·   {_host.Eng.Profile.AuditType}   ·   " +
                $"FY {_host.Eng.FinancialYear}",
                12.5, false, "muted");
            ctx.VerticalAlignment = VerticalAlignment.Bottom;
            ctx.Margin = new Thickness(16, 0, 0, 3);
            who = ctx;
        }
        else
        {
            // Kept across re-renders, so the client and year typed here are not lost.
            _who ??= Ui.Input(_host.ClientName);
            _who.Width = 210;
            _who.ToolTip = "The client this sample is for — it goes on the workbook";
            _fy ??= Ui.Input("");
            _fy.Width = 84;
            _fy.ToolTip = "e.g. 2025-26";   // on the field, not the heading
            var row = Ui.HStack(6, Label("for"), Ui.Detach(_who), Label("· FY"), Ui.Detach(_fy));
            row.VerticalAlignment = VerticalAlignment.Bottom;
            row.Margin = new Thickness(18, 0, 0, 0);
            who = row;
        }

        // Mono: a stamp is a date and a name — fixed-width figures.
        var stamp = Ui.Text(StampLines(), 11, false, "muted");
        stamp.FontFamily = Ui.Mono;
        stamp.TextAlignment = TextAlignment.Right;
        stamp.VerticalAlignment = VerticalAlignment.Bottom;
        stamp.Margin = new Thickness(20, 0, 0, 3);

        var bar = new DockPanel();
        DockPanel.SetDock(stamp, Dock.Right); bar.Children.Add(stamp);
        DockPanel.SetDock(title, Dock.Left); bar.Children.Add(title);
        bar.Children.Add(who);

        var rule = new Border { Height = 2, Margin = new Thickness(0, 9, 0, 0) };
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        return Ui.VStack(0, bar, rule);
    }

    /// <summary>The last sample kept on this file, from the audit trail — or a note that nothing is kept without an engagement.</summary>
    string StampLines()
    {
        if (!_host.InEngagement) return "No client file open" + Environment.NewLine + "Nothing here is kept";

        var filed = _host.Session.Doc.Trail
            .Where(e => e.EngId == _host.Eng.Id && e.What == "sampling.filed")
            .OrderBy(e => e.At).ToList();
        if (filed.Count == 0) return "Not yet kept in this file";

        var last = filed[^1];
        // A date that does not parse is shown as it was stored.
        var when = DateTime.TryParse(last.At, out var t) ? t.ToString("dd MMM yyyy") : last.At;
        return $"Kept {when}" + (last.Who.Length > 0 ? $" · {last.Who}" : "") +
               (filed.Count > 1 ? Environment.NewLine + $"{filed.Count - 1} earlier sample(s) on the trail" : "");
    }

    // -------------------------------------------------------------- the sheet

    FrameworkElement SourceLine()
    {
        // A problem, when there is one, is worded where the source would be.
        var line = Ui.Text(_status.Length > 0 ? _status : _from.Length > 0 ? _from : "Drop an Excel sheet anywhere on this window, or choose one.",
            12.5, false, _status.Length > 0 ? "danger" : "text");
        line.TextWrapping = TextWrapping.Wrap;
        line.VerticalAlignment = VerticalAlignment.Center;

        var actions = new List<UIElement> { Ui.Button(_pop.Count == 0 ? "CHOOSE A SHEET…" : "CHOOSE ANOTHER…", ChooseWorkbook, _pop.Count == 0 ? "PrimaryButton" : "GhostButton") };
        // Only when the daybook read succeeded and no sheet is waiting for its columns.
        if (_daybookAvailable && _sheet == null)
            actions.Add(Ui.Button("READ THE ROWS INSTEAD", () => PickColumns(_sheetPath), "GhostButton"));
        if (_pop.Count > 0 || _sheet != null)
            actions.Add(Ui.Button("START AGAIN", StartAgain, "GhostButton"));
        foreach (var b in actions.OfType<Button>()) b.FontSize = Ui.Fs(10.5);

        var bar = new DockPanel();
        var buttons = Ui.HStack(2, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(line);
        return Ui.VStack(0, new Border { Child = bar, Padding = new Thickness(0, 7, 0, 7) },
            Ui.Rule("border", 0, 0));
    }

    /// <summary>The page when no population has been read yet.</summary>
    static FrameworkElement DropZone()
    {
        // A dashed, centred square the sheet can be dropped on.
        var frame = new WpfRectangle { StrokeThickness = 1.2, StrokeDashArray = new System.Windows.Media.DoubleCollection { 5, 4 } };
        frame.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "C.border");

        var big = Ui.Display("Drop the sheet here", 19, true, "muted");
        big.TextAlignment = TextAlignment.Center;
        var sub = Ui.Text("A voucher register, a ledger, a list of bills — any workbook with an amount column. A daybook " +
                          "export is read voucher by voucher; anything else asks which column is which.", 12.5, false, "muted");
        sub.TextAlignment = TextAlignment.Center;
        sub.MaxWidth = 520;

        var foot = Ui.Text("Selects the items to be tested and shows that they resemble the population they came " +
                 "from — the mean, the median and the standard deviation side by side, the way the firm's own " +
                 "sampling sheet does. The selection is reproducible from the seed it records, so the working " +
                 "paper can say how the sample was drawn and be checked on it.", 11.5, false, "muted");
        foot.TextAlignment = TextAlignment.Center;
        foot.MaxWidth = 520;

        var note = Ui.VStack(12, big, sub, foot);
        note.HorizontalAlignment = HorizontalAlignment.Center;
        note.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid { Margin = new Thickness(0, 26, 0, 26) };
        grid.Children.Add(frame);
        grid.Children.Add(note);
        return grid;
    }

    void StartAgain()
    {
        _pop = new List<SampleItem>();
        _extraHeaders = new List<string>();
        _sheet = null; _run = null;
        _from = ""; _what = ""; _status = ""; _unreadable = 0; _daybookAvailable = false;
        _sheetPath = "";
        Rebuild();
    }

    void ChooseWorkbook()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "The population", Filter = "Excel workbook (*.xlsx)|*.xlsx" };
        if (!dialog.ShowDialog(Window.GetWindow(_root)).GetValueOrDefault()) return;
        ReadWorkbook(dialog.FileName);
    }

    /// <summary>
    /// Reads the sheet. A daybook export is read voucher by voucher, since the
    /// unit of a voucher register is the voucher, not the row. Anything else is
    /// put before the auditor with its columns offered, and is read off the one
    /// they choose.
    /// </summary>
    void ReadWorkbook(string path)
    {
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
        { Say("That is not an .xlsx workbook. Save the sheet as one and try again."); return; }

        // The daybook flag is cleared before trying, so a sheet that fails as a daybook does not
        // offer "READ THE ROWS INSTEAD".
        _sheetPath = path; _daybookAvailable = false;

        try
        {
            var read = DaybookReader.ReadWorkbook(path);
            var vouchers = read.Rows.Count > 0 ? read.Vouchers() : new List<Voucher>();
            if (vouchers.Count > 0)
            {
                _daybookAvailable = true;
                // Each voucher gets a distinct line, HeaderRow plus its position plus one, so
                // findings keyed by line cannot collide between vouchers.
                _pop = vouchers.Select((v, i) => new SampleItem(read.HeaderRow + i + 1, v.No.Length > 0 ? v.No : v.Label,
                    v.Value, new[] { v.Type, v.Date.ToString("dd MMM yyyy"), v.Narration })).ToList();
                _extraHeaders = new List<string> { "Voucher type", "Date", "Narration" };
                // Clearing _sheet sends Render past the column picker and straight to the result.
                _sheet = null; _unreadable = read.Skipped;
                _what = "Vouchers"; _from = $"{Path.GetFileName(path)} · read as a daybook" + (read.Dialect.Length > 0 ? $" ({read.Dialect})" : "") + $" · {_pop.Count:N0} voucher{(_pop.Count == 1 ? "" : "s")}";
                _status = "";
                Draw();
                return;
            }
        }
        catch (Exception)
        {
            // A sheet that is not a daybook is not a refusal — the columns are
            // offered below and the sheet is read as one.
        }

        // Reached when the sheet yields no vouchers or the daybook reader throws. Either way the
        // sheet is offered with its columns.
        PickColumns(path);
    }

    /// <summary>
    /// Offers the columns and reads the sheet. The amount column is guessed —
    /// mostly-numeric — but the page shows the guess and lets it be overruled.
    /// </summary>
    void PickColumns(string path)
    {
        try
        {
            var book = Xlsx.ReadAll(path);
            // The sheet with the most rows is taken; the other sheets are not read.
            var rows = book.OrderByDescending(s => s.Count).FirstOrDefault();   // the biggest sheet is the register
            // At least a headings row and one row beneath it.
            if (rows == null || rows.Count < 2) { Say("There is nothing in that workbook."); return; }

            _headerRow = 0;
            // The headings row is the first of the first 40 rows that has at least two filled
            // cells and is followed by a row with something in it. For example, a title alone in
            // row 0, a blank row 1 and headings in row 2 gives 2. The upper bound keeps rows[i +
            // 1] in range. When nothing qualifies, row 0 is used.
            for (int i = 0; i < Math.Min(40, rows.Count - 1); i++)
                if (rows[i].Count(c => c.Trim().Length > 0) >= 2 && rows[i + 1].Any(c => c.Trim().Length > 0)) { _headerRow = i; break; }

            _sheet = rows; _sheetPath = path;
            // A blank heading is named after its column letter, so every entry in the pickers has
            // a label.
            _headers = rows[_headerRow].Select((h, i) => h.Trim().Length > 0 ? h.Trim() : "Column " + XlsxBook.Col(i + 1)).ToList();
            Guess(rows);

            // The count is of the rows below the headings, blank ones included.
            _from = $"{Path.GetFileName(path)} · {rows.Count - _headerRow - 1:N0} rows";
            _status = "";
            // The previous run belongs to the previous sheet.
            _run = null;
            Rebuild();
        }
        catch (Exception ex)
        {
            Say("Could not read that workbook: " + ex.Message);
        }
    }

    /// <summary>Guesses the amount and the reference column off the first rows — mostly-numeric, then the first mostly-text column.</summary>
    void Guess(List<List<string>> rows)
    {
        // Only the first 200 rows after the headings are scanned for the guess.
        var sample = rows.Skip(_headerRow + 1).Take(200).ToList();
        var numeric = new int[_headers.Count];
        var text = new int[_headers.Count];
        foreach (var r in sample)
            for (int c = 0; c < _headers.Count && c < r.Count; c++)
            {
                if (TrialBalanceImport.Num(r[c]) != null) numeric[c]++;
                else if (r[c].Trim().Length > 0) text[c]++;
            }

        // The amount is the column with the most parseable numbers. On a tie, IndexOf picks the
        // leftmost. The length check keeps Max off an empty array.
        _amountCol = numeric.Length == 0 ? -1 : Array.IndexOf(numeric, numeric.Max());
        // No numeric cell at all leaves the amount unchosen, and the picker opens with nothing
        // selected.
        if (numeric.Length == 0 || numeric[_amountCol] == 0) _amountCol = -1;

        // A reference is the first column that is mostly filled with text.
        _refCol = -1;
        for (int c = 0; c < _headers.Count; c++)
            if (c != _amountCol && text[c] > sample.Count / 2) { _refCol = c; break; }
    }

    FrameworkElement ColumnPicker()
    {
        var amount = Ui.Combo(_headers, _amountCol >= 0 ? _headers[_amountCol] : null);
        var reference = Ui.Combo(_headers, _refCol >= 0 ? _headers[_refCol] : null);
        var what = Ui.Input(_what.Length > 0 ? _what : "");
        what.ToolTip = "Goes on the workbook and on the filed working paper — \"Purchases\", \"Expenses\"";

        var use = Ui.Button("USE THESE COLUMNS", () =>
        {
            // An unselected picker gives -1. For the amount, BuildPopulation then refuses. For the
            // reference, each item is labelled "Row n".
            _amountCol = amount.SelectedIndex;
            _refCol = reference.SelectedIndex;
            _what = what.Text.Trim();
            BuildPopulation();
        }, "PrimaryButton");
        use.FontSize = Ui.Fs(10.5);
        use.HorizontalAlignment = HorizontalAlignment.Left;

        var sheet = Ui.Text("Which column holds the amount, and which one identifies the item. Every other column of the sheet rides along untouched and turns up beside the items that are selected.",
            12, false, "muted");

        // The three fields side by side, so the preview stays in view.
        var form = new Grid { Margin = new Thickness(0, 14, 0, 4) };
        for (int c = 0; c < 3; c++) form.ColumnDefinitions.Add(new ColumnDefinition());

        void Cell(int col, string label, UIElement field)
        {
            var cell = Ui.VStack(4, Ui.Text(label, 11, true, "text"), field);
            cell.Margin = new Thickness(0, 0, col < 2 ? 20 : 0, 0);
            Grid.SetColumn(cell, col);
            form.Children.Add(cell);
        }
        Cell(0, "The amount", amount);
        Cell(1, "Voucher / reference", reference);
        Cell(2, "What is being sampled", what);

        var preview = Preview();

        var head = Ui.SectionHead($"The sheet reads its headings off row {_headerRow + 1}", "accent");
        head.Margin = new Thickness(0, 20, 0, 8);

        var frame = Ui.Card(Ui.VStack(10, sheet, form, use), 16);
        frame.MaxWidth = 940;
        frame.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.VStack(0, head, frame, preview);
    }

    /// <summary>A few rows of the sheet as it read, so the columns can be judged against what is actually there.</summary>
    FrameworkElement Preview()
    {
        if (_sheet == null) return new StackPanel();
        // The headings row and up to six rows below it.
        var rows = _sheet.Skip(_headerRow).Take(7).ToList();
        int cols = Math.Min(_headers.Count, 8);

        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < rows.Count; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < cols; c++)
            {
                var cell = c < rows[r].Count ? rows[r][c].Trim() : "";
                // Cells are cut to 21 characters plus an ellipsis.
                if (cell.Length > 22) cell = cell[..21] + "…";
                var tb = Ui.Text(cell, 10.5, r == 0, r == 0 ? "accent" : "muted");
                tb.FontFamily = Ui.Mono; tb.TextTrimming = TextTrimming.CharacterEllipsis; tb.TextWrapping = TextWrapping.NoWrap;
                tb.Margin = new Thickness(0, 2, 14, 2);
                Grid.SetRow(tb, r); Grid.SetColumn(tb, c);
                grid.Children.Add(tb);
            }

        var note = Ui.Text(cols < _headers.Count
            ? $"The first rows, of the first {cols} of {_headers.Count} columns"
            : "The first rows, as they read", 11, false, "muted");
        note.Margin = new Thickness(0, 4, 0, 0);
        return Ui.VStack(0, note, grid);
    }

    /// <summary>Reads the sheet off the amount column the operator chose.</summary>
    void BuildPopulation()
    {
        if (_sheet == null || _amountCol < 0) { Say("Say which column holds the amount."); return; }

        _pop = new List<SampleItem>();
        _unreadable = 0;
        for (int i = _headerRow + 1; i < _sheet.Count; i++)
        {
            var r = _sheet[i];
            var amount = _amountCol < r.Count ? r[_amountCol] : "";
            // The blank-row test comes before the amount is parsed, so a wholly empty row is
            // skipped silently rather than counted as unreadable.
            if (r.All(c => c.Trim().Length == 0)) continue;            // an empty row is a blank row, not a misread one
            // A row whose amount cell does not parse is left out and counted, never taken as nil.
            // The count is reported in the notes.
            if (TrialBalanceImport.Num(amount) is not double d) { _unreadable++; continue; }

            var label = _refCol >= 0 && _refCol < r.Count ? r[_refCol].Trim() : "";
            var extra = new List<string>();
            for (int c = 0; c < _headers.Count; c++)
                if (c != _amountCol && c != _refCol) extra.Add(c < r.Count ? r[c] : "");

            // The serial is the line the operator would be pointed at, not an
            // index — so the listing and the working paper agree about which
            // row is which.
            _pop.Add(new SampleItem(i + 1, label.Length > 0 ? label : $"Row {i + 1}", d, extra));
        }

        // The extra headers are filtered by the same rule, and in the same column order, as the
        // extra values built for each row above. Extra[k] on an item therefore always lines up
        // with _extraHeaders[k]. Change one and the other must change with it.
        _extraHeaders = _headers.Where((_, c) => c != _amountCol && c != _refCol).ToList();
        // Clearing the sheet hands the page from the column picker to the result.
        _sheet = null;
        _from = $"{Path.GetFileName(_sheetPath)} · {_pop.Count:N0} item{(_pop.Count == 1 ? "" : "s")} " +
                $"read off {_headers[_amountCol]}";
        Draw();
    }

    // ----------------------------------------------------------------- controls

    FrameworkElement Controls()
    {
        // A grid, so the labels share one first column and the fields line up.
        var form = new Grid();
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(102) });
        form.ColumnDefinitions.Add(new ColumnDefinition());

        int row = 0;
        void Row(string label, UIElement field, UIElement hint = null)
        {
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var l = Ui.Text(label, 11, true, "text");
            l.VerticalAlignment = VerticalAlignment.Center;
            l.Margin = new Thickness(0, row == 0 ? 0 : 9, 12, 0);
            Grid.SetRow(l, row); Grid.SetColumn(l, 0);
            form.Children.Add(l);
            if (field is FrameworkElement fel) fel.Margin = new Thickness(0, row == 0 ? 0 : 9, 0, 0);
            Grid.SetRow(field, row); Grid.SetColumn(field, 1);
            form.Children.Add(field);
            row++;                                     // the hint is its own row, or its first line overlaps its own field
            if (hint != null)
            {
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                if (hint is FrameworkElement hfe) hfe.Margin = new Thickness(0, 3, 0, 0);
                Grid.SetRow(hint, row); Grid.SetColumn(hint, 1);
                form.Children.Add(hint);
                row++;
            }
        }

        // First throws when _opt.Method is not one of the listed methods.
        var method = Ui.Combo(Methods.Select(m => m.Label), Methods.First(m => m.M == _opt.Method).Label);
        method.SelectionChanged += (_, _) =>
        {
            // Nothing is drawn when the selection restates the method already in use.
            if (method.SelectedIndex < 0 || Methods[method.SelectedIndex].M == _opt.Method) return;
            _opt.Method = Methods[method.SelectedIndex].M;
            Draw();
        };
        Row("Method", method, Sub(MethodBlurb()));

        var size = Ui.Input(_opt.Size.ToString());
        size.Width = 96; size.HorizontalAlignment = HorizontalAlignment.Left;
        // Anything but a positive whole number is ignored. The options stay as they were, and no
        // draw runs.
        Commit(size, "size", t => { if (int.TryParse(t, out var v) && v > 0 && v != _opt.Size) { _opt.Size = v; Draw(); } });
        Row("Sample size", size, Suggestion());

        var key = Ui.Input(_opt.KeyItemThreshold?.ToString("0") ?? "");
        key.Width = 140; key.HorizontalAlignment = HorizontalAlignment.Left;
        key.ToolTip = "Leave it empty to sample the whole population";
        Commit(key, "threshold", t =>
        {
            var v = TrialBalanceImport.Num(t);
            // Nought, a negative or unreadable text all clear the threshold, and so does an
            // emptied box. With no threshold there are no key items.
            v = v is > 0 ? v : null;
            if (v != _opt.KeyItemThreshold) { _opt.KeyItemThreshold = v; Draw(); }
        });
        Row("Key items at or above", key, KeyItemHint());

        var seed = Ui.Input(_opt.Seed.ToString());
        seed.Width = 96;
        // Any whole number is accepted as a seed, nought and negatives included. The same seed on
        // the same population selects the same items.
        Commit(seed, "seed", t => { if (int.TryParse(t, out var v) && v != _opt.Seed) { _opt.Seed = v; Draw(); } });

        var again = Ui.Button("DRAW AGAIN", () => { _opt.Seed = NewSeed(); Draw(); }, "GhostButton");
        again.FontSize = Ui.Fs(10);
        again.ToolTip = "A fresh seed, and the search runs again from it";

        var seedRow = Ui.HStack(8, seed, again);
        seedRow.HorizontalAlignment = HorizontalAlignment.Left;
        Row("Seed", seedRow, Sub("Printed on the paper; type it back to reproduce this sample"));

        Row("Tolerance", ToleranceBoxes(),
            Sub("Of the population's own figure. Type an amount instead of a per cent to fix it in rupees — which is the way out when the population's own figure is near nought."));

        var panel = Ui.SectionHead("How the sample was drawn", "accent");
        panel.Margin = new Thickness(0, 0, 0, 12);

        return Ui.VStack(0, panel, form);
    }

    string MethodBlurb() => _opt.Method switch
    {
        Method.MonetaryUnit => "Every rupee equally likely, so the large items are certain. Judged by coverage, not by the comparison.",
        Method.Stratified   => "Bands by value, drawn in proportion to the items in each — the luck of how many large ones turn up is bounded by the band.",
        _                   => "Every item equally likely. Thousands of selections are drawn and the one closest to the population on all three figures is the one kept.",
    };

    /// <summary>
    /// The tolerance, one box per statistic — each either a percentage of the
    /// population's own figure or a fixed amount.
    /// </summary>
    FrameworkElement ToleranceBoxes()
    {
        TextBlock Cap(string s, double w)
        {
            var t = Ui.Text(s, 10, false, "muted");
            t.Width = w;
            t.TextAlignment = TextAlignment.Center;
            return t;
        }

        var boxes = Ui.HStack(8,
            TolBox("mean", _opt.Tolerance.MeanAbs, _opt.Tolerance.MeanPct),
            TolBox("median", _opt.Tolerance.MedianAbs, _opt.Tolerance.MedianPct),
            TolBox("sd", _opt.Tolerance.SdAbs, _opt.Tolerance.SdPct));
        boxes.HorizontalAlignment = HorizontalAlignment.Left;

        var labels = Ui.HStack(8, Cap("mean", 80), Cap("median", 80), Cap("std dev", 80));
        labels.HorizontalAlignment = HorizontalAlignment.Left;
        labels.Margin = new Thickness(0, 3, 0, 0);

        return Ui.VStack(0, boxes, labels);
    }

    TextBox TolBox(string which, double? abs, double pct)
    {
        // Per cent when unset, the amount when it is — and "%" is what says which.
        var box = Ui.Input(abs is double a ? a.ToString("0.##") : pct.ToString("0.##") + "%");
        box.Width = 80;
        box.ToolTip = "1% — a per cent of the population's own figure.   5000 — that many rupees.";
        Commit(box, "tol." + which, raw =>
        {
            // Text without a trailing "%" is an amount. For example, "5000" on the mean sets
            // MeanAbs to 5000 and keeps MeanPct. "2%" sets MeanPct to 2 and clears MeanAbs, so the
            // per cent applies again.
            bool isAmount = raw.EndsWith('%') == false;          // "5000" = amount; "1%" = per cent
            // Spaces and the sign are trimmed first, so "2 %" reads as 2. Nought and negatives are
            // ignored.
            if (TrialBalanceImport.Num(raw.TrimEnd('%', ' ')) is not double v || v <= 0) return;
            var t = _opt.Tolerance;
            _opt.Tolerance = which switch
            {
                "mean"   => t with { MeanPct = isAmount ? t.MeanPct : v,     MeanAbs = isAmount ? v : null },
                "median" => t with { MedianPct = isAmount ? t.MedianPct : v, MedianAbs = isAmount ? v : null },
                _        => t with { SdPct = isAmount ? t.SdPct : v,         SdAbs = isAmount ? v : null },
            };
            // Equals compares the tolerance by value, as the with-expressions build a new record
            // each time. Retyping the same figure does not redraw.
            if (!Equals(t, _opt.Tolerance)) Draw();
        });
        return box;
    }

    /// <summary>
    /// Under the key-item box: how many items the set threshold takes out of the
    /// draw, or — when none is set — the monetary-unit interval offered as one.
    /// </summary>
    UIElement KeyItemHint()
    {
        if (_opt.KeyItemThreshold is double set)
        {
            // The threshold is compared with the size of each amount, so a large credit counts as
            // a key item as well.
            int at = _pop.Count(i => Math.Abs(i.Amount) >= set);
            return Sub($"{at:N0} examined in full · empty the box to sample them");
        }

        // The suggestion is the interval, value ÷ size. For example, a book of 1,000,000 with a
        // size of 25 suggests 25,000. It is offered only when at least one item reaches it.
        double cut = SamplingModule.Interval(_pop, _opt.Size);
        if (cut <= 0) return Sub("Nothing is taken out of the draw");
        int taken = _pop.Count(i => Math.Abs(i.Amount) >= cut);
        if (taken == 0) return Sub("Nothing is taken out of the draw");

        return Link($"{cut:N0} suggested — value ÷ size, the monetary-unit interval ({taken:N0} items)",
            () => { _opt.KeyItemThreshold = cut; Draw(); },
            "Take these out of the draw and examine them in full");
    }

    /// <summary>
    /// A sub-line that is a control — accent, a hand cursor — and runs its action when clicked.
    /// </summary>
    static UIElement Link(string text, Action onClick, string tip)
    {
        var link = Sub(text);
        link.SetResourceReference(TextBlock.ForegroundProperty, "C.accent");
        link.Cursor = WpfCursors.Hand;
        link.ToolTip = tip;
        link.MouseLeftButtonUp += (_, _) => onClick();
        return link;
    }

    /// <summary>
    /// A suggested sample size off the population's value and the engagement's
    /// materiality (monetary-unit, 95% confidence) — offered as a link, or
    /// nothing where there is no materiality to size against.
    /// </summary>
    UIElement Suggestion()
    {
        double materiality = Materiality();
        if (materiality <= 0 || _pop.Count == 0) return null;                 // no figure, nothing to suggest

        // The book value is summed over absolute amounts, so credits add to it rather than net it
        // down.
        double book = _pop.Sum(i => Math.Abs(i.Amount));
        // The link states the sizing as value × 3.00 ÷ materiality. For example, 5,000,000 against
        // 250,000 reads 60.
        var n = SamplingModule.SuggestedSize(book, materiality, 95);
        if (n <= 0) return null;

        return Link(
            $"{n:N0} suggested — value × 3.00 ÷ {materiality:N0} (monetary-unit, 95%)",
            () => { _opt.Size = n; Draw(); },
            "Use this size");
    }

    /// <summary>
    /// The audit's performance materiality, or zero where there is none to read:
    /// when there is no audit open, there is no file to read it from.
    /// </summary>
    double Materiality()
    {
        // No engagement, or an engagement without materiality, gives zero. Callers treat zero as
        // nothing to suggest.
        if (!_host.InEngagement || !_host.Eng.Profile.Has(Mod.Materiality)) return 0;
        return (double)MaterialityCalc.Performance(_host.Eng);
    }

    /// <summary>
    /// Seeds the key-item threshold from the audit's performance materiality. A
    /// threshold already set is left alone.
    /// </summary>
    void PrefillThreshold()
    {
        // Called once per Build. A threshold already in the options survives reopening the window.
        if (_opt.KeyItemThreshold != null) return;
        double pm = Materiality();
        if (pm > 0) _opt.KeyItemThreshold = pm;
    }

    /// <summary>
    /// Draws the sample on a background thread and repaints when it is done.
    /// <para>
    /// Each draw takes a generation number; a draw that finishes after a newer
    /// one has started is no longer the latest and its result is dropped.
    /// </para>
    /// </summary>
    async void Draw()
    {
        // Findings entered against the last sample do not belong to the next one.
        _errors.Clear();
        _status = "";

        // Each draw takes the next generation number before it awaits. Both the success path and
        // the failure path compare it against _drawing afterwards, so only the latest draw may set
        // _run, _status or _searching. A slow earlier draw that finishes last is discarded.
        int generation = ++_drawing;
        var population = _pop.ToList();                 // a copy, so the worker never reads live state
        var options = _opt.Snapshot();                  // a frozen copy of the options
        // The unreadable count is captured with the population copy, so the run reports the count
        // that belongs to the rows it was given.
        int unreadable = _unreadable;

        _searching = true;
        Rebuild();                                      // paint the progress line before the work begins

        SampleRun run;
        try
        {
            run = await Task.Run(() => SamplingModule.Run(population, options, unreadable));
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            // Even a failed draw leaves the page alone when a newer draw has started. Otherwise
            // its error would overwrite the newer draw's progress line.
            if (generation != _drawing) return;         // a newer draw has taken over the page
            _searching = false;
            _run = null;
            _status = "That draw did not work: " + ex.Message;
            Rebuild();
            return;
        }

        if (generation != _drawing) return;             // drawn against data that is no longer on the page
        _searching = false;
        _run = run;
        Rebuild();
    }

    /// <summary>
    /// The progress line while drawing — saying what is happening rather than
    /// just "Loading…".
    /// </summary>
    FrameworkElement Searching()
    {
        var bar = new ProgressBar
        {
            Height = 4, Width = 150, IsIndeterminate = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
            BorderThickness = new Thickness(0)
        };
        bar.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "C.accent");
        bar.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "C.highlight");
        var line = Ui.Text($"Drawing up to {_opt.MaxDraws:N0} samples and keeping the one closest to the " +
                           $"population…", 11.5, false, "muted");
        line.VerticalAlignment = VerticalAlignment.Center;
        line.TextWrapping = TextWrapping.Wrap;
        var row = Ui.HStack(0, new FrameworkElement[] { bar, line });
        row.Margin = new Thickness(0, 6, 0, 6);
        return row;
    }

    /// <summary>The tolerable misstatement in rupees — as typed, or else the engagement's performance materiality; blank where there is neither.</summary>
    double? Tolerable()
    {
        var t = _tolerableBox?.Text ?? "";
        // Typed text always wins. Text that does not read as a positive amount gives no tolerable
        // figure at all; it does not fall back to materiality. Only an empty box falls back.
        if (t.Trim().Length > 0)
            return TrialBalanceImport.Num(t) is > 0 and double v ? v : null;

        // Performance materiality is the usual basis for tolerable misstatement.
        double pm = _host.InEngagement && _host.Eng.Profile.Has(Mod.Materiality) ? (double)MaterialityCalc.Performance(_host.Eng) : 0;
        return pm > 0 ? pm : null;
    }

    /// <summary>Re-works the projection from what was found in the items and the tolerance.</summary>
    void Refigure()
    {
        if (_run == null) return;
        _projection.Child = ProjectionBody(_run);
    }

    FrameworkElement ProjectionBody(SampleRun run)
    {
        var p = SamplingProjector.Project(run, _errors, Tolerable());
        var body = Ui.VStack(4);

        if (p.SampleErrors == 0 && p.KeyItemErrors == 0)
        {
            body.Children.Add(Wrap(Ui.Text(p.Conclusion, 11.5, false, "muted")));
            return body;
        }

        body.Children.Add(Wrap(Ui.Text(
            $"Found in the {p.SampleErrors + p.KeyItemErrors} item(s) recorded as misstated: {p.SampleMisstatement:N0} " +
            $"in the sample{(p.KeyItemErrors > 0 ? $", {p.KeyItemMisstatement:N0} in the items examined in full" : "")}.",
            11.5, false, "text")));
        body.Children.Add(Wrap(Ui.Text(p.Basis, 11.5, false, "muted")));

        var total = Ui.Text($"Projected misstatement in the population   {p.Total:N0}", 13, true, "text");
        total.FontFamily = Ui.Mono;
        total.Margin = new Thickness(0, 6, 0, 2);
        body.Children.Add(total);

        // Exceeds is null when there is no tolerable figure to judge against.
        body.Children.Add(Wrap(Ui.Text(p.Conclusion, 11.5, false, p.Exceeds == true ? "danger" : p.Exceeds == null ? "muted" : "text")));
        return body;
    }

    /// <summary>
    /// The projection of what the errors in the sample say about the population — SA 530.14-.15.
    /// Amounts are entered against the items in the listing below.
    /// </summary>
    FrameworkElement ProjectionSection(SampleRun run)
    {
        var head = Ui.SectionHead("What was found, projected - SA 530.14-.15", "accent");
        head.Margin = new Thickness(0, 22, 0, 6);

        // The box is made once and kept across re-renders, so what was typed survives a redraw.
        _tolerableBox ??= Ui.Input(Materiality() > 0 ? Materiality().ToString("0") : "");
        _tolerableBox.Width = 130;
        _tolerableBox.ToolTip = "The tolerable misstatement the projection is evaluated against. Performance materiality is the usual figure, and is filled in from the engagement where there is one.";
        // Removing the handler before adding it keeps exactly one subscription, however many times
        // the page is rendered.
        _tolerableBox.TextChanged -= TolerableChanged;
        _tolerableBox.TextChanged += TolerableChanged;

        var tolerable = Ui.HStack(8, Label("Tolerable misstatement"), Ui.Detach(_tolerableBox));
        tolerable.Margin = new Thickness(0, 0, 0, 8);

        // _projection is one Border, reused. Refigure swaps only its child, so entering a finding
        // or a tolerable figure re-works the projection without rebuilding the page or the listing
        // being typed into.
        _projection.Child = ProjectionBody(run);

        return Ui.VStack(0, head,
            Wrap(Ui.Text("Enter the misstatement found in each item in the MISSTATEMENT FOUND column of the schedule below. " +
                         "SA 530.14 requires the misstatements found in the sample to be projected to the population; an item left blank was examined and found correct.",
                11.5, false, "muted")),
            tolerable, Ui.Detach(_projection));
    }

    void TolerableChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Refigure();

    // ---------------------------------------------------------------- the panel

    /// <summary>The comparison: each statistic for the population and the sample, the difference, the tolerance and a verdict.</summary>
    static FrameworkElement Panel(SampleRun run)
    {
        // Columns under a shared header, and a verdict per statistic.
        var grid = new Grid { Margin = new Thickness(0, 20, 0, 0) };
        void Put(int r, int c, UIElement e) { Grid.SetRow(e, r); Grid.SetColumn(e, c); grid.Children.Add(e); }

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.5, GridUnitType.Star), MinWidth = 120 });
        for (int c = 0; c < 4; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 84 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });    // the verdict

        // One row for the headings, one per statistic, and one spare.
        for (int r = 0; r < run.Panel.Count + 2; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        foreach (var (c, label) in new[] { (0, "Particulars"), (1, "Population"), (2, "Sample"), (3, "Difference"), (4, "Tolerance"), (5, "") })
        {
            var h = Ui.Text(label, 10.5, true, "accent"); h.Text = label.ToUpperInvariant(); h.TextAlignment = c == 0 ? TextAlignment.Left : TextAlignment.Right;
            h.Margin = new Thickness(0, 0, c == 5 ? 0 : 14, 6);
            Put(0, c, h);
        }

        int r2 = 1;
        foreach (var c in run.Panel)
        {
            Put(r2, 0, Cell(c.Stat, left: true, bold: true));
            Put(r2, 1, Cell($"{c.Population:N0}"));
            Put(r2, 2, Cell($"{c.Sample:N0}"));
            Put(r2, 3, Cell($"{c.Difference:N0}", bold: true));
            Put(r2, 4, Cell($"± {c.Limit:N0}", muted: true));

            // One verdict per statistic, coloured only when status colours are on.
            var colour = Brand.StatusColour ? (c.Within ? "success" : "danger") : "text";
            var verdict = Ui.Stamp(c.Within ? "✓  within" : "✕  outside", colour, 9.5);
            verdict.HorizontalAlignment = HorizontalAlignment.Right;
            verdict.Margin = new Thickness(10, 1, 0, 3);
            verdict.ToolTip = c.Within
                ? $"{Math.Abs(c.Difference):N0} against a tolerance of {c.Limit:N0}"
                : $"{Math.Abs(c.Difference):N0} against a tolerance of {c.Limit:N0} — " +
                  $"{(c.Limit > 0 ? Math.Abs(c.Difference) / c.Limit : 0):0.##}× outside";
            Put(r2, 5, verdict);
            r2++;
        }

        // A hairline under the header, not a header fill.
        var underHead = new Border { Height = 1, Margin = new Thickness(0, 0, 0, 0) };
        underHead.SetResourceReference(Border.BackgroundProperty, "C.border");
        Grid.SetRow(underHead, 0); Grid.SetColumnSpan(underHead, 6); underHead.VerticalAlignment = VerticalAlignment.Bottom;
        grid.Children.Add(underHead);

        var under = new Border { Height = 1, Margin = new Thickness(0, 10, 0, 0) };
        under.SetResourceReference(Border.BackgroundProperty, "C.border");

        return Ui.VStack(0, grid, under);
    }

    static TextBlock Cell(string text, bool left = false, bool bold = false, bool muted = false)
    {
        var t = Ui.Text(text, 13, bold, muted ? "muted" : "text");
        t.FontFamily = left ? Ui.Serif : Ui.Mono;           // mono for the figures
        t.TextAlignment = left ? TextAlignment.Left : TextAlignment.Right;
        t.Margin = new Thickness(0, 3, 14, 3);
        return t;
    }

    /// <summary>
    /// What share of the value of the population is looked at — the key items in
    /// full, the sample, and what is not examined — as a bar with a legend.
    /// </summary>
    static FrameworkElement CoverageStrip(SampleRun run)
    {
        double total = run.Population.Sum(i => Math.Abs(i.Amount));
        double keys = run.KeyItems.Sum(i => Math.Abs(i.Amount));
        double sample = run.Sample.Sum(i => Math.Abs(i.Amount));
        // A population with no value has no shares to draw, so the strip is left out.
        if (total <= 0) return new StackPanel();

        var bar = new Grid { Height = 14 };
        void Share(double share, string key, string tip)
        {
            if (share <= 0) return;
            // Only positive shares get a column. The segment goes into the column just added,
            // hence Count - 1. Star widths make the segments proportional.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
            var seg = new Border { ToolTip = tip };
            seg.SetResourceReference(Border.BackgroundProperty, "C." + key);
            Grid.SetColumn(seg, bar.ColumnDefinitions.Count - 1);
            bar.Children.Add(seg);
        }

        // The "not examined" remainder stays neutral.
        string runColour = Brand.StatusColour ? "accent" : "text";
        string sampleColour = Brand.StatusColour ? "success" : "muted";
        Share(keys / total, runColour, $"Key items — {keys:N0}");
        Share(sample / total, sampleColour, $"Sample — {sample:N0}");
        // The remainder is clamped at nought, so it never produces a negative share.
        Share(Math.Max(0, total - keys - sample) / total, "border", $"Not examined — {Math.Max(0, total - keys - sample):N0}");

        var well = new Border { Child = bar, BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0) };
        well.SetResourceReference(Border.BorderBrushProperty, "C.border");

        var key_ = Math.Max(0, total - keys - sample);
        var legend = new List<UIElement>();
        if (keys > 0) legend.Add(Swatch(runColour, $"{run.KeyItems.Count:N0} key item{(run.KeyItems.Count == 1 ? "" : "s")} " +
                                                     $"in full — {keys:N0}"));
        // The sample count is shown against the residual, the population left after key items are
        // taken out.
        legend.Add(Swatch(sampleColour, $"{run.Sample.Count:N0} of {run.Residual.Count:N0} sampled — {sample:N0}"));
        if (key_ > 0) legend.Add(Swatch("border", $"not examined — {key_:N0}"));
        var legRow = Ui.HStack(18, legend.ToArray());
        legRow.Margin = new Thickness(0, 7, 0, 0);

        var share = Ui.Text($"{run.Coverage:P1} of the value looked at", 13, true, "text");
        share.FontFamily = Ui.Mono;

        var head = Ui.SectionHead("How much of the book is looked at", "accent");
        head.Margin = new Thickness(0, 24, 0, 10);
        return Ui.VStack(0, head, share, well, legRow);
    }

    static UIElement Swatch(string colorKey, string text)
    {
        var chip = new Border { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        chip.SetResourceReference(Border.BackgroundProperty, "C." + colorKey);
        var t = Ui.Text(text, 10.5, false, "muted");
        t.VerticalAlignment = VerticalAlignment.Center;
        t.TextWrapping = TextWrapping.NoWrap;
        return Ui.HStack(6, chip, t);
    }

    /// <summary>
    /// The items selected — key items first, then the sample — as a register,
    /// with a column to enter the misstatement found in each.
    /// </summary>
    FrameworkElement Listing(SampleRun run)
    {
        var rows = run.KeyItems.Select(i => (i, key: true))
            .Concat(run.Sample.Select(i => (i, key: false)))
            .Select((t, n) => (n: n + 1, i: t.i, key: t.key)).ToList();
        var cols = new List<Reg.Col<(int n, SampleItem i, bool key)>>
        {
            Reg.Flex<(int n, SampleItem i, bool key)>("Voucher / ref", r => Left(r.i.Ref, "text", true), 1.2),
            Reg.C<(int n, SampleItem i, bool key)>("Amount", 116, r => Reg.Computed(() => $"{r.i.Amount:N2}")),
            Reg.C<(int n, SampleItem i, bool key)>("", 62, r => r.key
                ? Reg.Computed(() => "in full", Brand.StatusColour ? "accent" : "muted")     // examined in full rather than sampled
                : Reg.Computed(() => "", "muted")),
            Reg.C<(int n, SampleItem i, bool key)>("Misstatement found", 140, r => Reg.Amount(
                () => _errors.TryGetValue(r.i.Line, out var v) ? v.ToString("0.##") : "",
                v => { if (TrialBalanceImport.Num(v) is double d && Math.Abs(d) > 0.005) _errors[r.i.Line] = d; else _errors.Remove(r.i.Line); Refigure(); }))
        };
        // At most three of the remaining sheet columns are shown.
        for (int c = 0; c < Math.Min(3, _extraHeaders.Count); c++)
        {
            // A fresh local per pass, so each column's lambda reads its own index rather than the
            // last one.
            int at = c;                       // the loop's own index, captured per column
            cols.Add(Reg.Flex<(int n, SampleItem i, bool key)>(_extraHeaders[at], r => Left(at < r.i.Extra.Count ? r.i.Extra[at] : "", "muted"), 1));
        }

        var grid = Reg.Build(rows, cols, false, null, "Nothing was selected.");
        grid.Margin = new Thickness(0, 0, 14, 8);            // so the last row's underline is not cut off
        return grid;
    }

    static TextBlock Left(string text, string colorKey = "text", bool mono = false)
    {
        var t = Reg.Computed(() => text, colorKey);
        t.TextAlignment = TextAlignment.Left;
        t.TextTrimming = TextTrimming.CharacterEllipsis;     // ellipsis, not wrap
        if (!mono) t.FontFamily = System.Windows.SystemFonts.MessageFontFamily;
        return t;
    }

    FrameworkElement Notes(SampleRun run)
    {
        // Numbered notes saying how the sample was drawn and what it covers.
        var lines = new List<UIElement>();
        int n = 0;
        void Note(string text, string colour = "text")
        {
            lines.Add(NoteRow(++n, Wrap(Ui.Text(text, 11.5, false, colour))));
        }

        Note(run.PanelIsTheTest
            ? (run.WithinTolerance
                ? $"{run.Draws:N0} random selections were drawn and the one closest to the population " +
                  "is the sample above; its mean, median and standard deviation each fall within the " +
                  "stated tolerance of the population's. Every item had a chance of selection on every draw. " +
                  "The items were not chosen to match the population and none was substituted for another — " +
                  "each draw is a whole random sample and the one reported is one of them, entire."
                : $"{run.Draws:N0} draws were taken and none fell inside the tolerance on all three " +
                  "figures; the closest of them is the sample above. It is still a random sample — " +
                  "nothing was substituted to close the gap.")
            : "The sample was selected by stepping through the cumulated value at a fixed interval from a random " +
              "start — one pass, no re-drawing. Every rupee in the population had the same chance of being the one stepped on, which is what " +
              "puts the large items in with certainty. The items were not chosen to match the population and none was " +
              "substituted for another.");

        if (!run.WithinTolerance && _opt.Method != Method.MonetaryUnit)
            Note("A handful of large items in a population of small ones cannot be represented by any sample of this size: " +
                 "whether one of them is drawn moves the mean by more than the tolerance allows. Set a key-item threshold " +
                 "so they are examined in full and taken out of the draw, raise the size, or state the tolerance as an amount.", "muted");                    // SA 530.A13

        if (_opt.Method == Method.MonetaryUnit)
        {
            Note($"Monetary-unit sampling selects with probability proportional to value, so its sample's " +
                 $"mean sits well above the population's by design and the comparison will not go green. " +
                 $"What it buys is the figure under it: {run.Coverage:P1} of the value, against a few per " +
                 $"cent for a random draw of the same size. Every item at or above the interval of " +
                 $"{run.Interval:N0} was certain to be selected.");
        }

        if (_opt.Method == Method.MonetaryUnit && run.Sample.Count != _opt.Size)
            Note($"{run.Sample.Count:N0} items came out of a walk sized for {_opt.Size:N0}: an item worth " +
                 "more than the interval is straddled by more than one step and is selected once, so the " +
                 "count comes back under the size. That is the method working, not a short draw.", "muted");

        if (run.NegativesExcluded > 0)
            Note($"{run.NegativesExcluded:N0} credit{(run.NegativesExcluded == 1 ? "" : "s")} could not be " +
                 "cumulated and are outside this draw — a running total that goes backwards has no interval to " +
                 "step through. The sample covers debits only; test the credits separately.");

        if (run.KeyItems.Count > 0)
            Note($"{run.KeyItems.Count:N0} item{(run.KeyItems.Count == 1 ? " is" : "s are")} at or above " +
                 $"{_opt.KeyItemThreshold:N0} and {(run.KeyItems.Count == 1 ? "is" : "are")} examined in " +
                 "full rather than sampled. They are listed above and are outside the comparison, which is of the sample against the population it was actually drawn from.", "text");

        if (run.Unreadable > 0)
            Note($"{run.Unreadable:N0} row{(run.Unreadable == 1 ? "" : "s")} carried an amount that could " +
                 $"not be read and {(run.Unreadable == 1 ? "was" : "were")} left out of the population " +
                 "rather than taken as nil.", "danger");

        Note($"Method: {run.MethodLine}.   Seed: {_opt.Seed}.   {run.DrawLine}.", "muted");
        Note("Population: " + run.Fingerprint + ". Re-running this sheet with the same seed selects the " +
             "same items; a population that has changed will not reproduce it, which is what the " +
             "fingerprint is for.", "muted");

        Note("The standard deviation is STDEVP — divisor N — on both sides, as in the firm's own sheet.", "muted");

        var heading = Ui.SectionHead("Notes", "accent");
        heading.Margin = new Thickness(0, 28, 0, 6);
        return Ui.VStack(0, new[] { (UIElement)heading }.Concat(lines).ToArray());
    }

    /// <summary>One numbered note row, the mono number at the margin.</summary>
    static FrameworkElement NoteRow(int n, UIElement body)
    {
        var num = Ui.Text(n.ToString(), 11, false, "muted");
        num.FontFamily = Ui.Mono;
        num.Width = 20;
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        DockPanel.SetDock(num, Dock.Left);
        row.Children.Add(num);
        row.Children.Add(body);
        return row;
    }

    static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    static FrameworkElement Refused(string why)
    {
        // Worded where the verdict would be; the panel and the statistics are
        // not shown by the caller.
        var lead = Ui.Display("No sample was drawn", 17, true, Brand.StatusColour ? "danger" : "text");
        var text = Ui.Text(why, 12.5, false, "text");
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxWidth = 560;
        var note = Ui.VStack(12, lead, text);
        note.Margin = new Thickness(0, 26, 0, 0);
        note.VerticalAlignment = VerticalAlignment.Top;
        return note;
    }

    static FrameworkElement Verdict(SampleRun run)
    {
        string text, colour;
        if (!run.PanelIsTheTest)
        {
            text = $"Monetary-unit sample — judged by coverage ({run.Coverage:P1} of the " +
                   "book), not by the comparison below.";
            colour = "text";
        }
        else if (run.WithinTolerance)
        {
            text = run.Draws <= 1
                ? "The sample resembles the population — all three statistics inside tolerance."
                : $"The sample resembles the population — the closest of {run.Draws:N0} draws, " +
                  "with all three statistics inside tolerance.";
            colour = Brand.StatusColour ? "success" : "text";
        }
        else
        {
            text = "The sample does not resemble the population — " +
                   (run.Binding is (var stat, var over) ? $"{stat} sits {over:0.##}× outside its tolerance." : "it is outside the stated tolerance.");
            colour = Brand.StatusColour ? "danger" : "text";
        }

        var lead = Ui.Text(text, 13.5, true, colour);
        lead.TextWrapping = TextWrapping.Wrap;
        lead.VerticalAlignment = VerticalAlignment.Center;

        // A coloured rail beside the verdict; the text colour still carries it.
        var rail = Ui.Rail(colour, 13);
        var block = new DockPanel();
        DockPanel.SetDock(rail, Dock.Left); block.Children.Add(rail);
        block.Children.Add(lead);
        return Ui.Card(block, 13);
    }

    /// <summary>The action strip: save the workbook, and — in an engagement — keep it in the file.</summary>
    FrameworkElement Foot(SampleRun run)
    {
        var actions = new List<UIElement>();

        var save = Ui.Button("SAVE AS EXCEL…", () => SaveWorkbook(run),
                _host.InEngagement ? "FlatButton" : "PrimaryButton");
        // There is nothing to save from an empty sample, and nothing is saved while the app is
        // read-only.
        save.IsEnabled = !App.ReadOnly && run.Sample.Count > 0;
        if (App.ReadOnly) save.ToolTip = "The licence has expired — nothing can be exported";
        actions.Add(save);

        string help;
        if (_host.InEngagement)
        {
            var file = Ui.Button("KEEP IN THE FILE", () => FileIt(run), "PrimaryButton");
            // Filing also needs the engagement to be unlocked.
            file.IsEnabled = !App.ReadOnly && !_host.Eng.Locked && run.Sample.Count > 0;
            if (App.ReadOnly) file.ToolTip = "The licence has expired — the file is open to read only";
            else if (_host.Eng.Locked) file.ToolTip = "This engagement is locked";
            actions.Add(file);
            help = "Keeping attaches the workbook to the engagement and records the method, the size, the seed and " +
                   "the population it was drawn from on the audit trail.";
        }
        else
        {
            help = "Open the client's file and run this from the engagement to keep it there.";
        }

        foreach (var b in actions.OfType<Button>()) b.FontSize = Ui.Fs(11);

        var note = Ui.Text(help, 11.5, false, "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.VerticalAlignment = VerticalAlignment.Center;

        var bar = new DockPanel();
        var buttons = Ui.HStack(8, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(note);

        // Ruled above the strip.
        var rule = Ui.Rule("input_border", 0, 0); rule.Margin = new Thickness(0, 14, 0, 12);
        return Ui.VStack(0, rule, bar);
    }

    // ------------------------------------------------------------------ actions

    /// <summary>The client's name, wherever it comes from — the engagement, or what was typed here.</summary>
    string ClientName() => _host.InEngagement ? _host.ClientName : (_who?.Text ?? "").Trim();

    /// <summary>
    /// The period as it goes on the workbook — the engagement's own financial
    /// year, or what the operator typed when there is no engagement.
    /// </summary>
    string Period() => _host.InEngagement
        ? "FY " + _host.Eng.FinancialYear
        : (_fy?.Text ?? "").Trim() is { Length: > 0 } fy ? "FY " + fy : "";

    /// <summary>What is sampled · period — the caption the sample is known by on the workbook.</summary>
    string Caption()
        => string.Join(" · ", new[] { _what, Period() }.Where(s => s.Length > 0));

    // ----------------------------------------------------------------- keeping
    //
    // Two routes to a record — save the workbook, or file it in the engagement —
    // both writing the same workbook.

    void SaveWorkbook(SampleRun run)
    {
        // Falls back to a fixed stem when no client is known.
        var stem = ClientName().Length > 0 ? ClientName() : "Statistical Sample";
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(stem) + " - Sample.xlsx",
        };
        if (!dialog.ShowDialog(Window.GetWindow(_root)).GetValueOrDefault()) return;

        try
        {
            // The same arguments as FileIt, so the saved workbook and the filed one are the same.
            SamplingWorkbook.Save(run, dialog.FileName, ClientName(), Caption(), _extraHeaders, _errors, Tolerable());

            if (WpfMessageBox.Show(Window.GetWindow(_root),
                    $"Saved to:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}{Environment.NewLine}{Environment.NewLine}Open it now?",
                    "Statistical sample", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _ = WpfMessageBox.Show(Window.GetWindow(_root), "Could not write the workbook: " + ex.Message, "Statistical sample", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    static string Clean(string s) => new string(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

    /// <summary>
    /// Files the sample in the engagement as an attachment in the working-paper
    /// bucket under the "sampling" item, and records the method, the size, the
    /// seed and the population fingerprint on the audit trail.
    /// </summary>
    void FileIt(SampleRun run)
    {
        var eng = _host.Eng;
        var session = _host.Session;
        try
        {
            // The workbook is written to a temp file and then read back into
            // bytes the engagement owns.
            var tmp = Path.GetTempPath();
            // A unique name, so two filings never write to the same temp file.
            var tmpFile = Path.Combine(tmp, $"sample-{Guid.NewGuid():N}.xlsx");
            SamplingWorkbook.Save(run, tmpFile, ClientName(), Caption(), _extraHeaders, _errors, Tolerable());
            var bytes = File.ReadAllBytes(tmpFile);
            File.Delete(tmpFile);

            // The date and the seed go in the name, so samples filed under the same "sampling"
            // item stay apart.
            var name = $"Sample - {Clean(_what.Length > 0 ? _what : "population")} - {DateTime.Now:yyyy-MM-dd} - seed {_opt.Seed}.xlsx";
            session.Doc.Attachments.Add(new Attachment { EngId = eng.Id, Bucket = "wp", ItemKey = "sampling", Filename = name, Data = bytes });

            AuditTrail.Append(session.Doc, eng.Id, "sampling.filed",
                $"{run.Sample.Count:N0} of {run.Residual.Count:N0} selected by {run.MethodLine.ToLowerInvariant()}, " +
                $"seed {_opt.Seed}, {run.KeyItems.Count:N0} key item(s) in full; population {run.Fingerprint}",
                App.Prefs.Initials);
            // The attachment and the trail entry are both made before the document is marked
            // changed.
            session.MarkDirty();
            // Rebuild so the stamp in the heading picks up the entry just written.
            Rebuild();

            var win = Window.GetWindow(_root);
            _ = WpfMessageBox.Show(win,
                $"The sample is on file in {eng.Label} as {name}.\n\n" +
                $"The method, the size, the seed and the population it was drawn from are on the audit " +
                $"trail, so the selection can be reproduced and checked.",
                "Statistical sample", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { _ = WpfMessageBox.Show(Window.GetWindow(_root), "Could not file the sample: " + ex.Message, "Statistical sample", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    void Say(string what) { _status = what; Rebuild(); }

    // ---------------------------------------------------------------- widgets

    static TextBlock Label(string s)
    {
        var t = Ui.Text(s, 12, false, "muted");
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    static TextBlock Sub(string s)
    {
        var t = Ui.Text(s, 10.5, false, "muted");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Commits on Enter and on leaving the field, and gives the focus back to the
    /// same field after a Draw has re-rendered the page.
    /// </summary>
    void Commit(TextBox box, string name, Action<string> onCommit)
    {
        // _focus names the last field used. After a draw re-renders the page, the new box with
        // that name takes the focus with the caret at the end.
        if (_focus == name)
            box.Loaded += (_, _) =>
            {
                box.Focus();
                box.CaretIndex = box.Text.Length;
            };

        box.GotKeyboardFocus += (_, _) => _focus = name;
        // Leaving the field commits as well as Enter does. Each commit callback ignores unchanged
        // values, so committing twice does not draw twice.
        box.LostFocus += (_, _) => onCommit(box.Text.Trim());
        // Enter records the field again, so the focus comes back to it after the redraw this
        // commit may start.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _focus = name; onCommit(box.Text.Trim()); } };
    }
}
