using System.Globalization;
using System.Text.RegularExpressions;

namespace JalriVex.Core.Dues;

/// <summary>
/// What the challans say, in plain words: whether the employees' contributions were paid in time
/// (Form 3CD clause 20(b)), which payments were late (clause 26), which months have no challan,
/// and, where CARO applies, whether the deposits were regular (3(vii)(a)).
/// </summary>
public static class DuesFindings
{
    public sealed record Finding(string Key, string Title, string Verdict, string Detail, bool Clean);

    public static List<Finding> For(IReadOnlyList<ChallanRow> rows, string fy, bool caro, string? state = "")
    {
        if (string.IsNullOrWhiteSpace(fy)) fy = YearOf(rows);
        var found = new List<Finding>();
        var late = rows.Where(r => DueDates.DaysLate(r, state) is > 0)
            .OrderBy(r => Array.IndexOf(Heads.All, r.Head)).ThenBy(r => r.Period).ToList();
        var undated = rows.Count(r => DueDates.DaysLate(r, state) is null);
        var undatedText = undated == 0 ? ""
            : $" {undated} payment{(undated == 1 ? "" : "s")} could not be set against a due date — no date of payment, " +
              $"no period, or no due-date rule for the head — and {(undated == 1 ? "is" : "are")} not counted either way.";

        // Employees' contributions: s.36(1)(va) allows them only when paid by the due date under the
        // PF or ESI Act; s.43B does not extend that date.
        var funds = rows.Where(r => r.Head is "PF" or "ESI")
            .OrderBy(r => r.Head).ThenBy(r => r.Period).ToList();
        if (funds.Count > 0)
        {
            var fundsLate = funds.Where(r => DueDates.DaysLate(r, state) is > 0).ToList();
            var fundsUndated = funds.Count(r => DueDates.DaysLate(r, state) is null);
            var share = fundsLate.Select(r => Money.Parse(r.Fields.GetValueOrDefault("employee_contribution"))).OfType<double>().ToList();
            var verdict = fundsLate.Count == 0 && fundsUndated == funds.Count
                ? "No PF or ESI payment could be set against a due date, so the challans do not show whether the " +
                  "employees' contributions are allowed under s.36(1)(va)."
                : fundsLate.Count == 0
                ? $"{All(funds.Count - fundsUndated, "PF/ESI payment")} made by the due date under those Acts, so the " +
                  "employees' contributions in them are allowed under s.36(1)(va)."
                : $"{fundsLate.Count} of {Count(funds.Count, "PF/ESI payment")} were made after the due date under those Acts. " +
                  "The employees' contributions in a late payment are not allowed under s.36(1)(va); s.43B does not extend " +
                  "that date (Checkmate Services, SC, 2022)." +
                  (share.Count == fundsLate.Count
                      ? $" The employees' share in them is {share.Sum():N0}."
                      : " The employees' share in them is not on every challan: take it from the ECR or the contribution report.");
            if (fundsUndated > 0 && fundsUndated < funds.Count)
                verdict += $" {Count(fundsUndated, "more payment")} could not be set against a due date.";
            found.Add(new Finding("contributions", "Employees' contributions to PF and ESI (clause 20(b))", verdict,
                string.Join("\n", funds.Select(r =>
                    $"{Heads.Label(r.Head)} {Month(r.Period)}: employees' share " +
                    (Money.Parse(r.Fields.GetValueOrDefault("employee_contribution")) is { } e ? e.ToString("N0") : "not read") +
                    $", due {Day(DueDates.For(r.Head, r.Period, state))}, paid {Day(Money.ParseDate(r.PaidOn))}" + Delay(r, state))),
                fundsLate.Count == 0 && fundsUndated == 0));
        }

        // Every payment against its due date.
        found.Add(new Finding("late", "Payments after the due date (clause 26)",
            late.Count == 0
                ? (rows.Count - undated > 0
                      ? $"{All(rows.Count - undated, "dated payment")} made on or before the due date."
                      : "No payment could be set against a due date.") + undatedText
                : $"{late.Count} of {Count(rows.Count, "payment")} were made after the due date; the longest delay is " +
                  $"{late.Max(r => DueDates.DaysLate(r, state) ?? 0)} days. Interest runs on each (and for PF and ESI, " +
                  "damages): see that it was worked out, paid and booked." + undatedText,
            string.Join("\n", late.Select(r =>
                $"{Heads.Label(r.Head)} {Month(r.Period)}: due {Day(DueDates.For(r.Head, r.Period, state))}, " +
                $"paid {Day(Money.ParseDate(r.PaidOn))}{Delay(r, state)}, {r.Amount:N0}")),
            late.Count == 0 && undated == 0));

        // Months of the year a head on file has no challan for.
        var gaps = DuesModule.MonthsOf(fy).Any() ? DuesModule.Gaps(rows, fy).ToList() : [];
        if (DuesModule.MonthsOf(fy).Any())
            found.Add(new Finding("gaps", "Months with no challan on file",
                gaps.Count == 0
                    ? $"Every head on file has a challan for each month of {fy}."
                    : $"{gaps.Count} head{(gaps.Count == 1 ? " has" : "s have")} months of {fy} with no challan on file. A payment " +
                      "leaves a challan and an unpaid due does not, so each gap is to be explained or its challan obtained.",
                string.Join("\n", gaps.Select(g => $"{Heads.Label(g.Item1)}: {string.Join(", ", g.Item2.Select(Month))}")),
                gaps.Count == 0));

        if (caro)
        {
            var heads = string.Join(", ", Heads.All.Where(h => rows.Any(r => r.Head == h)).Select(Heads.Label));
            var regular = late.Count == 0 && gaps.Count == 0 && undated == 0;
            found.Add(new Finding("caro_vii_a", "CARO 3(vii)(a) — regularity in depositing undisputed statutory dues",
                (regular
                    ? $"On the challans on file ({heads}), the company has been regular in depositing undisputed statutory dues."
                    : "On the challans on file, the company has not been regular in depositing undisputed statutory dues: " +
                      $"{Count(late.Count, "payment")} late" +
                      (late.Count > 0 ? $", the longest by {late.Max(r => DueDates.DaysLate(r, state) ?? 0)} days" : "") +
                      (gaps.Count > 0 ? $", and months with no challan under {gaps.Count} head{(gaps.Count == 1 ? "" : "s")}" : "") +
                      (undated > 0 ? $", and {undated} payment{(undated == 1 ? "" : "s")} that could not be dated" : "") + ".") +
                " Whether any undisputed dues stood outstanding for more than six months at the year end is not on a challan: " +
                "agree it to the ledgers.",
                string.Join("\n", late.Select(r =>
                        $"{Heads.Label(r.Head)} {Month(r.Period)}: paid {Day(Money.ParseDate(r.PaidOn))}{Delay(r, state)}")
                    .Concat(gaps.Select(g => $"{Heads.Label(g.Item1)}: no challan for {string.Join(", ", g.Item2.Select(Month))}"))),
                regular));
        }
        return found;
    }

    /// <summary>The financial year most of the payments' periods fall in ("2024-25"), or "".</summary>
    public static string YearOf(IEnumerable<ChallanRow> rows)
    {
        var years = rows.Select(r => Regex.Match(r.Period, @"^(\d{4})-(\d{2})$")).Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[2].Value) >= 4 ? int.Parse(m.Groups[1].Value) : int.Parse(m.Groups[1].Value) - 1)
            .GroupBy(y => y).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).ToList();
        return years.Count == 0 ? "" : $"{years[0].Key}-{(years[0].Key + 1) % 100:00}";
    }

    private static string Count(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    private static string All(int n, string what) => n == 1 ? $"The one {what} was" : $"All {n} {what}s were";

    private static string Delay(ChallanRow r, string? state) =>
        DueDates.DaysLate(r, state) is > 0 and var d ? $" — {d} day{(d == 1 ? "" : "s")} late" : "";

    private static string Month(string period) =>
        DateTime.TryParseExact(period, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMM-yyyy", CultureInfo.InvariantCulture) : period.Length > 0 ? period : "(period not read)";

    private static string Day(DateTime? d) => d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "—";

    private static string Day(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? Day(d) : "—";
}
