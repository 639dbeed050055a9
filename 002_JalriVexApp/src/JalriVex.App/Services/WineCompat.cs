using System.Runtime.InteropServices;

namespace JalriVex.App.Services;

internal static class WineHost
{
    public static bool IsWine { get; } = Detect();

    // ntdll exports wine_get_version only under Wine, which makes it the test.
    [DllImport("ntdll.dll", EntryPoint = "wine_get_version", CharSet = CharSet.Ansi)]
    private static extern IntPtr WineGetVersion();

    private static bool Detect()
    {
        try
        {
            // Setting the variable to exactly "1" forces software rendering outside Wine too.
            return Environment.GetEnvironmentVariable("TELVONOR_FORCE_SOFTWARE_RENDER") == "1"
                || WineGetVersion() != IntPtr.Zero;
        }
        catch (EntryPointNotFoundException) { return false; } // real Windows lacks it
        catch (DllNotFoundException) { return false; }        // no ntdll at all
    }

    /// <summary>Must run before MainWindow is constructed.</summary>
    public static void ApplyRenderMode()
    {
        // The setting applies to the whole process, so it has to be in place before the first
        // window renders.
        if (IsWine)
            System.Windows.Media.RenderOptions.ProcessRenderMode =
                System.Windows.Interop.RenderMode.SoftwareOnly;
    }
}
