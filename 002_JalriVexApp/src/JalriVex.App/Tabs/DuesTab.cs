/*
 * Builds the Statutory Dues tab from the engagement's challan rows: a findings panel first, then
 * one block per tax head with a grid, reading cautions and a total, and a static Html that renders
 * the same grouping for a report. Build creates the page panel and fills it through Render.
 * Rebuild clears and refills it, and is handed to row deletion and to the finding actions so that
 * any change to the list redraws counts, totals and findings. Grid edits write straight onto the
 * ChallanRow and call MarkDirty on the session. The nested FieldDisclosure gives each row a toggle
 * cell and a hidden band, linked through a dictionary it holds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Dues;

namespace JalriVex.App.Tabs;

/// <summary>
/// Statutory Dues tab. Statutory payments of every kind, one block per tax head, period by
/// period, against their due dates. The challans live on the engagement; this tab answers
/// what they say.
/// </summary>
public sealed class DuesTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;
    /// <summary>
    /// Stays null until Build runs; Rebuild checks it so that an early call does nothing.
    /// </summary>
    private StackPanel _page = null!;

    public DuesTab(DocumentSession session, EngagementWindow win) { _session = session; _win = win; }

    /// <summary>
    /// Read through the window on every use, so each render sees the window's current engagement
    /// and lock state.
    /// </summary>
    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;

    public FrameworkElement Build()
    {
        _page = new StackPanel();
        Render();
        var more = Ui.Button("READ MORE CHALLANS…",
            () => ToolShelf.Open("challans", _win, _session, Eng), "GhostButton");
        more.FontSize = 11;
        more.ToolTip = "Open the challans tool to read more, or to re-read the year";
        return Ui.TabPage("Statutory Dues", more, _page);
    }

    private void Rebuild()
    {
        // Build has not run yet, so there is no page to refill.
        if (_page == null) return;
        _page.Children.Clear();
        Render();
    }

    private void Render()
    {
        // Render only appends, which is why Rebuild clears the children before calling it.
        var rows = Eng.Challans;
        if (rows.Count == 0)
        {
            _page.Children.Add(Ui.Card(Ui.VStack(8,
                Ui.Display("No challans on file yet", 15, true),
                Wrapped("Use TOOLS in the top bar to read the client's PF, ESI, professional tax, TDS, TCS and GST challans. What is read here answers Form 3CD clause 20(b) and clause 26, and CARO clause 3(vii)(a)."))));
            return;
        }

        _page.Children.Add(Answers(rows));

        // The heads, in the order Heads.All lists them.
        foreach (var g in rows
            .GroupBy(r => r.Head)
            .OrderBy(g => System.Array.IndexOf(Heads.All, g.Key)))
            _page.Children.Add(HeadBlock(g.Key, g.OrderBy(r => r.Period).ToList()));
    }

    /// <summary>One block per tax head — stamp, count, total.</summary>
    private FrameworkElement HeadBlock(string head, List<ChallanRow> rows)
    {
        // A row with no computable delay counts as not late; only a positive day count adds to the
        // late tally.
        var late = rows.Count(r => (DueDates.DaysLate(r) ?? 0) > 0);

        // With three rows, one of them late, the heading reads "<label> — 3 payments, 1 late";
        // with one on-time row it reads "<label> — 1 payment".
        var section = Ui.SectionHead(
            $"{Heads.Label(head)} — {rows.Count} payment{(rows.Count == 1 ? "" : "s")}" +
            (late > 0 ? $", {late} late" : ""), "accent");
        section.Margin = new Thickness(0, 18, 0, 8);

        // One disclosure per head block: its Toggle fills the Fields column and its Band is handed
        // to the grid as the row detail, so both reach the same row-to-band map.
        var fields = new FieldDisclosure();
        // When locked, no delete callback is passed; otherwise the row is removed from the
        // engagement's own list, not from this block's copy, and the page is rebuilt.
        var grid = Reg.Build(rows, new Reg.Col<ChallanRow>[]
        {
            Reg.C<ChallanRow>("Period", 78, r => Reg.Computed(() => Pretty(r.Period), "text")),
            // The due date sits beside the paid date so lateness is one line, not arithmetic.
            Reg.C<ChallanRow>("Due", 86, r => Reg.Computed(
                () => DueDates.For(r.Head, r.Period)?.ToString("dd MMM yy") ?? "—", "muted")),
            Reg.C<ChallanRow>("Paid", 86, r => Reg.Computed(() => Pretty(r.PaidOn, true), "text")),
            Reg.C<ChallanRow>("Delay", 70, Delay),
            Reg.C<ChallanRow>("Amount", 100, r => Reg.Computed(() => r.Amount.ToString("N0"), "text")),
            Reg.Flex<ChallanRow>("Reference", r => Reg.Computed(
                () => r.Reference.Length > 0 ? r.Reference : "—", "muted"), 1),
            Reg.C<ChallanRow>("Fields", 58, fields.Toggle),
            Reg.C<ChallanRow>("Checked", 62, r => Reg.Check(() => r.Checked,
                v => { r.Checked = v; _session.MarkDirty(); }, Locked, "Tick once this row has been agreed to the challan")),
            Reg.Flex<ChallanRow>("Remarks", r => Reg.Text(() => r.Note, v => { r.Note = v; _session.MarkDirty(); }, Locked), 1.2),
        }, Locked,
            Locked ? null : row => { Eng.Challans.Remove(row); _session.MarkDirty(); Rebuild(); },
            empty: "None.", detail: fields.Band);

        var panel = new StackPanel();
        panel.Children.Add(grid);

        // The cautions ride below the grid, one line each, because a reading note belongs
        // beside the row it was read from.
        foreach (var r in rows.Where(r => r.Caution.Length > 0))
        {
            // The text just added is the last child, so it is cast back to TextBlock to set
            // wrapping and margin.
            panel.Children.Add(Ui.Text($"{Pretty(r.Period)} — {r.Caution}", 10.5, color: "muted"));
            ((TextBlock)panel.Children[^1]).TextWrapping = TextWrapping.Wrap;
            ((TextBlock)panel.Children[^1]).Margin = new Thickness(0, 2, 0, 0);
        }

        // The total sums only this head's rows and is formatted without decimals, as the Amount
        // column is.
        var total = Reg.Computed(() => $"Total   {rows.Sum(r => r.Amount):N0}", "accent");
        total.TextAlignment = TextAlignment.Left;
        total.Margin = new Thickness(0, 6, 0, 0);
        panel.Children.Add(total);

        return Ui.VStack(0, section, Ui.Card(panel));
    }

    /// <summary>"ON TIME", or the days late against the due date — the stamp, not the sum.</summary>
    private static FrameworkElement Delay(ChallanRow r)
    {
        // A null delay shows a dash, zero shows ON TIME, and a delay of 5 shows "5d LATE".
        var d = DueDates.DaysLate(r);
        if (d == null) return Reg.Computed(() => "—", "muted");
        return d == 0 ? Reg.StampCell("ON TIME", "status_done") : Reg.StampCell($"{d}d LATE", "danger");
    }

    // ---------- the answers --------------------------------------------------

    private FrameworkElement Answers(List<ChallanRow> rows)
    {
        var p = Eng.Profile;
        // The CARO findings are asked for only when the engagement profile includes the CARO
        // module.
        var found = DuesFindings.For(rows, Eng.FinancialYear, p.Has(Mod.Caro));

        var panel = new List<UIElement>();
        foreach (var f in found)
        {
            // A finding may have no action; the null label and callback then reach Answer, which
            // shows no button.
            var act = DuesWrite.For(f, _session, Eng, _win, Locked, Rebuild);
            // A clean finding gets the status_done colour, which Answer turns into an OK stamp;
            // any other gets warn and a LOOK stamp.
            panel.Add(Answer(f.Title, f.Verdict, f.Detail,
                f.Clean ? "status_done" : "warn",
                act?.Label.ToUpperInvariant(), act?.Do));
        }

        // Keeps the panel from being an empty card when no findings come back.
        if (panel.Count == 0) panel.Add(Wrapped("Nothing to report from the challans on file."));

        var head = Ui.SectionHead("What these answer", "accent");
        head.Margin = new Thickness(0, 0, 0, 8);
        return Ui.VStack(0, head, Ui.Card(Ui.VStack(12, panel.ToArray())));
    }

    /// <summary>One finding: a coloured stamp, the answer, and the detail lines behind it.</summary>
    private FrameworkElement Answer(string title, string verdict, string detail,
        string colorKey, string? action, System.Action? onClick)
    {
        var top = new DockPanel();
        // The button appears only when both a label and a callback exist, and stays visible but
        // disabled while the engagement is locked.
        if (action != null && onClick != null)
        {
            var b = Ui.Button(action, onClick, "GhostButton");
            b.FontSize = 10;
            b.IsEnabled = !Locked;
            DockPanel.SetDock(b, Dock.Right);
            top.Children.Add(b);
        }

        var big = Ui.Text(title, 12, true);
        big.TextWrapping = TextWrapping.Wrap;
        top.Children.Add(Ui.HStack(8, big, Ui.Stamp(colorKey == "status_done" ? "OK" : "LOOK", colorKey, 8.5)));

        var lines = new List<UIElement>
        {
            top,
            Wrapped2(Ui.Text(verdict, 11.5)),
        };
        // Blank lines are dropped and at most four detail lines are shown; with six lines, four
        // appear followed by "…and 2 more.".
        var rows = detail.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        foreach (var r in rows.Take(4)) lines.Add(Wrapped2(Ui.Text("   " + r, 10.5, color: "muted")));
        if (rows.Length > 4) lines.Add(Wrapped2(Ui.Text($"   …and {rows.Length - 4} more.", 10.5, color: "muted")));

        return Ui.VStack(3, lines.ToArray());
    }

    private static TextBlock Wrapped2(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    /// <summary>
    /// A period has "-01" appended so that it parses as the first of its month and shows as month
    /// and year; a paid-on value is parsed as given and shows day, month and year. Empty input
    /// gives a dash, and text that fails to parse is returned unchanged.
    /// </summary>
    private static string Pretty(string iso, bool date = false)
    {
        if (iso.Length == 0) return "—";
        return System.DateTime.TryParse(date ? iso : iso + "-01", out var d)
            ? d.ToString(date ? "dd MMM yyyy" : "MMM yyyy") : iso;
    }

    private static TextBlock Wrapped(string text)
    {
        var t = Ui.Text(text, "MutedText");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>The per-period HTML for clause 20(b) and clause 26. "" with no challans, so the
    /// caller can score the line N/A next to this one.</summary>
    public static string Html(Engagement eng)
    {
        // Returns the empty string when there are no challans, which the caller uses to mark the
        // line N/A.
        if (eng.Challans.Count == 0) return "";

        var sb = new System.Text.StringBuilder();
        // Same ordering as the tab: a head missing from Heads.All gets index -1 and so comes
        // before every listed head.
        foreach (var g in eng.Challans
            .GroupBy(r => r.Head)
            .OrderBy(g => System.Array.IndexOf(Heads.All, g.Key)))
        {
            sb.Append($"<h3>{Esc(Heads.Label(g.Key))}</h3>");
            // Seven columns; the field row's colspan of 7 and the total row's 4 + 1 + 2 cells must
            // stay in step with this header.
            sb.Append("<table><tr><th>Period</th><th>Due date</th><th>Paid on</th><th>Delay</th><th class='num'>Amount</th><th>Reference</th><th>Remarks</th></tr>");
            foreach (var r in g.OrderBy(r => r.Period))
            {
                var d = DueDates.DaysLate(r);
                // Amounts show two decimals here against none in the grid, and the Remarks cell
                // falls back to the reading caution when no note was typed.
                sb.Append($"<tr><td>{Esc(Pretty(r.Period))}</td>" +
                    $"<td>{(DueDates.For(r.Head, r.Period) is { } du ? du.ToString("dd/MM/yyyy") : "—")}</td>" +
                    $"<td>{Esc(Pretty(r.PaidOn, true))}</td>" +
                    $"<td>{(d == null ? "—" : d == 0 ? "On time" : $"{d} days late")}</td>" +
                    $"<td class='num'>{r.Amount:N2}</td>" +
                    $"<td>{Esc(r.Reference)}</td>" +
                    $"<td>{Esc(r.Note.Length > 0 ? r.Note : r.Caution)}</td></tr>");

                // The fields read off the challan ride under the period they were read from.
                var fields = DuesWorkbook.FieldsOf(r).ToList();
                if (fields.Count > 0)
                    sb.Append("<tr><td colspan='7' style='font-size:8.5pt;padding-left:16px'>" +
                        string.Join(" &nbsp;·&nbsp; ",
                            fields.Select(f => $"<b>{Esc(f.Label)}</b> {Esc(f.Shown)}")) + "</td></tr>");
            }
            // Total spans Period through Delay, so the sum lands under the Amount column.
            sb.Append($"<tr><td colspan='4'><b>Total</b></td><td class='num'><b>{g.Sum(r => r.Amount):N2}</b></td>" +
                "<td></td><td></td></tr></table>");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first so that the entities produced by the next two replacements
    /// are not escaped a second time.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // ---------- the fields behind a row --------------------------------------

    /// <summary>
    /// The fields read off a challan. The compact cell says how many fields were read; the
    /// disclosure behind it is a full-width band beneath the row, built the first time it
    /// is unfolded.
    /// </summary>
    public sealed class FieldDisclosure
    {
        /// <summary>The field-bearing rows → the band beneath each.</summary>
        private readonly Dictionary<ChallanRow, Border> _bands = new();

        /// <summary>
        /// Rows with no read fields get a dash and no button, the same test Band uses, so a toggle
        /// exists only where a band was registered.
        /// </summary>
        public FrameworkElement Toggle(ChallanRow row)
        {
            var fields = DuesWorkbook.FieldsOf(row).ToList();
            if (fields.Count == 0) return Reg.Computed(() => "—", "muted");

            // Declared before it is assigned so the click handler can capture the button and
            // rewrite its caption.
            Button b = null!;
            b = Ui.Button($"{fields.Count} ⌄", () => Flip(row, fields, b), "GhostButton");
            b.FontSize = 10;
            b.Padding = new Thickness(6, 1, 6, 1);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.ToolTip = $"Show the {fields.Count} fields read off this challan";
            return b;
        }

        /// <summary>The disclosure band the host inserts beneath a field-bearing row; hidden
        /// until its toggle flips.</summary>
        public FrameworkElement? Band(ChallanRow row)
        {
            // Returns null for a row with no fields, and no band is stored for it.
            if (!DuesWorkbook.FieldsOf(row).Any()) return null;
            var band = new Border { Visibility = Visibility.Collapsed,
                BorderThickness = new Thickness(2, 0, 0, 0) };
            band.SetResourceReference(Border.BackgroundProperty, "C.panel");
            band.SetResourceReference(Border.BorderBrushProperty, "C.border");
            // Keyed by the row object; calling Band again for the same row replaces the stored
            // band.
            _bands[row] = band;
            return band;
        }

        private void Flip(ChallanRow row, List<(string key, string label, string value)> fields, Button b)
        {
            // If the host never asked for a band for this row, the click does nothing.
            if (!_bands.TryGetValue(row, out var band)) return;
            var shown = band.Visibility != Visibility.Visible;
            // The table is built from the field list captured when the toggle was made and is
            // reused on every later unfolding.
            if (shown && band.Child == null) band.Child = Table(fields);  // built the first time unfolded
            band.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // The caption keeps the field count and flips its arrow to match the band's state.
            b.Content = $"{fields.Count} {(shown ? "⌃" : "⌄")}";
        }

        private static FrameworkElement Table(List<(string key, string label, string value)> fields)
        {
            // label | value, label | value, label | value across the band.
            var g = new Grid();
            // Row count is (count - 1) / 3 + 1; seven fields give three rows, and field 4 lands in
            // row 1 with its label in column 2 and its value in column 3.
            const int cells = 3;  // label | value pairs across the band
            for (int c = 0; c < cells; c++)
            {
                // Each pair adds a wider label column and a value column, six columns in all.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 80 });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
            }
            for (int r = 0; r <= (fields.Count - 1) / cells; r++)
                g.RowDefinitions.Add(new RowDefinition());

            foreach (var (i, f) in fields.Index())
            {
                int r = i / cells, c = (i % cells) * 2;
                Put(g, r, c, Ui.Text(f.label, 9.5, color: "muted"));
                var v = Ui.Text(f.value, 10.5);
                v.FontFamily = Ui.Mono;
                Put(g, r, c + 1, v);
            }
            var panel = Ui.VStack(4, Ui.Text("READ OFF THIS CHALLAN", 9.5, true, "accent"), g);
            panel.Margin = new Thickness(10, 7, 10, 9);
            return panel;
        }


        /// <summary>
        /// Places one element at the given row and column of the grid, with a right gap that
        /// separates it from the next cell.
        /// </summary>
        private static void Put(Grid g, int row, int col, FrameworkElement el)
        {
            el.Margin = new Thickness(0, 1, 10, 1);
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            g.Children.Add(el);
        }
    }
}
