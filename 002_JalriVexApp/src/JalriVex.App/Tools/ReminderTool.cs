/*
 * Builds the WPF pane for client mail reminders: a four-tab strip (despatch, clients, templates,
 * sent log) over one scrolling content area, plus modal dialogs for clients, the firm's own asks,
 * the firm's block and the mail account. Reads go through ReminderService.Load into the _book
 * snapshot. Register changes go through ReminderService.Update lambdas that receive the stored
 * book rather than _book, and each is followed by Reload and Show so the visible view is rebuilt
 * from a fresh snapshot. Show discards and rebuilds the current view every time, so filters and
 * selections live only in fields. Build also subscribes to ReminderService.Changed so outside
 * changes redraw the pane, and drops that subscription when the root unloads.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using JalriVex.App.Services;
using JalriVex.App.Tabs;
using JalriVex.Core;
using JalriVex.Core.Reminders;

namespace JalriVex.App.Tools;

/// <summary>Mail reminders: the firm's client register, the despatch board, the outbox's hold-back window, and the
/// sent log. Built around <see cref="ReminderService"/>; this class owns staff's screens and shapes nothing on disk.</summary>
public sealed class ReminderTool
{
    /// <summary>
    /// Supplies the fallback dialog owner when the pane is not yet inside a window.
    /// </summary>
    private readonly ToolHost _host;
    /// <summary>
    /// The single container every view is drawn into; Show clears it and adds the new view, and
    /// OnChanged uses its Dispatcher to reach the UI thread.
    /// </summary>
    private readonly StackPanel _content = new();
    /// <summary>
    /// Key of the tab being shown, re-used whenever a change forces a redraw; any key other than
    /// "clients", "templates" or "log" draws the despatch view.
    /// </summary>
    private string _view = "despatch";
    /// <summary>
    /// Tab key to its outer Border, filled once by Strip so Show can restyle every tab on each
    /// switch.
    /// </summary>
    private readonly Dictionary<string, Border> _tabs = new();

    /// <summary>
    /// Snapshot of the register from the last Reload. Edits are never made to it directly; it is
    /// replaced wholesale after each Update.
    /// </summary>
    private ReminderBook _book = new();
    /// <summary>
    /// Client-name search text, kept here so it survives the Clients view being rebuilt.
    /// </summary>
    private string _clientFilter = "";
    /// <summary>
    /// Id of the client whose sheet is open; an empty or stale id makes Select fall back to the
    /// first client.
    /// </summary>
    private string _selectedClient = "";
    /// <summary>
    /// Either a shipped template key or "ask:" followed by a FirmAsk id; TemplateEditor tells the
    /// two apart by that prefix.
    /// </summary>
    private string _selectedTemplate = ReminderTemplates.All[0].Key;
    /// <summary>
    /// Sent-log filters, written back by the log's Fill so they persist across redraws; "Every
    /// outcome" means no outcome filter.
    /// </summary>
    private string _logClient = "";
    private string _logOutcome = "Every outcome";

    /// <summary>
    /// Only the host is stored here; nothing is loaded until Build runs.
    /// </summary>
    public ReminderTool(ToolHost host) => _host = host;

    /// <summary>Dialogs anchor on the window that actually hosts this pane, falling back to the host's owner.</summary>
    private Window Owner => Window.GetWindow(_content) ?? _host.Owner;

    /// <summary>
    /// Lays out a DockPanel whose header, rule, status line and tab strip all dock to the top,
    /// leaving the scrolled content area as the last child to fill the rest.
    /// </summary>
    public FrameworkElement Build()
    {
        // The status line built below reads the client count, so the snapshot must be loaded
        // first.
        Reload();
        var root = new DockPanel { Margin = new Thickness(0) };
        var header = new DockPanel { Margin = new Thickness(24, 16, 24, 0) };
        var actions = Ui.HStack(6,
            Ui.Button("MAIL ACCOUNT…", AccountDialog, "GhostButton"),
            Ui.Button("CHECK NOW", () => { ReminderService.Tick(true); Reload(); Show(_view); }, "GhostButton"));
        actions.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        var title = Ui.Display("Client Reminder Mailer", 19, bold: true);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var rule = Ui.Rule("input_border", 10, 0);
        rule.Margin = new Thickness(24, 10, 24, 0);
        DockPanel.SetDock(rule, Dock.Top);
        root.Children.Add(rule);
        // The status text is computed once here; Show rebuilds only _content, so this line does
        // not change when the view is redrawn.
        var status = Ui.Text(StatusLine(), 11, color: "muted");
        status.Margin = new Thickness(24, 6, 24, 8);
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(status);
        var strip = Strip();
        DockPanel.SetDock(strip, Dock.Top);
        root.Children.Add(strip);
        _content.Margin = new Thickness(24, 16, 24, 20);
        // Added last and undocked, so the DockPanel gives the scroll viewer all the remaining
        // space.
        root.Children.Add(Ui.Scroll(_content));
        // Draws whichever view _view holds; on a first build that is the despatch view.
        Show(_view);
        // ReminderService.Changed is a static event and would keep this tool alive, so it is
        // removed again when the root leaves the visual tree.
        ReminderService.Changed += OnChanged;
        root.Unloaded += (_, _) => ReminderService.Changed -= OnChanged;
        return root;
    }

    /// <summary>
    /// Redraws the current view from a fresh snapshot whenever the service reports a change.
    /// </summary>
    private void OnChanged()
    {
        // Controls may only be touched on their owning thread, so a call arriving from another
        // thread re-runs this method synchronously through the dispatcher and then stops.
        if (!_content.Dispatcher.CheckAccess()) { _content.Dispatcher.Invoke(OnChanged); return; }
        Reload();
        Show(_view);
    }

    /// <summary>
    /// Replaces the whole snapshot; views built earlier still hold references into the old book
    /// until Show rebuilds them.
    /// </summary>
    private void Reload() => _book = ReminderService.Load();

    /// <summary>
    /// Joins three facts with middle dots: client count, where the register is kept (shared or this
    /// PC), and which address mail goes from or that no mailbox is set.
    /// </summary>
    private string StatusLine()
    {
        string where = ReminderService.Shared
            ? "the firm library, so every desk sees one register"
            : "this PC only — set up network sharing and every desk will share one register";
        string mail = ReminderService.AccountConfigured
            ? "sending from " + App.Prefs.MailFrom
            : "no mailbox set up yet — nothing can go out";
        return $"{_book.Clients.Count} clients on the register  ·  kept in {where}  ·  {mail}";
    }

    /// <summary>
    /// Each tab is an outer Border whose top border shows the accent when selected, wrapping an
    /// inner Border whose background and text colour Show swaps.
    /// </summary>
    private FrameworkElement Strip()
    {
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
        foreach (var (key, label) in new[] { ("despatch", "DESPATCH"), ("clients", "CLIENTS"), ("templates", "TEMPLATES"), ("log", "SENT LOG") })
        {
            var text = Ui.Text(label, 11, bold: true, color: "text");
            text.VerticalAlignment = VerticalAlignment.Center;
            var box = new Border { Child = text, Padding = new Thickness(13, 7, 13, 8) };
            var tab = new Border
            {
                Child = box, BorderThickness = new Thickness(0, 2.5, 0, 0),
                Margin = new Thickness(0, 0, 2, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent,
            };
            string k = key;
            // A click only switches the view; Show does the restyling.
            tab.MouseLeftButtonUp += (_, _) => Show(k);
            _tabs[key] = tab;
            tabs.Children.Add(tab);
        }
        // The tabs sit in the same grid cell as a one-pixel bottom line, which draws the base rule
        // the tabs rest on.
        var grid = new Grid { Margin = new Thickness(24, 0, 24, 0) };
        var base_ = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
        base_.SetResourceReference(Border.BackgroundProperty, "C.input_border");
        grid.Children.Add(base_);
        grid.Children.Add(tabs);
        return grid;
    }

    /// <summary>
    /// Restyles every tab, then replaces the content with a freshly built view.
    /// </summary>
    private void Show(string view)
    {
        _view = view;
        foreach (var (key, tab) in _tabs)
        {
            bool sel = key == view;
            // Resource references rather than fixed brushes are used below, so the tab colours
            // follow a theme change without a redraw.
            tab.BorderBrush = sel ? Ui.B("accent") : Brushes.Transparent;
            // These casts rely on the nesting built in Strip: tab.Child is the padded Border and
            // its Child is the TextBlock.
            var box = (Border)tab.Child;
            box.SetResourceReference(Border.BackgroundProperty, sel ? "C.tab_sel_bg" : "C.bg");
            ((TextBlock)box.Child).SetResourceReference(TextBlock.ForegroundProperty, sel ? "C.text" : "C.tab_fg");
        }
        _content.Children.Clear();
        // Unknown keys fall through to Despatch, so a bad view key never leaves the content empty.
        _content.Children.Add(view switch
        {
            "clients" => Clients(),
            "templates" => Templates(),
            "log" => Log(),
            _ => Despatch(),
        });
    }

    // ==================================================================== DESPATCH

    private FrameworkElement Despatch()
    {
        // Stacks, in order: warnings, held mail, a "not going out" grid, today's sends, the next
        // fortnight, and two fixed notices.
        var col = new StackPanel();
        // With no clients there is nothing to plan, so only the empty-register card is shown.
        if (_book.Clients.Count == 0) { col.Children.Add(Empty()); return col; }
        if (!_book.Firm.Complete) col.Children.Add(NeedFirm());
        if (!ReminderService.AccountConfigured) col.Children.Add(NeedAccount());

        // Works out every reminder from the register as of now; the result supplies NoAddress and
        // Coming below.
        ReminderPlan plan = ReminderRun.Plan(_book, DateTime.Now, respectHolding: false);

        col.Children.Add(Head("Holding — these go out on their own", "accent2"));
        // Held mail is listed soonest first by its SendAt time.
        if (_book.Outbox.Count == 0)
            col.Children.Add(Note("Nothing is waiting to go. The next check runs within half an hour of the app being open."));
        else foreach (var item in _book.Outbox.OrderBy(o => o.SendAt))
            col.Children.Add(HeldCard(item));

        var tiles = new List<FrameworkElement>();
        // Grouped by client id so a client with several due items gets one tile listing all of
        // them, joined by semicolons.
        foreach (var g in plan.NoAddress.GroupBy(i => i.Client.Id))
        {
            var c = g.First().Client;
            tiles.Add(Card("bad", c.Name, "No address on file",
                string.Join("; ", g.Select(i => i.Line)) + ". This client is not counted as sent and not counted as skipped — it simply cannot go.",
                ("ADD AN ADDRESS", () => { _selectedClient = c.Id; Show("clients"); })));
        }
        // One tile for each client with reminders switched off, using the recorded reason when one
        // exists.
        foreach (var c in _book.Clients.Where(c => !c.On))
            tiles.Add(Card("na", c.Name, "Reminders off", c.OffReason.Length > 0 ? c.OffReason : "Switched off; still on the register, simply not mailed."));
        var today = DateTime.Now.Date;
        // Parked or Failed entries from the last seven days, newest first and at most six, each
        // become a tile.
        foreach (var l in _book.Log.Where(l => l.Outcome is "Parked" or "Failed")
            .Where(l => l.At.Date >= today.AddDays(-7)).OrderByDescending(l => l.At).Take(6))
            tiles.Add(Card("bad", l.ClientName, l.Outcome, l.Detail.Length > 0 ? l.Detail : "The server refused it."));
        // Skipped entries from the last fourteen days are rolled into one tile. With six, four
        // names are listed and the text ends "…and 2 more"; the count itself picks "reminder" or
        // "reminders".
        var passed = _book.Log.Where(l => l.Outcome == "Skipped" && l.At.Date >= today.AddDays(-14))
            .OrderByDescending(l => l.At).ToList();
        if (passed.Count > 0)
            tiles.Add(Card("hold", $"{passed.Count} reminder{(passed.Count == 1 ? "" : "s")} passed over",
                "The app was shut",
                string.Join("\n", passed.Take(4).Select(l => l.ClientName + " — " + l.Covered)) +
                (passed.Count > 4 ? $"\n…and {passed.Count - 4} more, all in the log." : "") +
                "\nThe due date had already gone by the time the app was next opened."));
        // The "Not going out" heading appears only when at least one tile was built.
        if (tiles.Count > 0)
        {
            col.Children.Add(Head("Not going out", "accent"));
            var grid = Ui.Wrap(400);
            foreach (var t in tiles) grid.Children.Add(Ui.Tile(t, 400));
            col.Children.Add(grid);
        }

        // The pattern reads as Outcome being "Sent" or "Cancelled", combined with the date test,
        // so stopped mail shows beside sent mail for today.
        var sent = _book.Log.Where(l => l.At.Date == today && l.Outcome is "Sent" or "Cancelled")
            .OrderByDescending(l => l.At).ToList();
        col.Children.Add(Head("Sent today", "accent"));
        col.Children.Add(Reg.Build(sent, new List<Reg.Col<ReminderLogEntry>>
        {
            Reg.C<ReminderLogEntry>("Time", 60, l => Mono(l.At.ToString("HH:mm"))),
            Reg.Flex<ReminderLogEntry>("Client", l => Ui.Text(l.ClientName), 2),
            Reg.Flex<ReminderLogEntry>("What it covered", l => Ui.Text(l.Covered, 11.5, color: "muted"), 3),
            Reg.C<ReminderLogEntry>("", 90, l => Stamp(l.Outcome)),
        }, fill: true, empty: "Nothing has gone out today."));

        col.Children.Add(Head("Coming up — the next fortnight", "accent"));
        // Only items whose send day falls within fourteen days are kept. Items sharing send day,
        // template, title and due date collapse into one row with a client count; for example,
        // three clients sharing one monthly due date give one row with Count 3.
        var coming = plan.Coming
            .Where(i => i.RemindOn <= today.AddDays(14))
            .GroupBy(i => (Day: i.RemindOn, i.TemplateKey, i.Title, Due: i.When.Due))
            .Select(g => new ComingRow(g.Key.Day, g.Key.Title, g.Key.Due, g.Count()))
            .OrderBy(r => r.Goes).ThenBy(r => r.Due).ToList();
        col.Children.Add(Reg.Build(coming, new List<Reg.Col<ComingRow>>
        {
            Reg.C<ComingRow>("Goes", 78, r => Mono(r.Goes.ToString("dd MMM"))),
            Reg.Flex<ComingRow>("Reminder", r => Ui.Text(r.Title), 3),
            Reg.C<ComingRow>("Due date", 110, r => Mono(r.Due.ToString("dd MMM yyyy"))),
            Reg.C<ComingRow>("Clients", 64, r => Mono(r.Count.ToString())),
        }, fill: true, empty: "Nothing falls due in the next fortnight."));

        // A fixed notice placed under both lists, in the same wording the template editor shows
        // under every mail.
        var caveat = Ui.WarningRail(
            "These are the ordinary due dates. Extensions notified by the CBDT, the MCA or the GST Council are not " +
            "reflected here, and a date falling on a Sunday or a holiday is shown as it stands.  Nothing is sent for " +
            "AOC-4, MGT-7, ADT-1 or CSR-2: every one of those runs from the date of the annual general meeting " +
            "actually held, which this register does not hold.", "accent2");
        caveat.Margin = new Thickness(0, 16, 0, 0);
        col.Children.Add(caveat);
        // A second fixed notice stating that reminders are worked out only while the app is
        // running.
        var closed = Ui.Text(
            "Nothing runs while the app is closed. If nobody opens it for a week, that week's reminders go late — " +
            "or, where the due date has passed, not at all.", 11, bold: true, color: "muted");
        closed.Margin = new Thickness(0, 10, 0, 0);
        col.Children.Add(closed);
        return col;
    }

    /// <summary>
    /// Draws one held mail: client and coverage on the left, and on the right the countdown with
    /// OPEN, SEND NOW and CANCEL.
    /// </summary>
    private FrameworkElement HeldCard(OutboxItem item)
    {
        var col = new StackPanel();
        col.Children.Add(Ui.Text(item.ClientName, 13, bold: true));
        col.Children.Add(Ui.Text($"{item.CoveredLabel} — {item.To.Count} " +
            $"address{(item.To.Count == 1 ? "" : "es")}", 11.5, color: "muted"));
        // SendAt is compared with UtcNow and converted with ToLocalTime for display, so it is held
        // in UTC. The ceiling turns 90 seconds left into 2 minutes; zero or less reads "going
        // now".
        int mins = (int)Math.Ceiling((item.SendAt - DateTime.UtcNow).TotalMinutes);
        var when = Ui.Text((mins > 0 ? $"goes at {item.SendAt.ToLocalTime():HH:mm} — {mins} minute{(mins == 1 ? "" : "s")}" : "going now").ToUpperInvariant(),
            10.5, bold: true, color: "status_ip");
        var row = Ui.HStack(6,
            Ui.Button("OPEN", () => MailSheet(item), "FlatButton"),
            Ui.Button("SEND NOW", () => SendNow(item), "PrimaryButton"),
            Ui.Button("CANCEL", () => CancelMail(item), "GhostButton"));
        // Shrinks all three buttons to the card's size.
        foreach (var b in row.Children.OfType<Button>()) { b.FontSize = Ui.Fs(10); b.Padding = new Thickness(9, 3, 9, 3); }
        ((Button)row.Children[2]).SetResourceReference(Control.ForegroundProperty, "C.danger");
        var card = new DockPanel();
        var actions = Ui.VStack(4, when, row);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        DockPanel.SetDock(actions, Dock.Right);
        card.Children.Add(actions);
        card.Children.Add(col);
        var border = Ui.Card(card, 12);
        // With status colour on, the card's content is moved into a DockPanel behind a left rail;
        // an element can have only one parent, so it goes through Ui.Detach before being re-added.
        if (Brand.StatusColour)
        {
            var rail = Ui.Rail("status_ip", 12);
            var holder = new DockPanel();
            DockPanel.SetDock(rail, Dock.Left);
            holder.Children.Add(rail);
            holder.Children.Add(Ui.Detach(card));
            border.Child = holder;
        }
        border.Margin = new Thickness(0, 0, 0, 8);
        return border;
    }

    /// <summary>
    /// Opens the held mail for editing. Every way out of the dialog leads to a reload and redraw of
    /// the current view.
    /// </summary>
    private void MailSheet(OutboxItem item)
    {
        var subject = Ui.Input(item.Subject);
        var body = Ui.Input(item.Body, multi: true);
        // Monospaced and tall so the mail can be checked line by line before it goes.
        body.MinHeight = 300;
        body.FontFamily = Ui.Mono;
        body.FontSize = Ui.Fs(11.5);
        var dlg = new Window();
        var row = Ui.HStack(8,
            Ui.Button("CANCEL THIS MAIL", () => { dlg.DialogResult = false; CancelMail(item); }, "GhostButton"),
            Ui.Button("KEEP HOLDING", () => { Save(item, subject.Text, body.Text); dlg.DialogResult = true; }, "FlatButton"),
            Ui.Button("SEND IT NOW", () => { Save(item, subject.Text, body.Text); dlg.DialogResult = true; SendNow(With(item, subject.Text, body.Text)); }, "PrimaryButton"));
        row.HorizontalAlignment = HorizontalAlignment.Right;
        ((Button)row.Children[0]).SetResourceReference(Control.ForegroundProperty, "C.danger");
        Ui.MakeDialogShell(dlg, "Held mail — " + item.ClientName, Ui.VStack(10,
            Ui.Display(item.ClientName, 17, bold: true),
            Ui.Text($"To:  {string.Join("  ·  ", item.To)}", 11.5, color: "muted"),
            Ui.SectionHead("Subject", "accent"), subject,
            Ui.SectionHead("Body", "accent"),
            Ui.Text("Edit it and the edited text is what goes — and what the log keeps.", 11, color: "muted"),
            body,
            Ui.WarningRail($"Covers {item.CoveredLabel}. Sent once: these cannot go to this client again, from " +
                "this PC or any other.", "accent2"),
            row), 720);
        dlg.Owner = Owner;
        dlg.ShowDialog();
        Reload();
        Show(_view);
    }

    /// <summary>
    /// Changes the item in place and returns the same object, so the caller's item carries the new
    /// text afterwards.
    /// </summary>
    private static OutboxItem With(OutboxItem item, string subject, string body)
    {
        item.Subject = subject;
        item.Body = body;
        return item;
    }

    /// <summary>
    /// Looks the item up by id in the stored book; if it has already been sent or cancelled it is
    /// gone, and nothing is written.
    /// </summary>
    private static void Save(OutboxItem item, string subject, string body)
        => ReminderService.Update(b =>
        {
            var o = b.Outbox.FirstOrDefault(o => o.Id == item.Id);
            if (o is null) return;
            o.Subject = subject;
            o.Body = body;
        });

    /// <summary>
    /// Sends one held mail at once with the client record from the current snapshot. Failure is
    /// reported but not rethrown, and the pane redraws either way.
    /// </summary>
    private void SendNow(OutboxItem item)
    {
        // Guard may open the firm block dialog; if it still ends incomplete, nothing is sent.
        if (!Guard()) return;
        try { ReminderService.SendNow(item, _book.Client(item.ClientId)); }
        catch (Exception x) { MessageBox.Show(Owner, "The mail server refused it:\n\n" + x.Message + "\n\nIt is still holding, and nothing has been recorded as sent.", "Client Reminder Mailer", MessageBoxButton.OK, MessageBoxImage.Warning); }
        Reload();
        Show(_view);
    }

    /// <summary>
    /// Stops a held mail, recording the staff member's initials and the typed reason through
    /// ReminderService.Cancel.
    /// </summary>
    private void CancelMail(OutboxItem item)
    {
        var why = Ask("Stop this mail", $"Why is {item.ClientName}'s reminder being stopped?\n\n" +
            "This is recorded in the log, with your initials — a mail that was stopped is as much a fact as one that went. It will not be composed again.", "");
        // Ask returns null only when the dialog is cancelled; an empty reason still stops the
        // mail.
        if (why is null) return;
        ReminderService.Cancel(item, App.Prefs.Initials, why);
        Reload();
        Show(_view);
    }

    /// <summary>Sending is where a mistake is read by somebody else. Nothing goes until there is a mailbox and a block;
    /// both of those are staff's to set, and this is where we ask rather than silently holding.</summary>
    private bool Guard()
    {
        // Refusals are checked in order: read-only mode, then a missing mailbox, then an
        // incomplete firm block.
        if (App.BlockedReadOnly("Sending reminders", Owner)) return false;
        if (!ReminderService.AccountConfigured)
        {
            MessageBox.Show(Owner, "No mailbox is set up on this PC yet. Use MAIL ACCOUNT… first.", "Client Reminder Mailer", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // Rather than refusing outright, this opens the firm dialog. FirmDialog reloads _book, so
        // the check afterwards sees the saved block and lets the send continue if it is now
        // complete.
        if (!_book.Firm.Complete) { FirmDialog(); return _book.Firm.Complete; }
        return true;
    }

    // ==================================================================== CLIENTS

    private FrameworkElement Clients()
    {
        var search = Ui.Input(_clientFilter);
        search.Width = 200;
        var listHolder = new StackPanel();
        var sheetHolder = new StackPanel();
        // Rebuilds the list from _clientFilter: a blank filter shows everyone, otherwise a
        // case-insensitive name match, always sorted by name.
        void Fill()
        {
            listHolder.Children.Clear();
            var shown = _book.Clients.Where(c => _clientFilter.Length == 0 ||
                c.Name.Contains(_clientFilter, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Name).ToList();
            listHolder.Children.Add(Reg.Build(shown, new List<Reg.Col<ReminderClient>>
            {
                Reg.Flex<ReminderClient>("Client", c => ClientCell(c), 3),
                Reg.C<ReminderClient>("Registered for", 140, c => Mono(string.Join(" ", Registrations(c)))),
                Reg.C<ReminderClient>("", 96, c => !c.On ? Stamp("Off")
                    : c.Sendable.Any()
                        ? c.Contacts.Any(x => x.Refused.Length > 0) ? Stamp("Bad address") : new TextBlock()
                        : Stamp("No address")),
            }, fill: true,
                empty: "Nobody on the register yet. Add a client, or take BLANK TEMPLATE…, fill in the firm's list and import it."));
        }
        // Shows the selected client's sheet. If the stored id no longer matches, for example after
        // a delete, the first client is chosen and its id is stored.
        void Select()
        {
            sheetHolder.Children.Clear();
            var c = _book.Client(_selectedClient) ?? _book.Clients.FirstOrDefault();
            if (c is null) { sheetHolder.Children.Add(Note("Pick a client on the left.")); return; }
            _selectedClient = c.Id;
            sheetHolder.Children.Add(ClientSheet(c));
        }
        // The name is bold for the selected client; the second line is the entity label up to any
        // "(" plus the State when set.
        FrameworkElement ClientCell(ReminderClient c)
        {
            var name = Ui.Text(c.Name, 12, bold: c.Id == _selectedClient);
            var kind = Ui.Text(EntityTypes.LabelFor(c.EntityType).Split('(')[0].Trim() +
                (c.State.Length > 0 ? " · " + c.State : ""), 10.5, color: "muted");
            var cell = Ui.VStack(0, name, kind);
            cell.Cursor = Cursors.Hand;
            // Both sides are rebuilt so the bold selection and the sheet change together.
            cell.MouseLeftButtonUp += (_, _) => { _selectedClient = c.Id; Fill(); Select(); };
            return cell;
        }
        // Every keystroke stores the filter and rebuilds only the list; the sheet stays on the
        // selected client.
        search.TextChanged += (_, _) => { _clientFilter = search.Text; Fill(); };
        Fill();
        Select();
        var toolbar = Ui.HStack(6, Ui.Button("BLANK TEMPLATE…", SaveTemplate, "GhostButton"),
            Ui.Button("IMPORT…", ImportClients, "GhostButton"), Ui.Button("EXPORT", ExportClients, "GhostButton"));
        foreach (var b in toolbar.Children.OfType<Button>()) b.FontSize = Ui.Fs(10.5);
        return Ui.SplitGrid(
            Ui.VStack(8, Ui.HStack(6, search, Ui.Button("+ ADD", () => EditClient(new ReminderClient(), true), "PrimaryButton")),
                toolbar, listHolder),
            sheetHolder, left: 420, leftMin: 300, rightMin: 340);
    }

    /// <summary>
    /// Yields short labels in a fixed order for each ticked registration; a client with none yields
    /// nothing.
    /// </summary>
    private static IEnumerable<string> Registrations(ReminderClient c)
    {
        if (c.Tds) yield return "TDS";
        if (c.Pf) yield return "PF";
        if (c.Esi) yield return "ESI";
        if (c.Pt) yield return "PT";
        if (c.Gst) yield return "GST";
        if (c.TaxAudit) yield return "44AB";
    }

    /// <summary>
    /// Builds the right-hand sheet: header, action buttons, registrations, contacts, and the next
    /// reminders this client is due.
    /// </summary>
    private FrameworkElement ClientSheet(ReminderClient c)
    {
        var head = new DockPanel();
        var badge = c.On ? Ui.Stamp("Reminders on", "status_done", 9.5) : Ui.Stamp("Off", "status_na", 9.5);
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        head.Children.Add(Ui.VStack(1, Ui.Display(c.Name, 17, bold: true),
            Ui.Text(EntityTypes.LabelFor(c.EntityType) +
                (c.State.Length > 0 ? " · " + c.State : "") +
                " · year ends " + c.YearEnd.Replace('-', '/') +
                (c.Staff.Length > 0 ? " · staff in charge " + c.Staff : ""),
                11.5, color: "muted")));
        var regs = new WrapPanel();
        foreach (var r in Registrations(c)) regs.Children.Add(Pad(Ui.Stamp(r, "accent", 9.5)));
        // With no registration ticked, a note stating what such a client still receives is shown
        // in place of the stamps.
        if (!regs.Children.OfType<UIElement>().Any())
            regs.Children.Add(Ui.Text("Nothing ticked — this client gets advance tax and the return of income, and nothing else.", 11, color: "muted"));

        var people = new StackPanel();
        foreach (var p in c.Contacts)
        {
            var line = Ui.VStack(0, Ui.Text(p.Name + (p.Primary ? "  — primary, salutation" : ""), 12),
                Mono(p.Email));
            // A refusal recorded against an address is shown beneath it in the danger colour.
            if (p.Refused.Length > 0) line.Children.Add(Ui.Text("Refused: " + p.Refused, 10.5, color: "danger"));
            line.Margin = new Thickness(0, 0, 0, 6);
            people.Children.Add(line);
        }
        if (c.Contacts.Count == 0) people.Children.Add(Ui.Text("Nobody on file. Nothing can be sent to this client.", 11.5, color: "danger"));

        // The client's despatch row in miniature: what is due and when it would go, so the question
        // "why was my client not reminded" is answered here before anyone has to open the log.
        var today = DateTime.Now.Date;
        // Looks ahead 400 days and keeps the eight earliest due dates.
        var due = ReminderRun.ItemsFor(c, _book, today, today.AddDays(400))
            .OrderBy(i => i.When.Due).Take(8).ToList();
        // Keys in Claimed mark items already dealt with; a matching DueItem.Key gets a "Done"
        // stamp.
        var claimed = _book.Claimed.ToHashSet();

        var col = Ui.VStack(10,
            head,
            Ui.Rule("border", 4, 4),
            Ui.HStack(8,
                Ui.Button("EDIT THIS CLIENT", () => EditClient(c, false), "FlatButton"),
                Ui.Button(c.On ? "SWITCH REMINDERS OFF" : "SWITCH REMINDERS ON", () => ToggleClient(c), "GhostButton")),
            Ui.SectionHead("Registered for", "accent"), regs,
            Ui.Text("A reminder is never sent for a registration that is not ticked — an entity with no employees has no provident fund.", 11, color: "muted"),
            Ui.SectionHead("Who it goes to", "accent"), people,
            Ui.SectionHead("What this client will get", "accent"),
            Reg.Build(due, new List<Reg.Col<DueItem>>
            {
                Reg.C<DueItem>("Goes", 74, i => Mono(i.RemindOn.ToString("dd MMM"))),
                Reg.Flex<DueItem>("Reminder", i => Ui.Text(i.Title), 3),
                Reg.C<DueItem>("Due", 96, i => Mono(i.When.Due.ToString("dd MMM yyyy"))),
                Reg.C<DueItem>("", 70, i => claimed.Contains(i.Key) ? Stamp("Done") : new TextBlock()),
            }, fill: true, empty: "Nothing falls due for this client in the next year."));
        if (!c.On && c.OffReason.Length > 0)
            col.Children.Add(Ui.WarningRail("Switched off: " + c.OffReason, "status_na"));
        return col;
    }

    /// <summary>
    /// Flips the stored on/off flag. A reason is asked for only when switching off; switching back
    /// on clears the reason.
    /// </summary>
    private void ToggleClient(ReminderClient c)
    {
        string why = "";
        if (c.On)
        {
            why = Ask("Switch reminders off", $"Why is {c.Name} not being reminded?\n\nThe client stays on the register — this is recorded so nobody has to guess later.", "");
            // Cancelling the reason dialog leaves the client unchanged.
            if (why is null) return;
        }
        ReminderService.Update(b =>
        {
            // The stored client is looked up by id and its own flag flipped, so the result follows
            // the stored state even if the snapshot is stale; a client deleted meanwhile is
            // skipped.
            var cl = b.Client(c.Id);
            if (cl is null) return;
            cl.On = !cl.On;
            cl.OffReason = cl.On ? "" : why;
        });
        Reload();
        Show("clients");
    }

    // ==================================================================== TEMPLATES

    private FrameworkElement Templates()
    {
        var listHolder = new StackPanel();
        var editorHolder = new StackPanel();
        void Fill()
        {
            listHolder.Children.Clear();
            // Templates are listed only under these three family names, matched exactly against
            // Family.
            foreach (var family in new[] { "Monthly statutory dues", "Quarterly returns and advance tax", "Annual filings" })
            {
                listHolder.Children.Add(Head(family, "accent"));
                foreach (var t in ReminderTemplates.All.Where(t => t.Family == family))
                {
                    var eff = ReminderTemplates.Effective(t, _book);
                    bool off = ReminderTemplates.IsOff(t.Key, _book);
                    bool edited = _book.Edits.Any(e => e.Key == t.Key);
                    var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Cursor = Cursors.Hand };
                    // The stamp shows one state in priority order: "Off", then "Edited", then the
                    // effective lead time such as "3d".
                    var stamp = off ? Ui.Stamp("Off", "status_na", 9.5) :
                                edited ? Ui.Stamp("Edited", "status_done", 9.5) :
                                Ui.Stamp($"{eff.LeadDays}d", "muted", 9.5);
                    DockPanel.SetDock(stamp, Dock.Right);
                    row.Children.Add(stamp);
                    row.Children.Add(Ui.Text(t.Title, 12, bold: t.Key == _selectedTemplate, color: off ? "muted" : "text"));
                    string key = t.Key;
                    // Selecting rebuilds the whole list so the bold title moves, and rebuilds the
                    // editor too.
                    row.MouseLeftButtonUp += (_, _) => { _selectedTemplate = key; Fill(); };
                    listHolder.Children.Add(row);
                }
            }
            listHolder.Children.Add(Head("The firm's own asks", "accent"));
            foreach (var a in _book.Asks)
            {
                var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3), Cursor = Cursors.Hand };
                // An enabled ask shows its rule in words; a disabled one shows "Off".
                var stamp = Ui.Stamp(a.On ? RuleLabel(a.Rule) : "Off", a.On ? "accent" : "status_na", 9.5);
                DockPanel.SetDock(stamp, Dock.Right);
                row.Children.Add(stamp);
                row.Children.Add(Ui.Text(a.Title, 12, bold: _selectedTemplate == "ask:" + a.Id));
                string id = a.Id;
                // The "ask:" prefix keeps a FirmAsk id from being read as a shipped template key.
                row.MouseLeftButtonUp += (_, _) => { _selectedTemplate = "ask:" + id; Fill(); };
                listHolder.Children.Add(row);
            }
            // Opens the ask editor on a fresh FirmAsk flagged as new.
            var add = Ui.Button("+ NEW STANDING REQUEST", () => EditAsk(new FirmAsk(), true), "GhostButton");
            add.Margin = new Thickness(0, 6, 0, 0);
            add.HorizontalAlignment = HorizontalAlignment.Left;
            listHolder.Children.Add(add);
            editorHolder.Children.Clear();
            editorHolder.Children.Add(TemplateEditor());
        }
        Fill();
        return Ui.SplitGrid(Ui.Scroll(listHolder), Ui.Scroll(editorHolder), left: 360, leftMin: 280, rightMin: 360);
    }

    /// <summary>
    /// Turns a stored "kind:argument" rule into words: "monthly:8" becomes "monthly, 8th" and
    /// "annual:31-03" becomes "annually, 31-03". An unknown kind is shown as the raw rule, and null
    /// becomes an empty string.
    /// </summary>
    private static string RuleLabel(string rule)
    {
        // Splitting on the first colon only keeps any later colons inside the argument.
        var p = (rule ?? "").Split(':', 2);
        string arg = p.Length > 1 ? p[1] : "";
        return p[0].ToLowerInvariant() switch
        {
            "monthly" => "monthly, " + arg + "th",
            "quarterly" => "quarterly, " + arg + "th",
            "annual" => "annually, " + arg,
            "once" => "once, " + arg,
            _ => rule ?? "",
        };
    }

    /// <summary>
    /// Returns a read-only summary for a firm ask, or an editable form for a shipped template
    /// showing its effective wording with the firm's edits applied.
    /// </summary>
    private FrameworkElement TemplateEditor()
    {
        if (_selectedTemplate.StartsWith("ask:", StringComparison.Ordinal))
        {
            var ask = _book.Asks.FirstOrDefault(a => "ask:" + a.Id == _selectedTemplate);
            if (ask is null) return Note("Pick a reminder on the left.");
            return Ui.VStack(10,
                Ui.Display(ask.Title, 17, bold: true),
                Ui.Text("The firm's own — " + RuleLabel(ask.Rule) + ", " +
                    (ask.ClientIds.Count > 0 ? $"to {ask.ClientIds.Count} named clients" : "to every client on the register") +
                    $", {ask.LeadDays} day{(ask.LeadDays == 1 ? "" : "s")}' notice. " +
                    "No statutory pretence and no caveat line.", 11.5, color: "muted"),
                Ui.Rule("border", 4, 4), Ui.SectionHead("Body", "accent"),
                ReadOnlyBlock(ask.Body),
                Ui.HStack(8, Ui.Button("EDIT", () => EditAsk(ask, false), "PrimaryButton"),
                    Ui.Button("DELETE", () => DeleteAsk(ask), "GhostButton")));
        }
        // A stale or unknown key, such as an ask that has since been deleted, falls back to a
        // prompt.
        var shipped = ReminderTemplates.For(_selectedTemplate);
        if (shipped is null) return Note("Pick a reminder on the left.");
        var t = ReminderTemplates.Effective(shipped, _book);
        var subject = Ui.Input(t.Subject);
        var body = Ui.Input(t.Body, multi: true);
        body.MinHeight = 180;
        var lead = Ui.Input(t.LeadDays.ToString());
        lead.Width = 70;
        var off = new CheckBox { Content = "Do not send this reminder at all", IsChecked = ReminderTemplates.IsOff(t.Key, _book) };
        off.FontSize = Ui.Fs(12);

        var tokens = new WrapPanel();
        // Each placeholder button inserts its token at the body's caret and moves the caret past
        // it.
        foreach (var p in ReminderRun.Placeholders)
        {
            string token = p;
            var b = Ui.Button(token, () =>
            {
                int at = body.SelectionStart;
                body.Text = body.Text.Insert(at, token);
                body.SelectionStart = at + token.Length;
                body.Focus();
            }, "GhostButton");
            b.FontSize = Ui.Fs(10);
            b.Padding = new Thickness(7, 2, 7, 2);
            b.Margin = new Thickness(0, 0, 4, 4);
            tokens.Children.Add(b);
        }
        // Describes who receives the template from its Requires value: "TAXAUDIT", "ADVTAX" and
        // blank get their own wording, and any other value is named as a registration.
        string recipients = t.Requires switch
        {
            "TAXAUDIT" => "Clients ticked as liable to a tax audit under s.44AB.",
            "ADVTAX" => "Every client not ticked out of advance tax.",
            "" => "Every client on the register.",
            _ => "Clients registered for " + t.Requires + ".",
        };
        // Any entity restriction is added as a sentence, for example "Only Company and LLP."
        if (t.EntityKeys.Length > 0) recipients += "  Only " + string.Join(" and ",
            t.EntityKeys.Select(k => EntityTypes.LabelFor(k).Split('(')[0].Trim())) + ".";

        return Ui.VStack(10,
            Ui.Display(t.Title, 17, bold: true),
            Ui.Text(t.Family + " · " + recipients, 11.5, color: "muted"),
            Ui.Rule("border", 4, 4),
            Ui.SectionHead("Notice", "accent"),
            Ui.HStack(8, lead, Ui.Text("days before the due date", 12)),
            Ui.Text($"Shipped as {shipped.LeadDays} days. Set it per reminder — three days is right for a " +
                    "monthly payment and short for an annual filing.", 11, color: "muted"),
            Ui.SectionHead("Subject", "accent"), subject,
            Ui.SectionHead("Body", "accent"),
            tokens,
            body,
            Ui.SectionHead("Under it, always", "accent"),
            ReadOnlyBlock("These are the ordinary due dates. Extensions notified by the CBDT, the MCA or the GST " +
                "Council are not reflected here, and a date falling on a Sunday or a holiday is shown as it stands.\n\n" +
                (_book.Firm.Complete ? _book.Firm.Render() : "(the firm's block — not set yet)")),
            Ui.Text("The caveat and the firm's block are not part of any template, so they cannot be edited off the " +
                    "bottom of a mail. The block is the firm's own details, whichever staff account sent it.", 11, color: "muted"),
            off,
            Ui.HStack(8, Ui.Button("SAVE", () =>
            {
                // Saving stores only what differs from the shipped template.
                if (App.BlockedReadOnly("Editing a reminder", Owner)) return;
                // Notice outside 0–365 or not a number falls back to 3 days; typing "400" stores
                // 3.
                int days = int.TryParse(lead.Text.Trim(), out int d) && d is >= 0 and <= 365 ? d : 3;
                ReminderService.Update(b =>
                {
                    // A field equal to the shipped value is stored as null, so that field keeps
                    // following the shipped text.
                    var e = ReminderTemplates.EditFor(t.Key, b);
                    e.Subject = subject.Text == shipped.Subject ? null : subject.Text;
                    e.Body = body.Text == shipped.Body ? null : body.Text;
                    e.LeadDays = days != shipped.LeadDays ? days : null;
                    // Only a ticked box is stored, as true; an unticked box stores null, not
                    // false.
                    e.Off = off.IsChecked == true ? true : null;
                    // When nothing differs any more, the whole edit entry for this key is removed.
                    if (e.Subject is null && e.Body is null && e.LeadDays is null && e.Off is null)
                        b.Edits.RemoveAll(x => x.Key == t.Key);
                });
                Reload();
                Show("templates");
            }, "PrimaryButton"),
                Ui.Button("BACK TO THE SHIPPED WORDING", () =>
                {
                    // Drops every stored edit for this template, including a stored Off.
                    ReminderService.Update(b => b.Edits.RemoveAll(x => x.Key == t.Key));
                    Reload();
                    Show("templates");
                }, "GhostButton"),
                Ui.Button("THE FIRM'S BLOCK…", FirmDialog, "GhostButton")),
            Ui.Text("Only your edits are stored, so a wording fix we ship reaches every reminder you have not " +
                    "deliberately rewritten.", 11, color: "muted"));
    }

    // ==================================================================== SENT LOG

    private FrameworkElement Log()
    {
        var client = Ui.Input(_logClient);
        client.Width = 190;
        var outcome = Ui.Combo(new[] { "Every outcome", "Sent", "Cancelled", "Failed", "Parked", "Skipped" }, _logOutcome);
        outcome.Width = 150;
        var rowsHolder = new StackPanel();
        // Reads both filters into fields before filtering, so they are still set when the view is
        // rebuilt.
        void Fill()
        {
            _logClient = client.Text;
            // A missing selection counts as "Every outcome".
            _logOutcome = outcome.SelectedItem as string ?? "Every outcome";
            var rows = _book.Log.Where(l => _logClient.Length == 0 || l.ClientName.Contains(_logClient, StringComparison.OrdinalIgnoreCase))
                .Where(l => _logOutcome == "Every outcome" || l.Outcome == _logOutcome)
                .OrderByDescending(l => l.At).Take(400).ToList();
            rowsHolder.Children.Clear();
            rowsHolder.Children.Add(Reg.Build(rows, new List<Reg.Col<ReminderLogEntry>>
            {
                Reg.C<ReminderLogEntry>("When", 106, l => Mono(l.At.ToString("dd-MM HH:mm"))),
                Reg.Flex<ReminderLogEntry>("Client", l => Ui.Text(l.ClientName), 2),
                Reg.Flex<ReminderLogEntry>("Covered", l => Ui.Text(l.Covered, 11.5, color: "muted"), 3),
                Reg.C<ReminderLogEntry>("Sent from", 130, l => Mono((l.Staff.Length > 0 ? l.Staff + " · " : "") + l.Machine)),
                Reg.C<ReminderLogEntry>("Outcome", 92, l =>
                {
                    var s = Stamp(l.Outcome);
                    // The server message or reason appears as a tooltip on the outcome stamp.
                    if (l.Detail.Length > 0) s.ToolTip = l.Detail;
                    return s;
                }),
                Reg.C<ReminderLogEntry>("", 60, l =>
                {
                    // Each row's READ button opens the full entry, including the body as sent.
                    var open = Ui.Button("READ", () => ShowEntry(l), "GhostButton");
                    open.FontSize = Ui.Fs(10);
                    open.Padding = new Thickness(6, 2, 6, 2);
                    return open;
                }),
            }, fill: true, empty: "Nothing matches."));
        }
        client.TextChanged += (_, _) => Fill();
        outcome.SelectionChanged += (_, _) => Fill();
        Fill();
        return Ui.VStack(12,
            Ui.HStack(8, client, outcome,
                Ui.Button("EXPORT TO EXCEL…", ExportLog, "FlatButton"),
                Ui.Text($"{_book.Log.Count} entries, kept for ever", 11, color: "muted")),
            rowsHolder,
            Ui.Text("This is the module's evidence that a client was told, which is the question that gets asked " +
                    "six months later. Nothing here is ever pruned.", 11, color: "muted"));
    }

    /// <summary>
    /// Shows one log entry read-only. Empty To, Detail or Body fields are replaced by empty
    /// TextBlocks so the stack keeps its shape.
    /// </summary>
    private void ShowEntry(ReminderLogEntry l)
    {
        var dlg = new Window();
        var close = Ui.Button("CLOSE", () => dlg.DialogResult = true, "PrimaryButton");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, "Log entry", Ui.VStack(9,
            Ui.Display(l.ClientName, 17, bold: true),
            Ui.Text($"{l.Outcome} · {l.At:dd MMMM yyyy HH:mm} · {l.Machine}" + (l.Account.Length > 0 ? " · " + l.Account : ""),
                11.5, color: "muted"),
            l.To.Length > 0 ? Ui.Text("To:  " + l.To, 11.5, color: "muted") : new TextBlock(),
            l.Detail.Length > 0 ? Ui.WarningRail(l.Detail, "danger") : new TextBlock(),
            Ui.SectionHead("Covered", "accent"), Ui.Text(l.Covered),
            l.Body.Length > 0 ? Ui.SectionHead("Exactly what went", "accent") : new TextBlock(),
            l.Body.Length > 0 ? ReadOnlyBlock(l.Body) : new TextBlock(),
            close), 660);
        dlg.Owner = Owner;
        dlg.ShowDialog();
    }

    /// <summary>
    /// Writes every log entry, newest first, to a one-sheet workbook; the widths array lines up one
    /// to one with the ten header columns.
    /// </summary>
    private void ExportLog()
    {
        if (App.BlockedReadOnly("Exporting the log", Owner)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = $"Mail reminders - sent log - {DateTime.Now:yyyy-MM-dd}.xlsx" };
        if (dlg.ShowDialog(Owner) != true) return;
        // The header is the first row; every later row must keep the same ten-column order.
        var rows = new List<IReadOnlyList<object?>>
        {
            new object?[] { "Sent at", "Client", "Staff", "To", "Subject", "Covered", "Outcome", "Reason / server message", "Account", "PC" },
        };
        foreach (var l in _book.Log.OrderByDescending(x => x.At))
            rows.Add(new object?[] { l.At.ToString("yyyy-MM-dd HH:mm"), l.ClientName, l.Staff, l.To, l.Subject, l.Covered, l.Outcome, l.Detail, l.Account, l.Machine });
        // Any failure saving the file is reported and the log is left as it is.
        try { Core.Xlsx.Save(dlg.FileName, "Sent log", rows, new[] { 17d, 30, 8, 34, 44, 40, 12, 44, 24, 16 }); Opened(dlg.FileName); }
        catch (Exception x) { Failed(x); }
    }

    // ==================================================================== THE FIRM'S SHEET

    private static string[] ImportColumns => ReminderSheet.Columns;

    /// <summary>
    /// Asks where to save and has ReminderSheet write the blank client-list workbook there, then
    /// offers to open it.
    /// </summary>
    private void SaveTemplate()
    {
        if (App.BlockedReadOnly("Saving the template", Owner)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Mail reminders - client list template.xlsx" };
        if (dlg.ShowDialog(Owner) != true) return;
        try { ReminderSheet.SaveTemplate(dlg.FileName); Opened(dlg.FileName); }
        catch (Exception x) { Failed(x); }
    }

    /// <summary>
    /// Writes the register one row per contact; a client with no contacts still gets one row with
    /// blank contact cells. The header comes from ReminderSheet.Columns, so the value order here
    /// must stay in step with it.
    /// </summary>
    private void ExportClients()
    {
        if (App.BlockedReadOnly("Exporting the register", Owner)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "Mail reminders - client register.xlsx" };
        if (dlg.ShowDialog(Owner) != true) return;
        var rows = new List<IReadOnlyList<object?>> { ImportColumns.Cast<object?>().ToList() };
        foreach (var c in _book.Clients.OrderBy(c => c.Name))
            foreach (var p in c.Contacts.Count > 0 ? c.Contacts : new List<ReminderContact> { new() })
                rows.Add(new object?[] { c.Name, c.EntityType, c.State, YN(c.Tds), YN(c.Pf), YN(c.Esi), YN(c.Pt), YN(c.Gst), YN(c.TaxAudit), p.Name, p.Email, c.Staff, c.YearEnd, c.Notes });
        try { Core.Xlsx.Save(dlg.FileName, "Clients", rows, new[] { 32d, 16, 14, 6, 6, 6, 6, 6, 10, 22, 30, 8, 10, 30 }); Opened(dlg.FileName); }
        catch (Exception x) { Failed(x); }
    }

    /// <summary>
    /// False is written as a blank cell, which import reads as not ticked.
    /// </summary>
    private static string YN(bool b) => b ? "Yes" : "";

    /// <summary>
    /// Merges a workbook into the register. Headings are matched by name, ignoring case and
    /// surrounding spaces, and the whole merge runs inside one Update.
    /// </summary>
    private void ImportClients()
    {
        if (App.BlockedReadOnly("Importing clients", Owner)) return;
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx" };
        if (dlg.ShowDialog(Owner) != true) return;
        List<List<string>> sheet;
        try { sheet = Core.Xlsx.Read(dlg.FileName); }
        catch (Exception x) { Failed(x); return; }
        // Fewer than two rows means headings alone, or an empty sheet, so nothing is imported.
        if (sheet.Count < 2) { Say("That sheet has no rows under its headings."); return; }
        var headings = sheet[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
        // Returns the column index of a heading, or −1 when it is absent.
        int H(string name) => headings.IndexOf(name.ToLowerInvariant());
        if (H("Client name") < 0)
        {
            Say("That sheet has no \"Client name\" column.\n\n" +
                "BLANK TEMPLATE… writes a sheet with the right headings, the dropdowns and a page saying what goes in each column. " +
                "The import reads headings by name, so their order does not matter — only the spelling.");
            return;
        }
        int added = 0, merged = 0, contacts = 0;
        var badYearEnds = new List<string>();
        // Counters and the bad-year-end list are filled inside the update lambda and read after it
        // for the summary.
        ReminderService.Update(b =>
        {
            foreach (var row in sheet.Skip(1))
            {
                // A missing column, or a row shorter than the heading row, reads as an empty cell.
                string Cell(string name) { int i = H(name); return i < 0 || i >= row.Count ? "" : row[i].Trim(); }
                string name = Cell("Client name");
                // Rows without a client name are skipped silently and counted nowhere.
                if (name.Length == 0) continue;
                // Matching is by name, ignoring case. A name repeated in the sheet adds the client
                // once and counts each further row as merged.
                var client = b.Clients.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                if (client is null) { client = new ReminderClient { Name = name }; b.Clients.Add(client); added++; }
                else merged++;
                // Only non-blank cells are applied, so a blank cell never overwrites what the
                // register holds.
                void Set(string col, Action<string> apply) { string v = Cell(col); if (v.Length > 0) apply(v); }
                Set("Entity type", v => client.EntityType = EntityTypes.KeyFor(v));
                Set("State", v => client.State = v);
                Set("Staff", v => client.Staff = v);
                Set("Year end", v =>
                {
                    // An unreadable year end is not written; the client keeps its old value and
                    // the name is listed in the summary.
                    if (ReminderDates.TryParseYearEnd(v, out _, out _)) client.YearEnd = v;
                    else badYearEnds.Add(name + " (\"" + v + "\")");
                });
                Set("Notes", v => client.Notes = v);
                // Registration columns can only add ticks: OR-ing with the stored flag means a
                // blank or "no" cell never clears an existing registration.
                if (H("TDS") >= 0) client.Tds = IsYes(Cell("TDS")) || client.Tds;
                if (H("PF") >= 0) client.Pf = IsYes(Cell("PF")) || client.Pf;
                if (H("ESI") >= 0) client.Esi = IsYes(Cell("ESI")) || client.Esi;
                if (H("PT") >= 0) client.Pt = IsYes(Cell("PT")) || client.Pt;
                if (H("GST") >= 0) client.Gst = IsYes(Cell("GST")) || client.Gst;
                if (H("Tax audit") >= 0) client.TaxAudit = IsYes(Cell("Tax audit")) || client.TaxAudit;
                string email = Cell("Email");
                // An email must contain "@" and must not already be on file for this client,
                // compared ignoring case. The first contact a client ever gets becomes primary.
                if (email.Contains('@') && !client.Contacts.Any(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)))
                {
                    client.Contacts.Add(new ReminderContact { Name = Cell("Contact name"), Email = email, Primary = client.Contacts.Count == 0 });
                    contacts++;
                }
            }
        });
        Reload();
        Show("clients");
        // Names up to six clients with unreadable year ends; with nine, six are named and ", and 3
        // more" is added.
        string warn = badYearEnds.Count > 0
            ? "\n\nYear end not read, and left as it was, for: " + string.Join(", ", badYearEnds.Take(6)) +
              (badYearEnds.Count > 6 ? $", and {badYearEnds.Count - 6} more" : "") +
              ". Write the day and the month — 31-03, 31/12, 30.06, or 31 December."
            : "";
        Say($"{added} client{(added == 1 ? "" : "s")} added, {merged} matched by name and updated, {contacts} address{(contacts == 1 ? "" : "es")} put on file.\n\n" +
            "Nothing was removed: the import merges on the client's name and never wipes the register." + warn);
    }

    /// <summary>
    /// Accepts y, yes, true, 1, x and a tick mark, ignoring case and spaces; anything else,
    /// including blank, reads as no.
    /// </summary>
    private static bool IsYes(string v) => v.Length > 0 && v.Trim().ToLowerInvariant() is "y" or "yes" or "true" or "1" or "x" or "✓";

    // ==================================================================== EDITORS

    private void EditClient(ReminderClient original, bool isNew)
    {
        if (App.BlockedReadOnly("Editing the register", Owner)) return;
        var name = Ui.Input(original.Name);
        // Preselects the client's entity label; an unknown key leaves the combo with no selection.
        var entity = Ui.Combo(EntityTypes.All.Select(e => e.Label), EntityTypes.For(original.EntityType)?.Label);
        CheckBox Tick(string text, bool on)
        {
            var c = new CheckBox { Content = text, IsChecked = on };
            c.FontSize = Ui.Fs(12);
            c.Margin = new Thickness(0, 0, 14, 4);
            return c;
        }
        var state = Ui.Input(original.State);
        var staff = Ui.Input(original.Staff);
        var yearEnd = Ui.Input(original.YearEnd);
        var notes = Ui.Input(original.Notes, multi: true);
        var tds = Tick("TDS / TCS deductor", original.Tds);
        var pf = Tick("Provident fund", original.Pf);
        var esi = Tick("ESI", original.Esi);
        var pt = Tick("Professional tax", original.Pt);
        var gst = Tick("GST", original.Gst);
        var audit = Tick("Liable to tax audit (s.44AB)", original.TaxAudit);
        var noAdv = Tick("Not liable to advance tax", original.NoAdvanceTax);

        // Field-by-field copies, so typing into the dialog never changes the snapshot's contacts.
        var contacts = original.Contacts.Select(c => new ReminderContact { Name = c.Name, Email = c.Email, Primary = c.Primary, Refused = c.Refused }).ToList();
        var contactPanel = new StackPanel();
        // Redraws the contact rows from the working list; removing or adding a contact calls it
        // again.
        void FillContacts()
        {
            contactPanel.Children.Clear();
            // Loops over a copy so the remove button can change the list while rows are built.
            foreach (var c in contacts.ToList())
            {
                var nm = Ui.Input(c.Name); nm.Width = 140;
                var em = Ui.Input(c.Email); em.Width = 210;
                nm.TextChanged += (_, _) => c.Name = nm.Text;
                // Changing an address clears its refusal, so the address is tried again.
                em.TextChanged += (_, _) => { c.Email = em.Text; c.Refused = ""; };
                var primary = new RadioButton { IsChecked = c.Primary, GroupName = "primary", VerticalAlignment = VerticalAlignment.Center, ToolTip = "Whose first name the mail says \"Dear …\" to" };
                // Keeps exactly one primary: every copy is cleared, then the chosen one set.
                primary.Checked += (_, _) => { foreach (var x in contacts) x.Primary = false; c.Primary = true; };
                var remove = Ui.Button("✕", () => { contacts.Remove(c); FillContacts(); }, "GhostButton");
                remove.SetResourceReference(Control.ForegroundProperty, "C.danger");
                remove.Padding = new Thickness(6, 2, 6, 2);
                var line = Ui.HStack(6, nm, em, primary, remove);
                line.Margin = new Thickness(0, 0, 0, 4);
                contactPanel.Children.Add(line);
                if (c.Refused.Length > 0)
                    contactPanel.Children.Add(Ui.Text("Refused: " + c.Refused + " — editing the address clears the flag and it is tried again.", 10.5, color: "danger"));
            }
            // A contact added to an empty list starts as primary.
            var add = Ui.Button("+ ADD A CONTACT", () => { contacts.Add(new ReminderContact { Primary = contacts.Count == 0 }); FillContacts(); }, "GhostButton");
            add.HorizontalAlignment = HorizontalAlignment.Left;
            contactPanel.Children.Add(add);
        }
        FillContacts();

        var dlg = new Window();
        var err = Ui.Text("", 12, color: "danger");
        var buttons = Ui.HStack(8,
            isNew ? new TextBlock() : Ui.Button("DELETE THIS CLIENT", () =>
            {
                if (MessageBox.Show(dlg, "Remove " + original.Name + " from the register?\n\nThe sent log keeps every reminder that already went to them.",
                    "Client Reminder Mailer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                ReminderService.Update(b => b.Clients.RemoveAll(c => c.Id == original.Id));
                dlg.DialogResult = true;
            }, "GhostButton"),
            Ui.Button("SAVE", () =>
            {
                // Checked here to keep the dialog open with an error, and checked again after it
                // closes.
                if (name.Text.Trim().Length == 0) { err.Text = "A client needs a name."; return; }
                if (yearEnd.Text.Trim().Length > 0 && !ReminderDates.TryParseYearEnd(yearEnd.Text.Trim(), out _, out _))
                {
                    err.Text = "That year end cannot be read. Write the day and the month: 31-03, 31/12, 30.06, or 31 December. Leave it blank for 31 March.";
                    return;
                }
                dlg.DialogResult = true;
            }, "PrimaryButton"),
            Ui.Button("CANCEL", () => dlg.DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        if (!isNew) ((Button)buttons.Children[0]).SetResourceReference(Control.ForegroundProperty, "C.danger");

        var regsRow = new WrapPanel();
        foreach (var c in new[] { tds, pf, esi, pt, gst, audit, noAdv }) regsRow.Children.Add(c);
        Ui.MakeDialogShell(dlg, isNew ? "Add a client" : "Edit " + original.Name, Ui.VStack(9,
            Ui.Text(isNew ? "Add a client" : "Edit this client", "HeadingText"),
            Field("Client name", name),
            Field("Entity type — this decides which filings apply", entity),
            Field("State — professional tax is a State levy", state),
            Ui.SectionHead("Registered for", "accent"),
            Ui.Text("A reminder is never sent for a registration that is not ticked.", 11, color: "muted"),
            regsRow,
            Ui.SectionHead("Contacts — all of them go on To", "accent"),
            contactPanel,
            Field("Staff in charge — shown in the log, not mailed", staff),
            Field("Year end (dd-MM)", yearEnd),
            Field("Notes", notes),
            err, buttons), 640);
        dlg.Owner = Owner;
        // Cancel or close throws away the working copies and redraws the clients view.
        if (dlg.ShowDialog() != true) { Reload(); Show("clients"); return; }
        if (name.Text.Trim().Length == 0) return;

        string yearEndText = yearEnd.Text.Trim();
        if (yearEndText.Length > 0 && !ReminderDates.TryParseYearEnd(yearEndText, out _, out _))
        {
            Say("\"" + yearEndText + "\" is not a year end this can read, and guessing one would put this " +
                "client's annual reminders on the wrong dates.\n\n" +
                "Write the day and the month: 31-03, 31/12, 30.06, or 31 December. Leave it blank for 31 March.");
            return;
        }
        var picked = EntityTypes.All.FirstOrDefault(e => e.Label == entity.SelectedItem as string);
        string entityKey = picked?.Key ?? "";

        ReminderService.Update(b =>
        {
            // A new client is created inside the update; an existing one is looked up by id and
            // skipped if it has since been deleted.
            var c = isNew ? new ReminderClient() : b.Client(original.Id);
            if (c is null) return;
            if (isNew) b.Clients.Add(c);
            c.Name = name.Text.Trim();
            c.EntityType = entityKey;
            c.State = state.Text.Trim();
            c.Staff = staff.Text.Trim();
            // A blank year end is stored as "31-03".
            c.YearEnd = yearEnd.Text.Trim().Length > 0 ? yearEnd.Text.Trim() : "31-03";
            c.Notes = notes.Text;
            c.Tds = tds.IsChecked == true; c.Pf = pf.IsChecked == true; c.Esi = esi.IsChecked == true;
            c.Pt = pt.IsChecked == true; c.Gst = gst.IsChecked == true; c.TaxAudit = audit.IsChecked == true;
            c.NoAdvanceTax = noAdv.IsChecked == true;
            // Contacts with both name and email blank are dropped; the rest are stored as the
            // working copies.
            c.Contacts = contacts.Where(x => x.Email.Trim().Length > 0 || x.Name.Trim().Length > 0).ToList();
            // Set inside the update so a newly created client's id is known; the redraw then opens
            // its sheet.
            _selectedClient = c.Id;
        });
        Reload();
        Show("clients");
    }

    /// <summary>
    /// Add or edit a firm ask. The rule is kept as "kind:argument" text, and an empty ClientIds
    /// list stands for every client.
    /// </summary>
    private void EditAsk(FirmAsk original, bool isNew)
    {
        if (App.BlockedReadOnly("Editing a standing request", Owner)) return;
        var title = Ui.Input(original.Title);
        // A new ask starts with a body using the {CONTACT} and {ITEMS} placeholders.
        var body = Ui.Input(original.Body.Length > 0 ? original.Body : "Dear {CONTACT},\n\n{ITEMS}\n\nDo send these across when you can.", multi: true);
        body.MinHeight = 130;
        // A missing rule starts the form at monthly on the 8th.
        var rule = (original.Rule ?? "monthly:8").Split(':', 2);
        var kind = Ui.Combo(new[] { "monthly", "quarterly", "annual", "once" }, rule[0]);
        var arg = Ui.Input(rule.Length > 1 ? rule[1] : "8");
        var lead = Ui.Input(original.LeadDays.ToString());
        var everyone = new CheckBox { Content = "Every client on the register", IsChecked = original.ClientIds.Count == 0 };
        everyone.FontSize = Ui.Fs(12);
        // Working set of chosen client ids, kept current by each box's Checked and Unchecked
        // handlers.
        var picked = original.ClientIds.ToHashSet();
        var who = new StackPanel();
        foreach (var c in _book.Clients.OrderBy(c => c.Name))
        {
            string id = c.Id;
            var box = new CheckBox { Content = c.Name, IsChecked = picked.Contains(id) };
            box.FontSize = Ui.Fs(11.5);
            box.Checked += (_, _) => picked.Add(id);
            box.Unchecked += (_, _) => picked.Remove(id);
            who.Children.Add(box);
        }
        var scroll = Ui.Scroll(who);
        scroll.MaxHeight = 160;
        // The client list is hidden while "every client" is ticked.
        void Toggle() => scroll.Visibility = everyone.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        everyone.Checked += (_, _) => Toggle();
        everyone.Unchecked += (_, _) => Toggle();
        Toggle();

        var dlg = new Window();
        var buttons = Ui.HStack(8, Ui.Button("SAVE", () => dlg.DialogResult = true, "PrimaryButton"), Ui.Button("CANCEL", () => dlg.DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, isNew ? "New standing request" : original.Title, Ui.VStack(9,
            Ui.Text("The firm's own ask", "HeadingText"),
            Ui.Text("No statutory pretence and no caveat line — this is where \"please send this month's bank statements\" lives.", 11.5, color: "muted"),
            Field("Title — this is the subject line", title),
            Field("Body", body),
            Ui.SectionHead("When", "accent"),
            Ui.HStack(8, kind, arg, Ui.Text("day of the month, or dd-MM, or a date", 11, color: "muted")),
            Field("Days' notice", lead),
            Ui.SectionHead("Who", "accent"),
            everyone, scroll, buttons), 600);
        dlg.Owner = Owner;
        if (dlg.ShowDialog() != true) return;
        ReminderService.Update(b =>
        {
            var a = isNew ? new FirmAsk() : b.Asks.FirstOrDefault(x => x.Id == original.Id);
            if (a is null) return;
            if (isNew) b.Asks.Add(a);
            a.Title = title.Text.Trim();
            a.Body = body.Text;
            // The argument is stored as typed, only trimmed; RuleLabel later shows it back in
            // words.
            a.Rule = (kind.SelectedItem as string ?? "monthly") + ":" + arg.Text.Trim();
            // Notice outside 0–365 or not a number is stored as 0 days.
            a.LeadDays = int.TryParse(lead.Text.Trim(), out int d) && d >= 0 && d <= 365 ? d : 0;
            // Ticking "every client" discards any individual picks.
            a.ClientIds = everyone.IsChecked == true ? new List<string>() : picked.ToList();
            _selectedTemplate = "ask:" + a.Id;
        });
        Reload();
        Show("templates");
    }

    /// <summary>
    /// Deletes an ask after a Yes/No prompt that defaults to No, then selects the first shipped
    /// template so the editor does not point at the removed ask.
    /// </summary>
    private void DeleteAsk(FirmAsk ask)
    {
        if (MessageBox.Show(Owner, "Delete \"" + ask.Title + "\"?\n\nEvery reminder already sent stays in the log.",
            "Client Reminder Mailer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        ReminderService.Update(b => b.Asks.RemoveAll(a => a.Id == ask.Id));
        _selectedTemplate = ReminderTemplates.All[0].Key;
        Reload();
        Show("templates");
    }

    /// <summary>
    /// Edits the firm's signature block. Only the name is required; saving replaces the whole block
    /// with the trimmed values.
    /// </summary>
    private void FirmDialog()
    {
        var name = Ui.Input(_book.Firm.Name);
        var frn = Ui.Input(_book.Firm.Frn);
        var address = Ui.Input(_book.Firm.Address);
        var phone = Ui.Input(_book.Firm.Phone);
        var dlg = new Window();
        var err = Ui.Text("", 12, color: "danger");
        var buttons = Ui.HStack(8, Ui.Button("SAVE", () =>
        {
            // An empty firm name keeps the dialog open with this message.
            if (name.Text.Trim().Length == 0) { err.Text = "A reminder cannot go out unsigned."; return; }
            dlg.DialogResult = true;
        }, "PrimaryButton"), Ui.Button("CANCEL", () => dlg.DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, "The firm's block", Ui.VStack(9,
            Ui.Text("The firm's block", "HeadingText"),
            Ui.Text("Signed under every reminder, whichever staff account sent it. Asked once, because a reminder that goes " +
                    "out unsigned is worse than one that goes out late.", "MutedText"),
            Field("Firm name", name), Field("Firm registration number", frn), Field("Address", address), Field("Phone", phone),
            err, buttons), 480);
        dlg.Owner = Owner;
        if (dlg.ShowDialog() != true) return;
        ReminderService.Update(b =>
        {
            // A new FirmBlock replaces the stored one, so every field comes from this form.
            b.Firm = new FirmBlock { Name = name.Text.Trim(), Frn = frn.Text.Trim(), Address = address.Text.Trim(), Phone = phone.Text.Trim() };
        });
        Reload();
        // Guard relies on this reload to see the saved block.
        Show(_view);
    }

    /// <summary>
    /// Edits this PC's mail settings in App.Prefs; the password is read and written only through
    /// GetMailPassword and SetMailPassword.
    /// </summary>
    private void AccountDialog()
    {
        var p = App.Prefs;
        var hostBox = Ui.Input(p.MailHost);
        var port = Ui.Input(p.MailPort.ToString());
        var tls = Ui.Combo(new[] { "starttls", "tls", "none" }, p.MailTls);
        var from = Ui.Input(p.MailFrom);
        var shown = Ui.Input(p.MailDisplayName);
        var pass = new PasswordBox { Style = Ui.S("Pass"), Password = p.GetMailPassword() ?? "" };
        var cap = Ui.Input(p.MailDailyCap.ToString());
        var status = Ui.Text("", 11.5, color: "muted");
        var dlg = new Window();
        // Writes the form into App.Prefs. A bad port falls back to 587, a missing security choice
        // to "starttls", and a cap that is not a positive number to 300.
        void Collect()
        {
            p.MailHost = hostBox.Text.Trim();
            p.MailPort = int.TryParse(port.Text.Trim(), out int n) ? n : 587;
            p.MailTls = tls.SelectedItem as string ?? "starttls";
            p.MailFrom = from.Text.Trim();
            p.MailDisplayName = shown.Text.Trim();
            p.MailDailyCap = int.TryParse(cap.Text.Trim(), out int c) && c > 0 ? c : 300;
            p.SetMailPassword(pass.Password);
        }
        var test = Ui.Button("SEND A TEST TO MYSELF", () =>
        {
            // A test send needs the typed values in place, so the form is written into App.Prefs
            // before sending.
            Collect();
            try
            {
                // The test mail goes only to the From address, with no client record passed.
                ReminderService.SendNow(new OutboxItem { ClientName = "(test)", To = new List<string> { p.MailFrom }, Subject = "Test — mail reminders",
                    Body = "This is a test from the mail reminders module. If it arrived, the mailbox on " + ReminderService.Machine +
                           " is set up correctly.\n\nNo client was mailed.", CoveredLabel = "Test send" }, null);
                status.Text = "Sent. Look in " + p.MailFrom + ".";
                status.SetResourceReference(TextBlock.ForegroundProperty, "C.success");
            }
            catch (Exception x)
            {
                // The server's error is shown inside the dialog so the settings can be corrected
                // and tried again.
                status.Text = "The server refused it: " + x.Message;
                status.SetResourceReference(TextBlock.ForegroundProperty, "C.danger");
            }
        }, "GhostButton");
        var buttons = Ui.HStack(8, test, Ui.Button("SAVE", () => { Collect(); dlg.DialogResult = true; }, "PrimaryButton"),
            Ui.Button("CANCEL", () => dlg.DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, "Mail account", Ui.VStack(9,
            Ui.Text("Mail account", "HeadingText"),
            Ui.Text("The mailbox reminders go out from. One per PC, and the password never leaves this machine.", "MutedText"),
            Field("Server", hostBox), Field("Port", port), Field("Security", tls), Field("From", from), Field("Shown as", shown),
            Field("App password", pass), Field("Stop after this many sends a day", cap),
            Ui.WarningRail("Gmail cuts a mailbox off at around 500 mails a day, and it cuts off all of them — the firm's real mail included. " +
                "The cap keeps you well under it.\n\nThe password is sealed by Windows to this PC and this Windows user. It is not in " +
                "the firm library, so a laptop that leaves does not take the firm's mailbox with it.", "accent2"),
            status, buttons), 520);
        dlg.Owner = Owner;
        dlg.ShowDialog();
        // Reloads and redraws however the dialog closed, so the status and warnings follow the
        // current settings.
        Reload();
        Show(_view);
    }

    // ==================================================================== CHROME

    private FrameworkElement Empty() => Ui.Card(Ui.VStack(9,
        Ui.Display("Nothing on the register yet", 17, bold: true),
        Wrap(Ui.Text("This module holds the firm's own client list — everybody you file for, whether or not there is an " +
            "audit file with their name on it. It works out from each client's entity type and registrations what falls due " +
            "and when, and on the day a reminder is due it composes and sends the mail from the firm's own mailbox.", 12)),
        Wrap(Ui.Text("It does not read mail, does not know what any client owes, and never says a client has defaulted.", 12, bold: true)),
        Ui.HStack(8,
            Ui.Button("+ ADD THE FIRST CLIENT", () => EditClient(new ReminderClient(), true), "PrimaryButton"),
            Ui.Button("GET THE BLANK TEMPLATE…", SaveTemplate, "FlatButton"),
            Ui.Button("IMPORT THE FIRM'S LIST FROM EXCEL…", ImportClients, "FlatButton"))), 16);

    /// <summary>
    /// Warning card placed at the top of the despatch view while the firm's block is incomplete.
    /// </summary>
    private FrameworkElement NeedFirm()
    {
        var fix = Ui.WarningRail("The firm's block is not set, so nothing can go out signed. Set it once and every reminder carries it.", "danger");
        var border = Ui.Card(Ui.VStack(8, fix, Ui.Button("SET THE FIRM'S BLOCK…", FirmDialog, "PrimaryButton")), 12);
        border.Margin = new Thickness(0, 0, 0, 10);
        return border;
    }

    /// <summary>
    /// Warning card placed at the top of the despatch view while no mailbox is configured.
    /// </summary>
    private FrameworkElement NeedAccount()
    {
        var fix = Ui.WarningRail("No mailbox is set up on this PC. Reminders will be worked out and held, and nothing will go out until one is.", "danger");
        var border = Ui.Card(Ui.VStack(8, fix, Ui.Button("SET UP THE MAILBOX…", AccountDialog, "PrimaryButton")), 12);
        border.Margin = new Thickness(0, 0, 0, 10);
        return border;
    }

    /// <summary>
    /// Section heading with the vertical spacing every view here uses.
    /// </summary>
    private static FrameworkElement Head(string text, string colorKey = "accent")
    {
        var head = Ui.SectionHead(text, colorKey);
        head.Margin = new Thickness(0, 20, 0, 8);
        return head;
    }

    /// <summary>
    /// Muted wrapping note with a small top margin, used for empty states and prompts.
    /// </summary>
    private static FrameworkElement Note(string text)
    {
        var note = Ui.Text(text, 11.5, color: "muted");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, 4, 0, 0);
        return note;
    }

    private static TextBlock Wrap(TextBlock t) { t.TextWrapping = TextWrapping.Wrap; return t; }

    /// <summary>
    /// Monospaced, vertically centred text for times, dates and counts in table cells.
    /// </summary>
    private static TextBlock Mono(string text)
    {
        var t = Ui.Text(text, 11);
        t.FontFamily = Ui.Mono;
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>
    /// Right and bottom margins so stamps in a WrapPanel do not touch.
    /// </summary>
    private static Border Pad(Border b) { b.Margin = new Thickness(0, 0, 5, 5); return b; }

    /// <summary>
    /// Chooses the stamp colour from the outcome text; any text not listed, such as "Cancelled",
    /// gets the muted colour.
    /// </summary>
    private static Border Stamp(string outcome) => outcome switch
    {
        "Sent" => Ui.Stamp(outcome, "status_done", 9.5),
        "Held" => Ui.Stamp(outcome, "status_ip", 9.5),
        "Failed" or "Parked" or "Bad address" or "No address" => Ui.Stamp(outcome, "danger", 9.5),
        "Skipped" or "Off" => Ui.Stamp(outcome, "status_na", 9.5),
        _ => Ui.Stamp(outcome, "muted", 9.5),
    };

    /// <summary>A quiet card with a stamp and, where status colour is on, a rail down its left side.</summary>
    private static FrameworkElement Card(string rail, string title, string stamp, string body,
        (string Label, Action Do)? action = null)
    {
        var head = new DockPanel();
        // Rail keys map to colours: "bad" is danger, "hold" in progress, "na" not applicable, and
        // anything else done. The same mapping is repeated for the rail below.
        var badge = Ui.Stamp(stamp, rail switch { "bad" => "danger", "hold" => "status_ip", "na" => "status_na", _ => "status_done" }, 8.5);
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(badge);
        var t = Ui.Text(title, 12.5, bold: true);
        t.TextWrapping = TextWrapping.Wrap;
        head.Children.Add(t);
        var col = new List<UIElement> { head, Wrap(Ui.Text(body, 11.5, color: "muted")) };
        // The button appears only when an action is passed.
        if (action is { } a)
        {
            var b = Ui.Button(a.Label, a.Do, "GhostButton");
            b.FontSize = Ui.Fs(10);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            col.Add(b);
        }
        var border = Ui.Card(Ui.VStack(5, col.ToArray()), 12);
        if (Brand.StatusColour)
        {
            var row = new DockPanel();
            var rule = Ui.Rail(rail switch { "bad" => "danger", "hold" => "status_ip", "na" => "status_na", _ => "status_done" }, 12);
            DockPanel.SetDock(rule, Dock.Left);
            row.Children.Add(rule);
            // The built content is already the border's child, so it is detached before going into
            // the rail row.
            row.Children.Add(Ui.Detach(border.Child));
            border.Child = row;
        }
        return border;
    }

    /// <summary>
    /// A read-only monospaced box, so the text can be selected and copied but not changed.
    /// </summary>
    private static FrameworkElement ReadOnlyBlock(string text) => new TextBox
    {
        Text = text, IsReadOnly = true, Style = Ui.S("InputArea"), FontFamily = Ui.Mono, FontSize = Ui.Fs(11.5),
        MinHeight = 90, TextWrapping = TextWrapping.Wrap,
    };

    private static FrameworkElement Field(string label, FrameworkElement input) =>
        Ui.VStack(2, Ui.Text(label, "MutedText"), input);

    /// <summary>
    /// Returns the trimmed text on OK, including an empty string, or null on cancel; callers use
    /// null to mean abandon.
    /// </summary>
    private string? Ask(string title, string prompt, string initial)
    {
        var box = Ui.Input(initial);
        var dlg = new Window();
        var buttons = Ui.HStack(8, Ui.Button("OK", () => dlg.DialogResult = true, "PrimaryButton"),
            Ui.Button("CANCEL", () => dlg.DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;
        Ui.MakeDialogShell(dlg, title, Ui.VStack(9, Ui.Text(title, "HeadingText"), Wrap(Ui.Text(prompt, 12, color: "muted")), box, buttons), 460);
        dlg.Owner = Owner;
        // The input gets focus once the dialog has loaded.
        dlg.Loaded += (_, _) => box.Focus();
        return dlg.ShowDialog() == true ? box.Text.Trim() : null;
    }

    private void Say(string message) => MessageBox.Show(Owner, message, "Client Reminder Mailer", MessageBoxButton.OK, MessageBoxImage.Information);

    private void Failed(Exception ex)
        => MessageBox.Show(Owner, "That did not work: " + ex.Message, "Client Reminder Mailer", MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Offers to open the saved file; Yes hands the path to the shell so the default program for
    /// that file type opens it.
    /// </summary>
    private void Opened(string path)
    {
        if (MessageBox.Show(Owner, $"Saved to:{Environment.NewLine}{Environment.NewLine}{path}{Environment.NewLine}{Environment.NewLine}Open it now?",
            "Client Reminder Mailer", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// One grouped row of the "coming up" table: send day, title, due date and the number of
    /// clients it covers.
    /// </summary>
    private sealed record ComingRow(DateTime Goes, string Title, DateTime Due, int Count);
}
