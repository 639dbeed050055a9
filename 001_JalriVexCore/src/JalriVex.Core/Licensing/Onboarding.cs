using System.Text.Json;

namespace JalriVex.Core.Licensing;

/// <summary>
/// The small mark the programme itself makes in the licence file — not read by the signature
/// check, and not sent anywhere.
/// </summary>
public static class Onboarding
{
    /// <summary>The walkthrough is shown once per <i>activation key</i>, not per user: a new
    /// key gets it again.</summary>
    public static bool Completed(LicensePayload? payload, string? directory = null)
        => payload is { Key.Length: > 0 }
           && LicenseStore.LocalNote(LicenseStore.TourKey, directory) is { Length: > 0 } v
           && string.Equals(v, payload.Key, StringComparison.OrdinalIgnoreCase);

    public static void MarkCompleted(LicensePayload? payload, string? directory = null)
    {
        // Without a key nothing is written, because Completed could never match an empty key.
        if (payload is not { Key.Length: > 0 }) return;
        LicenseStore.SetLocalNote(LicenseStore.TourKey, payload.Key, directory);
    }

    /// <summary>Clears the tour mark, so the next start shows the tour again.</summary>
    public static void Reset(string? directory = null)
    {
        // The field is blanked rather than removed. Completed rejects an empty value, so the tour
        // is shown again.
        LicenseStore.SetLocalNote(LicenseStore.TourKey, "", directory);
    }
}
