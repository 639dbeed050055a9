/*
 * Builds a scrollable, read-only page that summarises conso tables keyed by file name. It shows
 * four sections in a fixed order: what was read, a check that challans tie to deductee records,
 * and the two Form 3CD clause tables 34(a) and 34(c). The first section works from the raw rows
 * directly. The other three take rows from ConsoFile helpers and pass them to the shared Table
 * renderer. Table shows at most Cap rows and points to the workbook for the rest, with Show
 * formatting each value and Cell placing it in the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.Core.Conso;

namespace JalriVex.App.Tools;

/// <summary>The whole of a conso read, in one place.</summary>
///
/// <remarks>
/// <para>Everything here is computed from the tables the read has already produced, so the page and
/// the workbook cannot disagree.</para>
///
/// <para>The two clauses are the ones a conso file can state outright. What it cannot state is not
/// here, and is not invented.</para>
/// </remarks>
internal static class ConsoOverview
{
    /// <summary>Rows to show in any one place; the rest are in the workbook.</summary>
    private const int Cap = 60;

    public static FrameworkElement Build(System.Collections.Generic.Dictionary<string, ConsoTable> tables)
    {
        var stack = new StackPanel();
        // This section has to stay first, because it alone passes first: true to Section and so
        // gets the smaller top margin.
        stack.Children.Add(WhatWasRead(tables));
        stack.Children.Add(Tie(tables));
        stack.Children.Add(Clause34A(tables));
        stack.Children.Add(Clause34C(tables));
        return Ui.Scroll(stack);
    }

    // --------------------------------------------------------------- the files read

    /// <summary>What turned up, file by file, before anything is asked of it.</summary>
    private static FrameworkElement WhatWasRead(
        System.Collections.Generic.Dictionary<string, ConsoTable> tables)
    {
        var rows = new System.Collections.Generic.List<UIElement>();
        // Each fact becomes one row: a muted key 200 units wide and a wrapping monospaced value,
        // with an empty value shown as an em dash.
        void Line(string k, string v)
        {
            var key = Ui.Text(k, 11.5, color: "muted"); key.Width = 200;
            var val = Ui.Text(v.Length > 0 ? v : "—", 11.5, color: "text");
            val.FontFamily = Ui.Mono; val.TextWrapping = TextWrapping.Wrap;
            rows.Add(Ui.HStack(8, key, val));
        }

        // Flattens the records of every table into one list. The labels below assume that columns
        // 0 to 4 of each row hold file, form, quarter, TAN and deductor, in that order.
        var all = tables.Values.SelectMany(t => t.Rows).ToList();
        Line("Files", Distinct(all, 0));
        Line("Forms", Distinct(all, 1));
        Line("Quarters", Distinct(all, 2));
        Line("TANs", Distinct(all, 3));
        Line("Deductors", Distinct(all, 4));
        // The ordinal sort lists files in the same order whatever order the dictionary was filled
        // in, and each file gets a line with its record count.
        foreach (string file in tables.Keys.OrderBy(k => k, StringComparer.Ordinal))
            Line(ConsoFile.Label(file), tables[file].Rows.Count.ToString("N0") + " record(s)");

        return Section("What was read", Ui.Card(Ui.VStack(4, rows.ToArray()), 14), first: true);
    }

    /// <summary>The distinct non-blank values of a column, in order, a few at most.</summary>
    private static string Distinct(System.Collections.Generic.List<object?[]> rows, int col)
    {
        // Skips rows shorter than the column. A value that is not a string becomes empty and is
        // dropped. Duplicates and ordering both ignore case, so values differing only in case show
        // once.
        var seen = rows.Where(r => col < r.Length).Select(r => r[col] as string ?? "")
                       .Where(s => s.Length > 0)
                       .Distinct(StringComparer.OrdinalIgnoreCase)
                       .OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        // With 9 distinct values, the first six are joined and "…and 3 more" is appended. With
        // none, the empty string makes Line show an em dash.
        return seen.Count switch
        {
            0 => "",
            <= 6 => string.Join("  ·  ", seen),
            _ => string.Join("  ·  ", seen.Take(6)) + $"   …and {seen.Count - 6} more",
        };
    }

    // --------------------------------------------------------------- the agreement check

    /// <summary>Whether the two reports of tax deducted agree.</summary>
    private static FrameworkElement Tie(
        System.Collections.Generic.Dictionary<string, ConsoTable> tables)
    {
        var tie = ConsoFile.ChallanTie(tables);
        // Column 8 of each tie row is the difference. A quarter counts as off only when that
        // difference is at least 1 in absolute value, so -0.75 passes and 1.0 does not. A null or
        // non-double cell counts as 0.
        int off = tie.Count(r => Math.Abs((r[8] as double?) ?? 0) >= 1);

        var body = new StackPanel();
        body.Children.Add(Caveat("A challan line carries the deductee heads as well as the OLTAS ones, and that "
            + "half must equal the deductee records filed under it. A difference is a question for the "
            + "deductor, not a finding about the return: a challan claimed across quarters, a nil challan and "
            + "a return still being corrected all show as one."));
        // The same test is passed as flag, with flagCol 8, so only the Difference cell of an off
        // quarter turns red. The numeric array must be as long as the headers, because Table
        // indexes it by column.
        body.Children.Add(Table(
            new[] { "Deductor", "TAN", "Form", "Quarter", "Challans", "Per the challans", "Deductees", "Per the deductees", "Difference" },
            new[] { false, false, false, false, true, true, true, true, true }, tie,
            flag: r => Math.Abs((r[8] as double?) ?? 0) >= 1, flagCol: 8));

        // The count in the heading covers every tie row, even though the table itself shows at
        // most Cap of them.
        return Section(off == 0 ? "The return ties to itself"
                                : $"The return does not tie — {off} of {tie.Count} quarter(s)", body);
    }

    // --------------------------------------------------------------- 34(a)

    /// <summary>Deducted, by section — Form 3CD clause 34(a), as far as the files state it.</summary>
    private static FrameworkElement Clause34A(
        System.Collections.Generic.Dictionary<string, ConsoTable> tables)
    {
        var sections = ConsoFile.SectionSummary(tables);
        var body = new StackPanel();
        body.Children.Add(Caveat("Every deductee record in the files read, grouped by deductor and section of "
            + "Chapter XVII-B. The Form also asks for the nature of payment, the amount on which tax was "
            + "deductible and the tax deductible at the specified rate — none of which the conso file states. "
            + "This is what the return actually carries; the clause is the auditor's to complete."));
        // Each summary row is read by position, so it must be ordered deductor, TAN, section,
        // amount paid, tax deducted.
        body.Children.Add(Table(new[] { "Deductor", "TAN", "Section", "Total amount paid", "Tax deducted" },
            new[] { false, false, false, true, true }, sections));
        return Section("Form 3CD clause 34(a) — tax deducted, by section", body);
    }

    // --------------------------------------------------------------- 34(c)

    /// <summary>Interest under s.201(1A) / s.206C(7) — clause 34(c), as far as a conso file states it.</summary>
    private static FrameworkElement Clause34C(
        System.Collections.Generic.Dictionary<string, ConsoTable> tables)
    {
        var interest = ConsoFile.InterestPaid(tables);
        var body = new StackPanel();
        body.Children.Add(Caveat("The challans in the files read that carry interest. A conso file records only "
            + "interest that was actually deposited, so payable and paid are one number here — interest that "
            + "fell due and was never paid leaves no challan and cannot appear. Check the clause against the "
            + "TRACES default summary before reporting it."));
        // The date column is marked non-numeric, so a DateTime there is shown by Show as a
        // day-month-year string.
        body.Children.Add(Table(
            new[] { "Deductor", "TAN", "Interest payable", "Amount paid", "Date of payment" },
            new[] { false, false, true, true, false }, interest));
        return Section("Form 3CD clause 34(c) — interest under s.201(1A) / s.206C(7)", body);
    }

    // --------------------------------------------------------------- frame

    private static FrameworkElement Section(string title, UIElement body, bool first = false)
    {
        var head = Ui.SectionHead(title);
        // The first section gets a top margin of 6, every later one 22, so the page does not open
        // with a large gap.
        head.Margin = new Thickness(0, first ? 6 : 22, 0, 8);
        return Ui.VStack(0, head, body);
    }

    private static TextBlock Caveat(string text)
    {
        var t = Ui.Text(text, 10.5, color: "muted");
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 0, 0, 8);
        return t;
    }

    /// <summary>
    /// A read-only table. Edge to edge: no elevation, no shadow.
    /// </summary>
    private static FrameworkElement Table(string[] headers, bool[] numeric,
        System.Collections.Generic.List<object?[]> rows,
        System.Func<object?[], bool>? flag = null, int flagCol = -1)
    {
        // With no rows, a single muted note in a card replaces the grid, instead of showing a
        // header with nothing under it.
        if (rows.Count == 0)
        {
            var none = Ui.Text("Nothing in the files read.", 11.5, color: "muted");
            none.Margin = new Thickness(0, 4, 0, 0);
            return Ui.Card(none, 14);
        }

        var grid = new Grid();
        // Numeric columns are a fixed 130 wide. Text columns share the remaining width equally,
        // none narrower than 90.
        for (int i = 0; i < headers.Length; i++)
            grid.ColumnDefinitions.Add(numeric[i]
                ? new ColumnDefinition { Width = new GridLength(130) }
                : new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 90 });

        int r = 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < headers.Length; i++) Cell(grid, r, i, headers[i], numeric[i], header: true);
        // The rule sits in the header row itself, spanning every column and aligned to the bottom,
        // so it draws as an underline without a grid row of its own.
        var rule = Ui.Rule("input_border");
        Grid.SetRow(rule, r); Grid.SetColumnSpan(rule, headers.Length);
        rule.VerticalAlignment = VerticalAlignment.Bottom;
        grid.Children.Add(rule);
        r++;

        // Only the first Cap rows are placed. With 75 rows, 60 are shown and the note below
        // reports 15 more.
        foreach (var row in rows.Take(Cap))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // With no flag, no row is marked. When a row is flagged, only flagCol turns red, or
            // every cell in the row if flagCol is negative.
            bool off = flag?.Invoke(row) ?? false;
            for (int i = 0; i < headers.Length; i++)
                Cell(grid, r, i, Show(i < row.Length ? row[i] : null, numeric[i]),
                     numeric[i], danger: off && (flagCol < 0 || i == flagCol));
            r++;
        }

        var stack = new StackPanel();
        stack.Children.Add(grid);
        if (rows.Count > Cap)
        {
            var more = Ui.Text($"…and {rows.Count - Cap:N0} more row(s). Every one of them is in the "
                + "workbook — EXPORT ALL on any record tab writes it.", 10.5, color: "muted");
            more.TextWrapping = TextWrapping.Wrap;
            more.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(more);
        }
        return Ui.Card(stack, 14);
    }

    /// <summary>A value as the table shows it — numbers as rupees, the rest as they stand.</summary>
    private static string Show(object? v, bool numeric)
    {
        switch (v)
        {
            case null: return "—";
            case DateTime d: return d.ToString("dd MMM yyyy");
            case double x:
                // A whole number under 100,000 prints with no decimals in any column, so 2500
                // shows as 2,500. In a numeric column, a fractional value or one of 100,000 and
                // over shows two decimals, so 150000 gets ".00". In a text column it is rounded to
                // a whole number.
                return x == Math.Floor(x) && Math.Abs(x) < 100_000 ? x.ToString("N0")
                     : numeric ? (x == 0 ? "—" : x.ToString("N2"))
                     : x.ToString("N0");
            default:
                // A value whose ToString gives null or an empty string is shown as an em dash,
                // like a missing value.
                string? s = v.ToString();
                return s != null && s.Length > 0 ? s : "—";
        }
    }

    private static void Cell(Grid g, int r, int col, string text, bool right,
        bool header = false, bool danger = false)
    {
        var t = Ui.Text(text, 11,
            color: danger ? "danger" : (header ? "muted" : "text"));
        // Numeric cells are monospaced and right-aligned and never wrap or trim, so digits line up
        // down the column. Text cells wrap and end in an ellipsis when cut.
        if (right) t.FontFamily = Ui.Mono;
        t.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        t.TextWrapping = right ? TextWrapping.NoWrap : TextWrapping.Wrap;
        t.TextTrimming = right ? TextTrimming.None : TextTrimming.CharacterEllipsis;
        // Every column but the first gets a 10-unit left gap, so the table stays flush with the
        // card's edge.
        t.Margin = new Thickness(col == 0 ? 0 : 10, 3, 0, 3);
        t.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(t, r); Grid.SetColumn(t, col);
        g.Children.Add(t);
    }
}
