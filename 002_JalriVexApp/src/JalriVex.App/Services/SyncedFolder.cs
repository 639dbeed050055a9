/*
 * Guesses which cloud sync service, if any, holds a folder. ServiceFor first checks the full path
 * against the OneDrive roots named by environment variables. Failing that, it matches each path
 * segment against common sync-folder names. SuggestedBackupFolder reads the same variables, in the
 * same order, to propose a backup location.
 */
using System.IO;

namespace JalriVex.App.Services;

/// <summary>
/// Whether a folder is under a sync service — OneDrive, Dropbox, Google
/// Drive, iCloud — and which one.
/// </summary>
public static class SyncedFolder
{
    public static string? ServiceFor(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        string full;
        // A path that cannot be resolved counts as not synced, so callers never see the exception.
        try { full = Path.GetFullPath(path); }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }

        // The first variable whose root contains the path wins, and every one of them reports
        // "OneDrive".
        foreach (var (variable, name) in new[]
        {
            ("OneDriveCommercial", "OneDrive"),
            ("OneDriveConsumer", "OneDrive"),
            ("OneDrive", "OneDrive"),
        })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrWhiteSpace(root) && Under(full, root)) return name;
        }

        // Segments are tested from the left, so the outermost match decides. "D:\Google
        // Drive\Files" matches once its spaces are removed, and "OneDrive - Work" matches by
        // prefix.
        foreach (var part in full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
        {
            if (part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) return "OneDrive";
            if (part.Equals("Dropbox", StringComparison.OrdinalIgnoreCase)) return "Dropbox";
            if (part.Replace(" ", "").Equals("GoogleDrive", StringComparison.OrdinalIgnoreCase)) return "Google Drive";
            if (part.Equals("iCloudDrive", StringComparison.OrdinalIgnoreCase)) return "iCloud Drive";
        }
        return null;
    }

    /// <summary>Whether the path is inside the root.</summary>
    private static bool Under(string full, string root)
    {
        try
        {
            // For root "C:\Sync", the prefix is "C:\Sync\". "C:\Sync" plus a separator matches it,
            // but "C:\SyncOther\" does not.
            var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.TrimEnd(Path.DirectorySeparatorChar).Length >= prefix.Length - 1
                && (full + Path.DirectorySeparatorChar).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// A sensible place to back up to: a folder under OneDrive, where there is one.
    /// </summary>
    public static string? SuggestedBackupFolder()
    {
        foreach (var v in new[] { "OneDriveCommercial", "OneDriveConsumer", "OneDrive" })
        {
            var root = Environment.GetEnvironmentVariable(v);
            // Only the root's existence is checked; the backup subfolder itself is neither checked
            // nor created.
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root)) return Path.Combine(root, "Just Audit Backup");
        }
        return null;
    }
}
