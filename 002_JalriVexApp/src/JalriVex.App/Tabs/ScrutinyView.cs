using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Scrutiny;

namespace JalriVex.App.Tabs;

/// <summary>
/// Ledger Scrutiny on the engagement sheet.
///
/// The run is a SNAPSHOT — the verdicts, the thresholds and, above all, the disposition of
/// every exception are stored on the engagement and come back verbatim on reopen. That is the
/// whole point: a working paper reopened next quarter must read exactly as it was filed, and
/// an auditor clearing an exception is making a judgement that has to survive.
///
/// Nothing here re-reads the daybook. To draw the schedules from scratch it would need every
/// statement the user imported, and the sheet is not the place to do that work.
/// </summary>
public sealed class ScrutinyView
{
  private readonly LedgerScrutiny _s;
  private readonly Engagement? _eng;
  /// <summary>
  /// _eng and _session may be null. Every write below checks both before touching the engagement.
  /// </summary>
  private readonly DocumentSession? _session;
  private readonly Window _owner;
  private readonly bool _editable;
  private readonly Action? _onChange;

  /// <summary>Why this view is read-only (Past crew, archived, read-only setting) — surfaced on every
  /// control that is greyed out, so a disabled tick box says WHY it is disabled.</summary>
  private readonly string _readOnlyWhy;

  /// <summary>Which rows are showing. A set, because drilling from the control sheet wants "every
  /// entry behind STRENGTHS", not "every entry behind any strength".</summary>
  private HashSet<string>? _drill;
  /// <summary>Held across rebuilds, so what was typed survives a refresh of the page.</summary>
  private TextBox? _search;

  public DockPanel Element { get; }

  public ScrutinyView(LedgerScrutiny run, Engagement? eng, DocumentSession? session,
                      Window owner, bool editable, Action? onChange, string readOnlyWhy = "",
                      FjtRun? fjt = null)
  {
    _s = run; _eng = eng; _session = session; _owner = owner; _editable = editable; _onChange = onChange;
    _readOnlyWhy = readOnlyWhy;
    // A counterparty run that found nothing to read is dropped to null here. Every counterparty
    // tab and note below depends on that null.
    _fjt = fjt is { Any: true } ? fjt : null;

    var pages = new List<(string, string)>
    {
      ("overview", "OVERVIEW"),
      ("findings", "FINDINGS"),
    };
    // SCHEDULES only when there is a schedule. A trial balance that was not grouped draws
    // nothing, and a sheet that opens onto an empty page has told the auditor the run was
    // worthless before they have read the manifest.
    if (ScrutinySheets.Build(_s, _eng, recurRows: 14) is not null)
      pages.Add(("schedules", "SCHEDULES"));
    // The count is taken once, when the tabs are made.
    pages.Add(("exceptions", $"EXCEPTIONS ({_s.Exceptions.Count:N0})"));
    // The counterparty pass is kept only when it ran with something to look at, so these tabs
    // exist only when there is a ledger to read.
    if (_fjt is not null)
    {
      pages.Add(("parties", $"COUNTERPARTIES ({_fjt.Parties.Count:N0})"));
      pages.Add(("matters", $"MATTERS ({_fjt.Exceptions.Count:N0})"));
    }
    pages.Add(("notes", "NOTES"));
    Element = Ui.TabStrip(pages, Page);
  }

  // The FJT result, when the run had counterparties to read.
  private readonly FjtRun? _fjt;

  /// <summary>
  /// Any key not listed, "overview" included, falls through to the overview.
  /// </summary>
  private FrameworkElement Page(string key) => key switch
  {
    "findings" => Findings(),
    "schedules" => ScrutinySheets.Build(_s, _eng, recurRows: 14) ?? Blank("The trial balance is not grouped, so no schedule can be drawn from this run."),
    "exceptions" => Exceptions(),
    "parties" => Parties(),
    "matters" => Matters(),
    "notes" => Notes(),
    _ => Overview(),
  };

  /// <summary>
  /// Every filter is held in a field, so re-showing the exceptions tab draws it under the current
  /// narrowing. A drill from the overview or the findings therefore lands on the table it narrowed.
  /// </summary>
  private void Refresh() => Ui.GoToTab(Element, "exceptions");

  // ------------------------------------------------------------------ overview

  private static FrameworkElement Blank(string text)
  {
    var t = Ui.Text(text, 12, color: "muted");
    t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, 14, 0, 0);
    return t;
  }

  /// <summary>Two halves, and the split is the discipline.
  ///
  /// The control totals and the manifest are what the run covered — the working paper's proof
  /// that its conclusions rest on every entry and not a sample. The verdicts under them are
  /// NOT that: a verdict is what a rule PROBED, and the families that need a grouped
  /// trial balance return nothing over one that was never grouped.</summary>
  private FrameworkElement Overview()
  {
    // The control totals first — what the run covered — and the dashboard under them.
    var pages = new StackPanel();
    pages.Children.Add(Controls());
    // With no exception and no voucher the gauges and bars have nothing to draw, so only the
    // control totals show.
    if (_s.Exceptions.Count > 0 || _s.Manifest.Vouchers > 0)
      pages.Children.Add(Dashboard());
    return pages;
  }

  private FrameworkElement Controls()
  {
    var m = _s.Manifest;
    var rows = new List<UIElement>();
    void Line(string k, string v)
    {
      var key = Ui.Text(k, 11.5, color: "muted"); key.Width = 260;
      var val = Ui.Text(v, 11.5); val.FontFamily = Ui.Mono; val.TextWrapping = TextWrapping.Wrap;
      rows.Add(Ui.HStack(8, key, val));
    }

    Line("Read as", m.Dialect);
    Line("Entries · vouchers · value", $"{m.LinesRead:N0}  ·  {m.Vouchers:N0}  ·  {m.Value:N0}");
    Line("Covering", Day(m.FirstEntry) + " to " + Day(m.LastEntry) + (m.DayFirst ? "   (dates read day first)" : "   (dates read month first)"));
    Line("Ledgers seen · grouped", $"{m.LedgersSeen:N0}  ·  {m.LedgersGrouped:N0}");
    // Shown only when some voucher failed to pair.
    if (m.Unpaired > 0) Line("Vouchers that could not be paired", $"{m.Unpaired:N0} — every pairing rule skips these");
    Line("Daybook", $"{m.FileName}  ·  {m.Size:N0} bytes");
    Line("SHA-256", m.Sha256);
    if (m.RunAt.Length > 0) Line("Run", Day(m.RunAt) + (m.RunBy.Length > 0 ? "  ·  " + m.RunBy : ""));

    if (m.Blocking.Count > 0)
    {
      var h = Ui.Text("The daybook was refused for the head-aware families:", 12, bold: true, color: "danger");
      h.Margin = new Thickness(0, 10, 0, 4); rows.Add(h);
      foreach (var why in m.Blocking)
      {
        var b = Ui.Text("   " + why, 11.5, color: "danger"); b.TextWrapping = TextWrapping.Wrap;
        rows.Add(b);
      }
    }

    var head = Ui.SectionHead("Control totals — what this covered", "accent");
    head.Margin = new Thickness(0, 6, 0, 8);
    return Ui.VStack(0, head, Ui.Card(Ui.VStack(4, rows.ToArray())));
  }

  /// <summary>The analytical dashboard — what the proving rules found, and how far the work has got, drawn as
  /// gauges and bars rather than named.
  ///
  /// None of this adds a number the registry does not hold. A gauge over the rules that ran is the same
  /// counting the manifest's "families run" line already does; a bar per family is what the exceptions table
  /// is grouped by. Drawn, not new analysis.</summary>
  private FrameworkElement Dashboard()
  {
    var all = _s.Exceptions;
    int open = all.Count(e => e.Open);
    int dealt = all.Count - open;

    var work = new List<UIElement>();
    if (all.Count > 0)
    {
      // The all.Count > 0 test above keeps this from dividing by zero. 3 of 12 disposed gives 25,
      // and a bar a quarter full.
      var pct = dealt * 100.0 / all.Count;
      var readout = Ui.Text($"{dealt:N0} of {all.Count:N0} disposed of", 15, bold: true);
      var sub = Ui.Text(open == 0
        ? "Every exception raised has been cleared, taken to an open point or taken to a misstatement."
        : $"{open:N0} still open — these are the work, not the findings.",
        11.5, color: open == 0 ? "muted" : "danger");
      sub.TextWrapping = TextWrapping.Wrap;
      work.Add(Ui.HStack(12, readout, Bar(pct / 100.0, 240, open == 0 ? "status_done" : "accent")));
      work.Add(sub);

      // By severity. "Higher-order fraud and error risk" — the displayed severity, never a probability.
      var sev = new List<UIElement>();
      // Severity keys are matched lowercase. An exception whose severity is none of these three
      // gets no chip.
      foreach (var (key, caption, ink) in (ReadOnlySpan<(string key, string cap, string ink)>)[
        ("high", "HIGH", "danger"), ("medium", "MEDIUM", "accent2"), ("low", "LOW", "muted")])
      {
        var n = all.Count(e => e.Severity == key);
        if (n == 0) continue;
        var notDone = all.Count(e => e.Severity == key && e.Open);
        // The open count is added only when some, but not all, are open. 5 high with 2 open reads
        // "HIGH  5  (2 open)", while 5 with all 5 open reads "HIGH  5".
        sev.Add(Chip($"{caption}  {n:N0}" + (notDone > 0 && notDone != n ? $"  ({notDone:N0} open)" : ""), ink));
      }
      if (sev.Count > 0)
      {
        var wrap = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var c in sev) wrap.Children.Add(c);
        work.Add(wrap);
        var note = Ui.Text("Severity is the order the working paper reads in, never a statement about how serious a matter is.", 10.5, color: "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 4, 0, 0);
        work.Add(note);
      }
    }
    else
      work.Add(Ui.Text("No exception was raised by any rule that ran.", 12.5));

    // By family — the same filter the registry drills to.
    var fams = new List<UIElement>();
    // Bars are scaled to the busiest family. The floor of 1 keeps a run with no exceptions from
    // dividing by zero. With families at 8 and 2, the bars draw at 1.0 and 0.25. An exception
    // whose family is not in ScrutinyRules.Families is not counted here.
    var max = Math.Max(1, ScrutinyRules.Families.Max(f => all.Count(e => e.Family == f.key)));
    foreach (var (key, caption, _) in ScrutinyRules.Families)
    {
      var n = all.Count(e => e.Family == key);
      var ran = _s.Manifest.FamiliesRun.Contains(key);
      var fopen = all.Count(e => e.Family == key && e.Open);
      var scope = Ui.Text(key + "  " + caption, 11.5, color: ran ? "text" : "muted"); scope.Width = 300; scope.TextTrimming = TextTrimming.CharacterEllipsis;
      // A family that did not run draws an empty bar and reads "not run", whatever exceptions it
      // may hold.
      var num = Ui.Text(!ran ? "not run" : n == 0 ? "nothing raised" : $"{n:N0}" + (fopen > 0 ? $"  ({fopen:N0} open)" : ""),
                        11.5, color: !ran ? "muted" : fopen > 0 ? "danger" : "muted");
      num.FontFamily = Ui.Mono; num.Width = 150;
      var line = Ui.HStack(10, scope, Bar(ran ? (double)n / max : 0, 160, fopen > 0 ? "danger" : "accent"), num);
      // A family that raised something is drill-able — click it and the exceptions table narrows to exactly
      // those rows, which is the whole point of drawing the bar over a registry and not over a total.
      if (n > 0)
      {
        var key2 = key;
        var cap = new Border { Child = line, Background = Brushes.Transparent, Padding = new Thickness(2, 1, 2, 1),
          Cursor = Cursors.Hand, ToolTip = "Show these in the exceptions table" };
        // The drill set gives way to the family, but severity, disposition and search stay as they
        // were and still narrow the table.
        cap.MouseLeftButtonUp += (_, _) => { _drill = null; _family = key2; Refresh(); };
        fams.Add(cap);
      }
      else fams.Add(line);
    }

    // How much of the book the rules could run over.
    var cov = new List<UIElement>();
    var m = _s.Manifest;
    if (m.LedgersSeen > 0)
      cov.Add(Gauge("Ledgers grouped", m.LedgersGrouped, m.LedgersSeen,
        "the head-aware families can only see a ledger the FINANCIALS tab has grouped"));
    if (m.Vouchers > 0)
      cov.Add(Gauge("Vouchers that pair", m.Vouchers - m.Unpaired, m.Vouchers,
        "every pairing rule skips a voucher that does not balance against itself"));
    // NotRun can name families as well as single rules, so this difference may fall below zero. It
    // is floored at 0 below.
    var ranRules = ScrutinyRules.All.Length - m.NotRun.Count;
    cov.Add(Gauge("Rules that ran", Math.Max(0, ranRules), ScrutinyRules.All.Length,
      "what did not run is listed on the NOTES tab, with the reason for each"));

    var pages = new List<UIElement>
    {
      Head("Where the work stands"), Ui.Card(Ui.VStack(6, work.ToArray())),
      Head("Raised, by family"), Ui.Card(Ui.VStack(5, fams.ToArray())),
      Head("How much of the book was inside the rules"), Ui.Card(Ui.VStack(8, cov.ToArray())),
    };

    // The book across time — the same column the monetary rules sum, grouped by the month prefix. A chart of
    // where the value was booked, drawn from the run already done; not a new reading of the daybook.
    var months = Months();
    // A single month is no chart, so the section needs at least two.
    if (months is { Count: > 1 })
    {
      pages.Add(Head("The book, month by month"));
      pages.Add(Ui.Card(Monthly(months)));
    }
    return Ui.VStack(0, pages.ToArray());
  }

  private static FrameworkElement Head(string text)
  {
    var h = Ui.SectionHead(text, "accent");
    h.Margin = new Thickness(0, 20, 0, 8);
    return h;
  }

  /// <summary>A track with its fill drawn over it, both at a fixed width, so the fill is never
  /// sized against a measurement of itself.
  ///
  /// <paramref name="frac"/> is clamped into [0, 1], with NaN to 0, so the fill never draws past
  /// the frame.</summary>
  private static FrameworkElement Bar(double frac, double width, string ink)
  {
    var track = new Border { Width = width, Height = 8, CornerRadius = new CornerRadius(1) };
    track.SetResourceReference(Border.BackgroundProperty, "C.input_border");
    var fill = new Border
    {
      Width = Math.Max(0, Math.Min(1, double.IsFinite(frac) ? frac : 0)) * width,
      Height = 8,
      HorizontalAlignment = HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(1),
    };
    fill.SetResourceReference(Border.BackgroundProperty, $"C.{ink}");
    var g = new Grid { VerticalAlignment = VerticalAlignment.Center, Width = width };
    // Both sit in the grid's one cell, and the fill, added second, draws over the track.
    g.Children.Add(track);
    g.Children.Add(fill);
    return g;
  }

  private static FrameworkElement Chip(string text, string ink)
  {
    var c = (FrameworkElement)Ui.Stamp(text, ink, 9.5);
    c.Margin = new Thickness(0, 0, 6, 4);
    return c;
  }

  /// <summary>A gauge over a count against its denominator — the rules that ran out of them all, ledgers grouped,
  /// vouchers that pair. <paramref name="got"/>/<paramref name="of"/> are the counts the manifest already
  /// states; this draws them, it does not count anything new.</summary>
  private static FrameworkElement Gauge(string label, int got, int of, string why)
  {
    var name = Ui.Text(label, 11.5); name.Width = 190;
    var value = Ui.Text($"{got:N0} of {of:N0}", 11.5); value.FontFamily = Ui.Mono; value.Width = 130;
    // An of of 0 draws an empty bar rather than dividing by zero. The done ink is used only when
    // every one is counted.
    var line = Ui.HStack(10, name, Bar(of == 0 ? 0 : (double)got / of, 200, of > 0 && got == of ? "status_done" : "accent"), value);
    var note = Ui.Text(why, 10.5, color: "muted");
    note.TextWrapping = TextWrapping.Wrap; note.Margin = new Thickness(0, 1, 0, 0);
    return Ui.VStack(1, line, note);
  }

  /// <summary>The book grouped by the month prefix of its posting date — the COLUMN the monetary working papers sum.
  /// Only months that carry entries; an entry with no parseable date is in no month and is not drawn. Drawn from
  /// the run, the same data the proved column did.</summary>
  private List<(string month, double value, int entries)>? Months()
  {
    // Monthly entries for the same month are summed into one. Blank months are dropped, and
    // ordinal order on yyyy-MM keys is calendar order.
    return _s.Monthly
      .GroupBy(m => m.Month)
      .Where(g => g.Key.Length > 0)
      .OrderBy(g => g.Key, StringComparer.Ordinal)
      .Select(g => (g.Key, g.Sum(m => m.Debit), g.Sum(m => m.Count)))
      .ToList();
  }

  /// <summary>Vertical bars, one per month, scaled to the busiest. A month that carried more than twice the
  /// average is drawn in danger ink and carried in the label — a month that size is worth asking about, which is
  /// all a chart is permitted to claim (risk is not established by value, and the chart does not say it is).</summary>
  private static FrameworkElement Monthly(List<(string month, double value, int entries)> months)
  {
    // Floored at 1 so a book whose months are all zero does not divide by zero.
    var max = Math.Max(1, months.Max(m => m.value));
    var mean = months.Average(m => m.value);

    var bars = new StackPanel { Orientation = Orientation.Horizontal, Height = 130, VerticalAlignment = VerticalAlignment.Bottom };
    foreach (var (month, value, entries) in months)
    {
      // "More than twice" is strict. Months of 100, 100 and 400 average 200, and the 400 is not
      // marked. Months of 100, 100, 100 and 700 average 250, and the 700 is. A zero average marks
      // nothing.
      var heavy = mean > 0 && value > mean * 2;
      // The height runs up to 96 for the busiest month and is never under 2, so an empty month
      // still shows. With the busiest at 500, a month of 250 is 48 high.
      var b = new Border
      {
        Width = 26,
        Height = Math.Max(2, value / max * 96),
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 4, 4),
      };
      b.SetResourceReference(Border.BackgroundProperty, heavy ? "C.danger" : "C.accent");
      var lab = Ui.Text(Mon(month), 9.5, color: heavy ? "danger" : "muted");
      lab.FontFamily = Ui.Mono; lab.TextAlignment = TextAlignment.Center; lab.Width = 30;
      var col = Ui.VStack(0, b, lab);
      col.VerticalAlignment = VerticalAlignment.Bottom;
      col.ToolTip = $"{month} — {value:N0} through {entries:N0} entries" + (heavy ? $"   ({value / mean:0.0}× the average month)" : "");
      bars.Children.Add(col);
    }

    // The same test as the bars, so the count in the note matches the bars drawn in danger ink.
    var heavies = months.Count(m => mean > 0 && m.value > mean * 2);
    var note = Ui.Text($"Debits through the book each month, over {months.Count} month(s). "
      + (heavies > 0
        ? $"{heavies} month(s) carried more than twice the average and are marked. " + "A heavy month is a question, not a finding."
        : "No month carried more than twice the average."), 10.5, color: "muted");
    note.TextWrapping = TextWrapping.Wrap;
    note.Margin = new Thickness(0, 6, 0, 0);

    var scroll = new ScrollViewer { Content = bars, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
    return Ui.VStack(0, scroll, note);
  }

  /// <summary>"2025-09" for September. The month column is the proved <c>yyyy-MM</c> prefix; this is only
  /// the label. An unparseable prefix is drawn as it came, never as a guessed month.</summary>
  private static string Mon(string yyyyMM)
  {
    // The label is the abbreviated month name, upper-cased. The year appears only in the tooltip.
    return DateTime.TryParse(yyyyMM + "-01", out var d) ? d.ToString("MMM").ToUpperInvariant() : yyyyMM;
  }

  // ------------------------------------------------------------------ findings

  private FrameworkElement Findings()
  {
    var panel = new List<UIElement>();
    // Findings are numbered from 1, in the order ScrutinyFindings.For gives them.
    var i = 0;
    foreach (var f in ScrutinyFindings.For(_s, _eng))
    {
      i++;
      var head = new DockPanel();
      // The disposition of the exceptions behind this finding — taken here, not chased down the
      // exceptions table, and the state they are in is the thing being answered.
      if (_session is not null && _eng is not null &&
          ScrutinyWrite.For(f, _session, _eng, _owner, locked: !_editable, onChanged: _onChange) is (var disLabel, var disApply))
      {
        var write = Ui.Button(disLabel.ToUpperInvariant(), disApply, "GhostButton");
        // When the view is read-only the button stays, disabled, so its tooltip can say why.
        write.FontSize = 10; write.IsEnabled = _editable;
        if (!_editable && _readOnlyWhy.Length > 0) write.ToolTip = _readOnlyWhy;
        write.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(write, Dock.Right);
        head.Children.Add(write);
      }

      var num = Ui.Text($"{i}.", 12, bold: true, color: "muted"); num.FontFamily = Ui.Mono;
      var label = Ui.Text(f.Title, 12, bold: true);
      label.TextWrapping = TextWrapping.Wrap;
      head.Children.Add(Ui.HStack(8, num, label, Ui.Stamp(f.Clean ? "OK" : "LOOK", f.Clean ? "status_done" : "status_ip", 8.5)));

      var lines = new List<UIElement> { head, Wrap(Ui.Text(f.Verdict, 11.5)) };
      // Blank lines are dropped before counting, so "…and N more" counts only lines that hold
      // text.
      var detail = f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries);
      foreach (var d in detail.Take(4))
      {
        var t = Wrap(Ui.Text("     " + d, 10.5, color: "muted")); t.FontFamily = Ui.Mono;
        lines.Add(t);
      }

      // A control total that is behind rows is one action, not two: show them. A total that is
      // nothing (the family ran clean) shows its reading and nothing more.
      var behind = ScrutinyFindings.Behind(_s, f.Key);
      // The "…and N more" line is offered only when there are no rows to drill to.
      if (behind.Count > 0)
      {
        // "ENTRY" for one and "ENTRIES" otherwise, so a single row reads "SHOW THE 1 ENTRY ›".
        var label2 = $"SHOW THE {behind.Count:N0} ENTR{(behind.Count == 1 ? "Y" : "IES")} ›";
        var title = f.Title;
        var show = Ui.Button(label2, () =>
        {
          // Drill the exceptions table to EXACTLY the rows behind this. The title of the finding
          // rides along as the filter's banner.
          _drill = behind.Select(e => e.Id).ToHashSet();
          _drillLabel = title;
          // Family, severity and disposition are reset so nothing else hides these rows. The
          // search text is kept and still narrows them.
          _family = _sev = _disp = ""; Refresh();
        }, "GhostButton");
        show.FontSize = 10; show.HorizontalAlignment = HorizontalAlignment.Left;
        show.Margin = new Thickness(0, 4, 0, 0);
        show.ToolTip = "Open the exceptions table on exactly the entries this was drawn over";
        lines.Add(show);
      }
      else if (detail.Length > 4)
        lines.Add(Wrap(Ui.Text($"   …and {detail.Length - 4} more, all of them in the workbook.", 10.5, color: "muted")));

      panel.Add(Ui.VStack(3, lines.ToArray()));
    }
    if (panel.Count == 0)
      panel.Add(Wrap(Ui.Text("Nothing was raised.", 11.5)));

    var head2 = Ui.SectionHead("What the daybook shows", "accent");
    head2.Margin = new Thickness(0, 6, 0, 8);
    return Ui.VStack(0, head2, Ui.Card(Ui.VStack(14, panel.ToArray())));
  }

  // ------------------------------------------------------------------ exceptions

  /// <summary>The one named control is the FAMILY: the analyses are listed together, each at
  /// its own count and its own count still open, so the auditor sees the shape of the run
  /// before choosing where to look. Everything else narrows within that.</summary>
  private string _family = "", _sev = "", _disp = "", _q = "", _drillLabel = "";

  private readonly Border _exGrid = new();

  // Keyed to exception.severity, which the core writes lowercase.
  private const string AnySev = "Any severity", AnyDisp = "Any disposition";

  /// <summary>
  /// Labels map back to keys through First, so each label in this list must be unique. The keys are
  /// compared with e.Disposition exactly as stored.
  /// </summary>
  private static readonly (string key, string label)[] Dispositions =
  {
    ("open", "Open"),
    ("cleared", "Cleared — see the reason"),
    ("open_point", "Raised as an open point"),
    ("misstatement", "Taken to a misstatement"),
  };

  /// <summary>
  /// Kept apart from Dispositions for the counterparty matters, though the entries are the same.
  /// </summary>
  private static readonly (string key, string label)[] PDispositions =
  {
    ("open", "Open"),
    ("cleared", "Cleared — see the reason"),
    ("open_point", "Raised as an open point"),
    ("misstatement", "Taken to a misstatement"),
  };

  /// <summary>
  /// An empty date reads as a dash, and one that does not parse is shown as stored.
  /// </summary>
  private static string Day(string iso)
  {
    if (iso.Length == 0) return "—";
    return DateTime.TryParse(iso, out var d) ? d.ToString("dd MMM yyyy") : iso;
  }

  /// <summary>
  /// Every condition must hold. An empty string, or a null drill set, turns that filter off.
  /// </summary>
  private List<ScrutinyException> Filtered() => _s.Exceptions.Where(e =>
    (_drill is null || _drill.Contains(e.Id)) &&
    (_family.Length == 0 || e.Family == _family) &&
    (_sev.Length == 0 || e.Severity == _sev) &&
    (_disp.Length == 0 || e.Disposition == _disp) &&
    (_q.Length == 0 || Matches(e, _q))).ToList();

  /// <summary>
  /// A case-insensitive substring match on any one of the six fields is enough.
  /// </summary>
  private static bool Matches(ScrutinyException e, string q) =>
    e.Rule.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Ledger.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Head.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.VoucherNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Detail.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Reason.Contains(q, StringComparison.OrdinalIgnoreCase);

  private FrameworkElement Exceptions()
  {
    // With nothing raised there are no filters to draw.
    if (_s.Exceptions.Count == 0)
      return Blank("No rule that ran raised an exception. What did not run is on the NOTES tab — \"found nothing\" and \"was not looked for\" are different facts.");

    var page = new StackPanel();
    page.Children.Add(Filters());
    // The same _exGrid border is placed on every rebuild of the page, so FillGrid can redraw the
    // table alone.
    page.Children.Add(Ui.Detach(_exGrid));
    FillGrid();
    return page;
  }

  private FrameworkElement Filters()
  {
    // The analyses. Listed, not a control for each — and only when they raised something, so
    // the row is a menu of the work that was done rather than fifteen zeros.
    var chips = new List<UIElement>
    {
      FamilyChip("", "ALL", _s.Exceptions.Count, _s.Exceptions.Count(e => e.Open))
    };
    foreach (var f in ScrutinyRules.Families)
    {
      var n = _s.Exceptions.Count(e => e.Family == f.key);
      if (n == 0) continue;
      chips.Add(FamilyChip(f.key, f.key, n, _s.Exceptions.Count(e => e.Family == f.key && e.Open)));
    }
    var picker = new WrapPanel();
    foreach (var c in chips) picker.Children.Add(c);

    var sev = Ui.Combo(new[] { AnySev, "High", "Medium", "Low" },
                       _sev.Length == 0 ? AnySev : char.ToUpper(_sev[0]) + _sev[1..]);
    sev.MinWidth = 130;
    sev.SelectionChanged += (_, _) => { _sev = sev.SelectedItem is string s && s != AnySev ? s.ToLowerInvariant() : ""; Refresh(); };

    var disp = Ui.Combo(new[] { AnyDisp }.Concat(Dispositions.Select(d => d.label)),
                        _disp.Length == 0 ? AnyDisp : Dispositions.First(d => d.key == _disp).label);
    disp.MinWidth = 200;
    disp.SelectionChanged += (_, _) =>
    {
      _disp = disp.SelectedItem is string s && s != AnyDisp
        ? Dispositions.First(d => d.label == s).key : "";
      Refresh();
    };

    // The search box is created once and kept. Its handler calls FillGrid rather than Refresh, so
    // typing redraws only the table and the box keeps its text and focus.
    if (_search is null)
    {
      _search = Ui.Input(_q);
      _search.MinWidth = 190;
      _search.ToolTip = "Rule, ledger, head, voucher number, what was found, or the reason written";
      _search.TextChanged += (_, _) => { _q = _search.Text.Trim(); FillGrid(); };
    }

    var reset = Ui.Button("CLEAR", () =>
    {
      _family = _sev = _disp = _q = ""; _drill = null; _drillLabel = "";
      // Emptying the box fires TextChanged, and with it a FillGrid, before the Refresh.
      if (_search is not null) _search.Text = "";
      Refresh();
    }, "GhostButton");
    reset.FontSize = 10;

    var bits = Ui.HStack(8,
      Ui.Text("SEVERITY", 10, bold: true, color: "muted"), sev,
      Ui.Text("DISPOSITION", 10, bold: true, color: "muted"), disp,
      Ui.Text("FIND", 10, bold: true, color: "muted"), Ui.Detach(_search),
      reset);
    foreach (FrameworkElement c in bits.Children.OfType<FrameworkElement>())
      c.VerticalAlignment = VerticalAlignment.Center;
    bits.Margin = new Thickness(0, 8, 0, 0);

    var stack = new List<UIElement> { picker, bits };
    if (_drill is not null)
    {
      var drilled = Ui.Text("Showing only the entries behind “" + _drillLabel + "”. CLEAR brings the rest of the run back.",
        11, color: "accent");
      drilled.TextWrapping = TextWrapping.Wrap;
      drilled.Margin = new Thickness(0, 8, 0, 0);
      stack.Add(drilled);
    }

    return Ui.Card(Ui.VStack(0, stack.ToArray()), pad: 12);
  }

  private FrameworkElement FamilyChip(string key, string caption, int n, int open)
  {
    // The open count appears in brackets only when some are open. The chip is highlighted only
    // when it is the family in force and no drill set overrides it.
    var b = Ui.Button(
      caption + $"  {n:N0}" + (open > 0 ? $" ({open:N0})" : ""),
      () => { _family = key; _drill = null; _drillLabel = ""; Refresh(); },
      key == _family && _drill is null ? "PrimaryButton" : "GhostButton");
    b.FontSize = 10;
    b.Margin = new Thickness(0, 0, 4, 4);
    if (key.Length == 0) b.ToolTip = "Every exception in the run";
    else
    {
      // The key always comes from ScrutinyRules.Families, so First finds it.
      var fam = ScrutinyRules.Families.First(f => f.key == key);
      b.ToolTip = fam.caption + " — " + fam.who;
    }
    return b;
  }

  private void FillGrid()
  {
    var list = Filtered();
    var panel = new StackPanel();

    var shown = $"{list.Count:N0} of {_s.Exceptions.Count:N0} exception(s)";
    // "(narrowed)" appears only when at least one exception is filtered out.
    var narrowed = list.Count != _s.Exceptions.Count ? "   (narrowed)" : "";
    var summary = Ui.Text(shown + narrowed + $"   ·   {list.Count(e => e.Open):N0} of these still open",
                          11, bold: true, color: "accent");
    summary.Margin = new Thickness(2, 10, 0, 6);
    panel.Children.Add(summary);

    // The caption is shown only for a family chosen on its own, not under a drill.
    if (_family.Length > 0 && _drill is null)
    {
      // The chip's caption, which names the registry — the family is only a code to the rest of the tool.
      var fam = ScrutinyRules.Families.First(f => f.key == _family);
      panel.Children.Add(Wrap(Ui.Text(fam.caption + " — " + fam.who, 11.5, color: "muted")));
    }

    // FirstOrDefault over these tuple arrays yields a tuple of nulls when nothing matches, hence
    // the ?? fallbacks. An unknown stored disposition shows as Open, and an unknown label writes
    // "open". In the second column only high is stamped, low is written small, and medium is left
    // blank.
    panel.Children.Add(Reg.Build(list, [
      Reg.C<ScrutinyException>("Rule", 52, e => Reg.Computed(() => e.Rule)),
      Reg.C<ScrutinyException>("", 58, e => e.Severity == "high"
        ? Reg.StampCell("HIGH", "danger")
        : Reg.Computed(() => e.Severity == "low" ? "low" : "", "muted")),
      Reg.C<ScrutinyException>("Date", 88, e => Reg.Computed(() => Day(e.Date), "muted")),
      Reg.C<ScrutinyException>("Voucher", 118, e => Reg.Computed(() => e.VoucherNo.Length > 0 ? e.VoucherType + " " + e.VoucherNo : "—", "muted")),
      Reg.Flex<ScrutinyException>("Ledger", e => Reg.Computed(() => e.Ledger.Length > 0 ? e.Ledger : "—"), weight: 1.2),
      Reg.C<ScrutinyException>("Amount", 104, e => Reg.Computed(() => e.Amount != 0 ? Math.Abs(e.Amount).ToString("N0") : "—")),
      Reg.Flex<ScrutinyException>("What was found", e => Wrap(Reg.Computed(() => e.Detail)), weight: 2.6),
      Reg.C<ScrutinyException>("Disposition", 168, e => _editable
        ? Reg.Combo(Dispositions.Select(d => d.label),
                    () => Dispositions.FirstOrDefault(d => d.key == e.Disposition).label ?? Dispositions[0].label,
                    v => Dispose(e, Dispositions.FirstOrDefault(d => d.label == v).key ?? "open"))
        : Reg.Computed(() => Dispositions.FirstOrDefault(d => d.key == e.Disposition).label ?? Dispositions[0].label, "muted")),
      Reg.Flex<ScrutinyException>("Why — the working paper", e => _editable
        ? Reg.Text(() => e.Reason, v => { e.Reason = v; _session?.MarkDirty(); }, autosaves: true)
        : Reg.Computed(() => e.Reason.Length > 0 ? e.Reason : "—", "muted"), weight: 2)],
      locked: !_editable,
      empty: "Nothing matches the narrowing above."));

    panel.Children.Add(Wrap(Ui.Text(
      "An exception is not a finding. Clearing one needs a reason, and the reason is the working paper — " +
      "a reviewer reads this column, not the rule. Nothing here concludes that any entry is a fraud, a " +
      "misstatement or a non-compliance.", 11.5, color: "muted")));

    if (!_editable && _readOnlyWhy.Length > 0)
    {
      var why = Wrap(Ui.Text(_readOnlyWhy, 11.5, color: "accent2")); why.Margin = new Thickness(0, 6, 0, 0);
      panel.Children.Add(why);
    }

    _exGrid.Child = Ui.Card(panel);
    _exGrid.Margin = new Thickness(0, 10, 0, 0);
  }

  private void Dispose(ScrutinyException e, string disposition)
  {
    // Nothing happens without a session and an engagement to write to, or when the disposition is
    // unchanged.
    if (!_editable || _session is null || _eng is null || e.Disposition == disposition) return;

    // Clearing is the disposition that needs a reason — a cleared exception with no reason is
    // the working paper this module refuses to be.
    if (disposition == "cleared" && e.Reason.Trim().Length == 0)
    {
      MessageBox.Show(_owner,
        "Write the reason first.\n\nClearing an exception needs one — the reason is the working " +
        "paper, and a blank reason is not a disposition.", "Ledger Scrutiny",
        MessageBoxButton.OK, MessageBoxImage.Information);
      FillGrid();                                   // put the combo back
      return;
    }

    // The open point is referenced by "scrutiny:" plus the exception's id.
    if (disposition == "open_point")
      EngagementWrite.RaiseOpenPoint(_session, _eng, "scrutiny:" + e.Id,
        "Ledger Scrutiny — " + e.Rule, e.Detail);

    // MisstatementId keeps this to one misstatement per exception, however often the disposition
    // returns to it. Moving to another disposition does not remove it here.
    if (disposition == "misstatement" && e.MisstatementId.Length == 0)
    {
      // The caption falls back to the ledger when there is no head. The amount is stored unsigned,
      // to two decimals.
      var m = new Misstatement
      {
        Description = "[Ledger scrutiny " + e.Rule + "] " + e.Detail,
        Caption = e.Head.Length > 0 ? e.Head : e.Ledger,
        Amount = Math.Abs(e.Amount).ToString("F2"), Kind = "Factual", RaisedBy = App.Prefs.Initials,
      };
      _eng.Misstatements.Add(m);
      e.MisstatementId = m.Id;
    }

    // The disposition is set only after the open point and the misstatement are raised. A refused
    // clear has already returned above and leaves it unchanged.
    e.Disposition = disposition;
    if (disposition == "cleared")
    {
      e.ClearedBy = App.Prefs.Initials;
      // Local time in the sortable yyyy-MM-ddTHH:mm:ss form. Of the dispositions, only clearing
      // writes to the audit trail.
      e.ClearedAt = DateTime.Now.ToString("s");
      AuditTrail.Append(_session.Doc, _eng.Id, "scrutiny.cleared",
        $"{e.Rule} on {e.Ledger} ({Math.Abs(e.Amount):N0}) cleared: {e.Reason}", App.Prefs.Initials);
    }
    _session.MarkDirty(); FillGrid();
  }

  // ------------------------------------------------------------------ notes

  private FrameworkElement Notes()
  {
    var m = _s.Manifest;
    var pages = new List<UIElement>();

    if (m.Thresholds.Count > 0)
    {
      pages.Add(Head("Thresholds in force"));
      var n = 0;
      // The counter is bumped inside the lambda, so the rows must be drawn exactly once, here by
      // ToArray, to number 1, 2, 3 in order.
      var rows = m.Thresholds.Select(t => Note(++n, t)).ToArray();
      pages.Add(Ui.Card(Ui.VStack(0, rows)));
    }
    if (m.Notes.Count > 0)
    {
      pages.Add(Head("Notes on the reading"));
      var n = 0;
      var rows = m.Notes.Select(t => Note(++n, t)).ToArray();
      pages.Add(Ui.Card(Ui.VStack(0, rows)));
    }

    pages.Add(Head("What was not looked for, and why"));
    if (m.NotRun.Count == 0)
      pages.Add(Ui.Card(Wrap(Ui.Text("Every rule in the catalogue ran on the evidence given.", 11.5))));
    else
    {
      var n = 0;
      var rows = m.NotRun.Select(t => Note(++n, t, colorKey: "muted")).ToList();
      rows.Insert(0, Wrap(Ui.Text(
        $"{m.NotRun.Count:N0} rule(s) or families could not run. \"Found nothing\" and \"was not " +
        "looked for\" are different facts, and this paper keeps them apart.", 11.5)));
      pages.Add(Ui.Card(Ui.VStack(0, rows.ToArray())));
    }

    if (_fjt is not null)
    {
      var fm = _fjt.Manifest;
      pages.Add(Head("Counterparties — what was examined"));
      var lines = new List<UIElement>
      {
        Wrap(Ui.Text($"{fm.Vendors:N0} vendor · {fm.Customers:N0} customer · {fm.Employees:N0} " +
          $"employee record(s) · {fm.Parties:N0} distinct counterparties · {fm.Coverage:0.#}% of the book's party postings identified.", 11.5)),
      };
      foreach (var src in fm.Sources)
        lines.Add(Wrap(Ui.Text("   " + src, 11, color: "muted")));
      foreach (var block in fm.Blocking)
        lines.Add(Wrap(Ui.Text("   " + block, 11.5, color: "danger")));
      var tn = 0;
      foreach (var threshold in fm.Thresholds)
        lines.Add(Note(++tn, threshold, colorKey: "muted"));
      pages.Add(Ui.Card(Ui.VStack(2, lines.ToArray())));

      if (fm.NotRun.Count > 0)
      {
        pages.Add(Head("Counterparties — what was not looked for"));
        var rn = 0;
        pages.Add(Ui.Card(Ui.VStack(0, fm.NotRun.Select(t => Note(++rn, t, colorKey: "muted")).ToArray())));
      }
    }

    // The first heading gets a smaller top margin, so the page does not open on a gap.
    if (pages.Count > 0 && pages[0] is FrameworkElement first) first.Margin = new Thickness(0, 6, 0, 8);
    return Ui.VStack(0, pages.ToArray());
  }

  /// <summary>A numbered note: the number in a fixed column, the text wrapping beside it.</summary>
  private static FrameworkElement Note(int n, string text, string colorKey = "text")
  {
    var num = Ui.Text(n.ToString(), 11.5, color: "muted"); num.FontFamily = Ui.Mono; num.Width = 30;
    var body = Wrap(Ui.Text(text, 11.5, color: colorKey));
    var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
    DockPanel.SetDock(num, Dock.Left);
    row.Children.Add(num); row.Children.Add(body);
    return row;
  }

  // ------------------------------------------------------------------ counterparties

  private string _pFamily = "", _pSev = "", _pDisp = "", _pQ = "";
  private TextBox? _pSearch;
  private readonly Border _pGrid = new();

  private void RefreshMatters() => Ui.GoToTab(Element, "matters");

  /// <summary>Every distinct counterparty, and every posting booked against it.
  ///
  /// Grouped by PAN when one is there, so the same supplier reached under three master codes —
  /// billing address, shipping address, a second company on the licence — is one row and a
  /// "Records" figure above one: the duplicate-master finding before that rule has been opened.
  ///
  /// Billed and Settled are the bills-wise split the trace rules apply, and they are blank for a
  /// ledger the book never books against a bill (cash, a head, a fund). Nothing here draws a party
  /// as a vendor, customer or employee that the masters did not say it was.</summary>
  private FrameworkElement Parties()
  {
    if (_fjt is null || _fjt.Parties.Count == 0)
      return Blank("No counterparty was resolved out of the client's masters.");

    var panel = new StackPanel();
    panel.Children.Add(Wrap(Ui.Text(
      "Grouped by PAN where there is one, so one supplier trading from three states under three codes is one row. " +
      "A “Records” figure above one is itself the duplicate-master finding.", 11.5, color: "muted")));
    // A Records figure above 1 is stamped in danger ink, and anything else reads "1". Billed and
    // Settled show a dash at zero.
    panel.Children.Add(Reg.Build(_fjt.Parties, [
      Reg.Flex<PartySummary>("Counterparty", p => Reg.Computed(() => p.Name), weight: 2),
      Reg.C<PartySummary>("Kind", 78, p => Reg.Computed(() => p.Kind, "muted")),
      Reg.C<PartySummary>("Code", 92, p => Reg.Computed(() => p.Code.Length > 0 ? p.Code : "—", "muted")),
      Reg.C<PartySummary>("PAN", 108, p => Reg.Computed(() => p.Pan.Length > 0 ? p.Pan : "—", "muted")),
      Reg.C<PartySummary>("Records", 74, p => p.Records > 1
        ? Reg.StampCell(p.Records.ToString("N0"), "danger")
        : Reg.Computed(() => "1", "muted")),
      Reg.C<PartySummary>("Postings", 78, p => Reg.Computed(() => p.Postings.ToString("N0"))),
      Reg.C<PartySummary>("Billed", 104, p => Reg.Computed(() => p.Booked != 0 ? p.Booked.ToString("N0") : "—")),
      Reg.C<PartySummary>("Settled", 104, p => Reg.Computed(() => p.Settled != 0 ? p.Settled.ToString("N0") : "—")),
      Reg.C<PartySummary>("Matters", 76, p => p.Exceptions > 0
        ? Reg.StampCell(p.Exceptions.ToString("N0"), "status_ip")
        : Reg.Computed(() => "—", "muted"))],
      locked: true,
      empty: "No counterparty was resolved."));

    var head = Ui.SectionHead("Every counterparty, and what the book did with it", "accent");
    head.Margin = new Thickness(0, 6, 0, 8);
    return Ui.VStack(0, head, Ui.Card(panel));
  }

  /// <summary>
  /// Only reached through Matters, which has already checked _fjt.
  /// </summary>
  private List<PartyException> PFiltered() => _fjt!.Exceptions.Where(e =>
    (_pFamily.Length == 0 || e.Family == _pFamily) &&
    (_pSev.Length == 0 || e.Severity == _pSev) &&
    (_pDisp.Length == 0 || e.Disposition == _pDisp) &&
    (_pQ.Length == 0 || PMatches(e, _pQ))).ToList();

  private static bool PMatches(PartyException e, string q) =>
    e.Rule.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Party.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Other.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.VoucherNo.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Detail.Contains(q, StringComparison.OrdinalIgnoreCase) ||
    e.Reason.Contains(q, StringComparison.OrdinalIgnoreCase);

  private FrameworkElement Matters()
  {
    if (_fjt is null || _fjt.Exceptions.Count == 0)
      return Blank("No counterparty rule that ran raised anything. What did not run is on the NOTES tab — \"found nothing\" and \"was not looked for\" are different facts.");

    var page = new StackPanel();
    page.Children.Add(PFilters());
    page.Children.Add(Ui.Detach(_pGrid));
    PFillGrid();
    return page;
  }

  private FrameworkElement PFilters()
  {
    var chips = new WrapPanel();
    // Hides the static Chip. A family with no matters gets no chip, but ALL always gets one.
    void Chip(string key, string caption)
    {
      var n = _fjt!.Exceptions.Count(e => key.Length == 0 || e.Family == key);
      if (key.Length > 0 && n == 0) return;
      var open = _fjt.Exceptions.Count(e => (key.Length == 0 || e.Family == key) && e.Open);
      var b = Ui.Button(caption + $"  {n:N0}" + (open > 0 ? $" ({open:N0})" : ""),
        () => { _pFamily = key; RefreshMatters(); },
        key == _pFamily ? "PrimaryButton" : "GhostButton");
      b.FontSize = 10; b.Margin = new Thickness(0, 0, 4, 4);
      chips.Children.Add(b);
    }
    Chip("", "ALL");
    foreach (var f in JalriVex.Core.Fjt.PartyRules.Families) Chip(f.key, f.key);

    var sev = Ui.Combo(new[] { AnySev, "High", "Medium", "Low" },
                       _pSev.Length == 0 ? AnySev : char.ToUpper(_pSev[0]) + _pSev[1..]);
    sev.MinWidth = 130;
    sev.SelectionChanged += (_, _) => { _pSev = sev.SelectedItem is string s && s != AnySev ? s.ToLowerInvariant() : ""; RefreshMatters(); };

    var disp = Ui.Combo(new[] { AnyDisp }.Concat(PDispositions.Select(d => d.label)),
                        _pDisp.Length == 0 ? AnyDisp : PDispositions.First(d => d.key == _pDisp).label);
    disp.MinWidth = 200;
    disp.SelectionChanged += (_, _) =>
    {
      _pDisp = disp.SelectedItem is string s && s != AnyDisp
        ? PDispositions.First(d => d.label == s).key : "";
      RefreshMatters();
    };

    if (_pSearch is null)
    {
      _pSearch = Ui.Input(_pQ);
      _pSearch.MinWidth = 190;
      _pSearch.TextChanged += (_, _) => { _pQ = _pSearch.Text.Trim(); PFillGrid(); };
    }
    var reset = Ui.Button("CLEAR", () =>
    {
      _pFamily = _pSev = _pDisp = _pQ = "";
      if (_pSearch is not null) _pSearch.Text = "";
      RefreshMatters();
    }, "GhostButton");
    reset.FontSize = 10;

    var bits = Ui.HStack(8,
      Ui.Text("SEVERITY", 10, bold: true, color: "muted"), sev,
      Ui.Text("DISPOSITION", 10, bold: true, color: "muted"), disp,
      Ui.Text("FIND", 10, bold: true, color: "muted"), Ui.Detach(_pSearch),
      reset);
    foreach (FrameworkElement c in bits.Children.OfType<FrameworkElement>())
      c.VerticalAlignment = VerticalAlignment.Center;
    bits.Margin = new Thickness(0, 8, 0, 0);

    return Ui.Card(Ui.VStack(0, chips, bits), pad: 12);
  }

  private void PFillGrid()
  {
    var list = PFiltered();
    var panel = new StackPanel();

    var shown = $"{list.Count:N0} of {_fjt!.Exceptions.Count:N0} matter(s)";
    var narrowed = list.Count != _fjt.Exceptions.Count ? "   (narrowed)" : "";
    var summary = Ui.Text(shown + narrowed + $"   ·   {list.Count(e => e.Open):N0} of these still open",
                          11, bold: true, color: "accent");
    summary.Margin = new Thickness(2, 10, 0, 6);
    panel.Children.Add(summary);

    if (_pFamily.Length > 0)
    {
      var fam = JalriVex.Core.Fjt.PartyRules.Families.First(f => f.key == _pFamily);
      panel.Children.Add(Wrap(Ui.Text(fam.caption + " — " + fam.who, 11.5, color: "muted")));
    }

    panel.Children.Add(Reg.Build(list, [
      Reg.C<PartyException>("Rule", 52, e => Reg.Computed(() => e.Rule)),
      Reg.C<PartyException>("", 58, e => e.Severity == "high"
        ? Reg.StampCell("HIGH", "danger")
        : Reg.Computed(() => e.Severity == "low" ? "low" : "", "muted")),
      Reg.Flex<PartyException>("Counterparty", e => Reg.Computed(() => e.Party.Length > 0 ? e.Party : "—"), weight: 1.4),
      Reg.Flex<PartyException>("The other party", e => Reg.Computed(() => e.Other.Length > 0 ? e.Other : "—", "muted"), weight: 1.2),
      Reg.C<PartyException>("Amount", 104, e => Reg.Computed(() => e.Amount != 0 ? Math.Abs(e.Amount).ToString("N0") : "—")),
      Reg.Flex<PartyException>("What was raised", e => Reg.Computed(() => e.Detail), weight: 2.8),
      Reg.C<PartyException>("Disposition", 168, e => _editable
        ? Reg.Combo(PDispositions.Select(d => d.label),
                    () => PDispositions.FirstOrDefault(d => d.key == e.Disposition).label ?? PDispositions[0].label,
                    v => PDispose(e, PDispositions.FirstOrDefault(d => d.label == v).key ?? "open"))
        : Reg.Computed(() => PDispositions.FirstOrDefault(d => d.key == e.Disposition).label ?? PDispositions[0].label, "muted")),
      Reg.Flex<PartyException>("Why — the working paper", e => _editable
        ? Reg.Text(() => e.Reason, v => { e.Reason = v; _session?.MarkDirty(); }, autosaves: true)
        : Reg.Computed(() => e.Reason.Length > 0 ? e.Reason : "—", "muted"), weight: 2)],
      locked: !_editable,
      empty: "Nothing matches the narrowing above."));

    // At most 40 matters, taken from the filtered list, show the entries behind them, each with
    // every line it carries.
    var behind = list.Where(e => e.Lines.Count > 0).Take(40).ToList();
    if (behind.Count > 0)
    {
      var head = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
      head.Children.Add(Ui.Text("The entries behind them", 11.5, bold: true, color: "muted"));
      foreach (var e in behind)
      {
        var cell = Ui.Text(e.Rule + " · " + e.Party, 11, bold: true);
        var lines = e.Lines.Select(l => { var t = Wrap(Ui.Text("     " + l, 10.5, color: "muted")); t.FontFamily = Ui.Mono; return (UIElement)t; })
                           .ToList();
        lines.Insert(0, cell);
        head.Children.Add(Ui.VStack(1, lines.ToArray()));
      }
      panel.Children.Add(head);
    }

    panel.Children.Add(Wrap(Ui.Text(
      "A matter raised here is not a finding. Clearing one needs a reason, and the reason is the working paper. " +
      "Nothing here concludes that any counterparty is fictitious or that anything was paid twice.",
      11.5, color: "muted")));

    if (!_editable && _readOnlyWhy.Length > 0)
    {
      var why = Wrap(Ui.Text(_readOnlyWhy, 11.5, color: "accent2")); why.Margin = new Thickness(0, 6, 0, 0);
      panel.Children.Add(why);
    }

    _pGrid.Child = Ui.Card(panel);
    _pGrid.Margin = new Thickness(0, 10, 0, 0);
  }

  private void PDispose(PartyException e, string disposition)
  {
    // The same rules as Dispose: it needs a session and an engagement, and a clear needs a reason.
    if (!_editable || _session is null || _eng is null || e.Disposition == disposition) return;

    if (disposition == "cleared" && e.Reason.Trim().Length == 0)
    {
      MessageBox.Show(_owner,
        "Write the reason first.\n\nClearing a matter needs one — the reason is the working " +
        "paper, and a blank reason is not a disposition.", "Ledger Scrutiny",
        MessageBoxButton.OK, MessageBoxImage.Information);
      PFillGrid();
      return;
    }

    // The open point is referenced by "fjt:" plus the matter's id, kept apart from the exceptions'
    // references.
    if (disposition == "open_point")
      EngagementWrite.RaiseOpenPoint(_session, _eng, "fjt:" + e.Id,
        "Ledger Scrutiny (counterparties) — " + e.Rule, e.Detail);

    // One misstatement per matter, captioned with the counterparty.
    if (disposition == "misstatement" && e.MisstatementId.Length == 0)
    {
      var m = new Misstatement
      {
        Description = "[Ledger scrutiny — counterparties " + e.Rule + "] " + e.Detail,
        Caption = e.Party,
        Amount = Math.Abs(e.Amount).ToString("F2"), Kind = "Factual", RaisedBy = App.Prefs.Initials,
      };
      _eng.Misstatements.Add(m);
      e.MisstatementId = m.Id;
    }

    e.Disposition = disposition;
    if (disposition == "cleared")
    {
      e.ClearedBy = App.Prefs.Initials;
      e.ClearedAt = DateTime.Now.ToString("s");
      // Logged as "fjt.cleared", apart from the exceptions' "scrutiny.cleared".
      AuditTrail.Append(_session.Doc, _eng.Id, "fjt.cleared",
        $"{e.Rule} on {e.Party} ({Math.Abs(e.Amount):N0}) cleared: {e.Reason}", App.Prefs.Initials);
    }
    _session.MarkDirty(); PFillGrid();
  }

  private static TextBlock Wrap(TextBlock t)
  {
    t.TextWrapping = TextWrapping.Wrap;
    return t;
  }
}
