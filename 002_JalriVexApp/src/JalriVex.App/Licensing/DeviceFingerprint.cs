using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalriVex.App.Licensing;

/// <summary>
/// The licence is bound to this Windows installation so it cannot be copied to
/// another computer. The identifier is the registry MachineGuid — stable across
/// logons and reboots, replaced by a reinstall or a fresh image. It was never a
/// serial number, and the hash keeps the raw GUID on the machine.
/// </summary>
public static class DeviceFingerprint
{
    /// <summary>Stable SHA-256 of the MachineGuid. Safe to show / copy to the vendor.</summary>
    public static string DeviceId => _id ??= Compute();
    /// <summary>
    /// Not locked. A race can only call Compute twice, and both calls return the same value.
    /// </summary>
    private static string? _id;

    private static string Compute()
    {
        var anchor = MachineGuid();
        // The "JalriVex\0" prefix makes this hash differ from a plain SHA-256 of the same GUID.
        // The result is always 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("JalriVex\0" + anchor))).ToLowerInvariant();
    }

    private static string MachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the real key rather than a redirected
            // copy.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // An empty or non-string value falls through to the fallback, just as a missing key
            // does.
            if (key?.GetValue("MachineGuid") is string g && g.Length > 0) return g;
        }
        catch { /* fall through to the fallback */ }

        // Fallback keeps the app usable if the registry is unreadable, but flags differently.
        return "fallback:" + Environment.MachineName + ":" + Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    }

    /// <summary>First usable network adapter's MAC, for records. Informational only.</summary>
    public static string MacAddress()
    {
        try
        {
            // Six-byte addresses only. Adapters that are up come first, then names without
            // "Virtual".
            var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                         && n.GetPhysicalAddress().GetAddressBytes().Length == 6)
                .OrderByDescending(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                .ThenBy(n => n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                .FirstOrDefault();
            if (nic is null) return "";
            // Six bytes give 17 characters, e.g. "00:1A:2B:3C:4D:5E". With no usable adapter the
            // result is "".
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
        catch { return ""; }
    }

    public static string MachineName => Environment.MachineName;
    public static string OsVersion => Environment.OSVersion.VersionString;
}
