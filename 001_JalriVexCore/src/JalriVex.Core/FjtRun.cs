namespace JalriVex.Core;

/// <summary>What was read from an exchange archive: its manifest, the exceptions it carries and a
/// summary per party.</summary>
public sealed class FjtRun {
    /// <summary>True when the manifest carries a run time or there are exceptions.</summary>
    public bool Any => Manifest.RunAt.Length > 0 || Exceptions.Count > 0;
    /// <summary>
    /// Any ignores Parties, so a run holding only party summaries still reads as empty.
    /// </summary>
    public FjtManifest Manifest { get; set; } = new();
    public List<PartyException> Exceptions { get; set; } = [];
    public List<PartySummary> Parties { get; set; } = [];
}
