/*
 * Lists every visible clause whose catalogue schedule has at least one workable table, with
 * per-clause progress and an OPEN button that shows a modal dialog for that clause. In the dialog,
 * each table becomes a card whose grid is bound to the row lists returned by Schedules.Rows. Cell
 * edits write straight into those lists and mark the session dirty. Adding, deleting or pasting
 * lines calls a rebuild closure that redraws the whole dialog. Html turns each clause's stored
 * rows into HTML tables, and both the dialog's PRINT and the tab's PRINT ALL use it. Once the
 * dialog closes, the tab rebuilds so its counts match what was entered.
 */
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// "Form No. 26 — Schedules": the tables the Form asks for, clause by clause.
/// Each clause's tables can be filled in, and printed with the clause.
/// </summary>
public sealed class SchedulesTab
{
    /// <summary>
    /// Keeps the order of WorkpaperList.Visible and drops clauses that have no schedule or whose
    /// tables are all unworkable.
    /// </summary>
    public static List<Sheet> Sheets(Engagement eng) => WorkpaperList.Visible(eng)
        .Select(r => new { r, s = Catalog.ScheduleFor(r.Key, eng) })
        .Where(x => x.s != null && x.s.Tables.Any(Schedules.IsWorkable))
        .Select(x => new Sheet(x.r.Key, x.r.Num, x.r.Name, x.s!)).ToList();

    private readonly DocumentSession session;
    private readonly EngagementWindow win;
    /// <summary>
    /// Emptied and refilled on every Rebuild; Build hands it to the page once.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Header summary, rewritten on each Rebuild.
    /// </summary>
    private readonly TextBlock _badge = Ui.Text("", 12, color: "muted");

    public SchedulesTab(DocumentSession session, EngagementWindow win)
    { this.session = session; this.win = win; }

    private Engagement Eng => win.Eng;
    private bool Locked => win.IsLocked;

    public sealed record Sheet(string Key, string Num, string Name, ClauseSchedule Sched);

    public FrameworkElement Build()
    {
        Rebuild();
        return Ui.TabPage("Form No. 26 — Schedules", Reg.Header(_badge,
            Ui.Button("PRINT ALL", PrintAll, "GhostButton")), _body, true);
    }

    private void Rebuild()
    {
        _body.Children.Clear();
        var all = Sheets(Eng);
        // Progress is called twice per sheet, once for its Total and once for its Answered count.
        int total = all.Sum(s => Schedules.Progress(Eng, s.Key, s.Sched).Total);
        int done = all.Sum(s => Schedules.Progress(Eng, s.Key, s.Sched).Answered);
        _badge.Text = $"{all.Count} clauses · {total} tables · {done} started";

        _body.Children.Add(Ui.Text(
            "These are the tables Form No. 26 asks for, clause by clause. Open one to fill it in — the figures entered here print with the clause and go into the full export.",
            12, color: "muted"));

        var cols = new List<Reg.Col<Sheet>> {
            Reg.C<Sheet>("Clause", 80, s => Reg.Computed(() => s.Num, color: "accent")),
            Reg.Flex<Sheet>("Particulars", s =>
            {
                var particulars = Ui.Text(s.Name, 12.5, color: "text");
                particulars.TextWrapping = TextWrapping.Wrap;
                particulars.VerticalAlignment = VerticalAlignment.Center;
                return particulars;
            }, 2),
            Reg.Flex<Sheet>("Tables", s =>
            {
                var tables = Ui.Text(string.Join("\n",
                    s.Sched.Tables.Where(Schedules.IsWorkable).Select(x => "· " + x.Caption)), 11.5, color: "muted");
                tables.TextWrapping = TextWrapping.Wrap;
                return tables;
            }, 3),
            Reg.C<Sheet>("Filled", 90, s =>
            {
                var (t, d) = Schedules.Progress(Eng, s.Key, s.Sched);
                // Checks d == 0 first, so a table set with t = 0 shows BLANK. For example, d = 3
                // and t = 3 gives FILLED in "ok", while d = 1 and t = 3 gives "1/3" in "warn".
                return Reg.StampCell(d == 0 ? "BLANK" : d == t ? "FILLED" : $"{d}/{t}", d == 0 ? "muted" : d == t ? "ok" : "warn");
            }),
            Reg.C<Sheet>("", 90, s =>
            {
                var open = Ui.Button("OPEN", () =>
                {
                    // Open blocks in ShowDialog, so the Rebuild below runs only after the dialog
                    // is closed.
                    Open(session, win, s.Key, s.Num, s.Name);
                    Rebuild();    // the cover's figures follow what was saved there
                }, "GhostButton");
                open.FontSize = 11;
                open.VerticalAlignment = VerticalAlignment.Center;
                return open;
            })
        };
        var grid = Reg.Build(all, cols, Locked, empty: "This form has no schedules.");
        grid.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(grid);
    }

    private void PrintAll()
    {
        var body = new System.Text.StringBuilder();
        // Each clause gets an escaped heading followed by the same HTML the single-clause PRINT
        // uses.
        foreach (var s in Sheets(Eng))
        {
            body.Append($"<h2>{HtmlPrinter.Esc("Clause " + s.Num + " — " + s.Name)}</h2>");
            body.Append(Html(Eng, s.Key));
        }
        HtmlPrinter.Print("Form No. 26 Schedules — " + session.Doc.CompanyName, Eng.Label, body.ToString());
    }

    // ------------------------------------------------------------ the dialog

    /// <summary>
    /// Opens the schedule dialog for a clause, where its tables are filled in and printed.
    /// </summary>
    public static void Open(DocumentSession session, EngagementWindow win, string key, string num, string name)
    {
        var sched = Catalog.ScheduleFor(key, win.Eng);
        // A clause with no schedule opens nothing and shows no message.
        if (sched is null) return;

        var stack = Ui.VStack(14);

        // Handed to every card so add, delete and paste can redraw all cards. It reads win.Eng and
        // win.IsLocked afresh on each call.
        void Rebuild()
        {
            stack.Children.Clear();
            stack.Children.Add(Ui.Display("Clause " + num + " — " + name, 17, true, "text"));
            stack.Children.Add(Ui.Text("What Form No. 26 requires for this clause.", 12, color: "muted"));
            // The table's position i is passed along because, together with the clause key, it
            // identifies that table's stored rows.
            foreach (var (i, t) in sched.Tables.Select((t, i) => (i, t)))
                stack.Children.Add(TableCard(session, win.Eng, win.IsLocked, key, i, t, Rebuild));
            foreach (var n in sched.Notes)
            {
                var note = Ui.Text(n, 12, color: "muted");
                note.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(note);
            }
        }
        Rebuild();

        // Takes the smaller of a fixed size and the work area less a margin. For example, a
        // 1280-wide work area gives a width of min(1240, 1200) = 1200.
        var dlg = new Window { Owner = win, Title = "Schedule — Clause " + num,
            Width = Math.Min(1240, SystemParameters.WorkArea.Width - 80),
            Height = Math.Min(820, SystemParameters.WorkArea.Height - 60),
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        dlg.SetResourceReference(Control.BackgroundProperty, "C.bg");

        var close = Ui.Button("CLOSE", dlg.Close, "PrimaryButton");
        var pr = Ui.Button("PRINT", () => HtmlPrinter.Print("Clause " + num + " schedule — " + session.Doc.CompanyName,
            win.Eng.Label, "<h2>" + HtmlPrinter.Esc("Clause " + num + " — " + name) + "</h2>" + Html(win.Eng, key), false), "GhostButton");
        var bar = Ui.HStack(8, pr, close);
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        bar.Margin = new Thickness(0, 12, 0, 0);

        var root = new DockPanel { Margin = new Thickness(20) };
        // The bar is docked and added first, so the scroll view, added last, fills the remaining
        // space.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(Ui.Scroll(stack));
        dlg.Content = root;
        dlg.ShowDialog();
    }

    private static FrameworkElement TableCard(DocumentSession session, Engagement eng, bool locked, string key, int index, ScheduleTable t, Action rebuild)
    {
        var head = Ui.Text(t.Caption, 13, true, "text");
        head.TextWrapping = TextWrapping.Wrap;
        // Unworkable tables show only their caption and a note, with no grid or add button.
        if (!Schedules.IsWorkable(t))
        {
            var why = Ui.Text("The columns of this table are not reproduced — see the notified Form.", 12, color: "muted");
            why.TextWrapping = TextWrapping.Wrap;
            return Reg.Panel(Ui.VStack(6, head, why));
        }

        var rows = Schedules.Rows(eng, key, index, t);
        // When the Form gives row labels, the first t.Rows.Count entries of rows stand for those
        // labels.
        bool labelled = t.Rows.Count > 0;

        var cols = new List<Reg.Col<List<string>>>();
        if (labelled)
            cols.Add(Reg.Flex<List<string>>("Particulars", r =>
            {
                // The index is looked up by reference each time the cell is built, because
                // deletions shift positions.
                int i = rows.IndexOf(r);
                if (i < t.Rows.Count)   // given by the Form — shown, not typed
                {
                    var given = Ui.Text(t.Rows[i], 12, color: "text");
                    given.TextWrapping = TextWrapping.Wrap; given.VerticalAlignment = VerticalAlignment.Center;
                    return given;
                }
                // Lines added beyond the Form's own get an editable label instead.
                return Reg.Text(() => Schedules.Label(t, rows, i), v => { Schedules.SetLabel(t, rows, i, v); session.MarkDirty(); }, locked, false);
            }, 2));

        // The first `hidden` columns hold labels and are not shown as cells.
        int hidden = Schedules.LabelColumns(t);
        foreach (var (col, name) in t.Columns.Index())
        {
            if (col < hidden) continue;
            // Amount columns get an amount box and a narrower flex weight (1.0) than text columns
            // (1.4).
            int c = col; bool money = Schedules.IsAmount(name);
            cols.Add(Reg.Flex<List<string>>(name, r =>
            {
                var box = money
                    ? Reg.Amount(() => r[c], v => { r[c] = v; session.MarkDirty(); }, locked)
                    : Reg.Text(() => r[c], v => { r[c] = v; session.MarkDirty(); }, locked, true);
                // The paste hook is attached only when editing is allowed. The row index is passed
                // as a function so it is resolved when the paste happens.
                if (!locked) Paste(box, rows, () => rows.IndexOf(r), c, t.Columns.Count, session, rebuild);
                return box;
            }, money ? 1.0 : 1.4));
        }

        void RemoveLine(List<string> r)    // the Form's own lines stay put
        {
            int i = rows.IndexOf(r);
            if (i < t.Rows.Count)
            {
                MessageBox.Show("This line is printed by the Form itself and cannot be deleted.",
                    "Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Removal and the redraw happen only for lines the user added.
            rows.RemoveAt(i); session.MarkDirty(); rebuild();
        }

        var grid = Reg.Build(rows, cols, locked, onDelete: RemoveLine,
            empty: "No lines yet — add one, or paste a block copied out of Excel into the first cell.");
        // A totals row is added only when the built grid is a Grid, has at least one line, and the
        // table has no total of its own.
        if (grid is Grid g && rows.Count > 0 && !Schedules.HasOwnTotal(t))
            Totals(g, rows, t, labelled);

        var add = Ui.Button("+ ADD LINE", () =>
        {
            // A new line has one empty cell per column, hidden label columns included, so cell
            // indexes match t.Columns.
            rows.Add(Enumerable.Repeat("", t.Columns.Count).ToList());
            session.MarkDirty(); rebuild();
        }, "GhostButton");
        add.FontSize = 11;
        add.IsEnabled = !locked;
        add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 8, 0, 0);

        // Vertical scrolling is disabled here, so height is left to the dialog's outer scroll
        // view.
        var scroller = new ScrollViewer { Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };

        return Reg.Panel(Ui.VStack(6, head, scroller, add));
    }

    /// <summary>
    /// Appends a 1-pixel rule row and a TOTAL row beneath the grid's existing rows.
    /// </summary>
    private static void Totals(Grid g, List<List<string>> rows, ScheduleTable t, bool labelled)
    {
        // Returns early when no column name counts as an amount.
        if (!t.Columns.Any(Schedules.IsAmount)) return;
        // The rule goes into the first row index after the existing rows.
        int any = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
        var rule = new Border
        {
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        rule.SetResourceReference(Border.BackgroundProperty, "C.border");
        Grid.SetRow(rule, any); Grid.SetColumnSpan(rule, g.ColumnDefinitions.Count);
        g.Children.Add(rule);

        int row = any + 1;
        g.RowDefinitions.Add(new RowDefinition());
        void Put(FrameworkElement e, int c)
        { e.Margin = new Thickness(0, 4, 8, 4); Grid.SetRow(e, row); Grid.SetColumn(e, c); g.Children.Add(e); }
        Put(Ui.Text("TOTAL", 10, true, "accent"), labelled ? 1 : 0);
        int hidden = Schedules.LabelColumns(t);
        // The value columns start one place after the TOTAL label's column. For a labelled table
        // with columns [label, Amount, Remarks] and hidden = 1, Amount's sum lands in grid column
        // 2.
        int col = labelled ? 2 : 1;
        foreach (var (i, name) in t.Columns.Index())
        {
            if (i < hidden) continue;
            if (Schedules.IsAmount(name))
            {
                var (sum, n) = Schedules.Total(rows, i);
                // A column gets a figure only when Total counted at least one value. The figure
                // uses N2 formatting under the current culture.
                if (n > 0) Put(Reg.Computed(() => sum.ToString("N2"), color: "text"), col);
            }
            col++;
        }
    }

    /// <summary>Excel hands over a tab-separated, possibly newline-laden block.</summary>
    private static void Paste(TextBox box, List<List<string>> rows, Func<int> rowIndex, int col, int columns, DocumentSession session, Action rebuild)
    {
        // When the pasted text parses into at least one row, the normal paste is cancelled and the
        // block is applied from the current cell. Otherwise the text pastes into the box as usual.
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            if (e.SourceDataObject?.GetData(DataFormats.UnicodeText) is not string clip) return;
            var block = Schedules.ParsePaste(clip);
            if (block.Count == 0) return;
            e.CancelCommand();
            Schedules.ApplyPaste(rows, rowIndex(), col, block, columns);
            session.MarkDirty();
            rebuild();
        });
    }

    // ------------------------------------------------------------ print form

    public static string Html(Engagement eng, string key)
    {
        var sched = Catalog.ScheduleFor(key, eng);
        // Returns an empty string when the clause has no schedule.
        if (sched is null) return "";
        var sb = new System.Text.StringBuilder("<p><b>What the Form requires for this clause</b></p>");
        foreach (var (i, t) in sched.Tables.Index())
        {
            sb.Append($"<p>{HtmlPrinter.Esc(t.Caption)}</p>");
            if (!Schedules.IsWorkable(t))
            { sb.Append("<p class=\"obs\">The columns of this table are not reproduced — see the notified Form.</p>"); continue; }
            var saved = eng.Schedules.GetValueOrDefault(Schedules.Key(key, i));
            // With nothing stored, it prints one blank row per Form label, or a single blank row
            // when there are no labels. So 0 labels give 1 row and 3 labels give 3.
            var data = saved ?? Enumerable.Range(0, Math.Max(1, t.Rows.Count)).Select(_ => new List<string>()).ToList();
            if (saved is not null)
                data = Schedules.NonEmpty(saved, t);
            int hidden = Schedules.LabelColumns(t);
            // Each shown column keeps its original index, so cells[c] lines up with t.Columns.
            var shown = t.Columns.Index().Where(x => x.Index >= hidden).ToList();

            sb.Append("<table><tr>");
            if (t.Rows.Count > 0) sb.Append("<th></th>");
            foreach (var (_, n) in shown) sb.Append($"<th{(Schedules.IsAmount(n) ? " class=\"num\"" : "")}>{HtmlPrinter.Esc(n)}</th>");
            sb.Append("</tr>");
            foreach (var (r, cells) in data.Index())
            {
                sb.Append("<tr>");
                if (t.Rows.Count > 0) sb.Append($"<td>{HtmlPrinter.Esc(Schedules.Label(t, data, r))}</td>");
                foreach (var (c, n) in shown)
                    sb.Append($"<td{(Schedules.IsAmount(n) ? " class=\"num\"" : "")}>{HtmlPrinter.Esc(c < cells.Count ? cells[c] : "")}</td>");
                sb.Append("</tr>");
            }
            // This mirrors the on-screen rule: a totals row only for tables without their own
            // total and with a shown amount column.
            if (!Schedules.HasOwnTotal(t) && shown.Any(x => Schedules.IsAmount(x.Item)))
            {
                sb.Append("<tr>");
                if (t.Rows.Count > 0) sb.Append("<td><b>Total</b></td>");
                // In a labelled table, "Total" already sits in the label cell, so non-amount
                // columns print empty. In an unlabelled table, the first non-amount column carries
                // "Total" and later ones print empty.
                bool first = t.Rows.Count > 0;
                foreach (var (c, n) in shown)
                {
                    if (!Schedules.IsAmount(n)) { sb.Append(first ? "<td></td>" : "<td><b>Total</b></td>"); first = true; continue; }
                    var (sum, cnt) = Schedules.Total(data, c);
                    // A column where Total counted no values prints an empty cell rather than
                    // 0.00.
                    sb.Append($"<td class=\"num\">{(cnt == 0 ? "" : sum.ToString("N2"))}</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }
        foreach (var n in sched.Notes)
            sb.Append($"<p class=\"obs\">{HtmlPrinter.Esc(n)}</p>");

        return sb.ToString();
    }
}
