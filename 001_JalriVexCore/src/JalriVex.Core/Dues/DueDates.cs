using System.Globalization;
using System.Text.RegularExpressions;
using JalriVex.Core.Reminders;

namespace JalriVex.Core.Dues;

/// <summary>
/// The statutory due date of a month's dues, per head. A date falling on a Sunday or a holiday
/// is shown as it stands; extensions notified later are not reflected.
/// </summary>
public static class DueDates
{
    /// <summary>The due date for the dues of <paramref name="period"/> ("2024-08"), or null when
    /// the period cannot be read or this build carries no rule for the head.</summary>
    public static DateTime? For(string head, string period, string? state = "")
    {
        var m = Regex.Match(period ?? "", @"^(\d{4})-(\d{2})$");
        if (!m.Success) return null;
        int year = int.Parse(m.Groups[1].Value), month = int.Parse(m.Groups[2].Value);
        if (month is < 1 or > 12) return null;
        var next = ReminderDates.NextMonth(year, month);
        return head switch
        {
            // EPF Scheme para 38, ESI Regulation 31: the 15th of the following month.
            "PF" or "ESI" => ReminderDates.OnDay(next, 15),
            // Rule 30: the 7th of the following month; tax deducted in March by 30 April.
            "TDS" => month == 3 ? new DateTime(year, 4, 30) : ReminderDates.OnDay(next, 7),
            // Rule 37CA: within one week of the month's end, March included.
            "TCS" => ReminderDates.OnDay(next, 7),
            // GSTR-3B of a monthly filer, and the tax paid with it: the 20th of the following month.
            "GST" or "GSTR3B" => ReminderDates.OnDay(next, 20),
            "PT" => ProfessionalTax(year, month, state ?? ""),
            _ => null,
        };
    }

    /// <summary>Days between the due date and the date of payment; 0 when paid on time, null when
    /// either date is not known.</summary>
    public static int? DaysLate(ChallanRow row, string? state = "")
    {
        if (For(row.Head, row.Period, state) is not { } due) return null;
        var paid = Money.ParseDate(row.PaidOn);
        if (!DateTime.TryParseExact(paid, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var on))
            return null;
        return Math.Max(0, (on.Date - due).Days);
    }

    // Professional tax is a State levy. The monthly return of an employer, in the States this build carries.
    private static DateTime? ProfessionalTax(int year, int month, string state) =>
        state.Trim().ToLowerInvariant() switch
        {
            "maharashtra" or "mh" => ReminderDates.OnDay(new DateTime(year, month, 1), 31),
            "karnataka" or "ka" => ReminderDates.OnDay(ReminderDates.NextMonth(year, month), 20),
            "west bengal" or "wb" => ReminderDates.OnDay(ReminderDates.NextMonth(year, month), 21),
            "gujarat" or "gj" => ReminderDates.OnDay(ReminderDates.NextMonth(year, month), 15),
            "telangana" or "ts" or "tg" or "andhra pradesh" or "ap" =>
                ReminderDates.OnDay(ReminderDates.NextMonth(year, month), 10),
            _ => null,
        };
}
