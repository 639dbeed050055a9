/*
 * Builds the modal Network Sharing window. From it, one PC can hold the firm's library folder,
 * share it over SMB and open the firewall, and every other PC can connect to that folder. Show
 * picks one of three panels from FirmLibrary state (not configured, host or client) and rebuilds
 * the body after any action that changes that state. Each panel reports through a shared say
 * callback that writes one status line. Changes to the library go through SetUpHost or Connect,
 * which call FirmLibrary.Use; discovery goes through LibraryBeacon, and share checks and changes
 * run PowerShell. JoinFound and OpenJoinFile reuse Connect without the window, using Report to
 * turn its messages into message boxes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.Core;

namespace JalriVex.App.Dialogs;

public static class LibraryDialog
{
    /// <summary>
    /// SMB share name used by SharedPath, ShareOnNetwork and Unshare, and for the UNC path
    /// NetworkPath falls back to; it is placed inside single-quoted PowerShell strings, so changing
    /// it changes which share all of them look up.
    /// </summary>
    public const string ShareName = "JalriVex";

    /// <summary>
    /// Builds the window, then blocks in ShowDialog until CLOSE or the window's own close ends it.
    /// </summary>
    public static void Show(Window owner)
    {
        var dlg = new Window();
        var body = new StackPanel();
        // The status line lives outside body, so its message survives each Rebuild and stays
        // visible after the panel has been swapped.
        var status = Ui.Text("", 12);
        status.TextWrapping = TextWrapping.Wrap;

        // Colours are theme resource keys built as "C." plus the name, so "danger" looks up
        // "C.danger"; SetResourceReference keeps the colour following the theme rather than
        // copying a brush once.
        void say(string text, string colour = "muted")
        {
            status.Text = text;
            status.SetResourceReference(TextBlock.ForegroundProperty, "C." + colour);
        }

        // Clears and refills body, passing itself in as rebuild so a panel can trigger a fresh
        // choice of panel after it changes the library settings.
        void Rebuild()
        {
            body.Children.Clear();
            // Order matters: an unconfigured PC gets the chooser before IsHost is even consulted,
            // and only a configured non-host falls through to the client panel.
            if (!FirmLibrary.IsConfigured)      foreach (var e in ChoosePanel(dlg   , say, Rebuild)) body.Children.Add(e);
            else if (FirmLibrary.IsHost)        foreach (var e in HostPanel(dlg     , say, Rebuild)) body.Children.Add(e);
            else                                foreach (var e in ClientPanel(dlg   , say, Rebuild)) body.Children.Add(e);
        }

        // Fills body once before the shell is built, so the first frame already shows the right
        // panel.
        Rebuild();

        var actions = Ui.HStack(8,
            Ui.Button("CLOSE", () => { dlg.DialogResult = true; }, "PrimaryButton"));
        actions.HorizontalAlignment = HorizontalAlignment.Right;

        Ui.MakeDialogShell(dlg, "Network Sharing", Ui.VStack(10,
            Ui.Text("Share client files across the office", "HeadingText"),
            Wrapped("All the firm's .telvonor files live in one folder on one PC. Everybody " +
                "opens them from there, and more than one person can work in the same " +
                "file at the same time — each person's work is merged in as it is saved."),
            Ui.Rule("border", 8, 8),
            body,
            Ui.Rule("border", 10, 6),
            status,
            actions), 640);

        // Owner must be set before ShowDialog so the dialog stays centred on and above the calling
        // window.
        dlg.Owner = owner;
        dlg.ShowDialog();
    }

    /// <summary>First run on a PC that has never been part of a library.</summary>
    static IEnumerable<UIElement> ChoosePanel(Window dlg, Action<string, string> say, Action rebuild)
    {
        // The panels are iterators, so none of this runs until Rebuild enumerates them; every
        // enumeration creates fresh controls and handlers. The firm box starts from the saved
        // preference and falls back to a sample name.
        var firmBox = Ui.Input(App.Prefs.LibraryFirm.Length > 0 ? App.Prefs.LibraryFirm : "Just Consultants");
        var pathBox = Ui.Input("");

        var hostBtn = Ui.Button("KEEP THE FILES ON THIS PC…", () =>
        {
            // Cancelling the folder picker gives null and leaves everything as it was.
            var folder = ChooseFolder(DefaultHostFolder());
            if (folder is null) return;
            // Only a successful setup rebuilds, which moves the window from this chooser to the
            // host panel.
            if (SetUpHost(folder, firmBox.Text.Trim(), dlg, say)) rebuild();
        }, "PrimaryButton");

        var connectBtn = Ui.Button("CONNECT", () =>
        {
            // Connect validates the typed path itself (empty, unreachable, synced) and reports
            // through say, so nothing is checked here.
            if (Connect(pathBox.Text.Trim(), firmBox.Text.Trim(), dlg, say)) rebuild();
        }, "PrimaryButton");

        var browseBtn = Ui.Button("BROWSE…", () =>
        {
            // The picker opens at whatever is already typed, if that folder exists.
            var folder = ChooseFolder(pathBox.Text);
            if (folder is not null) pathBox.Text = folder;
        }, "GhostButton");

        // Declared first and assigned after, so the handler can refer to its own button to disable
        // and re-enable it.
        Button? findBtn = null;
        findBtn = Ui.Button("FIND IT ON THE NETWORK", async () =>
        {
            // Disabled while awaiting so a second press cannot start an overlapping discovery.
            findBtn!.IsEnabled = false;
            say("Looking…", "muted");
            // Look never throws: failures are logged and come back as an empty list, so this
            // branch also covers a network error.
            var found = await Look();
            findBtn.IsEnabled = true;

            if (found.Count is 0)
            {
                say("Nothing found. The office PC must have Just Audit running for this; otherwise " +
                    "paste the path or open a join file.", "danger");
                return;
            }
            // With two or more answers nothing is filled in; the user is shown every library and
            // host and must paste the right path.
            if (found.Count > 1)
            {
                say("More than one computer answered — only one of them can be your firm library, and the " +
                    "other is either a second office or somebody impersonating it. Do NOT guess: ask which " +
                    "path is right and paste it in. The answers were " +
                    string.Join(" · ", found.Select(a => $"{a.Library} (on {a.Host})")), "danger");
                return;
            }
            // One answer only fills the boxes; connecting still needs a press of CONNECT, so the
            // user sees the path first.
            var f = found[0];
            pathBox.Text = f.Library;
            // An empty firm from the answer leaves the user's typed firm in place.
            if (f.Firm.Length > 0) firmBox.Text = f.Firm;

            // Not proof that this is the right firm, just proof that somebody shares a folder called
            // this on a machine called that. Say so.
            say(f.HasMarker
                    ? $"Found {f.Firm} on {f.Host}. {ByAddressNote(f)}" +
                      "Check the path is the one you expect, then press CONNECT."
                    : f.Host + " answered with " + f.Library + ", but that folder does not carry a " +
                      "firm-library marker. Do not connect unless you know that path is right.",
                f.HasMarker ? "ok" : "danger");
        }, "GhostButton");

        var joinFileBtn = Ui.Button("OPEN A JOIN FILE…", () =>
        {
            // The first filter entry limits the picker to join files by default, with all files as
            // an option.
            var dlgFile = new OpenFileDialog { Filter = "Firm library (.pnashare)|*.pnashare|All files|*.*" };
            if (dlgFile.ShowDialog() is not true) return;
            // Only a result that deconstructs into a folder and a firm counts as a join file;
            // anything else stops here with a warning.
            if (FirmLibrary.ReadJoinFile(dlgFile.FileName) is not (var folder, var firm))
            { say("That file is not a firm library join file.", "danger"); return; }

            // Like discovery, a join file only fills the boxes and waits for CONNECT.
            pathBox.Text = folder;
            if (firm.Length > 0) firmBox.Text = firm;
            say("Found the library for " + firm + ". Press CONNECT to use it.", "ok");
        }, "GhostButton");

        // The three secondary buttons are set smaller than the primary CONNECT and host buttons.
        foreach (var b in new[] { browseBtn, findBtn!, joinFileBtn }) b.FontSize = 11;

        // Elements are yielded in display order; Rebuild adds them to body as they come.
        yield return Ui.Text("Firm name:", "MutedText");
        yield return firmBox;

        yield return RoleCard("THIS PC KEEPS THE FILES", "accent",
            "Pick this on the office PC that is left switched on. It makes the folder, shares it " +
            "on the network and opens the firewall — Windows asks for administrator permission once.",
            hostBtn);

        yield return RoleCard("THIS PC CONNECTS TO ANOTHER", "muted",
            "Pick this on everybody else's PC. Find the library on the network, open the join " +
            "file the office PC sent you, or paste its path.",
            Ui.VStack(8,
                Ui.Text("Network folder:", "MutedText"),
                pathBox,
                Ui.HStack(8, connectBtn, browseBtn, findBtn!, joinFileBtn)));
    }

    /// <summary>This PC holds the files.</summary>
    static IEnumerable<UIElement> HostPanel(Window dlg, Action<string, string> say, Action rebuild)
    {
        // The folder is read once when the panel is built, and CHANGE and REPAIR both use this
        // captured value until the next rebuild.
        var folder = FirmLibrary.Folder;
        var shareLine = Ui.Text("Checking the share…", 12, color: "muted");
        shareLine.TextWrapping = TextWrapping.Wrap;
        shareLine.FontFamily = Ui.Mono;

        // Asking PowerShell can take several seconds, so do it off the UI thread.
        _ = Task.Run(() => ShareReport(folder)).ContinueWith(t => dlg.Dispatcher.Invoke(() =>
        {
            // ShareReport catches its own failures, so t.Result does not throw here;
            // Dispatcher.Invoke is needed because the continuation runs off the UI thread and
            // shareLine belongs to it.
            shareLine.Text = t.Result.line;
            shareLine.SetResourceReference(TextBlock.ForegroundProperty, "C." + t.Result.colour);
        }));

        var changeBtn = Ui.Button("CHANGE FOLDER…", () =>
        {
            var path = ChooseFolder(folder);
            if (path is null) return;

            // Both paths are made absolute, stripped of trailing backslashes and compared
            // case-insensitively, so "C:\Lib\" and "c:\lib" count as the same folder.
            if (Path.GetFullPath(path).TrimEnd('\\').Equals(Path.GetFullPath(folder).TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase))
            { say("That is already the library folder.", "muted"); return; }

            // Anything but Yes, including closing the box, abandons the move.
            if (MessageBox.Show(dlg,
                    "Move the library to:" + Environment.NewLine + path + Environment.NewLine +
                    Environment.NewLine +
                    "The client files themselves are not moved — copy or move them into the new folder " +
                    "yourself. Everybody else keeps using the same network path, which will point at the " +
                    "new folder from now on." + Environment.NewLine + Environment.NewLine +
                    "Change it?",
                    Brand.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The firm name is kept from preferences; only the folder changes, and the share is
            // pointed at it again by the same setup.
            if (SetUpHost(path, App.Prefs.LibraryFirm, dlg, say)) rebuild();
        }, "FlatButton");

        var reshareBtn = Ui.Button("REPAIR THE SHARE", () =>
        {
            // Repair reruns the whole setup on the current folder, which the idempotent script
            // turns into a fix for a missing or misdirected share.
            if (SetUpHost(folder, App.Prefs.LibraryFirm, dlg, say)) rebuild();
        }, "GhostButton");

        var joinFileBtn = Ui.Button("SAVE A JOIN FILE…", () =>
        {
            var dlgFile = new SaveFileDialog { FileName = "Firm Library.pnashare", Filter = "Firm library (.pnashare)|*.pnashare" };
            if (dlgFile.ShowDialog() is not true) return;

            // The join file holds NetworkPath (the saved share, or the UNC built from ShareName)
            // together with the firm, which is what ReadJoinFile gives back on the other PCs.
            FirmLibrary.WriteJoinFile(dlgFile.FileName, NetworkPath(), App.Prefs.LibraryFirm);
            say("Send " + Path.GetFileName(dlgFile.FileName) +
                " to the team — they open it from this window.", "ok");
        }, "GhostButton");

        var stopBtn = Ui.Button("STOP SHARING", () =>
        {
            // Only OK continues; Cancel or closing the box leaves sharing as it is.
            if (MessageBox.Show(dlg,
                    "This PC will stop being the firm library." + Environment.NewLine + Environment.NewLine +
                    "The files stay exactly where they are and nothing is deleted, but the other PCs will " +
                    "not be able to reach them until sharing is set up again.",
                    Brand.Name, MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            // Unshare gives null on success and a user-facing message otherwise.
            var error = Unshare();                   // while the knowledge of where it is still exists

            // Share and Folder are cleared even when Unshare failed; the failure is then reported
            // in the status line instead.
            FirmLibrary.Share = "";
            FirmLibrary.Folder = "";
            // A failure message is shown in the danger colour, while success uses muted.
            say(error ?? "This PC is no longer the firm library. The files are untouched.",
                error is null ? "muted" : "danger");
            rebuild();
        }, "GhostButton");

        foreach (var b in new[] { reshareBtn, joinFileBtn, stopBtn }) b.FontSize = 11;

        yield return Stamped("THIS PC KEEPS THE FILES", "accent",
            "Everybody in the office works from this machine's folder. Leave Just Audit open here — " +
            "it is also the PC that takes the backups.");

        yield return Field("Folder on this PC", folder);
        yield return Field("The team connects to", NetworkPath());
        yield return shareLine;

        yield return Ui.HStack(8, changeBtn, reshareBtn, joinFileBtn);

        // The warning appears only when the folder lies inside a synced service.
        if (SyncedFolder.ServiceFor(folder) is { } service)
            yield return Warn($"This folder is inside {service}. Shared editing needs every PC on the same copy " +
                              $"of the file, and {service} gives each one its own — move the library onto this PC's " +
                              "own disk and use the backup folder below for the off-site copy instead.");

        yield return Ui.Rule("border", 10, 6);
        // The backup controls are added inline as part of this panel.
        foreach (var e in BackupPanel(say)) yield return e;

        yield return Ui.Rule("border", 10, 6);
        yield return stopBtn;
    }

    /// <summary>Where the automatic copies go, and a button to test that they do.</summary>
    static IEnumerable<UIElement> BackupPanel(Action<string, string> say)
    {
        // Starts from the configured backup folder, else a suggested synced folder, else empty.
        var box = Ui.Input(LibraryBackup.Folder.Length > 0 ? LibraryBackup.Folder : SyncedFolder.SuggestedBackupFolder() ?? "");
        var state = Ui.Text(LibraryBackup.Status(), 12, color: "muted");
        state.TextWrapping = TextWrapping.Wrap;

        var useBtn = Ui.Button("USE THIS FOLDER", () =>
        {
            var path = box.Text.Trim();
            // An empty box is refused before anything is created or saved.
            if (path.Length is 0)
            { say("Choose a folder inside OneDrive or Google Drive first.", "danger"); return; }

            try
            {
                // CreateDirectory does nothing if the folder exists; a bad path or missing
                // permission throws and is reported by the catch below.
                Directory.CreateDirectory(path);
                // The folder is saved before Start so the backups start against the new location.
                LibraryBackup.Folder = path;
                LibraryBackup.Start();
                state.Text = LibraryBackup.Status();

                // A folder outside any synced service is still accepted, but the message says it
                // is only a local copy.
                var service = SyncedFolder.ServiceFor(path);
                say(service is null ? "Finished files will be copied here. (This folder is not in OneDrive or Google Drive, so it is a local copy only.)"
                                    : $"Finished files will be copied here, and {service} takes them from there.", "ok");
            }
            catch (Exception error) { say("Could not use that folder: " + error.Message, "danger"); }
        }, "FlatButton");

        var browseBtn = Ui.Button("BROWSE…", () =>
        {
            var path = ChooseFolder(box.Text);
            if (path is not null) box.Text = path;
        }, "GhostButton");

        var nowBtn = Ui.Button("BACK UP NOW", () =>
        {
            var path = box.Text.Trim();
            if (path.Length is 0) { say("Choose a backup folder first.", "danger"); return; }

            // Only a box that differs from the saved folder, by exact string, is set up again;
            // "D:\B" and "D:\B\" count as different and rerun the setup.
            if (path != LibraryBackup.Folder)
            {
                try { Directory.CreateDirectory(path); LibraryBackup.Folder = path; LibraryBackup.Start(); }
                catch (Exception error) { say("Could not use that folder: " + error.Message, "danger"); return; }
            }

            state.Text = "Copying…";
            // Nudge starts a copy and returns, so the status line says Copying… rather than a
            // result.
            LibraryBackup.Nudge();

            // The copy is still happening in the background, so check back a moment later for how it went.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // One-shot timer: it stops on its first tick, two seconds later, and shows whatever
            // status exists then, which may still be mid-copy.
            timer.Tick += (_, _) => { timer.Stop(); state.Text = LibraryBackup.Status(); };
            timer.Start();
        }, "GhostButton");

        foreach (var b in new[] { browseBtn, nowBtn }) b.FontSize = 11;

        // The explanation sits above the box so the user reads why the live folder must stay
        // unsynced.
        yield return Ui.SectionHead("A copy in OneDrive or Google Drive", "accent");
        yield return Wrapped("The live files must not sit in a synced folder — shared editing needs " +
                             "everybody on the same copy. Instead this PC drops a finished copy of each " +
                             "file here as soon as it is closed, which gives the off-site copy, the " +
                             "version history and the recycle bin without the conflicts.");
        yield return box;
        yield return Ui.HStack(8, useBtn, browseBtn, nowBtn);
        yield return state;
    }

    /// <summary>Another PC.</summary>
    static IEnumerable<UIElement> ClientPanel(Window dlg, Action<string, string> say, Action rebuild)
    {
        // The host name is read once and used in both the heading and the backup note.
        var host = FirmLibrary.HostName;

        var changeBtn = Ui.Button("CONNECT SOMEWHERE ELSE…", () =>
        {
            // The picker opens at the current library folder if it can be reached.
            var path = ChooseFolder(FirmLibrary.Folder);
            if (path is null) return;
            // The saved firm is passed in, but Connect prefers any firm recorded in the new
            // folder.
            if (Connect(path, App.Prefs.LibraryFirm, dlg, say)) rebuild();
        }, "FlatButton");

        Button? findBtn = null;
        findBtn = Ui.Button("FIND IT AGAIN", async () =>
        {
            // Same self-disabling pattern as the chooser's FIND button.
            findBtn!.IsEnabled = false;
            say("Looking…", "muted");
            var found = await Look();
            findBtn.IsEnabled = true;

            if (found.Count is 0)
            { say("Nothing answered on the network. The office PC must have Just Audit open.", "danger"); return; }
            // Several answers are listed and the user must paste the path instead of picking one.
            if (found.Count > 1)
            {
                say("More than one computer answered. Only one of them can be your firm library. Reconnect " +
                    "by pasting the path you know is right: " +
                    string.Join(" · ", found.Select(a => $"{a.Library} (on {a.Host})")), "danger");
                return;
            }

            // Even a single answer is never used without the marker check and a confirmation
            // below.
            var f = found[0];

            // Repairing a share that went missing is exactly the case where the path on file is the RIGHT
            // one and the discovery answered for somebody else. So never repoint automatically — show the
            // confirmation even when only one machine answered, and say clearly if that answer is not our
            // library at all rather than quietly doing nothing.
            if (!f.HasMarker)
            {
                say(f.Host + " answered with " + f.Library + ", but that folder carries no firm-library " +
                    "marker. Paste the path you know is right instead.", "danger");
                return;
            }

            // Only Yes reconnects; the address note is added when the answer came by address
            // rather than by name.
            if (MessageBox.Show(
                    $"Reconnect this PC to:\n\n{f.Library}\n\n" +
                    $"answered by {f.Host} ({f.Firm})?" + (f.ByAddress ? "\n\n" + ByAddressNote(f) : ""),
                    Brand.Title("firm library"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // The firm from the answer is passed in, though Connect still prefers one already
            // recorded in the folder.
            if (Connect(f.Library, f.Firm, dlg, say)) rebuild();
        }, "GhostButton");

        var forgetBtn = Ui.Button("DISCONNECT", () =>
        {
            // Only Folder is cleared; the files and anything stored locally stay untouched.
            FirmLibrary.Folder = "";
            say("This PC is no longer connected to a firm library. Your own files are untouched.", "muted");
            rebuild();
        }, "GhostButton");

        foreach (var b in new[] { findBtn!, forgetBtn }) b.FontSize = 11;

        // With no firm name the heading is just CONNECTED.
        var firm = FirmLibrary.FirmName;
        yield return Stamped(firm.Length > 0 ? "CONNECTED TO " + firm.ToUpperInvariant() : "CONNECTED", "ok",
            (host.Length > 0 ? "The files are kept on " + host + ". " : "The files are kept on another PC. ") +
            "You open them from the FIRM LIBRARY on the home screen, and your work is merged in as you save.");

        // Field shows a dash for an empty value, so an unknown firm still gets a row.
        yield return Field("Firm", firm);
        yield return Field("Network folder", FirmLibrary.Folder);

        yield return Ui.HStack(8, changeBtn, findBtn!);

        yield return Ui.Rule("border", 10, 6);
        yield return Wrapped(host.Length > 0
            ? "Backups are taken by " + host + ", the PC that keeps the files. There is nothing to set up here."
            : "Backups are taken by the PC that keeps the files. There is nothing to set up here.");

        yield return Ui.Rule("border", 10, 6);
        yield return forgetBtn;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Makes this PC the library: creates the folder, shares it and starts the backups.
    /// </summary>
    static bool SetUpHost(string folder, string firm, Window dlg, Action<string, string> say)
    {
        // Ask before it is shared, so the warning gets a YES/NO. The share itself is not the problem —
        // the synced folder is.
        var synced = SyncedFolder.ServiceFor(folder);
        // A synced folder goes ahead only if the user answers Yes; a plain folder skips the
        // question.
        if (synced is not null && !AcceptSyncedLibrary(synced, dlg)) return false;

        try
        {
            // The folder is created before sharing, since New-SmbShare needs an existing path.
            Directory.CreateDirectory(folder);
            // ShareOnNetwork gives the UNC path on success and null on failure, and sets message
            // in both cases.
            var shared = ShareOnNetwork(folder, out var message);
            // Use is called even when sharing failed, with an empty share, so the folder becomes
            // the library and NetworkPath falls back to the UNC built from ShareName.
            FirmLibrary.Use(folder, firm, shared ?? "");
            LibraryBackup.Start();
            say(message, shared is null ? "danger" : "ok");
            // Returns true even after a failed share, so the caller rebuilds into the host panel,
            // where the share check and REPAIR are shown.
            return true;
        }
        catch (Exception error) { say("Could not share the folder: " + error.Message, "danger"); return false; }
    }

    static bool Connect(string folder, string firm, Window dlg, Action<string, string> say)
    {
        // An empty path is refused before any disk or network access.
        if (folder.Length is 0) { say("Type or paste the network path first.", "danger"); return false; }

        // Directory.Exists is also false for a path that cannot be reached or read, which this
        // message covers.
        if (!Directory.Exists(folder))
        { say("Cannot reach " + folder + ". Check the PC is switched on and the folder is shared.", "danger"); return false; }

        var synced = SyncedFolder.ServiceFor(folder);
        // Same synced-folder question as on the host; No stops the connection.
        if (synced is not null && !AcceptSyncedLibrary(synced, dlg)) return false;

        // A folder that answers but holds no marker is not proof of anything, so say what happened,
        // and keep the firm that was there rather than overwriting it (FirmOf reads it before Use runs).
        var wasEmpty = !FirmLibrary.LooksLikeLibrary(folder);
        var knownFirm = FirmLibrary.FirmOf(folder);
        // The recorded firm wins over the typed one: a folder marked "Acme" with "Other" in the
        // box connects as "Acme".
        FirmLibrary.Use(folder, knownFirm.Length > 0 ? knownFirm : firm, "");

        say(wasEmpty
                ? "Connected to " + folder + ", but that folder carried no firm-library marker — it was empty " +
                  "or it is not the library. Check the path is the one the office PC gave you."
                : "Connected to " + FirmLibrary.FirmName + ".",
            wasEmpty ? "danger" : "ok");
        // Still true for a folder without a marker; the connection is made and only the message is
        // flagged.
        return true;
    }

    /// <summary>A beacon answered from a PC we know only by address — make sure the user sees that.</summary>
    static string ByAddressNote(LibraryBeacon.Found found) => !found.ByAddress ? "" :
        $"This PC cannot resolve the name {found.Host}, so the same shared folder is offered " +
        $"at its address ({found.Address}) instead. It is the same folder. ";

    // ------------------------------------------------------------------

    static async Task<List<LibraryBeacon.Found>> Look()
    {
        // Discovery waits three seconds; any exception is logged and turned into an empty list, so
        // callers only ever see a count.
        try { return await LibraryBeacon.DiscoverAsync(TimeSpan.FromSeconds(3)); }
        catch (Exception error) { App.LogError(error); return []; }
    }

    /// <summary>
    /// Prefers the share saved at setup and falls back to the UNC path for ShareName.
    /// </summary>
    static string NetworkPath() => FirmLibrary.Share.Length > 0 ? FirmLibrary.Share : FirmLibrary.UncFor(ShareName);

    // ---------------------------- small view helpers --------------------------

    static UIElement Stamped(string stamp, string color, string blurb)
    {
        // The stamp is left-aligned with a gap below it, above its wrapped blurb.
        var head = Ui.Stamp(stamp, color);
        head.HorizontalAlignment = HorizontalAlignment.Left;
        head.Margin = new Thickness(0, 0, 0, 8);
        return Ui.VStack(0, head, Wrapped(blurb));
    }

    static UIElement Field(string label, string value)
    {
        // An empty value is shown as a dash so the row never collapses.
        var v = new TextBlock { Text = value.Length > 0 ? value : "—", FontFamily = Ui.Mono, FontSize = Ui.Fs(12), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0) };
        v.SetResourceReference(TextBlock.ForegroundProperty, "C.text");

        var box = Ui.VStack(0, Ui.Text(label, "MutedText"), v);
        box.Margin = new Thickness(0, 10, 0, 0);
        return box;
    }

    static UIElement RoleCard(string title, string color, string blurb, UIElement action)
    {
        var head = Ui.Text(title, 11, bold: true, color: color);
        // The card pads its content by 14, and the margin separates successive cards.
        var card = Ui.Card(Ui.VStack(8, head, Wrapped(blurb), action), 14);
        card.Margin = new Thickness(0, 14, 0, 0);
        return card;
    }

    static TextBlock Warn(string text)
    {
        // Used for the synced-folder warning in the host panel.
        var t = Ui.Text(text, 12, color: "danger");
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(0, 10, 0, 0);
        return t;
    }

    static TextBlock Wrapped(string text)
    {
        // Shared style for the explanatory paragraphs in every panel.
        var t = Ui.Text(text, 12, color: "muted");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Confirms putting the library folder inside a synced folder, which the product actively advises
    /// against: "several people editing one file" depends on everybody seeing the same copy at the same
    /// moment, and OneDrive and Google Drive give every computer its own copy and reconcile them later.
    /// </summary>
    static bool AcceptSyncedLibrary(string service, Window owner) => Ask(owner,
        $"That folder is inside {service}." + Environment.NewLine + Environment.NewLine +
        "Client files should not live in a synced folder. Several people editing one file depends on " +
        $"everybody reading and writing the same copy at the same moment, and {service} gives each " +
        "computer its own copy and reconciles them later — so the file lock stops working and you " +
        "get conflicted copies instead of merged work." + Environment.NewLine + Environment.NewLine +
        "Keep the library on this PC's own disk, and set the backup folder to one inside " + service +
        ". A finished copy is put there every time a file is closed, which gives you the same " +
        "protection and a tidier version history." + Environment.NewLine + Environment.NewLine +
        "Use it anyway?",
        "Just Audit", MessageBoxButton.YesNo, MessageBoxImage.Warning,
        MessageBoxResult.No) == MessageBoxResult.Yes;

    // ---------------------------------- Ask -----------------------------------

    /// <summary>
    /// One place every dialog in this file asks the user something, with or without an owner window.
    /// </summary>
    static MessageBoxResult Ask(Window? owner, string text, string caption,
        MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult fallback) =>
        owner is null ? MessageBox.Show(text, caption, buttons, icon, fallback)
                      : MessageBox.Show(owner, text, caption, buttons, icon, fallback);

    /// <summary>Connect this PC to a firm library found on the network, with the usual confirmation.</summary>
    public static bool JoinFound(Window owner, LibraryBeacon.Found found)
    {
        // The firm falls back to a generic phrase when the answer carried no name.
        var who = found.Firm.Length > 0 ? found.Firm : "the firm library";

        // No is the default result, and any answer other than Yes stops before anything changes.
        if (Ask(owner,
                $"Connect this PC to {who}?" + Environment.NewLine + Environment.NewLine +
                found.Library + Environment.NewLine + Environment.NewLine +
                found.Host + " answered for it on this network. " + ByAddressNote(found) +
                "Client files will be opened from there, and more than one person can work in the " +
                "same file at once." + Environment.NewLine + Environment.NewLine +
                "Only connect if that is the path your office uses.",
                Brand.Title("firm library"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return false;

        // Connect's say messages are collected by Report and shown as a box, since this path has
        // no status line.
        return Report(owner, say => Connect(found.Library, found.Firm, owner, say));
    }

    /// <summary>Connect from a .pnashare join file the office PC sent.</summary>
    public static bool OpenJoinFile(Window owner, string path)
    {
        // A file that does not deconstruct into a folder and a firm gets a warning box and false.
        if (FirmLibrary.ReadJoinFile(path) is not (var folder, var firm))
        {
            Ask(owner, "That file is not a firm library join file.",
                "Just Audit", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
            return false;
        }

        var who = firm.Length > 0 ? firm : "the firm library";
        // Unlike JoinFound this box shows no host, since a join file carries only the folder and
        // the firm.
        if (Ask(owner,
                $"Connect this PC to {who}?" + Environment.NewLine + Environment.NewLine +
                folder + Environment.NewLine + Environment.NewLine +
                "Client files will be opened from there, and more than one person can work in the " +
                "same file at once.",
                Brand.Title("firm library"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            != MessageBoxResult.Yes) return false;

        // Same collect-and-show path as JoinFound.
        return Report(owner, say => Connect(folder, firm, owner, say));
    }

    /// <summary>
    /// Runs <paramref name="act"/> and shows any message it gave as a dialog, since there is no status
    /// line to show it in.
    /// </summary>
    static bool Report(Window owner, Func<Action<string, string>, bool> act)
    {
        // Defaults mean a call that never uses say shows no box at all.
        var text = "";
        var color = "muted";

        // Each call to say overwrites the last, so only the final message and colour are shown.
        var ok = act((t, c) => { text = t; color = c; });

        // Only danger gets the warning icon; every other colour is shown as information.
        if (text.Length > 0)
            Ask(owner, text, Brand.Title("firm library"), MessageBoxButton.OK,
                color == "danger" ? MessageBoxImage.Warning : MessageBoxImage.Information, MessageBoxResult.OK);

        return ok;
    }

    // ------------------------------ the share ---------------------------------

    static string DefaultHostFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Just Audit Files");

    static (string line, string colour) ShareReport(string folder)
    {
        // SharedPath runs PowerShell and can take seconds, which is why HostPanel calls this on a
        // worker thread.
        var path = SharedPath();

        // Null covers both no share and a failed query, and both lead to the repair hint.
        if (path is null)
            return ("Not shared on the network yet — press REPAIR THE SHARE.", "danger");
        // Trailing backslashes are trimmed and case is ignored, so "D:\Lib\" matches "d:\lib";
        // paths are not made absolute here.
        if (!path.TrimEnd('\\').Equals(folder.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return ("That network path is still serving " + path + " — press REPAIR THE SHARE to point " +
                    "it at the folder above.", "danger");
        return ("Shared on the network. ✓", "ok");
    }

    static string? SharedPath()
    {
        try
        {
            // A plain, non-elevated query that prints only the share's Path; with SilentlyContinue
            // a missing share prints nothing.
            var p = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -Command \"(Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue).Path\"")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };

            using var process = Process.Start(p)!;
            // Reading all output before waiting keeps a full output pipe from blocking the child
            // process.
            var path = process.StandardOutput.ReadToEnd().Trim();
            // Caps the wait at twenty seconds once the output has been read.
            process.WaitForExit(20_000);

            // Empty output means no share, returned as null; any exception also gives null.
            return path.Length > 0 ? path : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Shares the folder over SMB with change access for Authenticated Users, turns on the file and
    /// printer sharing firewall rules and opens the discovery port. Runs elevated, so Windows asks for
    /// administrator permission.
    /// </summary>
    static string? ShareOnNetwork(string folder, out string message)
    {
        // Doubles single quotes for a PowerShell single-quoted literal, so "O'Brien" becomes
        // "O''Brien".
        var escaped = folder.Replace("'", "''");

        // Every step is idempotent, so running it again after something half-works fixes it.
        var script =
            $"$ErrorActionPreference='Stop';" +
            $"$s = Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue;" +
            $"if ($s -and $s.Path.TrimEnd('\\') -ne '{escaped}'.TrimEnd('\\')) {{" +
            $"  Remove-SmbShare -Name '{ShareName}' -Force | Out-Null; $s = $null }};" +
            $"if (-not $s) {{ New-SmbShare -Name '{ShareName}' -Path '{escaped}' " +
            $"  -ChangeAccess 'Authenticated Users' | Out-Null }};" +
            $"Set-NetFirewallRule -DisplayGroup 'File and Printer Sharing' -Enabled True " +
            $"  -Profile Private,Domain -ErrorAction SilentlyContinue;" +
            // And the beacon PORT, so the office's "find it on the network" works with no setup anywhere.
            $"if (-not (Get-NetFirewallRule -DisplayName '{Brand.Name} library discovery' " +
            $"    -ErrorAction SilentlyContinue)) {{" +
            $"  New-NetFirewallRule -DisplayName '{Brand.Name} library discovery' -Direction Inbound " +
            $"    -Protocol UDP -LocalPort {LibraryBeacon.Port} -Action Allow " +
            $"    -Profile Private,Domain -ErrorAction SilentlyContinue | Out-Null }};" +
            $"exit 0";

        try
        {
            // Double quotes in the script are escaped so it survives as one -Command argument;
            // runas needs UseShellExecute, so no output is captured and only the exit code is
            // known.
            var p = new ProcessStartInfo("powershell.exe",
                "-NoProfile -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };

            // Declining the elevation prompt makes Process.Start throw, which the catch below
            // reports.
            using var process = Process.Start(p)!;
            // Waits up to sixty seconds; if the process is still running, reading ExitCode throws
            // and the catch reports that too.
            process.WaitForExit(60_000);

            // Any non-zero exit, such as from a step stopped by ErrorActionPreference Stop, is
            // reported as a failure to share and gives null.
            if (process.ExitCode != 0)
            {
                message = "The folder is set as the library, but Windows would not share it " +
                    "automatically. Share it by hand (right-click → Properties → Sharing) and give " +
                    "the team the path.";
                return null;
            }

            // The UNC path returned is built from ShareName, not read back from the share.
            var unc = FirmLibrary.UncFor(ShareName);
            message = "Shared. The team connects to " + unc + " — send them a join file, or they can " +
                      "press FIND IT ON THE NETWORK while this PC has the app open.";
            // The caller saves this value as the library's share.
            return unc;
        }
        catch (Exception error)
        {
            message = "Could not share the folder automatically (" + error.Message + "). " +
                      "Share it by hand and give the team the path.";
            return null;
        }
    }

    static string? Unshare()
    {
        try
        {
            // A straight process exit is not proof that the share is gone — it only proves PowerShell
            // finished. So say it out loud if anything is uncertain.
            var p = new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -Command \"$ErrorActionPreference='Stop'; " +
                $"if (Get-SmbShare -Name '{ShareName}' -ErrorAction SilentlyContinue) " +
                $"{{ Remove-SmbShare -Name '{ShareName}' -Force }}\"")
                { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };

            using var process = Process.Start(p)!;
            // False from WaitForExit means the thirty seconds ran out, so the share's state is
            // unknown and the message says so.
            if (!process.WaitForExit(30_000))
                return "Windows did not finish taking the share down. The folder may still be reachable " +
                       "from the other PCs — check with right-click → Properties → Sharing.";

            // Exit code zero gives null, meaning success; any other code gives the warning.
            return process.ExitCode == 0 ? null
                : "Windows would not take the share down. THE FOLDER IS PROBABLY STILL SHARED — stop it " +
                  "by hand (right-click → Properties → Sharing → Advanced Sharing).";
        }
        catch (Exception error)
        {
            // Also reached when the elevation prompt is declined and Process.Start throws.
            return "Could not take the share down (" + error.Message + "). THE FOLDER IS PROBABLY STILL " +
                   "SHARED — stop it by hand (right-click → Properties → Sharing).";
        }
    }

    // --------------------------------- shared ---------------------------------

    static string? ChooseFolder(string start)
    {
        // Every caller in this file reuses this picker, so the title stays the same wherever it is
        // opened.
        var dlg = new OpenFolderDialog { Title = "Choose the firm library folder" };
        // A blank or missing start folder is ignored and the dialog opens at its default location.
        if (!string.IsNullOrWhiteSpace(start) && Directory.Exists(start))
            dlg.InitialDirectory = start;

        // Cancel gives null, which every caller treats as doing nothing.
        return dlg.ShowDialog() is true ? dlg.FolderName : null;
    }
}
