namespace JalriVex.Core;

/// <summary>One month's debit and credit totals of a ledger, with the number of entries behind
/// them.</summary>
public sealed class ScrutinyMonth {
    public string Ledger { get; set; } = "";
    public string Month { get; set; } = "";
    /// <summary>
    /// Debit and Credit are totalled separately rather than netted.
    /// </summary>
    public double Debit { get; set; }
    public double Credit { get; set; }
    public int Count { get; set; }
}
