/*
 * Scans a folder tree for .telvonor client files on a background task and shows one row per
 * engagement, with a summary line above the rows. The constructor picks a folder: the saved
 * dashboard folder, or else the folder of the first recent file that still exists. Scan saves that
 * folder, runs ScanFolder off the UI thread and, back on the UI thread, stores the result in _rows
 * and calls Render. Render and Print both read _rows in the same order, chosen by _byClient, so
 * the screen and the printed page match row for row. Files that fail to open become error rows
 * that keep their place in the list, the summary and the printout.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.Core;
using JalriVex.Core.Storage;

namespace JalriVex.App.Windows;

/// <summary>
/// Roll-up of every .telvonor file in a folder (sub-folders included): engagement
/// progress, open points, uncorrected misstatements and the next statutory
/// filing date, sorted soonest first. The firm-wide register view on top of
/// the single-client work already done.
/// </summary>
public sealed class DashboardWindow : Window
{
    /// <summary>One scanned engagement (one .telvonor file yields several).</summary>
    private sealed record Row(
        string Company, string Fy, string Type,
        double Progress, int OpenPoints, decimal Uncorrected, int Risks,
        bool Locked, StatutoryCalendar.Due? Due, string Path, string? Error,
        string AuditType = "");

    /// <summary>
    /// False sorts by next statutory date with undated rows last; true sorts by client and then FY.
    /// Render and Print both read it.
    /// </summary>
    private bool _byClient;
    /// <summary>
    /// Set and cleared only on the UI thread, because the scan continuation runs on the UI
    /// synchronization context. While it is true, a second Scan call returns without starting
    /// another scan.
    /// </summary>
    private bool _scanning;
    private readonly StackPanel _list = new();
    private readonly TextBlock _summary = Ui.Text("", 12, false, "muted");
    private readonly TextBlock _folderLabel = new()
    {
        FontFamily = Ui.Mono, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
    };
    /// <summary>
    /// Replaced as a whole when a scan finishes. It starts empty, so Print declines to print
    /// anything until the first scan is done.
    /// </summary>
    private List<Row> _rows = [];

    public DashboardWindow()
    {
        Title = Brand.Title("Firm Dashboard");
        Width = 1180; Height = 760; MinWidth = 820; MinHeight = 500;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "C.bg");
        _folderLabel.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");

        var chooseBtn = Ui.Button("CHOOSE FOLDER…", ChooseFolder, "GhostButton");
        // With no argument, Scan falls back to the saved dashboard folder, or opens the chooser if
        // that folder is gone.
        var rescanBtn = Ui.Button("RESCAN", () => Scan(), "GhostButton");
        // The button starts with a no-op action because its caption and real handler depend on
        // _byClient and Render. The caption names the mode that a click will switch to.
        var sortBtn = Ui.Button("", () => { }, "GhostButton");
        void UpdateSort()
        {
            sortBtn.Content = _byClient ? "SORT BY DUE DATE" : "SORT BY CLIENT";
        }
        UpdateSort();
        // Flips the order and redraws from the rows already held, without rescanning.
        sortBtn.Click += (_, _) => { _byClient = !_byClient; UpdateSort(); Render(); };
        var printBtn = Ui.Button("PRINT", Print, "GhostButton");
        foreach (var b in new[] { chooseBtn, rescanBtn, sortBtn, printBtn })
        {
            b.FontSize = 11;
        }

        var actions = Ui.HStack(8, chooseBtn, rescanBtn, sortBtn, printBtn);
        actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var titleBlock = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(actions, Dock.Right);
        titleBlock.Children.Add(actions);
        titleBlock.Children.Add(Ui.VStack(2, Ui.Display("Firm dashboard", 21, true), _folderLabel));

        var root = new DockPanel { Margin = new Thickness(28, 18, 28, 18) };
        DockPanel.SetDock(titleBlock, Dock.Top);
        root.Children.Add(titleBlock);
        var rule = Ui.Rule("text"); rule.Height = 2;
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(rule);
        DockPanel.SetDock(_summary, Dock.Top);
        _summary.Margin = new Thickness(0, 0, 0, 10);
        root.Children.Add(_summary);
        // Added last and left undocked, so the scroll area fills whatever space remains below the
        // title, rule and summary.
        root.Children.Add(Ui.Scroll(_list));
        Content = root;

        // re-scan the last folder chosen; otherwise offer the one most recent file lives in
        string folder = App.Prefs.DashboardFolder;
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            // Takes the first recent entry, in Recents order, whose folder still exists, or ""
            // when none does.
            folder = App.Prefs.Recents.Select(r => Path.GetDirectoryName(r.Path))
                .FirstOrDefault(d => d is not null && Directory.Exists(d)) ?? "";
        }

        // Scan also writes this folder back as the saved dashboard folder, so a folder picked from
        // the recent files becomes the default from then on.
        if (folder.Length > 0)
        {
            Scan(folder);
        }
        else
        {
            _folderLabel.Text = "No folder chosen";
            _list.Children.Add(Ui.Text(
                "Choose the folder your client files live in — it is scanned including sub-folders.",
                "MutedText"));
        }
    }

    private void ChooseFolder()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Folder containing client files" };
        // The dialog only opens in the saved folder if that folder still exists.
        if (App.Prefs.DashboardFolder.Length > 0 && Directory.Exists(App.Prefs.DashboardFolder))
        {
            dlg.InitialDirectory = App.Prefs.DashboardFolder;
        }

        // ShowDialog returns a nullable bool, and anything but true (cancel or close) leaves the
        // current rows as they are.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        Scan(dlg.FolderName);
    }

    /// <summary>
    /// Reads every .telvonor in <paramref name="folder"/> (sub-folders included)
    /// off the UI thread and renders the roll-up once it is back.
    /// </summary>
    private void Scan(string? folder = null)
    {
        folder ??= App.Prefs.DashboardFolder;
        // A missing or deleted folder sends the user to the chooser instead. The chooser calls
        // back into Scan with the picked path.
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            ChooseFolder();
            return;
        }

        // Checked after the folder test, so a rescan during a running scan does nothing, while a
        // missing folder still opens the chooser.
        if (_scanning)
        {
            return;
        }

        _scanning = true;
        // Saved before the scan starts, so the folder is remembered even if the scan fails.
        App.Prefs.DashboardFolder = folder;
        App.Prefs.Save();
        _folderLabel.Text = folder;
        _summary.Text = "Scanning…";
        // Only the view is cleared here. _rows keeps its old contents until the continuation
        // replaces them.
        _list.Children.Clear();

        // The passphrase is read on the UI thread and passed in, so the background task does not
        // read App state itself.
        var passphrase = App.Passphrase;
        Task.Run(() => ScanFolder(folder, passphrase))
            .ContinueWith(t =>
            {
                _scanning = false;
                // A faulted task becomes a single error row named after the folder. Render then
                // shows the failure instead of "No client files found".
                _rows = t.IsFaulted
                    ? [
                        Err(folder, t.Exception?.GetBaseException().Message
                            ?? "The scan could not be completed."),
                    ]
                    : t.Result;
                if (t.IsFaulted)
                {
                    App.LogError(t.Exception);
                }

                Render();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// One row per engagement (a single .telvonor file can hold several). Files
    /// that will not open are reported rather than silently dropped — a
    /// dashboard that hides a damaged client file is worse than useless.
    /// </summary>
    private static List<Row> ScanFolder(string folder, string? passphrase)
    {
        var rows = new List<Row>();
        IEnumerable<string> files;
        try
        {
            // IgnoreInaccessible skips directories that cannot be read. AttributesToSkip = 0 also
            // includes hidden and system files, which are skipped by default.
            files = Directory.EnumerateFiles(folder, "*.telvonor", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = 0, MatchType = MatchType.Win32,
            });
        }
        catch (Exception ex)
        {
            // If the enumeration cannot be set up, the whole scan reduces to one error row for the
            // folder.
            return [Err(folder, ex.Message)];
        }

        // Paths are sorted case-insensitively. Because OrderBy in Render is stable, rows that tie
        // there keep this path order.
        foreach (var path in files.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(path);
            // Backup copies (names containing ".bak-") and ".tmp" files are left out of the
            // roll-up.
            if (name.Contains(".bak-", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            ClientDocument doc;
            try
            {
                // The passphrase is passed only for the two file kinds that Detect reports as
                // TelvonorBox1 or TelvonorDb2; every other kind is opened with null.
                doc = TelvonorStore.Open(
                    path,
                    TelvonorStore.Detect(path) is TelvonorStore.FileKind.TelvonorBox1 or TelvonorStore.FileKind.TelvonorDb2 ? passphrase : null);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // A wrong passphrase gets a fixed message; any other failure keeps the exception's
                // own message. Either way the file adds one error row and the loop moves on.
                rows.Add(Err(path, "encrypted with a different passphrase"));
                continue;
            }
            catch (Exception ex)
            {
                rows.Add(Err(path, ex.Message));
                continue;
            }

            if (doc.Engagements.Count == 0)
            {
                // A file with no engagements still gets a row: Type "no engagements", no due date
                // and no error. The summary therefore counts it as an engagement.
                rows.Add(new Row(doc.CompanyName, "", "no engagements", 0, 0, 0, 0, false, null, path, null));
                continue;
            }

            foreach (var e in doc.Engagements)
            {
                var p = Progress.Compute(doc, e);
                // Type reads "Statutory " plus the accounting standard ("AS" when that is null)
                // for statutory audits, and the profile stamp otherwise. Only uncleared open
                // points and significant risks are counted.
                rows.Add(new Row(
                    doc.CompanyName, e.FinancialYear,
                    e.AuditType == "Statutory Audit"
                        ? $"Statutory {e.AccountingStandard ?? "AS"}"
                        : e.Profile.Stamp,
                    p.Overall,
                    e.OpenPoints.Count(x => !x.Cleared),
                    MaterialityCalc.Uncorrected(e),
                    e.Risks.Count(r => r.Significant),
                    e.Locked,
                    StatutoryCalendar.Next(e, DateTime.Today),
                    path,
                    null,
                    e.AuditType));
            }
        }

        return rows;
    }

    /// <summary>
    /// Company falls back to the file name without its extension. With no due date, an error row
    /// sorts last in due-date order.
    /// </summary>
    private static Row Err(string path, string message) =>
        new(Path.GetFileNameWithoutExtension(path), "", "", 0, 0, 0, 0, false, null, path, message);

    private void Render()
    {
        _list.Children.Clear();
        // An empty result shows only this message, with no header row.
        if (_rows.Count == 0)
        {
            _summary.Text = "No client files found in this folder.";
            return;
        }

        var today = DateTime.Today;
        // Rows at 99.9% progress or more count as complete and never as overdue. For example, a
        // date yesterday at 0.5 progress counts; the same date at 1.0 does not.
        int overdue = _rows.Count(r => r.Due is not null && r.Due.Date.Date < today && r.Progress < 0.999);
        // Counts distinct paths, ignoring case, so error rows count too. For example, one file
        // with three engagements plus one unreadable file gives "2 client file(s) · 3
        // engagement(s) · … · 1 file(s) could not be read".
        int clients = _rows.Select(r => r.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int unreadable = _rows.Count(r => r.Error is not null);
        _summary.Text = $"{clients} client file(s) · {_rows.Count(r => r.Error is null)} engagement(s) · "
            + $"{_rows.Sum(r => r.OpenPoints)} open point(s) · {overdue} past a statutory date"
            + (unreadable > 0 ? $" · {unreadable} file(s) could not be read" : "");

        // Undated rows take DateTime.MaxValue so they sink to the bottom; ties are broken by
        // client name.
        IEnumerable<Row> ordered = _byClient
            ? _rows.OrderBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Fy)
            : _rows.OrderBy(r => r.Due?.Date ?? DateTime.MaxValue).ThenBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase);

        _list.Children.Add(HeaderRow());
        foreach (var r in ordered)
        {
            _list.Children.Add(RowView(r, today));
        }
    }

    // Client | FY | Engagement | Progress | Open pts | Uncorrected | Sig. risks | Due
    private static readonly (string Label, double Width)[] Columns =
    [
        ("Client", 0), ("FY", 96), ("Engagement", 130), ("Progress", 150),
        ("Open pts", 70), ("Uncorrected", 100), ("Sig. risks", 70),
        ("Next statutory date", 250),
    ];

    private static Grid ColumnGrid()
    {
        // Each row builds its own grid. They line up because every row gets the same fixed widths
        // and one star column of the same available width.
        var g = new Grid();
        foreach (var (_, width) in Columns)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star),
                MinWidth = width > 0 ? width : 160,
            });
        }

        return g;
    }

    private static void Cell(Grid g, UIElement el, int col)
    {
        if (el is FrameworkElement fe)
        {
            // A 10-unit right margin separates the columns. An element that is not a
            // FrameworkElement gets no margin.
            fe.Margin = new Thickness(0, 0, 10, 0);
        }

        Grid.SetColumn(el, col);
        g.Children.Add(el);
    }

    private static FrameworkElement HeaderRow()
    {
        var g = ColumnGrid();
        // Pairs each label with its index, so each header lands in the same column as its data.
        foreach (var (label, col) in Columns.Select((c, i) => (c.Label, i)))
        {
            // accent (gold) stays readable on the dark header; dim would not
            Cell(g, Ui.Text(label.ToUpperInvariant(), 10, true, "accent"), col);
        }

        var border = new Border
        {
            Child = g,
            Padding = new Thickness(4, 0, 4, 6),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        border.SetResourceReference(Border.BorderBrushProperty, "C.text");
        return border;
    }

    private FrameworkElement RowView(Row r, DateTime today)
    {
        var g = ColumnGrid();

        var company = Ui.Display(r.Company, 14, true);
        company.TextTrimming = TextTrimming.CharacterEllipsis;
        company.TextWrapping = TextWrapping.Wrap;
        var file = new TextBlock
        {
            Text = Path.GetFileName(r.Path), FontFamily = Ui.Mono, FontSize = 9.5,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.Wrap,
        };
        file.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
        Cell(g, Ui.VStack(1, company, file), 0);

        if (r.Error is not null)
        {
            // a file that will not open says so across the row, rather than
            // pretending it holds a healthy engagement
            var message = Ui.Text(r.Error, 12, false, "danger");
            Grid.SetColumn(message, 1);
            // The message spans columns 1 through 7, replacing every figure on the row.
            Grid.SetColumnSpan(message, Columns.Length - 1);
            g.Children.Add(message);
        }
        else
        {
            Cell(g, Mono(r.Fy), 1);
            // Only rows with an audit type get an icon. The accent comes from the matching
            // profile, or "muted" when the type is not in Profiles.All. Error rows and rows with
            // no engagements have an empty audit type and show plain text.
            Cell(g, r.AuditType.Length > 0
                ? Icons.Labelled(
                    Icons.ForType(r.AuditType),
                    Profiles.All.GetValueOrDefault(r.AuditType)?.AccentKey ?? "muted",
                    Ui.Text(r.Type, 11.5, false, "muted"),
                    14, 6)
                : Ui.Text(r.Type, 11.5, false, "muted"), 2);
            Cell(g, ProgressCell(r.Progress), 3);
            Cell(g, Mono(r.OpenPoints == 0 ? "—" : r.OpenPoints.ToString(),
                r.OpenPoints > 0 ? "danger" : "muted"), 4);
            // The sign is dropped and the value is rounded to whole units, so -12500.4 shows as
            // "12,500" (separator per culture). Any nonzero amount is shown in the danger colour.
            Cell(g, Mono(r.Uncorrected == 0 ? "—" : Math.Abs(r.Uncorrected).ToString("N0"),
                r.Uncorrected != 0 ? "danger" : "muted"), 5);
            Cell(g, Mono(r.Risks == 0 ? "—" : r.Risks.ToString(), "muted"), 6);
            Cell(g, DueCell(r, today), 7);
        }

        var row = new Border
        {
            Child = g,
            Padding = new Thickness(4, 10, 4, 10),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = r.Path,
        };
        row.SetResourceReference(Border.BorderBrushProperty, "C.border");
        // A click opens the file with this window as owner. Hover sets the highlight resource, and
        // leaving the row restores Transparent.
        row.MouseLeftButtonUp += (_, _) => App.OpenFile(r.Path, this);
        row.MouseEnter += (_, _) => row.SetResourceReference(Border.BackgroundProperty, "C.highlight");
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        return row;
    }

    private static TextBlock Mono(string text, string colorKey = "text")
    {
        var t = new TextBlock { Text = text, FontFamily = Ui.Mono, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        // The key is prefixed, so "danger" resolves to the resource "C.danger".
        t.SetResourceReference(TextBlock.ForegroundProperty, "C." + colorKey);
        return t;
    }

    private static FrameworkElement ProgressCell(double fraction)
    {
        var bar = new Border { Height = 6, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Width = 90 };
        bar.SetResourceReference(Border.BackgroundProperty, "C.border");
        var fill = new Border
        {
            Height = 6,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = Math.Max(0, 90 * fraction),
        };
        // When Brand.StatusColour is set, ThemeManager picks the key for the fraction. Otherwise
        // the fill is green at 99.9% or more, and accent below that.
        fill.SetResourceReference(Border.BackgroundProperty, Brand.StatusColour
            ? "C." + ThemeManager.ProgressKey(fraction)
            : (fraction >= 0.999 ? "C.success" : "C.accent"));
        // Both borders sit in the same grid cell, so the fill is drawn over the track.
        var stack = new Grid { Width = 90, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(bar);
        stack.Children.Add(fill);
        // Rounded to whole percent, so 0.666 reads "67%".
        var label = Mono($"{fraction * 100:N0}%", "muted");
        return Ui.HStack(8, stack, label);
    }

    private static FrameworkElement DueCell(Row r, DateTime today)
    {
        if (r.Due is null)
        {
            return Ui.Text("—", 11.5, false, "muted");
        }

        // Both sides are whole dates, so time of day plays no part in the count.
        int days = (r.Due.Date.Date - today).Days;
        // A complete engagement is always muted. Otherwise a past date shows in danger, a date
        // within 30 days in accent, and anything later muted. For example, 30 days away is accent
        // and 31 days is muted.
        var colorKey = r.Progress >= 0.999 ? "muted" : (days < 0 ? "danger" : (days <= 30 ? "accent" : "muted"));
        // For example, a date 10 days past reads "10 day(s) ago", and a date tomorrow reads "in 1
        // day(s)".
        string when = days < 0 ? $"{-days} day(s) ago" : (days == 0 ? "today" : $"in {days} day(s)");
        var label = Ui.Text(r.Due.Label, 11.5, false);
        label.TextTrimming = TextTrimming.CharacterEllipsis;
        label.TextWrapping = TextWrapping.Wrap;
        var headline = Mono(
            $"{r.Due.Date:dd-MM-yyyy} · {when}" + (r.Due.Assumed ? " · assumed" : ""),
            colorKey);

        // s.137(1) (annual FS) and s.92(4) (annual return) run from the
        // meeting actually held, so an assumed AGM date can put the real
        // deadline weeks EARLIER than the one shown — say so on the cell.
        if (r.Due.Assumed)
        {
            headline.ToolTip =
                "Derived from the last permissible AGM date — no actual AGM date " +
                "is recorded on this engagement. s.137(1) and s.92(4) run from the " +
                "meeting actually held, which may be earlier.";
        }

        return Ui.VStack(1, label, headline);
    }

    private void Print()
    {
        if (_rows.Count == 0)
        {
            // Shown when there are no rows, whether no scan has run or the scan found nothing.
            MessageBox.Show("Nothing to print — scan a folder first.", "Firm dashboard");
            return;
        }

        var today = DateTime.Today;
        // the roll-up in exactly the order the screen shows it, so the page
        // lines up row for row
        IEnumerable<Row> ordered = _byClient
            ? _rows.OrderBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Fy)
            : _rows.OrderBy(r => r.Due?.Date ?? DateTime.MaxValue).ThenBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase);

        var body = new System.Text.StringBuilder();
        // Builds a plain HTML table that HtmlPrinter prints. Every text value passes through
        // HtmlPrinter.Esc before it goes into the markup.
        body.Append("<table><tr><th>Client</th><th>FY</th><th>Engagement</th>" +
            "<th class=\"num\">Progress</th><th class=\"num\">Open pts</th><th class=\"num\">Uncorrected</th>" +
            "<th class=\"num\">Sig. risks</th><th>Next statutory date</th></tr>");
        foreach (var r in ordered)
        {
            if (r.Error is not null)
            {
                // a file that will not open keeps its place on the page
                body.Append(
                    $"<tr><td>{HtmlPrinter.Esc(r.Company)}</td><td colspan=\"7\">{HtmlPrinter.Esc(r.Error)}</td></tr>");
                continue;
            }

            // Unlike the on-screen summary, "(overdue)" is added for any date before today,
            // whatever the progress.
            string due = r.Due is null ? "—"
                : $"{r.Due.Label} — {r.Due.Date:dd-MM-yyyy}" +
                  (r.Due.Date.Date < today ? " (overdue)" : "") +
                  (r.Due.Assumed ? " (AGM date assumed)" : "");
            body.Append(
                $"<tr><td>{HtmlPrinter.Esc(r.Company)}</td><td>{HtmlPrinter.Esc(r.Fy)}</td>" +
                $"<td>{HtmlPrinter.Esc(r.Type)}</td>" +
                $"<td class=\"num\">{r.Progress * 100:N0}%</td><td class=\"num\">{(r.OpenPoints == 0 ? "—" : r.OpenPoints.ToString())}</td>" +
                $"<td class=\"num\">{(r.Uncorrected == 0 ? "—" : Math.Abs(r.Uncorrected).ToString("N0"))}</td>" +
                $"<td class=\"num\">{(r.Risks == 0 ? "—" : r.Risks.ToString())}</td><td>{HtmlPrinter.Esc(due)}</td></tr>");
        }

        body.Append("</table>");
        body.Append($"<p class=\"muted\" style=\"font-size:11px\">" +
            $"{HtmlPrinter.Esc("Ordinary statutory due dates computed from the financial year and the AGM date on record. Extensions notified by the CBDT or the MCA, and dates that depend on facts not held in this file, are not reflected. Verify every date before relying on it.")}</p>");

        // The firm name is added to the title only when it is non-blank after trimming. The
        // scanned folder is passed along with it.
        HtmlPrinter.Print(
            "Firm Dashboard" + (App.Prefs.LibraryFirm.Trim().Length > 0 ? " — " + App.Prefs.LibraryFirm.Trim() : ""),
            App.Prefs.DashboardFolder,
            body.ToString());
    }
}
