using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

public static partial class Reg
{
    /// <summary>A column with a fixed width.</summary>
    public static Col<T> C<T>(string header, double width, System.Func<T, FrameworkElement> cell) =>
        new(header, width, cell);

    /// <summary>A column with a star width, sharing the remaining space by its weight.</summary>
    public static Col<T> Flex<T>(string header, System.Func<T, FrameworkElement> cell, double weight = 1) =>
        new(header, 0, cell, weight);

    /// <summary>
    /// A register grid: a # column, the given labeled columns, and (unless locked) a delete column; rows
    /// separated by quiet lines and numbered with two digits. An optional detail panel sits under its row,
    /// spanning the full width.
    /// </summary>
    public static FrameworkElement Build<T>(
        IReadOnlyList<T> rows, IReadOnlyList<Col<T>> cols,
        bool locked = false, Action<T>? onDelete = null, string empty = "", Func<T, FrameworkElement?>? detail = null, bool fill = true)
    {
        // With no rows the header is not drawn either; only the empty message is returned, and
        // with the default empty text that is a blank line.
        if (rows.Count == 0)
        {
            var none = Ui.Text(empty, "MutedText");
            none.Margin = new Thickness(0, 6, 0, 0);
            return none;
        }

        var grid = new Grid();
        if (!fill) grid.HorizontalAlignment = HorizontalAlignment.Left;
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        // A zero width marks a star column, which gets a 90-px floor; a fixed column's minimum
        // equals its width so it never shrinks.
        foreach (var c in cols) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = c.Width > 0 ? new GridLength(c.Width) : new GridLength(c.Star, GridUnitType.Star), MinWidth = c.Width > 0 ? c.Width : 90 });
        // Overrides any margin the cell set itself.
        void dmi(UIElement el, int row, int col)
        {
            if (el is FrameworkElement cf) cf.Margin = new Thickness(0, 4, 8, 4);
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }
        // The delete column is added before any rule is laid down, because each rule spans the
        // column count at that moment.
        bool hasDelete = onDelete is not null && !locked;
        if (hasDelete) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.RowDefinitions.Add(new RowDefinition());
        dmi(Ui.Text("#", 10, bold: true, "accent"), 0, 0);
        foreach (var (i, c) in cols.Index())
            dmi(Ui.Text(c.Header.ToUpperInvariant(), 10, bold: true, "accent"), 0, i + 1);
        int gridRow = 1;
        foreach (var (n, item) in rows.Index())
        {
            // Each item takes a 1-px rule row and then a content row, plus an optional detail row;
            // three items with no detail give seven grid rows including the header.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1) });
            var rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Center };
            rule.SetResourceReference(Border.BackgroundProperty, "C.border");
            Grid.SetRow(rule, gridRow);
            Grid.SetColumnSpan(rule, grid.ColumnDefinitions.Count);
            grid.Children.Add(rule);
            gridRow++;
            grid.RowDefinitions.Add(new RowDefinition());
            // Two-digit numbering: 1 becomes "01", and 100 and above print in full.
            var num = new TextBlock { Text = (n + 1).ToString("00"), FontFamily = Ui.Mono, FontSize = 11,
                                      VerticalAlignment = VerticalAlignment.Center };
            num.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
            dmi(num, gridRow, 0);
            foreach (var (i, c) in cols.Index())
                dmi(c.Cell(item), gridRow, i + 1);
            if (hasDelete)
            {
                // The loop variable is fresh per iteration, so each button deletes its own item.
                var del = Ui.Button("✕", () => onDelete!(item), "GhostButton");
                del.FontSize = 11;
                del.Padding = new Thickness(6, 2, 6, 2);
                del.ToolTip = "Delete this row";
                del.VerticalAlignment = VerticalAlignment.Center;
                del.SetResourceReference(Control.ForegroundProperty, "C.danger");
                dmi(del, gridRow, cols.Count + 1);
            }
            gridRow++;
            var extra = detail?.Invoke(item);
            if (extra is not null)
            {
                grid.RowDefinitions.Add(new RowDefinition());
                // The 34-px left margin matches the # column, so the detail lines up with the
                // first data column.
                extra.Margin = new Thickness(34, 0, 8, 8);
                Grid.SetRow(extra, gridRow);
                Grid.SetColumn(extra, 0);
                Grid.SetColumnSpan(extra, grid.ColumnDefinitions.Count);
                grid.Children.Add(extra);
                gridRow++;
            }
        }
        return grid;
    }

    /// <summary>A labeled field — mono caption above the control, stretching by its star weight.</summary>
    public static FrameworkElement Field(string caption, Func<string> get, Action<string> set, bool locked, double grow = 1, bool multiline = true)
    {
        var input = Text(get, set, locked, multiline);
        input.Margin = new Thickness(0, 2, 0, 0);
        input.MinWidth = 120;
        var cap = Ui.Text(caption.ToUpperInvariant(), 9.5, bold: true, "muted");
        var panel = Ui.VStack(0, cap, input);
        // Band reads this Tag as the star weight; any other Tag value falls back to weight 1.
        panel.Tag = grow;
        return panel;
    }

    /// <summary>A checkbox with its label under a caption, stretching by its star weight — mirrors a field.</summary>
    public static FrameworkElement Flag(string caption, Func<bool> get, Action<bool> set, bool locked, string label, double grow = 1)
    {
        var box = Check(get, set, locked);
        box.Content = label;
        box.Margin = new Thickness(0, 4, 0, 0);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        var cap = Ui.Text(caption.ToUpperInvariant(), 9.5, bold: true, "muted");
        var panel = Ui.VStack(0, cap, box);
        panel.Tag = grow;
        return panel;
    }

    /// <summary>
    /// A panel with a left accent bar grouping related fields under one accent heading; the fields tile
    /// across one row by their star weights.
    /// </summary>
    public static FrameworkElement Band(string heading, params FrameworkElement[] fields)
    {
        // Null entries are dropped; with no fields left an empty border is returned instead of a
        // heading with nothing under it.
        var items = fields.Where(f => f is not null).Cast<FrameworkElement>().ToList();
        if (items.Count == 0) return new Border();
        var grid = new Grid();
        foreach (var f in items)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(f.Tag is double s ? s : 1.0, GridUnitType.Star), MinWidth = 110 });
        foreach (var (i, f) in items.Index())
        {
            // Overwrites the field's own margin to give a 10-px gap between tiles.
            f.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(f, i);
            grid.Children.Add(f);
        }
        var h = Ui.Text(heading.ToUpperInvariant(), 9.5, bold: true, "accent");
        var stack = Ui.VStack(4, h, grid);
        stack.Margin = new Thickness(10, 7, 10, 9);
        var cardbar = new Border { Child = stack, BorderThickness = new Thickness(2, 0, 0, 0) };
        cardbar.SetResourceReference(Border.BackgroundProperty, "C.panel");
        cardbar.SetResourceReference(Border.BorderBrushProperty, "C.border");
        return cardbar;
    }

    /// <summary>A free-text cell bound to the model, committing on every change.</summary>
    public static TextBox Text(Func<string> get, Action<string> set, bool locked = false, bool multi = false, bool autosaves = true)
    {
        // The model is read once at build, so later model changes do not reach an existing box
        // without a rebuild.
        var t = Ui.Input(get(), multi);
        t.IsEnabled = !locked;
        t.VerticalAlignment = VerticalAlignment.Center;
        if (multi)
        {
            t.MinHeight = 34;
            t.TextWrapping = TextWrapping.Wrap;
        }
        // Handlers are attached after the initial text is set, so building never writes back.
        // Autosave commits on every keystroke; otherwise the value is committed only when focus is
        // lost.
        if (autosaves) t.TextChanged += (_, _) => set(t.Text);
        else t.LostFocus += (_, _) => set(t.Text);
        return t;
    }

    /// <summary>A dropdown cell over fixed options, keeping any off-list saved value selectable.</summary>
    public static ComboBox Combo(IEnumerable<string> options, Func<string> get, Action<string> set, bool locked = false)
    {
        var opts = options.ToList();
        var v = get();
        // A saved value missing from the options is put first so it stays selectable and
        // displayed.
        if (v.Length > 0 && !opts.Contains(v)) opts.Insert(0, v);
        var c = Ui.Combo(opts, v.Length > 0 ? v : opts.FirstOrDefault());
        c.IsEnabled = !locked;
        c.FontSize = 12;
        c.VerticalAlignment = VerticalAlignment.Center;
        // Attached after the default selection, so showing the first option for an empty value
        // does not write it to the model until the user picks it.
        c.SelectionChanged += (_, _) => { if (c.SelectedItem is string s) set(s); };
        return c;
    }

    /// <summary>
    /// A dropdown cell whose options are read on demand. Opening it re-reads and refills the list, so
    /// options that appeared after the cell was built show up, while the saved value survives even when
    /// it is no longer among the options.
    /// </summary>
    public static ComboBox Combo(Func<IEnumerable<string>> options, Func<string> get, Action<string> set, bool locked)
    {
        // Guards against Items.Clear and reselection while refilling being taken as a user choice
        // and written back.
        bool refilling = false;
        List<string> Fill()
        {
            var opts = options().ToList();
            var v = get();
            if (v.Length > 0 && !opts.Contains(v)) opts.Insert(0, v);   // never drop a saved value
            return opts;
        }
        var init = Fill();
        var v0 = get();
        var c = Ui.Combo(init, v0.Length > 0 ? v0 : init.FirstOrDefault());
        c.IsEnabled = !locked;
        c.FontSize = 12;
        c.VerticalAlignment = VerticalAlignment.Center;
        c.SelectionChanged += (_, _) => { if (!refilling && c.SelectedItem is string s) set(s); };
        c.DropDownOpened += (_, _) =>
        {
            refilling = true;
            var keep = get();
            c.Items.Clear();
            foreach (var o in Fill()) c.Items.Add(o);
            // With an empty saved value nothing matches, so the selection is cleared rather than
            // defaulting to the first option as it did at build.
            c.SelectedItem = c.Items.Cast<string>().FirstOrDefault(o => o == keep);
            refilling = false;
        };
        return c;
    }

    /// <summary>A boolean checkbox cell bound to the model.</summary>
    public static CheckBox Check(Func<bool> get, Action<bool> set, bool locked, string? tip = null)
    {
        // IsChecked is set before the handlers are attached, so building never calls the setter.
        var c = new CheckBox { IsChecked = get(), IsEnabled = !locked, ToolTip = tip,
                               VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        c.Checked += (_, _) => set(true);
        c.Unchecked += (_, _) => set(false);
        return c;
    }

    /// <summary>The money cell: monospaced and right-aligned so amounts stack and count like a ledger.</summary>
    public static TextBox Amount(Func<string> get, Action<string> set, bool locked = false)
    {
        var t = Text(get, set, locked);
        t.FontFamily = Ui.Mono;
        t.TextAlignment = TextAlignment.Right;
        return t;
    }

    /// <summary>A date picker bound to the model row; an unparseable cell reads as empty.</summary>
    public static DatePicker Date(Func<string> get, Action<string> set, bool locked)
    {
        var p = new DatePicker { IsEnabled = !locked, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                 SelectedDateFormat = DatePickerFormat.Short };
        if (System.DateTime.TryParse(get(), out var d)) p.SelectedDate = d;
        // Writes the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss, midnight for a picked day);
        // clearing the picker writes an empty string.
        p.SelectedDateChanged += (_, _) => set(p.SelectedDate?.ToString("s") ?? "");
        return p;
    }

    /// <summary>A read-only derived cell that repaints itself whenever a re-read is triggered.</summary>
    public static TextBlock Computed(Func<string> value, string color = "text", Derived? on = null) =>
        Computed(value, () => color, on);

    /// <summary>A derived cell whose color key is read per repaint, so its tint can follow the value.</summary>
    public static TextBlock Computed(Func<string> value, Func<string> colorKey, Derived? on = null)
    {
        var t = new TextBlock { FontFamily = Ui.Mono, FontSize = 12, TextAlignment = TextAlignment.Right,
                                VerticalAlignment = VerticalAlignment.Center };
        void Repaint()
        {
            t.Text = value();
            // The color key is read on every repaint and looked up as a "C."-prefixed theme
            // resource.
            t.SetResourceReference(TextBlock.ForegroundProperty, "C." + colorKey());
        }
        Repaint();
        // The repaint stays registered with the Derived source for as long as that source keeps
        // it.
        on?.Add(Repaint);
        return t;
    }

    /// <summary>The status stamp, aligned to its column's left edge rather than centred.</summary>
    public static Border StampCell(string text, string colorKey)
    {
        var stamp = Ui.Stamp(text, colorKey, 9.5);
        stamp.HorizontalAlignment = HorizontalAlignment.Left;
        return stamp;
    }

    /// <summary>Parse a money string into a number; an entry that fails to parse reads as zero.</summary>
    public static double Parse(string raw)
    {
        // Only a FormatException reads as zero; any other exception from ParseAmount propagates.
        try { return Variance.ParseAmount(raw); }
        catch (System.FormatException) { return 0; }
    }

    /// <summary>A panel heading row: the badge followed by its buttons.</summary>
    public static StackPanel Header(TextBlock badge, params Button[] buttons)
    {
        var row = Ui.HStack(8, badge);
        badge.VerticalAlignment = VerticalAlignment.Center;
        foreach (var b in buttons)
        {
            // Callers' font size and margin on these buttons are overwritten.
            b.FontSize = 11;
            b.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(b);
        }
        return row;
    }

    /// <summary>The shared section card: a bordered panel behind grid or table content.</summary>
    public static Border Panel(UIElement child)
    {
        var p = Ui.Card(child, 14);
        p.Margin = new Thickness(0, 16, 0, 0);
        p.BorderThickness = new Thickness(1);
        p.SetResourceReference(Border.BorderBrushProperty, "C.border");
        return p;
    }

    /// <summary>Resolve a ColorKey to its themed brush for ad-hoc ink use.</summary>
    public static Brush Ink(string colorKey) => Ui.B(colorKey);
}
