using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace JalriVex.App.Theme;

/// <summary>
/// Runtime colour themes. A theme is just a set of colour values behind the semantic keys the App.xaml styles
/// reference; switching it replaces the brush at each key, and every control that takes the key as a DynamicResource
/// picks up the new colour.
///
/// Themes are read once, at startup, from themes.json embedded in the assembly.
/// </summary>
public static class ThemeManager
{
    private const string BrightBroadsheet = "Broadsheet Colour";

    private static Dictionary<string, Dictionary<string, string>> LoadThemes()
    {
        Assembly asm = Assembly.GetExecutingAssembly();
        // Single throws unless exactly one manifest resource ends with ".themes.json". Matching by
        // suffix ignores the namespace and folder prefix in front of the embedded file's name.
        string resource = asm.GetManifestResourceNames().Single(n => n.EndsWith(".themes.json", StringComparison.Ordinal));
        using Stream stream = asm.GetManifestResourceStream(resource)!;
        Dictionary<string, Dictionary<string, string>> all =
            JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
        _ = all.Values.First();   // an empty themes.json fails here, at startup
        // The themes offered, in this order; the first is the fallback for an unknown name.
        string[] opens = ["Broadsheet", "Just Consultants", "Night Ledger"];
        Dictionary<string, string>? bright = null;
        // A name listed in opens but absent from themes.json throws here, inside the static
        // initializer, so the first use of ThemeManager fails. Apply's fallback takes Keys.First()
        // and so depends on this insertion order.
        return opens.ToDictionary(
            n => n,
            n => n == "Broadsheet" && bright is not null ? bright : all[n]);
    }

    /// <summary>Every theme's palette, keyed by theme name.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Themes = LoadThemes();

    /// <summary>The theme last applied.</summary>
    public static string Current { get; private set; } = "Broadsheet";

    /// <summary>Apply a theme by name; an unknown name falls back to the first theme.</summary>
    public static void Apply(string name)
    {
        if (!Themes.TryGetValue(name, out Dictionary<string, string>? colours))
        {
            name = Themes.Keys.First();
            colours = Themes[name];
        }
        Current = name;
        ResourceDictionary resources = Application.Current.Resources;
        // Current is set before any colour converts, so a bad hex value leaves it and any keys
        // already written in place.
        foreach ((string key, string hex) in colours)
        {
            Color color = (Color)ColorConverter.ConvertFromString(hex);
            SolidColorBrush brush = new(color);
            brush.Freeze();                    // a frozen brush is shared read-only
            // Writing the key replaces the entry, which is what makes DynamicResource users
            // refresh. The "C." prefix must match B().
            resources["C." + key] = brush;
            resources["Color." + key] = color; // the same value, for places that keep a Color, not a Brush
        }
    }

    /// <summary>The brush behind a semantic key, for the handful of places that need one by code rather than XAML.</summary>
    public static Brush B(string key) => (Brush)Application.Current.Resources["C." + key];

    /// <summary>Colour a progress fraction: nothing done, part done, or all done.</summary>
    public static string ProgressKey(double fraction)
    {
        // The tolerances absorb rounding: 0.9995 counts as done, 0.0005 as not started. NaN fails
        // both tests and lands on "status_ip".
        if (fraction >= 0.999) return "status_done";
        if (fraction <= 0.001) return "status_ns";
        return "status_ip";
    }

    /// <summary>Map a status word to a palette key; anything unrecognised stays muted.</summary>
    public static string StatusKey(string? status) => status switch
    {
        "Not Started"  => "status_ns",     // nothing recorded
        "In Progress"  => "status_ip",     // begun but not complete
        "Completed"    => "status_done",   // concluded
        "N/A"          => "status_na",     // deliberately blank
        "Not Checked"  => "border",        // issue status: nothing decided
        "Compliant"    => "success",
        "Non-Compliant"=> "danger",
        "Yes"          => "success",
        "No"           => "danger",
        "Partial"      => "status_ip",
        _              => "muted",
    };

    /// <summary>The brush for a status word, looked up through the current palette.</summary>
    public static Brush StatusBrush(string? status) => B(StatusKey(status));
}
