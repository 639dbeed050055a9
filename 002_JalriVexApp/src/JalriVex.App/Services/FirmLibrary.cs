using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JalriVex.App;
using JalriVex.Core.Storage;
using JalriVex.Core.Sync;

namespace JalriVex.App.Services;

/// <summary>
/// The firm's engagement library is a folder in the office that every PC sees
/// the same way: local, or (more usually, for a firm) a network share the
/// whole office can open. Each PC remembers only the folder's PATH — never
/// copies it — so an update to any engagement in it reaches everyone at once.
/// </summary>
public static class FirmLibrary
{
    /// <summary>A folder becomes a firm's library only once this file is in it.</summary>
    public const string MarkerFile = "firm.json";

    /// <summary>A library-join file is just this folder wearing a different hat: no engagements, only where to find them.</summary>
    public const string JoinExtension = ".pnashare";

    public static string Folder
    {
        get => App.Prefs.LibraryFolder;
        set
        {
            App.Prefs.LibraryFolder = value;
            // Every assignment saves all prefs, so values set on App.Prefs just before it are
            // persisted too.
            App.Prefs.Save();
            // Remembering (or forgetting) a library changes what this PC is
            // willing to lend. Start lending now; don't wait for a restart.
            LibraryBeacon.StartAnswering();
        }
    }

    /// <summary>True if the user has ever chosen a library folder on this PC.</summary>
    public static bool IsRemembered => Folder.Length > 0;

    /// <summary>
    /// True only while the chosen folder is actually there to be read.
    ///
    /// Remembering a library does NOT create it: the user must be able to
    /// choose a folder that does not exist yet and have it BECOME their
    /// library, which is what the `firm.json` marker does (Use()). Distinguishing
    /// "never chosen" from "chosen but not created yet" is what IsRemembered is
    /// for.
    ///
    /// The answer for one folder is kept for five seconds, so that asking
    /// repeatedly does not re-ask a slow or dead network share each time.
    /// </summary>
    public static bool IsConfigured
    {
        get
        {
            var folder = Folder;
            // An empty path means no library was ever chosen. This answer is never cached and
            // costs no disk access.
            if (folder.Length == 0) return false;

            long nowTicks = Environment.TickCount64;
            // Reuse applies only to the same folder string within 5000 ms. TickCount64 counts
            // milliseconds since boot, so changing the wall clock cannot stretch that window. A
            // different folder misses at once.
            if (_reach.Folder == folder && nowTicks - _reach.Tick < 5_000) return _reach.Yes;

            bool yes = Directory.Exists(folder);
            // Negative answers are cached as well. A folder created just now can read as absent
            // for up to five seconds.
            _reach = (folder, yes, nowTicks);
            return yes;
        }
    }

    /// <summary>The last reachability answer: which folder, whether it was there, and when it was asked.</summary>
    private static (string Folder, bool Yes, long Tick) _reach = ("", false, 0L);

    /// <summary>
    /// The share this library was joined through, by name — empty unless one
    /// was given when the library was chosen.
    /// </summary>
    public static string Share
    {
        get => App.Prefs.LibraryShare;
        set { App.Prefs.LibraryShare = value; App.Prefs.Save(); }
    }

    /// <summary>
    /// Whether THIS PC is the library's host — i.e. its folder is this PC's own.
    /// True for a local path and for a `\\<this-machine>\share` path;
    /// false for `\\<some-other-PC>\share`.
    /// </summary>
    public static bool IsHost =>
        IsConfigured &&
        (!Folder.StartsWith(@"\\", StringComparison.Ordinal) ||
         Folder.StartsWith(@"\\" + Environment.MachineName + @"\", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The host PC's name. If this PC hosts the library, it is this machine's
    /// name; otherwise it is parsed from the UNC path.
    /// </summary>
    public static string? HostName =>
        IsHost ? Environment.MachineName : LibraryNet.HostOf(Folder);

    /// <summary>Whether <paramref name="path"/> is inside the configured library folder.</summary>
    public static bool Contains(string path)
    {
        if (!IsConfigured) return false;
        try
        {
            // A trailing separator is added so that C:\Lib does not match C:\Library\x.
            var root = Path.GetFullPath(Folder).TrimEnd('\\') + "\\";
            // Both sides go through GetFullPath, so relative paths and ".." segments are resolved
            // before comparing.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// True when every engagement file's (length, last write) still matches
    /// what the last listing stamped for it — i.e. the next listing would
    /// answer with exactly this cache and no Open at all. Also true when no
    /// library is reachable or the folder cannot be enumerated.
    /// </summary>
    public static bool IsListingWarm
    {
        get
        {
            if (!IsConfigured) return true;
            // Rows unwrapped under a different passphrase are dropped first, so they are never
            // counted as warm.
            Rekey(App.Passphrase);
            try
            {
                // Only top-level *.telvonor files are checked. A cached file that has since been
                // deleted does not make the listing cold.
                foreach (var file in Directory.EnumerateFiles(Folder, "*.telvonor", SearchOption.TopDirectoryOnly))
                {
                    var info = new FileInfo(file);
                    if (!_read.TryGetValue(file, out var cached) || cached.Length != info.Length || cached.Stamp != info.LastWriteTimeUtc)
                        return false;
                }
                return true;
            }
            catch (Exception) { return true; }
        }
    }

    // Each changed .telvonor costs one open and one unwrap, so unchanged files are
    // served from here. Matched against what the OS reported rather than our own
    // memory of writing it, because the folder can also change under us — another
    // machine saving into it, the owner cleaning up.
    private static readonly ConcurrentDictionary<string, (long Length, DateTime Stamp, Entry Row)> _read = new(StringComparer.OrdinalIgnoreCase);
    private static string _readUnder = "";

    private static void Rekey(string passphrase)
    {
        // Any passphrase change empties the whole cache, because each row holds what was unwrapped
        // with that passphrase.
        if (_readUnder == passphrase) return;
        _read.Clear();
        _readUnder = passphrase;
    }

    /// <summary>
    /// Every engagement in the library, sorted by company name. A file that is
    /// not a whole .telvonor is listed as Health.Unconverted; a file that will not
    /// open is listed as Health.Unreadable. Unchanged files come from the cache
    /// with their current peers.
    /// </summary>
    public static List<Entry> List()
    {
        var rows = new List<Entry>();
        if (!IsConfigured) return rows;

        string passphrase = App.Passphrase;
        Rekey(passphrase);
        foreach (var file in Directory.EnumerateFiles(Folder, "*.telvonor", SearchOption.TopDirectoryOnly))
        {
            var info = new FileInfo(file);
            // The cache is matched on both length and UTC last-write time as the OS reports them
            // now.
            if (_read.TryGetValue(file, out var cached) && cached.Length == info.Length && cached.Stamp == info.LastWriteTimeUtc)
            {
                // The row is reused but its peers are recomputed, because who has a file open
                // changes without the file itself changing.
                rows.Add(cached.Row with { InUseBy = PeersOf(file) });
                continue;
            }

            Entry row;
            try
            {
                // Only TelvonorBox1 files are opened. Anything else is listed under its file name
                // with zero engagements.
                if (TelvonorStore.Detect(file) is not TelvonorStore.FileKind.TelvonorBox1)
                {
                    row = new Entry(file, Path.GetFileNameWithoutExtension(file), 0,
                        File.GetLastWriteTime(file).ToString("s"), PeersOf(file), Health.Unconverted);
                }
                else
                {
                    using var box = TelvonorBox.Open(file, passphrase);
                    var info2 = box.Info();
                    row = new Entry(file, info2.Company, info2.Engagements.Count, info2.ModifiedAt, PeersOf(file), Health.Ok, info2.Engagements);
                }
            }
            catch (Exception ex)
            {
                // One unreadable file must not blank the whole library — and
                // must not be mistaken for one that is merely not converted.
                // Log it so the owner can look without guessing, and surface it
                // as a row they can see.
                App.LogError(ex);
                // Unreadable rows are cached like the others. They are not retried until the
                // file's length or write time changes.
                row = new Entry(file, Path.GetFileNameWithoutExtension(file), 0, SafeModified(file), Array.Empty<SharedFile.Peer>(), Health.Unreadable);
            }
            // The stamp was taken before the read. If the file changed mid-read, the next listing
            // sees a different stamp and reads it again.
            _read[file] = (info.Length, info.LastWriteTimeUtc, row);
            rows.Add(row);
        }
        // Cached and fresh rows are mixed, so sorting happens once at the end, by the current
        // culture and ignoring case.
        return rows.OrderBy(r => r.Company, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns an empty string if the write time cannot be read, so an Unreadable row never throws
    /// twice.
    /// </summary>
    private static string SafeModified(string path) { try { return File.GetLastWriteTime(path).ToString("s"); } catch (Exception) { return ""; } }

    /// <summary>
    /// The peers currently using <paramref name="telvonorPath"/>: each live/*.json in
    /// the file's work folder whose time is within SharedFile.PeerTimeout.
    /// </summary>
    public static IReadOnlyList<SharedFile.Peer> PeersOf(string telvonorPath)
    {
        var folder = Path.Combine(SharedFile.WorkFolder(telvonorPath), "live");
        var peers = new List<SharedFile.Peer>();
        if (!Directory.Exists(folder)) return peers;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var p = JsonSerializer.Deserialize<SharedFile.Peer>(File.ReadAllText(file));
                // Entries older than PeerTimeout are left on disk and are skipped on every
                // listing.
                if (p is not null && DateTime.UtcNow - p.At < SharedFile.PeerTimeout) peers.Add(p);
            }
            catch (Exception) { /* a file being rewritten; skip it this once */ }
        }
        return peers;
    }

    /// <summary>Mark <paramref name="folder"/> as a firm library and remember it, together with the share it was joined through.</summary>
    public static void Use(string folder, string firm, string share = "")
    {
        Directory.CreateDirectory(folder);
        var marker = Path.Combine(folder, MarkerFile);
        // An existing marker is never overwritten, so the first firm name and creating PC stay.
        // The firm passed here is only remembered locally.
        if (!File.Exists(marker))
            File.WriteAllText(marker, JsonSerializer.Serialize(new Marker { Firm = firm, CreatedAt = DateTime.Now.ToString("s"), CreatedOn = Environment.MachineName },
                new JsonSerializerOptions { WriteIndented = true }));
        App.Prefs.LibraryFirm = firm;
        App.Prefs.LibraryShare = share;   // "" unless a share was given
        // Assigned last, because the Folder setter's Save also persists LibraryFirm and
        // LibraryShare, which are not saved on their own.
        Folder = folder;                  // triggers the lend-start
    }

    /// <summary>The firm named in the library at <paramref name="folder"/>, or "" if it has no firm.json.</summary>
    public static string FirmOf(string folder)
    {
        try
        {
            var marker = Path.Combine(folder, MarkerFile);
            // A missing file, bad JSON or a null firm all come back as an empty name.
            return File.Exists(marker) ? JsonSerializer.Deserialize<Marker>(File.ReadAllText(marker))?.Firm ?? "" : "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// The firm this PC's library is named for. Read from the library's own
    /// firm.json on every call while the library is reachable; when it is not,
    /// or names no firm, the firm remembered on this PC is used.
    /// </summary>
    public static string FirmName
    {
        get
        {
            var firm = IsConfigured ? FirmOf(Folder) : "";
            // The library's own firm.json wins, so a rename made there shows on every PC that can
            // reach it.
            return firm.Length > 0 ? firm : App.Prefs.LibraryFirm;
        }
    }

    /// <summary>Whether <paramref name="folder"/> already looks like a firm library (has firm.json).</summary>
    public static bool LooksLikeLibrary(string folder) =>
        Directory.Exists(folder) && File.Exists(Path.Combine(folder, MarkerFile));

    /// <summary>
    /// Write a library-join file: a plain small JSON document, default extension .pnashare.
    /// The only thing it holds is where to find a library — its network path and the
    /// firm's name — so two computers only need this small file passed between them
    /// to connect to the same shared library.
    /// </summary>
    public static void WriteJoinFile(string path, string networkPath, string firm) =>
        File.WriteAllText(path, JsonSerializer.Serialize(
            new { library = networkPath, firm },
            new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>Read a library-join file into (path, firm). Null if it is missing, malformed, or holds no path.</summary>
    public static (string Path, string Firm)? ReadJoinFile(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // GetProperty throws when "library" is absent, and GetString throws when it is not a
            // string. Both land in the catch and return null.
            var p = doc.RootElement.GetProperty("library").GetString() ?? "";
            var firm = doc.RootElement.TryGetProperty("firm", out var f) ? f.GetString() ?? "" : "";
            // An empty path is treated like a missing one.
            return p.Length > 0 ? (p, firm) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The UNC path of one of THIS machine's own folder shares.</summary>
    public static string UncFor(string shareName) => $@"\\{Environment.MachineName}\{shareName}";

    // --- the library JSON model ----------------------------------------------

    /// <summary>The firm.json a library folder carries while it IS a library.</summary>
    public sealed class Marker
    {
        /// <summary>What kind of folder this is.</summary>
        public string Kind { get; set; } = "telvonor-firm-library";
        /// <summary>The firm this library belongs to.</summary>
        public string Firm { get; set; } = "";
        /// <summary>When the library was created.</summary>
        public string CreatedAt { get; set; } = "";
        /// <summary>The PC the library was created on.</summary>
        public string CreatedOn { get; set; } = "";
    }

    /// <summary>How far the library could be read for one file.</summary>
    public enum Health
    {
        /// <summary>The manifest unwrapped: the real name, engagements and edit time are here.</summary>
        Ok,
        /// <summary>
        /// Not a whole file, so its manifest was not read. Its name and contents
        /// can only be shown after converting — NOT that the file could not be listed.
        /// </summary>
        Unconverted,
        /// <summary>Present on disk but could not be opened or read.</summary>
        Unreadable,
    }

    /// <summary>One engagement in the library, as the library browser shows it.</summary>
    public sealed record Entry(string Path, string Company, int Engagements, string ModifiedAt, IReadOnlyList<SharedFile.Peer> InUseBy,
                               Health State = Health.Ok, IReadOnlyList<string>? Names = null);
}
