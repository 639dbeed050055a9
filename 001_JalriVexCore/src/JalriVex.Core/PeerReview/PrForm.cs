using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core.PeerReview;

/// <summary>A loaded peer-review form.</summary>
public sealed record PrForm(string Version, string Title, string Cite, string Src,
    bool Verified, string Issued, List<PrSection> Sections)
{
    /// <summary>Items that take an answer or comment, i.e. not headings.</summary>
    public IEnumerable<PrItem> Answerable =>
        Sections.SelectMany(s => s.Items).Where(i => i.Kind != "head");
}
