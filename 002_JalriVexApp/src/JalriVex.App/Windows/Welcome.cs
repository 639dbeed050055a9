/*
 * Runs a nine-chapter guided tour in its own window, building each chapter's page only when the
 * user moves to it. GoTo is the one place the current chapter changes: it clamps the index,
 * rebuilds the left rail, asks the chapter's Body delegate for its page and updates BACK and NEXT.
 * Three chapters show live tabs from a practice engagement. Host makes that engagement lazily, and
 * OnClosed closes it. Bench and RenderBench share _tab and _benchBox so the embedded pane can
 * redraw in place when a tab button is clicked. FINISH and a confirmed skip both go through Done,
 * which records completion against the licence payload before closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Licensing;
using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Licensing;

namespace JalriVex.App.Windows;

/// <summary>
/// The guided tour: a book of chapters, offered until it has been completed once (and on
/// request), which marks onboarding complete when it finishes or is skipped. A chapter rail
/// runs down the left, a page of prose and small demo plates sits on the right, and
/// SKIP / BACK / NEXT are at the foot.
///
/// Chapters:
///   A WELCOME ........ what the app is, the three things the internet is used for
///   B CLIENT FILE .... why one file is the whole client
///   C ENGAGEMENT ..... a year of one kind, and what each kind brings with it
///   D WORKING PAPERS . the tabs are the audit, in the order it is done
///   E EVIDENCE ....... evidence and sign-off inside the file
///   F THE REPORT ..... report, annexures, archive
///   G TOOLS .......... the document-reading tools
///   H SAFEKEEPING .... backups, the firm library, the seven-year file
///   I YOUR PLAN ...... what the plan includes, and where to start
/// </summary>
public sealed class WelcomeWindow : Window
{
    /// <summary>
    /// Kept as fields because every GoTo changes BACK's visibility and NEXT's caption.
    /// </summary>
    private readonly System.Windows.Controls.Button _back, _next;
    /// <summary>
    /// The window passed to Open, which may be null. The last chapter hands it to App.NewFile.
    /// </summary>
    private readonly HomeWindow _home;
    /// <summary>
    /// Emptied and refilled by BuildRail on every chapter change, so its markers always match _at.
    /// </summary>
    private readonly StackPanel _rail = new StackPanel();
    /// <summary>
    /// Holds the current chapter's page. GoTo swaps its Child each time; the border itself is never
    /// replaced.
    /// </summary>
    private readonly Border _page = new Border();
    /// <summary>
    /// Index into Book of the chapter on screen. GoTo keeps it within 0 to Book.Length - 1.
    /// </summary>
    private int _at;

    /// <summary>
    /// Private, so the window is made through Open.
    /// </summary>
    private WelcomeWindow(HomeWindow home)
    {
        _home = home;
        Title = Brand.Title("guided tour");
        Width = Math.Round(1080.0);
        Height = Math.Round(720.0);
        MinWidth = 860;
        MinHeight = 560;
        SetResourceReference(Control.BackgroundProperty, "C.bg");
        // Fit the work area and centre on screen. Units are WPF DIPs.
        var wa = SystemParameters.WorkArea;
        // Shrinks the 1080 by 720 default to leave 48 DIPs across and 24 down on small screens.
        // For example, a 1366 by 728 work area gives 1080 by 704. MinWidth and MinHeight still win
        // when the work area is smaller than that.
        Width = Math.Min(Width, wa.Width - 48);
        Height = Math.Min(Height, wa.Height - 24);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // No lower-bound check is needed here: GoTo clamps, and BACK is hidden on the first
        // chapter anyway.
        _back = Ui.Button("← BACK", () => GoTo(_at - 1), "GhostButton");
        // Goes through Advance rather than GoTo so that on the last chapter the button finishes
        // the tour instead of staying put.
        _next = Ui.Button("NEXT →", Advance, "PrimaryButton");

        // Docking order matters. The masthead, nav bar and rail are added first, and the scrolling
        // page is added last so it fills whatever space remains.
        var root = new DockPanel { Margin = new Thickness(0) };
        var masthead = Masthead();
        DockPanel.SetDock(masthead, Dock.Top);
        root.Children.Add(masthead);
        var navBar = NavBar();
        DockPanel.SetDock(navBar, Dock.Bottom);
        root.Children.Add(navBar);
        var railBox = new Border { Width = 186, Padding = new Thickness(22, 20, 12, 20),
            BorderThickness = new Thickness(0, 0, 1, 0) };
        railBox.SetResourceReference(Border.BorderBrushProperty, "C.border");
        railBox.Child = _rail;
        DockPanel.SetDock(railBox, Dock.Left);
        root.Children.Add(railBox);
        _page.Padding = new Thickness(30, 22, 30, 22);
        root.Children.Add(Ui.Scroll(_page));
        Content = root;
        // Shows chapter A and draws the rail. This needs _back and _next to exist already, which
        // is why they are created before the layout.
        GoTo(0);
    }

    /// <summary>
    /// True while onboarding is not recorded as completed for the current licence payload. Done is
    /// what records it.
    /// </summary>
    public static bool ShouldOffer() =>
        !Onboarding.Completed(LicenseService.Status.Payload);

    public static void Open(HomeWindow home)
    {
        var w = new WelcomeWindow(home);
        // With an owner the tour stays above the home window. A null home simply opens an unowned
        // window.
        if (home != null) w.Owner = home;
        WindowActivation.Show(w);
    }

    private static FrameworkElement Masthead()
    {
        UIElement logo;
        // A logo that fails to build is logged and replaced by an empty Border, so the masthead
        // still appears.
        try { logo = Ui.LogoPlate(150); } catch (Exception ex) { App.LogError(ex); logo = new Border(); }
        var plate = Ui.Text("A  GUIDED  TOUR", 11, true, "accent");
        plate.HorizontalAlignment = HorizontalAlignment.Center;
        plate.Margin = new Thickness(0, 5, 0, 5);
        var rule = new Border { Height = 2, Margin = new Thickness(0, 12, 0, 0) };
        rule.SetResourceReference(Border.BackgroundProperty, "C.text");
        // Stacks top to bottom: logo, a heavy two-pixel rule, the caption, then a thinner closing
        // rule.
        var head = Ui.VStack(0, logo, rule, plate, Ui.Rule("text"));
        head.Margin = new Thickness(30, 18, 30, 0);
        return head;
    }

    private FrameworkElement NavBar()
    {
        // Goes to Skip, which asks for confirmation before anything is recorded.
        var skip = Ui.Button("SKIP THE TOUR", Skip, "GhostButton");
        skip.ToolTip = "You can reopen it any time from ABOUT ▸ GUIDED TOUR";
        skip.HorizontalAlignment = HorizontalAlignment.Left;
        var right = Ui.HStack(8, _back, _next);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        // SKIP docks left. The BACK/NEXT stack is the last child, so it fills the rest of the bar
        // and is pushed right by its alignment.
        var bar = new DockPanel { Margin = new Thickness(30, 12, 30, 20) };
        DockPanel.SetDock(skip, Dock.Left);
        bar.Children.Add(skip);
        bar.Children.Add(right);
        return Ui.VStack(0, Ui.Rule("border"), bar);
    }

    private void BuildRail()
    {
        _rail.Children.Clear();
        for (int i = 0; i < Book.Length; i++)
        {
            int target = i;                       // capture the value, not the loop variable
            bool current = i == _at, done = i < _at;
            var marker = new TextBlock
            {
                Text = Book[i].Letter,
                FontFamily = Ui.Mono, FontSize = Ui.Fs(12),
                FontWeight = current ? FontWeights.Bold : FontWeights.Normal,
                Width = 20, VerticalAlignment = VerticalAlignment.Center
            };
            marker.SetResourceReference(TextBlock.ForegroundProperty,
                current ? "C.accent" : (done ? "C.text" : "C.muted"));
            var label = Ui.Text(Book[i].Rail, 10.5, current,
                current ? "accent" : (done ? "text" : "muted"));
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextWrapping = TextWrapping.Wrap;
            var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
            DockPanel.SetDock(marker, Dock.Left);
            row.Children.Add(marker);
            row.Children.Add(label);
            var bar = new Border { Width = 2, Margin = new Thickness(0, 0, 10, 0) };
            // On other rows the bar is painted with the background colour rather than removed, so
            // every label keeps the same indent.
            bar.SetResourceReference(Border.BackgroundProperty, current ? "C.accent" : "C.bg");
            var item = new DockPanel { Cursor = Cursors.Hand };
            DockPanel.SetDock(bar, Dock.Left);
            item.Children.Add(bar);
            item.Children.Add(row);
            // The transparent background makes the whole row clickable, including the gaps between
            // letter and label. A null background would only respond over the text.
            var hit = new Border { Child = item, Background = Brushes.Transparent };
            // Lets the user jump to any chapter, forward or back, without passing the ones in
            // between.
            hit.MouseLeftButtonUp += (_, _) => GoTo(target);
            _rail.Children.Add(hit);
        }
    }

    private void GoTo(int index)
    {
        // Clamping turns out-of-range requests into the first or last chapter instead of an index
        // error. For example, -1 from BACK becomes 0, and 9 becomes 8.
        _at = Math.Clamp(index, 0, Book.Length - 1);
        BuildRail();
        var chapter = Book[_at];
        var title = Ui.Display(chapter.Title, 21, true, "text");
        title.TextWrapping = TextWrapping.Wrap;
        title.Margin = new Thickness(0, 0, 0, 4);
        // "CHAPTER A  ·  1 OF 9"
        var kicker = Ui.Text($"CHAPTER {chapter.Letter}  ·  {_at + 1} OF {Book.Length}",
            10, true, "muted");
        UIElement body;
        // A chapter whose body throws is logged and replaced by a short paragraph, so the rail and
        // the buttons keep working.
        try { body = chapter.Body(this); }
        catch (Exception ex) { App.LogError(ex); body = Para("This part of the tour could not be shown. " +
            "Everything it describes still works — carry on to the next chapter."); }
        _page.Child = Ui.VStack(14, kicker, title, body);
        // Hidden rather than Collapsed, so BACK still takes its space and NEXT does not shift
        // sideways on the first chapter.
        _back.Visibility = _at == 0 ? Visibility.Hidden : Visibility.Visible;
        // The FINISH caption on the last chapter matches Advance, which calls Done at that index.
        _next.Content = _at == Book.Length - 1 ? "FINISH" : "NEXT →";
    }

    private void Advance()
    {
        // On the last chapter NEXT ends the tour. Anywhere else it moves one chapter on.
        if (_at == Book.Length - 1) { Done(); return; }
        GoTo(_at + 1);
    }

    /// <summary>
    /// Skipping ends the tour, so confirm first — one stray click shouldn't be enough,
    /// especially on the first launch.
    /// </summary>
    private void Skip()
    {
        // Only OK goes on to Done. Cancel or closing the box leaves the tour open with nothing
        // recorded.
        if (MessageBox.Show(this,
                "Close the tour?\n\nIt is always there under GUIDED TOUR on the home screen, " +
                "and under ABOUT, if you want it later.",
                Brand.Title("guided tour"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        Done();
    }

    /// <summary>Mark the tour done and close it. The practice engagement goes with the
    /// window, in <see cref="OnClosed"/>.</summary>
    private void Done()
    {
        // A failure to record completion is logged but does not stop the close, so ShouldOffer may
        // still offer the tour on a later launch.
        try { Onboarding.MarkCompleted(LicenseService.Status.Payload); } catch (Exception ex) { App.LogError(ex); }
        // Close raises OnClosed, which takes the practice engagement down with the tour.
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Closes the hidden engagement window and the document session that Host made. The fields
        // below are cleared whether or not closing threw.
        try { _host?.Close(); _practice?.Close(); } catch (Exception ex) { App.LogError(ex); }
        _host = null;
        _practice = null;
        // With _benchBox cleared, any later RenderBench call returns immediately.
        _benchBox = null;
        base.OnClosed(e);
    }

    // ---------------- page building --------------------------------------

    private static TextBlock Para(string text)
    {
        // The body-text paragraph used by every chapter: 13 point, wrapped, with a fixed line
        // height so plates and notes line up in rhythm.
        var t = Ui.Text(text, 13, false, "text");
        t.TextWrapping = TextWrapping.Wrap;
        t.LineHeight = Ui.Fs(21);
        return t;
    }

    /// <summary>A labelled monospace plate — the folder tree, the file source list. Fixed
    /// column alignment is load-bearing, so the text is never wrapped.</summary>
    private static FrameworkElement Plate(string monospace, string? caption = null)
    {
        var text = new TextBlock
        {
            Text = monospace, FontFamily = Ui.Mono, FontSize = Ui.Fs(11.5),
            LineHeight = Ui.Fs(18), TextWrapping = TextWrapping.NoWrap
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "C.text");
        UIElement content = text;
        if (caption != null)
        {
            var cap = Ui.Text(caption, 10, true, "muted");
            cap.Margin = new Thickness(0, 10, 0, 0);
            cap.TextWrapping = TextWrapping.Wrap;
            content = Ui.VStack(0, text, cap);
        }
        // The card scrolls only sideways, so a plate wider than the page gets a horizontal
        // scrollbar instead of broken columns. Vertical scrolling is left to the page.
        var card = Ui.Card(new ScrollViewer { Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled }, 14);
        card.Margin = new Thickness(0, 4, 0, 4);
        return card;
    }

    /// <summary>
    /// Builds a demo button with a muted hint beneath it. The action receives the button itself, so
    /// it can, for example, anchor a menu to it.
    /// </summary>
    private FrameworkElement Do(string label, string note, Action<System.Windows.Controls.Button> action)
    {
        // Declared first so the click lambda can capture the variable. The lambda only runs after
        // Ui.Button has returned and btn has been assigned.
        System.Windows.Controls.Button btn = null!;
        btn = Ui.Button(label, () =>
        {
            // Any exception from the action is logged and reported in a warning box instead of
            // escaping the click handler.
            try { action(btn); }
            catch (Exception ex)
            {
                App.LogError(ex);
                MessageBox.Show(this, "That step could not be run:\n\n" + ex.Message,
                    Brand.Title("guided tour"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }, "PrimaryButton");
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        var hint = Ui.Text(note, 11, false, "muted");
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 6, 0, 0);
        var stack = Ui.VStack(0, btn, hint);
        stack.Margin = new Thickness(0, 6, 0, 2);
        return stack;
    }

    // ---------------- a real working set, to demonstrate inside -----------

    private EngagementWindow? _host;
    /// <summary>
    /// The document session behind _host. It is made together with _host and closed with it in
    /// OnClosed.
    /// </summary>
    private JalriVex.App.Services.DocumentSession? _practice;

    /// <summary>The practice engagement these chapters open, made once. Null when none
    /// could be made.</summary>
    private EngagementWindow? Host()
    {
        // Once made, the same engagement serves every chapter, so an edit made in one chapter is
        // still there in the next. If making it fails, _host stays null and the next call tries
        // again.
        if (_host != null) return _host;
        try
        {
            var made = Services.PracticeEngagement.Create();
            // A null result from Create means no practice engagement is available. RenderBench
            // turns that into a warning note.
            if (made == null) return null;
            _practice = new JalriVex.App.Services.DocumentSession(made.Value.Client, "",
                App.Passphrase);
            // Sized and placed over the tour window but never shown here. Only its tab builders
            // are used, through BuildTab.
            _host = new EngagementWindow(_practice, made.Value.Engagement)
            {
                WindowState = WindowState.Normal,
                Left = Left, Top = Top, Width = Width, Height = Height
            };
            // EnsureHandle creates the native window handle without showing the window.
            new System.Windows.Interop.WindowInteropHelper(_host).EnsureHandle();
        }
        catch (Exception ex) { App.LogError(ex); _host = null; }
        return _host;
    }

    /// <summary>
    /// The tab name, or the start of one, that the bench shows. Bench sets it from the chapter, and
    /// the tab buttons set it to a full name.
    /// </summary>
    private string _tab = "";
    /// <summary>
    /// The bench container of the chapter last built. Each Bench call replaces it, so only the
    /// chapter on screen redraws.
    /// </summary>
    private Border? _benchBox;

    /// <summary>
    /// The practice engagement's real tabs, shown inside a chapter. A chapter names the tab
    /// its prose is about, so opening it lands there.
    /// </summary>
    private FrameworkElement Bench(string tab)
    {
        // Bench runs while a chapter body is being built, so moving to another chapter resets the
        // bench to that chapter's own tab.
        _tab = tab;
        _benchBox = new Border { Margin = new Thickness(0, 8, 0, 2) };
        RenderBench();
        return _benchBox;
    }

    /// <summary>
    /// Redraws the whole bench inside _benchBox: heading, tab strip and the chosen tab's content.
    /// </summary>
    private void RenderBench()
    {
        if (_benchBox == null) return;
        var host = Host();
        if (host == null)
        {
            _benchBox.Child = Note("A practice engagement could not be started under this plan. "
                                   + "Everything this chapter describes still applies to your own files.",
                                   "warn");
            return;
        }

        // The engagement's own tab strip.
        var strip = new WrapPanel();
        foreach (var name in host.TabNames)
        {
            // A case-insensitive prefix match, so a chapter can name just the start of a tab. For
            // example, "caro" lights up a tab whose name begins "CARO". Every button whose name
            // shares the prefix is highlighted.
            bool on = name.StartsWith(_tab, StringComparison.OrdinalIgnoreCase);
            // Clicking stores the button's full name and redraws the bench, strip included, so the
            // highlight moves to that tab.
            var tab = Ui.Button(name, () => { _tab = name; RenderBench(); },
                on ? "PrimaryButton" : "GhostButton");
            tab.FontSize = Ui.Fs(9.5);
            tab.Margin = new Thickness(0, 0, 4, 4);
            strip.Children.Add(tab);
        }

        UIElement content;
        // BuildTab receives _tab as stored. A null result is read as a tab this kind of engagement
        // does not have.
        try { content = host.BuildTab(_tab) ?? Para("That tab is not part of this kind of engagement."); }
        catch (Exception ex)
        {
            // A tab that cannot be shown here must not spoil the chapter around it — name it.
            App.LogError(ex);
            content = Para("This tab could not be shown here. It works normally in a client file.");
        }
        // Safe to dereference _practice here because Host sets it before _host, and _host is
        // non-null at this point.
        var heading = Ui.Text(
            _practice!.Doc.CompanyName + "  ·  " + host.Eng.Label + "  ·  practice — nothing here is saved",
            10.5, true, "accent");
        heading.Margin = new Thickness(0, 0, 0, 8);

        // A fixed height keeps the prose below the bench from jumping as tabs of different lengths
        // are picked. The tab scrolls inside it.
        var surface = new Border { Height = Math.Round(360.0) };
        surface.Child = Ui.Scroll(content);
        _benchBox.Child = Ui.Card(Ui.VStack(0, heading, strip, surface), 12);
    }

    /// <summary>
    /// A prose card with a coloured rail on its left, keyed by colour name. It uses accent by
    /// default, and warn or danger for cautions.
    /// </summary>
    private static FrameworkElement Note(string text, string colour = "accent")
    {
        var body = Ui.Text(text, 12, false, "text");
        body.TextWrapping = TextWrapping.Wrap;
        var rail = Ui.Rail(colour);
        var wrap = new DockPanel();
        DockPanel.SetDock(rail, Dock.Left);
        wrap.Children.Add(rail);
        wrap.Children.Add(body);
        var card = Ui.Card(wrap, 12);
        card.Margin = new Thickness(0, 6, 0, 2);
        return card;
    }

    // ---------------- the chapters ----------------------------------------

    private static readonly Chapter[] Book =
    {
        new("A", "WELCOME", "One file per client, and it never leaves this computer", w => Welcome()),
        new("B", "CLIENT FILE", "The client file is the whole of the client", w => ClientFile()),
        new("C", "ENGAGEMENT", "An engagement is one year, of one kind", w => w.EngagementChapter()),
        new("D", "WORKING PAPERS", "The tabs are the audit, in the order you do it", w => w.WorkingPapers()),
        new("E", "EVIDENCE", "Evidence and sign-off live inside the file", w => w.Evidence()),
        new("F", "THE REPORT", "The report is written from the work, not beside it", w => Report()),
        new("G", "TOOLS", "Tools that read a pile of documents for you", w => w.ToolsChapter()),
        new("H", "SAFEKEEPING", "Backups, the firm library, and the seven-year file", w => Safekeeping()),
        new("I", "YOUR PLAN", "What your plan includes, and where to start", w => w.Finish()),
    };

    /// <summary>
    /// Letter is the rail marker and the kicker's chapter letter, Rail is the short rail label,
    /// Title is the page heading, and Body builds the page for the given window.
    /// </summary>
    private sealed record Chapter(string Letter, string Rail, string Title,
        Func<WelcomeWindow, UIElement> Body);

    /// <summary>
    /// Static, because the page is prose, a plate and a note with no live content.
    /// </summary>
    private static UIElement Welcome()
    {
        return Ui.VStack(12,
            Para("Just Audit keeps one encrypted file per client. Everything about that client — " +
                 "every year you audit, every working paper, every document you attach, the report " +
                 "you sign — is inside that one file, and it stays on this computer."),
            Plate("  Meridian Textiles Private Limited.telvonor\n" +
                  "  │\n" +
                  "  ├─ PERMANENT FILE      the papers that outlive any one year\n" +
                  "  │                      incorporation, deed, PAN, board list\n" +
                  "  ├─ ENGAGEMENT  2024-25  ← a year's audit, of one kind\n" +
                  "  │    ├─ planning, materiality, risk\n" +
                  "  │    ├─ checklists, schedules, observations\n" +
                  "  │    ├─ evidence attached to the point it proves\n" +
                  "  │    └─ the auditor's report\n" +
                  "  └─ ENGAGEMENT  2023-24  last year, kept beside it",
                  "One file. Copy it, back it up or email it and the whole audit goes with it."),
            Para("The internet is used for three things only: activating your licence, picking up a " +
                 "renewal, and checking for a new version. Client data is never sent anywhere. The " +
                 "file is encrypted on disk, so a lost laptop is not a lost client."),
            Note("This tour takes about five minutes and makes a practice client you can break " +
                 "without consequence. SKIP THE TOUR closes it — it is always under ABOUT ▸ GUIDED TOUR."));
    }

    private static UIElement ClientFile()
    {
        // The closing note depends on App.ReadOnly. In read-only mode it warns that the panes to
        // come cannot be edited; otherwise it introduces the practice client.
        return Ui.VStack(12,
            Para("A client file is made once and then lived in for years. You give it the company's " +
                 "name and what kind of entity it is — company, LLP, firm, trust, bank branch — and " +
                 "that choice decides which kinds of audit the file will offer you later."),
            Para("Everything you have opened lately is listed on the home screen as a ledger, one " +
                 "hairline row per client, so the register is the first thing you see."),
            App.ReadOnly
                ? Note("Your licence has expired, so the app is open to read and nothing can be " +
                       "changed. The panes in the next chapters are the real tabs and show exactly " +
                       "what is there; they are simply not editable until the licence is renewed.",
                       "danger")
                : Note("From here on, this tour has a practice client of its own running inside it — " +
                       "Meridian Textiles, a fictional company with one audit in it. The panes in the " +
                       "next chapters are the real tabs, not pictures of them: tick a clause, write an " +
                       "observation, raise an open point. Nothing you do is saved anywhere, and it is " +
                       "all gone when you close the tour."));
    }

    /// <summary>
    /// Usually the first chapter to call Bench, so this is normally where Host makes the practice
    /// engagement. A rail jump to D or E makes it there instead.
    /// </summary>
    private UIElement EngagementChapter()
    {
        return Ui.VStack(12,
            Para("Inside a client file you add an engagement for each year and each kind of work: " +
                 "the statutory audit of 2024-25, the tax audit of the same year, last year's audit " +
                 "kept beside them. They do not overwrite each other, and last year's figures are " +
                 "carried forward into this year's comparatives."),
            Plate("  KIND                          WHAT IT BRINGS WITH IT\n" +
                  "  ───────────────────────────   ─────────────────────────────────\n" +
                  "  Statutory Audit               CARO 2020, IFC, Schedule III notes\n" +
                  "  Tax Audit                     the Form 3CD clauses for that year\n" +
                  "  Statutory Audit Non-Corporate LLP / firm / society wording\n" +
                  "  Bank Branch Audit             LFAR and the branch programme\n" +
                  "  Trust Audit                   Form 10B / 10BB annexure\n" +
                  "  Consolidation                 components and their auditors",
                  "The kind you pick decides which tabs appear. Nothing has to be switched on."),
            Para("The year matters too: the clause list, the CARO version and the Schedule III notes " +
                 "are pinned when the engagement is made, so an engagement opened three years from " +
                 "now still shows the law as it stood."),
            Para("Here is the practice engagement. Every button along the top is one of its tabs — " +
                 "this is the strip you would see down the side of the engagement window."),
            Bench("PRE-AUDIT"));
    }

    /// <summary>
    /// Opens the bench on the tab whose name begins "NOTES".
    /// </summary>
    private UIElement WorkingPapers()
    {
        return Ui.VStack(12,
            Para("The work is laid out as tabs, in roughly the order an audit is done — planning, " +
                 "then fieldwork, then completion. You do not have to work in that order, but the " +
                 "order is there when you want to know what is left."),
            Para("This is the working-paper tab itself. Pick a note on the left, write in it, mark " +
                 "its status, and watch the list on the left keep score. Every tab keeps its own " +
                 "status, and the engagement's progress is the sum of them; anything not applicable " +
                 "is marked so rather than left looking undone."),
            Bench("NOTES"),
            Note("Try it: pick a note, set its status, and type an observation. It behaves exactly " +
                 "as it will on a real audit — it simply has nowhere to be saved to.", "accent"));
    }

    /// <summary>
    /// Opens the bench on the tab whose name begins "CARO".
    /// </summary>
    private UIElement Evidence()
    {
        return Ui.VStack(12,
            Para("Evidence is attached to the point it proves, not to a folder. A bank confirmation " +
                 "goes on the bank balance; the board resolution goes on the clause that needs it. " +
                 "The document is copied inside the .telvonor, so the file is complete on its own — " +
                 "nothing breaks when the folder it came from is tidied up."),
            Para("This is the CARO 2020 checklist. Each clause carries what you found, what you " +
                 "concluded, the evidence that proves it, the sign-off chip with your initials and " +
                 "the date, and any open point still owed by the client."),
            Bench("CARO"),
            Note("Nothing is deleted from the record. The file keeps an append-only trail of what was " +
                 "done to it and when, which is what makes it defensible later.", "accent"));
    }

    /// <summary>
    /// Static, because the page is prose and a plate with no live content.
    /// </summary>
    private static UIElement Report()
    {
        return Ui.VStack(12,
            Para("The auditor's report is assembled from the work you have already done: the basis " +
                 "paragraphs follow your conclusions, the CARO annexure is built from the clause " +
                 "answers, and the IFC opinion from the IFC checklist. You edit the wording — but you " +
                 "never retype the findings."),
            Para("Modifications, emphasis-of-matter and other-matter paragraphs are added where they " +
                 "belong, and the report tells you when your conclusions and your opinion have " +
                 "stopped agreeing with each other."),
            Plate("  DRAFT  →  print, or take out as Word\n" +
                  "  ANNEXURE A   CARO 2020, from your clause answers\n" +
                  "  ANNEXURE B   IFC, from the IFC checklist\n" +
                  "  MRL          the management representation letter\n" +
                  "  ENG LETTER   the engagement letter, from the same details",
                  "Everything the client and the file need, out of one place."),
            Para("When the engagement is finished it can be archived: one way, dated, recorded, and " +
                 "no longer editable. That is the point SA 230 and SQC 1 ask for, and it is separate " +
                 "from simply locking a file you might reopen."));
    }

    /// <summary>
    /// The only chapter with a Do button. The button itself is passed to ToolShelf.Menu together
    /// with this window.
    /// </summary>
    private UIElement ToolsChapter()
    {
        return Ui.VStack(12,
            Para("TOOLS reads piles of documents so you do not have to. They run with an audit file " +
                 "open — filing what they find straight into the engagement as a working paper — or " +
                 "on their own, when you just want the answer."),
            Plate("  STATUTORY DUES FROM CHALLANS\n" +
                  "     a year of PF, ESI, PT, TDS, TCS, GST and GSTR-3B challans\n" +
                  "     → what was late and by how many days\n" +
                  "     → what is disallowed under section 36(1)(va)\n" +
                  "     → what CARO clause 3(vii)(a) should say\n" +
                  "     → which months have nothing on file\n\n" +
                  "  FINANCIAL STATEMENTS\n" +
                  "     a trial balance out of Tally, Busy or a spreadsheet\n" +
                  "     → Schedule III statements, grouped and cross-cast",
                  "Both produce an Excel workbook you can keep, and both file into the audit when " +
                  "run from inside one."),
            Do("OPEN TOOLS", "Lists them, exactly as the TOOLS button on the home screen does.",
                b => ToolShelf.Menu(b, this)));
    }

    /// <summary>
    /// Static, because the page is prose, a plate and a note with no live content.
    /// </summary>
    private static UIElement Safekeeping()
    {
        return Ui.VStack(12,
            Para("A client file is the firm's record for seven years, so three separate things look " +
                 "after it."),
            Plate("  BACKUP        finished files copied to OneDrive or Google Drive,\n" +
                  "                by whichever PC holds the library. Off-site, versioned.\n\n" +
                  "  FIRM LIBRARY  every client file kept on one PC and worked on from\n" +
                  "                any desk. Two people can be in one file at once.\n\n" +
                  "  ARCHIVE       an engagement finalised: dated, recorded, and closed\n" +
                  "                to further change. SQC 1 para 83, SA 230 para 15.",
                  "Set the first two up once, from the home screen. Most firms never touch them again."),
            Para("If your licence ever lapses, the app still opens every file you have and reads it " +
                 "in full — you simply cannot change, print or export until it is renewed. Work you " +
                 "have already done is never held hostage."),
            Note("The .telvonor is encrypted, and the app writes a timestamped backup beside a file the " +
                 "first time it upgrades its format. Neither needs anything from you.", "accent"));
    }

    /// <summary>
    /// The closing chapter: what this plan includes (a tick or a dash beside each line), and
    /// where to start, with a button that opens the new-client window.
    /// </summary>
    private UIElement Finish()
    {
        // Entitlements are read once, when the chapter is built. Revisiting the chapter reads them
        // again.
        var e = Entitlements.Current;

        // The table of what this plan unlocks: one ✓/— column beside each line, under a plan header.
        var rows = new[]
        {
            ("Statutory Audit", "stat"), ("Tax Audit", "tax"),
            ("Statutory Audit — Non-Corporate", "noncorp"), ("Statutory Audit — Consolidation", "consol"),
            ("Bank Branch Audit", "bank"), ("Trust Audit", "trust"), ("Ind AS accounting framework", "indas"),
            ("Statutory Dues from Challans tool", "challans"), ("Financial Statements generator", "financials"),
        };
        // An empty tier falls back to "YOUR LICENCE". For example, tier "pro" gives "PRO PLAN".
        string head = e.Tier.Length > 0 ? e.Tier.ToUpperInvariant() + " PLAN" : "YOUR LICENCE";
        var list = new StackPanel();
        foreach (var (name, key) in rows)
        {
            // Each row's key is checked separately. A tick with text colour means included; a dash
            // with muted colour means not.
            bool on = e.Has(key);
            var mark = new TextBlock
            {
                Text = on ? "✓" : "—", FontFamily = Ui.Mono,
                FontSize = Ui.Fs(12), Width = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            mark.SetResourceReference(TextBlock.ForegroundProperty, on ? "C.accent" : "C.muted");
            var label = Ui.Text(name, 12, false, on ? "text" : "muted");
            label.VerticalAlignment = VerticalAlignment.Center;
            var line = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            DockPanel.SetDock(mark, Dock.Left);
            line.Children.Add(mark);
            line.Children.Add(label);
            list.Children.Add(line);
        }

        var stack = Ui.VStack(12);
        stack.Children.Add(Ui.SectionHead(head, "accent"));
        stack.Children.Add(Ui.Card(list, 14));
        // The closing paragraph follows e.Restricted, not the count of ticks shown above it.
        stack.Children.Add(Para(e.Restricted
            ? "The greyed lines are not in your plan. They stay visible and everything you have already done with them stays readable — contact Northbridge Advisory to add them."
            : "Everything is included on this licence."));

        stack.Children.Add(Ui.SectionHead("WHERE TO START", "accent"));
        stack.Children.Add(Para("Make a file for a client whose audit you are about to start, add " +
                                "the engagement for this year, and work down the tabs. ABOUT holds " +
                                "your licence details, WHAT'S NEW and this tour."));
        // Left out in read-only mode. When shown, Done closes the tour and its practice engagement
        // first, then the new-client window opens for the home window, which may be null.
        if (!App.ReadOnly)
            stack.Children.Add(Do("+ MAKE MY FIRST CLIENT FILE",
                "Closes the tour and opens the new-client window.",
                _ => { Done(); App.NewFile(_home); }));
        return stack;
    }
}
