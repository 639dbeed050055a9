/*
 * Finds, checks and installs newer builds of the directly distributed exe. CheckAsync fetches a
 * JSON manifest, ignores it unless its version beats the running assembly, then RequireTrusted
 * checks an RSA signature over version, URL and hash and limits the URL to HTTPS on one host.
 * Offer asks the user, and InstallAsync hands UpdateInstallation.RunAsync four steps: verified
 * download to a ".new" file, a collector of save callbacks from open ClientWindows, the file swap,
 * and the relaunch. The swap renames the running exe to ".old", which CleanupOldExe removes on the
 * next launch. Store-packaged copies never self-update.
 */
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Services;

/// <summary>
/// Update check for the direct distribution. The Store build leaves this inert:
/// the Store delivers and signs its own updates.
///
/// <para><b>Trust.</b> The manifest is RSA-signed over its version, URL and
/// SHA-256. The download must come from the update host over HTTPS and match
/// that hash before the running exe is swapped for it.</para>
/// </summary>
public static class Updater
{
    public const string ManifestUrl = "https://audit.vendor.example/updates/latest.json";

    /// <summary>
    /// Public half of the signing key; only signatures made with the matching private key pass
    /// VerifyData in RequireTrusted.
    /// </summary>
    private const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\r\n" +
        "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAi+16CRYj2tMZQ/pliVaH\r\n" +
        "wvhqdvsd+gz+1RegeIN/rbrGAtiThv9NQNtpBAyYUbt1KFE+5pgT9l1I83QCyIA5\r\n" +
        "+46DBK1aAO+3BuzTMTwPUyLZaGvUKGXSHQRRv6jcPYTXqZrwbpIsKbcFQgNB1Mln\r\n" +
        "7/5Yv5XFWPyJvhA1Zv/nf3k5I6UbaltR2VvmdlnpKa1klGCDKEJfCF0vwlTM/r6T\r\n" +
        "EPKAOslrnyTOQQoG8Kv0RxE/5UKnfpD7n8EPSh/LDrPxQblmq8wDDPFSXkpQTmF1\r\n" +
        "PWxm2bvQ8rEYdfcyatHx1S5UTu+xqvNheu3ezrIF0cysKYruwVguyQqB0LrSgttg\r\n" +
        "1QIDAQAB\r\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>
    /// Deserialized case-insensitively; any field absent from the JSON stays an empty string, so a
    /// manifest without "sig" fails the first check in RequireTrusted.
    /// </summary>
    public sealed class Manifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Notes { get; set; } = "";
        /// <summary>RSA signature over "version|url|sha256", standard base64.</summary>
        public string Sig { get; set; } = "";
    }
    /// <summary>
    /// One client for both the manifest request and the download; the long timeout covers fetching
    /// the whole exe into memory.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    private static readonly UpdateInstallation Installation = new();

    /// <summary>True when this copy was installed from the Microsoft Store.</summary>
    public static bool IsPackaged { get; } = HasPackageIdentity();

    /// <summary>
    /// For version "2.1.0", url U and hash H the signed text is "2.1.0|U|H"; Notes lie outside it.
    /// </summary>
    private static byte[] SignedBytes(Manifest m) =>
        Encoding.UTF8.GetBytes($"{m.Version}|{m.Url}|{m.Sha256}");

    /// <summary>
    /// The manifest names its own payload URL, so confining the scheme and host
    /// is what keeps a valid signature over a hostile URL from
    /// downgrading the channel.
    /// </summary>
    private static void RequireTrusted(Manifest m)
    {
        // Checks run in order (present, valid base64, signature, then URL) and each failure throws
        // InvalidOperationException with a message meant for the user.
        if (m.Sig.Length == 0) throw new InvalidOperationException("This update is not signed, so it cannot be trusted. Nothing was downloaded.");
        byte[] sig;
        try { sig = Convert.FromBase64String(m.Sig); }
        catch (FormatException) { throw new InvalidOperationException("The update signature is malformed."); }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        if (!rsa.VerifyData(SignedBytes(m), sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidOperationException("This update was not published by Northwind Advisory. Nothing was downloaded.");

        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps
            || !string.Equals(u.Host, new Uri("https://audit.vendor.example").Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The update points somewhere unexpected. Nothing was downloaded.");
    }
    /// <summary>
    /// An assembly with no version counts as 0.0.0.0. A manifest version "1.4" parses with
    /// undefined build and revision, which compare lower, so it is not newer than a running
    /// 1.4.0.0.
    /// </summary>
    public static Version Current => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0, 0);

    /// <summary>
    /// A null ProcessPath becomes empty, which then fails the ".exe" test in CanSelfUpdate.
    /// </summary>
    private static string ExePath => Environment.ProcessPath ?? "";

    /// <summary>
    /// A real package identity, asked of the OS.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, char[]? packageFullName);

    private static bool HasPackageIdentity()
    {
        try
        {
            var len = 0;
            // With a zero length and no buffer, the call returns 15700 only for a process without
            // package identity; any other result, such as a buffer-too-small code, counts as
            // packaged.
            return GetCurrentPackageFullName(ref len, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE = 15700
        }
        catch (DllNotFoundException) { return false; }        // not Windows
        catch (EntryPointNotFoundException) { return false; } // Windows 7
    }

    /// <summary>
    /// Self-update needs an unpackaged process running from an .exe whose name starts with "Just
    /// Audit".
    /// </summary>
    private static bool CanSelfUpdate => !IsPackaged
        && ExePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        // Only a copy with the app's own file name may overwrite itself.
        && Path.GetFileNameWithoutExtension(ExePath).StartsWith("Just Audit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Removes the exe the last self-update displaced. It cannot delete itself
    /// while running, so it leaves work for the next launch — which is this.
    /// </summary>
    public static void CleanupOldExe()
    {
        try
        {
            var old = ExePath + ".old";
            // With an empty ExePath the path is just ".old", four characters, so no deletion is
            // attempted.
            if (old.Length > 4 && File.Exists(old)) File.Delete(old);
        }
        catch { /* still in use, or already gone */ }
    }

    public static async Task<Manifest?> CheckAsync(CancellationToken ct = default)
    {
        var json = await Http.GetStringAsync(ManifestUrl, ct).ConfigureAwait(false);
        var m = System.Text.Json.JsonSerializer.Deserialize<Manifest>(
            json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // Returns null before any signature check when the manifest is missing, unparsable or not
        // newer, so such replies read as "up to date" rather than as errors.
        if (m is null || !Version.TryParse(m.Version, out var v) || v <= Current) return null;
        RequireTrusted(m);
        return m;
    }

    /// <summary>
    /// Background check at launch. Every failure is swallowed — no network,
    /// no worries: the audit must never be blocked by this.
    /// Returns immediately; the prompt appears when the check completes.
    /// </summary>
    public static async void CheckAtStartup()
    {
        // async void returns to the caller at the first await, so every exception must be caught
        // inside this method.
        if (!CanSelfUpdate || !NetworkInterface.GetIsNetworkAvailable()) return;
        try
        {
            // The ten-second token bounds both the Task.Run start and the HTTP request; timeouts
            // and network errors stay silent while other failures, such as a bad signature, are
            // logged.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var m = await Task.Run(() => CheckAsync(cts.Token), cts.Token);
            if (m is not null) Offer(m, owner: null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException) { }
        catch (Exception ex) { App.LogError(ex); }
    }

    /// <summary>Interactive check. Says "you're up to date" when true.</summary>
    public static async void CheckInteractive(Window owner)
    {
        if (IsPackaged)
        {
            MessageBox.Show(
                "This copy was installed from the Microsoft Store, which keeps it up to date for you. " +
                "Check the Store's Library page for pending updates.",
                JalriVex.Core.Brand.Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            // No token here, so only the client's fifteen-minute timeout bounds the check.
            var m = await Task.Run(() => CheckAsync());
            if (m is null)
            {
                MessageBox.Show($"You are up to date (version {Current}).",
                    JalriVex.Core.Brand.Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The check still runs for copies that cannot self-update, so the user learns the new
            // version and which exe to replace.
            if (!CanSelfUpdate)
            {
                MessageBox.Show(
                    $"Version {m.Version} is available, but this copy ({ExePath}) cannot update itself.\n" +
                    "Download the new exe from the vendor and replace it by hand.",
                    JalriVex.Core.Brand.Title("updates"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Offer(m, owner);
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            MessageBox.Show("Could not check for updates:\n\n" + ex.Message,
                JalriVex.Core.Brand.Title("updates"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void Offer(Manifest m, Window? owner)
    {
        var notes = m.Notes.Length > 0 ? "\n\n" + m.Notes : "";
        var text = $"Version {m.Version} is available (you have {Current}).{notes}\n\n" +
                   "Update now? Open work is saved first, then the app restarts.";
        var be = owner is null
            ? MessageBox.Show(text, JalriVex.Core.Brand.Title("update available"), MessageBoxButton.YesNo, MessageBoxImage.Question)
            : MessageBox.Show(owner, text, JalriVex.Core.Brand.Title("update available"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Not awaited: InstallAsync reports its own failures.
        if (be == MessageBoxResult.Yes) _ = InstallAsync(m);
    }

    private static async Task InstallAsync(Manifest m)
    {
        var done = false;
        var bar = new ProgressBar { IsIndeterminate = true, Height = 14, Width = 320 };
        var wait = new Window
        {
            Title = JalriVex.Core.Brand.Title("downloading update…"),
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children = { new TextBlock { Text = "Downloading version " + m.Version + "…",
                                              Margin = new Thickness(0, 0, 0, 10) }, bar },
            },
        };
        // The window refuses to close until done is set; the success step and the finally block
        // both set it before calling Close.
        wait.Closing += (_, e) => e.Cancel = !done; // undismissable until it settles
        // These flags choose the failure message: after replacementStarted the exe may already
        // have moved, and once launched no message is shown.
        var replacementStarted = false;
        var launched = false;
        try
        {
            // Written beside the exe so the later File.Move stays within one directory.
            var incoming = ExePath + ".new";
            await Installation.RunAsync(
                async () =>
                {
                    wait.Show();
                    // Re-verified before downloading, so a manifest that fails at this point
                    // throws before any bytes are fetched.
                    RequireTrusted(m);
                    var bytes = await Task.Run(() => Http.GetByteArrayAsync(m.Url));
                    // ToHexString yields uppercase hex; the manifest hash is trimmed and compared
                    // ignoring case, so "ab12…" with a trailing newline matches "AB12…".
                    if (!Convert.ToHexString(SHA256.HashData(bytes))
                            .Equals(m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "The downloaded file failed its integrity check (SHA-256 mismatch). Nothing was changed.");
                    // Reached only after the hash matches, so a mismatched download never lands on
                    // disk.
                    await File.WriteAllBytesAsync(incoming, bytes);
                },
                () => Application.Current.Windows.OfType<ClientWindow>()
                    .Select(cw => (Func<bool>)cw.Session.SaveNow).ToArray(),
                () =>
                {
                    // Set before the first move so any failure from here on warns that the
                    // executable may have changed.
                    replacementStarted = true;
                    // Overwrite replaces an ".old" left from an earlier update not yet cleaned up;
                    // if moving the new file in fails, the old exe is moved back and the error
                    // rethrown.
                    File.Move(ExePath, ExePath + ".old", overwrite: true);
                    try { File.Move(incoming, ExePath); }
                    catch { File.Move(ExePath + ".old", ExePath); throw; }
                },
                () =>
                {
                    // The same path now holds the new build; shell execution starts it as a
                    // separate process.
                    var psi = new System.Diagnostics.ProcessStartInfo(ExePath) { UseShellExecute = true };
                    using var process = System.Diagnostics.Process.Start(psi)
                        ?? throw new InvalidOperationException("The updated app could not be started.");
                    // Set before closing and shutting down so a later exception does not show the
                    // failure message.
                    launched = true;
                    done = true; // let the wait window close
                    wait.Close();
                    Application.Current.Shutdown();
                });
        }
        catch (Exception ex)
        {
            App.LogError(ex);
            if (!launched)
                MessageBox.Show((replacementStarted
                    ? "Update could not finish. This app is still open; the executable may have changed. Save your work before closing, then retry or reinstall the update.\n\n"
                    : "Update stopped — the current executable is untouched and this app is still open.\n\n") + ex.Message,
                    JalriVex.Core.Brand.Title("update"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every path so the wait window can close; IsLoaded skips closing a window
            // that was never shown or is already closed.
            done = true;
            if (wait.IsLoaded) wait.Close();
        }
    }

}
