using System.Diagnostics;
using System.IO;

namespace JalriVex.App.Services;

/// <summary>
/// Where the start-up time goes — opt-in (set TELVONOR_STARTUP_TRACE=1), because it
/// writes a line at every step. Each line gives the time since the process started.
/// </summary>
internal static class StartupTrace
{
    /// <summary>
    /// The variable is read once per process, so setting it later has no effect.
    /// </summary>
    private static readonly bool On = Environment.GetEnvironmentVariable("TELVONOR_STARTUP_TRACE") == "1";
    private static readonly DateTime Began = Process.GetCurrentProcess().StartTime;

    public static void Mark(string what)
    {
        if (!On) return;
        try
        {
            Directory.CreateDirectory(Prefs.Dir);
            var file = Path.Combine(Prefs.Dir, "startup.log");
            // Times are measured from process start, so they include runtime start-up. The time is
            // padded to 7 characters with no decimals: 1234.6 ms gives "   1235 ms".
            File.AppendAllText(file, $"{(DateTime.Now - Began).TotalMilliseconds,7:0} ms  {what}\n");
        }
        catch { }
    }
}
