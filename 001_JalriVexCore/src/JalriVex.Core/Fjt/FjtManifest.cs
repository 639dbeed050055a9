namespace JalriVex.Core;

/// <summary>What the counterparty run read, how much of the book it reached and which rules it ran.</summary>
public sealed class FjtManifest
{
    public int Vendors { get; set; }
    public int Customers { get; set; }
    public int Employees { get; set; }
    public int Parties { get; set; }
    public int Postings { get; set; }
    public double Value { get; set; }
    public int Unidentified { get; set; }
    public double UnidentifiedValue { get; set; }
    public double Coverage { get; set; }
    public string FirstEntry { get; set; } = "";
    public string LastEntry { get; set; } = "";
    public string RunAt { get; set; } = "";
    public string RunBy { get; set; } = "";
    public List<string> Sources { get; set; } = new();
    public List<string> Thresholds { get; set; } = new();
    public List<string> NotRun { get; set; } = new();
    public List<string> FamiliesRun { get; set; } = new();
    public List<string> Blocking { get; set; } = new();
    public int Cap { get; set; } = 500;
    public List<string> Notes { get; set; } = new();
}
