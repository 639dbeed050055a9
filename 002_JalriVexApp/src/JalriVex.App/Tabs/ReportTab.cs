/*
 * Builds one page of the engagement's audit report, for the main report, Annexure B on internal
 * financial controls or Annexure A under CARO 2020. The page has an editor column on the left
 * whose fields write into the engagement's report data, and a preview on the right that is rebuilt
 * from the part's report builder. Almost every setter calls _session.MarkDirty and then
 * RefreshPaper, which rebuilds the document and rewrites the header badge. Build must run first,
 * because it fixes _part and creates the page; the Loaded and Unloaded handlers then keep the page
 * subscribed to the session's Changed event only while it is shown. The static HTML methods at the
 * end read only their arguments, so they work without a tab instance: the SA 265 letter, the
 * opinion summary, the CARO clause table and the deficiency table.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Reports;
using Orientation = System.Windows.Controls.Orientation;

namespace JalriVex.App.Tabs;

/// <summary>
/// One instance serves one page. _part is chosen in Build, and every switch in the class keys on
/// it; _editor and _paper are long-lived panels whose contents are replaced, never the panels
/// themselves.
/// </summary>
public sealed class ReportTab
{
    /// <summary>Which of the report pages this tab carries.</summary>
    public enum Part
    {
        Main,
        Ifc,
        Caro,
    }

    /// <summary>
    /// Supplies the client document, the Changed event the preview follows, and MarkDirty, which
    /// every edit calls.
    /// </summary>
    readonly DocumentSession _session;
    /// <summary>
    /// Supplies the engagement and the lock flag; the Eng and Locked properties read through it on
    /// each access.
    /// </summary>
    readonly EngagementWindow _win;
    /// <summary>
    /// Stays Main until Build is called with another part.
    /// </summary>
    Part _part = Part.Main;

    /// <summary>
    /// Cleared and refilled by RebuildEditor, so the ScrollViewer created once in Build keeps
    /// showing the current editor.
    /// </summary>
    readonly StackPanel _editor = new();
    /// <summary>
    /// Its Content is replaced wholesale by each RefreshPaper.
    /// </summary>
    readonly ContentControl _paper = new();
    /// <summary>
    /// Holds the SA 265 deficiency grid; RebuildDefs swaps its children.
    /// </summary>
    readonly StackPanel _defs = new();
    /// <summary>
    /// Header status line rewritten by UpdateBadge after every preview refresh.
    /// </summary>
    readonly TextBlock _badge = Ui.Text("", 12, false, "muted");
    /// <summary>
    /// Counts line above the SA 265 grid, rewritten by UpdateDefBadge.
    /// </summary>
    readonly TextBlock _defBadge = Ui.Text("", 12, false, "muted");

    /// <summary>
    /// Shown in the Answer combos for an empty choice; picking it stores "" again, so the model
    /// never holds this text.
    /// </summary>
    const string NotAnswered = "— not answered —";

    /// <summary>
    /// Only stores references; no controls exist until Build runs.
    /// </summary>
    public ReportTab(DocumentSession session, EngagementWindow win)
    {
        _session = session;
        _win = win;
    }

    /// <summary>
    /// These are read on every access, not cached, but controls copy Locked into IsEnabled when
    /// they are created, so a lock change reaches the editor only at its next rebuild.
    /// </summary>
    private Engagement Eng => _win.Eng;
    private ClientDocument Doc => _session.Doc;
    private bool Locked => _win.IsLocked;

    /// <summary>
    /// Builds the whole page for one part and returns it; calling it again with another part
    /// repoints this instance at that part.
    /// </summary>
    public System.Windows.FrameworkElement Build(Part part = Part.Main)
    {
        _part = part;

        // Header ---------------------------------------------------------
        var header = Reg.Header(_badge,
            Ui.Button("PRINT", Print, "GhostButton"));
        // The SA 265 button below is inserted at child index 2 rather than appended, so its place
        // depends on what Reg.Header put in the header and on this button being added first.
        header.Children.Add(Ui.Button("SAVE AS WORD", SaveDocx, "GhostButton"));

        // Only the main report offers the SA 265 letter, matching the SA 265 signed-copy slot in
        // SignedCopies.
        if (_part == Part.Main)
            header.Children.Insert(2, Ui.Button("PRINT SA 265 LETTER", PrintDeficiencies, "GhostButton"));

        // Fills both halves before the layout is assembled; the Loaded handler repeats this so the
        // page catches up with edits made while it was hidden.
        RebuildEditor();
        RefreshPaper();

        // Layout: editor left, paper right -------------------------------
        var split = new Grid { Margin = new System.Windows.Thickness(0, 12, 0, 0) };
        // Three columns: editor 1*, a fixed 12 px gutter, preview 1.15*; with 1012 px available,
        // the 1000 px left after the gutter split into about 465 px and 535 px.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(12) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1.15, System.Windows.GridUnitType.Star) });

        // With horizontal scrolling disabled, the wrapping notes and text boxes are measured to
        // the column width and wrap, instead of growing sideways.
        var scroller = new ScrollViewer
        {
            Content = _editor,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        };
        Grid.SetColumn(scroller, 0);
        split.Children.Add(scroller);

        var paperCard = Ui.Card(new ScrollViewer
        {
            Content = _paper,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
        }, pad: 22);
        Grid.SetColumn(paperCard, 2);
        split.Children.Add(paperCard);

        // Title is read once here, so the page heading does not follow later changes to the
        // engagement until Build runs again.
        var page = Ui.TabPage(Title, header, split);

        // Unsubscribing before subscribing keeps exactly one handler attached, however many times
        // the page is loaded and unloaded as tabs are switched.
        page.Loaded += (_, _) =>
        {
            _session.Changed -= OnChanged;
            _session.Changed += OnChanged;
            RebuildEditor();
            RefreshPaper();
        };
        // While the page is hidden, session changes do not rebuild its preview, and the session
        // holds no delegate back to this tab.
        page.Unloaded += (_, _) => _session.Changed -= OnChanged;

        return page;
    }

    /// <summary>
    /// Annexure titles are fixed; the main title comes from AuditReport and so depends on the
    /// engagement.
    /// </summary>
    private string Title => _part switch
    {
        Part.Ifc => "Annexure B — Internal Financial Controls (s.143(3)(i))",
        Part.Caro => "Annexure A — CARO 2020",
        _ => AuditReport.Title(_win.Eng),
    };

    /// <summary>
    /// Refreshes only the preview; editor fields already on screen keep their values until
    /// RebuildEditor runs again.
    /// </summary>
    private void OnChanged() => RefreshPaper();

    /// <summary>
    /// Picks the builder for the part; the main report is the fallback for any other value.
    /// </summary>
    private JalriVex.Core.Reports.Document BuildDoc() => _part switch
    {
        Part.Ifc => IfcReport.Document(Doc, Eng),
        Part.Caro => CaroAnnexure.Build(Doc, Eng),
        _ => MainReport.Build(Doc, Eng),
    };

    /// <summary>
    /// Rebuilds the full document from the current file on every call, then keeps the header badge
    /// in step with it.
    /// </summary>
    private void RefreshPaper()
    {
        _paper.Content = ReportRender.Preview(BuildDoc());
        UpdateBadge();
    }

    /// <summary>
    /// Writes a one-line status for the current part into the header badge.
    /// </summary>
    private void UpdateBadge()
    {
        switch (_part)
        {
            case Part.Ifc:
                // For example 12 of 20 answered gives "<opinion> · 12 of 20 IFC questions
                // answered".
                var (answered, of) = IfcReport.Coverage(Eng);
                _badge.Text = $"{IfcReport.Opinion(Eng)} · {answered} of {of} IFC questions answered";
                break;
            case Part.Caro:
                // For example 18 of 21 with one exception gives "18 of 21 clauses answered · 1
                // exception"; with none the exception part is left off, and 2 or more take the
                // plural "exceptions".
                var (w, total, exc) = CaroAnnexure.Coverage(Eng);
                _badge.Text = $"{w} of {total} clauses answered"
                    + (exc > 0 ? $" · {exc} exception{(exc == 1 ? "" : "s")}" : "");
                break;
            default:
                // An empty opinion means nothing has been evaluated; otherwise the suffix tells
                // whether the stored Report.Opinion is empty (the file decides) or was picked by
                // the user.
                var auto = AuditReport.Opinion(Eng);
                _badge.Text = auto.Length == 0
                    ? "no opinion yet — nothing has been evaluated"
                    : auto + (Eng.Report.Opinion.Length == 0 ? " (following the file)" : " (set by you)");
                break;
        }
    }

    /// <summary>
    /// Small bold label placed above each field.
    /// </summary>
    private static TextBlock L(string t) => Ui.Text(t, 10.5, bold: true, color: "accent");

    /// <summary>
    /// Muted explanatory text that wraps to the column width.
    /// </summary>
    private static TextBlock Note(string t)
    {
        var b = Ui.Text(t, 11.5, color: "muted");
        b.TextWrapping = TextWrapping.Wrap;
        return b;
    }

    /// <summary>
    /// Replaces the whole editor for the current part, then puts the catalog warning above it.
    /// </summary>
    private void RebuildEditor()
    {
        _editor.Children.Clear();
        switch (_part)
        {
            case Part.Ifc: BuildIfcEditor(); break;
            case Part.Caro: BuildCaroEditor(); break;
            default: BuildMainEditor(); break;
        }

        // CatalogTrust.All returns the tainted and total entry counts; the pattern "is { } taint"
        // adds the warning only when WarningRail returns a control, and index 0 places it above
        // the part's note.
        var (tainted, total) = CatalogTrust.All(Eng);
        if (Ui.WarningRail(CatalogTrust.Warning(tainted, total, "catalog entries"), "danger") is { } taint)
            _editor.Children.Insert(0, taint);
    }

    /// <summary>
    /// Order on screen: explanatory note, report details, the financial-statement sections, the
    /// Form 26 sections, then the signed copies.
    /// </summary>
    private void BuildMainEditor()
    {
        // Switch arms are tried in order, so the guarded Form 26 arm must stay above the plain
        // Form3CD arm or it would never be reached.
        _editor.Children.Add(Note(Eng.Profile.Report switch
        {
            ReportKind.Form3CD when Catalog.IsForm26(Eng) =>
                "The report on the right is Form No. 26, written from this file. Fill in below only what the file cannot know — whether Part A or Part B applies, the observations under Part B paragraph 3(a), the effect of an audit qualification on income or book profit, and the qualifications on the particulars.",
            ReportKind.Form3CD =>
                "The report on the right is written from this file. Fill in below only what the file cannot know — whether Form 3CA or 3CB applies, and the observations and qualifications under paragraph 3(a).",
            ReportKind.BankBranch =>
                "The report on the right is written from this file: the bank and the branch, the opinion, and the Memorandum of Changes still outstanding decide every paragraph of it. Fill in below only what the file cannot know — the matter behind a modification, and the emphases and other matters.",
            ReportKind.Trust =>
                "The report on the right is the notified form the engagement says applies, written from this file: the observations against the individual Annexure clauses and the opinion in force decide what it says. Fill in below only what the file cannot know — the reasons for a qualification on the accounts.",
            _ =>
                "The report on the right is written from this file: the framework, whether a cash flow statement is presented, whether the audit is standalone or consolidated, and the opinion decide every paragraph of it, in the ICAI format. Fill in below only what the file cannot know — the matter behind a modification, the notes referred to, the emphases and the key audit matters.",
        }));

        _editor.Children.Add(Details());

        // Going concern, emphases, key audit matters, other matters and SA 265 only apply to a
        // financial-statement audit.
        if (Eng.Profile.IsFsAudit)
        {
            // Both the going-concern module and a going-concern section in the report are needed;
            // with either missing the card is not shown.
            if (Eng.Profile.Has(Mod.GoingConcern) && AuditReport.HasGoingConcernSection(Eng))
                _editor.Children.Add(GoingConcern());

            _editor.Children.Add(Matters("Emphasis of Matter — SA 706",
                "Each one prints as \"We draw attention to Note … which describes …. Our opinion is not modified in respect of this matter.\" Raised here only; nothing else in the file implies an emphasis.",
                Eng.Report.Eom, "NOTE", "THE MATTER EMPHASISED"));

            // Key audit matters are offered only for Companies Act reports.
            if (Eng.Profile.Report == ReportKind.CompaniesAct)
                _editor.Children.Add(Matters("Key Audit Matters — SA 701",
                    "Only listed companies and the companies SA 701 is applied to report key audit matters. Leave this empty and the section — and the paragraph about it in our responsibilities — stays out of the report.",
                    Eng.Report.Kam, "MATTER", "HOW IT WAS ADDRESSED IN THE AUDIT"));

            _editor.Children.Add(OtherMatters());

            // Adds the SA 265 block, which fills _defs and its badge through RebuildDefs.
            if (Eng.Profile.Has(Mod.Sa265))
                _editor.Children.Add(Sa265());
        }

        // Checked separately from IsFsAudit, so the Form 26 sections depend only on the catalog
        // test.
        if (Catalog.IsForm26(Eng))
        {
            _editor.Children.Add(Matters("Impact of audit qualifications — Part A para 3 / Part B para 3(b)",
                "Only a qualification, adverse remark, disclaimer or emphasis of matter that would vary the income, the loss or the book profit, and that the particulars in Part D do not already carry. Leave this empty and the form answers “No” to the question. State the increase and the decrease and the net effect.",
                Eng.Report.F26Impact, "NATURE OF THE OBSERVATION", "EFFECT ON INCOME, LOSS OR BOOK PROFIT"));

            _editor.Children.Add(Matters("Qualifications on the particulars — paragraph 5",
                "Each qualification against the clause it belongs to, with the type the form asks for: test-check basis applying the principle of materiality / based on management representation / unable to verify / others. Write it as, for example, “Clause 45 — unable to verify”.",
                Eng.Report.F26Qual, "CLAUSE No. (9–53) AND TYPE", "QUALIFICATION / OBSERVATION"));
        }

        // Signed copies come last in every part's editor.
        _editor.Children.Add(SignedCopies());
    }

    /// <summary>
    /// The IFC editor is a note, the IFC card and the signed copy; the checklist answers themselves
    /// are kept elsewhere.
    /// </summary>
    private void BuildIfcEditor()
    {
        _editor.Children.Add(Note(
            "Annexure B is written from the IFC checklist: a control answered \"No\" is a material weakness and makes this opinion adverse, a \"Partial\" is a significant deficiency and qualifies it, and everything else leaves it unmodified. Rewrite either paragraph below and your wording sticks; clear the box to go back to following the answers."));
        _editor.Children.Add(IfcSection());
        _editor.Children.Add(SignedCopies());
    }

    /// <summary>
    /// Coverage is read once, so the warning cards below reflect the answers as they stood when the
    /// editor was built.
    /// </summary>
    private void BuildCaroEditor()
    {
        var (answered, of, exceptions) = CaroAnnexure.Coverage(Eng);
        _editor.Children.Add(Note(
            "Each clause below is reported from its answer on the CARO tab: Compliant prints the favourable report, N/A prints the non-applicability statement the Order requires instead of silence, and Non-Compliant prints your observation — the basis paragraph 4 of the Order asks for. Reword any clause here; clear the box to follow the checklist again."));
        // For example 21 answered of 24 prints "3 of 24 clauses are still unanswered".
        if (answered < of)
            _editor.Children.Add(Ui.Card(Note($"{of - answered} of {of} clauses are still unanswered on the CARO tab. They are drafted below with " +
                "the favourable wording — answer them before the report is signed."), pad: 12));
        // One exception reads "1 clause carries an exception"; two or more read "N clauses carry".
        if (exceptions > 0)
            _editor.Children.Add(Ui.Card(Note($"{exceptions} clause{(exceptions == 1 ? " carries" : "s carry")} an exception. Check that the wording " +
                "states the amount and the basis, as paragraph 4 of the Order requires."), pad: 12));

        // Lines come in document order; a header line becomes a section heading and is skipped,
        // every other line becomes a clause card.
        foreach (var line in CaroAnnexure.Lines(Eng))
        {
            if (line.IsHeader)
            {
                var head = Ui.SectionHead($"({line.Roman}) {line.Title}");
                head.Margin = new System.Windows.Thickness(0, 16, 0, 8);
                _editor.Children.Add(head);
                continue;
            }
            _editor.Children.Add(CaroClause(line));
        }

        _editor.Children.Add(SignedCopies());
    }

    /// <summary>
    /// One CARO clause card: a status stamp, the title and an editable wording box.
    /// </summary>
    private System.Windows.FrameworkElement CaroClause(CaroAnnexure.Line line)
    {
        var status = line.Status.ToUpperInvariant();
        // Any status other than the three named ones, an unanswered clause for instance, gets the
        // "warn" tone.
        var tone = line.Status switch { "Non-Compliant" => "danger", "Compliant" => "success", "N/A" => "muted", _ => "warn" };
        var badge = Ui.Stamp(status, tone, 10);

        var head = new DockPanel();
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        // A line with an empty clause number shows only its title.
        var title = Ui.Text(line.Clause.Length > 0 ? line.Clause + "  " + line.Title : line.Title,
            11.5, bold: true, color: "text");
        title.TextWrapping = TextWrapping.Wrap;
        head.Children.Add(title);

        // The wording is read and written through CaroAnnexure by line.Key, so the reworded text
        // is stored in the engagement rather than in this card.
        var obs = Reg.Text(
            () => CaroAnnexure.TextFor(Eng, line.Key),
            v =>
            {
                CaroAnnexure.SetText(Eng, line.Key, v);
                _session.MarkDirty();
            },
            Locked, multi: true);
        obs.MinHeight = 60;
        obs.ToolTip = "Reword this clause. Clear the box to restore the wording the CARO answer gives.";

        var stack = Ui.VStack(6, head, obs);
        // Edited is read when the card is built; the note appears or goes only when the editor is
        // rebuilt.
        if (line.Edited)
            stack.Children.Add(Ui.Text("Reworded — not the standard wording for this answer.", 10.5, color: "accent2"));

        var card = Ui.Card(stack, pad: 12);
        card.Margin = new System.Windows.Thickness(0, 0, 0, 8);
        return card;
    }

    // ----- the "Report details" block -------------------------------------
    private System.Windows.FrameworkElement Details()
    {
        // Index 0 stands for "follow the file" and is stored as an empty opinion; a stored opinion
        // that is not among OptionsFor is shown as index 0, but stays stored until the selection
        // changes.
        var options = new List<string> { "Follow the file (auto)" };
        options.AddRange(AuditReport.OptionsFor(Eng));
        var opinionBox = Ui.Combo(options,
            options.Contains(Eng.Report.Opinion) ? Eng.Report.Opinion : options[0]);
        opinionBox.IsEnabled = !Locked;
        opinionBox.Width = 220;

        // Declared before RefreshSuggestion so the local function can capture it.
        TextBlock suggestion = Note("");

        var basis = Reg.Text(() => Eng.Report.Basis, v => { Eng.Report.Basis = v; _session.MarkDirty(); }, Locked, multi: true);
        basis.MinHeight = 70;

        // Visible only while AuditReport.IsModified holds; RefreshSuggestion toggles it.
        var basisWrap = new StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };

        // Rewrites the suggestion text and shows or hides the basis box; it runs on opinion and
        // basis changes and once more when the card is finished.
        void RefreshSuggestion()
        {
            var (line, reasons) = AuditReport.Suggest(Eng);
            // For example a suggestion of Qualified with two reasons reads "The file suggests:
            // Qualified. <reason 1> <reason 2>".
            suggestion.Text = reasons.Count > 0
                ? $"The file suggests: {line}. " + string.Join(" ", reasons)
                : $"The file suggests: {line}. Nothing on file calls for a modification.";
            basisWrap.Visibility = AuditReport.IsModified(Eng)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Stores the pick, marks the file dirty, then refreshes the suggestion (the basis box may
        // appear or vanish) and the preview.
        opinionBox.SelectionChanged += (_, _) =>
        {
            // The sentinel compares by value with options[0] and is stored as ""; any other pick
            // is stored as its own text.
            Eng.Report.Opinion = opinionBox.SelectedItem as string == options[0]
                ? "" : (string)opinionBox.SelectedItem!;
            _session.MarkDirty();
            RefreshSuggestion();
            RefreshPaper();
        };
        // The setter given to Reg.Text marks the file dirty; this handler also refreshes the
        // suggestion and the preview on each text change.
        basis.TextChanged += (_, _) =>
        {
            RefreshSuggestion();
            RefreshPaper();
        };

        // The label depends on the report kind: Form 26 Part B, Form 3CB, a trust report, or
        // otherwise the basis for modification.
        basisWrap.Children.Add(Ui.VStack(3,
            L(Eng.Profile.Report == ReportKind.Form3CD
                ? (Catalog.IsForm26(Eng) ? "OBSERVATIONS / COMMENTS / DISCREPANCIES — FORM No. 26, PART B PARA 3(a)" : "OBSERVATIONS / QUALIFICATIONS — FORM 3CB PARA 3(a)")
                : Eng.Profile.Report == ReportKind.Trust
                    ? "OBSERVATIONS / QUALIFICATIONS ON THE ACCOUNTS, AND THE REASONS FOR THEM"
                    : "BASIS FOR MODIFICATION — THE MATTER, ITS EFFECT AND THE AMOUNT"),
            basis));

        // The date is kept as text in Report.Date; the HTML methods below parse it again when they
        // print it.
        var date = Reg.Date(() => Eng.Report.Date, v => { Eng.Report.Date = v; _session.MarkDirty(); }, Locked);
        date.Width = 150;

        // Text field helper: the setter also marks the file dirty, but unlike the Answer combos it
        // does not refresh the preview.
        TextBox Field(Func<string> get, Action<string> set, double w)
        {
            var t = Reg.Text(get, v => { set(v); _session.MarkDirty(); }, Locked);
            t.Width = w;
            return t;
        }

        // Combo for a fixed set of answers in which "" means not answered, e.g. ["", "Yes", "No"]
        // shows [NotAnswered, "Yes", "No"]; picking "No" stores "No", and picking NotAnswered
        // stores "".
        ComboBox Answer(string[] choices, Func<string> get, Action<string> set, double w)
        {
            var items = choices.Select(o => o.Length == 0 ? NotAnswered : o).ToList();
            var current = get();
            // A stored value outside the choices is shown as NotAnswered, but is not overwritten
            // until the user picks something.
            var box = Ui.Combo(items, items.Contains(current) ? current : NotAnswered);
            box.Width = w;
            box.IsEnabled = !Locked;
            box.SelectionChanged += (_, _) =>
            {
                var picked = box.SelectedItem as string ?? NotAnswered;
                set(picked == NotAnswered ? "" : picked);
                _session.MarkDirty();
                RefreshPaper();
            };
            return box;
        }

        // The first label reads PART for Form 26, FORM for other tax reports and OPINION
        // otherwise, over the same opinion combo.
        var when = Ui.VStack(10,
            Ui.HStack(24,
                Ui.VStack(3, L(Eng.IsTax
                    ? (Catalog.IsForm26(Eng) ? "PART" : "FORM")
                    : "OPINION"), opinionBox),
                Ui.VStack(3, L("DATE OF REPORT"), date),
                Ui.VStack(3, L("PLACE"), Field(() => Eng.Report.Place, v => Eng.Report.Place = v, 150))),
            suggestion);

        // Cash-flow exemption — only for statutory and consolidated audits.
        if (Eng.Profile.Report is ReportKind.CompaniesAct)
        {
            // The exemption reason is written at once but does not refresh the preview.
            var cfField = Reg.Text(() => Eng.CashFlowNaReason,
                v => { Eng.CashFlowNaReason = v; _session.MarkDirty(); }, Locked, multi: false);
            cfField.Width = 320;

            // The reason field shows only while the box is ticked.
            var cfWrap = new StackPanel { Visibility = Eng.CashFlowNa
                ? Visibility.Visible : Visibility.Collapsed };
            cfWrap.Children.Add(Ui.VStack(3,
                L("EXEMPTION RELIED ON — e.g. \"Small company under s.2(85)\""), cfField));

            // Stores the flag, shows or hides the reason field to match, and refreshes the preview
            // so the cash-flow wording changes.
            void SetCashFlow(bool on)
            {
                Eng.CashFlowNa = on;
                cfWrap.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                _session.MarkDirty();
                RefreshPaper();
            }

            var cf = new CheckBox
            {
                Content = "No cash flow statement (one person / small / dormant company — s.2(40) proviso)",
                IsChecked = Eng.CashFlowNa,
                IsEnabled = !Locked,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            };
            // Both Checked and Unchecked are handled, since a CheckBox raises one or the other and
            // never a single toggle event.
            cf.Checked += (_, _) => SetCashFlow(true);
            cf.Unchecked += (_, _) => SetCashFlow(false);

            when.Children.Add(Ui.VStack(4, cf, cfWrap));
        }

        // Partner, firm registration number, membership number and UDIN go into the report data
        // through Field and also reach the signature block of the SA 265 letter.
        when.Children.Add(Ui.HStack(20,
            Ui.VStack(3, L("SIGNING PARTNER"), Field(() => Eng.Report.Partner, v => Eng.Report.Partner = v, 180)),
            Ui.VStack(3, L("FIRM REG. NO."), Field(() => Eng.Report.Frn, v => Eng.Report.Frn = v, 110)),
            Ui.VStack(3, L("M. NO."), Field(() => Eng.Report.Mno, v => Eng.Report.Mno = v, 90)),
            Ui.VStack(3, L("UDIN"), Field(() => Eng.Report.Udin, v => Eng.Report.Udin = v, 170))));

        // These three answers are asked only for non-tax Companies Act reports; until they are
        // answered the note says the report prints a stub.
        if (!Eng.IsTax && Eng.Profile.Report == ReportKind.CompaniesAct)
        {
            when.Children.Add(Ui.Rule("border", 14, 10));
            when.Children.Add(Note(
                "These decide what the report may assert. Nothing in the working papers can settle them, so until they are answered the report prints a visible stub in place of the clause."));
            when.Children.Add(Ui.HStack(20,
                Ui.VStack(3, L("COMPANY IS"),
                    Answer(["", "Private", "Public", "Listed"], () => Eng.Report.CompanyClass,
                        v => Eng.Report.CompanyClass = v, 150)),
                Ui.VStack(3, L("RULE 11(g) — AUDIT TRAIL OPERATED ALL YEAR"),
                    Answer(["", "Yes", "No"], () => Eng.Report.AuditTrailOperated,
                        v => Eng.Report.AuditTrailOperated = v, 110)),
                Ui.VStack(3, L("SA 720 — OTHER INFORMATION"),
                    Answer(["", "None", "Nothing", "Report"],
                        () => Eng.Report.OtherInformation,
                        v => Eng.Report.OtherInformation = v, 150))));
            when.Children.Add(Note(
                "Company is: section 197(16) applies to public companies, and SA 701 key audit matters are mandatory for listed entities. · Rule 11(g): \"No\" also inserts the carve-out that section 143(3)(b) requires be read with it. · Other information: \"None\" = the Board's Report was not available at the date of this report (the usual case), \"Nothing\" = obtained and nothing to report, \"Report\" = a material misstatement of it."));

            // The two exception texts sit with the two answers above.
            var trailException = Reg.Text(() => Eng.Report.AuditTrailException,
                v => { Eng.Report.AuditTrailException = v; _session.MarkDirty(); RefreshPaper(); }, Locked, multi: true);
            // The exception text is offered whatever the Rule 11(g) answer; whether it prints is
            // decided when the document is built.
            trailException.MinHeight = 46;
            when.Children.Add(Ui.VStack(3, L("RULE 11(g) EXCEPTION — WHAT WAS WRONG WITH THE AUDIT TRAIL"), trailException));

            var otherText = Reg.Text(() => Eng.Report.OtherInformationText,
                v => { Eng.Report.OtherInformationText = v; _session.MarkDirty(); RefreshPaper(); }, Locked, multi: true);
            otherText.MinHeight = 46;
            when.Children.Add(Ui.VStack(3, L("SA 720 — THE MATERIAL MISSTATEMENT OF THE OTHER INFORMATION"), otherText));

            // The branch-returns statement is asked only for consolidated engagements; Checked and
            // Unchecked each store the value and refresh.
            if (Eng.IsConsol)
            {
                var branch = new CheckBox
                {
                    Content = "Section 143(3)(c): proper returns adequate for our audit were received from branches not visited by us",
                    IsChecked = Eng.Report.BranchReturnsReceived,
                    IsEnabled = !Locked,
                    Margin = new System.Windows.Thickness(0, 6, 0, 0),
                };
                branch.Checked += (_, _) => { Eng.Report.BranchReturnsReceived = true; _session.MarkDirty(); RefreshPaper(); };
                branch.Unchecked += (_, _) => { Eng.Report.BranchReturnsReceived = false; _session.MarkDirty(); RefreshPaper(); };
                when.Children.Add(branch);
            }
        }

        // Added last, so the basis box sits below every other detail; the RefreshSuggestion call
        // after it sets the first suggestion text and the box's visibility.
        when.Children.Add(basisWrap);
        RefreshSuggestion();

        var card = Ui.Card(when, pad: 14);
        card.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>
    /// Going-concern card: a note number and the text that follows "which indicates"; both refresh
    /// the preview on edit.
    /// </summary>
    private System.Windows.FrameworkElement GoingConcern()
    {
        var note = Reg.Text(() => Eng.Report.GcNote, v => { Eng.Report.GcNote = v; _session.MarkDirty(); RefreshPaper(); }, Locked);
        note.Width = 120;
        var text = Reg.Text(() => Eng.Report.GcText, v => { Eng.Report.GcText = v; _session.MarkDirty(); RefreshPaper(); }, Locked, multi: true);
        text.MinHeight = 60;

        var card = Ui.Card(Ui.VStack(8,
            Ui.SectionHead("Material Uncertainty Related to Going Concern — SA 570"),
            Note("This section is in the report because the going-concern tab records a material uncertainty. Name the note it is disclosed in and what that note indicates."),
            Ui.HStack(20, Ui.VStack(3, L("NOTE NO."), note)),
            Ui.VStack(3, L("WHICH INDICATES …"), text)), pad: 14);
        card.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>An editor for a list of report matters, each a note and a text.</summary>
    private System.Windows.FrameworkElement Matters(string heading, string blurb,
        List<ReportMatter> list, string noteLabel, string textLabel)
    {
        // Row container that Rebuild empties and refills from list.
        var rows = new StackPanel();

        // Walks a snapshot of list; each row's closures capture their own matter object, so edits
        // and REMOVE act on that object and not on a row index.
        void Rebuild()
        {
            rows.Children.Clear();
            foreach (var matter in list.ToList())
            {
                var note = Reg.Text(() => matter.Note, v => { matter.Note = v; _session.MarkDirty(); RefreshPaper(); }, Locked);
                note.Width = 200;
                var text = Reg.Text(() => matter.Text, v => { matter.Text = v; _session.MarkDirty(); RefreshPaper(); }, Locked, multi: true);
                text.MinHeight = 60;

                // Removes the matter, marks the file dirty, rebuilds every row and then the
                // preview.
                var remove = Ui.Button("REMOVE", () =>
                {
                    list.Remove(matter);
                    _session.MarkDirty();
                    Rebuild();
                    RefreshPaper();
                }, "GhostButton");
                remove.FontSize = 10;
                remove.IsEnabled = !Locked;

                var top = new DockPanel();
                DockPanel.SetDock(remove, Dock.Right);
                top.Children.Add(remove);
                top.Children.Add(Ui.VStack(3, L(noteLabel), note));

                var row = Ui.Card(Ui.VStack(6, top,
                    Ui.VStack(3, L(textLabel), text)), pad: 12);
                row.Margin = new System.Windows.Thickness(0, 0, 0, 8);
                rows.Children.Add(row);
            }
        }
        // Draws the rows that exist when the card is first built.
        Rebuild();

        // Adds a blank matter at the end; the shown code adds empty matters to the list without
        // filtering them out.
        var add = Ui.Button("+ ADD", () =>
        {
            list.Add(new ReportMatter());
            _session.MarkDirty();
            Rebuild();
            RefreshPaper();
        }, "GhostButton");
        add.IsEnabled = !Locked;

        var card = Ui.Card(Ui.VStack(8,
            Ui.SectionHead(heading),
            Note(blurb),
            Ui.Detach(rows),
            add), pad: 14);
        card.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>
    /// Other Matters card; the note changes with the count of SA 600 components on file.
    /// </summary>
    private System.Windows.FrameworkElement OtherMatters()
    {
        var box = Reg.Text(() => Eng.Report.OtherMatters, v => { Eng.Report.OtherMatters = v; _session.MarkDirty(); RefreshPaper(); }, Locked, multi: true);
        box.MinHeight = 60;

        var card = Ui.Card(Ui.VStack(8,
            Ui.SectionHead("Other Matters — SA 706 / SA 600"),
            Note(Eng.Components.Count > 0
                ? $"The SA 600 register carries {Eng.Components.Count} component(s), so the report already states that their " +
                  "financial statements were audited by other auditors. Type here only to say it differently."
                : "Empty unless the report has something to say about another auditor's work or a prior-period matter. Adding a component on the SA 600 tab writes this paragraph by itself."),
            box), pad: 14);
        card.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>
    /// Signed-copy attachments; the slot key decides where the file is kept, so each part and
    /// report kind keeps its own signed copy.
    /// </summary>
    private System.Windows.FrameworkElement SignedCopies()
    {
        // Tax reports on the main part all share the "fin_tax_3cb" slot, whether they are Form 26
        // or 3CA/3CB, and only the title differs.
        var (slot, title, sub) = _part switch
        {
            Part.Ifc => ("fin_rep_ifc", "SIGNED ANNEXURE B — INTERNAL FINANCIAL CONTROLS", "The s.143(3)(i) report as issued with the main report."),
            Part.Caro => ("fin_rep_caro", "SIGNED ANNEXURE A — CARO 2020", "The CARO 2020 annexure as issued with the main report."),
            _ => Eng.Profile.Report == ReportKind.Form3CD
                ? ("fin_tax_3cb", Catalog.IsForm26(Eng) ? "SIGNED FORM No. 26" : "SIGNED FORM 3CA / 3CB", "The report as issued, signed and with the UDIN generated.")
                : ("fin_rep_main", $"SIGNED {AuditReport.ShortTitle(Eng).ToUpperInvariant()}", "The report as issued, signed and with the UDIN generated."),
        };

        var stack = new StackPanel { Margin = new System.Windows.Thickness(0, 20, 0, 0) };
        stack.Children.Add(Ui.SectionHead("Signed Copies on File"));
        stack.Children.Add(AttachmentPanel.SignedCopy(_session, Eng.Id, slot, title, sub, Locked));

        // The SA 265 letter slot appears only on the main part, and only while the SA 265 module
        // is on.
        if (_part == Part.Main && Eng.Profile.Has(Mod.Sa265))
            stack.Children.Add(AttachmentPanel.SignedCopy(_session, Eng.Id, "fin_rep_sa265",
                "SIGNED SA 265 LETTER",
                "The letter of control deficiencies as sent to those charged with governance.", Locked));
        return stack;
    }

    // =====================================================================
    //  Annexure B — Internal Financial Controls (s.143(3)(i))
    // =====================================================================

    private System.Windows.FrameworkElement IfcSection()
    {
        // Same sentinel scheme as the main opinion: index 0 is stored as an empty IfcOpinion.
        var options = new List<string> { "Follow the IFC answers (auto)" };
        options.AddRange(AuditReport.Opinions);
        var opinionBox = Ui.Combo(options,
            options.Contains(Eng.Report.IfcOpinion) ? Eng.Report.IfcOpinion : options[0]);
        opinionBox.IsEnabled = !Locked;
        opinionBox.Width = 240;
        // Rebuilds the editor, not just the preview, because the stamp, the counts and whether the
        // basis field shows are computed once from the opinion when the card is built.
        opinionBox.SelectionChanged += (_, _) =>
        {
            Eng.Report.IfcOpinion = opinionBox.SelectedItem as string == options[0]
                ? "" : (string)opinionBox.SelectedItem!;
            _session.MarkDirty();
            RebuildEditor();
            RefreshPaper();
        };

        var (generated, reasons) = IfcReport.Suggest(Eng);
        // For example five weaknesses, two of them material, give "2 material weakness(es) · 3
        // significant deficiency(ies)".
        var weaknesses = IfcReport.Weaknesses(Eng);
        var shown = IfcReport.Opinion(Eng);
        // The stamp is green only for "Unmodified"; every other opinion shows in the danger tone.
        var autoLine = Ui.Stamp(shown.ToUpperInvariant(), shown == "Unmodified" ? "success" : "danger", 11);

        var note = Note(
            $"{weaknesses.Count(x => x.Material)} material weakness(es) · {weaknesses.Count - weaknesses.Count(x => x.Material)} " +
            "significant deficiency(ies) recorded on the IFC tab.");

        var body = Ui.VStack(10,
            Ui.HStack(12, Ui.VStack(3, L("OPINION ON INTERNAL FINANCIAL CONTROLS"), opinionBox), autoLine),
            note,
            Note("The IFC checklist points to: " + generated + ". " + string.Join(" ", reasons)));

        // The basis field is shown when there is generated text, stored text, or a modified IFC
        // opinion; otherwise it is left out.
        var generatedBasis = IfcReport.GeneratedWeaknesses(Eng);
        if (generatedBasis.Length > 0 || Eng.Report.IfcWeaknesses.Length > 0
            || IfcReport.IsModified(Eng))
        {
            var wrap = Ui.VStack(3,
                L(IfcReport.BasisHeading(Eng).ToUpperInvariant() + " — THE WEAKNESSES AND THEIR EFFECT"),
                IfcField(() => generatedBasis,
                    () => Eng.Report.IfcWeaknesses,
                    v => Eng.Report.IfcWeaknesses = v));
            body.Children.Add(wrap);
        }

        // The opinion paragraph is always editable, starting from the wording generated from the
        // IFC answers.
        body.Children.Add(Ui.VStack(3,
            L("OPINION PARAGRAPH"),
            IfcField(() => IfcReport.GeneratedOpinion(Eng),
                () => Eng.Report.IfcOpinionText,
                v => Eng.Report.IfcOpinionText = v)));

        var card = Ui.Card(body, pad: 14);
        card.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>A paragraph that is generated until it is typed over.</summary>
    private System.Windows.Controls.TextBox IfcField(Func<string> generated, Func<string> stored, Action<string> store)
    {
        // Shows the stored text when it is not blank, otherwise the generated text; saving text
        // that matches the generated text after trimming stores "", so an untouched paragraph
        // keeps following the answers.
        var field = Reg.Text(
            () => stored().Trim().Length > 0 ? stored() : generated(),
            v =>
            {
                store(v.Trim() == generated().Trim() ? "" : v);
                _session.MarkDirty();
                RefreshPaper();
            }, Locked, multi: true);
        field.MinHeight = 90;
        field.ToolTip = "Rewrite this paragraph. Clear the box to restore the wording generated from the IFC answers.";
        return field;
    }

    // =====================================================================
    //  SA 265 — writing up deficiencies
    // =====================================================================

    private System.Windows.FrameworkElement Sa265()
    {
        // SA 265 block: note, header with counts and add button, then the deficiency grid.
        var block = new StackPanel { Margin = new System.Windows.Thickness(0, 20, 0, 0) };
        block.Children.Add(Ui.SectionHead("Deficiencies in Internal Control — SA 265"));
        block.Children.Add(Note(
            "Collected from the IFC answers, the CARO and Schedule III items marked non-compliant, and the open points still outstanding. " +
            "An IFC \"No\" and a non-compliance start in the letter; a \"Partial\" answer and an open point are candidates until you tick them."));

        var addRow = Ui.Button("+ DEFICIENCY", AddDeficiency, "GhostButton");
        addRow.IsEnabled = !Locked;
        block.Children.Add(Reg.Header(_defBadge, addRow));
        block.Children.Add(Ui.Detach(_defs));
        RebuildDefs();
        return block;
    }

    /// <summary>
    /// Looks the row up again by key so that cell getters read current values rather than the Def
    /// captured when the grid was built; if the key has gone, the captured one is used.
    /// </summary>
    private AuditReport.Def Cur(AuditReport.Def d) =>
        AuditReport.Deficiencies(Eng).FirstOrDefault(x => x.Key == d.Key) ?? d;

    /// <summary>
    /// Applies one field change by key and updates only the counts; the grid is not rebuilt, so the
    /// cells being edited stay in place.
    /// </summary>
    private void Edit(string key, Action<Deficiency> change)
    {
        AuditReport.UpdateDeficiency(Eng, key, change);
        _session.MarkDirty();
        UpdateDefBadge();
    }

    /// <summary>
    /// Removes by key and rebuilds the grid, because the row set has changed.
    /// </summary>
    private void Delete(AuditReport.Def d)
    {
        AuditReport.RemoveDeficiency(Eng, d.Key);
        _session.MarkDirty();
        RebuildDefs();
    }

    /// <summary>
    /// Adds a deficiency with an empty title and redraws so that it shows as a row.
    /// </summary>
    private void AddDeficiency()
    {
        AuditReport.AddDeficiency(Eng, "");
        _session.MarkDirty();
        RebuildDefs();
    }

    /// <summary>
    /// The grid is rebuilt from AuditReport.Deficiencies, which merges the derived candidates with
    /// the ones the user added or edited.
    /// </summary>
    private void RebuildDefs()
    {
        var rows = AuditReport.Deficiencies(Eng);
        _defs.Children.Clear();

        var columns = new List<Reg.Col<AuditReport.Def>>
        {
            Reg.C<AuditReport.Def>("Source", 120, d => Reg.StampCell(Short(d.Source), d.Custom ? "accent2" : "muted")),
            Reg.Flex<AuditReport.Def>("Deficiency", d => Reg.Text(() => Cur(d).Title, v => Edit(d.Key, x => x.Title = v), Locked, multi: true), 1.4),
            Reg.Flex<AuditReport.Def>("Potential effect", d => Reg.Text(() => Cur(d).Effect, v => Edit(d.Key, x => x.Effect = v), Locked, multi: true)),
            Reg.Flex<AuditReport.Def>("Recommendation", d => Reg.Text(() => Cur(d).Recommendation, v => Edit(d.Key, x => x.Recommendation = v), Locked, multi: true)),
            Reg.C<AuditReport.Def>("Significant", 78, d => Reg.Check(() => Cur(d).Significant, v => Edit(d.Key, x => x.Significant = v), Locked)),
            Reg.C<AuditReport.Def>("In", 34, d => Reg.Check(() => Cur(d).Included, v => Edit(d.Key, x => x.Included = v), Locked)),
        };

        // Delete is handed in as the row-removal callback, with the text shown when there are no
        // rows.
        _defs.Children.Add(Reg.Build(rows, columns, Locked, Delete, "Nothing on file points to a deficiency in internal control yet."));
        UpdateDefBadge();
    }

    /// <summary>
    /// Strings of 26 characters or fewer are kept; a 30-character source becomes its first 25
    /// characters plus "…", 26 in all.
    /// </summary>
    private static string Short(string s) => s.Length <= 26 ? s : s[..25] + "…";

    private void UpdateDefBadge()
    {
        var rows = AuditReport.Deficiencies(Eng);
        var included = rows.Count(d => d.Included);
        // Significant counts only rows that are also included, so 5 rows with 3 included, 2 of
        // them significant, read "3 in the letter · 2 significant · 5 candidates".
        var significant = rows.Count(d => d.Included && d.Significant);
        _defBadge.Text = $"{included} in the letter · {significant} significant · {rows.Count} candidates";
    }

    // ----- print + export -----------------------------------------------
    private string PrintTitle => _part switch
    {
        Part.Ifc => "Annexure B — Internal Financial Controls — " + Doc.CompanyName,
        Part.Caro => "Annexure A — CARO 2020 — " + Doc.CompanyName,
        _ => AuditReport.ShortTitle(Eng) + " — " + Doc.CompanyName,
    };

    /// <summary>
    /// Prints the current part after the readiness check; declining the draft prompt prints
    /// nothing.
    /// </summary>
    private void Print()
    {
        if (!ReadyToIssue()) return;
        HtmlPrinter.Print(PrintTitle, Eng.Label, ReportRender.Html(BuildDoc(), Doc, Eng, true), true);
    }

    /// <summary>
    /// Asks before printing or saving while the report is not ready to issue;
    /// the user may go on with it as a draft.
    /// </summary>
    private bool ReadyToIssue()
    {
        // A null reason means the report is ready; otherwise the user is asked, and the prompt
        // defaults to No.
        var holds = AuditReport.NotReadyReason(Eng);
        if (holds is null) return true;
        return System.Windows.MessageBox.Show(
            holds + "\n\nPrint anyway, as a DRAFT?",
            Brand.Title("report not ready"), System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No)
               == System.Windows.MessageBoxResult.Yes;
    }

    /// <summary>
    /// The letter skips ReadyToIssue and is printed only when at least one deficiency is ticked for
    /// it.
    /// </summary>
    private void PrintDeficiencies()
    {
        if (!AuditReport.Deficiencies(Eng).Any(d => d.Included))
        {
            System.Windows.MessageBox.Show("No deficiencies are ticked for the letter.", "SA 265",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        HtmlPrinter.Print("Deficiencies in Internal Control — " + Doc.CompanyName, Eng.Label,
            DeficiencyLetterHtml(Doc, Eng), true);
    }

    /// <summary>
    /// Word export goes through the same readiness prompt; each part's HTML becomes one entry in
    /// the list handed to DocxWriter.SaveAll.
    /// </summary>
    private void SaveDocx()
    {
        if (!ReadyToIssue()) return;
        var label = Doc.CompanyName + " - " + Eng.FinancialYear;
        var parts = new List<(string Title, string Html)>();
        switch (_part)
        {
            case Part.Ifc:
                parts.Add(("Annexure B - Internal Financial Controls - " + label,
                    ReportRender.Html(BuildDoc(), Doc, Eng, true)));
                break;
            case Part.Caro:
                parts.Add(("Annexure A - CARO 2020 - " + label,
                    ReportRender.Html(BuildDoc(), Doc, Eng, true)));
                break;
            default:
                parts.Add((AuditReport.ShortTitle(Eng) + " - " + label,
                    ReportRender.Html(BuildDoc(), Doc, Eng, true)));
                // On the main part the SA 265 letter is added as a second entry when any
                // deficiency is included.
                if (AuditReport.Deficiencies(Eng).Any(d => d.Included))
                    parts.Add(("SA 265 Letter - Deficiencies in Internal Control - " + label,
                        DeficiencyLetterHtml(Doc, Eng)));
                break;
        }
        DocxWriter.SaveAll(parts);
    }

    /// <summary>
    /// Every value from the file passes through this before it is put into the HTML.
    /// </summary>
    private static string E(string s) => HtmlPrinter.Esc(s);

    /// <summary>The Annexure B — Internal Financial Controls report, for printing.</summary>
    public static string IfcReportHtml(ClientDocument doc, Engagement eng) =>
        ReportRender.Html(IfcReport.Document(doc, eng), doc, eng, true);

    /// <summary>The SA 265 letter, ready to print or save.</summary>
    public static string DeficiencyLetterHtml(ClientDocument doc, Engagement eng)
    {
        // Only included deficiencies go into the letter, in the order AuditReport returns them.
        var rows = AuditReport.Deficiencies(eng).Where(d => d.Included).ToList();
        var b = new StringBuilder();

        // Writes one titled table and writes nothing for an empty list; Index() yields zero-based
        // positions, so each table numbers its rows from 1.
        void Table(string title, List<AuditReport.Def> items)
        {
            if (items.Count == 0) return;
            b.Append($"<h2>{E(title)}</h2>");
            b.Append("<table><tr><th>#</th><th style=\"width:40%\">Deficiency</th><th style=\"width:30%\">Potential effect</th><th style=\"width:30%\">Our recommendation</th></tr>");
            foreach (var (n, d) in items.Index())
            {
                b.Append($"<tr><td class=\"num\">{n + 1}</td><td>{E(d.Title)}</td>" +
                          $"<td>{E(d.Effect)}</td><td>{E(d.Recommendation)}</td></tr>");
            }
            b.Append("</table>");
        }

        // A date that does not parse prints as a blank line to fill in; one that parses prints as,
        // for example, "31 March 2024" in the current culture.
        var date = DateTime.TryParse(eng.Report.Date, out var dated) ? dated.ToString("dd MMMM yyyy") : "____________";
        b.Append($"<p>Date: {E(date)}</p>");
        // Address lines are escaped first and then have their newlines turned into <br>, so the
        // escaping cannot undo the breaks; a blank address is left out.
        b.Append($"<p>To,<br>The Board of Directors<br><b>{E(doc.CompanyName)}</b>" +
                  (doc.CompanyAddr.Trim().Length > 0 ? "<br>" + E(doc.CompanyAddr).Replace("\n", "<br>") : "") + "</p>");
        b.Append($"<p><b>Sub: Deficiencies in internal control identified during the audit of the financial statements for the year ended {E(ReportText.YearEnd(eng))}</b></p>");
        b.Append("<p>Dear Sirs / Madam,</p>");
        b.Append("<p>In planning and performing our audit of the financial statements for the year stated above, we considered the internal control relevant to the audit in order to design audit procedures that are appropriate in the circumstances, but not for the purpose of expressing an opinion on the effectiveness of internal control. In the course of that work we identified the deficiencies set out below, which we communicate to you in accordance with SA 265, Communicating Deficiencies in Internal Control to Those Charged with Governance and Management.</p>");
        b.Append("<p>This communication is prepared solely for the purpose set out above and is not intended to be a complete list of all deficiencies that may exist. Our audit was not designed to identify every deficiency in internal control, and accordingly no assurance is expressed on the effectiveness of the Company's internal control.</p>");

        // Significant deficiencies come first; a letter with none of them prints only the "Other
        // Deficiencies" table.
        Table("Significant Deficiencies", rows.Where(r => r.Significant).ToList());
        Table("Other Deficiencies", rows.Where(r => !r.Significant).ToList());

        b.Append("<p>We shall be pleased to discuss the above with you and to assist in implementing the recommendations. We would request that this letter be placed before those charged with governance.</p>");
        b.Append("<p>Yours faithfully,</p>");
        // The signature block is drawn from the same report data as the main report's.
        b.Append(ReportRender.Signature(doc, eng));
        return b.ToString();
    }

    /// <summary>
    /// Short HTML summary of the opinion: chosen or followed, what the file suggests, the date, the
    /// reasons, the basis and the counts of matters.
    /// </summary>
    public static string Html(Engagement eng)
    {
        var (auto, reasons) = AuditReport.Suggest(eng);
        var b = new StringBuilder();
        // The date is printed only when Report.Date is non-empty and parses, as dd-MM-yyyy;
        // otherwise the text says the report is not yet dated.
        b.Append($"<p><b>Opinion: {E(AuditReport.Opinion(eng))}</b>" +
                 $"{(eng.Report.Opinion.Length == 0 ? " (following the file)" : " (set by the auditor)")}. " +
                 $"The file suggests {E(auto)}." +
                 (eng.Report.Date.Length > 0 && DateTime.TryParse(eng.Report.Date, out var d)
                     ? $" Report dated {d:dd-MM-yyyy}." : " Report not yet dated.") + "</p>");
        // Each suggestion reason becomes its own italic paragraph.
        foreach (var r in reasons) b.Append($"<p><i>{E(r)}</i></p>");
        if (eng.Report.Basis.Trim().Length > 0)
            b.Append($"<p><b>{E(AuditReport.BasisHeading(eng))}:</b> {E(eng.Report.Basis)}</p>");
        // The counts line appears only when there is at least one emphasis or key audit matter.
        if (eng.Report.Eom.Count > 0 || eng.Report.Kam.Count > 0)
            b.Append($"<p>{eng.Report.Eom.Count} emphasis of matter paragraph(s) · {eng.Report.Kam.Count} key audit matter(s).</p>");
        return b.ToString();
    }

    /// <summary>The CARO 2020 annexure as a table of clauses.</summary>
    public static string CaroAnnexureHtml(Engagement eng)
    {
        // Same walk over CaroAnnexure.Lines as the editor, but written as a three-column table.
        var b = new StringBuilder();
        b.Append("<table><tr><th style=\"width:20%\">Clause</th><th>Reported</th><th>Answer</th></tr>");
        foreach (var line in CaroAnnexure.Lines(eng))
        {
            if (line.IsHeader)
            {
                // A header line becomes a shaded row spanning all three columns.
                b.Append($"<tr><td colspan=\"3\" style=\"background:#f0f0f0;font-weight:bold\">({E(line.Roman)}) {E(line.Title)}</td></tr>");
                continue;
            }
            // A reworded clause is marked "(reworded)" after its text.
            b.Append($"<tr><td>{E(line.Clause)}</td><td class=\"obs\">{E(line.Text)}{(line.Edited ? " <i>(reworded)</i>" : "")}</td>" +
                     $"<td>{HtmlPrinter.StatusBadge(line.Status)}</td></tr>");
        }
        b.Append("</table>");
        return b.ToString();
    }

    /// <summary>The deficiency table, write-ups included.</summary>
    public static string DeficienciesHtml(Engagement eng)
    {
        // Lists every candidate, included or not, unlike the letter; with no rows it returns a
        // single sentence instead of an empty table.
        var rows = AuditReport.Deficiencies(eng);
        if (rows.Count == 0) return "<p>No deficiencies in internal control were identified.</p>";
        var b = new StringBuilder();
        b.Append("<table><tr><th>Source</th><th style=\"width:34%\">Deficiency</th><th style=\"width:23%\">Potential effect</th><th style=\"width:23%\">Recommendation</th><th>Significant</th><th>In letter</th></tr>");
        foreach (var d in rows)
            b.Append($"<tr><td>{E(d.Source)}</td><td class=\"obs\">{E(d.Title)}</td><td class=\"obs\">{E(d.Effect)}</td>" +
                     $"<td class=\"obs\">{E(d.Recommendation)}</td><td>{HtmlPrinter.StatusBadge(d.Significant ? "Yes" : "N/A")}</td>" +
                     $"<td>{HtmlPrinter.StatusBadge(d.Included ? "Yes" : "N/A")}</td></tr>");
        b.Append("</table>");
        return b.ToString();
    }
}
