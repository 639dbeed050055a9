namespace JalriVex.Core.Fjt;

/// <summary>
/// One party of any kind: a vendor, a customer or an employee.
///
/// A vendor master and an employee master have the same thing to say about identity, two
/// parties with the same PAN and no shared name, a PAN that is not the ten-character
/// number, an account number that belongs to somebody else, so they read the same columns
/// and run the same analyses.
/// </summary>
public sealed record MasterRow
{
    /// <summary>The kind of master this row is from, one of MasterKind.All.</summary>
    public required string Kind { get; init; }
    public int Line { get; init; }
    /// <summary>
    /// Label and Key read Length and call ToUpperInvariant on these directly, so they rely on the
    /// empty default.
    /// </summary>
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Pan { get; init; } = "";
    public string Gstin { get; init; } = "";
    public string Account { get; init; } = "";
    public string Ifsc { get; init; } = "";
    public string Address { get; init; } = "";
    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public DateTime? CreatedOn { get; init; }
    public string Status { get; init; } = "";
    public string Msme { get; init; } = "";
    public string Ledger { get; init; } = "";

    /// <summary>
    /// Without a code the label is the bare name, with no empty brackets: "Acme [V01]" with a code,
    /// "Acme" without one.
    /// </summary>
    public string Label => Code.Length > 0 ? $"{Name} [{Code}]" : Name;

    /// <summary>
    /// How the same party is keyed for the deterministic engine's "same party, two entries"
    /// check. A real PAN groups them exactly: numbers are proof, names are not, company names
    /// repeat and relocate. Without one the code stays with the party, it is what Tally uses,
    /// and without a code the name is the only anchor there is.
    ///
    /// A masked PAN ("AX**45**B") is not a PAN, so two unrelated parties would share a key
    /// and each be flagged as a duplicate of the other; a masked PAN groups by code or name
    /// instead.
    /// </summary>
    public string Key => PartyIds.PanLooksReal(Pan) ? "PAN:" + PartyIds.Pan(Pan) : Code.Length > 0 ? "CODE:" + Code.ToUpperInvariant() : "NAME:" + Similar.Name(Name);
}
