namespace JalriVex.Core;

/// <summary>Rules the engagement workflow keeps across the app.</summary>
public static class WorkflowRules
{
    static readonly object Gate = new();
    static DateTime _last = DateTime.MinValue;

    /// <summary>An engagement id in the form <see cref="Engagement.Id"/> takes, "eng_yyyyMMdd_HHmmss_ffffff", from
    /// <paramref name="at"/>; two asked for within the same microsecond get successive microseconds, so no id is
    /// issued twice.</summary>
    public static string UniqueEngagementId(DateTime at)
    {
        lock (Gate)
        {
            var t = at.AddTicks(-(at.Ticks % 10));
            if (t <= _last) t = _last.AddTicks(10);
            _last = t;
            return "eng_" + t.ToString("yyyyMMdd_HHmmss_ffffff");
        }
    }
}
