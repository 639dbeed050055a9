/*
 * Immutable record for a scoring model's metadata, levels and sections, with totals derived from
 * its sections.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core.PeerReview;

public sealed record AqmmModel(
    string Version,
    string Name,
    string Src,
    bool Verified,
    string Issued,
    string AppliesFrom,
    string AppliesNote,
    string LevelBasis,
    List<AqmmLevel> Levels,
    List<AqmmSection> Sections,
    string WhoNote = "",
    int EligibilityPct = 0,
    string EligibilityNote = "",
    string LevelNote = "",
    string BandRule = "from_inclusive")
{
    /// <summary>
    /// Summed anew on each read from every section's Max, so an empty Sections list gives 0.
    /// </summary>
    public int MaxScore => Sections.Sum(s => s.Max);
    /// <summary>
    /// Lazily flattens sections, then groups, into items, keeping list order.
    /// </summary>
    public IEnumerable<AqmmItem> Items => Sections.SelectMany(s => s.Groups).SelectMany(g => g.Items);
}
