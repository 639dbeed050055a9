namespace JalriVex.Core.PeerReview;

/// <summary>
/// One question on a peer-review page.
/// </summary>
/// <param name="Lvl">The question's level, 0 by default.</param>
/// <param name="Kind">The kind of question, "text" by default.</param>
public sealed record PrItem(
    string Key, string Label,
    string Kind = "text", int Lvl = 0, string Note = "", string When = "",
    List<string>? Options = null);

/// <summary>
/// A section of a peer-review page and its questions.  A section without
/// questions holds an empty list.
/// </summary>
public sealed record PrSection(
    string Key, string Name, string Note = "", List<PrItem>? Items = null)
{
    /// <summary>
    /// Redeclaring the positional Items turns a null argument into an empty list, so readers of a
    /// constructed section need no null check.
    /// </summary>
    public List<PrItem> Items { get; init; } = Items ?? [];

    /// <summary>
    /// The char comparison is case-sensitive; a key starting with "B", or an empty key, is not part
    /// B.
    /// </summary>
    public bool IsPartB => Key.StartsWith('b');
}
