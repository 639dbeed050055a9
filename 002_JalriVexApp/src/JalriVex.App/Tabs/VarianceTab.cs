/*
 * Shows an engagement's variance analysis as two editable grids, one for the balance sheet and one
 * for profit and loss, each rebuilt from its list of VarianceRow objects. Edits go straight into
 * the rows and mark the session dirty. Item rows show their own variance as the user types, and
 * total rows are recomputed through Variance.Compute after every amount edit. The header can
 * autofill prior-year figures, export the tables to an .xlsx file, import an edited copy back, and
 * print them as HTML. When the engagement is locked, every input and row button is disabled or
 * left out.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using MB = System.Windows.MessageBox;
namespace JalriVex.App.Tabs;

/// <summary>BS &amp; P&amp;L Variance Analysis — two editable tables with live
/// calculation of Variance and %, plus a Remarks column.</summary>
public sealed class VarianceTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;
    private Grid _bsGrid = null!;
    private Grid _plGrid = null!;
    /// <summary>
    /// Tab-order list for the table being built. BuildTable replaces it with a new list, so each
    /// table keeps its own list.
    /// </summary>
    private List<TextBox> _cells = [];

    public VarianceTab(DocumentSession session, EngagementWindow win) { _session = session; _win = win; }

    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;
    private VarianceAnalysis Va => Eng.Variance;

    public FrameworkElement Build()
    {
        var cyLabel = Ui.Input(Va.CyLabel, false);
        var pyLabel = Ui.Input(Va.PyLabel, false);
        cyLabel.Width = pyLabel.Width = 110;
        cyLabel.IsEnabled = pyLabel.IsEnabled = !Locked;
        // The labels are stored on every keystroke, but the tables are rebuilt only on LostFocus.
        // That rebuild is what puts the new label into the column headers drawn by AddHeaderRow.
        cyLabel.TextChanged += (_, _) => { Va.CyLabel = cyLabel.Text; _session.MarkDirty(); };
        pyLabel.TextChanged += (_, _) => { Va.PyLabel = pyLabel.Text; _session.MarkDirty(); };
        cyLabel.LostFocus += (_, _) => RebuildTables();
        pyLabel.LostFocus += (_, _) => RebuildTables();

        var autofill = Ui.Button("AUTOFILL PY", () =>
        {
            // The grids are rebuilt only when AutofillPy reports success. Otherwise the user is
            // told that no source engagement matched.
            if (Variance.AutofillPy(Eng, _session.Doc.Engagements)) { _session.MarkDirty(); RebuildTables(); }
            else MB.Show("No matching previous-year engagement with CY figures was found.",
                "Autofill PY", MessageBoxButton.OK, MessageBoxImage.Information);
        }, "FlatButton");
        autofill.FontSize = 10.5;
        autofill.IsEnabled = !Locked;
        autofill.ToolTip = "Copy PY figures from the previous year's engagement";

        var printBtn = Ui.Button("PRINT", Print, "GhostButton"); printBtn.FontSize = 11;
        var excelBtn = Ui.Button("EXCEL TEMPLATE", ExportExcel, "GhostButton"); excelBtn.FontSize = 11;
        excelBtn.ToolTip = "Save this table as an .xlsx — edit the lines and figures in Excel, then import it back";
        var importBtn = Ui.Button("IMPORT EXCEL…", ImportExcel, "GhostButton"); importBtn.FontSize = 11;
        importBtn.IsEnabled = !Locked;
        importBtn.ToolTip = "Replace this table with an edited copy of the exported sheet";
        var header = Ui.HStack(8,
            Ui.Text("CY label:", 12, color: "muted"), cyLabel, Ui.Text("PY label:", 12, color: "muted"), pyLabel,
            autofill, excelBtn, importBtn, printBtn);
        foreach (var child in header.Children)
            if (child is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;

        _bsGrid = new Grid();
        _plGrid = new Grid();
        var bsTitle = Ui.Display("Balance Sheet", 16, true, "text");
        var plTitle = Ui.Display("Profit & Loss", 16, true, "text");
        plTitle.Margin = new Thickness(0, 26, 0, 0);
        var body = Ui.VStack(8, bsTitle, _bsGrid, plTitle, _plGrid);
        RebuildTables();

        var scroller = new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            // The tables keep a 820px design width. When the window grows past
            // it, widen the content instead of leaving an empty band on the
            // right — the star-sized columns then soak up the slack.
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        body.MinWidth = 820;
        scroller.ScrollChanged += (_, _) =>
        {
            // Example: a 1000px viewport sets the body to 1000px. A 700px viewport keeps it at
            // 820px and shows the horizontal scrollbar. Changing Width re-runs layout and raises
            // ScrollChanged again; the 0.5px tolerance makes that second event do nothing.
            double target = Math.Max(820, scroller.ViewportWidth);
            if (Math.Abs(body.Width - target) > 0.5) body.Width = target;
        };
        return Ui.TabPage("BS & P&L Variance Analysis", header, scroller, false);
    }

    /// <summary>
    /// Balance sheet first, then profit and loss. Each BuildTable call starts a fresh cell list, so
    /// Tab never crosses from one table into the other.
    /// </summary>
    private void RebuildTables() { BuildTable(_bsGrid, Va.RowsBs); BuildTable(_plGrid, Va.RowsPl); }

    /// <summary>Register a table cell so Tab moves to the next cell of the same
    /// table and Shift+Tab to the previous one.</summary>
    private TextBox Cell(TextBox box)
    {
        // Takes a local copy of the list that is current when the box is registered. A later
        // rebuild that swaps _cells does not redirect this box's Tab handling.
        var cells = _cells;
        cells.Add(box);
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Tab) return;
            bool up = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            int from = cells.IndexOf(box);
            int to = from + (up ? -1 : 1);
            // At the first or last cell, or for a box no longer in the list, the key is left
            // unhandled and WPF's normal Tab navigation applies.
            if (from < 0 || to < 0 || to >= cells.Count) return;
            cells[to].Focus();
            cells[to].SelectAll();
            e.Handled = true;
        };
        return box;
    }

    private void BuildTable(Grid grid, List<VarianceRow> rows)
    {
        // Clears the tab list and all grid content, so calling this again for the same rows gives
        // a clean rebuild. The row buttons rely on that.
        _cells = [];
        grid.Children.Clear(); grid.RowDefinitions.Clear(); grid.ColumnDefinitions.Clear();
        // Seven columns: line item (3*, min 240), CY and PY (120 each), variance (105), % (75),
        // remarks (2*, min 150) and row actions (100). For example, i == 3 gives 105 and i == 1
        // gives 120.
        for (int i = 0; i < 7; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 0 ? new GridLength(3, GridUnitType.Star)
                      : i == 5 ? new GridLength(2, GridUnitType.Star)
                      : new GridLength(i == 6 ? 100 : i == 4 ? 75 : i == 3 ? 105 : 120),
                MinWidth = i == 0 ? 240 : i == 5 ? 150 : 0
            });
        // Compute returns, keyed by row Id, the cy and py values of the total rows. Item rows are
        // parsed in place instead.
        var computed = Variance.Compute(rows);
        var totalTexts = new Dictionary<string, (TextBlock cy, TextBlock py, TextBlock varT, TextBlock pct)>();
        int r = 0;
        AddHeaderRow(grid, ref r);
        for (int idx = 0; idx < rows.Count; idx++)
        {
            var row = rows[idx];
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int gridRow = r++;
            // Copies the loop index so the add and delete buttons each capture their own row
            // position.
            int at = idx;
            switch (row.Type)
            {
                case "header":
                    var hd = MakeLabelBox(row, true, "accent");
                    // A section header spans the first six columns and keeps column 6 free for its
                    // row buttons.
                    Grid.SetRow(hd, gridRow); Grid.SetColumn(hd, 0); Grid.SetColumnSpan(hd, 6);
                    grid.Children.Add(hd);
                    break;
                case "item":
                    var lb = MakeLabelBox(row, false, "text");
                    var cy = MakeAmountBox(row.Cy, v => { row.Cy = v; _session.MarkDirty(); RecomputeTotalsPanel(); });
                    var py = MakeAmountBox(row.Py, v => { row.Py = v; _session.MarkDirty(); RecomputeTotalsPanel(); });
                    var varT = MakeCell("", true);
                    var pctT = MakeCell("", true);
                    // Item rows pass no CY/PY blocks because their amounts are the editable boxes
                    // themselves. Text that does not parse counts as 0 here.
                    void Refresh() => SetVarianceTexts(null, null, varT, pctT, SafeParse(row.Cy), SafeParse(row.Py));
                    var rem = Cell(Ui.Input(row.Remarks, false));
                    rem.FontSize = 12; rem.IsEnabled = !Locked;
                    rem.TextChanged += (_, _) => { row.Remarks = rem.Text; _session.MarkDirty(); };
                    cy.TextChanged += (_, _) => Refresh();
                    py.TextChanged += (_, _) => Refresh();
                    // Fills the variance and % cells once before the user edits anything.
                    Refresh();
                    Place(grid, gridRow, lb, cy, py, varT, pctT, rem);
                    break;
                case "total":
                    var tl = MakeLabelBox(row, true, "text");
                    var tcy = MakeCell("", true); var tpy = MakeCell("", true);
                    var tv = MakeCell("", true); var tp = MakeCell("", true);
                    tcy.FontWeight = tpy.FontWeight = FontWeights.SemiBold;
                    var trem = Cell(Ui.Input(row.Remarks, false));
                    trem.FontSize = 12; trem.IsEnabled = !Locked;
                    trem.TextChanged += (_, _) => { row.Remarks = trem.Text; _session.MarkDirty(); };
                    // Records the total's text blocks so RecomputeTotalsPanel can update them
                    // later without a rebuild. A total whose Id is missing from Compute's result
                    // stays blank.
                    totalTexts[row.Id] = (tcy, tpy, tv, tp);
                    if (computed.TryGetValue(row.Id, out var tc)) SetVarianceTexts(tcy, tpy, tv, tp, tc.cy, tc.py);
                    Place(grid, gridRow, tl, tcy, tpy, tv, tp, trem);
                    break;
            }
            var actions = Ui.HStack(2);
            if (!Locked)
            {
                actions.Children.Add(RowBtn("＋", () =>
                {
                    // Inserts the new item directly below this row. The table is then rebuilt so
                    // every captured index matches the list again.
                    rows.Insert(at + 1, NewItemRow());
                    _session.MarkDirty(); BuildTable(grid, rows);
                }));
                actions.Children.Add(RowBtn("✕", () =>
                {
                    rows.RemoveAt(at);
                    _session.MarkDirty(); BuildTable(grid, rows);
                }));
            }
            // Headers get no open-point flag. The flag key is "var:" plus the row Id, and a blank
            // label is shown as "line item".
            if (row.Type != "header")
                actions.Children.Add(OpenPointsPanel.FlagButton(_session, Eng, Locked, "var:" + row.Id,
                    "Variance — " + (row.Label.Trim().Length > 0 ? row.Label : "line item"), _win));
            Grid.SetRow(actions, gridRow); Grid.SetColumn(actions, 6);
            grid.Children.Add(actions);

            // Live recompute of the table's totals.
            void RecomputeTotalsPanel()
            {
                // Recomputes every total from the whole row list, so an edit to one item refreshes
                // all totals. totalTexts is complete by the time the user can type.
                var comp2 = Variance.Compute(rows);
                foreach (var t in rows.Where(rr => rr.Type == "total"))
                {
                    if (totalTexts.TryGetValue(t.Id, out var tt) && comp2.TryGetValue(t.Id, out var tc2))
                        SetVarianceTexts(tt.cy, tt.py, tt.varT, tt.pct, tc2.cy, tc2.py);
                }
            }
        }
    }

    /// <summary>
    /// The id is "row_" plus the first 8 of the GUID's 32 hex digits in "N" format.
    /// </summary>
    private static VarianceRow NewItemRow() => new() { Id = "row_" + Guid.NewGuid().ToString("N")[..8], Label = "New line item", Type = "item" };

    private void AddHeaderRow(Grid grid, ref int r)
    {
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The CY and PY headings come from the user-editable labels. The last column is the
        // unlabelled actions column.
        string[] cols = ["Line item", Va.CyLabel, Va.PyLabel, "Variance", "%", "Remarks", ""];
        for (int i = 0; i < cols.Length; i++)
        {
            var h = Ui.Text(cols[i], 12, true, "muted");
            h.Margin = new Thickness(6, 2, 6, 6);
            // Right-aligns the four numeric headings so they line up with their figures.
            if (i >= 1 && i <= 4) h.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetRow(h, r); Grid.SetColumn(h, i); grid.Children.Add(h);
        }
        r++;
    }

    private TextBox MakeLabelBox(VarianceRow row, bool bold, string colorKey)
    {
        var box = Cell(Ui.Input(row.Label, false));
        box.FontSize = 12; box.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
        // Colour comes from a dynamic resource, so it follows theme changes without a rebuild.
        box.SetResourceReference(TextBox.ForegroundProperty, "C." + colorKey);
        box.Background = Brushes.Transparent; box.BorderThickness = new Thickness(0);
        box.IsEnabled = !Locked;
        box.TextChanged += (_, _) => { row.Label = box.Text; _session.MarkDirty(); };
        return box;
    }

    private TextBox MakeAmountBox(string value, Action<string> onChange)
    {
        var box = Cell(Ui.Input(value, false));
        box.FontSize = 12; box.FontFamily = Ui.Mono; box.TextAlignment = TextAlignment.Right;
        box.IsEnabled = !Locked;
        // Passes the raw text through unparsed. Parsing happens only when variance and totals are
        // shown.
        box.TextChanged += (_, _) => onChange(box.Text);
        return box;
    }

    private static TextBlock MakeCell(string text, bool right)
    {
        var t = Ui.Text(text, 12, color: "text");
        t.FontFamily = Ui.Mono;
        t.Margin = new Thickness(6, 6, 6, 2);
        if (right) t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    private static Button RowBtn(string glyph, Action onClick)
    {
        var b = Ui.Button(glyph, onClick, "GhostButton"); b.FontSize = 10; b.Padding = new Thickness(5, 1, 5, 1); return b;
    }

    private static void Place(Grid grid, int row, params FrameworkElement[] cells)
    {
        for (int i = 0; i < cells.Length; i++)
        {
            Grid.SetRow(cells[i], row); Grid.SetColumn(cells[i], i);
            // Column positions follow argument order. Text boxes after the first column get a
            // small margin, and the label box keeps its borderless look.
            if (cells[i] is TextBox tb && i > 0) tb.Margin = new Thickness(3, 1, 3, 1);
            grid.Children.Add(cells[i]);
        }
    }

    private static double SafeParse(string s)
    {
        // Only a FormatException is turned into 0; any other exception from ParseAmount still
        // propagates.
        try { return Variance.ParseAmount(s); } catch (FormatException) { return 0; }
    }

    private static void SetVarianceTexts(TextBlock? cyT, TextBlock? pyT, TextBlock varT, TextBlock pctT, double cy, double py)
    {
        if (cyT != null) cyT.Text = cy.ToString("N2", global::System.Globalization.CultureInfo.InvariantCulture);
        if (pyT != null) pyT.Text = py.ToString("N2", global::System.Globalization.CultureInfo.InvariantCulture);
        // Variance is CY minus PY. Formatting uses the invariant culture, so 1234.5 shows as
        // "1,234.50".
        double v = cy - py;
        varT.Text = v.ToString("N2", global::System.Globalization.CultureInfo.InvariantCulture);
        if (py != 0)
        {
            // Dividing by |PY| makes the sign of the percentage match the sign of the variance.
            // Example: CY 120 and PY -100 give a variance of 220 and 220.0%, shown as an increase.
            double pct = v / Math.Abs(py) * 100;
            pctT.Text = pct.ToString("N1", global::System.Globalization.CultureInfo.InvariantCulture) + "%";
            // A percentage at or above the catalogue threshold, in either direction, is shown in
            // bold.
            bool material = Math.Abs(pct) >= Catalog.DefaultVariance.ThresholdPct;
            pctT.SetResourceReference(TextBlock.ForegroundProperty, pct >= 0 ? "C.success" : "C.danger");
            pctT.FontWeight = material ? FontWeights.Bold : FontWeights.Normal;
        }
        else
        {
            // With no PY figure there is no base to compare against, so a muted dash is shown
            // instead.
            pctT.Text = "—";
            pctT.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
            pctT.FontWeight = FontWeights.Normal;
        }
    }

    /// <summary>Hand the two tables to Excel — edit the lines and figures, then
    /// import the same file back. Rows carry their Id, so the totals' formulas
    /// stay attached to the right lines after the sheet is edited.</summary>
    private void ExportExcel()
    {
        // Stops here when the app says the save is blocked for read-only use.
        if (App.BlockedReadOnly("Saving the sheet to Excel", _win)) return;
        // Splitting on invalid file-name characters and joining the pieces removes them. Example:
        // "A/B Ltd" becomes "AB Ltd".
        string file = string.Concat($"Variance {_session.Doc.CompanyName} {Eng.FinancialYear}"
            .Split(Path.GetInvalidFileNameChars()));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the variance sheet",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = file + ".xlsx"
        };
        if (dlg.ShowDialog(_win) != true) return;
        try
        {
            // ToSheet writes both tables of the current analysis into a single "Variance" sheet.
            Xlsx.Save(dlg.FileName, "Variance", VarianceSheet.ToSheet(Va), VarianceSheet.Widths);
            if (MB.Show($"Saved to:{Environment.NewLine}{Environment.NewLine}{dlg.FileName}{Environment.NewLine}{Environment.NewLine}" +
                        "Edit the lines, figures and remarks in Excel, then use IMPORT EXCEL to bring them back. Keep the Id column — it is what keeps the totals' formulas attached to their rows." +
                        $"{Environment.NewLine}{Environment.NewLine}Open it now?", "Variance",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                global::System.Diagnostics.Process.Start(
                    new global::System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MB.Show("Could not save the workbook: " + ex.Message, "Variance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Replace both tables with an edited copy of the exported sheet.
    /// Wholesale, not a merge: the sheet is the lines in their new order.</summary>
    private void ImportExcel()
    {
        // Guards against a locked engagement even though the button is already disabled.
        if (Locked) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the edited variance sheet",
            Filter = "Excel workbook (*.xlsx)|*.xlsx|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(_win) != true) return;
        try
        {
            // The sheet is parsed and validated before anything changes. The current rows of both
            // tables are passed in too, and a failure lands in the catch block below with the
            // tables untouched.
            var (bs, pl) = VarianceSheet.FromSheet(Xlsx.Read(dlg.FileName), Va.RowsBs.Concat(Va.RowsPl));
            string question = $"Replace this engagement's variance tables with the sheet?{Environment.NewLine}{Environment.NewLine}" +
                              $"Balance Sheet: {bs.Count} line(s){Environment.NewLine}Profit & Loss: {pl.Count} line(s)" +
                              $"{Environment.NewLine}{Environment.NewLine}What is on the tab now is replaced, not merged.";
            if (MB.Show(question, "Import variance", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                != MessageBoxResult.OK) return;
            // Empties and refills the existing lists instead of assigning new ones, so the same
            // list objects stay attached to the analysis.
            Va.RowsBs.Clear(); Va.RowsBs.AddRange(bs);
            Va.RowsPl.Clear(); Va.RowsPl.AddRange(pl);
            _session.MarkDirty();
            RebuildTables();
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MB.Show("Could not import that file: " + ex.Message, "Import variance", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Print()
    {
        string Table(string title, List<VarianceRow> rows)
        {
            var computable = Variance.Compute(rows);
            // Builds the rows with the same rules as the screen: totals come from Compute and
            // items are parsed with SafeParse. The print shows neither colour nor bold for the
            // percentages.
            string body = string.Join("", rows.Select(row =>
            {
                if (row.Type == "header")
                    return $"<tr><td colspan=\"6\" style=\"background:#f0f0f0;font-weight:bold\">{HtmlPrinter.Esc(row.Label)}</td></tr>";
                double cy, py;
                if (row.Type == "total" && computable.TryGetValue(row.Id, out var c)) { cy = c.cy; py = c.py; }
                else { cy = SafeParse(row.Cy); py = SafeParse(row.Py); }
                var v = cy - py;
                string pctText = py != 0 ? (v / Math.Abs(py) * 100).ToString("N1") + "%" : "—";
                var bold = row.Type == "total" ? " style=\"font-weight:bold\"" : "";
                return $"<tr{bold}><td>{HtmlPrinter.Esc(row.Label)}</td><td class=\"num\">{cy:N2}</td><td class=\"num\">{py:N2}</td>" +
                       $"<td class=\"num\">{v:N2}</td><td class=\"num\">{pctText}</td><td>{HtmlPrinter.Esc(row.Remarks)}</td></tr>";
            }));
            return $"<h2>{HtmlPrinter.Esc(title)}</h2><table><tr><th>Line item</th><th class=\"num\">{HtmlPrinter.Esc(Va.CyLabel)}</th>" +
                   $"<th class=\"num\">{HtmlPrinter.Esc(Va.PyLabel)}</th><th class=\"num\">Variance</th><th class=\"num\">%</th><th>Remarks</th></tr>{body}</table>";
        }
        // Prints both tables together in one HTML document, titled with the company name and
        // labelled with the engagement.
        HtmlPrinter.Print("Variance Analysis — " + _session.Doc.CompanyName, Eng.Label,
            Table("Balance Sheet", Va.RowsBs) + Table("Profit & Loss", Va.RowsPl), false);
    }
}
