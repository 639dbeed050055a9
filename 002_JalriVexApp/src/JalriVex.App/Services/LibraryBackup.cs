using System.IO;
using System.Windows.Threading;
using JalriVex.Core.Sync;
using WpfApp = System.Windows.Application;

namespace JalriVex.App.Services;

/// <summary>
/// Backup of the firm's files to a cloud-synced folder — the copy that exists *outside*
/// the thing that can be damaged, and the only protection when the library is on a
/// single computer.
///
/// Purely additive: nothing is ever deleted, whether gone from the source, the destination,
/// or both. A mirror would turn one accidental deletion into the deletion of the backup of
/// that deletion.
///
/// Runs on the host. One computer doing it is enough.
/// </summary>
public static class LibraryBackup
{
    /// <summary>
    /// One pass every ten minutes. The comments in Run about messages and staleness assume this
    /// interval.
    /// </summary>
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    public static string Folder
    {
        get => App.Prefs.BackupFolder;
        set { App.Prefs.BackupFolder = value; App.Prefs.Save(); }
    }
    public static bool HostsLibrary => FirmLibrary.IsHost;
    /// <summary>
    /// Only the host with a folder set ever backs up. A folder stored on another computer is
    /// ignored.
    /// </summary>
    public static bool Configured => HostsLibrary && Folder.Length > 0;

    public static string Status()
    {
        if (!FirmLibrary.IsConfigured) return "Set up the firm library first.";
        if (Folder.Length == 0)        return HostsLibrary
            ? "No backup folder set. Choose one inside OneDrive or Google Drive."
            : "Backups are made by the computer that keeps the files, not by this one.";
        if (!HostsLibrary) return "Backups are made by the computer that keeps the files.";
        if (App.Prefs.LastBackupAtUtc.Length == 0) return "No backup taken yet.";
        // RoundtripKind keeps the UTC kind written by the "o" format, so subtracting from UtcNow
        // gives the true age. An unreadable stamp falls back to the note alone.
        return DateTime.TryParse(App.Prefs.LastBackupAtUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var t)
            ? "Last backup " + Ago(DateTime.UtcNow - t) + " — " + App.Prefs.LastBackupNote
            : App.Prefs.LastBackupNote;
    }
    /// <summary>
    /// Values are truncated, not rounded. For example, 90 seconds gives "just now" and 150 minutes
    /// gives "2 hour(s) ago".
    /// </summary>
    private static string Ago(TimeSpan d)
        => d < TimeSpan.FromMinutes(2) ? "just now"
         : d < TimeSpan.FromHours(1)   ? $"{(int)d.TotalMinutes} minutes ago"
         : d < TimeSpan.FromDays(1)    ? $"{(int)d.TotalHours} hour(s) ago"
         : $"{(int)d.TotalDays} day(s) ago";

    /// <summary>Begin the periodic backup on the host. Nothing happens if this computer
    /// only shares files rather than holding them.</summary>
    public static void Start()
    {
        // The old timer is stopped first, so calling Start again never leaves two timers ticking.
        _timer?.Stop();
        if (!Configured) return;
        _timer = new DispatcherTimer { Interval = Every };
        _timer.Tick += (_, _) => Nudge();
        _timer.Start();
        // The first pass runs immediately instead of ten minutes later.
        Nudge();
    }

    /// <summary>
    /// Back up now, without waiting for the timer.
    /// </summary>
    public static void Nudge()
    {
        // While a pass is running, a tick or a manual request is dropped, not queued.
        if (!Configured || _running) return;
        _running = true;
        // Both paths are read here on the calling thread, so the background pass never touches
        // Prefs.
        var library = FirmLibrary.Folder;
        var backup  = Folder;
        Task.Run(() =>
        {
            try
            {
                var note = Run(library, backup);
                // Run catches its own exceptions, so a "failed: …" note is stored with a timestamp
                // too. If the application is already gone, the result is discarded.
                WpfApp.Current?.Dispatcher.Invoke(() =>
                {
                    App.Prefs.LastBackupAtUtc = DateTime.UtcNow.ToString("o");
                    App.Prefs.LastBackupNote  = note;
                    App.Prefs.Save();
                });
            }
            finally { _running = false; }
        });
    }

    /// <summary>
    /// One pass over the library. Copies anything absent from the backup or different
    /// from it. Never deletes, on either side.
    ///
    /// Documents open for editing (a <c>.open</c> folder beside them) are skipped outright:
    /// a document mid-edit is not a state worth preserving, and the next pass catches it.
    ///
    /// Locked files are retried rather than reported as failures — a copy that runs in the
    /// gap between the cloud provider's saves fails on nothing but sharing, and waiting a
    /// moment reads the complete file it would have skipped.
    /// </summary>
    public static string Run(string library, string backup)
    {
        try
        {
            Directory.CreateDirectory(backup);

            int copied = 0, held = 0, current = 0;
            // Only top-level .telvonor files are backed up. Subfolders and other file types are
            // not.
            foreach (var src in Directory.EnumerateFiles(library, "*.telvonor", SearchOption.TopDirectoryOnly))
            {
                if (Directory.Exists(src + ".open")) { held++; continue; }

                var dest = Path.Combine(backup, Path.GetFileName(src));
                var s = new FileInfo(src);
                var d = new FileInfo(dest);
                // A file whose size and UTC write time both match is counted as current without
                // being read.
                if (d.Exists && d.Length == s.Length && d.LastWriteTimeUtc == s.LastWriteTimeUtc)
                { current++; continue; }

                // A failed copy is counted nowhere, so it does not appear in the note.
                if (CopyCarefully(src, dest)) copied++;
                // A failure is not worth halting for — the next pass tries again, and the
                // alternative is a message every ten minutes over a file one person is editing.
            }

            // For example, 0 copied, 12 current and 1 held gives "nothing new (12 up to date, 1 in
            // use)".
            return copied == 0
                ? $"nothing new ({current} up to date" + (held > 0 ? $", {held} in use)" : ")")
                : $"{copied} file(s) copied" + (held > 0 ? $", {held} in use" : "");
        }
        catch (Exception ex) { return "failed: " + ex.Message; }
    }

    private static bool _running;
    private static DispatcherTimer? _timer;

    /// <summary>
    /// Sharing violations mean a cloud client has the file open right now — waiting a few
    /// seconds reads it whole, where skipping it would mean another ten minutes out of date.
    /// </summary>
    private static bool CopyCarefully(string src, string dest)
    {
        // The copy lands in a .tmp beside the target and is then moved over it, so the backup file
        // itself never holds a partial copy.
        var staging = dest + ".tmp";
        // IOException on attempts 0–2 sleeps 1.5 s and retries. The fourth failure, or any other
        // exception, gives up: four tries and about 4.5 s of waiting. This runs on a pool thread,
        // so the sleep does not block the UI.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Copy(src, staging, true);
                File.Move(staging, dest, true);
                return true;
            }
            catch (IOException) when (attempt < 3) { Thread.Sleep(1500); }
            catch (Exception)
            {
                // Do not leave a temporary file behind.
                try { File.Delete(staging); } catch { }
                return false;
            }
        }
    }
}
