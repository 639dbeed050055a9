/*
 * Immutable records for peer review data: a mandate lists dated phases, and a category list holds
 * key-label pairs, each with source and verified flags.
 */
using System.Collections.Generic;

namespace JalriVex.Core.PeerReview;

public sealed record PrPhase(string Key, string Phase, string Covers, string Date, string DateText, bool Verified);
public sealed record PrMandate(bool Verified, string Src, string Caution, List<PrPhase> Phases);
public sealed record PrKeyLabel(string Key, string Label);
public sealed record PrCategories(string Src, bool Verified, List<PrKeyLabel> Items);
