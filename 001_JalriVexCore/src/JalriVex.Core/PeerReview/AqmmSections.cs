namespace JalriVex.Core.PeerReview;

/// <summary>One individually-selectable scoring item, from Annex A:
/// a plain Yes/No (§1.1-1.2, 2.6-2.8, 3.4-3.5, 3.10, 3.12, 3.14 – fixed
/// points, single, or per-year via <see cref="AqmmItem.PerYear"/>), a per-unit
/// Yes/No (§1.3-1.4), a banded Yes/No whose points scale with volume
/// (§1.5-1.6, 2.1-2.2, 3.1, 3.3 – <see cref="AqmmItem.Bands"/>), a set of
/// Yes/No/P parts (§2.4, 2.9-2.10), an indexed Yes/P/NA table
/// (§4.1-4.4, see <see cref="AqmmAnnexRow"/>), or a free-form answer
/// (§1.7, 3.9, 3.13).</summary>
public sealed record AqmmItem(
    string Key, string Label, string Kind,
    int Max = 0, int Yes = 0, int Per = 0, int Cap = 0,
    int NoPoints = 0, int YesPoints = 0, bool PerYear = false,
    List<AqmmBand>? Bands = null,
    List<AqmmPart>? Parts = null,
    List<AqmmAnnexRow>? Rows = null,
    AqmmOther? Other = null,
    AqmmReview? Review = null);

/// <summary>A subgroup of items with its maximum (e.g. 1.1 Management System).</summary>
public sealed record AqmmGroup(string Key, string Name, int Max, string Note = "",
                               int CapNegativePct = 0,
                               List<AqmmItem>? Items = null)
{
    /// <summary>
    /// Replaces the positional property so a group built without items, or with null, gets its own
    /// empty list; callers can enumerate Items without a null check. Record equality compares this
    /// list by reference, so two groups with equal contents but separate lists are not equal.
    /// </summary>
    public List<AqmmItem> Items { get; init; } = Items ?? new List<AqmmItem>();
}

/// <summary>A main group (1.0 Engineering Work … 4.0 Technical Activities).</summary>
public sealed record AqmmSection(string Key, string Name, int Max, List<AqmmGroup> Groups);

/// <summary>One row of the Annex E summary: the rating internals for an
/// anticipated overall score range (<paramref name="From"/>..<paramref name="To"/>).</summary>
public sealed record AqmmLevel(int From, int To, int Level, string Note = "");
