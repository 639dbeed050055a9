/*
 * Declares immutable records that hold string-keyed, labelled point values for a scoring form.
 */
namespace JalriVex.Core.PeerReview;

public sealed record AqmmBand(string Label, int Points);

public sealed record AqmmPart(string Key, string Label, int Points);

/// <summary>
/// Presence and Implementation are two separate scores kept for one annex row.
/// </summary>
public sealed record AqmmAnnexRow(string Key, string Label, int Presence, int Implementation);

public sealed record AqmmOther(string Key, string Label, int PresenceCap, int ImplementationCap);

/// <summary>A review and its points.</summary>
public sealed record AqmmReview(string Key, string Label, int Points);
