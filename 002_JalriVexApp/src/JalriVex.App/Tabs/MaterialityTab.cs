/*
 * Builds the WPF materiality page for one engagement and renders the same content as HTML for
 * printing. Every input writes its raw text into the engagement's Materiality string dictionary
 * through Set, which marks the session dirty and then runs every callback in _recalc so each
 * computed figure on the page is read again from MaterialityCalc. Specific materialities and the
 * revision history sit in two Borders whose contents are replaced wholesale when their data
 * changes. Build must run before anything is shown: it loads the specific list, fills both
 * Borders, attaches the misstatements view and calls Recalc once so computed fields start filled.
 * Html is static and reads only from the Engagement, so printing does not depend on the page's
 * controls.
 */
using JalriVex.App.Theme;
using JalriVex.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ui = JalriVex.App.Ui;

namespace JalriVex.App.Tabs;

public sealed class MaterialityTab(Services.DocumentSession session, Windows.EngagementWindow win)
{
    /// <summary>
    /// Read through the window on each access, so these always follow whatever engagement the
    /// window currently holds.
    /// </summary>
    Engagement Eng => win.Eng;
    bool Locked => win.IsLocked;
    Dictionary<string, string> M => Eng.Materiality;

    /// <summary>
    /// One closure per computed field, plus the misstatements view's Refresh; all run in the order
    /// they were added.
    /// </summary>
    readonly List<Action> _recalc = [];

    static (string Key, string Label, string Base)[] Benchmarks => MaterialityCalc.Benchmarks;

    void Recalc() { foreach (var r in _recalc) r(); }
    string Get(string key, string dflt = "") => MaterialityCalc.Get(Eng, key, dflt);
    /// <summary>
    /// Runs on every keystroke of every bound input. The raw string is stored unparsed; turning it
    /// into numbers is left to MaterialityCalc at read time.
    /// </summary>
    void Set(string key, string val) { M[key] = val; session.MarkDirty(); Recalc(); }
    decimal Num(string key) => MaterialityCalc.Num(Eng, key);
    decimal Pct(string key, string dflt) => MaterialityCalc.Pct(Eng, key, dflt);
    decimal Planned(string k, string col) => MaterialityCalc.Planned(Eng, k, col);
    string BenchKey() => MaterialityCalc.BenchKey(Eng);
    decimal Overall() => MaterialityCalc.Overall(Eng);
    /// <summary>
    /// Zero prints as a dash rather than "0". Other values get group separators and no decimals:
    /// 1234567 shows as 1,234,567 under a culture that groups with commas.
    /// </summary>
    static string Fmt(decimal v) => v == 0 ? "—" : v.ToString("N0");

    /// <summary>
    /// The initial text is passed to Ui.Input before the TextChanged handler is attached, so
    /// building the page does not call Set or mark the session dirty. The default is handed to Get
    /// for display.
    /// </summary>
    TextBox Input(string key, string dflt = "", double width = 120)
    {
        var t = Ui.Input(Get(key, dflt));
        t.Width = width; t.HorizontalAlignment = HorizontalAlignment.Left;
        t.IsEnabled = !Locked;
        t.TextChanged += (_, _) => Set(key, t.Text);
        return t;
    }

    /// <summary>
    /// The text stays empty until the first Recalc. The value function is evaluated again on every
    /// later Recalc, so it must read live data rather than captured numbers.
    /// </summary>
    TextBlock Computed(Func<string> value)
    {
        var t = new TextBlock { FontFamily = Ui.Mono, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.ForegroundProperty, "C.text");
        _recalc.Add(() => t.Text = value());
        return t;
    }

    // ----- specific materialities (SA 320.10) -----
    readonly Border _specific = new();

    /// <summary>
    /// Working copy of the specific materialities. It is loaded in Build, and each edit replaces
    /// one element with a `with` copy before the whole list is written back by SaveSpecific.
    /// </summary>
    List<MaterialityCalc.SpecificMateriality> _spec = [];

    void SaveSpecific()
    {
        MaterialityCalc.SetSpecific(Eng, _spec);
        session.MarkDirty();
    }

    /// <summary>
    /// Rows are the indices 0..Count-1, and every cell closure reads _spec[i] when called. Text
    /// edits only save. An amount edit also rebuilds, because the performance cell is computed once
    /// per build and is not registered in _recalc. A delete rebuilds because removing an element
    /// shifts every later index.
    /// </summary>
    void RebuildSpecific()
    {
        var cols = new List<Reg.Col<int>>
        {
            Reg.Flex<int>("Class of transactions, account balance or disclosure", i => Reg.Text(
                () => _spec[i].Area, v => { _spec[i] = _spec[i] with { Area = v }; SaveSpecific(); }, Locked), 1.4),
            Reg.C<int>("Materiality", 130, i => Reg.Amount(
                () => _spec[i].Amount, v => { _spec[i] = _spec[i] with { Amount = v }; SaveSpecific(); RebuildSpecific(); }, Locked)),
            Reg.C<int>("Performance materiality", 150, i => Reg.Computed(
                () => MaterialityCalc.SpecificAmount(_spec[i]) == 0
                    ? "—" : MaterialityCalc.SpecificPerformance(Eng, _spec[i]).ToString("N0"))),
            Reg.Flex<int>("Why a lesser amount is appropriate (SA 320 A10)", i => Reg.Text(
                () => _spec[i].Basis, v => { _spec[i] = _spec[i] with { Basis = v }; SaveSpecific(); }, Locked, multi: true), 1.6),
        };

        // Appends an empty entry and rebuilds, so the new row appears at the end with its index
        // equal to the old Count.
        var add = Ui.Button("+ ADD A SPECIFIC MATERIALITY", () =>
        {
            _spec.Add(MaterialityCalc.SpecificMateriality.Empty);
            SaveSpecific(); RebuildSpecific();
        });
        add.IsEnabled = !Locked; add.FontSize = 10; add.HorizontalAlignment = HorizontalAlignment.Left;
        add.Margin = new Thickness(0, 8, 0, 0);

        // With no entries, Reg.Build shows the explanatory empty text instead of rows; the add
        // button always follows.
        _specific.Child = Ui.VStack(spacing: 0,
            Reg.Build(Enumerable.Range(0, _spec.Count).ToList(), cols, Locked,
                onDelete: i => { _spec.RemoveAt(i); SaveSpecific(); RebuildSpecific(); },
                empty: "None recorded. Where the circumstances of this entity raise none, that is the answer — SA 320.10 applies only where a lesser amount could influence users' decisions."),
            add);
    }

    // ----- revisions (SA 320.12 / 320.14(d)) -----
    readonly Border _revisions = new();

    /// <summary>
    /// Replaces the whole contents of _revisions on each call. The reason box is recreated as well,
    /// so its text starts empty after every rebuild.
    /// </summary>
    void RebuildRevisions()
    {
        var revisions = MaterialityCalc.Revisions(Eng);
        var stack = Ui.VStack(3);

        if (revisions.Count == 0)
        {
            stack.Children.Add(Ui.Text(
                "No revision recorded. The figures above are as first determined.", 11.5, false, "muted"));
        }
        else
        {
            // Summarises the history as the first determined overall figure against the overall
            // figure computed now.
            stack.Children.Add(Ui.Text(
                $"Overall materiality was first determined at {MaterialityCalc.InitialOverall(Eng):N0} " +
                $"and now stands at {MaterialityCalc.Overall(Eng):N0}.", 12, bold: true));

            // Entries are numbered from 1 in the order MaterialityCalc.Revisions returns them.
            foreach (var (i, r) in revisions.Index())
            {
                // A timestamp that parses is shown as dd-MM-yyyy; anything else is shown exactly
                // as stored.
                var date = DateTime.TryParse(r.At, out var d) ? d.ToString("dd-MM-yyyy") : r.At;
                var line = Ui.Text(
                    $"{i + 1}.  {date}  ·  revised from {r.Overall}  ·  {r.Reason}", 11.5);
                line.FontFamily = Ui.Mono; line.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(line);
            }
        }

        // Recording one is a single, explicit action with a reason — not a side effect
        // of changing the figure, which is exactly how the history comes to be wrong.
        var why = Ui.Input("");
        why.MinWidth = 420;
        why.IsEnabled = !Locked;
        why.ToolTip = "Why the figures are being revised — SA 320.12: information became known " +
                      "that would have caused a different amount to be determined initially.";

        var record = Ui.Button("RECORD A REVISION", () =>
        {
            // A blank or whitespace-only reason records nothing. The message box is owned by the
            // window holding the specific-materiality panel.
            if (why.Text.Trim().Length == 0)
            {
                MessageBox.Show(Window.GetWindow(_specific),
                    "Say why the figures are being revised. SA 320.14(d) documents the revision, " +
                    "and a revision with no reason is a changed number rather than a revision.",
                    "Materiality", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Stores the overall figure as it stands at this moment. The revision keeps the amount
            // from before the benchmark inputs are changed, so it has to be recorded before the
            // figures are retyped.
            MaterialityCalc.AddRevision(Eng, MaterialityCalc.Overall(Eng), why.Text.Trim());
            session.MarkDirty();
            why.Text = "";
            // Rebuilds so the new entry appears and the reason box is replaced by an empty one.
            RebuildRevisions();
        });
        record.IsEnabled = !Locked; record.FontSize = 10;

        var entry = Ui.HStack(8, Ui.Text("Reason:", 12, false, "muted"), why, record);
        entry.Margin = new Thickness(0, 8, 0, 0);

        _revisions.Child = Ui.VStack(spacing: 0, stack, entry);
    }

    /// <summary>
    /// The order matters. _spec is loaded before RebuildSpecific reads it, and Recalc runs last,
    /// after every Computed field and the misstatements Refresh have been registered.
    /// </summary>
    public FrameworkElement Build()
    {
        var fill = Ui.Button("FILL FROM VARIANCE", FillFromVariance);
        fill.FontSize = 11;
        fill.SetResourceReference(Button.ForegroundProperty, "C.ghost_alt");
        fill.ToolTip = "Take the benchmark figures from the variance tab, where they already are";
        // Enabled only when the engagement is not locked and the window has a VARIANCE tab to read
        // from.
        fill.IsEnabled = !Locked && win.HasTab("VARIANCE");

        var print = Ui.Button("PRINT", Print);
        print.FontSize = 11;

        var grid = new Grid();
        // Six columns. The 260 entry is the only one turned into a star column, so the label
        // column takes whatever width the five fixed columns leave.
        foreach (var w in new double[] { 260, 140, 140, 70, 150, 150 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = w == 260 ? new GridLength(1, GridUnitType.Star) : new GridLength(w)
            });
        grid.RowDefinitions.Add(new RowDefinition());
        // Gives every cell the same margin and places it at the given row and column of the grid.
        void Add(UIElement el, int row, int col)
        {
            if (el is FrameworkElement fe) fe.Margin = new Thickness(0, 4, 10, 4);
            Grid.SetRow(el, row); Grid.SetColumn(el, col); grid.Children.Add(el);
        }

        string[] headers = ["Particular", "CY", "PY", "%", "Planned (CY)", "Planned (PY)"];
        foreach (var (c, h) in headers.Index())
            Add(Ui.Text(h.ToUpperInvariant(), 10.5, true, "accent"), 0, c);

        int r = 1;
        // Each benchmark adds one row. For key "rev" it binds rev_cy, rev_py and rev_pct, with
        // rev_pct defaulting to that benchmark's third tuple element, then adds two planned-amount
        // cells that recompute on every Recalc.
        foreach (var (key, label, pct) in Benchmarks)
        {
            grid.RowDefinitions.Add(new RowDefinition());
            Add(Ui.Text(label, 12.5), r, 0);
            Add(Input(key + "_cy"), r, 1);
            Add(Input(key + "_py"), r, 2);
            Add(Input(key + "_pct", pct, 50), r, 3);
            Add(Computed(() => Fmt(Planned(key, "cy"))), r, 4);
            Add(Computed(() => Fmt(Planned(key, "py"))), r, 5);
            r++;
        }

        // Preselects the label whose Key equals BenchKey(). First throws if no benchmark matches,
        // so BenchKey must return one of the listed keys.
        var bench = Ui.Combo(Benchmarks.Select(b => b.Label), Benchmarks.First(b => b.Key == BenchKey()).Label);
        bench.Width = 260; bench.HorizontalAlignment = HorizontalAlignment.Left;
        bench.IsEnabled = !Locked;
        // The label is looked up again and its Key is stored, so the saved value is the key, not
        // the text shown.
        bench.SelectionChanged += (_, _) =>
            Set("benchmark", Benchmarks.First(b => b.Label == (string)bench.SelectedItem).Key);

        var overall = Computed(() => Fmt(Overall()));
        overall.FontSize = 22;

        var just = Ui.Input(Get("benchmark_just"), multi: true);
        just.MinHeight = 90;
        just.IsEnabled = !Locked;
        just.TextChanged += (_, _) => Set("benchmark_just", just.Text);

        // Must come before RebuildSpecific, which indexes into _spec.
        _spec = MaterialityCalc.Specific(Eng);
        RebuildSpecific();
        RebuildRevisions();

        // Defaults to 75 when nothing is stored. The same default is repeated in every
        // Pct("perf_pct", "75") call below and in Html, so all of them need to change together.
        var perfPct = Input("perf_pct", "75", 50);
        var perfCard = Ui.HStack(10, Ui.Text("% of materiality:", 12, false, "muted"), perfPct);

        var trivPct = Input("triv_pct", "5", 50);
        // Threshold is overall materiality times the percentage over 100. With an overall figure
        // of 2,000,000 and the default 5 it shows 100,000.
        var trivCard = Ui.HStack(10, Ui.Text("% of materiality:", 12, false, "muted"), trivPct,
            Ui.Text("Threshold:", 12, false, "muted"), Computed(() => Fmt(Overall() * Pct("triv_pct", "5") / 100)));

        // Each revision row binds two keys: key holds "No" or "Yes", and key + "_just" holds the
        // justification, which defaults to "Not Applicable".
        Func<string, string, FrameworkElement> justRow = (key, label) =>
        {
            var flag = Ui.Combo(["No", "Yes"], Get(key, "No")); flag.Width = 70;
            flag.IsEnabled = !Locked;
            flag.SelectionChanged += (_, _) => Set(key, (string)flag.SelectedItem);

            var j = Ui.Input(Get(key + "_just", "Not Applicable"));
            j.MinWidth = 340; j.IsEnabled = !Locked;
            j.TextChanged += (_, _) => Set(key + "_just", j.Text);

            var head = Ui.Text(label, 12);
            head.Width = 260; head.VerticalAlignment = VerticalAlignment.Center;
            flag.VerticalAlignment = VerticalAlignment.Center;
            return Ui.HStack(10, head, flag, Ui.Text("Justification:", 11.5, false, "muted"), j);
        };

        var signoff = Ui.HStack(10,
            Ui.Text("Prepared by:", 12, false, "muted"), Input("prepared_by", "", 220),
            Ui.Text("Reviewed by:", 12, false, "muted"), Input("reviewed_by", "", 220));

        // Section order on screen is objective, A to E, revisions and sign-off. The bank panel is
        // inserted afterwards.
        var body = Ui.VStack(14,
            Ui.Text("Objective: to apply the concept of materiality appropriately in planning and performing the audit (SA 320).", 12, false, "muted"),
            Ui.SectionHead("A — Planned materiality for classes of transactions, balances and disclosures"),
            grid,
            Ui.SectionHead("B — Overall materiality for the financial statements as a whole"),
            Ui.HStack(14, Ui.Text("Benchmark:", 12, false, "muted"), bench,
                      Ui.Text("Overall materiality (CY):", 12, false, "muted"), overall),
            Ui.Text("Justification for selection of criteria:", 12, false, "muted"), just,
            Ui.SectionHead("C — Performance materiality"),
            Ui.Text("Performance materiality addresses the risk of material misstatement in balances, transactions and disclosures without changing overall materiality.", 11.5, false, "muted"),
            perfCard,
            Ui.HStack(20,
                Ui.Text("On overall materiality:", 12, false, "muted"), Computed(() => Fmt(Overall() * Pct("perf_pct", "75") / 100)),
                Ui.Text("On revenue:", 12, false, "muted"), Computed(() => Fmt(Math.Abs(Planned("rev", "cy")) * Pct("perf_pct", "75") / 100)),
                Ui.Text("On net fixed assets:", 12, false, "muted"), Computed(() => Fmt(Math.Abs(Planned("nfa", "cy")) * Pct("perf_pct", "75") / 100))),
            Ui.SectionHead("D — Clearly trivial threshold"),
            Ui.Text("Misstatements below this amount are clearly trivial and need not be accumulated.", 11.5, false, "muted"),
            trivCard,
            Ui.SectionHead("E — Materiality for particular classes, balances or disclosures (SA 320.10)"),
            Ui.Text("SA 320.10 is a “shall” wherever misstatements of a LESSER amount than overall materiality "
                        + "could reasonably be expected to influence users' decisions — a disclosure a law or "
                        + "regulation singles out (directors' remuneration, related-party transactions, CSR), a "
                        + "disclosure the industry turns on, or a business the entity reports separately. SA "
                        + "320.14(b) makes each one a documentation item. Leave it empty where the circumstances "
                        + "of this entity raise none.", 11.5, false, "muted"),
            Ui.Detach(_specific),
            Ui.SectionHead("Revisions"),
            justRow("rev_planned", "Revision in planned materiality"),
            justRow("rev_overall", "Revision in overall materiality"),
            justRow("rev_perf", "Revision in performance materiality"),
            Ui.Text("SA 320.14(d) requires “any revision of (a)-(c) as the audit progressed” to be documented. The figures above are recomputed from the benchmark every time they are read, so retyping the benchmark loses the amount the audit was actually planned against. RECORD A REVISION keeps it before it changes — the history is append-only, because a revision history that could be edited is not a history.", 11.5, false, "muted"),
            Ui.Detach(_revisions),
            Ui.SectionHead("Sign-off"),
            signoff);

        // Inserted at index 1, directly after the objective line and ahead of section A, for this
        // audit type only. The comparison is an exact string match.
        if (Eng.AuditType == "Bank Branch Audit")
            body.Children.Insert(1, Reg.Panel(Ui.VStack(6,
                Ui.Text("Materiality advised by the Bank / Statutory Central Auditors", 13, bold: true),
                Ui.HStack(10,
                    Ui.Text("Amount:", 12, false, "muted"), Input("bank_advised", "", 180),
                    Ui.Text("Communicated in:", 12, false, "muted"), Input("bank_advised_ref", "", 340)))));

        body.MaxWidth = 1050; body.HorizontalAlignment = HorizontalAlignment.Left;
        body.Margin = new Thickness(0, 0, 0, 24);

        // Misstatements and the communication to those charged with governance
        // (SA 450.12, 450.14 and 450.16(f)) belong with materiality — the two are
        // one judgement made twice, and the working papers put them together.
        var misstatements = new MisstatementsTab(session, win);
        var misstatementsView = misstatements.Build();
        misstatementsView.Margin = new Thickness(0, 26, 0, 24);
        _recalc.Add(misstatements.Refresh);

        var page = Ui.VStack(0, body, misstatementsView);

        // The single initial pass that fills every Computed field before the page is returned.
        Recalc();
        return Ui.TabPage("Materiality & Misstatements — SA 320 / SA 450",
            Ui.HStack(10, fill, print), page, scroll: true);
    }

    void FillFromVariance()
    {
        // Keys are of the form benchmark key plus "_cy" or "_py", matching the grid's inputs. An
        // empty result means there is nothing to copy.
        var figures = MaterialityCalc.FromVariance(Eng);
        if (figures.Count == 0)
        {
            MessageBox.Show(
                "The variance tab has no revenue, profit-before-tax or fixed-asset lines to read — " +
                "its Schedule III rows appear to have been replaced.",
                "Fill from Variance", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Compared as stored strings, so "1000" and "1000.00" count as a change.
        var changes = figures.Where(f => Get(f.Key) != f.Value).ToList();
        if (changes.Count == 0)
        {
            MessageBox.Show("The benchmark figures already match the variance tab.",
                "Fill from Variance", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Say exactly which figures will change before touching them. The percentages
        // are the auditor's judgement and the benchmark choice is not recoverable, so
        // this is a copy of two figures rather than a re-derivation of the section.
        var preview = string.Join("\n", Benchmarks.SelectMany(b =>
            new[] { ("cy", Eng.Variance.CyLabel), ("py", Eng.Variance.PyLabel) }
                .Where(c => figures.ContainsKey($"{b.Key}_{c.Item1}"))
                .Select(c => $"  • {b.Label} ({c.Item2}): {Fmt(Num($"{b.Key}_{c.Item1}"))}  ->  {Fmt(decimal.Parse(figures[$"{b.Key}_{c.Item1}"]))}")));

        var answer = MessageBox.Show(
            "Take the benchmark figures from the variance tab?\n\n" + preview +
            "\n\nThe percentages, the chosen benchmark and the justification are not touched.",
            "Fill from Variance", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        // Writes every figure, unchanged ones included. It then rebuilds the tabs instead of
        // calling Recalc, because each input box took its text only when it was built and would
        // otherwise keep showing the old figure.
        foreach (var (key, value) in figures) M[key] = value;
        session.MarkDirty();
        win.RebuildTabs();
    }

    /// <summary>
    /// The title carries the company name; the body is produced by Html from the current
    /// engagement.
    /// </summary>
    void Print() =>
        Services.HtmlPrinter.Print("Materiality (SA 320) — " + session.Doc.CompanyName, Eng.Label, Html(Eng));

    /// <summary>
    /// Mirrors the page's sections from stored values alone. Free text passes through Esc. The bank
    /// panel is printed after C here, not before A as on screen.
    /// </summary>
    public static string Html(Engagement eng)
    {
        string Txt(string k, string d = "") => MaterialityCalc.Get(eng, k, d);
        decimal Pct(string k, string d) => MaterialityCalc.Pct(eng, k, d);
        decimal O = MaterialityCalc.Overall(eng);
        var h = new System.Text.StringBuilder();
        h.Append("<h3>A — Planned Materiality</h3><table><tr><th>Particular</th><th>CY</th><th>PY</th><th>%</th>"
               + "<th>Planned (CY)</th><th>Planned (PY)</th></tr>");
        foreach (var b in MaterialityCalc.Benchmarks)
            h.Append($"<tr><td>{b.Label}</td><td>{Fmt(MaterialityCalc.Num(eng, b.Key+"_cy"))}</td>"
                   + $"<td>{Fmt(MaterialityCalc.Num(eng, b.Key+"_py"))}</td>"
                   + $"<td>{Pct(b.Key+"_pct", b.DefPct)}%</td><td>{Fmt(MaterialityCalc.Planned(eng, b.Key, "cy"))}</td>"
                   + $"<td>{Fmt(MaterialityCalc.Planned(eng, b.Key, "py"))}</td></tr>");
        h.Append("</table>");
        // Uses the same First lookup as the combo, with the same requirement that BenchKey match a
        // listed benchmark.
        var bn = MaterialityCalc.Benchmarks.First(b => b.Key == MaterialityCalc.BenchKey(eng)).Label;
        h.Append($"<h3>B — Overall Materiality</h3><p>Benchmark: <b>{bn}</b> &nbsp;·&nbsp; "
               + $"Overall materiality: <b>{Fmt(O)}</b></p>");
        h.Append($"<p class=\"obs\">Justification: {Services.HtmlPrinter.Esc(Txt("benchmark_just"))}</p>");
        decimal perfPct = Pct("perf_pct", "75");
        // perfPct feeds the heading and the revenue and fixed-asset rows. The overall row comes
        // from MaterialityCalc.Performance instead.
        h.Append($"<h3>C — Performance Materiality ({perfPct}%)</h3><table><tr><th>Basis</th><th>Amount</th></tr>"
               + $"<tr><td>On overall materiality</td><td>{Fmt(MaterialityCalc.Performance(eng))}</td></tr>"
               + $"<tr><td>On revenue</td><td>{Fmt(Math.Abs(MaterialityCalc.Planned(eng, "rev", "cy")) * perfPct / 100)}</td></tr>"
               + $"<tr><td>On net fixed assets</td><td>{Fmt(Math.Abs(MaterialityCalc.Planned(eng, "nfa", "cy")) * perfPct / 100)}</td></tr>"
               + "</table>");
        if (eng.AuditType == "Bank Branch Audit")
        {
            var advised = MaterialityCalc.Get(eng, "bank_advised");
            var where = MaterialityCalc.Get(eng, "bank_advised_ref");
            // An empty amount prints "Not communicated to us". The reference and its separator are
            // added only when a reference is present.
            h.Append("<h3>Materiality advised by the Bank / Statutory Central Auditors</h3>" +
                     "<p>" + (advised.Length > 0 ? "<b>" + Services.HtmlPrinter.Esc(advised) + "</b>" : "Not communicated to us")
                   + (where.Length > 0 ? " &nbsp;·&nbsp; " + Services.HtmlPrinter.Esc(where) : "") + "</p>");
        }
        decimal trivPct = Pct("triv_pct", "5");
        // The printed threshold comes from MaterialityCalc.Trivial, while the page works out its
        // own figure as overall times triv_pct over 100.
        h.Append($"<h3>D — Clearly Trivial Threshold ({trivPct}%)</h3>" +
                 $"<p><b>{Fmt(MaterialityCalc.Trivial(eng))}</b></p>");

        h.Append("<h3>E — Materiality for Particular Classes, Balances or Disclosures (SA 320.10)</h3>");
        var specific = MaterialityCalc.Specific(eng);
        // An empty list prints the standing "none identified" statement instead of a table.
        if (specific.Count == 0)
        {
            h.Append("<p>None. No class of transactions, account balance or disclosure was identified for which " +
                     "misstatements of a lesser amount than overall materiality could reasonably be expected to " +
                     "influence users' economic decisions.</p>");
        }
        else
        {
            h.Append("<table><tr><th>Class, balance or disclosure</th><th class=\"num\">Materiality</th>" +
                     "<th class=\"num\">Performance materiality</th><th>Why a lesser amount is appropriate</th></tr>");
            foreach (var s in specific)
                h.Append($"<tr><td>{Services.HtmlPrinter.Esc(s.Area)}</td>" +
                         $"<td class=\"num\">{Fmt(MaterialityCalc.SpecificAmount(s))}</td>" +
                         $"<td class=\"num\">{Fmt(MaterialityCalc.SpecificPerformance(eng, s))}</td>" +
                         $"<td class=\"obs\">{Services.HtmlPrinter.Esc(s.Basis)}</td></tr>");
            h.Append("</table>");
        }

        h.Append("<h3>Revisions</h3><table><tr><th>Level</th><th>Revised?</th><th>Justification</th></tr>");
        // Same three keys and defaults ("No", "Not Applicable") as the justRow calls in Build, so
        // unanswered rows print the values the page displays.
        foreach (var (k, label) in new (string, string)[]
                 { ("rev_planned","Planned materiality"), ("rev_overall","Overall materiality"), ("rev_perf","Performance materiality") })
            h.Append($"<tr><td>{label}</td><td>{Txt(k,"No")}</td>"
                   + $"<td class=\"obs\">{Services.HtmlPrinter.Esc(Txt(k + "_just", "Not Applicable"))}</td></tr>");
        h.Append("</table>");

        var revisions = MaterialityCalc.Revisions(eng);
        h.Append("<table>");

        // The history table is opened before either branch, so both branches share the single
        // closing tag below.
        if (revisions.Count == 0)
        {
            h.Append("<tr><td>Overall materiality has not been revised during the audit. "
                   + "The figure above is as first determined.</td></tr>");
        }
        else
        {
            h.Append("<tr><td colspan=\"3\">Overall materiality was first determined at "
                   + $"<b>{Fmt(MaterialityCalc.InitialOverall(eng))}</b> and now stands at "
                   + $"<b>{Fmt(MaterialityCalc.Overall(eng))}</b>.</td></tr>");
            h.Append("<tr><th>Revised on</th><th class=\"num\">Overall materiality before</th><th>Reason</th></tr>");
            foreach (var r in revisions)
            {
                // Dates follow the same parse-or-raw rule as the on-screen history; the stored
                // overall and the reason are escaped as they stand.
                var date = DateTime.TryParse(r.At, out var d) ? d.ToString("dd-MM-yyyy") : r.At;
                h.Append($"<tr><td>{Services.HtmlPrinter.Esc(date)}</td>"
                       + $"<td class=\"num\">{Services.HtmlPrinter.Esc(r.Overall)}</td>"
                       + $"<td class=\"obs\">{Services.HtmlPrinter.Esc(r.Reason)}</td></tr>");
            }
        }
        // Closes the history table and appends the sign-off names, escaped, and empty when none
        // were entered.
        h.Append($"</table><p>Prepared by: <b>{Services.HtmlPrinter.Esc(Txt("prepared_by"))}</b> &nbsp;·&nbsp; " +
                 $"Reviewed by: <b>{Services.HtmlPrinter.Esc(Txt("reviewed_by"))}</b></p>");
        return h.ToString();
    }
}
