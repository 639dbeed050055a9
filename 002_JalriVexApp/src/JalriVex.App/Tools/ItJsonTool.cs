/*
 * Turns a downloaded AIS JSON into an on-screen summary and an Excel workbook. A file arrives by
 * drop or by dialog, and Load reads its text. If the file is locked, a PAN and date row asks for
 * the password parts and Open waits for the user; otherwise Open runs straight away. Open decodes
 * the file on a background task and posts the result back to the UI thread. All state lives in the
 * fields, and every change is followed by Rebuild, which throws the page away and draws it again
 * from them. _busy blocks a second load or open while one is running and disables the buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using JalriVex.Core.IncomeTax;

namespace JalriVex.App.Tools;

/// AIS to Excel: a downloaded AIS JSON in, a summary of its information categories on screen, and a workbook with one sheet per category out.
///
/// The AIS is encrypted on the way out of the portal — its password is the PAN with the date of birth, or for a company, firm, LLP or trust the date of incorporation or
/// formation. The PAN and the date are asked for when the file needs them.
public sealed class ItJsonTool
{
    private const string Title = "Income Tax JSON to Excel";
    /// <summary>
    /// Indian digit grouping for the summary figures, so 1234567 is shown as 12,34,567.
    /// </summary>
    private static readonly System.Globalization.CultureInfo India = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    private readonly ToolHost _host;
    private readonly DockPanel _page;

    private string _path;
    private string? _text;
    private bool _locked;
    private AisDocument? _doc;

    /// <summary>
    /// The password parts as typed, kept here because every Rebuild creates new input boxes.
    /// </summary>
    private string _pan, _dob;
    private string? _status;
    private bool _error;
    private bool _busy;

    public ItJsonTool(ToolHost host)
    {
        _host = host;
        _page = new DockPanel();
        _path = _pan = _dob = "";
    }

    public FrameworkElement Build()
    {
        Render();
        var page = Ui.TabPage(Title, null, _page, true);
        page.AllowDrop = true;
        page.Drop += (_, e) =>
        {
            // Only the first dropped path that exists as a file is loaded; the rest are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped && dropped.FirstOrDefault(File.Exists) is { } p) Load(p);
        };
        // The copy cursor is offered only for file drops.
        page.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        return page;
    }

    private void Rebuild()
    {
        _page.Children.Clear();
        Render();
    }

    // ---- the steps -----------------------------------------------------------
    private void Render()
    {
        var body = new StackPanel();
        body.Children.Add(BringItIn());
        if (_doc is not null)
        {
            body.Children.Add(Taxpayer(_doc));
            body.Children.Add(Summary(_doc));
        }
        _page.Children.Add(body);
    }

    private FrameworkElement BringItIn()
    {
        // The button keeps the primary style only while there is nothing to open and no password
        // is awaited.
        var button = Ui.Button(_path.Length == 0 ? "CHOOSE THE AIS JSON…" : "CHOOSE ANOTHER…", Choose,
            _doc is null && !_locked ? "PrimaryButton" : "FlatButton");
        button.FontSize = Ui.Fs(11);
        button.IsEnabled = !_busy;

        var explainer = Ui.Text(
            "The AIS as the e-filing portal gives it for the offline utility — AIS → Download → JSON. The download is encrypted: its password is the PAN with the date of birth, or " +
            "for a company, firm, LLP or trust the date of incorporation or formation. Drop the file here or choose it.", 12, false, "text");
        explainer.TextWrapping = TextWrapping.Wrap;

        var parts = new List<UIElement> { explainer, Ui.HStack(8, button) };
        if (_path.Length > 0)
        {
            var file = Ui.Text(Path.GetFileName(_path), 11.5, true, "text");
            file.FontFamily = Ui.Mono;
            parts.Add(file);
        }
        // The password row shows only while a locked file is still unread; after a successful read
        // _doc is set and it goes away.
        if (_locked && _doc is null) parts.Add(Password());
        if (_status is { Length: > 0 })
        {
            // Errors show bold in the danger colour; progress and success show muted.
            var status = Ui.Text(_status, 11.5, _error, _error ? "danger" : "muted");
            status.TextWrapping = TextWrapping.Wrap;
            parts.Add(status);
        }

        var heading = Ui.SectionHead("Bring the AIS in", "accent");
        heading.Margin = new Thickness(0, 0, 0, 10);
        return Ui.VStack(0, heading, Ui.Card(Ui.VStack(8, [.. parts])));
    }

    private FrameworkElement Password()
    {
        var pan = Ui.Input(_pan);
        pan.Width = 150;
        pan.CharacterCasing = CharacterCasing.Upper;
        pan.MaxLength = 10;
        pan.FontFamily = Ui.Mono;
        pan.ToolTip = "The PAN the AIS was downloaded for. Taken from the file name where the portal put it there.";
        // Typed text is written back at once so it survives the next Rebuild and is what Open
        // captures.
        pan.TextChanged += (_, _) => _pan = pan.Text;

        var dob = Ui.Input(_dob);
        dob.Width = 170;
        dob.FontFamily = Ui.Mono;
        dob.ToolTip = "As the department holds it — 15/01/1963, 15-01-1963, 15011963 or 15 Jan 1963";
        dob.TextChanged += (_, _) => _dob = dob.Text;

        var open = Ui.Button("OPEN", Open, "PrimaryButton");
        open.FontSize = Ui.Fs(11);
        open.IsEnabled = !_busy;

        foreach (var field in new[] { pan, dob })
            field.KeyDown += (_, e) => { if (e.Key == Key.Return && !_busy) Open(); };
        (pan.Text.Length == 10 ? (Control)dob : pan).Loaded += (s, _) => ((Control)s).Focus();

        static TextBlock Label(string t)
        {
            var label = Ui.Text(t, 10, true, "muted");
            label.VerticalAlignment = VerticalAlignment.Center;
            return label;
        }

        var row = Ui.HStack(8, Label("PAN"), pan, Label("DATE OF BIRTH / INCORPORATION"), dob, open);
        row.Margin = new Thickness(0, 4, 0, 0);
        return row;
    }

    private void Choose()
    {
        var dialog = new OpenFileDialog { Title = "The AIS JSON", Filter = "AIS JSON (*.json)|*.json|All files (*.*)|*.*" };
        // Cancelling the dialog leaves everything as it was.
        if (dialog.ShowDialog(Window.GetWindow(_page)) == true) Load(dialog.FileName);
    }

    /// Note what was chosen, reset anything read off it before, and open it if no password is needed. PAN and date are kept when the same file is chosen again; for a
    /// different file the PAN is taken from its name and the date is cleared.
    private void Load(string path)
    {
        if (_busy) return;
        string text;
        // If the read fails, only the status changes; the previous file, its text and any document
        // read from it stay as they were.
        try { text = File.ReadAllText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _status = $"Could not read {Path.GetFileName(path)}: {e.Message}"; _error = true; Rebuild(); return; }

        // The file name is compared case-insensitively, so choosing the same path again keeps the
        // PAN and date already typed.
        var differentFile = !string.Equals(path, _path, StringComparison.OrdinalIgnoreCase);
        _path = path;
        _text = text;
        // Anything read from an earlier file is dropped before the new one is checked.
        _doc = null;
        _locked = AisFile.IsLocked(text);
        _status = null;
        _error = false;
        if (differentFile)
        {
            _pan = AisFile.PanFromFileName(path);
            _dob = "";
        }

        // A locked file waits for the PAN and date; an unlocked one goes straight to Open with
        // whatever values are held.
        if (_locked) { Rebuild(); return; }
        Open();
    }

    private void Open()
    {
        // Nothing happens once the text has been released after a successful read, or while a read
        // is running.
        if (_text is not { } text || _busy) return;
        // These are copied now because the TextChanged handlers can change the fields while the
        // task runs.
        var pan = _pan; var dob = _dob;     // captured before the task runs

        _busy = true;
        _status = "Opening…";
        _error = false;
        // This redraw shows "Opening…" and disables both buttons for the duration.
        Rebuild();

        // Off the UI thread so a large file does not freeze the window.
        Task.Run(() => AisFile.Read(text, pan, dob)).ContinueWith(t =>
        {
            _busy = false;
            // On failure _text and _locked are kept, so the password row stays and the user can
            // correct the PAN or date and try again.
            if (t.IsFaulted)
            {
                var error = t.Exception!.GetBaseException();
                // An AisException message is shown as it is; any other error gets a generic
                // prefix.
                _status = error is AisException ? error.Message : $"Could not read the file: {error.Message}";
                _error = true;
            }
            else
            {
                _doc = t.Result;
                _text = null;       // the encrypted text is no use again and can be large
                var rows = _doc.Categories.Sum(c => c.Grid.Rows.Count);
                // Singular and plural are chosen from the counts, for example "1 information
                // category, 1 line." or "12 information categories, 3,456 lines.".
                _status = $"Read — {_doc.Categories.Count} information categor{(_doc.Categories.Count == 1 ? "y" : "ies")}, {rows:N0} line{(rows == 1 ? "" : "s")}.";
                // Categories the reader could not lay out are listed after the counts.
                if (_doc.NotRead.Count > 0)
                    _status += "   This build does not lay out: " + string.Join("; ", _doc.NotRead) + " — it is still in the JSON.";
            }
            Rebuild();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    // ---- the result ----------------------------------------------------------
    private FrameworkElement Taxpayer(AisDocument doc)
    {
        // When the AIS carries no name, the PAN is shown instead.
        var who = Ui.Display(doc.Name.Length > 0 ? doc.Name : doc.Pan, 17);
        var bits = new List<string>();
        if (doc.Pan.Length > 0) bits.Add("PAN " + doc.Pan);
        if (doc.FinancialYear.Length > 0) bits.Add("FY " + doc.FinancialYear);
        if (doc.AssessmentYear.Length > 0) bits.Add("AY " + doc.AssessmentYear);
        // If no "Downloaded on" entry exists, the value found is empty, and the length check below
        // skips it.
        var downloaded = doc.About.FirstOrDefault(kv => kv.Key == "Downloaded on").Value;
        if (downloaded is { Length: > 0 }) bits.Add("downloaded " + downloaded);
        var meta = Ui.Text(string.Join("   ·   ", bits), 11.5, false, "muted");
        meta.FontFamily = Ui.Mono;

        var export = Ui.Button("SAVE AS EXCEL…", Export, "PrimaryButton");
        export.FontSize = Ui.Fs(11);
        // Exporting is disabled in read-only mode, and the tooltip gives the reason.
        export.IsEnabled = !App.ReadOnly;
        export.ToolTip = App.ReadOnly ? "The licence has expired — nothing can be exported" : "Every part of the AIS: the summary, every source, one sheet per category with every transaction, the taxes paid, the refunds and the feedback";
        export.VerticalAlignment = VerticalAlignment.Center;

        var bar = new DockPanel();
        DockPanel.SetDock(export, Dock.Right);
        bar.Children.Add(export);
        bar.Children.Add(Ui.VStack(2, who, meta));

        var heading = Ui.SectionHead(doc.Title, "accent");
        heading.Margin = new Thickness(0, 22, 0, 10);
        return Ui.VStack(0, heading, Ui.Card(bar));
    }

    private static FrameworkElement Summary(AisDocument doc)
    {
        var heading = Ui.SectionHead("Information summary", "accent");
        heading.Margin = new Thickness(0, 22, 0, 8);
        // With no categories there is no table, only a one-line note.
        if (doc.Categories.Count == 0)
            return Ui.VStack(0, heading, Ui.Card(Ui.Text("The AIS carries no information in Part B.", 11.5, false, "muted")));

        string[] names = ["Part", "Information category", "Code", "Sources", "Transactions", "Inactive", "Amount reported"];
        bool[] numbers = [false, false, false, true, true, true, true];
        // A width of -1 marks the one star-sized column, the category title, which takes the
        // leftover width but never less than 160.
        double[] fixedWidth = [44, -1, 130, 70, 92, 70, 150];

        var table = new Grid();
        for (var c = 0; c < names.Length; c++)
            table.ColumnDefinitions.Add(fixedWidth[c] >= 0
                ? new ColumnDefinition { Width = new GridLength(fixedWidth[c]) }
                : new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 160 });

        var line = 0;
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < names.Length; c++)
            Cell(table, line, c, names[c], numbers[c], true);
        // No row is set, so the rule sits in row 0 across every column, along the bottom of the
        // header.
        var rule = Ui.Rule("input_border", 0, 0);
        Grid.SetColumnSpan(rule, names.Length);
        rule.VerticalAlignment = VerticalAlignment.Bottom;
        table.Children.Add(rule);
        line++;

        foreach (var category in doc.Categories)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Cell(table, line, 0, category.Part, false);
            Cell(table, line, 1, category.Title, false);
            Cell(table, line, 2, category.Code, false);
            // Table categories leave the Sources cell blank.
            Cell(table, line, 3, category.IsTable ? "" : category.Sources.ToString("N0", India), true);
            Cell(table, line, 4, category.Count.ToString("N0", India), true);
            // Inactive counts of zero are left blank rather than printed as 0.
            Cell(table, line, 5, category.Inactive > 0 ? category.Inactive.ToString("N0", India) : "", true, muted: true);
            // A category without an amount shows an em dash.
            Cell(table, line, 6, category.Amount?.ToString("N2", India) ?? "—", true);
            line++;
        }

        var note = Ui.Text(
            "Counts and amounts are the AIS's own summary figures — what each source reported, not income as computed. They leave out inactive lines, a report the source has " +
            "since superseded; the workbook lists those too, shaded. Each category's sheet carries every transaction behind its line.", 10.5, false, "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 10, 0, 0);
        return Ui.VStack(0, heading, Ui.Card(Ui.VStack(0, table, note)));
    }

    /// One cell of the summary.
    private static void Cell(Grid g, int r, int col, string text, bool right, bool muted = false)
    {
        var t = Ui.Text(text, 11, false, muted ? "muted" : "text");
        // Right-aligned columns are the numeric ones: they use the monospace font and never wrap.
        if (right) t.FontFamily = Ui.Mono;
        t.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
        t.TextWrapping = right ? TextWrapping.NoWrap : TextWrapping.Wrap;
        // Every column but the first gets a 10-pixel gap on its left.
        t.Margin = new Thickness(col == 0 ? 0 : 10, 3, 0, 3);
        t.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(t, r);
        Grid.SetColumn(t, col);
        g.Children.Add(t);
    }

    private void Export()
    {
        if (_doc is not { } doc) return;
        // The workbook is named after the AIS name, then the PAN, then the host's client name,
        // whichever is first non-empty.
        var client = doc.Name.Length > 0 ? doc.Name : doc.Pan.Length > 0 ? doc.Pan : _host.ClientName;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = Clean(($"{client} - AIS {doc.FinancialYear}".Trim(' ', '-')) + ".xlsx"),
            InitialDirectory = Path.GetDirectoryName(_path) ?? "",
        };
        if (dialog.ShowDialog(Window.GetWindow(_page)) != true) return;
        try
        {
            AisWorkbook.Save(doc, dialog.FileName);
            if (MessageBox.Show(Window.GetWindow(_page), $"Saved to:{Environment.NewLine}{Environment.NewLine}{dialog.FileName}{Environment.NewLine}{Environment.NewLine}Open it now?",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (IOException e)
        {
            MessageBox.Show(Window.GetWindow(_page), $"Could not write the workbook — {Path.GetFileName(dialog.FileName)} may be open in Excel.\n\n{e.Message}",
                Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception e)
        {
            MessageBox.Show(Window.GetWindow(_page), "Could not write the workbook: " + e.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Removes every character the file system forbids in a file name, so "A/B: Ltd" becomes "AB
    /// Ltd".
    /// </summary>
    private static string Clean(string s) => new(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
}
