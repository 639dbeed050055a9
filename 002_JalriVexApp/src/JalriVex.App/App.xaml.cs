using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using JalriVex.App.Dialogs;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.App.Windows;
using JalriVex.App.Licensing;
using JalriVex.Core;
using JalriVex.Core.Licensing;
using JalriVex.Core.Storage;
using JalriVex.Core.Sync;

namespace JalriVex.App;

public partial class App : Application
{
    /// <summary>Settings.</summary>
    public static Prefs Prefs { get; private set; } = null!;
    /// <summary>
    /// Keyed on the full path, case-insensitively, so two spellings of one Windows path find the
    /// same window.
    /// </summary>
    private static readonly Dictionary<string, ClientWindow> OpenWindows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The app's built-in passphrase, the first one a sealed file is tried with.</summary>
    public static string? DefaultPassphrase => Secrets.DefaultPassphrase;
    private static string? _rememberedPassphrase;
    /// <summary>The app's own passphrase, used wherever a file, backup or image needs one the calling code did not supply.
    /// No dialog anywhere asks a person to type one.</summary>
    public static string? Passphrase => DefaultPassphrase;

    /// <summary>Tries <paramref name="open"/> with each passphrase in turn. A wrong passphrase fails cleanly on the sealed
    /// object's authentication tag, so trying the next one loses nothing. Any other cryptographic failure is real damage to
    /// the file or a fault of this computer, and is reported as such rather than as a wrong passphrase.</summary>
    public static T Unlock<T>(Func<string, T> open, out string pass)
    {
        CryptographicException? aeadFailure = null;
        // The built-in passphrase is tried first. A null candidate is skipped.
        foreach (var candidate in new[] { DefaultPassphrase, _rememberedPassphrase })
        {
            if (candidate == null) continue;
            // AuthenticationTagMismatchException is a CryptographicException, so its catch must
            // come first. Only other failures are kept and logged.
            try { var r = open(candidate); pass = candidate; return r; }
            catch (AuthenticationTagMismatchException) { continue; }
            catch (CryptographicException ex) { aeadFailure ??= ex; LogError(ex); continue; }
        }
        // Any failure other than a tag mismatch outranks the wrong-passphrase message, even if
        // another candidate mismatched.
        if (aeadFailure != null)
            throw new InvalidDataException(
                $"This file could not be decrypted, and the cause is not the passphrase ({aeadFailure.GetType().Name}: {aeadFailure.Message}). " +
                "The file may be incomplete or damaged — copy it again — or this computer's cryptography support failed. Details are in error.log.", aeadFailure);
        // Reached only when every candidate was null or failed its tag.
        throw new InvalidDataException("This file is sealed under a passphrase other than the built-in one, which this app no longer asks for. Open and save it once in the install that created it (after updating that install to this version) and it will then open anywhere.");
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        WineHost.ApplyRenderMode();
        StartupTrace.Mark("managed code running");
        // Every window that loads is told through one place, with the routed-event source guard that keeps a control
        // loading inside a window from registering as the window having loaded again.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                if (sender is Window w && ReferenceEquals(args.OriginalSource, w))
                    WindowActivation.Track(w);
            }));
        // This only logs; an exception thrown off the dispatcher still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => LogCrash(ex.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, ex) =>
        {
            LogCrash(ex.Exception);
            MessageBox.Show("Unexpected error:\n\n" + ex.Exception.Message, "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marked handled, so the app keeps running after the message.
            ex.Handled = true;
        };
        // While only the terms or activation dialogs are up, closing one must not end the app. The
        // mode switches to main-window close once the home window is shown.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        Prefs = Prefs.Load();

        // Widen the type scale: font sizes reference Fs.* resources, so every window responds to this one number.
        foreach (var (key, baseSize) in new[] { ("title", 26.0), ("heading", 17.0), ("body", 13.0), ("button", 12.0) })
            Resources[$"Fs.{key}"] = Ui.Fs(baseSize);
        ThemeManager.Apply(Prefs.Theme);
        // Read before any file opens, so Unlock can fall back to it.
        _rememberedPassphrase = Prefs.GetPassphrase();
        var licence = LicenseService.Check();
        StartupTrace.Mark("prefs, theme and licence read");
        // Terms, then licence, then terms again. The second StampTermsKey stamps a key activated
        // in between onto an acceptance made without one, and the terms show again if TermsWindow
        // still reports they need accepting.
        StampTermsKey();
        if (!EnsureTermsAccepted()) { Shutdown(); return; }
        if (!EnsureLicensed(licence)) { Shutdown(); return; }
        StampTermsKey();
        if (!EnsureTermsAccepted()) { Shutdown(); return; }
        LibraryBeacon.StartAnswering();   // so other computers can find the library folder sitting on this one
        LibraryBackup.Start();            // hourly copy of the open library when its folder sits on a network share
        ReminderService.Start();
        StartupTrace.Mark("gates passed, services started");

        var home = new HomeWindow();
        StartupTrace.Mark("home window built");
        home.ContentRendered += (_, _) => StartupTrace.Mark("home window rendered");
        WindowActivation.Show(home);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (WelcomeWindow.ShouldOffer()) WelcomeWindow.Open(home);
        ConfirmLicenceOnline();
        Updater.CleanupOldExe();
        // Temp databases left by a crashed build are removed in the background, before the updater can touch the folder.
        Task.Run(PurgeStaleTempDatabases);
        Updater.CheckAtStartup();
        CatalogFeed.CheckAtStartup();
        // Opening a file from Explorer (double-click a .telvonor)
        if (e.Args.Length > 0 && File.Exists(e.Args[0]))
        {
            if (e.Args[0].EndsWith(".pnashare", StringComparison.OrdinalIgnoreCase)) LibraryDialog.OpenJoinFile(home, e.Args[0]);
            else OpenFile(e.Args[0], null);
        }
    }

    /// <summary>Every recorded acceptance carries the key it was given under. An acceptance of the current terms recorded
    /// without a key is stamped, once, with the key installed now; one already stamped is left alone.</summary>
    private static void StampTermsKey()
    {
        // Only an acceptance of version 1.1 that has no key yet is touched.
        if (Prefs.AcceptedTermsVersion != "1.1" || Prefs.AcceptedTermsKey.Length > 0) return;
        // With no key installed this writes "", so a later call still stamps.
        Prefs.AcceptedTermsKey = LicenseService.Status.Payload?.Key ?? "";
        Prefs.Save();
    }

    /// <summary>Shows the terms when they still need accepting. Returns false if they were not accepted.</summary>
    private static bool EnsureTermsAccepted()
    {
        if (!TermsWindow.NeedsAcceptance()) return true;
        var w = new TermsWindow(false);
        w.ShowDialog();
        return w.IsAccepted;
    }

    /// <summary>Records an exception in error.log on the user's machine.</summary>
    public static void LogError(Exception ex) => LogCrash(ex);

    /// <summary>Makes sure the app may run under its licence. Returns false if the user cannot proceed.</summary>
    private static bool EnsureLicensed(LicenseStatus status)
    {
        // Grace lets the session run, with a warning only.
        if (status.State == LicenseState.Grace)
        {
            // Remind but let them through.
            MessageBox.Show(status.Message, Brand.Title("licence expiring"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else if (!status.Allows)
        {
            var dlg = new ActivationWindow(status.State == LicenseState.Missing ? "" : status.Message);
            dlg.ShowDialog();
            if (!dlg.IsActivated)
            {
                // Without a new key the app only goes on where the licence state allows read-only use.
                if (!status.ReadOnly) return false;
                // Set only when activation was declined and the licence state allows read-only
                // use.
                ReadOnly = true;
                MessageBox.Show(
                    "The licence has expired, so Just Audit is open in READ-ONLY mode.\n\n" +
                    "Every file, engagement and working paper opens and reads exactly as before. Nothing can be created or changed, and " +
                    "nothing can be printed, exported or saved as Word or Excel until the licence is renewed.",
                    Brand.Title("read-only"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        return true;
    }

    /// <summary>Re-checks the installed key on the internet once the session is running. A check the network cannot
    /// answer changes nothing. A withdrawn key asks for a new one, and the app closes if none is entered.</summary>
    private static async void ConfirmLicenceOnline()
    {
        // Read-only and unlicensed sessions are never re-checked.
        if (!LicenseService.Status.Allows) return;
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) return;
        LicenseService.OnlineVerdict verdict;
        try
        {
            // One 15-second limit covers the whole check. Running out throws, is logged and
            // changes nothing.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            verdict = await Task.Run(() => LicenseService.CheckOnlineAsync(cts.Token), cts.Token);
        }
        catch (Exception ex) { LogError(ex); return; }
        // Only a withdrawn key acts; every other verdict leaves the session alone.
        if (verdict != LicenseService.OnlineVerdict.Withdrawn) return;
        var owner = WindowActivation.Current;
        var refused = LicenseService.WithdrawnReason + "\n\nEnter a valid product key to continue.";
        if (owner == null) MessageBox.Show(refused, Brand.Title("licence withdrawn"), MessageBoxButton.OK, MessageBoxImage.Warning);
        else MessageBox.Show(owner, refused, Brand.Title("licence withdrawn"), MessageBoxButton.OK, MessageBoxImage.Warning);
        var dlg = new ActivationWindow(LicenseService.Status.Message) { Owner = owner };
        dlg.ShowDialog();
        if (dlg.IsActivated) return;
        // Closing the client windows must not end the app partway through the loop; Shutdown below
        // ends it once.
        Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // Copied with ToList because closing a window changes Current.Windows.
        foreach (var w in Current.Windows.OfType<ClientWindow>().ToList()) w.Close();
        Current.Shutdown();
    }

    private static void LogCrash(Exception? ex)
    {
        // Failures here are swallowed so logging never throws out of a crash handler.
        try
        {
            Directory.CreateDirectory(Prefs.Dir);
            File.AppendAllText(Path.Combine(Prefs.Dir, "error.log"),
                $"[{DateTime.Now:s}] {ex}\n\n");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        LibraryBeacon.Stop();
        DocumentSession.CleanupTempFiles();
        base.OnExit(e);
    }

    public static void SwitchTheme(string name)
    {
        ThemeManager.Apply(name);
        Prefs.Theme = name;
        Prefs.Save();
    }

    public static void OpenFile(string path, Window? owner)
    {
        // Normalised once, so OpenWindows, the recent list and the library check all see the same
        // path.
        path = Path.GetFullPath(path);
        // A file already open is brought forward, never opened twice.
        if (OpenWindows.TryGetValue(path, out var existing)) { WindowActivation.Activate(existing); return; }
        try
        {
            var kind = TelvonorStore.Detect(path);
            ClientDocument doc; var pass = Passphrase!;
            // A file in the firm library has to be in the shared format. An older one is converted, with the person's
            // agreement, before it opens.
            if (FirmLibrary.Contains(path) && kind != TelvonorStore.FileKind.TelvonorBox1 && !ReadOnly)
            {
                // Declined or failed: nothing is opened. A read-only session never reaches this
                // and opens a library file as it is.
                if (!ConvertForLibrary(path, owner)) return;
                kind = TelvonorStore.FileKind.TelvonorBox1;
            }
            DocumentSession session;
            ClientWindow win;
            // Also reached straight after a conversion, since kind was set to TelvonorBox1 above.
            if (kind == TelvonorStore.FileKind.TelvonorBox1 && FirmLibrary.Contains(path) && !ReadOnly)
            {
                // One of the firm's own files: it is joined as a shared file, so the session carries its sync services
                // from the moment it opens.
                var joined = OpenShared(path, owner);
                // Without a shared result nothing opens.
                if (joined is not (var shared, var d, var p)) return;
                var sharedDoc = d;
                session = new DocumentSession(sharedDoc, path, p, shared);
                Prefs.PushRecent(path, sharedDoc.CompanyName, sharedDoc.Engagements.Count,
                    sharedDoc.Engagements.Select(e => e.Label));
                win = new ClientWindow(session);
                OpenWindows[path] = win;
                // Removed on close so the same path can be opened again.
                win.Closed += (_, _) => OpenWindows.Remove(path);
                WindowActivation.Show(win);
                WarnIfDamaged(sharedDoc, win);
                return;
            }
            if (kind is TelvonorStore.FileKind.TelvonorDb2 or TelvonorStore.FileKind.TelvonorBox1)
            {
                // A sealed file is opened through Unlock; the session then works with the built-in passphrase.
                doc = Unlock(p => TelvonorStore.Open(path, p), out pass);
                pass = Passphrase!;
            }
            else
            {
                // Kinds other than the two sealed ones open without a passphrase.
                doc = TelvonorStore.Open(path, null);
            }
            session = new DocumentSession(doc, path, pass);
            // In a writable session, any file not yet TelvonorBox1 is rewritten as soon as it
            // opens.
            if (kind != TelvonorStore.FileKind.TelvonorBox1 && !ReadOnly)
            {
                // Saving in the new format replaces the whole file; annexures stored beside it are migrated on save.
                session.MarkDirty();           // a session just made is clean, and a clean one writes nothing
                bool saved = session.SaveNow();
                var annexFolder = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_files");
                // The old folder is offered for deletion only when the save succeeded.
                if (saved && Directory.Exists(annexFolder) && MessageBox.Show(
                    "This file was upgraded to the new format (a backup of the original was saved beside it).\n\n" +
                    $"Its attachments from '{Path.GetFileName(annexFolder)}' are now stored inside the file. Delete the old folder?",
                    "Format upgraded", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    try { Directory.Delete(annexFolder, recursive: true); } catch (Exception ex) { MessageBox.Show("Could not delete folder: " + ex.Message); }
                }
            }
            Prefs.PushRecent(path, doc.CompanyName, doc.Engagements.Count, doc.Engagements.Select(e => e.Label));
            win = new ClientWindow(session);
            OpenWindows[path] = win;
            win.Closed += (_, _) => OpenWindows.Remove(path);
            WindowActivation.Show(win);
            WarnIfDamaged(doc, win);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not open file:\n" + path + "\n\n" + ex.Message, "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Removes the database copies the side-by-side checks left behind, without ever trying to take one that is
    /// open. They stay locked while the build that made them still runs, so only an hour-old one is taken at all, and a file
    /// that still cannot be taken yet is simply tried again next time.</summary>
    private static void PurgeStaleTempDatabases()
    {
        try
        {
            string temp = Path.GetTempPath();
            // UTC, so a clock change cannot make a file look older or newer than it is.
            var cutoff = DateTime.UtcNow - TimeSpan.FromHours(1);
            foreach (var path in Directory.EnumerateFiles(temp, "telvonor_*.db")
                        .Concat(Directory.EnumerateFiles(temp, "pnasync_*.db"))
                        .Concat(Directory.EnumerateFiles(temp, "TELVONOR_*").Where(IsAttachmentTemp)))
            {
                // Only files last written over an hour ago are taken. Each file fails on its own
                // without stopping the rest.
                try { if (File.GetLastWriteTimeUtc(path) < cutoff) File.Delete(path); }
                catch (Exception) { }     // still in use: leave it for next time
            }
        }
        catch (Exception ex) { LogError(ex); }              // the temp folder unreadable: nothing to purge this time
    }

    /// <summary>Attachment copies a crashed build left behind. The name — "TELVONOR_" and the GUID the opener gave the copy — is
    /// what the copies have always been called, but that name is all that marks a file as one of them, so a GUID is checked
    /// and "TELVONOR_These.pdf" stays where it is.</summary>
    private static bool IsAttachmentTemp(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The last underscore, so only the final part is tested. Example: "TELVONOR_These" has
        // suffix "These", 5 characters, and is kept; a GUID written as 32 hex digits without
        // dashes passes.
        int underscore = name.LastIndexOf('_');
        if (underscore < 0) return false;
        string suffix = name[(underscore + 1)..];
        return suffix.Length == 32 && suffix.All(Uri.IsHexDigit);
    }

    /// <summary>Converts a firm library file that is still in the old single-file format, after asking. A dated copy of the
    /// file as it was is kept beside it. Returns false if the person declined or the conversion failed, in which case the
    /// file is left untouched.</summary>
    private static bool ConvertForLibrary(string path, Window? owner)
    {
        var question = Path.GetFileName(path) + " is in the firm library but is still in the old single-file format." +
                       Environment.NewLine + Environment.NewLine +
                       "Converting it is what lets several people work in it at once and lets the library list show what is inside it without opening it. A copy of the file as it is now is saved beside it first." +
                       Environment.NewLine + Environment.NewLine + "Convert it now?";
        var answer = owner != null
            ? MessageBox.Show(owner, question, "Just Audit", MessageBoxButton.OKCancel, MessageBoxImage.Question)
            : MessageBox.Show(question, "Just Audit", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return false;
        var previousCursor = Mouse.OverrideCursor;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var doc = Unlock(p => TelvonorStore.Open(path, p), out _);
            // The copy is taken after the file has opened and before it is overwritten. A second
            // conversion within the same second replaces that copy.
            File.Copy(path, path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            TelvonorStore.Save(path, doc, Passphrase!, true);
            // Closed before OpenFile goes on to open the converted file.
            doc.CloseSource();
            return true;
        }
        catch (Exception ex)
        {
            var failure = "Could not convert the file, so it has been left exactly as it was:" + Environment.NewLine + Environment.NewLine + ex.Message;
            if (owner != null) MessageBox.Show(owner, failure, "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
            else MessageBox.Show(failure, "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // The cursor is restored whatever happened.
            Mouse.OverrideCursor = previousCursor;
        }
    }

    /// <summary>Joins a firm library file as a shared file, recording who is working in it and on which device.</summary>
    private static (SharedFile, ClientDocument, string)? OpenShared(string path, Window? owner)
    {
        // The process id makes two instances on one computer count as distinct devices. The
        // Windows user name stands in when no initials are set.
        string who = Prefs.Initials.Length > 0 ? Prefs.Initials : Environment.UserName, device = $"{Environment.MachineName}#{Environment.ProcessId}";
        var (shared, doc) = Unlock(p => (SharedFile.Join(path, p, device, who, out var d), d), out var pass);
        return (shared, doc, pass);
    }

    /// <summary>A file that opened anyway but does not match its own index. It is shown rather than refused — the annexures
    /// that do match are still there and nothing more will be taken out of it. The dispatcher is asked so the window is on
    /// screen first and the question sits on top of it rather than arriving while it is still being drawn.</summary>
    private static void WarnIfDamaged(ClientDocument doc, Window owner)
    {
        if (doc.IntegrityWarning.Length == 0) return;
        owner.Dispatcher.BeginInvoke(new Func<MessageBoxResult>(() =>
            MessageBox.Show(owner, doc.IntegrityWarning + "\n\nThe file has been opened anyway, and everything still in it reads normally. " +
                "Check the annexures against your index before relying on this file, and use the most recent backup beside it (.bak-…) if one covers what is missing.",
                "This file does not match its own index", MessageBoxButton.OK, MessageBoxImage.Warning)));
    }

    /// <summary>The File ▸ Open entry point: asks for a file and opens it.</summary>
    public static void OpenFileViaDialog(Window owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Just Audit Files (*.telvonor;*.caf)|*.telvonor;*.caf|Just Audit File (*.telvonor)|*.telvonor|Legacy Company Audit File (*.caf)|*.caf|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog(owner) == true) OpenFile(dlg.FileName, owner);
    }

    public static void NewFile(Window owner)
    {
        // Refused before any dialog, so nothing is asked for that could not be saved.
        if (BlockedReadOnly("Creating a client file", owner)) return;
        var setup = new NewFileDialog { Owner = owner };
        if (setup.ShowDialog() != true) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Just Audit File (*.telvonor)|*.telvonor",
            FileName = string.Concat(setup.CompanyName.Split(Path.GetInvalidFileNameChars())) + ".telvonor"
        };
        if (dlg.ShowDialog(owner) != true) return;
        var doc = new ClientDocument
        {
            CompanyName = setup.CompanyName, CompanyCin = setup.CompanyCin,
            CompanyAddr = setup.CompanyAddr, CompanyNotes = setup.CompanyNotes,
            EntityType = setup.EntityType
        };
        // Written to disk before any window opens, so a failed save opens nothing.
        try { TelvonorStore.Save(dlg.FileName, doc, Passphrase!); }
        catch (Exception ex)
        {
            LogError(ex);
            MessageBox.Show(owner, "Could not create the client file:\n" + dlg.FileName + "\n\n" + ex.Message,
                "Just Audit", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var session = new DocumentSession(doc, dlg.FileName, Passphrase!);
        Prefs.PushRecent(dlg.FileName, doc.CompanyName, 0);
        var win = new ClientWindow(session);
        // Keyed through GetFullPath like OpenFile, so opening this path again finds this window.
        OpenWindows[Path.GetFullPath(dlg.FileName)] = win;
        win.Closed += (_, _) => OpenWindows.Remove(Path.GetFullPath(dlg.FileName));
        WindowActivation.Show(win);
    }

    /// <summary>Whether this session currently has the file open. Asked through GetFullPath because the dictionary it consults
    /// keys on the normalised path and two callers may not have normalised theirs the same way.</summary>
    public static bool IsOpen(string path)
    {
        // An invalid path makes GetFullPath throw ArgumentException, and it counts as not open.
        try { return OpenWindows.ContainsKey(Path.GetFullPath(path)); }
        catch (ArgumentException) { return false; }
    }

    /// <summary>True when the licence has expired and this session is open read-only.</summary>
    public static bool ReadOnly { get; private set; }

    /// <summary>True when the press was refused because this session cannot make changes — an expired licence.
    /// Everything a person does that writes, prints or exports asks this once and stops if it returns true, so the
    /// refusal is the same wording wherever they tried it.</summary>
    public static bool BlockedReadOnly(string what, Window? owner = null)
    {
        if (!ReadOnly) return false;
        var text = $"{what} is not available while the licence has expired.\n\n" +
                   "Your files stay open to read, in full. Renew the licence to make changes, print, or take documents out of a file.";
        // A person's own window is the parent wherever one was supplied: raising a small dialog on the owning application instead
        // leaves it standing behind the main window — invisible and unreachable while the window that asked for it sits on top.
        if (owner != null) MessageBox.Show(owner, text, Brand.Title("read-only"), MessageBoxButton.OK, MessageBoxImage.Information);
        else MessageBox.Show(text, Brand.Title("read-only"), MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }
}
