using System.Globalization;

namespace JalriVex.Core.Reminders;

/// <summary>
/// One fall of a matter's date in the run's span — <see cref="Due"/> is the
/// statutory date, <see cref="Stamp"/> the identity of this occurrence, by
/// default the date itself.
/// </summary>
public sealed record Occurrence(DateTime Due, string Period, string Stamp)
{
    public Occurrence(DateTime due, string period) : this(due, period, due.ToString("yyyy-MM-dd")) { }
}

/// <summary>The statutory dates of returns and payments, pinned to one concrete
/// year.</summary>
public static class ReminderDates
{
    /// <summary>GSTR-1 / IFF: the 11th of the month after the tax month.</summary>
    public static DateTime Gstr1(int year, int month) => OnDay(NextMonth(year, month), 11);

    /// <summary>TDS / TCS return in Forms 24Q·26Q·27Q: the last day of the month
    /// after the quarter, the March quarter by 31 May.</summary>
    public static DateTime TdsReturn(DateTime quarterEnd) => quarterEnd.Month switch
    {
        6 => new(quarterEnd.Year, 7, 31),
        9 => new(quarterEnd.Year, 10, 31),
        12 => new(quarterEnd.Year + 1, 1, 31),
        _ => new(quarterEnd.Year, 5, 31),
    };

    /// <summary>Advance tax instalments for the year starting in
    /// <paramref name="fyStartYear"/>: 15% by 15 June, 45% by 15 September,
    /// 75% by 15 December, 100% by 15 March.</summary>
    public static IEnumerable<(DateTime date, string label)> AdvanceTax(int fyStartYear)
    {
        yield return (new(fyStartYear, 6, 15), "first instalment — 15% of the estimated tax");
        yield return (new(fyStartYear, 9, 15), "second instalment — 45% cumulative");
        yield return (new(fyStartYear, 12, 15), "third instalment — 75% cumulative");
        yield return (new(fyStartYear + 1, 3, 15), "fourth instalment — 100%");
    }

    /// <summary>The calendar quarter-ends within <c>from..to</c>.</summary>
    public static IEnumerable<DateTime> QuarterEnds(DateTime from, DateTime to)
    {
        var q = new DateTime(from.Year, 1, 1).AddMonths((from.Month - 1) / 3 * 3 + 2);
        q = new(q.Year, q.Month, DateTime.DaysInMonth(q.Year, q.Month));
        while (q <= to)
        {
            if (q >= from) yield return q;
            q = q.AddMonths(3);
            q = new(q.Year, q.Month, DateTime.DaysInMonth(q.Year, q.Month));
        }
    }

    /// <summary>The (year, month) pairs within <c>from..to</c> for monthly
    /// rules.</summary>
    public static IEnumerable<(int year, int month)> Months(DateTime from, DateTime to)
    {
        var m = new DateTime(from.Year, from.Month, 1);
        while (m <= to)
        {
            yield return (m.Year, m.Month);
            m = m.AddMonths(1);
        }
    }

    /// <summary>The dates within <c>from..to</c> that fall on the given
    /// year-end, clamped to the month's last day.</summary>
    public static IEnumerable<DateTime> YearEnds(string yearEnd, DateTime from, DateTime to)
    {
        var (day, month) = ParseYearEnd(yearEnd);
        for (int y = from.Year - 1; y <= to.Year + 1; y++)
        {
            var end = new DateTime(y, month, Math.Min(day, DateTime.DaysInMonth(y, month)));
            if (end >= from && end <= to) yield return end;
        }
    }

    private static readonly string[] MonthNames =
        ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    /// <summary>Parses a year-end such as “31-03”, “30-06” or “30 Jun” to its
    /// day and month; false when the text does not parse. A 29 February year-end
    /// reads through a leap year.</summary>
    public static bool TryParseYearEnd(string yearEnd, out int day, out int month)
    {
        day = month = 0;
        var parts = (yearEnd ?? "").Split(['-', '/', '.', ' ', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[0], out int d) ||
            d is < 1 or > 31) return false;
        if (!int.TryParse(parts[1], out int m))
        {
            int i = Array.FindIndex(MonthNames,
                x => parts[1].StartsWith(x, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return false;
            m = i + 1;
        }
        if (m is < 1 or > 12 || d > DateTime.DaysInMonth(2024, m)) return false;
        day = d;
        month = m;
        return true;
    }

    /// <summary>Lenient tuple form of <see cref="TryParseYearEnd"/>; falls back
    /// to 31 March when the text is unparsable.</summary>
    public static (int Day, int Month) ParseYearEnd(string yearEnd) =>
        TryParseYearEnd(yearEnd, out int d, out int m) ? (d, m) : (31, 3);

    /// <summary>The (year, month) as “March 2025”, in the invariant culture.</summary>
    public static string MonthLabel(int year, int month) =>
        new DateTime(year, month, 1).ToString("MMMM yyyy", CultureInfo.InvariantCulture);

    /// <summary>“FY 2024-25” for a year ending January to March, else “year ended
    /// 30 September 2025”.</summary>
    public static string FyLabel(DateTime yearEnd)
    {
        return yearEnd.Month <= 3
            ? $"FY {yearEnd.Year - 1}-{(yearEnd.Year % 100):00}"
            : $"year ended {yearEnd:dd MMMM yyyy}";
    }

    /// <summary>“quarter ended 30 September 2025”.</summary>
    public static string QuarterLabel(DateTime quarterEnd) => $"quarter ended {quarterEnd:dd MMMM yyyy}";

    internal static DateTime NextMonth(int year, int month) => new DateTime(year, month, 1).AddMonths(1);

    internal static DateTime OnDay(DateTime inMonth, int day) =>
        new(inMonth.Year, inMonth.Month, Math.Min(day, DateTime.DaysInMonth(inMonth.Year, inMonth.Month)));
}
