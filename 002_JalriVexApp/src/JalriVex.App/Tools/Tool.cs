using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JalriVex.App.Services;
using JalriVex.Core.Licensing;

namespace JalriVex.App.Tools;

using JalriVex.Core;

/// <summary>
/// One of the small programs the firm's people keep asking to be made instead of a question to a
/// chat to be typed and burned.
///
/// A tool is the smallest unit of work in the app: it takes an Excel sheet, or a folder of PDFs,
/// or the client's file the engagement has open, and leaves either a workbook on the desk or a
/// document in the file. What it is not is a calculator — nothing here returns a tax figure, a
/// cut-off or a section of the Act, because those are the practitioner's to decide and the one
/// thing a client may never say is that its software decided.
///
/// What it is is the firm's own labour, done once, in the same form every time, with the
/// citations attached.
/// </summary>
/// <summary>
/// <paramref name="Scan"/> asks a tool whether the open engagement has anything waiting on it,
/// and if so what to say about it — how many of them, and in a short sentence which.
///
/// It is null for a tool that raises nothing — a converter, a sampler — and the shelf then says
/// nothing rather than "ready", because ready was never the question; "nobody is asking this of
/// me" is. It reports through the exact gates the tool's own scanner applies, so the number on the
/// shelf is the number the tool will print and never a flattering recount: for the scrutiny, that
/// is only the replies still owing, beside the rules it knows about but could not run on this
/// client.
///
/// Verification, not review: knowing there is a thing to do first requires reading the book, and
/// that is a read. It writes nothing and certifies nobody.
/// </summary>
public sealed record Tool(string Key, string Name, string Blurb, string Accepts,
                Mod? EngagementMod, Func<ToolHost, FrameworkElement> Build, Func<ToolHost, Waiting>? Scan = null,
                string Tagline = "", string Ink = "accent", string Icon = "");

/// <summary>
/// Whether anything is waiting for the engagement on a tool's shelf — how many, and in a short
/// sentence which one. Null from a tool's own scan means it has nothing to say.
///
/// Lives with <see cref="Tool"/> rather than nested in it.
/// </summary>
public sealed record Waiting(int Count, string Line);

public static class ToolShelf
{
    /// <summary>
    /// The order here is the order of the menu. Each Key is checked against the licence and is the
    /// first half of the running-window key, so keys must stay unique, stable and free of "|".
    /// </summary>
    public static readonly Tool[] All =
    {
        new("challans", "Statutory Challan Extractor",
            "Reads a year of PF, ESI, professional tax, TDS, TCS, GST and GSTR-3B " +
            "challans and says which payments were late, what falls to be disallowed " +
            "under s.36(1)(va), what CARO 3(vii)(a) should say, and which months have " +
            "nothing on file. Saves as Excel; inside an engagement it also files as a " +
            "working paper.",
            "PDF challans — a folder of them, or a selection",
            Mod.Dues, h => new ChallanTool(h).Build(), ChallanTool.Waiting,
            Tagline: "What was paid, and when", Ink: "ink2",
            // A printed form, with a punch at the bounds and two ruled fields to say that what it
            // draws is a challan and nothing else.
            Icon: "M6,3 H18 V21 L15.5,19 L12,21 L8.5,19 L6,21 Z  M9.5,8.5 H14.5  M9.5,12.5 H14.5"),

        new("conso", "TDS/TCS Conso Reader",
            "Opens the quarterly conso files TRACES issues and puts every field of every record on " +
            "screen — the challans, and under them every deductee, PAN, section, rate, amount paid and " +
            "tax deducted. Search and sort the whole return, over as many quarters as are given at once, " +
            "and export what is on screen or all of it to Excel — with the Form 3CD clause 34(a) and " +
            "34(c) tables drawn from it.",
            "TRACES conso files — the .txt inside the download, a folder of them, or a year",
            null, h => new ConsoTool(h).Build(), null, "The TDS returns as filed",
            Ink: "ink1",
            // A return laid as gridded sheets, with the deductee rows drawn under the column of
            // challans — every field of every record, set out the way the conso file sets it.
            Icon: "M4,5.5 H20 V18.5 H4 Z  M4,10 H20  M4,14 H20  M11.2,5.5 V18.5"),

        new("financials", "Financial Statements Generator",
            "Draw the balance sheet, profit and loss, cash flow, notes and ratios " +
            "from a trial balance, in the format the entity reports in. Every figure " +
            "in the workbook is a formula over the grouping, so nothing in it is a " +
            "number somebody typed and called a total.",
            "An Excel trial balance — Tally, Busy or a plain sheet",
            Mod.Financials, h => new FinancialsTool(h).Build(), FinancialsTool.Waiting, "Balance sheet, P&L and notes",
            Ink: "ink3",
            // The rising bar chart the balance sheet and profit and loss are drawn as.
            Icon: "M4,20 H20  M7.5,20 V12.5  M12,20 V7.5  M16.5,20 V10.5"),

        new("scrutiny", "Ledger Scrutiny",
            "Puts the client's whole daybook through the scrutiny catalogue, whose rules " +
            "know what every ledger IS — the Schedule III head and note line the FINANCIALS " +
            "tab already carries. Integrity and the tie to the trial balance, the Rule 11(g) " +
            "audit trail, SA 240 journal testing, abnormal postings, the s.40A(3) / 269SS / " +
            "269ST / 269T / 43B / TDS limits, CARO 2020, SA 520 analytics and cut-off. Give " +
            "it the vendor, customer and employee masters and it also reads the book by " +
            "counterparty — is this party who the master says, is one supplier maintained as " +
            "three, is it somebody on the payroll, was one liability booked twice. Give it the " +
            "client's related-party workbook and the RELATED PARTIES tab fills itself. It is " +
            "SA 240.32(a)(i) over the population, not a sample — every entry it raises is " +
            "raised for enquiry, never as a finding of fraud.",
            "The client's daybook — Tally, SAP, Zoho, QuickBooks or Marg, or this app's own " +
            "template — and, optionally, the vendor / customer / employee masters and the " +
            "related-party workbook",
            Mod.Scrutiny, h => new ScrutinyTool(h).Build(), ScrutinyTool.Waiting, "Every entry, put to the rules",
            Ink: "ink4",
            // A ledger and a magnifier over it — every entry put to the rules, each found on its page.
            Icon: "M4,6.5 H14  M4,10 H10  M19.6,14 A5,5 0 1,1 9.6,14 A5,5 0 1,1 19.6,14  M18.3,17.6 L21,20.4"),

        new("sampling", "Statistical Sample Selector",
            "Selects the items to be tested out of a voucher register, a ledger or any sheet with " +
            "an amount column — at random, by value, or across value bands — and re-draws until the " +
            "sample's mean, median and standard deviation each sit within a stated tolerance of the " +
            "population's. Records the seed and a fingerprint of the population, so the working paper " +
            "can say how the sample was drawn and be checked on it.",
            "An Excel sheet — a daybook, a ledger, a list of bills",
            null, h => new SamplingTool(h).Build(), null, "What to test, and why",
            Ink: "ink6",
            // A funnel with a marker dropping through it — the sample taken out of the population.
            Icon: "M4,5 H20 L14,12.5 V20 L10,18 V12.5 Z"),

        new("pdf", "PDF Workbench",
            "Merge, split, compress, rotate and convert client PDFs — to Word, to Excel, to " +
            "PowerPoint, to images, and images back to PDF — entirely on this computer. It is " +
            "here because the alternative the profession actually uses is uploading the client's " +
            "bank statements, trial balance or draft financials to a free conversion website, " +
            "which is a disclosure of information acquired in a professional engagement that " +
            "nobody consciously decided to make. It reads no figure and reaches no conclusion: it " +
            "changes the shape of the file, never what is in it. Inside an engagement it works on " +
            "the PDFs already attached and can file the result back in.",
            "PDFs, and JPEG or PNG images",
            null, h => new PdfTool(h).Build(), PdfTool.Waiting, "Client PDFs, without a website",
            Ink: "ink5",
            // A page with a corner turned down, and the arrow out the bottom that means it left the
            // building — the file, converted here rather than handed to a website.
            Icon: "M5.5,17.5 V3 H15.5 V5  M8.5,6.5 H15 L19,10.5 V21 H8.5 Z  M15,6.5 V10.5 H19"),

        new("remind", "Client Reminder Mailer",
            "Holds the firm's own client list and works out from each client's entity type and " +
            "registrations what falls due and when — the monthly dues, the quarterly returns and " +
            "advance tax, the annual filings, and the firm's own standing requests. On the day a " +
            "reminder is due, while the app is open, it composes the mail and sends it from the " +
            "firm's mailbox after a fifteen-minute hold anybody can stop it in. It never says a " +
            "client has defaulted.",
            "Nothing — its own client register, seeded by hand or from Excel",
            null, h => new ReminderTool(h).Build(), null, "What each client owes, mailed",
            Ink: "ink7",
            // A letter and the clock that sends it.
            Icon: "M4,6 H20 V18 H4 Z  M4,6.6 L12,13 L20,6.6"),

        new("peerreview", "Peer Review",
            "Runs the firm's own peer review before the reviewer does. Takes an engagement and says " +
            "what the file answers, what it does not, and what cannot be established from it at all " +
            "— against the Peer Review Manual's own checklist of documents and the Standards a " +
            "reviewer tests. Holds the firm's Form 1: Part A, the six Part B sections on general " +
            "controls under SQC 1, and the AQMM self-evaluation, in both v1.0 and v2.0. Draws " +
            "Annexure A — every assurance client of the period with its signing partner, quality " +
            "review, turnover, borrowings and net worth — from the firm's own library rather than by " +
            "hand. It never says the firm will pass, and it never touches the Board's portal.",
            "Nothing — the firm's own library of client files, and its answers",
            null, h => new PeerReviewTool(h).Build(), null, "Before the reviewer arrives",
            Ink: "ink8",
            // A ruled form with a tick in it — the checklist done against its own documents.
            Icon: "M5,3 H19 V21 H5 Z  M8,7.5 H16  M8,10.5 H13  M15.9,15.4 A2.6,2.6 0 1,1 10.7,15.4 A2.6,2.6 0 1,1 15.9,15.4  M11.6,17.6 L11.6,20.4 L13.3,19.4 L15,20.4 L15,17.6"),

        new("itjson", "Income Tax JSON to Excel",
            "Opens the Annual Information Statement the e-filing portal issues as JSON — encrypted, " +
            "with the PAN and date of birth — and lays every line of it out in Excel: Part A, a " +
            "summary by information category, every source, and one sheet per category with every " +
            "transaction and the TDS or TCS against it, the taxes paid, the refunds and the " +
            "feedback given. A line the source has since superseded is kept and shaded, and not " +
            "counted. Other income-tax JSON will follow the AIS.",
            "The AIS JSON from the e-filing portal — AIS → Download → JSON",
            null, h => new ItJsonTool(h).Build(), null, "The AIS, laid out in Excel",
            Ink: "ink9",
            // The braces the whole statement is enclosed in — the file being laid out.
            Icon: "M8.5,4 C6.6,4 6.6,5.2 6.6,7 V10 C6.6,11.2 5.9,12 4.6,12 C5.9,12 6.6,12.8 6.6,14 V17 " +
                "C6.6,18.8 6.6,20 8.5,20  M15.5,4 C17.4,4 17.4,5.2 17.4,7 V10 C17.4,11.2 18.1,12 19.4,12 " +
                "C18.1,12 17.4,12.8 17.4,14 V17 C17.4,18.8 17.4,20 15.5,20  M10,9 H14  M10,12 H14  " +
                "M10,15 H14"),
    };

    /// <summary>
    /// The tools the host may open: inside an engagement, only those whose module the
    /// engagement's profile includes; outside one, all of them.
    /// </summary>
    public static IEnumerable<Tool> For(ToolHost host) =>
        All.Where(t => !host.InEngagement || !t.EngagementMod.HasValue
                       || host.Eng!.Profile.Has(t.EngagementMod.Value));

    /// <summary>
    /// What the engagement has waiting on this tool, and what the shelf is to say about it.
    ///
    /// A tool offers a <see cref="Tool.Scan"/> only where one is asking it something, and a tool
    /// without one — a converter, a sampler — is silent rather than ready, because ready was never
    /// the question.
    /// </summary>
    public static int Waiting(ToolHost host) =>
        host.InEngagement ? For(host).Sum(t => t.Scan?.Invoke(host)?.Count ?? 0) : 0;

    // Every tool that is up on the desk, by the engagement (or file) it was called away from and
    // which tool it is, so that asking for it again finds the running copy here.
    private static readonly Dictionary<string, Window> Running = new();

    /// <summary>
    /// Opens the tools menu beneath <paramref name="anchor"/>: one entry per tool, with its name
    /// and what the engagement has waiting on it side by side.
    /// </summary>
    public static void Menu(FrameworkElement anchor, Window owner, DocumentSession? session = null,
                Engagement? eng = null)
    {
        // One host serves the whole menu, so every entry's scan and Click see the same session and
        // engagement, and none carries a preset.
        var host = new ToolHost(session, eng, owner);
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };

        // Read once per opening. A plan change shows only the next time the menu is opened.
        var ent = Entitlements.Current;
        // The engagement's modules filter first, then the licence. A tool outside the engagement's
        // profile is not listed at all, while one outside the plan is listed but disabled.
        foreach (var tool in For(host))
        {
            // A tool the licence does not include is still shown, disabled — so the plan the client
            // pays for is visible, and the catalogue reads as what they have bought rather than a
            // different product to theirs.
            bool unlocked = ent.Has(tool.Key);
            // Evaluated once, when the menu opens.
            string sub = unlocked
                ? (!host.InEngagement ? "" : (tool.Scan?.Invoke(host)?.Line ?? ""))
                : "not in your " + (ent.Tier.Length > 0 ? ent.Tier.ToLowerInvariant() + " " : "") + "plan";
            // Here sub is empty when the tool is unlocked outside an engagement, or when its scan
            // is absent or returns null. For a locked tool it reads "not in your basic plan", or
            // "not in your plan" when the tier is empty.
            var name = Ui.Text(tool.Name, 12.5, false, unlocked ? "text" : "muted");
            name.VerticalAlignment = VerticalAlignment.Center;

            // Name at the left, waiting for the engagement at the right — one line, one read.
            var mark = ToolIcons.Mark(tool.Icon, unlocked ? tool.Ink : "muted", 22);
            // The 10 units keep the icon clear of the name.
            mark.Margin = new Thickness(0, 0, 10, 0);
            var line = new DockPanel { MinWidth = 260 };
            // DockPanel fills its last child, so the mark and the note must be docked and added
            // before the name.
            DockPanel.SetDock(mark, Dock.Left);
            line.Children.Add(mark);
            if (sub.Length > 0)
            {
                var note = Ui.Text(sub, 11, false, "muted");
                note.FontFamily = Ui.Mono;
                // The 24 units keep the waiting line from running into a long tool name at the 260
                // minimum width.
                note.Margin = new Thickness(24, 0, 0, 0);
                note.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(note, Dock.Right);
                line.Children.Add(note);
            }
            // The name goes in last so it takes whatever width the mark and the note leave.
            line.Children.Add(name);
            // A disabled MenuItem raises no Click, so a locked tool never reaches Run from here.
            // The menu relies on this instead of the check in Open.
            var it = new MenuItem { Header = line, IsEnabled = unlocked, ToolTip = Ui.Tip(tool.Blurb, 340) };
            // The menu calls Run directly with a preset-free host, so a copy already open for this
            // tool and this engagement or file is brought forward.
            it.Click += (_, _) => Run(tool, host, owner);
            menu.Items.Add(it);
        }
        // With no entries the popup is never opened, so no empty menu appears under the anchor.
        if (menu.Items.Count == 0) return;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opens <paramref name="key"/> directly, passing its source file along as a preset: the
    /// ledger's workbook, at the ledger it cites.
    /// </summary>
    public static void Open(string key, Window owner, DocumentSession? session = null, Engagement? eng = null,
                   ToolPreset? preset = null)
    {
        // The preset rides on the host. That decides in Run whether an open copy is reused or
        // replaced.
        var host = new ToolHost(session, eng, owner) { Preset = preset };
        // The lookup runs over For(host), not All. Inside an engagement whose profile lacks the
        // tool's module, the call does nothing even when the plan includes it.
        var tool = For(host).FirstOrDefault(t => t.Key == key);
        // An unknown or filtered-out key returns silently, with no message.
        if (tool is null) return;
        // The plan is checked at the launch point itself, not only where the shelf draws its
        // locks — a tool can be called from a button the tier hides elsewhere. Shown in a message
        // box, never raised.
        var ent = Entitlements.Current;
        // The plan is checked only after the module filter. A tool the engagement cannot use never
        // produces an upsell.
        if (!ent.Has(tool.Key))
        {
            MessageBox.Show(owner, ent.UpsellFor(tool.Name), tool.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // From here on, Run is reached only with a tool that is both in the engagement's profile
        // and in the plan.
        Run(tool, host, owner);
    }

    // Every tool opens in its own window, so the grid behind it stays put — a tool with unread
    // output is never buried under whatever was clicked last — and two copies can sit side by
    // side, one tool per file or per engagement. Asked for again it is brought forward rather
    // than duplicated, because two copies of one tool writing to the same folder is how a
    // working paper ends up saved twice under two names.
    private static void Run(Tool tool, ToolHost host, Window owner)
    {
        // A second engagement is a second piece of work, and the two should sit side by side,
        // one tool per client. So the key is the pair — the tool, and the thing it is working on.
        string key = tool.Key + "|" + (host.Eng?.Id ?? host.Session?.Path ?? "");
        // Outside an engagement and without a session, the key is just the tool's key plus "|".
        // Every such call then shares one window per tool.
        if (host.Preset is null && Running.TryGetValue(key, out var open))
        {
            // This brings the running copy forward without building a new tool. A host given to
            // this call is dropped.
            WindowActivation.Activate(open);
            return;
        }
        // A preset is asking for the tool at a particular state, and the window that's already
        // open can't answer for it, so the open one is closed and the tool is built afresh.
        if (host.Preset is not null && Running.TryGetValue(key, out var stale)) stale.Close();

        // A stale copy for the same key has already been closed above. The new window never sits
        // beside it.
        var win = new Window
        {
            Title = host.InEngagement
                ? $"{tool.Name} — {host.Eng!.Label} — {host.ClientName}"
                : tool.Name,
            Width = 1120, Height = 820,
            Owner = owner,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // A resource reference, not a fixed brush, so the background follows later changes to
        // "C.bg".
        win.SetResourceReference(Control.BackgroundProperty, "C.bg");
        // Closing the window ends the tool and frees its key for the next copy.
        win.Closed += (_, _) =>
        {
            // The window lets go of the tool's element tree once it closes.
            win.Content = null;
            // This removes by key, not by window. It must run before the replacement registers, or
            // it would drop the replacement's entry.
            Running.Remove(key);
        };
        // Registration comes after any stale copy is closed, because that copy's Closed handler
        // removes by the same key. It comes before Build, so the slot is taken even while the tool
        // is being built.
        Running[key] = win;
        // Build receives the host with its preset, so a replacement opened for a preset starts at
        // that state.
        win.Content = tool.Build(host);
        WindowActivation.Show(win);
    }
}
