namespace JalriVex.Core;

/// <summary>One counterparty as the run resolved it: what the masters hold on it and what the book did with it.</summary>
public sealed class PartySummary
{
    public string Key { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Gstin { get; set; } = "";
    public int Records { get; set; }
    public int Postings { get; set; }
    public double Booked { get; set; }
    public double Settled { get; set; }
    public string First { get; set; } = "";             // yyyy-MM-dd
    public string Last { get; set; } = "";
    public int Exceptions { get; set; }
}
