namespace JalriVex.Core;

/// <summary>One matter a counterparty rule raised for enquiry, and what the auditor did about it.</summary>
public sealed class PartyException
{
    public string Id { get; set; } = "px_" + Guid.NewGuid().ToString("N")[..8];
    public string Rule { get; set; } = "";
    public string Family { get; set; } = "";
    public string Title { get; set; } = "";
    public string Severity { get; set; } = "";
    public string Party { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Other { get; set; } = "";
    public string VoucherType { get; set; } = "";
    public string VoucherNo { get; set; } = "";
    public string Date { get; set; } = "";              // yyyy-MM-dd
    public double Amount { get; set; }
    public string Detail { get; set; } = "";
    public List<string> Lines { get; set; } = new();

    public string Disposition { get; set; } = "open";   // open | cleared | open_point | misstatement
    public string Reason { get; set; } = "";
    public string ClearedBy { get; set; } = "";
    public string ClearedAt { get; set; } = "";
    public string MisstatementId { get; set; } = "";

    public bool Open => Disposition == "open";

    /// <summary>What the matter said, not where it stood in the run: the same matter raised again
    /// on a fresh run answers to the same fingerprint.</summary>
    public string Match => string.Join("|", Rule, Party, Other, VoucherType, VoucherNo, Date,
        Math.Round(Amount, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture), Detail);
}
