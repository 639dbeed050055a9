/*
 * Draws a WPF page with five tabs over one firm-wide PrPractice record and an on-demand scan of
 * client files, and redraws the whole page from fields after each change that alters what is
 * shown. Build loads the practice record first, then Render adds the heading and the tab strip.
 * Each tab reads _practice, _library and _picked, and edits write straight into _practice and go
 * through SavePractice. The readiness tab runs PrFlight on the open engagement or on engagements
 * read by Scan; Form 1 and the evidence notes reuse that same scanned list, so they stay empty
 * until a scan has run. The AQMM tab scores answers with Aqmm on every redraw, and the readiness
 * and Form 1 results can be printed or saved as Word from generated HTML.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalriVex.App.Licensing;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.PeerReview;
using JalriVex.Core.Storage;

namespace JalriVex.App.Tools;

/// <summary>
/// The peer-review desk.
///
/// Three things it does, and that only. It checks an engagement against what a peer reviewer looks
/// for (<see cref="PrFlightRun"/>); it answers Form 1, question by question, and prints the result
/// (<see cref="PrForm1"/>); and it works the AQMM self-evaluation behind it (<see cref="AqmmScore"/>).
/// Nothing it produces is filed on ICAI's portal.
/// </summary>
public sealed class PeerReviewTool
{
    /// <summary>
    /// Supplies the engagement context (InEngagement, Session, Eng, ClientName) and the owner
    /// window for message boxes. When no engagement is open, the readiness tab falls back to the
    /// scanned library.
    /// </summary>
    private readonly ToolHost _host;

    // Form 1's questionnaire is kept in the firm library, because it is firm-wide — every
    // engagement is answered from one set. It is loaded when the tool is built.
    private PrPractice _practice = new();
    /// <summary>
    /// Set by LoadPractice and used by every SavePractice call, so saves go back to the path that
    /// was read.
    /// </summary>
    private string _practicePath = "";
    /// <summary>
    /// Shown as a rail under the heading. It also acts as a flag: SavePractice refuses to write
    /// while it begins with the unreadable-file message, but the library-not-set-up notice leaves
    /// saving on.
    /// </summary>
    private string _loadError = "";

    // Engagements read off the firm's library folder. A client file can hold years, so this is
    // done on demand, when the user asks for it.
    private List<(string Path, ClientDocument Doc)> _library = new();
    /// <summary>
    /// Holds one entry for each file ReadFolder could not open, as the file name and the exception
    /// type. It is shown under the list and passed to PrForm1.Draw.
    /// </summary>
    private List<string> _skipped = new();
    /// <summary>
    /// True while Scan's background read runs. It disables the scan button, so a second scan cannot
    /// start over the first.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Status line under the scan button: the count read, the error, or the set-up prompt. It is
    /// cleared when a scan starts.
    /// </summary>
    private string _scanNote = "";

    // The engagement the library picker has opened to, for reading.
    private (ClientDocument Doc, Engagement Eng)? _picked;

    /// <summary>
    /// Nothing is read here; the practice record is loaded when Build runs.
    /// </summary>
    public PeerReviewTool(ToolHost host) => _host = host;

    // ---- host plumbing ----------------------------------------------------

    private readonly StackPanel _page = new();
    /// <summary>
    /// Reassigned on every Render; only the latest strip is kept.
    /// </summary>
    private DockPanel _tabs = null!;
    /// <summary>
    /// The tab last chosen, written by the strip's callback. It stays empty until the user picks a
    /// tab, and until then Render opens READINESS. Keeping it in a field is what lets Rebuild land
    /// on the same tab.
    /// </summary>
    private string _tab = "";
    /// <summary>
    /// Key of the Form 1 section open on the practice tab. Practice falls back to the first catalog
    /// section when no section has this key.
    /// </summary>
    private string _section = "app";
    /// <summary>
    /// Key of the open AQMM section, with the same first-section fallback in AqmmTab. It is not
    /// reset when the AQMM version changes.
    /// </summary>
    private string _aqmmSection = "1";

    /// <summary>
    /// Loads the practice record before the first Render, so the heading can show a load error.
    /// _page is created once and returned inside a scroll viewer; later redraws only replace its
    /// children, so the returned element stays the same.
    /// </summary>
    public FrameworkElement Build()
    {
        LoadPractice();
        Render();
        var outer = new DockPanel { Margin = new Thickness(28, 20, 30, 18) };
        outer.Children.Add(Ui.Scroll(_page));
        return outer;
    }

    /// <summary>
    /// Every state change ends here. The whole page is thrown away and redrawn from the fields, so
    /// no control keeps state beyond what its handler wrote into _practice or into the tool's
    /// fields.
    /// </summary>
    private void Rebuild()
    {
        _page.Children.Clear();
        Render();
    }

    /// <summary>
    /// Order on the page: heading, then any load or setup warning, then the tab strip, whose
    /// content comes from Tab.
    /// </summary>
    private void Render()
    {
        _page.Children.Add(Heading());
        if (_loadError.Length > 0) _page.Children.Add(Ui.WarningRail(_loadError, "danger"));

        // Tab is passed in to build each tab's content. The callback stores the chosen key, so the
        // next Rebuild reopens the same tab.
        _tabs = Ui.TabStrip(new[]
        {
            ("flight", "READINESS"),
            ("practice", "THE PRACTICE"),
            ("form1", "FORM 1"),
            ("aqmm", "AQMM"),
            ("asks", "WHAT A REVIEWER ASKS FOR"),
        }, Tab, _tab.Length > 0 ? _tab : "flight", k => _tab = k);
        _page.Children.Add(_tabs);
    }

    /// <summary>
    /// Any key other than the four listed, including "asks", draws the reference page.
    /// </summary>
    private FrameworkElement Tab(string key) => key switch
    {
        "flight" => Flight(),
        "practice" => Practice(),
        "form1" => Form1(),
        "aqmm" => AqmmTab(),
        _ => Asks(),
    };

    /// <summary>
    /// The subtitle under the title names the open client and engagement, or the firm when the tool
    /// runs outside an engagement.
    /// </summary>
    private FrameworkElement Heading()
    {
        var title = Ui.Display("Peer review", 24);
        var sub = _host.InEngagement
            ? Ui.HStack(0, Ui.Text(_host.ClientName, 13), Ui.Text("   ·   " + _host.Eng.Label, 13, color: "muted"))
            : Ui.HStack(0, Ui.Text(FirmName(), 13), Ui.Text("   ·   the practice unit", 13, color: "muted"));

        // Each " · " separator in the catalog version line becomes a line break, so the versions
        // stack right-aligned at the bottom of the heading.
        var design = Ui.Text(PrCatalog.VersionLine.Replace(" · ", Environment.NewLine), 10.5, color: "muted");
        design.FontFamily = Ui.Mono;
        design.TextAlignment = TextAlignment.Right;
        design.VerticalAlignment = VerticalAlignment.Bottom;
        // The version block is docked right and added first, so the title stack fills the rest of
        // the row.
        var top = new DockPanel();
        DockPanel.SetDock(design, Dock.Right);
        top.Children.Add(design);
        top.Children.Add(Ui.VStack(3, title, sub));

        var rule = new Border { Height = 2, Margin = new Thickness(0, 10, 0, 0) };
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        return Ui.VStack(0, top, rule);
    }

    /// <summary>
    /// Prefers the library's firm name. If that is empty, it uses the firm in the licence payload;
    /// if the payload or its firm is null, it uses a fixed phrase.
    /// </summary>
    private static string FirmName()
    {
        var v = FirmLibrary.FirmName;
        if (v.Length > 0) return v;
        return LicenseService.Status.Payload?.Firm ?? "This practice unit";
    }

    // ==================== 1. does the engagement hold what a reviewer looks for ======

    private FrameworkElement Flight()
    {
        // Three cases, in order. Inside an engagement, the open engagement is checked live.
        // Outside one, an engagement picked from the list is shown with a way back. Otherwise the
        // library list itself is drawn.
        if (_host.InEngagement)
            return Findings(PrFlight.For(_host.Session.Doc, _host.Eng), true);

        if (_picked is { } p)
        {
            // Clearing _picked and redrawing returns to the list without rescanning, since
            // _library is kept.
            var back = Ui.Button("← BACK TO THE LIST", () => { _picked = null; Rebuild(); }, "FlatButton");
            // Passing false keeps the GO TO buttons off, because a library engagement has no open
            // window to jump to.
            return Ui.VStack(10, back, Findings(PrFlight.For(p.Doc, p.Eng), false));
        }

        return LibraryList();
    }

    /// <summary>
    /// Runs PrFlight again for each row on every redraw, so the counts follow the scanned documents
    /// rather than a cached result.
    /// </summary>
    private FrameworkElement LibraryList()
    {
        var outer = new StackPanel();
        outer.Children.Add(Para("Every engagement in the firm's library, and what a peer reviewer would find in each. " +
                                "Reading them means opening each client file, so it is asked for rather than done to draw this page."));

        // The button text and its enabled state both read _scanning, which Scan sets and redraws
        // before it starts reading.
        var scan = Ui.Button(_scanning ? "SCANNING…" : "SCAN THE LIBRARY", Scan, "PrimaryButton");
        scan.IsEnabled = !_scanning;
        // Uses the same folder choice as Scan (the firm library when configured, else the
        // dashboard folder), so the path shown is the one a scan will read.
        var folder = FirmLibrary.IsConfigured ? FirmLibrary.Folder : App.Prefs.DashboardFolder;
        var folderText = Ui.Text(folder.Length > 0 ? folder : "No library or dashboard folder is set up yet.", 11, color: "muted");
        folderText.FontFamily = Ui.Mono;
        folderText.VerticalAlignment = VerticalAlignment.Center;
        outer.Children.Add(Ui.HStack(12, scan, folderText));
        if (_scanNote.Length > 0) outer.Children.Add(Para(_scanNote));

        // Before any scan, or when a scan found no files, only the intro, the button and the note
        // are drawn.
        if (_library.Count == 0) return outer;

        var grid = new Grid { Margin = new Thickness(0, 16, 0, 0) };
        foreach (var w in new[] { 2.6, 1.0, 1.4, 1.0, 1.0, 1.0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        // Local twin of AddRow: it adds an auto-height row and places each cell in the column that
        // matches its position.
        void rowOf(int r, UIElement[] cells)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var c = 0; c < cells.Length; c++) { Grid.SetRow(cells[c], r); Grid.SetColumn(cells[c], c); grid.Children.Add(cells[c]); }
        }
        rowOf(0, new UIElement[] { Head("Client"), Head("Year"), Head("Type"), Head("Raised"), Head("Answered"), Head("Unknown") });
        var row = 1;
        // Rows go by file in path order, then by engagement. Archived engagements are left out,
        // and years sort as strings in descending ordinal order, e.g. "2024-25" before "2023-24".
        foreach (var (path, doc) in _library)
            foreach (var eng in doc.Engagements.Where(e => !e.Archived).OrderByDescending(e => e.FinancialYear, StringComparer.Ordinal))
            {
                var run = PrFlight.For(doc, eng);
                // Per-row copies for the click handler, which sets _picked to this document and
                // engagement and redraws into the findings view.
                var d = doc;
                var e2 = eng;
                var kind = Link(doc.CompanyName, () => { _picked = (d, e2); Rebuild(); });
                // The Raised column is run.NotOnFile, drawn red when it is above zero. Answered
                // and Unknown show run.OnFile and run.Unknown in muted ink.
                rowOf(row++, new UIElement[] { kind, Cell(eng.FinancialYear), Cell(eng.Profile.Stamp),
                    Num(run.NotOnFile, run.NotOnFile > 0 ? "danger" : "muted"), Num(run.OnFile, "muted"), Num(run.Unknown, "muted") });
            }
        outer.Children.Add(grid);

        if (_skipped.Count > 0) outer.Children.Add(Para("Not read: " + string.Join("; ", _skipped)));
        return outer;
    }

    /// <summary>
    /// Declared async void because it is a button handler. Exceptions from ReadFolder are caught
    /// here, since nothing else would observe them.
    /// </summary>
    private async void Scan()
    {
        // Returns with a note when no folder is set or the folder does not exist, leaving the
        // previous scan's results in place.
        var folder = FirmLibrary.IsConfigured ? FirmLibrary.Folder : App.Prefs.DashboardFolder;
        if (folder.Length == 0 || !Directory.Exists(folder))
        {
            _scanNote = "Set up the firm library (or the dashboard folder) first — this reads the folder the firm's client files live in.";
            Rebuild();
            return;
        }
        // The busy state is drawn before the await, so the button shows SCANNING… and stays
        // disabled while the read runs.
        _scanning = true;
        _scanNote = "";
        Rebuild();
        // The passphrase is read on the UI thread and handed to the background read as a plain
        // value.
        var pass = App.Passphrase;
        try
        {
            // The read runs on the thread pool. After the await, WPF resumes on the UI thread, so
            // the fields and the page can be updated directly.
            var (files, skipped) = await Task.Run(() => ReadFolder(folder, pass));
            // A successful scan replaces both lists entirely; a failed one keeps the previous
            // ones.
            _library = files;
            _skipped = skipped;
            _scanNote = $"{files.Count} client file(s) read from {folder}.";
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            _scanNote = "Could not read that folder: " + ex.Message;
        }
        // Reached after both success and failure, so the button is re-enabled either way.
        _scanning = false;
        Rebuild();
    }

    /// <summary>
    /// Runs off the UI thread and touches no fields; it only returns what it read and what it
    /// skipped. One bad file never stops the scan: the file goes to Skipped and the loop goes on.
    /// </summary>
    private static (List<(string, ClientDocument)> Files, List<string> Skipped) ReadFolder(string folder, string? pass)
    {
        var files = new List<(string, ClientDocument)>();
        var skipped = new List<string>();
        // Enumerating a user-chosen folder can throw rather than return an empty list, so that
        // must surface as a readable message.
        IEnumerable<string> paths;
        try
        {
            // Matches *.telvonor in every subfolder and passes over folders it cannot enter.
            // AttributesToSkip = 0 means hidden and system files are not skipped.
            paths = Directory.EnumerateFiles(folder, "*.telvonor", new EnumerationOptions
            {
                RecurseSubdirectories = true, IgnoreInaccessible = true,
                AttributesToSkip = 0, MatchType = MatchType.Win32,
            });
        }
        catch (Exception ex)
        {
            // A folder that cannot be listed comes back as no files and a single skipped entry
            // holding the error message.
            return (files, new List<string> { ex.Message });
        }
        // Our own bak- copies and any half-saved tmp file would be a client twice.
        foreach (var p in paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(p);
            if (name.Contains(".bak-", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // The passphrase is passed only when Detect reports TelvonorBox1 or TelvonorDb2.
                // Every other kind is opened with null.
                var doc = TelvonorStore.Open(p, TelvonorStore.Detect(p) is TelvonorStore.FileKind.TelvonorBox1 or TelvonorStore.FileKind.TelvonorDb2 ? pass : null);
                files.Add((p, doc));
            }
            catch (Exception ex)
            {
                // Recorded as the file name plus the exception type, e.g. "client.telvonor
                // (IOException)". The exception message is not kept.
                skipped.Add($"{name} ({ex.GetType().Name})");
            }
        }
        return (files, skipped);
    }

    /// <summary>
    /// Screen form of a PrFlightRun: client and engagement, then the summary, then the cards
    /// grouped by f.Group in the order each group first appears, then the print bar. inEngagement
    /// only decides whether cards may offer GO TO.
    /// </summary>
    private FrameworkElement Findings(PrFlightRun run, bool inEngagement)
    {
        var outer = new StackPanel();
        outer.Children.Add(Ui.Text(run.Client + "   ·   " + run.Engagement, 13));
        var summary = Ui.Text(run.Summary, 12.5, color: "muted");
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Margin = new Thickness(0, 4, 0, 14);
        outer.Children.Add(summary);

        foreach (var group in run.Findings.GroupBy(f => f.Group))
        {
            outer.Children.Add(Ui.SectionHead(group.Key, "accent"));
            foreach (var f in group)
                outer.Children.Add(FindingCard(f, inEngagement));
        }
        outer.Children.Add(Foot(run));
        return outer;
    }

    private FrameworkElement FindingCard(PrFinding f, bool inEngagement)
    {
        // Stamp on the left, text to its right. Dock.Left is only honoured before fill children in
        // a DockPanel, so the bordered stack must be the one that fills rather than a second Left.
        var stamp = Ui.Stamp(StampFor(f.State), InkFor(f.State), 9.5);
        stamp.VerticalAlignment = VerticalAlignment.Top;
        stamp.Margin = new Thickness(0, 2, 12, 0);

        var headline = Ui.Text(f.Title, 12.5, true);
        var gap = Ui.Text(f.Verdict, 12, color: "text");
        gap.TextWrapping = TextWrapping.Wrap;
        gap.Margin = new Thickness(0, 3, 0, 0);
        var text = Ui.VStack(0, headline, gap);
        // Detail is trimmed first, so a detail that is only whitespace adds no panel.
        if (f.Detail.Trim().Length > 0)
        {
            var detail = Ui.Text(f.Detail.Trim(), 11.5, color: "muted");
            detail.TextWrapping = TextWrapping.Wrap;
            detail.FontFamily = Ui.Mono;
            var box = new Border { Child = detail, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 8, 0, 0) };
            box.SetResourceReference(Border.BackgroundProperty, "C.panel");
            text.Children.Add(box);
        }
        // Needs three things: the run is for the open engagement, the finding names a tab, and the
        // host is still in an engagement.
        if (inEngagement && f.Tab.Length > 0 && _host.InEngagement)
        {
            var go = Ui.Button("GO TO " + f.Tab, () => GoTo(f.Tab), "FlatButton");
            go.FontSize = 10.5;
            go.HorizontalAlignment = HorizontalAlignment.Left;
            go.Margin = new Thickness(0, 8, 0, 0);
            text.Children.Add(go);
        }

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        DockPanel.SetDock(stamp, Dock.Left);
        row.Children.Add(stamp);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// Looks through the open windows for the EngagementWindow whose engagement Id matches the
    /// host's. If none is open, the click does nothing.
    /// </summary>
    private void GoTo(string tab)
    {
        // The tool sits a window away from the engagement, so hand off through the engagement's
        // window rather than the tab.
        foreach (var w in System.Windows.Application.Current.Windows.OfType<EngagementWindow>())
            if (w.Eng.Id == _host.Eng.Id)
            {
                // The window is activated before the tab switch, so the user sees the window that
                // changes.
                WindowActivation.Activate(w);
                w.GoTo(tab);
                return;
            }
    }

    /// <summary>
    /// Any state other than OnFile or NotOnFile reads CANNOT SAY. FlightHtml uses the same words,
    /// so the screen and the paper agree.
    /// </summary>
    private static string StampFor(PrState s) => s switch
    {
        PrState.OnFile => "ON FILE",
        PrState.NotOnFile => "NOT ON FILE",
        _ => "CANNOT SAY",
    };

    /// <summary>
    /// Resource keys for the stamp ink, with the same fallback as StampFor.
    /// </summary>
    private static string InkFor(PrState s) => s switch
    {
        PrState.OnFile => "ink3",
        PrState.NotOnFile => "danger",
        _ => "muted",
    };

    // The readiness review, on paper. It says what is on file; it does not conclude that the
    // engagement is fit to be reviewed, which is the designated official's judgement.
    private static FrameworkElement Foot(PrFlightRun run)
    {
        // The HTML is built when the button is pressed, from the run captured when the page was
        // drawn.
        var print = Ui.Button("PRINT", () => HtmlPrinter.Print(
            "Peer review readiness", run.Client + "   ·   " + run.Engagement, FlightHtml(run), false), "PrimaryButton");
        print.FontSize = 11;
        // The Word file is suggested as "Peer review readiness - client - year".
        var word = Ui.Button("SAVE AS WORD…", () => DocxWriter.SaveAs(
            "Peer review readiness - " + run.Client + " - " + run.FinancialYear, FlightHtml(run)), "FlatButton");
        word.FontSize = 11;
        var note = Ui.Text("This paper says what is on file and what is not. It does not say the engagement is ready for " +
                           "peer review — that is the reviewer's conclusion, and nothing here is a substitute for it.",
                           11.5, color: "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.VerticalAlignment = VerticalAlignment.Center;
        var buttons = Ui.HStack(8, word, print);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(16, 0, 0, 0);
        // The buttons are docked right and added first, so the note fills the space beside them
        // and wraps.
        var bar = new DockPanel();
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(note);
        var rule = Ui.Rule("input_border");
        rule.Margin = new Thickness(0, 22, 0, 12);
        return Ui.VStack(0, rule, bar);
    }

    /// <summary>
    /// Every piece of run text passes through HtmlPrinter.Esc before it enters the markup. Only the
    /// fixed tags and the closing note are literal.
    /// </summary>
    private static string FlightHtml(PrFlightRun run)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<p class='lead'>").Append(HtmlPrinter.Esc(run.Summary)).Append("</p>");
        foreach (var group in run.Findings.GroupBy(f => f.Group))
        {
            sb.Append("<h2>").Append(HtmlPrinter.Esc(group.Key)).Append("</h2>");
            foreach (var f in group)
            {
                // Each finding prints its title and stamp word, e.g. "Engagement letter — NOT ON
                // FILE", followed by its verdict and any trimmed detail as preformatted text.
                sb.Append("<h3>").Append(HtmlPrinter.Esc(f.Title)).Append(" &mdash; ").Append(HtmlPrinter.Esc(StampFor(f.State))).Append("</h3>");
                sb.Append("<p>").Append(HtmlPrinter.Esc(f.Verdict)).Append("</p>");
                if (f.Detail.Trim().Length > 0) sb.Append("<pre>").Append(HtmlPrinter.Esc(f.Detail.Trim())).Append("</pre>");
            }
        }
        sb.Append("<p><i>This paper says what is on file and what is not. It does not conclude that the engagement is ready for peer review.</i></p>");
        return sb.ToString();
    }

    // ==================== 2. the practice — the questionnaire, harvested ============

    private FrameworkElement Practice()
    {
        // The answered and total figures in the intro come from PrPractice.Progress; the
        // per-section counts in the index are worked out separately below.
        var (answered, total) = _practice.Progress();

        var outer = new StackPanel();
        outer.Children.Add(Para($"Form 1 is the questionnaire — an application, Part A, Annexure A, the six Part B " +
                                $"sections on general controls under SQC 1, and Part C, which is the AQMM. {answered} of {total} questions answered. " +
                                "Answers are kept in the firm library, " + "sealed like everything else, so the whole office sees one set."));

        outer.Children.Add(PracticeBar());

        var sections = new StackPanel();
        foreach (var s in PrCatalog.Form.Sections)
        {
            // A New Unit is not inspected, so its Part B sections are left out of the index rather
            // than shown with every answer missing.
            if (_practice.NewUnit && s.IsPartB) continue;
            var key = s.Key;
            // A section's count leaves out "head" items and counts an answer only when it is
            // non-blank after trimming. For example, one heading and four questions, two with text
            // and one holding only spaces, gives "(2/4)".
            var done = s.Items.Count(i => i.Kind != "head" && _practice.Answers.TryGetValue(i.Key, out var v) && v.Trim().Length > 0);
            var all = s.Items.Count(i => i.Kind != "head");
            // key is copied so that each link's handler selects its own section.
            var btn = Link($"{s.Name}   ({done}/{all})", () => { _section = key; Rebuild(); });
            btn.Margin = new Thickness(0, 0, 0, 8);
            if (key == _section) btn.FontWeight = FontWeights.Bold;
            sections.Children.Add(btn);
        }

        // Falls back to the first section when _section matches none. While New Unit is set, a
        // Part B section that is still selected shows the not-applicable note instead of its
        // questions.
        var cur = PrCatalog.Form.Sections.FirstOrDefault(s => s.Key == _section) ?? PrCatalog.Form.Sections[0];
        var qs = new StackPanel();
        if (cur.Note.Length > 0) qs.Children.Add(Para(cur.Note));
        if (_practice.NewUnit && cur.IsPartB)
            qs.Children.Add(Para("Part B does not apply to a New Unit."));
        else
            foreach (var item in cur.Items)
                qs.Children.Add(Question(item));

        var grid = Ui.SplitGrid(Ui.Scroll(sections), Ui.Scroll(qs), 300, 240, 380);
        grid.Height = 620;
        grid.Margin = new Thickness(0, 14, 0, 0);
        outer.Children.Add(grid);
        return outer;
    }

    private FrameworkElement PracticeBar()
    {
        // Ticking or unticking saves and redraws, and the redraw is what adds or removes the Part
        // B sections in the index.
        var newUnit = new CheckBox
        {
            Content = "This is a New Unit (Part B does not apply)",
            IsChecked = _practice.NewUnit,
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        newUnit.Checked += (_, _) => { _practice.NewUnit = true; SavePractice(); Rebuild(); };
        newUnit.Unchecked += (_, _) => { _practice.NewUnit = false; SavePractice(); Rebuild(); };

        // The period and submission date are plain text, saved when the box loses focus.
        // PrForm1.Draw later reads ReviewFrom and ReviewTo to bound Annexure A.
        var from = Field("Period from", _practice.ReviewFrom, s => _practice.ReviewFrom = s, 104);
        var to = Field("to", _practice.ReviewTo, s => _practice.ReviewTo = s, 104);
        var sub = Field("Form 1 submitted", _practice.SubmittedOn, s => _practice.SubmittedOn = s, 104);

        var carry = Ui.Button("START THE NEXT REVIEW…", CarryForward, "FlatButton");
        carry.FontSize = 10.5;

        var bar = Ui.HStack(14, from, to, sub, newUnit, carry);
        bar.Margin = new Thickness(0, 10, 0, 0);

        var outer = Ui.VStack(6, bar);
        // CarriedLost lists answers that CarryForward could not bring across because their
        // questions are no longer in the current form. The warning stays while that list is
        // non-empty.
        if (_practice.CarriedLost.Count > 0)
            outer.Children.Add(Ui.WarningRail("Carried forward from the previous review, but their questions are not in " +
                                              PrCatalog.Form.Version + " and the answers were not brought across:\n" +
                                              string.Join("\n", _practice.CarriedLost), "ink6"));
        return outer;
    }

    /// <summary>
    /// Only OK continues. CarryForward returns a new record that replaces the current one entirely,
    /// and it is saved at once to the same path.
    /// </summary>
    private void CarryForward()
    {
        if (MessageBox.Show(_host.Owner,
                "Start a new review from these answers?\n\n" +
                "Everything about the firm and every answer whose question still exists is carried over. The period, " +
                "the submission date and the AQMM scores are not — a score is a conclusion about a period, and the period is what is changing.",
                Brand.Title("peer review"), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        _practice = _practice.CarryForward();
        SavePractice();
        Rebuild();
    }

    /// <summary>
    /// Builds one questionnaire entry: either a heading alone, or a label, an answer control, a
    /// note, library evidence and a remarks box. The indent grows with item.Lvl.
    /// </summary>
    private FrameworkElement Question(PrItem item)
    {
        var indent = new Thickness(item.Lvl * 22, 0, 0, item.Kind == "head" ? 6 : 14);

        var label = Ui.Text(item.Label, item.Kind == "head" ? 12.5 : 12, item.Kind == "head");
        label.TextWrapping = TextWrapping.Wrap;
        // Headings carry no answer and no remarks, which is why the section counts skip them.
        if (item.Kind == "head")
            return new Border { Child = label, Margin = new Thickness(item.Lvl * 22, 10, 0, 6) };

        UIElement answer;
        switch (item.Kind)
        {
            case "yesno":
                // Answers are stored in lower case, with "N.A." kept as "na". Capitalise maps the
                // stored value back to the button text, so "na" lights N.A. The buttons are
                // disabled in read-only mode.
                answer = Ui.StatusButtons(new[] { "Yes", "No", "N.A." },
                    () => Capitalise(Answer(item.Key)),
                    s => { _practice.Answers[item.Key] = s.ToLowerInvariant() == "n.a." ? "na" : s.ToLowerInvariant(); SavePractice(); },
                    !App.ReadOnly);
                break;
            case "choice":
            {
                // A null option list draws an empty combo. The choice is saved as soon as it
                // changes, without a redraw.
                var combo = Ui.Combo(item.Options ?? new List<string>(), Answer(item.Key));
                combo.Width = 420;
                combo.HorizontalAlignment = HorizontalAlignment.Left;
                combo.SelectionChanged += (_, _) => { _practice.Answers[item.Key] = combo.SelectedItem as string ?? ""; SavePractice(); };
                answer = combo;
                break;
            }
            case "table":
            {
                // Saved when the box loses focus, not on each keystroke, so the counts in the
                // index change only on the next redraw.
                var table = Ui.Input(Answer(item.Key), multi: true);
                table.MinHeight = 62;
                table.LostFocus += (_, _) => { _practice.Answers[item.Key] = table.Text; SavePractice(); };
                answer = table;
                break;
            }
            // Any other kind, known or not, gets a free-text box.
            default:
            {
                var input = Ui.Input(Answer(item.Key), multi: true);
                input.MinHeight = 54;
                input.LostFocus += (_, _) => { _practice.Answers[item.Key] = input.Text; SavePractice(); };
                answer = input;
                break;
            }
        }

        var stack = Ui.VStack(6, label, answer);

        if (item.Note.Length > 0)
            stack.Children.Add(Para(item.Note));

        // The library has the firm's own record of what some questions hang on. Offered, never typed in.
        var evidence = Evidence(item.Key);
        if (evidence is not null) stack.Children.Add(evidence);

        // Remarks live in their own dictionary under the same item key, so changing or clearing an
        // answer leaves its remark alone.
        _practice.Remarks.TryGetValue(item.Key, out var remark);
        var box = Ui.Input(remark ?? "");
        box.LostFocus += (_, _) => { _practice.Remarks[item.Key] = box.Text; SavePractice(); };
        stack.Children.Add(Ui.VStack(3, Ui.Text("Additional remarks / clarification", 10.5, color: "muted"), box));

        return new Border { Child = stack, Margin = indent };
    }

    /// <summary>
    /// A missing key reads as an empty answer.
    /// </summary>
    private string Answer(string key) => _practice.Answers.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// Stored values it does not recognise pass through unchanged.
    /// </summary>
    private static string Capitalise(string v) => v switch { "yes" => "Yes", "no" => "No", "na" => "N.A.", _ => v };

    /// <summary>
    /// Returns a note drawn from the scanned library. It returns null when no scan has run, when no
    /// active engagements were read, or when the question has no note.
    /// </summary>
    private FrameworkElement? Evidence(string key)
    {
        if (_library.Count == 0) return null;
        // Archived engagements are left out of every count.
        var engs = _library.SelectMany(f => f.Doc.Engagements.Where(e => !e.Archived)).ToList();
        if (engs.Count == 0) return null;

        // Only two notes are counted. b3_5i counts engagements with letter paragraphs or a letter
        // date, e.g. "7 of 10". b5_17 counts those marked for EQCR and, of those, the ones with a
        // completion time. The rest are fixed sentences that still need a scan before they show.
        string? fact = key switch
        {
            "b3_5i" => $"This app: {engs.Count(e => e.EngLetter.Paras.Count > 0 || e.EngLetter.Date.Length > 0)} " +
                       $"of {engs.Count} engagements in the library carry an engagement letter drawn in the app.",
            "b5_17" => $"This app: {engs.Count(e => e.Quality.EqcrRequired)} engagements are marked as " +
                       $"requiring an engagement quality control review, and {engs.Count(e => e.Quality.EqcrRequired && e.Quality.CompletedAt.Length > 0)} " +
                       "of those record a completed review.",
            "b5_9i" => "This app: every working paper carries a preparer and a reviewer with their dates, and " +
                       "every change is on the file's own hash-chained audit trail.",
            "b5_10i" => "This app: a .telvonor keeps every year of a client in one encrypted file, and nothing in it is deleted when an engagement is locked.",
            "b6_6v" => "This app: the regulatory catalogs in use are " + PrCatalog.VersionLine + ".",
            "b1_10ii" => "This app is itself an IT resource deployed for quality control — the checklists, the generated reports and the audit trail.",
            "b5_4" => "This app: the notified checklists (CARO 2020, Schedule III, IFC, the tax audit clauses) and the standard letters are built in and versioned.",
            _ => null,
        };
        if (fact is null) return null;
        var t = Ui.Text(fact, 11, color: "ink1");
        t.TextWrapping = TextWrapping.Wrap;
        var box = new Border { Child = t, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 0), BorderThickness = new Thickness(3, 0, 0, 0) };
        box.SetResourceReference(Border.BorderBrushProperty, "C.ink1");
        return box;
    }

    // ==================== 3. Form 1 ==================================================

    private FrameworkElement Form1()
    {
        // The practice-unit fields are always shown and are saved when each box loses focus. The
        // services summary and Annexure A need the scanned library; without it the tab stops at a
        // prompt.
        var outer = new StackPanel();
        outer.Children.Add(Para("The application, and Annexure A — every assurance client whose report the firm signed in the period. " +
                                "Drawn from the library rather than typed. From July 2026 Form 1 is filed only on the Board's own portal at prb.icai.org; " +
                                "this produces what goes into it and does nothing else."));

        outer.Children.Add(Ui.SectionHead("The practice unit", "accent"));
        var fields = new WrapPanel();
        fields.Children.Add(Field("Name of the practice unit", _practice.FirmName, s => _practice.FirmName = s, 320));
        fields.Children.Add(Field("FRN / membership no.", _practice.Frn, s => _practice.Frn = s, 150));
        fields.Children.Add(Field("Status", _practice.Status, s => _practice.Status = s, 200));
        fields.Children.Add(Field("Established on", _practice.EstablishedOn, s => _practice.EstablishedOn = s, 120));
        fields.Children.Add(Field("Email", _practice.Email, s => _practice.Email = s, 240));
        fields.Children.Add(Field("Website", _practice.Website, s => _practice.Website = s, 200));
        fields.Children.Add(Field("Address", _practice.Address, s => _practice.Address = s, 460));
        fields.Children.Add(Field("Contact person", _practice.ContactPerson, s => _practice.ContactPerson = s, 240));
        fields.Children.Add(Field("Partner nominated", _practice.NominatedPartner, s => _practice.NominatedPartner = s, 240));
        outer.Children.Add(fields);

        if (_library.Count == 0)
        {
            outer.Children.Add(Para("Annexure A is drawn from the library — read it on the READINESS tab first."));
            return outer;
        }

        // Redrawn from the library on each render and bounded by the period typed on the practice
        // tab. The skipped list is passed along so the printed copy can name the files that were
        // not read.
        var draft = PrForm1.Draw(_library, _practice.ReviewFrom, _practice.ReviewTo, _skipped);

        outer.Children.Add(Ui.SectionHead("Assurance services rendered during the period", "accent"));
        var services = new Grid();
        foreach (var w in new[] { 2.0, 3.0, 1.0 })
            services.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        AddRow(services, 0, Head("Type of assurance service"), Head("Major type of client"), Head("Clients"));
        var r = 1;
        // Each service row is a kind, a major type of client and a client count.
        foreach (var (kind, major, n) in draft.Services)
            AddRow(services, r++, Cell(kind), Cell(major), Cell(n.ToString()));
        outer.Children.Add(services);

        outer.Children.Add(Ui.SectionHead($"Annexure A — {draft.Rendered.Count} engagements", "accent"));
        outer.Children.Add(Para("The category is proposed, not asserted. Categories A to K turn on facts about the client — " +
                                "listing, public interest, funds raised, government funding, NBFC deposits — that no audit file records, " +
                                "so everything the app cannot settle is offered as K for the partner to set. A figure it could not " +
                                "establish prints as a dash and is never a nought."));
        var grid = new Grid();
        foreach (var w in new[] { 2.4, 0.7, 0.7, 1.4, 1.0, 1.0, 1.0, 1.0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        AddRow(grid, 0, Head("Client"), Head("Cat."), Head("Year"), Head("Signing partner"), Head("EQ review"),
            Head("Turnover"), Head("Borrowings"), Head("Net worth"));
        r = 1;
        // A proposed category gets a trailing "?", e.g. "K?". A blank partner or EQ reviewer shows
        // a dash, and a null figure prints as a dash through Money rather than as zero.
        foreach (var row in draft.Rendered)
            AddRow(grid, r++,
                Cell(row.Client), Cell(row.Category + (row.CategoryProposed ? "?" : "")), Cell(row.FinancialYear),
                Cell(Or(row.SigningPartner, "—")), Cell(Or(row.Eqr, "—")),
                Money(row.Turnover), Money(row.Borrowings), Money(row.NetWorth));
        outer.Children.Add(grid);

        // The HTML is built when the button is pressed, from this render's draft and the firm name
        // at that moment.
        var print = Ui.Button("PRINT", () => HtmlPrinter.Print("Form 1 — Annexure A", _practice.FirmName, Form1Html(draft), false), "PrimaryButton");
        print.FontSize = 11;
        var word = Ui.Button("SAVE AS WORD…", () => DocxWriter.SaveAs("Form 1 - Annexure A", Form1Html(draft)), "FlatButton");
        word.FontSize = 11;
        var bar = Ui.HStack(8, word, print);
        bar.Margin = new Thickness(0, 18, 0, 0);
        bar.HorizontalAlignment = HorizontalAlignment.Right;
        outer.Children.Add(bar);
        return outer;
    }

    /// <summary>
    /// Paper twin of the on-screen tables. Text goes through HtmlPrinter.Esc, figures print with
    /// group separators and no decimals, and a null figure prints as an em dash entity.
    /// </summary>
    private static string Form1Html(PrForm1Draft d)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("<h2>Assurance services rendered during the period</h2><table><tr><th>Type</th><th>Major type of client</th><th>Clients</th></tr>");
        foreach (var (kind, major, n) in d.Services)
            sb.Append("<tr><td>").Append(HtmlPrinter.Esc(kind)).Append("</td><td>").Append(HtmlPrinter.Esc(major)).Append("</td><td>").Append(n).Append("</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>Annexure A</h2><table><tr><th>Client</th><th>Cat.</th><th>Year</th><th>Signing partner</th><th>EQ review</th>" +
                  "<th>Turnover</th><th>Borrowings</th><th>Net worth</th></tr>");
        foreach (var row in d.Rendered)
            sb.Append("<tr><td>").Append(HtmlPrinter.Esc(row.Client)).Append("</td><td>").Append(HtmlPrinter.Esc(row.Category + (row.CategoryProposed ? "?" : "")))
              .Append("</td><td>").Append(HtmlPrinter.Esc(row.FinancialYear))
              .Append("</td><td>").Append(HtmlPrinter.Esc(row.SigningPartner)).Append("</td><td>").Append(HtmlPrinter.Esc(row.Eqr))
              .Append("</td><td>").Append(row.Turnover?.ToString("N0") ?? "&mdash;")
              .Append("</td><td>").Append(row.Borrowings?.ToString("N0") ?? "&mdash;")
              .Append("</td><td>").Append(row.NetWorth?.ToString("N0") ?? "&mdash;").Append("</td></tr>");
        sb.Append("</table>");
        sb.Append("<p><i>A category marked with a question mark is proposed by the app and has not been settled by anyone. " +
                  "A dash is a figure that could not be established, which is not the same as nil.</i></p>");
        // The not-read line appears only when at least one file could not be read.
        if (d.Skipped.Count > 0)
            sb.Append("<p><b>Not read:</b> ").Append(HtmlPrinter.Esc(string.Join("; ", d.Skipped))).Append("</p>");
        return sb.ToString();
    }

    // ==================== 4. AQMM =======================================================

    private FrameworkElement AqmmTab()
    {
        // The model follows the stored AQMM version, and the whole score is recomputed from the
        // answers on each redraw. That is why every scoring control ends by calling Rebuild.
        var model = _practice.Aqmm();
        var run = Aqmm.Run(model, _practice.AqmmAnswers, Aqmm.PeriodYears);
        var outer = new StackPanel();
        outer.Children.Add(Para(model.AppliesNote));
        outer.Children.Add(Para(model.WhoNote.Length > 0 ? model.WhoNote : ""));

        var pick = Ui.Combo(PrCatalog.AqmmVersions.Select(m => m.Name), model.Name);
        pick.Width = 160;
        // Choosing the version already stored, or a name that is not in the catalog, changes
        // nothing.
        pick.SelectionChanged += (_, _) =>
        {
            var chosen = PrCatalog.AqmmVersions.FirstOrDefault(m => m.Name == (pick.SelectedItem as string));
            if (chosen is null || chosen.Version == _practice.AqmmVersion) return;
            _practice.AqmmVersion = chosen.Version;
            // One version's answers do not belong to another version's sheet.
            _practice.AqmmAnswers.Clear();
            SavePractice();
            Rebuild();
        };
        var verdict = Ui.Text(run.Verdict, 12.5);
        verdict.TextWrapping = TextWrapping.Wrap;
        var head = new DockPanel { Margin = new Thickness(0, 6, 0, 12) };
        // The docked block must be added before the fill child for Dock.Right to take.
        var versionRow = Ui.HStack(8, Ui.Text("Version", 11, color: "muted"), pick);
        versionRow.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(versionRow, Dock.Right);
        head.Children.Add(versionRow);
        head.Children.Add(verdict);
        outer.Children.Add(head);

        var tally = new Grid();
        foreach (var w in new[] { 3.0, 1, 1, 1 })
            tally.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        AddRow(tally, 0, Head("Section"), Head("Score"), Head("Maximum"), Head("%"));
        var r = 1;
        foreach (var s in run.Sections)
            AddRow(tally, r++, Cell(s.Name), Cell(s.Points.ToString()), Cell(s.Max.ToString()), Cell($"{s.Pct:0.#}%"));
        // The total row uses the heading style and sits after the last section.
        AddRow(tally, r, Head("Total"), Head(run.Points.ToString()), Head(run.Max.ToString()), Head($"{run.Pct:0.#}%"));
        outer.Children.Add(tally);

        var sections = new StackPanel();
        foreach (var s in model.Sections)
        {
            var key = s.Key;
            var btn = Link("Section " + s.Key + " — " + s.Name, () => { _aqmmSection = key; Rebuild(); });
            btn.Margin = new Thickness(0, 0, 0, 8);
            if (key == _aqmmSection) btn.FontWeight = FontWeights.Bold;
            sections.Children.Add(btn);
        }
        // Falls back to the first section when _aqmmSection names none, for example after
        // switching to a version with different section keys.
        var cur = model.Sections.FirstOrDefault(s => s.Key == _aqmmSection) ?? model.Sections[0];
        var qs = new StackPanel();
        foreach (var group in cur.Groups)
        {
            // Each group heading shows the group's key, its name and its maximum marks.
            qs.Children.Add(Ui.SectionHead($"{group.Key}  {group.Name}   ({group.Max} marks)", "accent"));
            if (group.Note.Length > 0) qs.Children.Add(Para(group.Note));
            foreach (var item in group.Items)
                qs.Children.Add(AqmmItemRow(item));
        }
        var grid = Ui.SplitGrid(Ui.Scroll(sections), Ui.Scroll(qs), 300, 240, 380);
        grid.Height = 560;
        grid.Margin = new Thickness(0, 14, 0, 0);
        outer.Children.Add(grid);

        var note = Ui.Text("This is the firm's own self-evaluation on ICAI's published scale. The app computes the arithmetic " +
                           "and nothing else — it does not score the firm, and no answer here is taken from a client file.", 11.5, color: "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 14, 0, 0);
        outer.Children.Add(note);
        return outer;
    }

    private FrameworkElement AqmmItemRow(AqmmItem item)
    {
        // The marks on the right come from Aqmm.Score for this item alone.
        var (points, _) = Aqmm.Score(item, _practice.AqmmAnswers, Aqmm.PeriodYears);

        var label = Ui.Text(item.Label, 12);
        label.TextWrapping = TextWrapping.Wrap;
        // Negative kinds show the score alone, e.g. "-4"; other kinds show score over maximum,
        // e.g. "3 / 5". Any score below zero is drawn red.
        var marks = Ui.Text(item.Kind.StartsWith("negative") ? $"{points}" : $"{points} / {item.Max}", 11,
            color: points < 0 ? "danger" : "muted");
        marks.FontFamily = Ui.Mono;
        marks.VerticalAlignment = VerticalAlignment.Top;
        marks.Margin = new Thickness(12, 2, 0, 0);

        // Chooses the answer control by kind. A kind not listed shows "(not scored)" and takes no
        // answer.
        UIElement body = item.Kind switch
        {
            "yesno" or "negative_yesno" or "negative_yes" => YesNo(item),
            "band" => item.PerYear ? PerYear(item) : Bands(item, item.Key),
            "parts" => Parts(item),
            "negative" or "per" => Counter(item),
            "annex" => Annex(item),
            _ => Ui.Text("(not scored)", 11, color: "muted"),
        };

        var stack = Ui.VStack(6, label, body);
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(marks, Dock.Right);
        row.Children.Add(marks);
        row.Children.Add(stack);
        return row;
    }

    /// <summary>
    /// Stores "yes" or "no" under the item key and redraws, so the marks and the tally follow.
    /// </summary>
    private UIElement YesNo(AqmmItem item) => Ui.StatusButtons(new[] { "Yes", "No" },
        () => Capitalise(AqmmAnswer(item.Key)),
        s => { _practice.AqmmAnswers[item.Key] = s.ToLowerInvariant(); SavePractice(); Rebuild(); },
        !App.ReadOnly);

    /// <summary>
    /// Stores the band's index as text, not its label; picking the third band stores "2". A stored
    /// value that is not a number, or is out of range, shows no selection.
    /// </summary>
    private UIElement Bands(AqmmItem item, string key)
    {
        // The sign format shows "+5" for 5, "-2" for -2 and "0" for zero.
        var labels = item.Bands.Select(b => $"{b.Label}  ({b.Points:+#;-#;0})").ToList();
        var idx = int.TryParse(AqmmAnswer(key), out var v) && v >= 0 && v < labels.Count ? v : -1;
        var combo = Ui.Combo(labels, idx >= 0 ? labels[idx] : null);
        combo.Width = 420;
        combo.HorizontalAlignment = HorizontalAlignment.Left;
        combo.SelectionChanged += (_, _) =>
        {
            var i = labels.IndexOf(combo.SelectedItem as string ?? "");
            // A selection not found among the labels is ignored, so clearing the combo saves
            // nothing.
            if (i < 0) return;
            _practice.AqmmAnswers[key] = i.ToString();
            SavePractice();
            Rebuild();
        };
        return combo;
    }

    /// <summary>
    /// Draws three rows, one per year of the review period. Each row is a Bands combo under its own
    /// key from Aqmm.YearKey.
    /// </summary>
    private UIElement PerYear(AqmmItem item)
    {
        var outer = new StackPanel();
        outer.Children.Add(Ui.Text("One answer for each financial year of the review period.", 10.5, color: "muted"));
        for (var year = 0; year < 3; year++)
        {
            var yearLabel = Ui.Text($"Year {year + 1}", 11, color: "muted");
            yearLabel.VerticalAlignment = VerticalAlignment.Center;
            yearLabel.Width = 60;
            var row = Ui.HStack(6, yearLabel, Bands(item, Aqmm.YearKey(item, year)));
            outer.Children.Add(row);
        }
        return outer;
    }

    /// <summary>
    /// One checkbox per part, each under Aqmm.PartKey. Ticking stores "yes" and unticking stores
    /// "no", and either one redraws.
    /// </summary>
    private UIElement Parts(AqmmItem item)
    {
        var box = new StackPanel();
        foreach (var p in item.Parts)
        {
            var key = Aqmm.PartKey(item, p.Key);
            var cb = new CheckBox
            {
                Content = $"{p.Label}  ({p.Points})",
                FontSize = 11.5,
                IsChecked = string.Equals(AqmmAnswer(key), "yes", StringComparison.OrdinalIgnoreCase),
                Margin = new Thickness(0, 0, 0, 4),
                IsEnabled = !App.ReadOnly,
            };
            cb.Checked += (_, _) => { _practice.AqmmAnswers[key] = "yes"; SavePractice(); Rebuild(); };
            cb.Unchecked += (_, _) => { _practice.AqmmAnswers[key] = "no"; SavePractice(); Rebuild(); };
            box.Children.Add(cb);
        }
        return box;
    }

    /// <summary>
    /// Saved trimmed but not checked as a number; Aqmm.Score works out what the text is worth. The
    /// hint shows the marks per unit and the floor for a negative item, or the ceiling otherwise.
    /// </summary>
    private UIElement Counter(AqmmItem item)
    {
        var box = Ui.Input(AqmmAnswer(item.Key));
        box.Width = 90;
        box.HorizontalAlignment = HorizontalAlignment.Left;
        box.LostFocus += (_, _) => { _practice.AqmmAnswers[item.Key] = box.Text.Trim(); SavePractice(); Rebuild(); };
        var why = Ui.Text(item.Kind == "negative"
            ? $"how many — {item.Per} each, not worse than {item.Cap}"
            : $"how many — {item.Per} each, up to {item.Max}", 10.5, color: "muted");
        why.VerticalAlignment = VerticalAlignment.Center;
        return Ui.HStack(8, box, why);
    }

    /// <summary>
    /// Collects three sets of answers: a Present and an Implemented tick per row, under two keys
    /// from Aqmm.RowKey; two typed counts for the "other" row; and a review tick keyed as the item
    /// key, a dot and the review key.
    /// </summary>
    private UIElement Annex(AqmmItem item)
    {
        var outer = new StackPanel();
        outer.Children.Add(Ui.Text("Presence is the format existing. Implementation is scored only where it is implemented in 100% " +
                                   "of the top 20 assurance assignments by billing — the model's own wording, which is why they are two answers.", 10.5, color: "muted"));
        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var w in new[] { 5.0, 1.2, 1.6 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
        AddRow(grid, 0, Head("Format / checklist / template"), Head("Present"), Head("Implemented"));
        var r = 1;
        foreach (var row in item.Rows)
        {
            var pKey = Aqmm.RowKey(item, row.Key, false);
            var iKey = Aqmm.RowKey(item, row.Key, true);
            AddRow(grid, r++, Cell(row.Label), Tick(pKey, row.Presence), Tick(iKey, row.Implementation));
        }
        outer.Children.Add(grid);

        var other = item.Other;
        outer.Children.Add(Ui.Text(other.Label, 11.5));
        var op = Ui.Input(AqmmAnswer(Aqmm.RowKey(item, other.Key, false)));
        op.Width = 70;
        var oi = Ui.Input(AqmmAnswer(Aqmm.RowKey(item, other.Key, true)));
        oi.Width = 70;
        // The counts are stored as trimmed text, the same as in Counter.
        op.LostFocus += (_, _) => { _practice.AqmmAnswers[Aqmm.RowKey(item, other.Key, false)] = op.Text.Trim(); SavePractice(); Rebuild(); };
        oi.LostFocus += (_, _) => { _practice.AqmmAnswers[Aqmm.RowKey(item, other.Key, true)] = oi.Text.Trim(); SavePractice(); Rebuild(); };
        outer.Children.Add(Ui.HStack(8, Ui.Text("how many present", 10.5, color: "muted"), op,
            Ui.Text("how many implemented", 10.5, color: "muted"), oi));

        var rev = item.Review;
        var cb = new CheckBox
        {
            Content = $"{rev.Label}  ({rev.Points})",
            FontSize = 11.5,
            Margin = new Thickness(0, 8, 0, 0),
            IsEnabled = !App.ReadOnly,
            IsChecked = string.Equals(AqmmAnswer(item.Key + "." + rev.Key), "yes", StringComparison.OrdinalIgnoreCase),
        };
        cb.Checked += (_, _) => { _practice.AqmmAnswers[item.Key + "." + rev.Key] = "yes"; SavePractice(); Rebuild(); };
        cb.Unchecked += (_, _) => { _practice.AqmmAnswers[item.Key + "." + rev.Key] = "no"; SavePractice(); Rebuild(); };
        outer.Children.Add(cb);
        return outer;
    }

    /// <summary>
    /// The checkbox content is the number of points the tick is worth. It stores "yes" or "no"
    /// under the given key and redraws.
    /// </summary>
    private UIElement Tick(string key, int points)
    {
        var cb = new CheckBox
        {
            Content = points.ToString(),
            FontSize = 11,
            IsChecked = string.Equals(AqmmAnswer(key), "yes", StringComparison.OrdinalIgnoreCase),
            IsEnabled = !App.ReadOnly,
            Margin = new Thickness(0, 3, 0, 3),
        };
        cb.Checked += (_, _) => { _practice.AqmmAnswers[key] = "yes"; SavePractice(); Rebuild(); };
        cb.Unchecked += (_, _) => { _practice.AqmmAnswers[key] = "no"; SavePractice(); Rebuild(); };
        return cb;
    }

    /// <summary>
    /// A missing key reads as empty, which every control treats as unanswered.
    /// </summary>
    private string AqmmAnswer(string key) => _practice.AqmmAnswers.TryGetValue(key, out var v) ? v : "";

    // ==================== 5. the reference — what a review asks for =================

    private FrameworkElement Asks()
    {
        // Builds a reference page from PrCatalog.Ref, except the sampling paragraph, which is
        // fixed text. The page ends with the editable documents register.
        var outer = new StackPanel();
        outer.Children.Add(Ui.SectionHead("Who has to be peer reviewed, and from when", "accent"));
        var m = PrCatalog.Ref.Mandate;
        outer.Children.Add(Ui.WarningRail(m.Caution, "ink6"));
        foreach (var ph in m.Phases)
        {
            var t = Ui.Text(ph.Phase + " — " + ph.DateText, 12, true);
            var c = Ui.Text(ph.Covers, 11.5, color: "muted"); c.TextWrapping = TextWrapping.Wrap;
            outer.Children.Add(new Border { Child = Ui.VStack(3, t, c), Margin = new Thickness(0, 0, 0, 12) });
        }
        outer.Children.Add(Para("Source: " + m.Src));

        outer.Children.Add(Ui.SectionHead("The documents the Manual asks a practice unit to hold", "accent"));
        outer.Children.Add(Para(PrCatalog.Ref.PuDocuments.Note));
        foreach (var grp in PrCatalog.Ref.PuDocuments.Groups)
        {
            outer.Children.Add(Ui.Text(grp.Name, 12, true));
            // Items are numbered from 1 and right-aligned to three characters, e.g. "  1." and "
            // 12.", in a monospaced font so the labels line up.
            var lines = Ui.Text(string.Join("\n", grp.Items.Select((i, n) => $"{n + 1,3}. {i.Label}")), 11, color: "muted");
            lines.FontFamily = Ui.Mono;
            lines.Margin = new Thickness(0, 4, 0, 12);
            outer.Children.Add(lines);
        }
        outer.Children.Add(Para("Source: " + PrCatalog.Ref.PuDocuments.Src));

        outer.Children.Add(Ui.SectionHead("How the reviewer picks the sample", "accent"));
        outer.Children.Add(Para("Guideline 7(5): the number of engagements reviewed depends on the standard of quality controls " +
            "generally prevailing, the size and nature of the engagements, the methodology the practice unit adopts, the number of " +
            "partners involved, the number of locations, and the fees charged, received or GST paid. The reviewer intimates the " +
            "sample in Form 5 and may enlarge it. The on-site review runs to not more than six working days, and the whole process to twenty."));

        outer.Children.Add(Ui.SectionHead("The firm's own documents", "accent"));
        outer.Children.Add(Para("A register, not a store — the manual itself goes to the reviewer and to the portal. What the questionnaire " +
            "asks is whether it exists, who owns it, and when it was last reviewed (Part B(VI) 3 and 4)."));
        outer.Children.Add(DocumentsRegister());
        return outer;
    }

    /// <summary>
    /// Edits change the PrDocument inside _practice.Documents in place and save when each box loses
    /// focus. Adding and removing change the list, save and redraw.
    /// </summary>
    private FrameworkElement DocumentsRegister()
    {
        var box = new StackPanel();
        foreach (var d in _practice.Documents)
        {
            // Captured so that each row's handlers and its REMOVE button act on their own
            // document; removal is by reference.
            var doc = d;
            var title = Ui.Input(d.Title);
            title.Width = 240;
            var kept = Ui.Input(d.Kept);
            kept.Width = 240;
            var owner = Ui.Input(d.Owner);
            owner.Width = 150;
            var when = Ui.Input(d.ReviewedAt);
            when.Width = 110;
            title.LostFocus += (_, _) => { doc.Title = title.Text; SavePractice(); };
            kept.LostFocus += (_, _) => { doc.Kept = kept.Text; SavePractice(); };
            owner.LostFocus += (_, _) => { doc.Owner = owner.Text; SavePractice(); };
            when.LostFocus += (_, _) => { doc.ReviewedAt = when.Text; SavePractice(); };
            var remove = Ui.Button("REMOVE", () => { _practice.Documents.Remove(doc); SavePractice(); Rebuild(); }, "FlatButton");
            remove.FontSize = 10;
            box.Children.Add(Ui.HStack(8, title, kept, owner, when, remove));
        }
        // A new entry starts as a blank PrDocument and appears as an empty row after the redraw.
        var add = Ui.Button("+ ADD A DOCUMENT", () => { _practice.Documents.Add(new PrDocument()); SavePractice(); Rebuild(); }, "FlatButton");
        add.Margin = new Thickness(0, 8, 0, 0);
        add.HorizontalAlignment = HorizontalAlignment.Left;
        box.Children.Add(add);
        return box;
    }

    // ---- the practice file --------------------------------------------------

    // Kept in the firm's library, because the questionnaire is firm-wide: the designated
    // official answers it once, for the unit, not once per engagement. A file that cannot be read
    // is named to the user rather than overwritten — it is the firm's record.
    private void LoadPractice()
    {
        // Uses the library folder when it is configured and the prefs folder otherwise, so an
        // unconfigured PC keeps its own copy. PrStore.PathIn names the file inside that folder.
        var dir = FirmLibrary.IsConfigured ? FirmLibrary.Folder : Prefs.Dir;
        _practicePath = PrStore.PathIn(dir);
        // On failure an empty record is used, and the error is set in the exact words SavePractice
        // checks for, so nothing typed afterwards overwrites the unreadable file. Changing that
        // message means changing the check as well.
        try { _practice = PrStore.Load(_practicePath, App.Passphrase); }
        catch (Exception ex)
        {
            _practice = new PrPractice();
            _loadError = "The firm's peer review answers could not be read from " + _practicePath + " (" + ex.GetType().Name +
                         "). Nothing has been overwritten — anything typed here will not be saved until that file is dealt with.";
            App.LogError(ex);
        }
        // The not-set-up notice is shown only when there is no load error, and it does not stop
        // saving.
        if (!FirmLibrary.IsConfigured)
            _loadError = _loadError.Length > 0 ? _loadError
                : "The firm library is not set up on this PC, so these answers are kept on this machine only. " +
                  "Set the library up and the whole office sees one set.";
    }

    /// <summary>
    /// Returns without writing in read-only mode or after a failed load. Every edit handler calls
    /// this, so edits made in those states stay in memory only.
    /// </summary>
    private void SavePractice()
    {
        if (App.ReadOnly || _loadError.StartsWith("The firm's peer review answers could not be read")) return;
        // The licence payload's customer is passed along with the passphrase, or an empty string
        // when there is no payload.
        try { PrStore.Save(_practicePath, _practice, App.Passphrase, LicenseService.Status.Payload?.Customer ?? ""); }
        catch (Exception ex)
        {
            App.LogError(ex);
            // A failed save leaves the change in memory and tells the user it is not on file yet.
            MessageBox.Show(_host.Owner,
                "The firm's peer review answers could not be saved to " + _practicePath + ".\n\n" + ex.Message +
                "\n\nThe latest change is not on file yet.",
                Brand.Title("peer review"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- small helpers ------------------------------------------------------

    private static TextBlock Para(string text)
    {
        // Muted, wrapping paragraph with a gap below; used for every block of explanatory text on
        // the page.
        var t = Ui.Text(text, 11.5, color: "muted");
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 0, 0, 10);
        return t;
    }

    private static TextBlock Head(string text)
    {
        // Bold, wrapping column heading with right padding so neighbouring columns do not touch.
        var t = Ui.Text(text, 11, true);
        t.Margin = new Thickness(0, 4, 10, 6);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    private static TextBlock Cell(string text)
    {
        // Plain grid cell with the same right padding as Head, so headings and values line up.
        var t = Ui.Text(text, 11.5);
        t.Margin = new Thickness(0, 3, 10, 3);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    private static TextBlock Money(decimal? v)
    {
        // A null value means a figure that could not be established, and it shows as a muted dash,
        // never as 0. Other values are grouped with no decimals, e.g. 1234567.8 becomes
        // "1,234,568" under an English culture.
        var t = Ui.Text(v?.ToString("N0") ?? "—", 11.5, color: v is null ? "muted" : "text");
        t.FontFamily = Ui.Mono;
        t.TextAlignment = TextAlignment.Right;
        t.Margin = new Thickness(0, 3, 10, 3);
        return t;
    }

    private static TextBlock Num(int n, string ink)
    {
        // Right-aligned, monospaced count, coloured with the ink key the caller picks.
        var t = Ui.Text(n.ToString(), 11.5, color: ink);
        t.FontFamily = Ui.Mono;
        t.TextAlignment = TextAlignment.Right;
        t.Margin = new Thickness(0, 3, 10, 3);
        return t;
    }

    private static TextBlock Link(string text, Action onClick)
    {
        // A TextBlock acting as a link; the action runs when the left button is released over it.
        var t = Ui.Text(text, 11.5, color: "accent");
        t.Cursor = Cursors.Hand;
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 3, 10, 3);
        t.MouseLeftButtonUp += (_, _) => onClick();
        return t;
    }

    private static void AddRow(Grid grid, int r, params UIElement[] cells)
    {
        // Adds one auto-height row and puts each cell in the column matching its position. The
        // caller supplies the row index and numbers the rows consecutively.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < cells.Length; c++)
        {
            Grid.SetRow(cells[c], r);
            Grid.SetColumn(cells[c], c);
            grid.Children.Add(cells[c]);
        }
    }

    private FrameworkElement Field(string label, string value, Action<string> set, double width)
    {
        // Labelled text box that writes through set and saves when it loses focus. There is no
        // redraw, so nothing else on the page changes until the next one.
        var box = Ui.Input(value);
        box.Width = width;
        box.LostFocus += (_, _) => { set(box.Text); SavePractice(); };
        var l = Ui.Text(label, 10.5, color: "muted");
        var f = Ui.VStack(3, l, box);
        f.Margin = new Thickness(0, 0, 14, 10);
        return f;
    }

    /// <summary>
    /// Trims the string and returns the fallback when nothing is left, e.g. "  " gives "—".
    /// </summary>
    private static string Or(string s, string fallback) => s.Trim().Length > 0 ? s.Trim() : fallback;
}
