/*
 * Holds the app's preferences as one object that System.Text.Json reads from and writes to
 * prefs.json under the roaming application-data folder. Load falls back to defaults when the file
 * is missing or unreadable. Save rewrites the whole file, and PushRecent and SetMailPassword call
 * it themselves. The mail password and the passphrase are kept as Base64 text of bytes protected
 * for the current Windows user, and are unprotected on every read.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriVex.App.Services;

/// <summary>
/// App preferences, stored as plain JSON in %APPDATA%\JustAudit\prefs.json.
/// The passphrase and the mail password are kept DPAPI-protected for the current user.
/// </summary>
public sealed class Prefs
{
    public string Theme { get; set; } = "Light";
    public List<RecentFile> Recents { get; set; } = [];
    public string? PassphraseDpapiB64 { get; set; }

    public string Initials { get; set; } = "";

    // ----- Folders -------------------------------------------------------

    public string DashboardFolder { get; set; } = "";

    public string LibraryFolder { get; set; } = "";

    public string LibraryFirm { get; set; } = "";

    public string LibraryShare { get; set; } = "";

    public string BackupFolder { get; set; } = "";
    public string LastBackupAtUtc { get; set; } = "";
    public string LastBackupNote { get; set; } = "";

    // ----- Workflow: outbound email -------------------------------------

    public string MailHost { get; set; } = "";
    public int MailPort { get; set; } = 587;
    /// <summary>
    /// The despatch code turns on SSL for any value except "none", so this default goes with port
    /// 587.
    /// </summary>
    public string MailTls { get; set; } = "starttls";
    public string MailFrom { get; set; } = "";
    public string? MailPasswordDpapiB64 { get; set; }
    public string MailDisplayName { get; set; } = "";
    /// <summary>
    /// The cap is applied with a floor of 1, so 0 or a negative value still allows one send a day.
    /// </summary>
    public int MailDailyCap { get; set; } = 300;

    // ----- Accepted terms -----------------------------------------------

    /// <summary>The terms wording that was acknowledged, and when.</summary>
    public string AcceptedTermsVersion { get; set; } = "";
    public string AcceptedTermsAtUtc { get; set; } = "";
    public string AcceptedTermsKey { get; set; } = "";

    [JsonIgnore] public static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JustAudit");
    private static string FilePath => Path.Combine(Dir, "prefs.json");

    public static Prefs Load()
    {
        try
        {
            // A parse error or an I/O error lands in the empty catch, and a JSON null becomes new
            // Prefs(), so callers always get an object.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath)) ?? new Prefs();
        }
        catch { }
        return new Prefs();
    }

    public void Save()
    {
        Directory.CreateDirectory(Dir);
        // Writing to a side file and then moving it over prefs.json means a failed write leaves
        // the previous file in place.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, FilePath, overwrite: true);
    }

    public void PushRecent(string path, string company, int engCount, IEnumerable<string>? labels = null)
    {
        // Paths are matched without regard to case, so reopening a file moves its entry to the
        // front instead of duplicating it.
        Recents.RemoveAll(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        Recents.Insert(0, new RecentFile
        {
            Path = path,
            Company = company,
            EngagementCount = engCount,
            Engagements = labels?.ToList() ?? [],
        });
        // With 12 entries, pushing a new path makes 13, and the oldest is dropped to bring the
        // list back to 12.
        if (Recents.Count > 12) Recents.RemoveRange(12, Recents.Count - 12);
        Save();
    }

    public string? GetPassphrase()
    {
        if (PassphraseDpapiB64 is null) return null;
        try
        {
            // Invalid Base64, or bytes that this Windows user cannot unprotect, give null rather
            // than an exception.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(PassphraseDpapiB64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public string? GetMailPassword()
    {
        if (MailPasswordDpapiB64 is null) return null;
        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(MailPasswordDpapiB64), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return null; }
    }

    public void SetMailPassword(string password)
    {
        // An empty password clears the stored value, so GetMailPassword then returns null.
        MailPasswordDpapiB64 = password.Length == 0 ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
        Save();
    }
}
