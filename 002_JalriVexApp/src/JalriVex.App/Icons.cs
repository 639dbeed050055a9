using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalriVex.App;

/// <summary>
/// Outline iconography.
///
/// Every mark here is a single <c>Path</c> drawn stroke-only (no fill), round-capped,
/// inheriting its ink from <c>"C.&lt;key&gt;"</c> so light and dark mode need nothing of
/// their own. Geometry strings are parsed into <c>Data</c> at construction, which keeps them
/// as plain constants.
/// </summary>
public static class Icons
{
    // Audit-type marks.
    public const string Statutory =
        "M6,3 H18 V21 H6 Z " +
        "M9,7 H15 M9,11.5 H11.5 M13.5,11.5 H16 M9,15 H11.5 M13.5,15 H16 M8.5,18.8 H15.5";
    public const string Tax =
        "M6,3 H18 V20.5 H6 Z  M9,6.5 H15  M9,10 H15  M9,13.5 H15  M10,16.3 H12 V18.3 H10 Z  M14,17.3 H16.5";
    /// <summary>
    /// Each circle is two half-circle arcs back to the start point, because one arc segment cannot
    /// close on its own start. 10.4 to 13.6 with radius 1.6 centres a circle on 12,4.6.
    /// </summary>
    public const string Consolidation =
        "M10.4,4.6 A1.6,1.6 0 1 0 13.6,4.6 A1.6,1.6 0 1 0 10.4,4.6 M12,6.2 V9.6 M7,9.6 H17 M7,9.6 V11.4 M17,9.6 V11.4 M5.6,12.8 A1.4,1.4 0 1 0 8.4,12.8 A1.4,1.4 0 1 0 5.6,12.8 M15.6,12.8 A1.4,1.4 0 1 0 18.4,12.8 A1.4,1.4 0 1 0 15.6,12.8";
    public const string NonCorporate =
        "M7.4,8.4 A2,2 0 1 0 11.4,8.4 A2,2 0 1 0 7.4,8.4 M5.6,17.4 A3.8,3.8 0 0 1 13.2,17.4 M14.2,9 A1.8,1.8 0 1 0 17.8,9 A1.8,1.8 0 1 0 14.2,9 M14.6,17.4 A3.4,3.4 0 0 1 19.2,14.3";
    public const string BankBranch =
        "M4,20 H20 M4,8.4 H20 L12,3.6 Z M7,11 V19 M10.4,11 V19 M13.6,11 V19 M17,11 V19";
    public const string Trust =
        "M6,3 H18 V21 H6 Z  M9,6.5 H15  M9,9.5 H13  M10.4,14 A1.6,1.6 0 1 0 13.6,14 A1.6,1.6 0 1 0 10.4,14  M9.6,20.6 A2.6,2.6 0 0 1 14.4,20.6";

    // Functional marks.
    public const string Add = "M12,5 V19 M5,12 H19";
    public const string OpenFolder = "M3,6.5 H8 L10,8.5 H21 V18.5 H3 Z M3,8.5 H6";
    public const string Search = "M6.5,10.5 A4,4 0 1 0 14.5,10.5 A4,4 0 1 0 6.5,10.5 M13.4,13.4 L17.4,17.4";
    public const string Calendar = "M4,7.5 H20 V19 H4 Z M4,10.5 H20 M8,4.5 V8.5 M16,4.5 V8.5";
    public const string Lock = "M7,11 H17 V19 H7 Z M9.5,11 V8.5 A2.5,2.5 0 0 1 14.5,8.5 V11";

    /// <summary>
    /// The last subpath is only 0.2 long, so with round caps it draws as a dot under the stroke.
    /// </summary>
    public const string Warning = "M12,5 L20,19 H4 Z M12,10.5 V14 M12,16.2 V16.4";
    public const string Grid = "M4,6 H20 V19 H4 Z M4,10.5 H20 M4,14.75 H20 M11.5,6 V19";
    public const string ChevronLeft = "M14.5,5 L8,12 L14.5,19";
    public const string ChevronRight = "M9.5,5 L16,12 L9.5,19";
    public const string ClientFile = "M5,3.5 H19 V20.5 H5 Z M8.4,3.5 V20.5 M11.4,8.5 H16 M11.4,12 H16 M11.4,15.5 H14";
    public const string Done = "M6,12 A6,6 0 1 0 18,12 A6,6 0 1 0 6,12 M8.8,12.3 L11,14.5 L15.2,9.8";
    public const string InProgress = "M6.5,12 A5.5,5.5 0 1 0 17.5,12 A5.5,5.5 0 1 0 6.5,12 M12,6.5 V17.5";
    public const string NotStarted = "M6,12 A6,6 0 1 0 18,12 A6,6 0 1 0 6,12 M12,10.5 V13.5";
    public const string NotApplicable = "M6,12 A6,6 0 1 0 18,12 A6,6 0 1 0 6,12 M9.5,12 H14.5";

    // An open ledger: two ruled pages either side of the spine.
    const string OpenLedger =
        "M6,20 C22,14 42,14 58,20 V74 C42,68 22,68 6,74 Z " +
        "M114,20 C98,14 78,14 62,20 V74 C78,68 98,68 114,74 Z " +
        "M60,20 V74 " +
        "M16,32 H46 M16,42 H40 M16,52 H44 " +
        "M74,32 H104 M74,42 H100 M74,52 H98";

    /// <summary>The mark for an audit type; anything unrecognised gets the statutory mark.</summary>
    public static string ForType(string? auditType) => auditType switch
    {
        "Tax Audit" => Tax,
        "Statutory Audit Consolidation" => Consolidation,
        "Statutory Audit Non-Corporate" => NonCorporate,
        "Bank Branch Audit" => BankBranch,
        "Trust Audit" => Trust,
        _ => Statutory,
    };

    /// <summary>
    /// Fractions within 0.001 of either end count as finished or untouched, so a ratio that rounds
    /// to 0.9995 still shows Done. Values above 1 show Done and negatives show NotStarted. NaN
    /// fails both comparisons and falls through to InProgress.
    /// </summary>
    public static string ForProgress(double fraction) =>
        fraction >= 0.999 ? Done :
        fraction <= 0.001 ? NotStarted :
        InProgress;

    /// <summary>An outline glyph, 16 px by default, stroked with the <c>C.&lt;key&gt;</c> resource.</summary>
    public static Path Glyph(string geometry, string inkKey, double size = 16)
    {
        // Geometry.Parse throws on a malformed string here, when the glyph is built, not when the
        // constant is declared.
        var path = new Path { Data = Geometry.Parse(geometry) };
        path.StrokeThickness = 1.5;
        path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        // Marks are scaled to fit size by their own drawn bounds, so marks with different extents
        // still fill the same square.
        path.Stretch = Stretch.Uniform;
        path.Width = path.Height = size;
        path.VerticalAlignment = VerticalAlignment.Center;
        path.HorizontalAlignment = HorizontalAlignment.Center;
        path.SnapsToDevicePixels = true;
        // A resource reference rather than a fixed brush, so glyphs already on screen repaint when
        // the "C." dictionary is swapped. An unknown key leaves Stroke unset and the mark
        // invisible, with no error.
        path.SetResourceReference(Shape.StrokeProperty, "C." + inkKey);
        return path;
    }

    /// <summary>Icon and label as one horizontal row.</summary>
    public static StackPanel Labelled(string geometry, string inkKey, UIElement label, double size = 16, double gap = 7) =>
        Labelled(Glyph(geometry, inkKey, size), label, gap);

    public static StackPanel Labelled(Path glyph, UIElement label, double gap = 7)
    {
        // This replaces any margin the caller set on the glyph.
        glyph.Margin = new Thickness(0, 0, gap, 0);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(glyph);
        // The label is centred vertically against the glyph.
        if (label is FrameworkElement framed) framed.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(Ui.Detach(label));
        return row;
    }

    /// <summary>
    /// A faint open ledger over a caption, for views that have nothing to show.
    /// </summary>
    public static FrameworkElement EmptyState(string caption, double width = 190, bool centre = false)
    {
        var align = centre ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        var mark = Glyph(OpenLedger, "border", width);
        // Uniform stretch keeps the ledger's proportions. The height only sizes the box, at 86:120
        // of the width, so the default 190 gives about 136.2.
        mark.Height = width * 86 / 120;
        mark.HorizontalAlignment = align;
        mark.Opacity = 0.9;
        var words = Ui.Text(caption, 12, false, "muted");
        words.TextWrapping = TextWrapping.Wrap;
        words.Margin = new Thickness(centre ? 0 : 2, 12, 0, 0);
        words.MaxWidth = 460;
        words.HorizontalAlignment = align;
        if (centre) words.TextAlignment = TextAlignment.Center;
        var panel = Ui.VStack(0, mark, words);
        panel.Margin = new Thickness(0, 18, 0, 6);
        panel.HorizontalAlignment = align;
        return panel;
    }
}
