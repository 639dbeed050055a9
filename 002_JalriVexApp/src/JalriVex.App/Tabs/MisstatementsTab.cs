/*
 * Shows one list of misstatements on an engagement in two ways: a full SA 450 schedule (Build or
 * BuildStandalone) and a Memorandum of Changes (BuildMoc) limited to uncorrected rows. Each
 * builder draws the body through Rebuild or RebuildMoc, which clear the panel and the registered
 * callbacks, redraw the editable grid, badge and summary, and register fresh callbacks. Edits that
 * change which rows show or how they group go through Touch, which rebuilds everything. Amount
 * edits go through Figure, which only reruns those callbacks. Html and MocHtml print from an
 * engagement alone, with no UI state.
 */
using System.Text;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using static JalriVex.App.Ui;

namespace JalriVex.App.Tabs;

/// <summary>
/// The record the audit has to contain: the misstatements accumulated during
/// the audit, the measure of what is material, and the auditor's conclusion on
/// whether the uncorrected misstatements are material (SA 320 / SA 450).
/// </summary>
public sealed class MisstatementsTab
{
    private DocumentSession _sess;
    private EngagementWindow _win;
    private readonly System.Windows.Controls.StackPanel _body;
    private readonly System.Windows.Controls.TextBlock _badge;
    /// <summary>
    /// Callbacks that recompute the badge and summary after an amount edit; each rebuild clears and
    /// re-registers them so no closure over a discarded grid survives.
    /// </summary>
    private readonly Reg.Derived _derived;
    /// <summary>
    /// The same Border on every rebuild; only its Child is swapped, so a callback can replace the
    /// summary already on screen.
    /// </summary>
    private readonly System.Windows.Controls.Border _summary;
    /// <summary>
    /// Picks which layout Refresh and Touch redraw; only BuildMoc sets it, and nothing resets it,
    /// so an instance that built the memorandum stays in that mode.
    /// </summary>
    private bool _moc;

    private static readonly string[] Kinds = ["Factual", "Judgmental", "Projected"];
    private static readonly string[] States = ["Uncorrected", "Corrected"];
    // The heads the bank's Memorandum of Changes (SA 450) is detailed under, in the
    // order the issued memorandum uses.
    public static readonly string[] MocCategories =
        ["Advances", "Provisions", "Income", "Expenditure", "Assets", "Liabilities"];

    public MisstatementsTab(DocumentSession session, EngagementWindow win)
    {
        _sess = session;
        _win = win;
        _body = new System.Windows.Controls.StackPanel();
        _badge = Ui.Text("", 12, false, "muted");
        _derived = new Reg.Derived();
        _summary = new System.Windows.Controls.Border();
    }

    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;
    /// <summary>
    /// Without the Materiality module the schedule is shown with no materiality summary.
    /// </summary>
    private bool Standalone => !Eng.Profile.Has(Mod.Materiality);

    public System.Windows.FrameworkElement BuildStandalone()
    {
        var add = Button("+ ADD MISSTATEMENT", Add, "GhostButton");
        // Read once at build time; locking later does not re-disable this button unless the page
        // is built again.
        add.IsEnabled = !Locked;
        Rebuild();
        return TabPage("Misstatements — SA 450", Reg.Header(_badge, add,
            Button("PRINT", Print, "GhostButton")), _body, true);
    }

    /// <summary>
    /// The Memorandum of Changes — SA 450: the schedule of misstatements not yet
    /// corrected. It reads the same record as the Misstatements schedule, so a
    /// change is entered once, in one place.
    /// </summary>
    public System.Windows.FrameworkElement BuildMoc()
    {
        // Set before RebuildMoc so that every later Touch or Refresh redraws the memorandum, not
        // the full schedule.
        _moc = true;
        var add = Button("+ ADD CHANGE", AddMoc, "GhostButton");
        add.IsEnabled = !Locked;
        RebuildMoc();
        return TabPage("Memorandum of Changes", Reg.Header(_badge, add,
            Button("PRINT", PrintMoc, "GhostButton")), _body, true);
    }

    // A misstatement is a change put to the bank only while it remains uncorrected:
    // one the branch has done belongs to the bank's own head, not to this memorandum.
    private static System.Collections.Generic.List<Misstatement> MocRows(Engagement eng) =>
        eng.Misstatements.Where(m => !m.Corrected).ToList();

    private void SetMocBadge()
    {
        var n = MocRows(Eng);
        // Signed amounts are summed, so rows of 5000 and -2000 show "2 change(s) · net effect on
        // profit 3,000" with a comma group separator.
        double net = n.Sum(m => Reg.Parse(m.Amount));
        _badge.Text = n.Count == 0
            ? "No changes suggested"
            : $"{n.Count} change(s) · net effect on profit {net:N0}";
    }

    private void RebuildMoc()
    {
        // Old children and callbacks go first; otherwise stale editors and closures would pile up
        // on each rebuild.
        _body.Children.Clear();
        _derived.Clear();
        // The grid gets this filtered copy, not Eng.Misstatements, so a row enters or leaves the
        // memorandum only when Touch rebuilds it.
        var rows = MocRows(Eng);
        SetMocBadge();
        // Registered so an amount edit refreshes the net figure without a rebuild.
        _derived.Add(SetMocBadge);

        // Text edits only mark the session dirty because nothing shown depends on them; head and
        // state changes rebuild through Touch because they move rows between groups or out of the
        // grid; amounts use Figure.
        var cols = new System.Collections.Generic.List<Reg.Col<Misstatement>>
        {
            Reg.Flex<Misstatement>("Particulars of the change", m =>
                Reg.Text(() => m.Description, v => { m.Description = v; _sess.MarkDirty(); }, Locked, true), 1.6),
            Reg.C<Misstatement>("Head", 150, m =>
                // A blank head is allowed: the summary counts it apart.
                Reg.Combo(MocCategories, () => m.MocCategory, v => { m.MocCategory = v; Touch(); }, Locked)),
            Reg.C<Misstatement>("FS caption", 170,
                m => Reg.Text(() => m.Caption, v => { m.Caption = v; _sess.MarkDirty(); }, Locked)),
            // Signed, like the misstatements schedule: a reversal is in the
            // negative, and that is the whole of what it is.
            Reg.C<Misstatement>("Effect on profit", 125, m =>
                Reg.Amount(() => m.Amount, v => { m.Amount = v; Figure(); }, Locked)),
            Reg.C<Misstatement>("Given effect", 130, m =>
                Reg.Combo(States, () => m.Corrected ? "Corrected" : "Uncorrected",
                    v => { m.Corrected = v == "Corrected"; Touch(); }, Locked)),
            Reg.Flex<Misstatement>("Branch's response", m =>
                Reg.Text(() => m.Response, v => { m.Response = v; _sess.MarkDirty(); }, Locked, true)),
        };
        _body.Children.Add(Ui.Text("The changes suggested to the branch returns " +
            "that the branch has not given effect to. This is the uncorrected half " +
            "of the SA 450 schedule shown under the bank's heads — a change marked " +
            "\"Corrected\" has been carried out by the branch and leaves this " +
            "memorandum. Advances downgrades are raised from the ADVANCES tab.",
            12, false, "muted"));
        // Delete is the grid's delete handler; the message shows when no uncorrected row remains.
        var grid = Reg.Build(rows, cols, Locked, Delete,
            "No Memorandum of Changes. Nothing has been put to the branch, or " +
            "everything put to it has been given effect to.");
        grid.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        _body.Children.Add(grid);

        _summary.Child = MocSummary();
        // Reruns on each amount edit, so the per-head totals follow the figure typed.
        _derived.Add(() => _summary.Child = MocSummary());
        _body.Children.Add(Detach(_summary));
    }

    /// <summary>
    /// What the memorandum sends to the bank, broken down by head, with the net
    /// effect of each.
    /// </summary>
    private System.Windows.FrameworkElement? MocSummary()
    {
        var rows = MocRows(Eng);
        // A null child leaves the summary Border empty when nothing remains uncorrected.
        if (rows.Count == 0) return null;
        var stack = new System.Collections.Generic.List<System.Windows.UIElement>();
        stack.Add(Display("By head", 15));
        // Blank heads group under a placeholder. Ordering follows MocCategories, and any key not
        // in that list, the placeholder included, gets index -1 and sorts first. Heads Income,
        // Advances and blank come out as "(head not set)", Advances, Income.
        foreach (var g in rows.GroupBy(m => m.MocCategory.Length > 0
                 ? m.MocCategory : "(head not set)")
                 .OrderBy(g => System.Array.IndexOf(MocCategories, g.Key)))
            stack.Add(Ui.Text($"{g.Key}: {g.Count()} change(s) · effect on profit " +
                $"{g.Sum(m => Reg.Parse(m.Amount)):N0}", 12.5, false, "text"));
        // Counted apart so the warning names how many rows cannot be filed under a head.
        int unheaded = rows.Count(m => m.MocCategory.Length == 0);
        if (unheaded > 0)
            stack.Add(Ui.Text($"{unheaded} change(s) with no head — the memorandum " +
                "is filed under the bank's heads.", 12.5, false, "danger"));
        return Reg.Panel(Ui.VStack(6, stack.ToArray()));
    }

    private void AddMoc()
    {
        // A new change takes the user's initials as RaisedBy; Touch then rebuilds so it shows in
        // the grid.
        Eng.Misstatements.Add(new Misstatement
        {
            RaisedBy = App.Prefs.Initials,
            // Seeded with the first head: a change with no head is filed nowhere.
            MocCategory = MocCategories[0],
        });
        Touch();
    }

    private void PrintMoc() => HtmlPrinter.Print("Memorandum of Changes — " + _sess.Doc.CompanyName,
        Eng.Label, MocHtml(Eng));

    /// <summary>
    /// Static so it can be printed from an engagement without building the tab. Free text is passed
    /// through HtmlPrinter.Esc, and amounts are reparsed and formatted with N0.
    /// </summary>
    public static string MocHtml(Engagement eng)
    {
        var rows = MocRows(eng);
        if (rows.Count == 0)
            return "<p>No Memorandum of Changes has been issued: no change suggested " +
                   "by us to the returns of the Branch remains to be given effect to.</p>";
        var sb = new StringBuilder();
        sb.Append("<table><tr><th>#</th><th>Head</th><th style=\"width:38%\">Particulars of the change</th>" +
                  "<th>FS caption</th><th class=\"num\">Effect on profit</th>" +
                  "<th style=\"width:20%\">Branch's response</th></tr>");
        // Index gives zero-based positions, so the printed numbering starts at 1.
        foreach (var (i, m) in rows.Index())
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(m.MocCategory)}</td>" +
                $"<td class=\"obs\">{HtmlPrinter.Esc(m.Description)}</td>" +
                $"<td>{HtmlPrinter.Esc(m.Caption)}</td>" +
                $"<td class=\"num\">{Reg.Parse(m.Amount):N0}</td>" +
                $"<td class=\"obs\">{HtmlPrinter.Esc(m.Response)}</td></tr>");
        // Spans the first four columns so the net total sits under the Effect on profit column.
        sb.Append($"<tr><th colspan=\"4\" style=\"text-align:right\">Net effect on the profit of the Branch</th>" +
                  $"<th class=\"num\">{rows.Sum(m => Reg.Parse(m.Amount)):N0}</th><th></th></tr>");
        sb.Append("</table>");
        return sb.ToString();
    }

    /// <summary>
    /// Embedded form of the schedule, with a section heading in place of the tab page.
    /// </summary>
    public System.Windows.FrameworkElement Build()
    {
        var add = Button("+ ADD MISSTATEMENT", Add, "GhostButton");
        add.IsEnabled = !Locked;
        var stack = new System.Windows.Controls.DockPanel();
        var header = Reg.Header(_badge, add, Button("PRINT", Print, "GhostButton"));
        // The header is docked right and added first, so the section heading, the DockPanel's last
        // child, fills the remaining width.
        System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Right);
        stack.Children.Add(header);
        var head = SectionHead("E — Misstatements accumulated (SA 450)", "accent");
        stack.Children.Add(head);
        Rebuild();
        return VStack(10, stack, _body);
    }

    /// <summary>
    /// Redraws whichever layout this instance built.
    /// </summary>
    public void Refresh()
    {
        if (_moc) RebuildMoc();
        else Rebuild();
    }

    private void Touch()
    {
        // Used for changes that alter the row set or grouping; the full rebuild rebinds every
        // editor to the current list.
        _sess.MarkDirty();
        if (_moc) RebuildMoc();
        else Rebuild();
    }

    // A figure, not a determination: edit in place, no re-layout, no rebind.
    private void Figure()
    {
        _sess.MarkDirty();
        // The Prior period tick also comes here, since it only moves an amount between the
        // this-period and brought-forward totals that the callbacks recompute.
        _derived.Run();
    }

    private void SetBadge()
    {
        // The uncorrected figure is shown as a magnitude, so a net negative total reads without
        // its sign; the brought-forward part is added only when some uncorrected row is ticked
        // Prior period.
        decimal unc = MaterialityCalc.Uncorrected(Eng);
        _badge.Text = Eng.Misstatements.Count == 0
            ? "No misstatements recorded"
            : $"{Eng.Misstatements.Count} recorded · " +
              $"{Eng.Misstatements.Count(m => !m.Corrected)} uncorrected ({Math.Abs(unc):N0})" +
              (Eng.Misstatements.Any(m => !m.Corrected && m.PriorPeriod)
                  ? $" · {Math.Abs(MaterialityCalc.UncorrectedPrior(Eng)):N0} brought forward"
                  : "");
    }

    private void Rebuild()
    {
        _body.Children.Clear();
        _derived.Clear();
        SetBadge();
        _derived.Add(SetBadge);

        var cols = new System.Collections.Generic.List<Reg.Col<Misstatement>>
        {
            Reg.Flex<Misstatement>("Misstatement", m =>
                Reg.Text(() => m.Description, v => { m.Description = v; _sess.MarkDirty(); }, Locked, true), 1.4),
            Reg.C<Misstatement>("FS caption", 150,
                m => Reg.Text(() => m.Caption, v => { m.Caption = v; _sess.MarkDirty(); }, Locked)),
            Reg.C<Misstatement>("Type", 118,
                m => Reg.Combo(Kinds, () => m.Kind, v => { m.Kind = v; _sess.MarkDirty(); }, Locked)),
            // Signed: a reversal is in the negative.
            Reg.C<Misstatement>("Effect on PBT", 120, m =>
                Reg.Amount(() => m.Amount, v => { m.Amount = v; Figure(); }, Locked)),
            Reg.C<Misstatement>("State", 130,
                m => Reg.Combo(States, () => m.Corrected ? "Corrected" : "Uncorrected",
                    v => { m.Corrected = v == "Corrected"; Touch(); }, Locked)),
            Reg.C<Misstatement>("Prior period", 100,
                m => Reg.Check(() => m.PriorPeriod, v => { m.PriorPeriod = v; Figure(); }, Locked,
                    "An uncorrected misstatement of a prior period, whose effect " +
                    "on this period SA 450.11(b) requires to be considered along with " +
                    "this year's")),
            Reg.Flex<Misstatement>("Reason not corrected / notes", m =>
                Reg.Text(() => m.Response, v => { m.Response = v; _sess.MarkDirty(); }, Locked, true)),
        };
        _body.Children.Add(Ui.Text("Accumulate every misstatement other than those clearly " +
            "trivial (SA 450.5). A positive amount overstates profit before tax. Tick PRIOR " +
            "PERIOD on a misstatement brought forward uncorrected from an earlier year: SA " +
            "450.11(b) requires its effect on this period to be considered together with this " +
            "year's, and the schedule totals the two apart so neither figure is guessed at.",
            12, false, "muted"));
        // Unlike the memorandum, this grid is bound to the engagement's own list, corrected rows
        // included.
        var grid = Reg.Build(Eng.Misstatements, cols, Locked, Delete,
            "Nothing accumulated yet. Add each uncorrected and corrected misstatement " +
            "identified during the audit.");
        grid.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        _body.Children.Add(grid);

        // Also registered below, so the materiality figures follow each amount edit.
        _summary.Child = Standalone ? null : Summary();
        _derived.Add(() => _summary.Child = Standalone ? null : Summary());
        _body.Children.Add(Detach(_summary));
    }

    private System.Windows.FrameworkElement Summary()
    {
        var stack = new System.Collections.Generic.List<System.Windows.UIElement>();

        // Zero shows as a dash, so an unset threshold or empty total reads as blank.
        static string F(decimal v) => v == 0 ? "—" : v.ToString("N0");
        decimal ow = MaterialityCalc.Overall(Eng), pm = MaterialityCalc.Performance(Eng), tr = MaterialityCalc.Trivial(Eng);
        decimal unc = MaterialityCalc.Uncorrected(Eng);
        decimal pr = MaterialityCalc.UncorrectedPrior(Eng);
        decimal tot = MaterialityCalc.UncorrectedTotal(Eng);
        decimal corr = MaterialityCalc.Corrected(Eng), large = MaterialityCalc.LargestUncorrected(Eng);
        bool exceeds = MaterialityCalc.ExceedsMateriality(Eng);

        // A single shared grid: figure and caption line up as one column.
        var figures = new System.Windows.Controls.Grid();
        // Two fixed columns, 300 for captions and 160 for figures, shared by every row so the
        // figures align.
        foreach (double w in new double[] { 300, 160 })
            figures.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            { Width = new System.Windows.GridLength(w) });
        int rowIndex = 0;
        // Each call appends one grid row and advances the captured rowIndex; caption and figure
        // share that row.
        void Row(string label, string value, bool bold = false)
        {
            figures.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
            var l = Ui.Text(label, 12.5, bold, bold ? "text" : "muted");
            l.Margin = new System.Windows.Thickness(0, 3, 10, 3);
            var v = new System.Windows.Controls.TextBlock
            { Text = value, FontFamily = Ui.Mono, FontSize = 13, TextAlignment = System.Windows.TextAlignment.Right,
              FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
              Margin = new System.Windows.Thickness(0, 3, 0, 3) };
            v.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "C.text");
            System.Windows.Controls.Grid.SetRow(l, rowIndex); System.Windows.Controls.Grid.SetColumn(l, 0);
            System.Windows.Controls.Grid.SetRow(v, rowIndex); System.Windows.Controls.Grid.SetColumn(v, 1);
            figures.Children.Add(l); figures.Children.Add(v);
            rowIndex++;
        }

        Row("Corrected misstatements (effect on PBT)", F(corr));
        // Bold only when nothing is brought forward, since this period's figure is then the total
        // considered; otherwise the total row carries the bold.
        Row("Uncorrected misstatements — this period (effect on PBT)", F(unc), pr == 0);
        if (pr != 0)
        {
            Row("Uncorrected misstatements brought forward (SA 450.11(b))", F(pr));
            Row("Uncorrected misstatements — total considered", F(tot), true);
        }
        Row("Largest single uncorrected misstatement", F(large));
        Row("Clearly trivial threshold (SA 320)", F(tr));
        Row("Performance materiality", F(pm));
        Row("Overall materiality", F(ow), true);

        // Exceeding materiality takes precedence; with overall materiality at zero the stamp reads
        // not set rather than within.
        var stamp = Stamp(exceeds ? "EXCEEDS MATERIALITY" : ow == 0 ? "MATERIALITY NOT SET" : "WITHIN MATERIALITY",
            exceeds ? "danger" : ow == 0 ? "muted" : "success", 11);
        stack.Add(Ui.HStack(12, Display("Effect on the opinion", 15), stamp));
        stack.Add(figures);

        var conclusion = Ui.Text(MaterialityCalc.Conclusion(Eng), 12.5, false, "text");
        conclusion.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        stack.Add(conclusion);
        stack.Add(Ui.Text("Auditor's conclusion (communicated to those charged with governance — SA 450.12):",
            11.5, false, "muted"));
        // The saved conclusion lives in Eng.Materiality under "sa450_conclusion"; each keystroke
        // writes it back, so when a callback rebuilds this box after an amount edit it reloads the
        // latest text.
        var note = Ui.Input(MaterialityCalc.Get(Eng, "sa450_conclusion", ""), true);
        note.MinHeight = 70;
        note.IsEnabled = !Locked;
        note.TextChanged += (_, _) =>
        {
            Eng.Materiality["sa450_conclusion"] = note.Text;
            _sess.MarkDirty();
        };
        stack.Add(note);
        return Reg.Panel(Ui.VStack(8, stack.ToArray()));
    }

    private void Add()
    {
        // A plain new row with the user's initials; unlike AddMoc, no head is seeded.
        Eng.Misstatements.Add(new Misstatement { RaisedBy = App.Prefs.Initials });
        Touch();
    }

    private void Delete(Misstatement m)
    {
        // Any answer other than Yes leaves the list untouched.
        if (System.Windows.MessageBox.Show("Delete this misstatement?", "Delete",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
        Eng.Misstatements.Remove(m);
        Touch();
    }

    private void Print() => HtmlPrinter.Print("Misstatements (SA 450) — " + _sess.Doc.CompanyName, Eng.Label, Html(Eng));

    /// <summary>
    /// Prints every misstatement, corrected or not, in list order.
    /// </summary>
    public static string Html(Engagement eng)
    {
        if (eng.Misstatements.Count == 0) return "<p>No misstatements were accumulated during the audit.</p>";
        var sb = new StringBuilder();
        sb.Append("<table><tr><th>#</th><th style=\"width:34%\">Misstatement</th><th>FS caption</th><th>Type</th>" +
                  "<th class=\"num\">Effect on PBT</th><th>State</th><th>Period</th><th style=\"width:22%\">Reason not corrected</th></tr>");
        foreach (var (i, m) in eng.Misstatements.Index())
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td class=\"obs\">{HtmlPrinter.Esc(m.Description)}</td>" +
                $"<td>{HtmlPrinter.Esc(m.Caption)}</td><td>{HtmlPrinter.Esc(m.Kind)}</td>" +
                $"<td class=\"num\">{Reg.Parse(m.Amount):N0}</td>" +
                $"<td>" + HtmlPrinter.StatusBadge(m.Corrected ? "Completed" : "In Progress") + $" {(m.Corrected ? "Corrected" : "Uncorrected")}</td>" +
                $"<td>{(m.PriorPeriod ? "Prior period" : "This period")}</td>" +
                $"<td class=\"obs\">{HtmlPrinter.Esc(m.Response)}</td></tr>");
        sb.Append("</table>");

        // Without the Misstatements module the sheet carries the rows only, not
        // the materiality figures or the auditor's conclusion.
        if (!eng.Profile.Has(Mod.Materiality)) return sb.ToString();

        sb.Append("<table style=\"width:auto\">");
        // Unlike the screen, zero figures print as 0 rather than a dash.
        foreach (var (label, value) in new (string, decimal)[]
               { ("Corrected misstatements", MaterialityCalc.Corrected(eng)),
                 ("Uncorrected misstatements — this period", MaterialityCalc.Uncorrected(eng)),
                 ("Uncorrected misstatements brought forward (SA 450.11(b))", MaterialityCalc.UncorrectedPrior(eng)),
                 ("Uncorrected misstatements — total considered", MaterialityCalc.UncorrectedTotal(eng)),
                 ("Largest single uncorrected misstatement", MaterialityCalc.LargestUncorrected(eng)),
                 ("Clearly trivial threshold", MaterialityCalc.Trivial(eng)),
                 ("Performance materiality", MaterialityCalc.Performance(eng)),
                 ("Overall materiality", MaterialityCalc.Overall(eng)) })
            sb.Append($"<tr><th style=\"text-align:left\">{label}</th><td class=\"num\">{value:N0}</td></tr>");
        sb.Append("</table>");
        sb.Append($"<p><b>{HtmlPrinter.Esc(MaterialityCalc.Conclusion(eng))}</b></p>");
        var note = MaterialityCalc.Get(eng, "sa450_conclusion", "");
        // The auditor's note is printed only when some text has been entered.
        if (note.Length > 0) sb.Append($"<p class=\"obs\">{HtmlPrinter.Esc(note)}</p>");
        return sb.ToString();
    }
}
