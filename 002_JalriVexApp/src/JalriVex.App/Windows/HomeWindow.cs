/*
 * Builds the launcher window: a header with create and open buttons, a despatch line for mail
 * reminders, a firm-library strip and a local-files strip of cards, a tool shelf, and a footer.
 * RefreshRecents is the central refresh. It first rebuilds the library block through
 * RefreshLibrary, which sets _libTotal and _libShown, and then prunes and filters the local
 * recents and updates the search row and tally from those counts. The search box writes _q, which
 * Hit applies to both lists, and every keystroke reruns RefreshRecents. Window activation and
 * ReminderService.Changed also trigger refreshes, and a background library listing and a one-time
 * network probe call RefreshRecents again when they finish.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Licensing;
using JalriVex.Core.Storage;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;

namespace JalriVex.App.Windows;

public sealed class HomeWindow : Window
{
    // The file register keeps its own scroller, apart from the page flow.
    private readonly StackPanel _register = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Holds the library cards; RefreshLibrary clears and refills it on every refresh, as
    /// RefreshRecents does for _register.
    /// </summary>
    private readonly StackPanel _library = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Both strips are assigned in the constructor because they wrap the panels above;
    /// _libraryStrip is moved into _libraryBlock only when a library is configured.
    /// </summary>
    private readonly FrameworkElement _registerStrip;
    private readonly FrameworkElement _libraryStrip;
    /// <summary>
    /// Rebuilt on every RefreshLibrary: a heading, then a note and offer when no library is
    /// configured, or the card strip when one is.
    /// </summary>
    private readonly StackPanel _libraryBlock = new();
    /// <summary>
    /// Stays empty until RefreshSearch finds enough cards or a live query.
    /// </summary>
    private readonly StackPanel _searchBlock = new();
    /// <summary>
    /// The text switches between YOUR FILES and ON THIS COMPUTER depending on whether a firm
    /// library is configured.
    /// </summary>
    private readonly TextBlock _registerHead = Ui.Text(Spaced("YOUR FILES"), size: 10.5, bold: true, color: "muted");
    /// <summary>
    /// Starts collapsed; RefreshDespatch fills it and shows it only when the reminder summary
    /// reports something.
    /// </summary>
    private readonly Border _despatch = new() { Visibility = Visibility.Collapsed, Cursor = Cursors.Hand };
    private TextBox? _search;
    /// <summary>
    /// The trimmed search text; when it is empty, Hit lets every file through.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// The search row appears once local and library files together number at least 8, or whenever
    /// a query is already typed.
    /// </summary>
    private const int SearchFrom = 8;
    /// <summary>
    /// Every file card has this fixed size, so the horizontal strips line up evenly.
    /// </summary>
    private const double CardW = 300;
    private const double CardH = 176;
    private readonly TextBlock _tally = Ui.Text("", size: 11, color: "muted");
    /// <summary>
    /// Written only by RefreshLibrary after it filters, and reset to zero at the start of each
    /// rebuild. RefreshRecents reads them for the tally and the search threshold, so a library that
    /// is unreachable or still listing counts as zero.
    /// </summary>
    private int _libTotal, _libShown;
    /// <summary>
    /// Set by Probe when exactly one host answers, and cleared once a join succeeds.
    /// </summary>
    private LibraryBeacon.Found? _offer;
    /// <summary>
    /// Makes Probe run at most once for the life of the window.
    /// </summary>
    private bool _probed;
    /// <summary>
    /// True while a background listing runs, so repeated refreshes do not start a second one.
    /// </summary>
    private bool _listing;

    /// <summary>
    /// Tracked letter-spacing. WPF has no such property, so the eyebrows are spaced by hand.
    /// </summary>
    private static string Spaced(string text) =>
        // A word space becomes three spaces so it still reads as a gap between words.
        string.Join(" ", text.ToCharArray()).Replace("    ", "   ");

    public HomeWindow()
    {
        Title = Brand.Title("Northfield Advisory");
        Width = 960;
        Height = 740;
        MinWidth = 640;
        MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "C.bg");

        // The strips must exist before the page is assembled below, because the loop adds
        // _registerStrip and RefreshLibrary later moves _libraryStrip into _libraryBlock.
        _registerStrip = Ui.Strip(_register);
        _libraryStrip = Ui.Strip(_library);

        // In a DockPanel, children docked to the top stack in the order they are added, and the
        // last child fills what is left. The foot is therefore added before the scroller so that
        // the scroller takes the middle.
        var root = new DockPanel { Margin = new Thickness(40, 18, 40, 14) };
        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var rule = Ui.Rule("text");
        rule.Margin = new Thickness(0, 14, 0, 0);
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(rule);
        // Formatted once, when the window is built, in upper case and letter-spaced like the
        // eyebrows.
        var date = Ui.Text(Spaced(DateTime.Now.ToString("dddd, d MMMM yyyy").ToUpperInvariant()),
            size: 9.5, color: "muted");
        date.Margin = new Thickness(1, 7, 0, 0);
        DockPanel.SetDock(date, Dock.Top);
        root.Children.Add(date);

        // The despatch line sits above the file area.
        DockPanel.SetDock(_despatch, Dock.Top);
        root.Children.Add(Ui.Detach(_despatch));
        var foot = Foot();
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);

        // One scroller for the page content; the inner strips only scroll the cards sideways.
        var page = new DockPanel();
        // Search row, library block, register heading and register strip stack downward in this
        // order.
        foreach (UIElement e in new UIElement[] { Ui.Detach(_searchBlock), _libraryBlock, Ui.Detach(_registerHead), Ui.Detach(_registerStrip) })
        {
            DockPanel.SetDock(e, Dock.Top);
            page.Children.Add(e);
        }
        // Added last and undocked, the tool shelf fills the remaining height, which its
        // SizeChanged handler then shares among the tile rows.
        page.Children.Add(ToolShelf());
        _registerHead.Margin = new Thickness(0, 26, 0, 6);
        var scroll = Ui.Scroll(page);
        // The column is pinned to the viewport height so it fills the view when there is little content.
        scroll.ScrollChanged += (_, e) =>
        {
            // The viewport height is only a floor: the page can still grow taller and scroll. When
            // content is short, the shelf stretches to fill the view.
            page.MinHeight = e.ViewportHeight;
        };
        root.Children.Add(scroll);

        Content = root;
        // The first fill of both areas, before the window is shown.
        RefreshRecents();
        RefreshDespatch();
        // Every time the window regains focus, the recents, file existence, library state and
        // reminder summary are read again.
        Activated += (_, _) =>
        {
            RefreshRecents();
            RefreshDespatch();
        };
        // The event is static, so the handler is removed on Closed; otherwise the closed window
        // would stay referenced and keep refreshing.
        ReminderService.Changed += OnRemindersChanged;
        Closed += (_, _) => ReminderService.Changed -= OnRemindersChanged;
    }

    /// <summary>The logo at the left, the new/open buttons at the right, and the read-only banner
    /// when the licence has expired.</summary>
    private FrameworkElement Header()
    {
        var brand = Ui.LogoPlate(232);
        brand.VerticalAlignment = VerticalAlignment.Center;
        brand.HorizontalAlignment = HorizontalAlignment.Left;

        // The new-file button is always built; the lines below only disable it and add a tooltip
        // in read-only mode.
        var newFile = Ui.IconButton("M12,5 V19  M5,12 H19", "NEW CLIENT FILE", () => App.NewFile(this),
            primary: "PrimaryButton", iconSize: 14);
        // The button stays visible but inert, so the user sees that creating is what is missing.
        newFile.IsEnabled = !App.ReadOnly;
        if (App.ReadOnly) newFile.ToolTip = Ui.Tip(
            "The licence has expired — files open to read, but no new file can be created", width: 340);
        var open = Ui.IconButton("M3,6.5 H8 L10,8.5 H21 V18.5 H3 Z  M3,8.5 H6", "OPEN FILE…", () => App.OpenFileViaDialog(this),
            primary: "FlatButton", iconSize: 14);
        // The two header buttons are one strip, centred on the logo's centre line.
        var shelfButtons = Ui.HStack(8, newFile, open);
        shelfButtons.VerticalAlignment = VerticalAlignment.Center;

        var row = new DockPanel();
        // The buttons are docked right before the logo is added, so the logo takes the remaining
        // width on the left.
        DockPanel.SetDock(shelfButtons, Dock.Right);
        row.Children.Add(shelfButtons);
        row.Children.Add(brand);
        // When the licence is valid, the header is just the row; in read-only mode a wrapping
        // danger banner is stacked under it.
        if (!App.ReadOnly) return row;

        var banner = Ui.Text(
            "LICENCE EXPIRED  ·  READ-ONLY  —  everything opens and reads; nothing can be created, changed, printed or exported",
            size: 11, bold: true, color: "danger");
        banner.TextWrapping = TextWrapping.Wrap;
        banner.Margin = new Thickness(0, 10, 0, 0);
        return Ui.VStack(0, row, banner);
    }

    /// <summary>
    /// The tool shelf. Only the covered tools are coloured; the rest are shown dimmed with a note
    /// that they are not in the plan, so the shelf never looks as though a tool has vanished.
    /// </summary>
    private FrameworkElement ToolShelf()
    {
        var host = new ToolHost(null!, null!, Owner: this);
        // Entitlements are read once, when the shelf is built, and decide for each tool whether it
        // is coloured or dimmed.
        var rights = Entitlements.Current;
        var wrap = Ui.Wrap(240);
        wrap.ItemHeight = Ui.Fs(74);
        foreach (var tool in Tools.ToolShelf.For(host))
        {
            var has = rights.Has(tool.Key);
            var key = tool.Key;
            var ink = has ? tool.Ink : "muted";
            var name = Ui.Display(tool.Name, size: 13, bold: true, color: "text");
            name.TextWrapping = TextWrapping.Wrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.MaxHeight = Ui.Fs(38);
            var info = has
                ? tool.Tagline
                : "not in your " + (rights.Tier.Length > 0 ? rights.Tier.ToLowerInvariant() + " " : "") + "plan";
            var tagline = Ui.Text(info, size: 10.5, color: "muted");
            tagline.TextWrapping = TextWrapping.Wrap;
            tagline.Margin = new Thickness(0, 2, 0, 0);
            var lines = Ui.VStack(0, name, tagline);
            lines.VerticalAlignment = VerticalAlignment.Center;
            var panel = new DockPanel();
            var marked = ToolIcons.Mark(tool.Icon, ink, 34);
            marked.Margin = new Thickness(0, 0, 11, 0);
            DockPanel.SetDock(marked, Dock.Left);
            panel.Children.Add(marked);
            panel.Children.Add(lines);
            var card = new Border
            {
                Child = panel,
                Padding = new Thickness(11, 9, 11, 9),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                ToolTip = Ui.Tip($"{tool.Blurb}{Environment.NewLine}{Environment.NewLine}Takes: {tool.Accepts}",
                    width: 340),
            };
            // The click handler is attached to every tool, covered or not; only the hover styling
            // differs.
            card.MouseLeftButtonUp += (_, _) => Tools.ToolShelf.Open(key, this);
            if (has)
            {
                // Covered tools fill with their own ink on hover, and their mark, name and tagline
                // are handed the on_ink colour key. Uncovered tools use the muted highlight
                // instead.
                Ui.HoverFill(card, ink, ink,
                    (marked, Border.BorderBrushProperty, ink, "on_ink"),
                    (name, TextBlock.ForegroundProperty, "text", "on_ink"),
                    (tagline, TextBlock.ForegroundProperty, "muted", "on_ink"));
            }
            else
            {
                Ui.HoverFill(card, "highlight", "muted");
            }
            card.VerticalAlignment = VerticalAlignment.Stretch;
            wrap.Children.Add(Ui.Tile(card, 240));
            card.VerticalAlignment = VerticalAlignment.Stretch;
        }
        var shelfHead = Ui.Text(Spaced("TOOLS"), size: 10.5, bold: true, color: "muted");
        shelfHead.Margin = new Thickness(0, 14, 0, 8);
        var shelfRule = Ui.Rule("border");
        shelfRule.Margin = new Thickness(0, 10, 0, 0);
        // The tile count is captured once the loop is done, for the resize handler below.
        int shelfTiles = wrap.Children.Count;
        wrap.SizeChanged += (_, e) =>
        {
            // Skips the first layout pass, when the size is zero, and avoids dividing by zero rows
            // when there are no tools.
            if (shelfTiles == 0 || e.NewSize.Width <= 0 || e.NewSize.Height <= 0) return;
            // Example: with a width of 720 and an item width of 240, there are 3 tiles per row; 7
            // tiles then need 3 rows, and a height of 330 gives 110 per row.
            int perRow = Math.Max(1, (int)Math.Round(e.NewSize.Width / wrap.ItemWidth));
            int rows = (int)Math.Ceiling(shelfTiles / (double)perRow);
            // Each row's height is kept between the Fs-scaled 74 and 120, so tiles neither squash
            // nor balloon.
            var h = Math.Clamp(e.NewSize.Height / rows, Ui.Fs(74), Ui.Fs(120));
            // Changing ItemHeight lays the wrap out again, so sub-pixel differences are ignored to
            // keep the layout from looping.
            if (Math.Abs(wrap.ItemHeight - h) > 0.5) wrap.ItemHeight = h;
        };
        var shelf = new DockPanel();
        DockPanel.SetDock(shelfRule, Dock.Top);
        shelf.Children.Add(shelfRule);
        DockPanel.SetDock(shelfHead, Dock.Top);
        shelf.Children.Add(shelfHead);
        shelf.Children.Add(wrap);
        return shelf;
    }

    /// <summary>One footer: the links at the left, the version and the theme combo at the right.</summary>
    private FrameworkElement Foot()
    {
        // The combo lists every theme key and starts on the current theme.
        var theme = Ui.Combo(ThemeManager.Themes.Keys, ThemeManager.Current);
        theme.Width = 138;
        theme.FontSize = Ui.Fs(10.5);
        theme.VerticalAlignment = VerticalAlignment.Center;
        theme.SelectionChanged += (_, _) =>
        {
            // Only a real change of theme is applied, so picking the theme already in use does
            // nothing.
            if (theme.SelectedItem is string chosen && chosen != ThemeManager.Current)
                App.SwitchTheme(chosen);
        };
        var a = typeof(App).Assembly.GetName().Version!;
        // All four version parts are shown, e.g. v2.3.0.117.
        var version = Ui.Text($"v{a.Major}.{a.Minor}.{a.Build}.{a.Revision}", size: 10, color: "muted");
        version.FontFamily = Ui.Mono;
        version.VerticalAlignment = VerticalAlignment.Center;
        var portals = Ui.HStack(0,
            Link("Firm dashboard", "Every client file in a folder: progress, open points and the next statutory date",
                () => Services.WindowActivation.Show(new DashboardWindow { Owner = this })),
            Dot(),
            Link(FirmLibrary.IsConfigured ? "Network sharing" : "Set up network sharing",
                "Keep every client file on one PC and work on them from any desk", () =>
                    { Dialogs.LibraryDialog.Show(this); RefreshRecents(); }),
            Dot(),
            Link("About", "Version, licence and the guided tour", () => Dialogs.AboutDialog.Show(this)));
        portals.VerticalAlignment = VerticalAlignment.Center;

        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        var utility = Ui.HStack(12, version, theme);
        utility.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(utility, Dock.Right);
        footer.Children.Add(utility);
        footer.Children.Add(portals);
        var rule = Ui.Rule("border");
        // The border rule sits above the whole footer row.
        return Ui.VStack(0, rule, footer);
    }

    /// <summary>
    /// A text link: the click runs go on mouse release, and the text is underlined only while the
    /// pointer is over it.
    /// </summary>
    private static FrameworkElement Link(string text, string tip, Action go)
    {
        var l = Ui.Display(text, size: 11.5, color: "accent");
        l.Cursor = Cursors.Hand;
        l.ToolTip = Ui.Tip(tip, width: 340);
        l.VerticalAlignment = VerticalAlignment.Center;
        l.MouseLeftButtonUp += (_, _) => go();
        l.MouseEnter += (_, _) => l.TextDecorations = TextDecorations.Underline;
        l.MouseLeave += (_, _) => l.TextDecorations = null;
        return l;
    }

    /// <summary>The middot between two footer links.</summary>
    private static FrameworkElement Dot()
    {
        // The spaces on each side give the separator its width between the links.
        var d = (FrameworkElement)Ui.Text("   ·   ", size: 11, color: "muted");
        d.VerticalAlignment = VerticalAlignment.Center;
        return d;
    }

    // ── Despatch, on the launcher ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// <see cref="ReminderService.Changed"/> may be raised off the UI thread, so marshal.
    /// </summary>
    private void OnRemindersChanged() => Dispatcher.Invoke(RefreshDespatch);

    /// <summary>
    /// Builds the despatch line from a fresh reminder summary. If the summary fails, the error is
    /// logged and the line is left as it was.
    /// </summary>
    private void RefreshDespatch()
    {
        DespatchSummary s;
        try { s = ReminderService.Summary(); }
        catch (Exception ex) { App.LogError(ex); return; }
        // With nothing to report, the line is hidden rather than emptied.
        if (!s.Anything) { _despatch.Visibility = Visibility.Collapsed; return; }
        var facts = new List<string>();
        if (s.Held > 0)
            facts.Add($"{s.Held} held{(s.GoesAt is { } g ? $", going out at {g:HH:mm}" : "")}");
        if (s.Stuck > 0) facts.Add($"{s.Stuck} cannot be sent");
        if (s.SkippedToday > 0) facts.Add($"{s.SkippedToday} passed over");
        var mark = Ui.Text("DESPATCH", size: 10, bold: true, color: "accent2");
        mark.VerticalAlignment = VerticalAlignment.Center;
        var summary = Ui.Text(string.Join("  ·  ", facts) + "   ›", size: 11.5, color: "text");
        summary.VerticalAlignment = VerticalAlignment.Center;
        // The content is rebuilt on every refresh; the border itself stays where it is in the
        // layout.
        _despatch.Child = Ui.HStack(12, mark, summary);
        _despatch.Padding = new Thickness(0, 10, 0, 10);
        _despatch.BorderThickness = new Thickness(0, 0, 0, 1);
        _despatch.SetResourceReference(Border.BorderBrushProperty, "C.border");
        _despatch.ToolTip = Ui.Tip("Mail reminders — open the despatch desk", width: 340);
        // Reattach each time so a repeated refresh never doubles the handler.
        _despatch.MouseLeftButtonUp -= OpenDespatch;
        _despatch.MouseLeftButtonUp += OpenDespatch;
        _despatch.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A named method rather than a lambda, so the -= in RefreshDespatch removes exactly the
    /// delegate added before.
    /// </summary>
    private void OpenDespatch(object sender, MouseButtonEventArgs e) =>
        Tools.ToolShelf.Open("remind", this);

    // ── Firm library ──────────────────────────────────────────────────────────────────────────────

    private void RefreshLibrary()
    {
        // Everything is cleared and both counts reset first, so every early return below leaves a
        // consistent, zero-counted library.
        _libraryBlock.Children.Clear();
        _library.Children.Clear();
        _libTotal = _libShown = 0;
        if (!FirmLibrary.IsConfigured)
        {
            _registerHead.Text = Spaced("YOUR FILES");
            // A folder that is remembered but not configured is reported in the note below as
            // unreachable, in the danger colour.
            var stranded = FirmLibrary.IsRemembered;
            // With no remembered folder and no offer there is nothing to show, so the block hides
            // and only a probe is started.
            if (!stranded && _offer is null)
            {
                _libraryBlock.Visibility = Visibility.Collapsed;
                // Probe is async void and returns at its first await. If it later finds a library,
                // it sets _offer and calls RefreshRecents, which comes back here and shows the
                // offer.
                Probe();
                return;
            }
            _libraryBlock.Visibility = Visibility.Visible;
            _libraryBlock.Children.Add(Head(Spaced("FIRM LIBRARY"), first: true));
            if (stranded)
                _libraryBlock.Children.Add(Note(
                    "Cannot reach " + FirmLibrary.Folder + " just now. The PC that keeps the files may be switched off, " +
                    "or its name may not be resolving on this network. Your own files are below and are untouched.",
                    "danger"));
            if (_offer is { } offer)
                _libraryBlock.Children.Add(Offer(offer, stranded));
            // Called on this path too; after the first run _probed makes it return at once.
            Probe();
            return;
        }

        _libraryBlock.Visibility = Visibility.Visible;
        _registerHead.Text = Spaced("ON THIS COMPUTER");
        var firm = FirmLibrary.FirmName;
        var add = Ui.Button("+ ADD A FILE…", AddToLibrary, "GhostButton");
        add.FontSize = Ui.Fs(10);
        // An empty firm name falls back to the heading FIRM LIBRARY.
        _libraryBlock.Children.Add(Head(Spaced(firm.Length > 0 ? firm.ToUpperInvariant() : "FIRM LIBRARY"), add, first: true));
        _libraryBlock.Children.Add(Ui.Detach(_libraryStrip));
        // The first listing of a network folder can be slow, so it is read off the UI thread.
        if (!FirmLibrary.IsListingWarm)
        {
            _library.Children.Add(Note("Reading the firm library…"));
            // If a listing is already running, only the placeholder is shown; its continuation
            // will refresh again.
            if (_listing) return;
            _listing = true;
            // The result of this listing is discarded. The continuation reruns RefreshRecents,
            // which lists again on the UI thread.
            Task.Run(() =>
            {
                try { FirmLibrary.List(); }
                catch (Exception ex) { App.LogError(ex); }
            }).ContinueWith(_ =>
            {
                // The continuation runs on the UI context, so _listing and the cards are touched
                // only on the UI thread. Because List's exceptions are caught inside the task, the
                // continuation runs whether or not the listing failed.
                _listing = false;
                RefreshRecents();
            }, TaskScheduler.FromCurrentSynchronizationContext());
            return;
        }
        List<FirmLibrary.Entry> all;
        // A failed listing leaves a danger note in the strip, and both counts stay at zero.
        try { all = FirmLibrary.List(); }
        catch (Exception ex)
        {
            _library.Children.Add(Note("Cannot reach the firm library: " + ex.Message, "danger"));
            return;
        }
        if (all.Count == 0)
        {
            _library.Children.Add(Note("No files in the library yet — use + ADD A FILE… to put one in."));
            return;
        }
        var shown = all.Where(f => Hit(f.Company, f.Path)).ToList();
        // The counts are set only here, after filtering, so the tally counts the library only when
        // it actually listed.
        _libTotal = all.Count;
        _libShown = shown.Count;
        if (shown.Count == 0)
        {
            _library.Children.Add(Icons.EmptyState($"Nothing here matches “{_q}”.", 150));
            return;
        }
        foreach (var entry in shown)
        {
            // Uses each user's name, or the device when the name is empty, with duplicates
            // removed; the same person on two devices is shown once.
            var users = entry.InUseBy.Select(x => x.Who.Length > 0 ? x.Who : x.Device).Distinct().ToList();
            var path = entry.Path;
            var healthy = entry.State == FirmLibrary.Health.Ok;
            // The stamp follows this priority: in use, then unconverted, then any other non-Ok
            // state, then none. An unconverted file is not Ok, so it also gets danger ink.
            var stamp = users.Count > 0 ? "OPEN NOW · " + string.Join(", ", users)
                : entry.State == FirmLibrary.Health.Unconverted ? "OPEN ONCE TO FINISH ADDING IT"
                : healthy ? "" : "WILL NOT OPEN — CHECK THIS FILE";
            var ink = users.Count > 0 ? "accent" : healthy ? "muted" : "danger";
            // Cards that are not Ok pass -1 engagements and an empty label, so only the stamp and
            // the file facts show. An empty company falls back to the file name.
            _library.Children.Add(FileCard(
                entry.Company.Length > 0 ? entry.Company : Path.GetFileNameWithoutExtension(entry.Path),
                entry.Path, healthy ? entry.Engagements : -1,
                engLine: healthy ? Latest(entry.Names) : "", stamp: stamp, ink: ink, stamped: users.Count > 0 || !healthy,
                () => App.OpenFile(path, this)));
        }
    }

    private async void Probe()
    {
        // No probe runs in read-only mode, and only one runs per window.
        if (_probed || App.ReadOnly) return;
        _probed = true;
        List<LibraryBeacon.Found> found;
        // Network discovery waits two seconds; any failure is logged and no offer is made.
        try { found = await LibraryBeacon.DiscoverAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) { App.LogError(ex); return; }
        // Only a single answer with the library marker is offered: two hosts answering means asking would be a guess.
        if (found.Count != 1 || !found[0].HasMarker) return;
        // A host sharing the folder that is already remembered is not offered again; paths are
        // compared without regard to case.
        if (string.Equals(found[0].Library, FirmLibrary.Folder, StringComparison.OrdinalIgnoreCase)) return;
        _offer = found[0];
        // Rebuilds the view so that RefreshLibrary can show the new offer.
        RefreshRecents();
    }

    private FrameworkElement Offer(LibraryBeacon.Found found, bool stranded)
    {
        // A host that sends an empty firm name is described generically.
        var firm = found.Firm.Length > 0 ? found.Firm : "A firm library";
        // The offer is cleared only when JoinFound reports success; otherwise it stays up so the
        // user can try again.
        var join = Ui.Button(stranded ? "RECONNECT" : "USE THIS LIBRARY",
            () => { if (Dialogs.LibraryDialog.JoinFound(this, found)) { _offer = null; RefreshRecents(); } },
            "GhostButton");
        join.FontSize = Ui.Fs(10);
        var words = Note(
            $"{firm} is shared on this network by {found.Host} ({found.Library}). " +
            $"Nothing has been connected — check the path is the one you expect first.");
        return Ui.VStack(4, words, Ui.HStack(8, join));
    }

    private void RefreshRecents()
    {
        // The library goes first because the search threshold and the tally below depend on
        // _libTotal and _libShown.
        RefreshLibrary();
        _register.Children.Clear();
        // This removes entries from the preferences list itself, so a file that has been moved or
        // deleted drops out of the recents, not just out of this view.
        App.Prefs.Recents.RemoveAll(r => !System.IO.File.Exists(r.Path));
        // A file in the library is shown once, there, and not again in this computer's list.
        var mine = App.Prefs.Recents.Where(r => !FirmLibrary.Contains(r.Path)).ToList();
        // Receives the unfiltered local count, so the search row does not vanish as a query
        // narrows the list.
        RefreshSearch(mine.Count);
        if (mine.Count == 0)
        {
            // With no local files, the tally counts the library alone.
            Tally(_libShown, _libTotal);
            _register.Children.Add(Icons.EmptyState(FirmLibrary.IsConfigured
                ? "Nothing kept on this computer — every file you have opened is in the firm library."
                : "No files yet. Create one, or open a .telvonor you already have.", 190));
            return;
        }
        var visible = mine.Where(r => Hit(r.Company, r.Path)).ToList();
        // Example: 5 local files with 2 matching, and a library of 10 with 3 matching, gives "5 of
        // 15".
        Tally(visible.Count + _libShown, mine.Count + _libTotal);
        if (visible.Count == 0)
        {
            _register.Children.Add(Icons.EmptyState($"Nothing here matches “{_q}”.", 150));
            return;
        }
        foreach (var r in visible)
        {
            var path = r.Path;
            _register.Children.Add(FileCard(r.Company, r.Path, r.EngagementCount,
                engLine: Latest(r.Engagements), stamp: "", ink: "muted", stamped: false,
                () => App.OpenFile(path, this)));
        }
    }

    /// <summary>
    /// 1 gives "1 engagement"; 0 or 2 give "0 engagements" and "2 engagements".
    /// </summary>
    private static string Count(int n) => $"{n} engagement{(n == 1 ? "" : "s")}";

    /// <summary>
    /// The newest engagement label, with a count of the others when there is more than one.
    /// </summary>
    private static string Latest(IReadOnlyList<string> labels)
    {
        // A null or empty list gives an empty line, which Meta then collapses.
        if (labels is not { Count: > 0 }) return "";
        var newest = labels[^1].Replace("  •  ", " · ");
        // The last label is taken as the newest; three labels give "newest   +2".
        return labels.Count == 1 ? newest : $"{newest}   +{labels.Count - 1}";
    }

    /// <summary>The file's last save and its size.</summary>
    private static string Stat(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "";
            // Example: 1,572,864 bytes is 1.5 MB and shows as "1.5 MB"; 300 bytes is 0 KB by
            // integer division, raised to "1 KB".
            var mb = info.Length / 1024d / 1024d;
            return info.LastWriteTime.ToString("d MMM yyyy") + "   "
                + (mb >= 1 ? $"{mb:0.#} MB" : $"{Math.Max(1, info.Length / 1024)} KB");
        }
        catch (Exception) { return ""; }
    }

    private static TextBlock Meta(string text, string ink, double size = 10)
    {
        var t = Ui.Text(text, size: size, color: ink);
        t.FontFamily = Ui.Mono;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        // An empty line is collapsed so the card's stack reserves no space for it.
        if (text.Length == 0) t.Visibility = Visibility.Collapsed;
        return t;
    }

    /// <summary>
    /// "1 of 3" when a filter is narrowing the list, so you can see the search worked;
    /// the plain total the rest of the time.
    /// </summary>
    private void Tally(int shown, int total) =>
        _tally.Text = total == 0 ? "" : shown == total ? $"{total} file{(total == 1 ? "" : "s")}" : $"{shown} of {total}";

    /// <summary>Whether a file matches the search: by client name or by file name.</summary>
    private bool Hit(string company, string path) =>
        _q.Length == 0
        || company.Contains(_q, StringComparison.OrdinalIgnoreCase)
        || Path.GetFileName(path).Contains(_q, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Built once there are enough cards to be worth finding, and from then on left in place:
    /// tearing the box down on a keystroke would lose the caret of whoever is typing.
    /// </summary>
    private void RefreshSearch(int mine)
    {
        // Below the threshold and with no query, the box is torn down. With a query typed, it
        // stays even when the count falls, so the user can still clear it.
        if (mine + _libTotal < SearchFrom && _q.Length == 0)
        {
            _searchBlock.Children.Clear();
            _search = null;
            return;
        }
        // Once built, the box is never rebuilt here; the keystroke handler relies on this to keep
        // the caret.
        if (_search is not null) return;
        _search = Ui.Input(_q, fill: false);
        _search.MinWidth = 280;
        _search.ToolTip = Ui.Tip("Filter by client name or file name", width: 340);
        // The empty field names what it is for; the hint sits in the grid, clear of the magnifier.
        var hint = Ui.Text("Search clients", size: 12, color: "muted");
        hint.Margin = new Thickness(33, 0, 0, 0); hint.VerticalAlignment = VerticalAlignment.Center;
        hint.IsHitTestVisible = false;
        // Each keystroke updates _q and reruns RefreshRecents. RefreshSearch then sees _search set
        // and returns, so the typing box survives.
        _search.TextChanged += (_, _) =>
        {
            hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Trimming means a query of only spaces counts as empty and matches every file.
            _q = _search.Text.Trim();
            RefreshRecents();
        };
        hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The left padding and the hint's 33 margin keep text and hint clear of the magnifier
        // drawn at the left.
        _search.Padding = new Thickness(26, 0, 0, 0);
        var magnifier = Icons.Glyph("M6.5,10.5 A4,4 0 1 0 14.5,10.5 A4,4 0 1 0 6.5,10.5  M13.4,13.4 L17.4,17.4",
            inkKey: "muted", size: 15);
        magnifier.HorizontalAlignment = HorizontalAlignment.Left;
        magnifier.Margin = new Thickness(9, 0, 0, 0);
        // The magnifier and the hint ignore the mouse, so clicks on them reach the text box
        // underneath.
        magnifier.IsHitTestVisible = false;
        // The tally sits at the right of the search row.
        var left = new Grid();
        // All three share one grid cell; later children draw on top of the box.
        left.Children.Add(_search);
        left.Children.Add(hint);
        left.Children.Add(magnifier);
        _tally.FontFamily = Ui.Mono;
        _tally.VerticalAlignment = VerticalAlignment.Center;
        _tally.Margin = new Thickness(14, 0, 2, 0);
        var searchRow = new DockPanel();
        // The tally is one shared element, placed right of the search field and reused each time
        // the row is built.
        DockPanel.SetDock(Ui.Detach(_tally), Dock.Right);
        searchRow.Children.Add(_tally);
        searchRow.Children.Add(left);

        _searchBlock.Children.Clear();
        _searchBlock.Margin = new Thickness(0, 18, 0, 0);
        _searchBlock.Children.Add(searchRow);
    }

    private static FrameworkElement Head(string title, Button? action = null, bool first = false)
    {
        // The first heading in a block sits 22 above its content; any other sits 26.
        var row = new DockPanel { Margin = new Thickness(0, first ? 22 : 26, 0, 6) };
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            // An optional action is docked right before the title is added, so the title takes the
            // rest of the width and trims with an ellipsis.
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        var t = Ui.Text(title, size: 10.5, bold: true, color: "muted");
        t.VerticalAlignment = VerticalAlignment.Center;
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(t);
        return row;
    }

    private static TextBlock Note(string text, string colour = "muted")
    {
        // A wrapping note, muted unless a colour key such as danger is passed.
        var n = Ui.Text(text, size: 12, color: colour);
        n.Margin = new Thickness(0, 10, 0, 2);
        n.TextWrapping = TextWrapping.Wrap;
        return n;
    }

    /// <summary>
    /// The file card: a sheet glyph with an optional stamp, the title in the display face, and
    /// the engagement, latest label and file facts under a hairline rule. The path is the tooltip.
    /// </summary>
    private static FrameworkElement FileCard(string title, string path, int engagements, string engLine, string stamp, string ink, bool stamped, Action open)
    {
        var sheet = Icons.Glyph("M5,3.5 H19 V20.5 H5 Z  M8.4,3.5 V20.5  M11.4,8.5 H16  M11.4,12 H16  M11.4,15.5 H14",
            stamped ? ink : "accent", size: 20);
        sheet.HorizontalAlignment = HorizontalAlignment.Left;
        sheet.VerticalAlignment = VerticalAlignment.Center;
        var label = new DockPanel();
        DockPanel.SetDock(sheet, Dock.Left);
        label.Children.Add(sheet);
        // The badge appears only when the card is stamped and the stamp has text.
        if (stamped && stamp.Length > 0)
        {
            var badge = Ui.Stamp(stamp, ink, 8.5);
            badge.HorizontalAlignment = HorizontalAlignment.Right;
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.Margin = new Thickness(8, 0, 0, 0);
            label.Children.Add(badge);
        }
        // An empty title falls back to the file name without its extension.
        var heading = Ui.Display(title.Length > 0 ? title : Path.GetFileNameWithoutExtension(path),
            size: 15.5, bold: true, color: "text");
        heading.TextWrapping = TextWrapping.Wrap;
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.MaxHeight = Ui.Fs(44);
        heading.Margin = new Thickness(0, 8, 0, 6);
        var hairline = Ui.Rule("border");
        hairline.Margin = new Thickness(0, 0, 0, 7);
        // A file that could not be read reports -1 engagements, and then the count is left out.
        var used = new[]
        {
            Meta(engagements < 0 ? "" : Count(engagements), ink: "text", size: 10.5),
            Meta(engLine, ink: "muted"),
            Meta(Stat(path), ink: "muted", size: 9.5),
        };
        var stack = Ui.VStack(3, used);
        stack.Margin = new Thickness(0, 0, 0, 0);
        var tail = Ui.VStack(0, hairline, stack);
        // The facts block is docked to the bottom so that it sits at the card's foot whatever the
        // title's height.
        tail.VerticalAlignment = VerticalAlignment.Bottom;
        var body = new DockPanel();
        DockPanel.SetDock(label, Dock.Top);
        body.Children.Add(label);
        DockPanel.SetDock(tail, Dock.Bottom);
        body.Children.Add(tail);
        // The title is added last so it takes the middle rather than the whole height.
        heading.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(heading);
        var paper = new Border
        {
            Child = body,
            Width = CardW, Height = CardH,
            Padding = new Thickness(15, 13, 15, 13),
            Margin = new Thickness(0, 4, 12, 10),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            ToolTip = Ui.Tip(title + Environment.NewLine + path, width: 340),
            Effect = new DropShadowEffect
            {
                BlurRadius = 9, ShadowDepth = 1.5, Opacity = 0.13,
                Color = Color.FromRgb(0x2B, 0x25, 0x1A),
            },
        };
        // Resource references rather than fixed brushes, so the card follows a theme switch.
        paper.SetResourceReference(Border.BackgroundProperty, "C.panel");
        paper.SetResourceReference(Border.BorderBrushProperty, "C.border");
        paper.MouseLeftButtonUp += (_, _) => open();
        paper.MouseEnter += (_, _) =>
        {
            paper.SetResourceReference(Border.BackgroundProperty, "C.highlight");
            // On hover the border takes the stamp's ink for stamped cards and the accent
            // otherwise, by building the resource key from "C." and the ink name.
            paper.SetResourceReference(Border.BorderBrushProperty, "C." + (stamped ? ink : "accent"));
        };
        paper.MouseLeave += (_, _) =>
        {
            // Leaving the card restores the same resting keys it started with.
            paper.SetResourceReference(Border.BackgroundProperty, "C.panel");
            paper.SetResourceReference(Border.BorderBrushProperty, "C.border");
        };
        return paper;
    }

    // ── Actions ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Copy a file that lives on this machine into the firm library, then offer to remove the
    /// local copy.
    /// </summary>
    private void AddToLibrary()
    {
        // In read-only mode the action stops here, before any dialog opens.
        if (App.BlockedReadOnly("Adding a file to the library", this)) { return; }
        var open = new Microsoft.Win32.OpenFileDialog { Filter = "Client files (*.telvonor)|*.telvonor" };
        if (open.ShowDialog() != true) return;
        // The copy keeps the file's own name inside the library folder.
        var dest = Path.Combine(FirmLibrary.Folder, Path.GetFileName(open.FileName));
        // An existing library file is never overwritten; the user must rename or remove it first.
        if (File.Exists(dest))
        {
            MessageBox.Show("A file of that name is already in the library.", "Just Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A file this process holds open is still being written to, so it is not copied.
        if (App.IsOpen(open.FileName))
        {
            MessageBox.Show(
                "Close the file first, then add it to the library — a file that is open is still being written to.",
                "Just Audit", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // The file is opened with a passphrase supplied through App.Unlock and saved anew into
            // the library, not copied byte for byte.
            var doc = App.Unlock(p => TelvonorStore.Open(open.FileName, p), out _);
            TelvonorStore.Save(dest, doc, App.Passphrase, true);
            // The source is closed after the save and before the optional delete below, so the
            // local file is no longer held.
            doc.CloseSource();

            if (MessageBox.Show(
                    $"{Path.GetFileName(open.FileName)} is now in the firm library.{Environment.NewLine}{Environment.NewLine}" +
                    "Remove the copy left on this PC? Keeping it risks two people working on two different copies.",
                    "Just Audit", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                File.Delete(open.FileName);
            // The refresh lists the new library file, and FirmLibrary.Contains then keeps it out
            // of the local strip if a local copy remains.
            RefreshRecents();
        }
        catch (Exception ex)
        {
            // Any failure while opening, saving or deleting ends here with the exception's
            // message.
            MessageBox.Show("Could not add the file: " + ex.Message, "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
