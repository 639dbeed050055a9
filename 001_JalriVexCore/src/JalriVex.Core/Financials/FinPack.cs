/*
 * Records for financial statement heads, each carrying its classification and its own list of
 * lines.
 */
namespace JalriVex.Core.Financials;

public sealed record FinHead(string Id, string Name, string Statement, string Section, string Group,
    string Subgroup, int Sign, string Cfs, List<FinLine> Lines);

public sealed record FinLine(string Name, string Cfs);
