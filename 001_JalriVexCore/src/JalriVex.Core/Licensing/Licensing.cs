using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalriVex.Core.Crypto;

namespace JalriVex.Core.Licensing;

/// <summary>What the activation file says. Field names match what the issuing server writes
/// into the JSON it signs, byte for byte, so the signature check works on exactly those bytes.</summary>
public sealed class LicensePayload
{
    [JsonPropertyName("key")] public string Key { get; set; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("customer")] public string Customer { get; set; } = "";
    [JsonPropertyName("firm")] public string Firm { get; set; } = "";
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("tier")] public string Tier { get; set; } = "";
    [JsonPropertyName("features")] public string Features { get; set; } = "";

    /// <summary>Last valid date, yyyy-MM-dd.</summary>
    [JsonPropertyName("expires")] public string Expires { get; set; } = "";

    [JsonPropertyName("issued")] public string Issued { get; set; } = "";
    [JsonPropertyName("grace_days")] public int GraceDays { get; set; }

    /// <summary>
    /// The time of day is dropped. A value that cannot be parsed gives MinValue, which Verify
    /// treats as damaged.
    /// </summary>
    [JsonIgnore]
    public DateTime ExpiresOn =>
        DateTime.TryParse(Expires, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : DateTime.MinValue;

    [JsonIgnore]
    public bool IsTrial => Plan.Equals("trial", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Where the app stands with its licence right now.</summary>
public sealed record LicenseStatus(LicenseState State, LicensePayload? Payload, string Message)
{
    /// <summary>Receipts and exports run; a review can be started.</summary>
    public bool Allows => State is LicenseState.Valid or LicenseState.Grace;

    /// <summary>You can browse and export, but cannot start something new.</summary>
    public bool ReadOnly => State == LicenseState.Expired;

    /// <summary>
    /// The cast truncates toward zero. It gives 0 on the expiry day itself, 1 the day before, and
    /// negative values after expiry.
    /// </summary>
    public int DaysLeft => Payload == null
        ? 0 : (int)(Payload.ExpiresOn - DateTime.Today).TotalDays;
}

/// <summary>
/// Reads the <c>license.dat</c> sitting next to the app and decides, offline and with no
/// secret inside this file, whether the copy is licensed.
/// </summary>
public static class LicenseStore
{
    /// <summary>The issuer's RSA public key; a file that verifies against it was signed with
    /// the matching private key.</summary>
    public const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAi+16CRYj2tMZQ/pliVaH
        wvhqdvsd+gz+1RegeIN/rbrGAtiThv9NQNtpBAyYUbt1KFE+5pgT9l1I83QCyIA5
        +46DBK1aAO+3BuzTMTwPUyLZaGvUKGXSHQRRv6jcPYTXqZrwbpIsKbcFQgNB1Mln
        7/5Yv5XFWPyJvhA1Zv/nf3k5I6UbaltR2VvmdlnpKa1klGCDKEJfCF0vwlTM/r6T
        EPKAOslrnyTOQQoG8Kv0RxE/5UKnfpD7n8EPSh/LDrPxQblmq8wDDPFSXkpQTmF1
        PWxm2bvQ8rEYdfcyatHx1S5UTu+xqvNheu3ezrIF0cysKYruwVguyQqB0LrSgttg
        1QIDAQAB
        -----END PUBLIC KEY-----
        """;

    public const string FileName = "license.dat";

    public const string TourKey = "tour";

    /// <summary>
    /// The probe runs once per process, on the first PathFor call without a directory. The fallback
    /// folder is created if it does not exist.
    /// </summary>
    private static readonly Lazy<string> HomeDirectory = new(() =>
        IsWritable(AppContext.BaseDirectory)
            ? AppContext.BaseDirectory
            : Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WeldeMex")).FullName);

    public static string PathFor(string? directory = null)
        => Path.Combine(directory ?? HomeDirectory.Value, FileName);

    /// <summary>
    /// Whether the licence can be written next to the app (a portable install) or has to live
    /// where the account can write (<c>%LOCALAPPDATA%\JustAudit</c>). Decided by actually
    /// writing and deleting a probe file.
    /// </summary>
    private static bool IsWritable(string dir)
    {
        var probe = Path.Combine(dir, ".telvonor-write-probe");
        // An empty write and then a delete. Any failure, such as access denied or a read-only
        // folder, counts as not writable.
        try { File.WriteAllBytes(probe, default(ReadOnlySpan<byte>)); File.Delete(probe); return true; }
        catch { return false; }
    }

    /// <summary>Checks the file itself: the signature, the device, the clock, the date.</summary>
    /// <remarks>
    /// <paramref name="lastRunUtc"/> is the most recent time anything was <i>stamped</i> as done
    /// on this computer. A current time more than 26 hours before it means the clock was moved
    /// backwards.
    /// </remarks>
    public static LicenseStatus Verify(string? fileContents, string deviceId, DateTime? lastRunUtc = null)
    {
        // An absent file reads as Missing rather than Invalid, and so does one that Read could not
        // decrypt, because Read returns null.
        if (string.IsNullOrWhiteSpace(fileContents))
            return new LicenseStatus(LicenseState.Missing, null,
                "This copy has not been activated yet.");

        // The outer <payload>/<signature> pair — the payload must stay byte for byte what the
        // server wrote, or the issuer's signature stops covering it.
        string json; byte[] sig;
        try
        {
            // A missing property, a non-string value or bad base64 all throw, and all of them end
            // as Invalid.
            using var top = JsonDocument.Parse(fileContents!);
            json = top.RootElement.GetProperty("payload").GetString()
                ?? throw new FormatException("no payload");
            sig = Convert.FromBase64String(top.RootElement.GetProperty("signature").GetString()!);
        }
        catch
        {
            return new LicenseStatus(LicenseState.Invalid, null,
                "The licence file is damaged. Please activate again.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem.AsSpan());
        // The signature covers the UTF-8 bytes of the payload string exactly as stored.
        // Re-serialising the payload, even with the same values, would not verify.
        if (!rsa.VerifyData(Encoding.UTF8.GetBytes(json), sig,
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            return new LicenseStatus(LicenseState.Invalid, null,
                "This licence file was not issued by Fairlane Advisors. Please activate again.");

        // The payload is only deserialised once its signature has passed, so every field used
        // below is the issuer's.
        LicensePayload? p = JsonSerializer.Deserialize<LicensePayload>(json);
        if (p == null)
            return new LicenseStatus(LicenseState.Invalid, null,
                "The licence file is damaged. Please activate again.");

        if (!string.Equals(p.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            return new LicenseStatus(LicenseState.Invalid, p,
                "This licence belongs to a different computer. Activate this one with your product key.");

        // The clock check runs only after the signature and device checks pass, and before the
        // expiry checks, so winding the date back cannot turn an expired licence into a valid one.
        // Example: with a last stamp at 10:00 UTC, any current time before 08:00 UTC the previous
        // day counts as tampered.
        if (lastRunUtc is { } last && DateTime.UtcNow < last.AddHours(-26))
            return new LicenseStatus(LicenseState.ClockTampered, p,
                "This computer's date has been moved backwards, so the licence cannot be checked. "
                + "Set the date correctly and reopen the app.");

        var exp = p.ExpiresOn;
        // An unparseable or empty Expires comes back as MinValue. It is reported as a damaged
        // file, not as a licence that expired long ago.
        if (exp == DateTime.MinValue)
            return new LicenseStatus(LicenseState.Invalid, p,
                "The licence file is damaged. Please activate again.");

        // Expires is the last valid day, so the whole of that local day still counts as Valid.
        if (DateTime.Today <= exp)
            return new LicenseStatus(LicenseState.Valid, p, "");

        // A negative GraceDays is treated as 0. Example: expiry on day D with GraceDays 7 gives
        // Valid through D, Grace from D+1 to D+7, and Expired from D+8.
        if (DateTime.Today <= exp.AddDays(Math.Max(0, p.GraceDays)))
            return new LicenseStatus(LicenseState.Grace, p,
                $"Your licence expired on {exp:d MMM yyyy}. Please renew it — " +
                $"the app stops working after {exp.AddDays(p.GraceDays):d MMM yyyy}.");

        return new LicenseStatus(LicenseState.Expired, p,
            $"Your licence expired on {exp:d MMM yyyy}. Please renew it to continue.");
    }

    // ------------------------------------------------------------------ the file on disk

    /// <summary>
    /// What the file is <i>encrypted with</i> — which is not a secret. The signature inside is
    /// the protection, and it is checked on every launch regardless.
    /// </summary>
    private static string FilePassphrase => Secrets.DefaultPassphrase;

    /// <summary>
    /// The licence file as it sits on disk, decrypted — or <c>null</c> if there is none or it
    /// cannot be read. A file without the envelope's marker is read as plain text.
    /// </summary>
    public static string? Read(string? directory = null)
    {
        try
        {
            var path = PathFor(directory);
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllBytes(path);
            return Envelope.HasMagic(raw)
                ? Encoding.UTF8.GetString(Envelope.Decrypt(raw, FilePassphrase))
                : Encoding.UTF8.GetString(raw);   // older plain-text file
        }
        catch { return null; }                     // unreadable is dealt with by Verify, not here
    }

    /// <summary>Whether the licence on disk is a plain-text file. Missing reads false:
    /// a fresh install has nothing to upgrade.</summary>
    public static bool IsPlainText(string? directory = null)
    {
        try
        {
            var path = PathFor(directory);
            return File.Exists(path) && !Envelope.HasMagic(File.ReadAllBytes(path));
        }
        catch { return false; }
    }

    /// <summary>Writes the licence encrypted, keeping any top-level field of the old file that
    /// the new contents do not have, so a field the new contents <i>do</i> have still wins.</summary>
    public static void Write(string contents, string? directory = null)
        => File.WriteAllBytes(PathFor(directory),
            Envelope.Encrypt(Encoding.UTF8.GetBytes(CarryNotesForward(contents, directory))
                             , FilePassphrase, 200000));

    /// <summary>A top-level string field in the licence <i>beside</i> the signed payload, or
    /// <c>null</c>. These are this computer's own marks and are never sent anywhere.</summary>
    public static string? LocalNote(string key, string? directory = null)
    {
        try
        {
            var contents = Read(directory);
            if (contents == null) return null;
            using var doc = JsonDocument.Parse(contents);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(key, out var v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>Sets one such field, keeping the rest. No-op without a licence file on disk.</summary>
    public static void SetLocalNote(string key, string value, string? directory = null)
    {
        try
        {
            var contents = Read(directory);
            if (contents == null) return;            // nothing to attach to
            using var doc = JsonDocument.Parse(contents);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Name != key) p.WriteTo(w);   // keep the server's fields
                w.WriteString(key, value);
                w.WriteEndObject();
            }
            // Write re-reads the file to carry notes forward. That finds nothing to add here,
            // because every old field is already present.
            Write(Encoding.UTF8.GetString(ms.ToArray()), directory);
        }
        catch (Exception) { }
    }

    /// <summary>Top-level fields of the old file, other than the signed pair, survive a new
    /// write unless the new contents carry them too.</summary>
    private static string CarryNotesForward(string contents, string? directory)
    {
        try
        {
            var old = Read(directory);
            if (old == null) return contents;
            using var oldDoc = JsonDocument.Parse(old);
            using var fresh = JsonDocument.Parse(contents);
            if (oldDoc.RootElement.ValueKind != JsonValueKind.Object
                || fresh.RootElement.ValueKind != JsonValueKind.Object) return contents;
            // Kept fields are the old top-level fields that are neither payload nor signature and
            // that the new contents lack. Example: old {payload, signature, tour:"K1"} with new
            // {payload, signature} gives the new pair plus tour:"K1".
            var kept = oldDoc.RootElement.EnumerateObject()
                .Where(p => !ServerKeys.Contains(p.Name)
                            && !fresh.RootElement.TryGetProperty(p.Name, out _))
                .ToList();
            if (kept.Count == 0) return contents;
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms))
            {
                w.WriteStartObject();
                // The new contents are written first, and the kept notes are appended after them.
                foreach (var p in fresh.RootElement.EnumerateObject()) p.WriteTo(w);
                foreach (var p in kept) p.WriteTo(w);
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }
        catch (Exception)
        {
            // If either document fails to parse, the new contents are written unchanged and the
            // old notes are lost.
            return contents;
        }
    }

    public static void Delete(string? directory = null)
    {
        // Errors are swallowed, and deleting a file that does not exist does not throw.
        try { File.Delete(PathFor(directory)); }
        catch { }
    }

    /// <summary>The two top-level fields the issuer writes and signs — never a local note.</summary>
    private static readonly HashSet<string> ServerKeys = new(StringComparer.Ordinal)
    { "payload", "signature" };
}
