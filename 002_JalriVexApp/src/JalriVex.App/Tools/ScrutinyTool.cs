/*
 * Reads a client's daybook from a disk path, a dropped file or an engagement attachment, and rules
 * it through ScrutinyRun.Rule on a background task. The result is shown in a ScrutinyView. Up to
 * four optional master and related-party workbooks, held in slots, are read by RunExtras into a
 * counterparty FjtRun and a related-party read; that read's party names then feed a fresh ruling
 * of the same book. All state lives in the instance fields, and every change ends in Rebuild,
 * which clears the one page panel and renders it again from those fields. FileIt moves the runs
 * into the engagement, carries earlier dispositions forward, attaches disk-read workbooks, applies
 * the related-party register and writes trail entries.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JalriVex.App.Tabs;
using JalriVex.Core;
using JalriVex.Core.Fjt;
using JalriVex.Core.Scrutiny;

namespace JalriVex.App.Tools;

/// <summary>
/// LEDGER SCRUTINY — as a tool you install.
///
/// The client's daybook is read and put through the rule catalogue, with the masters and
/// the related-party workbook widening it. The report is the same <c>ScrutinyView</c>
/// the engagement uses.
/// </summary>
public sealed class ScrutinyTool
{
    private readonly ToolHost _host;
    /// <summary>
    /// The single panel every render fills. Rebuild clears it and Render adds fresh controls, so no
    /// control outlives one render except the cached view and the two reused inputs.
    /// </summary>
    private readonly StackPanel _page = new();

    // The run on screen. Prefilled from the engagement when it already carries one,
    // otherwise read off disk.
    private LedgerScrutiny? _run;
    /// <summary>
    /// The counterparty run, either produced by FjtEngine in RunExtras or taken by reference from
    /// the engagement on first Build.
    /// </summary>
    private FjtRun? _fjtRun;
    /// <summary>
    /// The last related-party workbook read. RpNames feeds its party names into later rulings, and
    /// FileIt applies it to the engagement.
    /// </summary>
    private RelatedPartyImport.Read? _rp;
    /// <summary>
    /// Cached report. Each path that replaces a run sets this to null, so the next Render builds a
    /// new view over the new runs through NewView.
    /// </summary>
    private ScrutinyView? _view;
    /// <summary>
    /// The parsed daybook from a read made in this session. It stays null when the run was
    /// prefilled from the engagement, so AddTrail is not offered and RunExtras does not re-rule the
    /// book in that case.
    /// </summary>
    private DaybookReader.Read? _read;
    /// <summary>
    /// _sourcePath is set only for a daybook read off disk. It is empty for an attachment read,
    /// which is what stops FileIt from attaching that book a second time.
    /// </summary>
    private string _status = "", _from = "", _sourcePath = "";
    /// <summary>
    /// Set while a background read runs, cleared in each continuation. Entry points return early
    /// while it is set, and buttons render disabled.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Only used outside an engagement. They are created once with ??= and reused across rebuilds,
    /// so the typed client name and year survive each re-render and reach the workbook file name
    /// and year.
    /// </summary>
    private TextBox? _who, _fy;
    /// <summary>
    /// Makes the auto-pick and the engagement prefill in Build happen on the first call only.
    /// </summary>
    private bool _picked;

    /// <summary>
    /// The Key values must match what KindOf returns. RunExtras sends "rp" to RelatedPartyImport
    /// and passes each other key to MasterReader as the master's kind.
    /// </summary>
    private readonly List<Slot> _slots = new()
    {
        new Slot { Key = "vendor", Title = "The vendor master", Why = "Who the client's suppliers are, and what identifies them." },
        new Slot { Key = "customer", Title = "The customer master", Why = "The other side of the book. Also what turns one PAN on both masters into a finding." },
        new Slot { Key = "employee", Title = "The employee master", Why = "The payroll cross-match — the strongest single test in the counterparty family." },
        new Slot { Key = "rp", Title = "The related-party workbook", Why = "The client's related-party list and the transactions with each. Populates the RELATED PARTIES tab." },
    };

    /// <summary>
    /// One optional input. Its source is either a disk Path or an engagement Attachment; the
    /// choose, pick and clear actions set one and blank the other.
    /// </summary>
    private sealed class Slot
    {
        public required string Key { get; init; }
        public required string Title { get; init; }
        public required string Why { get; init; }
        public string Path = "";
        /// <summary>A file already on the engagement, chosen in place of a path.</summary>
        public Attachment? Attached;
        /// <summary>
        /// True only when AutoPick filled the slot; any manual choice resets it, which drops the
        /// "found on this engagement" note.
        /// </summary>
        public bool Auto;

        /// <summary>
        /// A slot counts as supplied when either source is set.
        /// </summary>
        public bool Filled => Path.Length > 0 || Attached != null;
        /// <summary>
        /// The attachment's filename wins; otherwise the file part of the disk path, or empty when
        /// neither is set.
        /// </summary>
        public string Name => Attached?.Filename ?? (Path.Length > 0 ? System.IO.Path.GetFileName(Path) : "");
    }

    public ScrutinyTool(ToolHost host) => _host = host;

    // The register counts first; what it is waiting to be disposed of follows.
    public static Waiting? Waiting(ToolHost host)
    {
        // Outside an engagement nothing is reported as waiting.
        if (!host.InEngagement) return null;
        if (host.Eng.Scrutiny.Any || host.Eng.Fjt.Any)
        {
            // Open exceptions from both runs are summed: three open in the scrutiny run and one in
            // the counterparty run give 4 and "4 exceptions open", while 0 gives "run filed, all
            // disposed of".
            int open = host.Eng.Scrutiny.Exceptions.Count(e => e.Open) + host.Eng.Fjt.Exceptions.Count(e => e.Open);
            return new Waiting(open, open == 0 ? "run filed, all disposed of" : $"{open} exception{(open == 1 ? "" : "s")} open");
        }
        // A daybook waiting to be read is work on the file that has not been put
        // through yet, so the shelf is worth looking at.
        int waiting = OnFile(host).Count;
        return waiting == 0 ? null : new Waiting(waiting, waiting == 1 ? "1 spreadsheet on file" : $"{waiting} spreadsheets on file");
    }

    // The spreadsheets the client has already sent in for this engagement — the daybook
    // and any of the masters that arrived with it. Reading them from here rather than
    // making the auditor locate the same files on a disk again is what "already on file"
    // is for, and it never leaves the machine.
    private static List<Attachment> OnFile(ToolHost host) => host.InEngagement
        ? host.Session.Doc.Attachments.Where(a => a.EngId == host.Eng.Id
            && (a.Filename.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                || a.Filename.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase))).ToList()
        : new List<Attachment>();

    /// <summary>
    /// Builds the tool's root element: a scrolling page with drag-and-drop of a workbook. The first
    /// call also pre-fills slots and any run the engagement already carries.
    /// </summary>
    public FrameworkElement Build()
    {
        if (!_picked)
        {
            // Runs before the prefill so the slot rows in the first render already show any
            // guessed masters.
            AutoPick();

            // An engagement that has already been run opens on its own run — the
            // auditor's judgements and the disposition paper are what the file holds,
            // and a blank page would read as though there were none.
            if (_host.InEngagement && _host.Eng.Scrutiny.Any)
            {
                // Taken by reference, not copied; NewView's ReferenceEquals check relies on this
                // to open the report as editable.
                _run = _host.Eng.Scrutiny;
                _fjtRun = _host.Eng.Fjt.Any ? _host.Eng.Fjt : null;
                int open = _run.Exceptions.Count(e => e.Open);
                _status = $"The run this engagement carries — {_run.Exceptions.Count:N0} exception(s), {open:N0} still open.";
            }
            else if (_host.InEngagement && _host.Eng.Fjt.Any)
            {
                // Only a counterparty run is on file; the report opens over an empty scrutiny run.
                _fjtRun = _host.Eng.Fjt;
            }
            _picked = true;
        }

        Render();

        var root = new DockPanel { Margin = new Thickness(28, 20, 30, 18) };
        root.Children.Add(Ui.Scroll(_page));

        // Drop a daybook on the window — the keyboard-and-mouse equivalent of PICK FILE.
        root.AllowDrop = true;
        // Of several dropped files only the first .xlsx or .xlsm is read; a drop with none of
        // those does nothing.
        root.Drop += (_, e) =>
        {
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files) return;
            var hit = files.FirstOrDefault(IsBook);
            if (hit != null) Ingest(hit);
        };
        // Any file drop shows the copy cursor; the extension is checked only on Drop.
        root.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        return root;
    }

    /// <summary>
    /// Null when no related-party workbook has been read, and rulings are then made without party
    /// names.
    /// </summary>
    private IEnumerable<string>? RpNames() => _rp?.Parties.Select(p => p.Name);

    /// <summary>
    /// Extension test is case-insensitive, so ".XLSX" is accepted.
    /// </summary>
    private static bool IsBook(string p) =>
        p.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".xlsm", StringComparison.OrdinalIgnoreCase);

    private void Rebuild()
    {
        // Clearing first is what keeps a second Render from stacking a duplicate page below the
        // first.
        _page.Children.Clear();
        Render();
    }

    /// <summary>
    /// Adds, in order, the heading, the source line, the other-inputs card, then either the report
    /// with its footer or the blank explainer.
    /// </summary>
    private void Render()
    {
        _page.Children.Add(Heading());
        _page.Children.Add(SourceLine());
        _page.Children.Add(OtherInputs());

        // Neither run exists yet, so there is no report or footer to show.
        if (_run == null && _fjtRun == null) { _page.Children.Add(Blank()); return; }

        // Reused until something nulls it, so opening and closing rows in the report does not
        // rebuild it on every render.
        _view ??= NewView();
        var report = Ui.Detach(_view.Element);
        report.Margin = new Thickness(0, 14, 0, 0);
        _page.Children.Add(report);
        _page.Children.Add(Foot());
    }

    /// <summary>
    /// Creates the report over the current runs and decides whether it may record dispositions.
    /// </summary>
    private ScrutinyView NewView()
    {
        // With only a counterparty run, an empty scrutiny run is handed over so the view still has
        // one.
        var run = _run ?? new LedgerScrutiny();
        bool onFile = _host.InEngagement && ReferenceEquals(_host.Eng.Scrutiny, run);
        bool onFjt = _host.InEngagement && _fjtRun != null && ReferenceEquals(_host.Eng.Fjt, _fjtRun);
        // Editable only when the view shows the engagement's own objects (the filed scrutiny run,
        // or the filed counterparty run when no scrutiny run is loaded) and the licence and
        // engagement allow writing. A daybook just read but not yet kept fails the reference check
        // and gets the "Keep the run in the file first" message.
        bool live = (onFile || (_run == null && onFjt)) && !App.ReadOnly && !_host.Eng.Locked;
        return new ScrutinyView(
            run, _host.Eng, _host.Session,
            Window.GetWindow(_page) ?? _host.Owner,
            live,
            Rebuild,
            !_host.InEngagement
                ? "Nothing on this page is kept: open the client's file and run the scrutiny from the engagement to dispose of an exception or to answer a clause out of it."
                : (App.ReadOnly ? "The licence has expired — the file is open to read only."
                    : _host.Eng.Locked ? "This engagement is locked."
                    : "Keep the run in the file first. A disposition is the audit judgement, and there is nowhere to record one until the engagement carries the run."),
            _fjtRun);
    }

    /// <summary>
    /// Client line plus a right-aligned stamp of the last filing, with a ruled line under both.
    /// </summary>
    private FrameworkElement Heading()
    {
        var title = Ui.Display("Ledger scrutiny", 24, bold: true);
        FrameworkElement who;
        if (_host.InEngagement)
        {
            who = Ui.HStack(0,
                Ui.Text(_host.ClientName, 13),
                Ui.Text("   ·   " + _host.Eng.Profile.AuditType + "   ·   FY " + _host.Eng.FinancialYear, 13, color: "muted"));
        }
        else
        {
            // Outside an engagement the client name and year are typed here; SaveWorkbook and Year
            // read them back.
            _who ??= Ui.Input(_host.ClientName);
            _who.Width = 240;
            _fy ??= Ui.Input("");
            _fy.Width = 96;
            var fyHint = Ui.Text("e.g. 2025-26", 10.5, color: "muted");
            fyHint.VerticalAlignment = VerticalAlignment.Center;
            who = Ui.HStack(8, Label("For"), Ui.Detach(_who), Label("· FY"), Ui.Detach(_fy), fyHint);
        }

        var stamp = Ui.Text(StampLines(), 11.5, color: "muted");
        stamp.FontFamily = Ui.Mono;
        stamp.TextAlignment = TextAlignment.Right;
        stamp.VerticalAlignment = VerticalAlignment.Bottom;

        var band = new DockPanel();
        DockPanel.SetDock(stamp, Dock.Right);
        band.Children.Add(stamp);
        band.Children.Add(Ui.VStack(3, title, who));

        var rule = new Border { Height = 2, Margin = new Thickness(0, 10, 0, 0) };
        // A resource reference, so the rule follows the "C.text" brush if the theme changes.
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        return Ui.VStack(0, band, rule);
    }

    private static TextBlock Label(string s)
    {
        var t = Ui.Text(s, 12.5, color: "muted");
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Describes the latest filing from the trail entries this tool writes in FileIt.
    /// </summary>
    private string StampLines()
    {
        if (!_host.InEngagement) return "No client file open" + Environment.NewLine + "Nothing here is kept";
        // Entries are ordered by the text of At, so the last one is the latest only as far as that
        // text sorts in time order.
        var kept = _host.Session.Doc.Trail.Where(e => e.EngId == _host.Eng.Id
            && e.What is "scrutiny.filed" or "fjt.filed").OrderBy(e => e.At).ToList();
        if (kept.Count == 0) return "Not yet kept in this file";
        var last = kept[^1];
        // A parsable time prints as dd MMM yyyy; anything else is shown as stored.
        string when = DateTime.TryParse(last.At, out var d) ? d.ToString("dd MMM yyyy") : last.At;
        // With three filings the stamp reads "Kept …" with initials when present, then a second
        // line "2 earlier filing(s) on the trail".
        return "Kept " + when + (last.Who.Length > 0 ? " · " + last.Who : "")
               + (kept.Count > 1 ? Environment.NewLine + $"{kept.Count - 1} earlier filing(s) on the trail" : "");
    }

    /// <summary>Where the book came from, and the actions that change what they are.</summary>
    private FrameworkElement SourceLine()
    {
        // Line text by priority: progress while busy, then the source and status of a loaded run,
        // then the drop prompt outside an engagement, then the count of spreadsheets on file, then
        // the empty case.
        var onFile = OnFile(_host);
        string line = _busy ? _status
            : _run != null ? (_from + (_status.Length > 0 ? "   ·   " + _status : ""))
            : !_host.InEngagement ? "Drop the client's daybook on this window, or publish the blank template and send it to them."
            : onFile.Count > 0 ? $"{onFile.Count} spreadsheet{(onFile.Count == 1 ? " is" : "s are")} filed against this engagement."
            : "No daybook on file for this engagement yet.";

        var info = Ui.Text(line, 12.5, color: "text");
        info.TextWrapping = TextWrapping.Wrap;
        info.VerticalAlignment = VerticalAlignment.Center;

        // The most recently added are reachable directly; anything older lives behind
        // the MORE button rather than crowding the line.
        var actions = new List<UIElement>();
        // Each button reads that attachment as the daybook; it is styled primary only while no run
        // is loaded.
        foreach (var a in onFile.Take(3))
        {
            var btn = Ui.Button("READ " + Trim(a.Filename), () => IngestAttachment(a), _run == null ? "PrimaryButton" : "GhostButton");
            actions.Add(btn);
        }
        if (onFile.Count > 3)
        {
            // Declared before assignment so the click lambda can use the button as the menu's
            // placement target.
            Button? more = null;
            more = Ui.Button($"+{onFile.Count - 3} MORE ON FILE", () =>
            {
                var menu = new ContextMenu { PlacementTarget = more, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                foreach (var a in onFile.Skip(3))
                {
                    var att = a;
                    var item = new MenuItem { Header = att.Filename };
                    item.Click += (_, _) => IngestAttachment(att);
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            }, "GhostButton");
            actions.Add(more);
        }
        // Primary only when nothing is loaded and nothing is on file, since then choosing off disk
        // is the one way forward.
        actions.Add(Ui.Button("CHOOSE A DAYBOOK…", ChooseFile, _run == null && onFile.Count == 0 ? "PrimaryButton" : "GhostButton"));
        actions.Add(Ui.Button("PUBLISH A BLANK DAYBOOK…", PublishTemplate, "GhostButton"));
        // Offered only for a book read in this session where no row has an EnteredAt time; the
        // label changes once a trail file has already been tried.
        if (_run != null && _read != null && _read.Rows.All(r => r.EnteredAt == null))
            actions.Add(Ui.Button(_read.TrailSource.Length > 0 ? "TRY ANOTHER AUDIT TRAIL…" : "ADD THE AUDIT TRAIL…",
                AddTrail, "PrimaryButton"));
        if (_run != null || _fjtRun != null)
            actions.Add(Ui.Button("START AGAIN", StartAgain, "GhostButton"));

        // All source actions are disabled together while a read is running.
        foreach (var b in actions.OfType<Button>()) { b.FontSize = 11; b.IsEnabled = !_busy; }

        var band = new DockPanel();
        var buttons = Ui.HStack(2, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(buttons, Dock.Right);
        band.Children.Add(buttons);
        band.Children.Add(info);

        return Ui.VStack(0,
            new Border { Child = band, Padding = new Thickness(0, 7, 0, 7) },
            Ui.Rule("border", 0, 0));
    }

    /// <summary>
    /// Names up to 22 characters are kept whole; "Purchase and sales daybook.xlsx" (31) becomes
    /// "PURCHASE AND SALES D…".
    /// </summary>
    private static string Trim(string name) => name.Length <= 22 ? name.ToUpperInvariant() : name[..20].ToUpperInvariant() + "…";

    /// <summary>
    /// The files the client sends alongside the daybook, guessed at from their names — it
    /// only fills a slot that is empty, and the pick-up menu says the guess took.
    /// </summary>
    private static string? KindOf(string filename)
    {
        // Tests run in a fixed order and the first hit wins, so "related party vendors.xlsx" is
        // "rp", not "vendor"; a name matching nothing returns null and is never auto-picked.
        var f = filename.ToLowerInvariant();
        if (f.Contains("related") || f.Contains("sa 550") || f.Contains("sa550")) return "rp";
        if (f.Contains("employee") || f.Contains("payroll") || f.Contains("salary") || f.Contains("staff")) return "employee";
        if (f.Contains("vendor") || f.Contains("supplier") || f.Contains("creditor")) return "vendor";
        if (f.Contains("customer") || f.Contains("debtor") || f.Contains("client master")) return "customer";
        return null;
    }

    /// <summary>
    /// Only empty slots are filled. When two attachments guess to the same kind, the first in
    /// attachment order fills the slot and the second is skipped because the slot is then filled.
    /// </summary>
    private void AutoPick()
    {
        if (!_host.InEngagement) return;
        foreach (var a in OnFile(_host))
        {
            var kind = KindOf(a.Filename);
            if (kind == null) continue;
            var slot = _slots.FirstOrDefault(s => s.Key == kind);
            if (slot != null && !slot.Filled) { slot.Attached = a; slot.Auto = true; }
        }
    }

    /// <summary>
    /// The masters and the workbook that schedules the related parties. The auditor points
    /// at each spreadsheet and READ THESE runs the book by counterparty and fills the
    /// RELATED PARTIES tab.
    /// </summary>
    private FrameworkElement OtherInputs()
    {
        // One row per slot, then the trial-balance row, which has no file to choose.
        var rows = new List<UIElement>();
        foreach (var slot in _slots) rows.Add(SlotRow(slot));

        // Grouping decides whether three quarters of the catalogue runs at all.
        rows.Add(Derived("The trial balance", _host.InEngagement && _host.Eng.FinLedgers.Any(l => l.Mapped)
                ? $"{_host.Eng.FinLedgers.Count(l => l.Mapped):N0} ledger(s) grouped on the FINANCIALS tab"
                : "",
            "The Schedule III mapping is the discriminator — it is what turns three quarters of the by-account catalogue from a guess about a ledger's name into the mapping's own answer.",
            "This engagement's trial balance has not been grouped, so only the integrity and audit-trail families run, and the paper says so."));

        var inputs = Ui.Card(Ui.VStack(10, rows.ToArray()), 14);

        var actions = new List<UIElement>();
        // READ THESE appears only once at least one slot is filled.
        bool any = _slots.Any(s => s.Filled);
        if (any)
        {
            // Turns into a ghost "READ AGAIN" once a counterparty run or a related-party read
            // exists.
            var run = Ui.Button((_fjtRun == null && _rp == null) ? "READ THESE" : "READ AGAIN",
                RunExtras, (_fjtRun == null && _rp == null) ? "PrimaryButton" : "GhostButton");
            run.IsEnabled = !_busy;
            actions.Add(run);
        }
        actions.Add(Ui.Button("PUBLISH BLANK MASTERS…", PublishMasters, "GhostButton"));
        actions.Add(Ui.Button("PUBLISH RELATED-PARTY WORKBOOK…", PublishRp, "GhostButton"));
        // &= keeps the run button's own disabled state rather than overwriting it.
        foreach (var b in actions.OfType<Button>()) { b.FontSize = 11; b.IsEnabled &= !_busy; }

        var help = Ui.Text(any
            ? "Read these to run the book by counterparty and to fill the RELATED PARTIES tab."
            : "Optional. The daybook alone runs the SA 240 catalogue by account; these widen it.",
            11.5, color: "muted");
        help.TextWrapping = TextWrapping.Wrap;
        help.VerticalAlignment = VerticalAlignment.Center;

        var band = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = Ui.HStack(6, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        band.Children.Add(buttons);
        band.Children.Add(help);

        var head = Ui.SectionHead("Other inputs — the masters and the related-party workbook", "accent");
        head.Margin = new Thickness(0, 16, 0, 8);
        return Ui.VStack(0, head, inputs, band);
    }

    /// <summary>
    /// One row: title, what was supplied or why it is wanted, and the pick, choose and clear
    /// actions.
    /// </summary>
    private FrameworkElement SlotRow(Slot slot)
    {
        var title = Ui.Text(slot.Title, 12, bold: true);
        title.Width = 220;
        title.VerticalAlignment = VerticalAlignment.Center;

        var got = slot.Filled
            ? Ui.Text(slot.Name + (slot.Auto ? "   ·   found on this engagement" : ""), 11.5, color: slot.Auto ? "accent" : "text")
            : Ui.Text("not supplied — " + slot.Why, 11.5, color: "muted");
        got.TextWrapping = TextWrapping.Wrap;
        got.VerticalAlignment = VerticalAlignment.Center;

        var actions = new List<UIElement>();
        // Already on the engagement — pick the file the client sent in for this slot
        // rather than finding it on a disk again.
        var onFile = OnFile(_host);
        if (onFile.Count > 0)
        {
            Button? pick = null;
            // The menu ticks the attachment the slot already holds; picking one clears any disk
            // path and the auto flag, then re-renders.
            pick = Ui.Button("ON THIS ENGAGEMENT ▾", () =>
            {
                var menu = new ContextMenu { PlacementTarget = pick, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                foreach (var a in onFile)
                {
                    var att = a;
                    var item = new MenuItem { Header = att.Filename, IsCheckable = true, IsChecked = ReferenceEquals(slot.Attached, att) };
                    item.Click += (_, _) => { slot.Attached = att; slot.Path = ""; slot.Auto = false; Rebuild(); };
                    menu.Items.Add(item);
                }
                menu.IsOpen = true;
            }, "GhostButton");
            actions.Add(pick);
        }
        actions.Add(Ui.Button("CHOOSE A FILE…", () => Choose(slot), slot.Filled ? "GhostButton" : "FlatButton"));
        // Empties both sources, so the slot reads as not supplied again.
        if (slot.Filled) actions.Add(Ui.Button("CLEAR", () => { slot.Attached = null; slot.Path = ""; slot.Auto = false; Rebuild(); }, "GhostButton"));
        foreach (var b in actions.OfType<Button>()) { b.FontSize = 10; b.IsEnabled = !_busy; }

        var band = new DockPanel();
        var buttons = Ui.HStack(2, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        DockPanel.SetDock(title, Dock.Left);
        band.Children.Add(buttons);
        band.Children.Add(title);
        band.Children.Add(got);
        return band;
    }

    /// <summary>Grouping is derived inside the read, so there is nothing to ask for here beyond saying so.</summary>
    private static FrameworkElement Derived(string title, string got, string why, string missingWhy)
    {
        var t = Ui.Text(title, 12, bold: true);
        t.Width = 220;
        t.VerticalAlignment = VerticalAlignment.Center;
        // An empty got string is what selects the missing-input wording and the muted colour.
        bool have = got.Length > 0;
        var text = Ui.Text(have ? got + "   ·   " + why : missingWhy, 11.5, color: have ? "text" : "muted");
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        var band = new DockPanel();
        DockPanel.SetDock(t, Dock.Left);
        band.Children.Add(t);
        band.Children.Add(text);
        return band;
    }

    private void Choose(Slot slot)
    {
        // A disk choice replaces any attachment in the slot and is not read until READ THESE or
        // the next daybook read.
        var dlg = new OpenFileDialog { Title = slot.Title, Filter = "Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        slot.Path = dlg.FileName;
        slot.Attached = null;
        slot.Auto = false;
        Rebuild();
    }

    /// <summary>
    /// A file that is already on the engagement is handed to the reader through a
    /// temporary copy, because every reader opens a path. The copy makes it to disk
    /// only here, at the moment the read happens.
    /// </summary>
    private void RunExtras()
    {
        // Reads every filled slot, builds a counterparty run from the masters, and re-rules the
        // loaded daybook with the related parties.
        if (_busy) return;
        var work = new List<(Slot Slot, string Path, string Temp)>();
        try
        {
            // Temp copies are written on the UI thread before busy is set; a disk slot is used in
            // place and marked with an empty Temp so it is never deleted.
            foreach (var s in _slots.Where(s => s.Filled))
            {
                if (s.Path.Length > 0) { work.Add((s, s.Path, "")); continue; }

                var a = s.Attached!;
                // A random eight-hex-character name keeps copies apart and keeps the attachment's
                // own extension.
                var tmp = Path.Combine(Path.GetTempPath(), "telvonor_x_" + Guid.NewGuid().ToString("N")[..8]
                    + Path.GetExtension(a.Filename));
                File.WriteAllBytes(tmp, a.Data);
                work.Add((s, tmp, tmp));
            }
        }
        catch (Exception ex)
        {
            // A failed write removes the copies already made, so nothing is left behind, and the
            // read does not start.
            foreach (var w in work.Where(w => w.Temp.Length > 0)) { try { File.Delete(w.Temp); } catch (IOException) { } }
            _status = "Could not read that attachment: " + ex.Message;
            Rebuild();
            return;
        }

        _busy = true;
        _status = "Reading the masters and the related-party workbook…";
        Rebuild();

        // Captured on the UI thread so the background work reads these values rather than the
        // tool's fields.
        var doc = _host.Session?.Doc;
        var eng = _host.Eng;
        string by = App.Prefs.Initials;
        var book = _read;
        // The previous manifest only when the book was read in this session; the re-rule copies
        // its name, size and hash.
        var was = _read != null ? _run?.Manifest : null;

        Task.Run(() =>
        {
            var masters = new List<MasterReader.Read>();
            RelatedPartyImport.Read? rp = null;
            var notes = new List<string>();

            foreach (var (slot, p, _) in work)
            {
                // Each file has its own try, so one unreadable workbook becomes a note and the
                // rest still run.
                try
                {
                    if (slot.Key == "rp") rp = RelatedPartyImport.ReadWorkbook(p);
                    else
                    {
                        var m = MasterReader.ReadWorkbook(p, slot.Key);
                        // The manifest names the slot's file, not the temp copy it was read from.
                        m.FileName = slot.Name;
                        masters.Add(m);
                    }
                }
                catch (Exception ex) { notes.Add($"{slot.Title} ({slot.Name}) could not be read: {ex.Message}"); }
            }

            FjtRun? run = null;
            // FjtEngine runs only when at least one master was read; the book may be null if no
            // daybook was read here.
            if (masters.Count > 0)
            {
                run = FjtEngine.Run(book, masters, doc, eng, null, by);
                // Each note is inserted at the front, so the notes lead the manifest in reverse
                // order: notes A then B end up B, A.
                foreach (var n in notes) run.Manifest.Notes.Insert(0, n);
            }

            // The book catalogue runs over the same daybook — it reads nothing from the
            // engagement, so it is done here rather than waiting on the UI thread.
            LedgerScrutiny? booking = null;
            // Re-rules only with a related-party read and a daybook read this session; the file
            // identity is copied because this pass does not read or hash the file.
            if (rp != null && book != null && was != null)
            {
                booking = ScrutinyRun.Rule(book, doc, eng, null, by, null, rp.Parties.Select(p => p.Name).ToList());
                booking.Manifest.FileName = was.FileName;
                booking.Manifest.Size = was.Size;
                booking.Manifest.Sha256 = was.Sha256;
            }
            return (run, rp, booking, notes);
        }).ContinueWith(t =>
        {
            _busy = false;
            // The temp copies are deleted whether the work succeeded or failed.
            foreach (var w in work.Where(w => w.Temp.Length > 0)) { try { File.Delete(w.Temp); } catch (IOException) { } }

            if (t.IsFaulted)
            {
                _status = "Could not complete: " + (t.Exception?.GetBaseException().Message ?? "unknown error");
                Rebuild();
                return;
            }
            // A null result keeps the earlier value, so a pass with no readable masters leaves the
            // previous counterparty run in place.
            _fjtRun = t.Result.run ?? _fjtRun;
            _rp = t.Result.rp ?? _rp;
            if (t.Result.booking is { } b) _run = b;
            // Dropping the view makes the next render show the new runs.
            _view = null;
            var bits = new List<string>();
            if (t.Result.run is { } r) bits.Add($"{r.Exceptions.Count:N0} counterparty matter(s) over {r.Manifest.Parties:N0} parties");
            if (t.Result.rp is { } x) bits.Add($"{x.Parties.Count:N0} related part(y/ies), {x.Txns.Count:N0} transaction(s) read");
            if (t.Result.booking is { } ruled) bits.Add($"{ruled.Exceptions.Count:N0} exception(s) after the register");
            bits.AddRange(t.Result.notes);
            // Parts are joined with a dot, e.g. "12 counterparty matter(s) over 340 parties · 5
            // related part(y/ies), 40 transaction(s) read".
            _status = bits.Count > 0 ? string.Join("   ·   ", bits) : "Nothing was read.";
            Rebuild();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Writes the blank masters template where the user chooses, then offers to open it.
    /// </summary>
    private void PublishMasters()
    {
        var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = Named("Vendor, customer and employee masters") };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        try { MasterReader.SaveTemplate(dlg.FileName); OfferOpen(dlg.FileName); }
        catch (Exception ex) { Fail("template", ex); }
    }

    private void PublishRp()
    {
        var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = Named("Related parties and transactions") };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        try { RelatedPartyImport.SaveTemplate(dlg.FileName); OfferOpen(dlg.FileName); }
        catch (Exception ex) { Fail("workbook", ex); }
    }

    private void OfferOpen(string path)
    {
        // Yes opens the saved file with the shell's default handler for its type.
        if (MessageBox.Show(Window.GetWindow(_page),
            $"Saved to:{Environment.NewLine}{Environment.NewLine}{path}{Environment.NewLine}{Environment.NewLine}Send it to the client before the audit starts. Open it now?",
            "Ledger Scrutiny", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void Fail(string what, Exception ex) =>
        MessageBox.Show(Window.GetWindow(_page), "Could not write the " + what + ": " + ex.Message,
            "Ledger Scrutiny", MessageBoxButton.OK, MessageBoxImage.Error);

    private FrameworkElement Blank()
    {
        var items = new List<UIElement>();
        // All() is true on an empty ledger list, so an engagement with no ledgers at all also gets
        // the warning.
        if (_host.InEngagement && _host.Eng.FinLedgers.All(m => !m.Mapped))
        {
            var warn = Ui.Text("This engagement's trial balance has not been grouped on the FINANCIALS tab. Three quarters of the by-account catalogue is a function of that mapping. Without it only the integrity and audit-trail families run, and the paper will say so.",
                11.5, color: "danger");
            warn.TextWrapping = TextWrapping.Wrap;
            warn.Margin = new Thickness(0, 18, 0, 0);
            items.Add(warn);
        }
        // The rule count comes from the catalogue itself, so the text follows any change to
        // ScrutinyRules.All.
        var about = Ui.Text($"The year's voucher register, put through {ScrutinyRules.All.Length} rules in nine families "
            + "by account, and — with the masters — through the counterparty family as well. Tally, SAP, the cloud family and this app's own template are all read.",
            12, color: "muted");
        about.TextWrapping = TextWrapping.Wrap;
        about.Margin = new Thickness(0, 18, 0, 0);
        items.Add(about);
        var basis = Ui.Text("SA 240 paragraph 32(a)(i), over the whole population rather than a sample. Every entry it raises is raised for enquiry; nothing it prints concludes that anything is a fraud.",
            11.5, color: "muted");
        basis.TextWrapping = TextWrapping.Wrap;
        basis.Margin = new Thickness(0, 10, 0, 0);
        items.Add(basis);
        return Ui.VStack(0, items.ToArray());
    }

    /// <summary>Where the work goes — the workbook for the firm's own file, and the run kept in the engagement.</summary>
    private FrameworkElement Foot()
    {
        // One export per run present; KEEP IN THE FILE is shown only inside an engagement.
        var actions = new List<UIElement>();
        if (_run != null)
        {
            var xlsx = Ui.Button("EXPORT THE WORKBOOK…", () => SaveWorkbook(_run), _host.InEngagement ? "FlatButton" : "PrimaryButton");
            xlsx.IsEnabled = !App.ReadOnly;
            actions.Add(xlsx);
        }
        if (_fjtRun != null)
        {
            // Primary only when it is the sole export and there is no engagement to keep into.
            var parties = Ui.Button("EXPORT THE COUNTERPARTY WORKBOOK…", () => SaveWorkbook(_fjtRun), _host.InEngagement || _run != null ? "FlatButton" : "PrimaryButton");
            parties.IsEnabled = !App.ReadOnly;
            actions.Add(parties);
        }
        if (_host.InEngagement)
        {
            var keep = Ui.Button("KEEP IN THE FILE", FileIt, "PrimaryButton");
            // Keeping needs a writable licence, an unlocked engagement and at least one run.
            keep.IsEnabled = !App.ReadOnly && !_host.Eng.Locked && (_run != null || _fjtRun != null);
            if (App.ReadOnly) keep.ToolTip = "The licence has expired — the file is open to read only";
            else if (_host.Eng.Locked) keep.ToolTip = "This engagement is locked";
            actions.Add(keep);
        }

        string hint = _host.InEngagement
            ? (_host.Eng.Scrutiny.Any || _host.Eng.Fjt.Any
                ? "This engagement already carries a run — keeping replaces it, and every exception you have already disposed of keeps its disposition where it recurs."
                : "Keeping puts the manifest, the exceptions and the monthly summary into the engagement, reads the related-party workbook into the RELATED PARTIES tab, and files the daybook and masters as attachments where you chose them off a disk.")
            : "Open the client's file and run this from the engagement to keep it — and to have the grouping, the materiality and the related-party workbook the rest of the catalogue needs.";
        foreach (var b in actions.OfType<Button>()) b.FontSize = 11;

        var band = new DockPanel();
        var buttons = Ui.HStack(8, actions.ToArray());
        buttons.VerticalAlignment = VerticalAlignment.Center;
        buttons.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(buttons, Dock.Right);
        var note = Ui.Text(hint, 11.5, color: "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.VerticalAlignment = VerticalAlignment.Center;
        band.Children.Add(buttons);
        band.Children.Add(note);

        var rule = Ui.Rule("input_border", 0, 0);
        rule.Margin = new Thickness(0, 22, 0, 12);
        return Ui.VStack(0, rule, band);
    }

    private void ChooseFile()
    {
        var dlg = new OpenFileDialog { Title = "The client's daybook", Filter = "Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) == true) Ingest(dlg.FileName);
    }

    /// <summary>
    /// Clears every run, read and status, but leaves the slots as chosen, so the masters stay ready
    /// for the next book.
    /// </summary>
    private void StartAgain()
    {
        _run = null;
        _fjtRun = null;
        _rp = null;
        _view = null;
        _read = null;
        _status = _from = _sourcePath = "";
        Rebuild();
    }

    /// <summary>
    /// A disk read records the path as the source, so FileIt can attach it.
    /// </summary>
    private void Ingest(string path) => Read(path, Path.GetFileName(path), path);

    /// <summary>
    /// A daybook already on the engagement, read from a temporary copy handed to the
    /// tool rather than back off a disk. The read is of the attachment, so "Keep in the
    /// file" will not file it again.
    /// </summary>
    private void IngestAttachment(Attachment a)
    {
        // The source path is passed as empty, so FileIt will not attach the book again, and the
        // temp copy is deleted once the read finishes.
        if (_busy) return;
        string tmp;
        try
        {
            tmp = Path.Combine(Path.GetTempPath(), "telvonor_daybook_" + Guid.NewGuid().ToString("N")[..8] + Path.GetExtension(a.Filename));
            File.WriteAllBytes(tmp, a.Data);
        }
        catch (Exception ex)
        {
            _status = "Could not read that attachment: " + ex.Message;
            Rebuild();
            return;
        }
        Read(tmp, a.Filename, "", tmp);
    }

    private void PublishTemplate()
    {
        var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = Named("Daybook template") };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        try
        {
            DaybookReader.SaveTemplate(dlg.FileName);
            OfferOpen(dlg.FileName);
        }
        catch (Exception ex) { Fail("template", ex); }
    }

    /// <summary>Read a daybook off disk and rule it. <paramref name="cleanup"/> is a temporary copy to delete once the read is done; <paramref name="keep"/> is the path the manifest records as the source.</summary>
    private void Read(string path, string label, string keep, string cleanup = "")
    {
        // Reads and rules a daybook in the background and installs the result as the current run.
        if (_busy) return;
        _busy = true;
        // Set before the read, so a failed read still leaves the new source path and label on the
        // tool.
        _sourcePath = keep;
        _from = label;
        _status = "Reading and ruling…";
        Rebuild();

        var doc = _host.Session?.Doc;
        var eng = _host.Eng;
        string by = App.Prefs.Initials;
        // Names from an earlier related-party read, so related-party rules apply on this ruling
        // too.
        var rpNames = RpNames()?.ToList();

        Task.Run(() =>
        {
            // Everything that can be slow or can fail runs here: the file read, the catalogue, and the costing of the source (a full hash of the book).
            var book = DaybookReader.ReadWorkbook(path, 0, null, null, true);
            var result = ScrutinyRun.Rule(book, doc, eng, null, by, null, rpNames);

            // For an attachment this is the temp copy; size and hash still describe the same
            // bytes, and only the name is fixed below.
            var fi = new FileInfo(path);
            result.Manifest.FileName = fi.Name;
            result.Manifest.Size = fi.Length;
            result.Manifest.Sha256 = DaybookReader.HashOf(path);
            return (book, result);
        }).ContinueWith(t =>
        {
            _busy = false;
            // The temp copy goes on success and on failure alike.
            if (cleanup.Length > 0) { try { File.Delete(cleanup); } catch (IOException) { } }
            if (t.IsFaulted)
            {
                _status = "Could not read that daybook: " + (t.Exception?.GetBaseException().Message ?? "unknown error");
                Rebuild();
                return;
            }
            _read = t.Result.book;
            _run = t.Result.result;
            _view = null;
            // The manifest describes the book the auditor read, never the temp copy.
            if (cleanup.Length > 0) _run.Manifest.FileName = label;
            int n = _run.Exceptions.Count;
            _status = $"{n:N0} exception{(n == 1 ? "" : "s")} raised";
            Rebuild();

            // Masters already chosen are read over the new book straight away.
            if (_slots.Any(s => s.Filled)) RunExtras();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>The audit-trail join, as its own step.</summary>
    private void AddTrail()
    {
        // Joins a separate audit-trail report to the loaded daybook and rules it again.
        if (_busy || _read == null) return;
        var dlg = new OpenFileDialog { Title = "The Tally Audit or Alteration report", Filter = "Excel workbook (*.xlsx;*.xlsm)|*.xlsx;*.xlsm" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        _busy = true;
        _status = "Joining the audit trail…";
        Rebuild();

        var read = _read;

        // The join reports its own misses; the ones left over from the first pass would say it twice.
        read.Warnings.RemoveAll(w => w.Contains("audit trail", StringComparison.OrdinalIgnoreCase));
        string path = dlg.FileName;
        var doc = _host.Session?.Doc;
        var eng = _host.Eng;
        string by = App.Prefs.Initials;
        var rpNames = RpNames()?.ToList();
        // The button that calls this exists only when a run is loaded, which the null-forgiving
        // access relies on.
        var was = _run!.Manifest;

        Task.Run(() =>
        {
            DaybookReader.JoinTrail(read, path);
            var r = ScrutinyRun.Rule(read, doc, eng, null, by, null, rpNames);
            // The book file is unchanged by the join, so the earlier name, size and hash carry
            // over.
            r.Manifest.FileName = was.FileName;
            r.Manifest.Size = was.Size;
            r.Manifest.Sha256 = was.Sha256;
            return r;
        }).ContinueWith(t =>
        {
            _busy = false;
            if (t.IsFaulted)
                _status = "Could not read that audit trail: " + (t.Exception?.GetBaseException().Message ?? "unknown error");
            else
            {
                _run = t.Result;
                _view = null;
                // Reports how many entries the join matched, e.g. "30 exception(s) raised, 950
                // entries with a trail".
                _status = $"{_run.Exceptions.Count:N0} exception(s) raised, {read.TrailMatched:N0} entries with a trail";
            }
            Rebuild();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void SaveWorkbook(LedgerScrutiny run) =>
        SaveWorkbook("Ledger Scrutiny", (path, client) => ScrutinyWorkbook.Save(run, path, client, Year(), _host.Eng));

    private void SaveWorkbook(FjtRun run) =>
        SaveWorkbook("Counterparty Checks", (path, client) => PartyWorkbook.Save(run, path, client, Year(), _host.Eng));

    /// <summary>
    /// File name falls back from the engagement client to the typed name to the label itself, e.g.
    /// nothing typed gives "Ledger Scrutiny - Ledger Scrutiny.xlsx".
    /// </summary>
    private void SaveWorkbook(string what, Action<string, string> save)
    {
        string client = _host.InEngagement ? _host.ClientName : (_who?.Text ?? "").Trim();
        if (client.Length == 0) client = what;
        var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = Clean(client) + " - " + what + ".xlsx" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        try
        {
            save(dlg.FileName, client);
            OfferOpen(dlg.FileName);
        }
        catch (Exception ex) { Fail("workbook", ex); }
    }

    /// <summary>
    /// The engagement's year when there is one, otherwise the typed year, trimmed.
    /// </summary>
    private string Year() => _host.Eng?.FinancialYear ?? (_fy?.Text ?? "").Trim();

    /// <summary>
    /// Drops every character the file system forbids, so "A/B Traders" becomes "AB Traders".
    /// </summary>
    private static string Clean(string s) => new string(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

    /// <summary>
    /// Inside an engagement with a client name this prefixes the cleaned name and " - "; otherwise
    /// it is just the label plus ".xlsx".
    /// </summary>
    private string Named(string what) => (_host.InEngagement && _host.ClientName.Trim().Length > 0
        ? Clean(_host.ClientName.Trim()) + " - " + what
        : what) + ".xlsx";

    /// <summary>The run and the dispositions, with the workbooks chosen off a disk filed as attachments.</summary>
    private void FileIt()
    {
        var eng = _host.Eng;
        var session = _host.Session;
        // An existing run on either side needs a yes before anything is replaced.
        if (eng.Scrutiny.Any || eng.Fjt.Any)
        {
            if (MessageBox.Show(Window.GetWindow(_page),
                $"{eng.Label} already carries a scrutiny run.\n\nReplace it with this one? Every exception you have already disposed of keeps its disposition where the same exception recurs.",
                "Ledger Scrutiny", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        int carried = 0;
        if (_run != null)
        {
            // Dispositions move from the old run into the new before the swap; the returned count
            // feeds the trail and the message.
            carried += eng.Scrutiny.Any ? ScrutinyRun.CarryDispositions(eng.Scrutiny, _run) : 0;
            // The run is stored by reference, so the next NewView sees it as on file and opens an
            // editable view.
            eng.Scrutiny = _run;
        }
        if (_fjtRun != null)
        {
            carried += eng.Fjt.Any ? FjtEngine.CarryDispositions(eng.Fjt, _fjtRun) : 0;
            eng.Fjt = _fjtRun;
        }
        _view = null;

        // The source daybook and every file a slot read, into the engagement. They all
        // sit with the trial balance.
        int attached = 0;
        // Skips an empty path, a file no longer on disk, and a name already filed under the same
        // bucket and key, so keeping twice adds nothing.
        void Attach(string path, string bucket, string key)
        {
            if (path.Length == 0 || !File.Exists(path)) return;
            var name = Path.GetFileName(path);
            if (session.Doc.AttachmentsFor(eng.Id, bucket, key).Any(g => g.Filename == name)) return;
            session.Doc.Attachments.Add(new Attachment
            {
                EngId = eng.Id, Bucket = bucket, ItemKey = key, Filename = name,
                Data = File.ReadAllBytes(path),
            });
            attached++;
        }
        // Empty for a book read from an attachment, so only disk-read books are attached;
        // disk-chosen slots follow under the related-party or masters key.
        Attach(_sourcePath, "fin", "fin_bk_daybook");
        // A picked-up file needs no copying — it is already on the engagement.
        foreach (var s in _slots.Where(s => s.Path.Length > 0))
            Attach(s.Path, "fin", s.Key == "rp" ? "rp_schedule" : "fjt_masters");

        // With no related-party read, an empty result stands in so the checks below read Any as
        // false.
        var rpDone = _rp != null ? RelatedPartyImport.Apply(eng, _rp) : new RelatedPartyImport.Result(0, 0, 0, 0, new List<string>());

        // These "scrutiny.filed" and "fjt.filed" entries are what StampLines looks for. A
        // related-party import with no counterparty run is logged under "scrutiny.filed".
        if (_run != null)
            AuditTrail.Append(session.Doc, eng.Id, "scrutiny.filed",
                $"{_run.Exceptions.Count} exception(s) from {_run.Manifest.LinesRead:N0} entries in {_run.Manifest.FileName}"
                    + (carried > 0 ? $", {carried} disposition(s) carried forward" : ""), App.Prefs.Initials);
        if (_fjtRun != null)
            AuditTrail.Append(session.Doc, eng.Id, "fjt.filed",
                $"{_fjtRun.Exceptions.Count} counterparty matter(s) over {_fjtRun.Manifest.Parties:N0} parties"
                    + (rpDone.Any ? "; SA 550 register — " + rpDone.Sentence : ""), App.Prefs.Initials);
        else if (rpDone.Any)
            AuditTrail.Append(session.Doc, eng.Id, "scrutiny.filed", "SA 550 register — " + rpDone.Sentence, App.Prefs.Initials);
        // Marks the session as changed so the new runs and attachments count as unsaved work.
        session.MarkDirty();

        // Re-renders first so the stamp and the now-editable view are current behind the message.
        Rebuild();
        MessageBox.Show(Window.GetWindow(_page),
            "Kept in " + eng.Label + "."
            + (carried > 0 ? $"\n\n{carried} disposition(s) you had already made were carried forward." : "")
            + (attached > 0 ? $"\n\n{attached} workbook(s) were filed as attachments." : "")
            + (rpDone.Any ? "\n\nRELATED PARTIES — " + rpDone.Sentence + " A party carried in from the schedule keeps the relationship the client stated and an approval of \"Pending\" until you settle it. Anything you typed there is left untouched." : "")
            + "\n\nThe findings can now be written into the clauses they answer, here or on the SCRUTINY tab.",
            "Ledger Scrutiny", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
