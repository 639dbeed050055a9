using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.App.Tabs;
using JalriVex.Core;
using JalriVex.Core.Dues;

namespace JalriVex.App.Tools;

/// <summary>
/// A tool that reads statutory challans and reports what was actually paid and when: the PF / ESI /
/// professional-tax / TDS / TCS / GST schedule that "a list of dues pending" is built on.
///
/// <para>Drop a folder or a handful of PDFs and what comes back is the year's challans, read, sorted, and marked on time
/// or late.  Inside an engagement the finished schedule can be kept in it, which attaches every challan read off a disk.
/// Outside one it is a standalone workbook: drop the challans, write the .xlsx, done.</para>
///
/// <para>The reading is <see cref="Core.Dues.DuesModule"/>; this class only arranges it.  It runs on a background task,
/// with page recognition offered to the reader when this computer has it.</para>
/// </summary>
public sealed class ChallanTool
{
    private readonly ToolHost _host;
    private readonly StackPanel _page = new();

    private DuesModule.Ingest? _ingest;
    private string _status = "";
    private bool _busy;
    private TextBlock? _progressLine;
    private ProgressBar? _progressBar;
    private readonly Dictionary<string, string> _sources = new();     // filename under the chosen folder → path on disk
    private readonly HashSet<string> _fromFile = new(StringComparer.OrdinalIgnoreCase);   // the ones already in the file — never attached again
    private string _from = "";

    // These two fields are standalone-only: inside an engagement the client's name and year come from there.
    private TextBox? _who;
    private TextBox? _fy;

    public ChallanTool(ToolHost host)
    {
        _host = host;
    }

    /// <summary>What the host shows while the engagement holds PDFs this tool could read; null when there are none.</summary>
    public static Waiting? Waiting(ToolHost host)
    {
        int n = OnFile(host).Count;
        return n == 0 ? null : new Waiting(n, n == 1 ? "1 PDF on file" : $"{n} PDFs on file");
    }

    // Attachments filed against this engagement that are PDFs — what READ THE FILE AGAIN would run over.  Outside the file
    // there is none, so the button is not offered.
    private static List<Attachment> OnFile(ToolHost host) => !host.InEngagement ? [] : host.Session.Doc.Attachments
        .Where(a => a.EngId == host.Eng.Id && a.Filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();

    public FrameworkElement Build()
    {
        Render();
        var dop = new DockPanel { Margin = new Thickness(28, 20, 30, 18), Children = { Ui.Scroll(_page) }, AllowDrop = true };
        dop.Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) Ingest(Expand(paths)); };
        dop.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        return dop;
    }

    private void Rebuild() { _page.Children.Clear(); Render(); }

    private void Render()
    {
        _page.Children.Add(Heading());
        _page.Children.Add(SourceLine());

        if (_ingest is null) { _page.Children.Add(Blank()); return; }
        var ing = _ingest;

        _page.Children.Add(Coverage(ing));
        _page.Children.Add(Schedule(ing));
        _page.Children.Add(Notes(ing));
        _page.Children.Add(SourceKey(ing));
        _page.Children.Add(Foot(ing));
    }

    // ----------------------------------------------------------------------
    // The heading names whose year this is.  Inside an engagement the client's name and year come from the engagement and are
    // shown, not asked for.  Outside one they are the one input.
    // ----------------------------------------------------------------------
    private FrameworkElement Heading()
    {
        var title = Ui.Display("Statutory dues", 24, true);

        FrameworkElement who;
        if (_host.InEngagement)
        {
            var client = Ui.Text(_host.ClientName, 13, false, "text");
            var year = Ui.Text("   ·   " + _host.Eng.Profile.AuditType + "   ·   FY " + _host.Eng.FinancialYear, 13, false, "muted");
            who = Ui.HStack(0, client, year);
        }
        else
        {
            _who ??= Ui.Input(_host.ClientName);
            _who.Width = 240;
            _fy ??= Ui.Input("");
            _fy.Width = 96;
            var ph = Ui.Text("e.g. 2025-26", 10.5, false, "muted");
            ph.VerticalAlignment = VerticalAlignment.Center;
            who = Ui.HStack(8, Label("For"), Ui.Detach(_who), Label("· FY"), Ui.Detach(_fy), ph);
        }

        var stamp = Ui.Text(StampLines(), 11.5, false, "muted");
        stamp.FontFamily = Ui.Mono;
        stamp.TextAlignment = TextAlignment.Right;
        stamp.VerticalAlignment = VerticalAlignment.Bottom;

        var line = new DockPanel();
        DockPanel.SetDock(stamp, Dock.Right);
        line.Children.Add(stamp);
        line.Children.Add(Ui.VStack(3, title, who));

        // A double rule, not a hairline: the top of the page has to say where it starts.
        var rule = new Border { Height = 2, Margin = new Thickness(0, 10, 0, 0) };
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        return Ui.VStack(0, line, rule);
    }

    private static TextBlock Label(string s) { var t = Ui.Text(s, 12.5, false, "muted"); t.VerticalAlignment = VerticalAlignment.Center; return t; }

    // The kept-at block under the heading: when the schedule now in the file was last kept in, and by whom,
    // plus how many earlier keepings are still on the trail.  It reads the trail rather than holding a date in memory, so
    // it cannot say anything the register does not.
    private string StampLines()
    {
        if (!_host.InEngagement) return "No client file open" + Environment.NewLine + "Nothing here is kept";

        var kept = Readings().ToList();
        if (kept.Count == 0) return "Not yet kept in this file";

        var last = kept[^1];
        string when = DateTime.TryParse(last.At, out var d) ? d.ToString("dd MMM yyyy") : last.At;
        string who = last.Who.Length > 0 ? " · " + last.Who : "";
        string before = kept.Count > 1 ? Environment.NewLine + $"{kept.Count - 1} earlier reading(s) on the trail" : "";
        return "Kept " + when + who + before;
    }

    private IEnumerable<AuditEvent> Readings() => _host.InEngagement
        ? _host.Session.Doc.Trail.Where(e => e.EngId == _host.Eng.Id && e.What == "dues.filed").OrderBy(e => e.At)
        : [];

    // ----------------------------------------------------------------------
    // Source line — what was read, or what can be, and the buttons that read it.
    // ----------------------------------------------------------------------
    private FrameworkElement SourceLine()
    {
        var onFile = OnFile(_host);
        string where = _busy ? _status
            : _ingest is not null ? _from + (_status.Length > 0 ? "   ·   " + _status : "")
            : !_host.InEngagement ? "Drop the challans on this window — a folder, a year of folders, or a handful of PDFs."
            : onFile.Count > 0 ? $"{onFile.Count} PDF{(onFile.Count == 1 ? " is" : "s are")} already filed against this engagement."
            : "Nothing on file yet for this engagement.";
        var genre = Ui.Text(where, 12.5, false, "text");
        genre.TextWrapping = TextWrapping.Wrap;
        genre.VerticalAlignment = VerticalAlignment.Center;
        _progressLine = genre;

        var meter = new ProgressBar
        {
            Height = 4, Width = 140, Minimum = 0, Maximum = 1, Value = 0, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0), BorderThickness = new Thickness(0), Visibility = _busy ? Visibility.Visible : Visibility.Collapsed,
            IsIndeterminate = true,
        };
        meter.SetResourceReference(Control.ForegroundProperty, "C.accent");
        meter.SetResourceReference(Control.BackgroundProperty, "C.highlight");
        _progressBar = meter;

        var end = new List<UIElement>();
        if (_host.InEngagement && onFile.Count > 0)
        {
            // The file already holds challans; reading them again is a fresh pass over the same documents.
            string t = _ingest is null ? $"READ THE {onFile.Count} ON FILE" : "READ THEM AGAIN";
            end.Add(Ui.Button(t, () => IngestOnFile(onFile), _ingest is null ? "PrimaryButton" : "GhostButton"));
        }
        end.Add(Ui.Button("CHOOSE FILES…", ChooseFiles, "GhostButton"));
        end.Add(Ui.Button("CHOOSE FOLDER…", ChooseFolder, "GhostButton"));
        if (_ingest is not null) end.Add(Ui.Button("START AGAIN", StartAgain, "GhostButton"));
        foreach (var b in end.OfType<Button>()) { b.FontSize = 11; b.IsEnabled = !_busy; }

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 0) };
        var buttons = Ui.HStack(2, [.. end]);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(buttons);
        // DockPanel hands the remaining width to the LAST child, so the text goes in after the meter.
        DockPanel.SetDock(meter, Dock.Left);
        row.Children.Add(meter);
        row.Children.Add(genre);

        var box = new Border { Padding = new Thickness(0, 7, 0, 7) };
        box.Child = row;
        return Ui.VStack(0, box, Ui.Rule("border", 0, 0));
    }

    // ----------------------------------------------------------------------
    // Blank — why there is nothing here yet, and where the drop goes.
    // ----------------------------------------------------------------------
    private static FrameworkElement Blank()
    {
        var lines = new List<UIElement>();
        if (!Services.PageOcr.Available)
        {
            var warn = Ui.Text(
                "This computer has no text-recognition language installed, so a challan that is a scan (or whose " +
                "text was flattened on the way out of the portal) cannot be read here. Everything else reads normally.",
                11.5, false, "danger");
            warn.TextWrapping = TextWrapping.Wrap;
            warn.Margin = new Thickness(0, 18, 0, 0);
            lines.Add(warn);
        }

        var lead = Ui.Text(
            "PF · ESI · professional tax · TDS · TCS · GST and GSTR-3B challans, read into one schedule " +
            "of what was paid and when.", 12, false, "muted");
        lead.TextWrapping = TextWrapping.Wrap;
        lead.Margin = new Thickness(0, 18, 0, 0);
        lines.Add(lead);

        return Ui.VStack(0, [.. lines]);
    }

    // ----------------------------------------------------------------------
    // Coverage — the year at a glance: one line per head, one column per month, coloured by lateness.
    // ----------------------------------------------------------------------
    private static FrameworkElement Coverage(DuesModule.Ingest ing)
    {
        // Months that have anything at all, and heads that have something in the year.  A head with nothing for the whole
        // year is not a row of gaps: the register cannot know which dues this entity is liable to (TCS only if it is a
        // seller, TDS only if it deducts, GST only if registered), and a blank row of it would say a year of default
        // out of nothing.  A month with nothing inside an active head stays.
        var months = ing.Rows.Select(r => r.Period).Where(p => p.Length > 0).Distinct()
            .OrderBy(p => p, StringComparer.Ordinal).ToList();
        var heads = Heads.All.Where(h => ing.Rows.Any(r => r.Head == h)).ToList();
        if (months.Count == 0 || heads.Count == 0) return new StackPanel();

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 150 });
        foreach (var _ in months) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });

        int r0 = 0;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Box(grid, r0, 0, "", "muted");
        for (int i = 0; i < months.Count; i++) Box(grid, r0, i + 1, MonthTick(months[i]), "muted", mono: true);
        var under = Ui.Rule("input_border");
        Grid.SetRow(under, r0); Grid.SetColumnSpan(under, months.Count + 1);
        under.VerticalAlignment = VerticalAlignment.Bottom;
        grid.Children.Add(under);
        r0++;

        int blanks = 0;
        foreach (var head in heads)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Box(grid, r0, 0, Heads.Label(head), "text", false, left: true);
            for (int i = 0; i < months.Count; i++)
            {
                var cell = ing.Rows.Where(x => x.Head == head && x.Period == months[i]).ToList();
                string mark; string ink; string tip;
                if (cell.Count == 0) { mark = "·"; ink = "muted"; tip = "Nothing on file for this month. A payment leaves a challan and an unpaid due does not, so this is a gap in the evidence — not, on its own, a default."; blanks++; }
                else if (cell.Any(x => DueDates.DaysLate(x) is null)) { mark = "?"; ink = "accent2"; tip = "On file, but the delay could not be worked out — no date of payment, no due-date rule for the head, or the period could not be read. Saying \"on time\" here would be a claim the register cannot support."; }
                else
                {
                    int late = cell.Max(x => DueDates.DaysLate(x) ?? 0);
                    if (late > 0) { mark = "+" + late; ink = "danger"; tip = $"Paid {late} day(s) after the due date."; }
                    else { mark = "✓"; ink = "status_done"; tip = "Paid on or before the due date."; }
                }
                var b = Box(grid, r0, i + 1, mark, ink, mono: true);
                string t = Environment.NewLine + Environment.NewLine;
                b.ToolTip = $"{Heads.Label(head)} · {Pretty(months[i])}" + t + tip
                    + (cell.Count > 0 ? t + $"{cell.Count} document(s), {cell.Sum(x => x.Amount):N0} in all" : "");
            }
            r0++;
        }

        var legend = Ui.Text("✓ on or before the due date   ·   +n days late   ·   ? on file, delay not established   ·   · nothing on file", 10.5, false, "muted");
        legend.TextWrapping = TextWrapping.Wrap;
        legend.Margin = new Thickness(0, 10, 0, 0);
        var note = Ui.Text($"Only the {heads.Count} head(s) the documents read actually carry are ruled: the register " +
            "cannot know which dues this entity is liable to, and an empty row would assert a year of default out of nothing." +
            (blanks > 0 ? $" {blanks} month(s) of a head that is otherwise on file carry nothing." : ""), 10.5, false, "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 4, 0, 0);

        var scroll = new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        var head_ = Ui.SectionHead("Coverage — the year at a glance", "accent");
        head_.Margin = new Thickness(0, 20, 0, 8);
        return Ui.VStack(0, head_, Ui.Card(Ui.VStack(0, scroll, legend, note), 14));
    }

    private static string MonthTick(string period) => DateTime.TryParse(period + "-01", out var d) ? d.ToString("MMM").ToUpperInvariant() : period;

    private static FrameworkElement Box(Grid g, int r, int col, string text, string ink, bool mono = false, bool left = false)
    {
        var t = Ui.Text(text, mono ? 11.5 : 11.5, ink == "danger", ink);
        if (mono) t.FontFamily = Ui.Mono;
        t.TextAlignment = left ? TextAlignment.Left : TextAlignment.Center;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.Margin = new Thickness(0, 5, 0, 5);
        t.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetRow(t, r); Grid.SetColumn(t, col);
        g.Children.Add(t);
        return t;
    }

    // ----------------------------------------------------------------------
    // The schedule — one row per document, in the order a payer would read it down.
    // ----------------------------------------------------------------------
    private static FrameworkElement Schedule(DuesModule.Ingest ing)
    {
        var rows = ing.Rows
            .OrderBy(r => Array.IndexOf(Heads.All, r.Head)).ThenBy(r => r.Period).ThenBy(r => r.PaidOn)
            .ToList();
        var refs = Refs(ing);

        // Each row carries its own field disclosure: it opens a strip under that row rather than a column everyone else
        // would have to scroll past.
        var disc = new DuesTab.FieldDisclosure();
        var body = Reg.Build(rows, [
            Reg.Flex<ChallanRow>("Head", r => Left(Heads.Label(r.Head)), 1.5),
            Reg.C<ChallanRow>("Period", 84, r => Reg.Computed(() => Pretty(r.Period))),
            Reg.C<ChallanRow>("Due", 88, r => Reg.Computed(() => { var d = DueDates.For(r.Head, r.Period); return d is null ? "—" : d.Value.ToString("dd MMM yy"); }, "muted")),
            Reg.C<ChallanRow>("Paid", 88, r => Reg.Computed(() => Pretty(r.PaidOn, date: true))),
            Reg.C<ChallanRow>("Amount", 104, r => Reg.Computed(() => r.Amount.ToString("N0"))),
            Reg.C<ChallanRow>("Late", 56, Delay),
            Reg.C<ChallanRow>("Ref", 42, r => Reg.Computed(() => refs.GetValueOrDefault(r.Filename, "—"), "muted")),
            Reg.Flex<ChallanRow>("Reference", r => Left(r.Reference.Length > 0 ? r.Reference : "—", "muted", mono: true), 1.2),
            Reg.C<ChallanRow>("Fields", 58, disc.Toggle),
        ], empty: "Nothing was read.", detail: disc.Band);

        var holder = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        holder.Children.Add(body);

        if (rows.Count > 0)
        {
            int late = rows.Count(r => { var d = DueDates.DaysLate(r); return d is > 0; });
            string tail = $"Paid in the year   {rows.Sum(r => r.Amount):N0}"
                          + (late > 0 ? $"   ·   {late} late" : "");
            var foot = Ui.Text(tail, 12.5, true, "text");
            foot.FontFamily = Ui.Mono;
            foot.Margin = new Thickness(34, 8, 0, 0);
            holder.Children.Add(foot);
        }
        return holder;
    }

    /// <summary>A short letter for each source file, used in the Ref column and in the key under the notes.</summary>
    private static Dictionary<string, string> Refs(DuesModule.Ingest ing)
    {
        var d = new Dictionary<string, string>();
        foreach (var f in ing.Rows.OrderBy(r => Array.IndexOf(Heads.All, r.Head)).ThenBy(r => r.Period)
                                  .Select(r => r.Filename).Where(n => n.Length > 0))
            if (!d.ContainsKey(f)) d[f] = Letter(d.Count);
        return d;
    }

    private static string Letter(int i) => i >= 26 ? Letter(i / 26 - 1) + (char)('a' + i % 26) : ((char)('a' + i)).ToString();

    private static FrameworkElement Delay(ChallanRow r)
    {
        int? late = DueDates.DaysLate(r);
        if (late is null) return Reg.Computed(() => "?", "muted");
        if (late == 0) return Reg.Computed(() => "—", "muted");
        var t = Reg.Computed(() => "+" + late, "danger");
        t.FontWeight = FontWeights.Bold;
        return t;
    }

    /// <summary>Register text is right-aligned by default (money, dates); names and document texts read left.</summary>
    private static TextBlock Left(string text, string colorKey = "text", bool mono = false)
    {
        var t = Reg.Computed(() => text, colorKey);
        t.TextAlignment = TextAlignment.Left;
        if (!mono) t.FontFamily = SystemFonts.MessageFontFamily;
        return t;
    }

    // ----------------------------------------------------------------------
    // Notes — what the books say about where the money went (Core.Dues.DuesFindings).
    // ----------------------------------------------------------------------
    private FrameworkElement Notes(DuesModule.Ingest ing)
    {
        string ay = Year();
        bool gst = _host.Eng?.Profile.Has(Mod.Caro) ?? false;
        bool kept = _host.InEngagement && _host.Eng.Challans.Count > 0;

        var notes = new List<UIElement>();
        int n = 0;
        foreach (var f in DuesFindings.For(ing.Rows, ay, gst))
        {
            var detail = f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            var body = new List<UIElement> { Wrap(Ui.Text(f.Verdict, 12.5, false, "text")) };
            foreach (var l in detail.Take(3)) body.Add(Wrap(Ui.Text(l, 11, false, "muted")));
            if (detail.Length > 3) body.Add(Wrap(Ui.Text($"…and {detail.Length - 3} more, all of them in the workbook.", 11, false, "muted")));

            UIElement? action = null;
            if (_host.InEngagement && DuesWrite.For(f, _host.Session, _host.Eng, Window.GetWindow(_page) ?? _host.Owner, App.ReadOnly || _host.Eng.Locked, Rebuild) is { } w)
            {
                // Greyed out, not hidden: the control stays and the tooltip says what it is waiting on.
                var b = Ui.Button(w.Item1.ToUpperInvariant(), w.Item2, "GhostButton");
                b.FontSize = 10;
                b.IsEnabled = kept && !App.ReadOnly && !_host.Eng.Locked;
                if (!kept) b.ToolTip = "Keep the reading in the file first — a clause answered out of evidence the file does not carry is not a working paper";
                action = b;
            }
            notes.Add(NoteRow(++n, Ui.VStack(3, [.. body]), action));
        }
        foreach (var it in ing.NeedsAttention)
            notes.Add(NoteRow(++n, Wrap(Ui.Text(it.Display + " — " + it.Problem, 12.5, false, "danger")), null));

        foreach (var r in ing.Rows.Where(x => x.Caution.Length > 0))
            notes.Add(NoteRow(++n, Wrap(Ui.Text($"{Heads.Label(r.Head)} {Pretty(r.Period)} — {r.Caution} " +
                $"({r.Filename})", 12.5, false, "text")), null));
        int rec = ing.Rows.Count(r => r.Ocr && r.Caution.Length == 0);
        if (rec > 0) notes.Add(NoteRow(++n, Wrap(Ui.Text(
            $"{rec} challan{(rec == 1 ? " was" : "s were")} read by recognising the printed page " +
            "rather than its text. The figures tie to the amount in words, but they are worth a glance against the challan.",
            12.5, false, "text")), null));

        int sup = ing.Items.Count(i => i.Supporting);
        if (sup > 0) notes.Add(NoteRow(++n, Wrap(Ui.Text(
            $"{sup} document{(sup == 1 ? "" : "s")} (returns, contribution listings, portal " +
            "summaries) carry no payment of their own. They are kept as supporting evidence and given no row.",
            12.5, false, "muted")), null));

        if (notes.Count == 0) return new StackPanel();
        // One rule, one leading edge for the numbers, and the remark reads straight down.
        var rule = new Border { Height = 1, Margin = new Thickness(0, 24, 0, 10) };
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        return Ui.VStack(0, [rule, .. notes]);
    }

    private static FrameworkElement NoteRow(int n, UIElement body, UIElement? action)
    {
        var num = Ui.Text(n.ToString(), 11.5, false, "muted");
        num.FontFamily = Ui.Mono;
        num.Width = 22;
        var right = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        DockPanel.SetDock(num, Dock.Left);
        right.Children.Add(num);
        if (action is not null)
        {
            if (action is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(action, Dock.Right);
            right.Children.Add(action);
        }
        right.Children.Add(body);
        return right;
    }

    private static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    // The evidence key: which letter in the Ref column is which file.
    private static FrameworkElement SourceKey(DuesModule.Ingest ing)
    {
        var refs = Refs(ing);
        if (refs.Count == 0) return new StackPanel();
        var line = Ui.Text(string.Join("     ", refs.Select(kv => kv.Value + "  " + kv.Key)), 11, false, "muted");
        line.FontFamily = Ui.Mono;
        line.TextWrapping = TextWrapping.Wrap;
        line.Margin = new Thickness(22, 18, 0, 0);
        return line;
    }

    private FrameworkElement Foot(DuesModule.Ingest ing)
    {
        var buttons = new List<UIElement>();
        var save = Ui.Button("SAVE AS EXCEL…", () => SaveWorkbook(ing), _host.InEngagement ? "FlatButton" : "PrimaryButton");
        save.IsEnabled = !App.ReadOnly && ing.Rows.Count > 0;
        if (App.ReadOnly) save.ToolTip = "The licence has expired — nothing can be exported";
        buttons.Add(save);

        string hint;
        if (_host.InEngagement)
        {
            var keep = Ui.Button("KEEP IN THE FILE", () => FileIt(ing), "PrimaryButton");
            keep.IsEnabled = !App.ReadOnly && !_host.Eng.Locked && ing.Rows.Count > 0;
            if (App.ReadOnly) keep.ToolTip = "The licence has expired — the file is open to read only";
            else if (_host.Eng.Locked) keep.ToolTip = "This engagement is locked";
            buttons.Add(keep);

            int already = _host.Eng.Challans.Count;
            hint = already > 0
                ? $"The engagement carries {already} row{(already == 1 ? "" : "s")} already — keeping replaces them " +
                  $"(your ticks and remarks travel to the payments still there), and every challan read off a disk is attached as evidence."
                : "Keeping puts the schedule into the engagement and attaches every challan read off a disk.";
        }
        else
        {
            hint = "Open the client's file and run this from the engagement to keep it.";
        }

        foreach (var b in buttons.OfType<Button>()) b.FontSize = 11;
        var hntB = Ui.Text(hint, 11.5, false, "muted");
        hntB.TextWrapping = TextWrapping.Wrap;
        hntB.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel();
        var btns = Ui.HStack(8, [.. buttons]);
        btns.VerticalAlignment = VerticalAlignment.Center;
        btns.Margin = new Thickness(16, 0, 0, 0);
        DockPanel.SetDock(btns, Dock.Right);
        row.Children.Add(btns);
        row.Children.Add(hntB);
        // DockPanel hands the remaining width to the LAST child, so the hint goes in after the buttons.
        var rule = Ui.Rule("input_border");
        rule.Margin = new Thickness(0, 22, 0, 12);
        return Ui.VStack(0, rule, row);
    }

    // ----------------------------------------------------------------------
    // Ingest
    // ----------------------------------------------------------------------

    private void ChooseFiles()
    {
        var dlg = new OpenFileDialog { Title = "Challans", Filter = "PDF challans (*.pdf)|*.pdf", Multiselect = true };
        if (dlg.ShowDialog(Window.GetWindow(_page)) == true) Ingest([.. dlg.FileNames]);
    }

    private void ChooseFolder()
    {
        var dlg = new OpenFolderDialog { Title = "Folder of challans" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) == true) Ingest(Expand([dlg.FolderName]));
    }

    private void StartAgain()
    {
        _ingest = null; _status = ""; _from = ""; _sources.Clear(); _fromFile.Clear(); Rebuild();
    }

    /// <summary>Folders and files both: what was handed over.  A folder contributes its PDFs, every one beneath it;
    /// challans live in sub-folders just as often as in flat piles.</summary>
    private static List<string> Expand(IEnumerable<string> paths)
    {
        var found = new List<string>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p)) found.AddRange(Directory.EnumerateFiles(p, "*.pdf", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 }));
            else if (p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) found.Add(p);
        }
        return [.. found.OrderBy(p => p)];
    }

    private void Ingest(List<string> paths)
    {
        if (_busy || paths.Count == 0) return;

        // Relative paths go back the way they came in: under a chosen folder that makes the workbook say where the
        // challan sat.
        string root = paths.Count > 1 ? CommonRoot(paths) : "";
        foreach (var p in paths) _sources[root.Length > 0 ? Path.GetRelativePath(root, p) : Path.GetFileName(p)] = p;
        Read(() => [.. paths.Select(p => (p, File.ReadAllBytes(p)))], root, paths.Count,
            $"{paths.Count} challan{(paths.Count == 1 ? "" : "s")} you chose" + (root.Length > 0 ? " · " + Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)) : ""));
    }

    /// <summary>Re-reads the PDFs the engagement already has on file.  Their names are remembered so that keeping the
    /// result never attaches them a second time.</summary>
    private void IngestOnFile(List<Attachment> onFile)
    {
        if (_busy || onFile.Count == 0) return;
        foreach (var a in onFile) _fromFile.Add(a.Filename);
        Read(() => [.. onFile.Select(a => (a.Filename, a.Data))], "", onFile.Count,
            $"{onFile.Count} PDF{(onFile.Count == 1 ? "" : "s")} in this file");
    }

    /// <summary>Shared by both paths: fetch the bytes, read them on a background task (with page recognition when this
    /// computer has it), then the schedule replaces whatever was there.</summary>
    private void Read(Func<List<(string, byte[])>> fetch, string root, int count, string from)
    {
        _busy = true; _status = $"Reading {count} file{(count == 1 ? "" : "s")}…"; _from = from;
        Rebuild();
        List<(string, byte[])> files;
        try { files = fetch(); }
        catch (Exception ex)
        {
            _busy = false; _status = "Could not open those files: " + ex.Message;
            Rebuild();
            return;
        }
        string client = ClientName();
        Task.Run(() => DuesModule.Read(files, client, Services.PageOcr.Available ? Services.PageOcr.Read : null, root,
                                       (done, total) => Progress($"Reading {done} of {total} file{(total == 1 ? "" : "s")}…", done, total)))
            .ContinueWith(t =>
            {
                _busy = false;
                if (t.IsFaulted) _status = "Could not read those files: " + (t.Exception?.GetBaseException().Message ?? "unknown error");
                else
                {
                    var ing = t.Result;
                    _ingest = ing;
                    int sup = ing.Items.Count(i => i.Supporting);
                    _status = $"{ing.Rows.Count} payment{(ing.Rows.Count == 1 ? "" : "s")}" + (sup > 0 ? $", {sup} supporting" : "");
                }
                Rebuild();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Progress from the worker thread, dispatched to the page's own dispatcher.</summary>
    private void Progress(string line, int done, int total)
    {
        var text = _progressLine;
        var meter = _progressBar;
        _page.Dispatcher.BeginInvoke(() =>
        {
            if (!_busy) return;
            if (text is not null) text.Text = line;
            if (meter is not null)
            {
                meter.IsIndeterminate = false;
                meter.Maximum = Math.Max(total, 1);
                meter.Value = Math.Min(done, total);
            }
        });
    }

    private static string CommonRoot(List<string> paths)
    {
        var dirs = paths.Select(p => Path.GetDirectoryName(p) ?? "").Distinct().ToList();
        if (dirs.Count == 0) return "";
        var root = dirs[0];
        foreach (var d in dirs) while (root.Length > 0
            && !(d + Path.DirectorySeparatorChar).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            root = Path.GetDirectoryName(root) ?? "";
        return root;
    }

    private string ClientName() => _host.InEngagement ? _host.ClientName : _who?.Text?.Trim() ?? "";
    private string Year() => _host.Eng?.FinancialYear ?? _fy?.Text?.Trim() ?? "";

    // ----------------------------------------------------------------------
    // Output
    // ----------------------------------------------------------------------
    private void SaveWorkbook(DuesModule.Ingest ing)
    {
        string stem = ClientName().Length > 0 ? ClientName() : "Statutory Challan Extractor";
        var dlg = new SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = Clean(stem) + " - Statutory Dues.xlsx" };
        if (dlg.ShowDialog(Window.GetWindow(_page)) != true) return;
        string path = dlg.FileName;
        try
        {
            string ay = Year();
            string who = ClientName();
            DuesWorkbook.Save(ing.Rows, path, who, ay, _host.Eng?.Profile.Has(Mod.Caro) ?? false);
            string nl = Environment.NewLine;
            if (MessageBox.Show(Window.GetWindow(_page), $"Saved to:{nl}{nl}{path}{nl}{nl}Open it now?", "Statutory Challan Extractor",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(_page), "Could not write the workbook: " + ex.Message, "Statutory Challan Extractor",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string Clean(string s) => new(s.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());

    private void FileIt(DuesModule.Ingest ing)
    {
        var eng = _host.Eng;
        var session = _host.Session;
        if (eng.Challans.Count > 0
            && MessageBox.Show(Window.GetWindow(_page),
                $"{eng.Label} already carries {eng.Challans.Count} statutory dues rows.\n\nReplace them with the {ing.Rows.Count} just read?"
                + "\n\nYour ticks and remarks travel across to any payment that is still there.",
                "Statutory Challan Extractor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Carry the hand-made answers across first, while both lists still exist side by side.
        DuesModule.CarryChecks(eng.Challans, ing.Rows);
        eng.Challans.Clear();
        eng.Challans.AddRange(ing.Rows);

        // The challans a payment was read from go into the engagement as evidence, once each.  A document with no file
        // on disk behind it gets no attachment.
        int attached = 0;
        var doneFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in ing.Items.Where(i => i.Ok))
        {
            if (_fromFile.Contains(it.Filename)) continue;        // already its attachment — re-reading must not add a copy
            if (!doneFiles.Add(it.Filename)) continue;
            var src = _sources.GetValueOrDefault(it.Filename);
            if (src is null || !File.Exists(src)) continue;
            string key = "dues_" + it.Head.ToLowerInvariant();
            if (session.Doc.AttachmentsFor(eng.Id, "dues", key).Any(a => a.Filename == it.Filename)) continue;
            session.Doc.Attachments.Add(new Attachment { EngId = eng.Id, Bucket = "dues", ItemKey = key, Filename = it.Filename, Data = File.ReadAllBytes(src) });
            attached++;
        }

        AuditTrail.Append(session.Doc, eng.Id, "dues.filed", $"{ing.Rows.Count} statutory dues payment(s) read from {_from}, {attached} challan(s) attached", App.Prefs.Initials);
        session.MarkDirty();
        Rebuild();
        MessageBox.Show(Window.GetWindow(_page),
            $"{ing.Rows.Count} payment{(ing.Rows.Count == 1 ? "" : "s")} kept in {eng.Label}" + (attached > 0 ? $", with {attached} challan{(attached == 1 ? "" : "s")} attached as evidence." : ".")
            + "\n\nThe notes can now be written into the clauses they answer, here or on the STATUTORY DUES tab.",
            "Statutory Challan Extractor", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static string Pretty(string iso, bool date = false)
    {
        if (iso.Length == 0) return "—";
        return DateTime.TryParse(date ? iso : iso + "-01", out var d) ? d.ToString(date ? "dd MMM yy" : "MMM yyyy") : iso;
    }
}
