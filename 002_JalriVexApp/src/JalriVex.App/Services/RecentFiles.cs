using JalriVex.Core;

namespace JalriVex.App.Services;

/// <summary>
/// One entry in the "Recent" list of the startup dialog.
/// </summary>
public sealed class RecentFile
{
    /// <summary>Full path — the only unique key once two files share a company name.</summary>
    public string Path { get; set; } = "";
    public string Company { get; set; } = "";
    public List<string> Engagements { get; set; } = new();

    /// <summary>
    /// The number of engagements the file holds.
    /// </summary>
    public int EngagementCount { get; set; }
}
