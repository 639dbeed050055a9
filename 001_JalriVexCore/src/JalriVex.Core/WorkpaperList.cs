using JalriVex.Core.Catalogs;

namespace JalriVex.Core;

/// <summary>
/// The workpapers of an engagement in order: the catalogue's items for its type, then the auditor's own
/// (<c>note_CUSTOM_</c>), each under the number and name this engagement gives it.
/// </summary>
public static class WorkpaperList
{
    /// <summary>One workpaper. <paramref name="Hidden"/>: hidden by hand, or a note marked N/A.</summary>
    public sealed record Row(string Key, string Num, string Name, bool Hidden);

    /// <summary>Every workpaper, hidden ones included. Notes without a number of their own are numbered 1, 2, 3… in
    /// order, counting only those on show; a clause keeps the catalogue's number (an area of the branch programme, whose
    /// keys are words, its place in the list).</summary>
    public static List<Row> Rows(Engagement eng)
    {
        var mode = eng.Profile.Workpapers;
        // A key starting with a digit is its own number. Any other key takes its place in the
        // catalogue, with hidden items counted. Custom notes carry no number or label of their
        // own.
        var items = Catalog.ItemsFor(eng)
            .Select((i, n) => (Key: mode.Prefix + i.Key, Num: char.IsAsciiDigit(i.Key.FirstOrDefault()) ? i.Key : (n + 1).ToString(), i.Label))
            .Concat(eng.Workpapers.Keys.Where(k => k.StartsWith("note_CUSTOM_", StringComparison.Ordinal))
                .Select(k => (Key: k, Num: "", Label: "")));
        var rows = new List<Row>();
        int shown = 0;
        foreach (var (key, num, label) in items)
        {
            var wp = eng.Workpapers.GetValueOrDefault(key);
            // N/A hides a workpaper only in notes mode.
            bool hidden = (wp?.Hidden ?? false) || (mode.IsNotes && wp?.Status == "N/A");
            if (!hidden) shown++;
            // In notes mode a hidden note gets no number and the count carries on. Shown, hidden,
            // shown becomes "1", "", "2", and custom notes continue the count.
            var auto = mode.IsNotes ? (hidden ? "" : shown.ToString()) : num;
            // A number or name set on the workpaper always wins, whether it is hidden or not.
            rows.Add(new Row(key,
                wp is { DisplayNum.Length: > 0 } ? wp.DisplayNum : auto,
                wp is { DisplayName.Length: > 0 } ? wp.DisplayName : label,
                hidden));
        }
        return rows;
    }

    /// <summary>The workpapers on show.</summary>
    public static List<Row> Visible(Engagement eng) => Rows(eng).Where(r => !r.Hidden).ToList();
}
