using System.Net.Http;
using System.Text.Json;
using JalriVex.Core;
using JalriVex.Core.Licensing;
using JalriVex.Core.Storage;

namespace JalriVex.App.Licensing;

/// <summary>
/// Client for the vendor's licensing API. HTTP status is not what decides the
/// outcome: an explicit refusal with an authoritative code revokes a licence.
/// </summary>
public static class LicenseService
{
    public const string BaseUrl = "https://audit.vendor.example";
    /// <summary>
    /// One client serves every request. The 20-second timeout surfaces as TaskCanceledException,
    /// which PostAsync reports as an unreachable server.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public enum OnlineVerdict
    {
        /// <summary>Could not be reached. A network failure must never lock anyone out.</summary>
        Unknown,
        Good,
        /// <summary>The server said no. The cached licence is deleted.</summary>
        Withdrawn
    }

    private static LicenseStatus _status = new(LicenseState.Missing, null, "Not checked yet.");

    /// <summary>
    /// Why the last withdrawal happened. Empty when nothing was withdrawn.
    /// </summary>
    public static string WithdrawnReason { get; private set; } = "";

    /// <summary>Server codes that mean "this licence/device is refused", so we must delete the cache.</summary>
    private static readonly HashSet<string> AuthoritativeRefusals = new(StringComparer.OrdinalIgnoreCase)
    {
        "blocked", "revoked", "not_activated", "unknown_key"
    };

    /// <summary>
    /// Every assignment also rebuilds Entitlements.Current from the payload, so replacing Status
    /// changes what the app allows, not just what it reports.
    /// </summary>
    public static LicenseStatus Status { get => _status; private set { _status = value; Entitlements.Current = Entitlements.From(value.Payload); } }
    public static string DeviceId => DeviceFingerprint.DeviceId;

    /// <summary>Evaluate the cached licence. Offline. Stamps a validated run on success.</summary>
    public static LicenseStatus Check()
    {
        var signed = LicenseStore.Read();
        // Verified against the last validated run time. Stamp runs only when the result allows, so
        // a refused check never moves that time forward.
        Status = LicenseStore.Verify(signed, DeviceId, RunClock.LastRunUtc);
        if (Status.Allows)
        {
            RunClock.Stamp();
            // A licence still stored as plain text is rewritten in the current form.
            if (signed is not null && LicenseStore.IsPlainText())
            {
                // A failed rewrite is only logged. The licence has already verified, so this
                // check's result stands.
                try { LicenseStore.Write(signed); }
                catch (Exception ex) { App.LogError(ex); }
            }
        }
        return Status;
    }

    /// <summary>
    /// Ask the server to activate a product key for this device. On success the
    /// returned signed file is written and applied. Throws with a human message.
    /// </summary>
    public static async Task<LicenseStatus> ActivateAsync(string productKey, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["key"] = productKey.Trim(),
            ["device_id"] = DeviceId,
            ["device_name"] = DeviceFingerprint.MachineName,
            ["mac"] = DeviceFingerprint.MacAddress(),
            ["os_version"] = DeviceFingerprint.OsVersion,
            ["app_version"] = TelvonorStore.AppVersion,
            ["terms_version"] = App.Prefs.AcceptedTermsVersion,
            ["terms_accepted_at"] = App.Prefs.AcceptedTermsAtUtc,
        };
        var signed = await PostAsync("/api/activate.php", form, ct).ConfigureAwait(false);
        LicenseStore.Write(signed);
        // Status comes from re-reading the file just written, so the reported result is what later
        // offline checks will see.
        return Check();   // the cached-file path, which this deliberately exercises
    }

    /// <summary>
    /// Apply a licence file from the vendor, for a computer that cannot reach
    /// the activation server. The signature is the authority: a tampered or
    /// mismatched file is rejected and nothing is written.
    /// </summary>
    public static LicenseStatus ActivateManually(string fileContents)
    {
        // Verified before anything is written, so a rejected file leaves the cached licence on
        // disk. Status is replaced by the candidate either way.
        var candidate = LicenseStore.Verify(fileContents, DeviceId, RunClock.LastRunUtc);
        if (candidate.Allows)
            LicenseStore.Write(fileContents);
        Status = candidate;
        if (candidate.Allows) RunClock.Stamp();
        return candidate;
    }

    /// <summary>
    /// Re-validate the licence with the server.
    /// Best-effort — only a <see cref="OnlineVerdict.Withdrawn"/> actually takes
    /// the licence away. A network failure leaves the audit untouched.
    /// </summary>
    public static async Task<OnlineVerdict> CheckOnlineAsync(CancellationToken ct = default)
    {
        var p = Status.Payload;
        // With no payload or no permission to run there is nothing to refresh. Unknown is returned
        // rather than Withdrawn, so nothing is deleted.
        if (p is null || !Status.Allows) return OnlineVerdict.Unknown;

        try
        {
            var signed = await PostAsync("/api/refresh.php", new()
            {
                ["key"] = p.Key,
                ["device_id"] = DeviceId
            }, ct).ConfigureAwait(false);

            // Apply only if the reply verifies as a licence this installation
            // may run; otherwise the existing licence stays in place.
            if (LicenseStore.Verify(signed, DeviceId, RunClock.LastRunUtc).Allows)
            {
                LicenseStore.Write(signed);
                Check();
            }
            // Good is returned whether or not the reply verified and was applied. Only an
            // authoritative refusal changes the verdict.
            return OnlineVerdict.Good;
        }
        catch (LicenseRevokedException ex)
        {
            // The reason is recorded and the cache deleted before Status is cleared. The null
            // payload also resets Entitlements through the Status setter.
            WithdrawnReason = ex.Message;
            LicenseStore.Delete();
            Status = new LicenseStatus(LicenseState.Invalid, null, ex.Message);
            return OnlineVerdict.Withdrawn;
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            // Every other failure, including a non-authoritative LicenseException, keeps the
            // cached licence working.
            return OnlineVerdict.Unknown;
        }
    }

    private static async Task<string> PostAsync(string path, Dictionary<string, string> form, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try { resp = await Http.PostAsync(BaseUrl + path, new FormUrlEncodedContent(form), ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Cancellation through ct also arrives as TaskCanceledException and is reported with
            // this same message.
            throw new LicenseException("Could not reach the activation server. Check this computer's internet connection, or use Activate offline if your office network blocks it.");
        }

        var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        // Success bodies are the licence. An explicit {"ok":false} envelope is a
        // refusal and throws with its human message; anything else is handed
        // back untouched.
        string? code = null, serverMsg = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            // HTTP status is never consulted. A body with no "ok", or with "ok" true, is returned
            // as the licence text.
            if (doc.RootElement.TryGetProperty("ok", out var okEl) && !okEl.GetBoolean())
            {
                code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
                serverMsg = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() : null;
            }
        }
        catch (JsonException)
        {
            // Not JSON.
            throw new LicenseException("The activation server sent an unreadable reply. Please try again shortly.");
        }

        if (serverMsg is not null || code is not null)
        {
            // Some refusals are authoritative — the cached licence must not keep working.
            var message = serverMsg ?? "The request was refused.";
            // The code is matched ignoring case. A refusal with no code or an unlisted code is a
            // plain LicenseException, which CheckOnlineAsync treats as Unknown.
            throw code is not null && AuthoritativeRefusals.Contains(code)
                ? new LicenseRevokedException(message)
                : new LicenseException(message);
        }
        return text;
    }
}

/// <summary>An activation failure safe to show directly to the user.</summary>
public class LicenseException : Exception
{
    public LicenseException(string message) : base(message) { }
}

/// <summary>
/// The server refused this licence or device for good (blocked, revoked, not
/// activated, unknown key), so the cached licence is withdrawn. Other refusals
/// leave it in place.
/// </summary>
public sealed class LicenseRevokedException : LicenseException
{
    public LicenseRevokedException(string message) : base(message) { }
}
