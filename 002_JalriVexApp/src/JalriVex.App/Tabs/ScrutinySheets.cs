using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalriVex.Core;
using JalriVex.Core.Scrutiny;

namespace JalriVex.App.Tabs;

/// <summary>
/// Two sheets the finishing schedule could not show. The first is every account of a schedule,
/// whether or not it drew a remark; the second is the whole year of every expense ledger, because
/// an expense that a month never brought in is a finding, and the movement scrutiny flags one that
/// comes and goes as much as one that has stopped.
/// </summary>
static class ScrutinySheets
{
    public static FrameworkElement? Build(LedgerScrutiny s, Engagement eng, int recurRows = 14)
    {
        var sch = ScrutinySchedules.For(s.Monthly, eng);
        var rec = ScrutinySchedules.Recurring(s.Monthly, eng);
        // Both lists come from the same monthly figures; when neither has anything the whole
        // section is left out and the caller gets null rather than an empty card.
        if (sch.Count == 0 && rec.Count == 0) return null;

        var items = new List<UIElement>();
        foreach (var x in sch) items.Add(Sheet(x));
        if (rec.Count > 0) items.Add(Expenses(rec, recurRows));

        var head = Ui.SectionHead("Schedules", "accent");
        head.Margin = new Thickness(0, 20, 0, 8);
        return Ui.VStack(0, head, Ui.Card(Ui.VStack(22, items.ToArray()), 14));
    }

    private static FrameworkElement Sheet(ScrutinySchedules.Schedule sch)
    {
        var g = Table(Star(3, 180), Fixed(120), Fixed(120), Star(2, 150));
        int r = 0;
        Head(g, r++, "Particulars", "This year", "Last year", "");
        foreach (var l in sch.Rows)
        {
            var label = l.Label.Length > 0 ? l.Label : "(no note line)";
            // A count above one means several ledgers were merged into this line.
            if (l.Count > 1) label += $"   ({l.Count} ledgers)";
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(g, r, 0, label, flag: l.Flag);
            Figure(g, r, 1, l.Cy);
            Figure(g, r, 2, l.Py);
            Cell(g, r, 3, l.Note, muted: true);
            r++;
        }
        // The totals are the schedule's own figures, not a sum of the rows drawn above.
        Total(g, r, 1, 2, sch.Cy, sch.Py);

        var title = Ui.Text(sch.Title, 12, true);
        title.TextWrapping = TextWrapping.Wrap;
        var basis = Ui.Text(sch.Basis, 10.5, false, "muted");
        basis.TextWrapping = TextWrapping.Wrap;
        var items = new List<UIElement>
        {
            Ui.HStack(8, title, Ui.Stamp(sch.Clean ? "OK" : "LOOK", sch.Clean ? "status_done" : "status_ip", 8.5)),
            basis,
            g,
        };
        items.AddRange(Arising(sch.Observations));
        return Ui.VStack(6, items.ToArray());
    }

    private static FrameworkElement Expenses(List<ScrutinySchedules.Recur> all, int show)
    {
        // The remarkable ones first, so the ten or so scrutiny has written up are not buried under
        // six hundred that are clean — and so the verdict says something:
        var shown = all.Where(x => x.Flag).Concat(all.Where(x => !x.Flag)).Take(show).ToList();

        var g = Table(Star(3, 180), Fixed(72), Fixed(120), Fixed(120), Star(3, 200));
        int r = 0;
        Head(g, r++, "Expense ledger", "Months", "For the year", "Per month", "Scrutiny remark");
        foreach (var x in shown)
        {
            // An expense does not have to recur every month, so there is no run of missing months
            // listed here as though it damns the ledger — that is the reading of a payroll (a T&P
            // month is not an omission) carried onto the wrong book, and an expense ledger is not a
            // cycle to be completed. What belongs here is whether it ran the months, which for an
            // expense is how often it was charged, and what it cost when it was.
            Cell(g, r, 0, x.Ledger, flag: x.Flag);
            Cell(g, r, 1, $"{x.Active}/{x.Expected}", flag: x.Flag, right: true, mono: true);
            Figure(g, r, 2, x.Total);
            Figure(g, r, 3, x.Average);
            Cell(g, r, 4, x.Verdict, muted: true);
            r++;
        }
        // The total is over every ledger, not only the rows shown, so it can exceed what the
        // visible lines add to. A pyCol of -1 leaves out the last-year figure, since this sheet
        // has no such column.
        Total(g, r, 2, -1, all.Sum(x => x.Total), 0);

        var head = Ui.Text("Expense scrutiny — month by month", 12, true);
        int raised = all.Count(x => x.Flag);
        var note = Ui.Text($"{all.Count:N0} expense ledgers over the twelve months of the year; {raised:N0} raised for "
                         + "enquiry. An expense that should recur every month and appears in nine of them is a completeness question no entry-level test can see.",
                           10.5, false, "muted");
        note.TextWrapping = TextWrapping.Wrap;
        // The stamp counts flags across all ledgers, so a flagged ledger cut off by the row limit
        // still turns it to LOOK.
        var items = new List<UIElement> { Ui.HStack(8, head, Ui.Stamp(raised == 0 ? "OK" : "LOOK", raised == 0 ? "status_done" : "status_ip", 8.5)), note, g };
        // For example, 620 ledgers with the default limit of 14 shows 14 rows and then "…and 606
        // more ledgers".
        if (all.Count > shown.Count)
            items.Add(Ui.Text($"…and {all.Count - shown.Count:N0} more ledgers, every one of them on the "
                            + "Expense scrutiny sheet of the workbook.", 10.5, false, "muted"));
        return Ui.VStack(6, items.ToArray());
    }

    private static IEnumerable<UIElement> Arising(List<string> obs)
    {
        if (obs.Count == 0) { yield return Note("Nothing arising.", "muted"); yield break; }
        int n = 0;
        // At most six are listed, numbered from 1. For example, nine observations show six and
        // then "…and 3 more".
        foreach (var o in obs.Take(6)) yield return Note($"{++n}.  {o}");
        if (obs.Count > 6)
            yield return Note($"…and {obs.Count - 6} more, all of them in the workbook.", "muted");
    }

    private static FrameworkElement Note(string text, string colorKey = "text")
    {
        var t = Ui.Text(text, 11, false, colorKey);
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 2, 0, 0);
        return t;
    }

    // --- a tiny table, to the same shape as SummarySheets ------------------------------------

    private static ColumnDefinition Star(double w, double min) => new() { Width = new GridLength(w, GridUnitType.Star), MinWidth = min };
    private static ColumnDefinition Fixed(double w) => new() { Width = new GridLength(w) };

    private static Grid Table(params ColumnDefinition[] cols)
    {
        var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var c in cols) g.ColumnDefinitions.Add(c);
        return g;
    }

    private static void Head(Grid g, int r, params string[] labels)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Labels beyond the column count are dropped. An empty label leaves its column heading
        // blank but still gets the rule.
        for (int c = 0; c < labels.Length && c < g.ColumnDefinitions.Count; c++)
        {
            if (labels[c].Length == 0) continue;
            // Figure columns are the fixed-width ones, so a fixed width is what decides a
            // right-aligned heading. A new numeric column must be Fixed for its heading to line up
            // over its figures.
            bool right = g.ColumnDefinitions[c].Width.IsAbsolute;
            Cell(g, r, c, labels[c], right: right, muted: true, bold: true);
        }
        var line = Ui.Rule("input_border");
        Grid.SetRow(line, r); Grid.SetColumnSpan(line, g.ColumnDefinitions.Count);
        // The rule shares the heading row and sits at its bottom edge. In the total row below, it
        // sits at the top edge instead, so the two rules frame the body.
        line.VerticalAlignment = VerticalAlignment.Bottom;
        g.Children.Add(line);
    }

    private static void Total(Grid g, int r, int cyCol, int pyCol, double cy, double py)
    {
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(g, r, 0, "Total", bold: true);
        Figure(g, r, cyCol, cy, bold: true);
        if (pyCol >= 0) Figure(g, r, pyCol, py, bold: true);
        var line = Ui.Rule("border");
        Grid.SetRow(line, r); Grid.SetColumnSpan(line, g.ColumnDefinitions.Count);
        line.VerticalAlignment = VerticalAlignment.Top;
        g.Children.Add(line);
    }

    /// <summary>A zero is a dash, not a line of noughts, so the column is readable down to what it adds.</summary>
    private static void Figure(Grid g, int r, int col, double v, bool bold = false) =>
        Cell(g, r, col, v == 0 ? "—" : v.ToString("N0"), right: true, mono: true, bold: bold);

    private static void Cell(Grid g, int r, int col, string text, bool flag = false,
                             bool right = false, bool mono = false, bool muted = false, bool bold = false)
    {
        // A flag outranks muted, so a flagged cell is always in the danger colour.
        var t = Ui.Text(text, right || mono ? 11 : 11.5, bold, flag ? "danger" : muted ? "muted" : "text");
        if (mono) t.FontFamily = Ui.Mono;
        t.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        // Figures never wrap, so a long number widens nothing and stays on one line.
        t.TextWrapping = right ? TextWrapping.NoWrap : TextWrapping.Wrap;
        // Only the first column sits flush left. Every other cell keeps a 10-unit gap from its
        // neighbour.
        t.Margin = new Thickness(col == 0 ? 0 : 10, 3, 0, 3);
        t.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(t, r); Grid.SetColumn(t, col);
        g.Children.Add(t);
    }
}
