using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core.Fjt;

/// <summary>
/// One money posting against a counter-party, flattened for matching.
/// Signed amount is carried as a single positive number plus a side:
///   Booking     — cost or income accepted
///   Settlement  — cash or bank movement
///   Offset      — a journal that cancels one of the above
/// </summary>
public sealed record PartyItem(
    int    Line,
    string PartyKey,           // normalised ledger name — the unit of grouping
    string Label,              // ledger name as printed
    string Code,               // ERP ledger code when present
    string Pan,                // from the master
    DateTime Date,
    double Amount,             // always positive; Side says which way
    string Side,               // booking | settlement | offset
    string Ledger,
    string VoucherType,
    string VoucherNo,
    string Invoice,            // bill or challan reference, if any
    string Narration,
    string EnteredBy,
    string Fy)
{
    /// <summary>
    /// Side must hold one of these exact lowercase strings. Any other spelling or casing is a
    /// different value.
    /// </summary>
    public const string Booking = "booking", Settlement = "settlement", Offset = "offset";

    /// <summary>Integer paise — never match on floats.</summary>
    public long Paise => (long)Math.Round(Amount * 100.0);

    /// <summary>Invoice reference folded to its core for comparison.</summary>
    public string InvoiceNorm => Duplicates.NormInvoice(Invoice);

    /// <summary>Invoice reference folded loosely, for spotting the same bill under another party.</summary>
    public string InvoiceFuzzy => Duplicates.FuzzyInvoice(Invoice);

    /// <summary>
    /// Invoice and Narration must not be null, because Length would throw. An empty invoice prints
    /// "no invoice number", and an empty narration adds nothing. The month name and N2 digit
    /// grouping follow the current culture.
    /// </summary>
    public string Describe =>
        $"{VoucherType} {VoucherNo} of {Date:dd MMM yyyy} — {Label}, {Amount:N2}" +
        (Invoice.Length > 0 ? ", invoice " + Invoice : ", no invoice number") +
        (Narration.Length > 0 ? "  (" + Narration + ")" : "");
}

/// <summary>
/// One scored pairing of two postings against the same counter-party, with the reasons
/// a person should open both vouchers.
/// </summary>
public sealed record DupPair(
    PartyItem  A,
    PartyItem  B,
    int        Confidence,      // 0–100
    string     Side,            // booking | settlement
    IReadOnlyList<string> Reasons,
    // the same reasons with their weight attached
    IReadOnlyList<string> Weighed,
    int        GapDays,
    double     Amount)
{
    /// <summary>
    /// Scores of 75 and above are High and 50 to 74 are Medium, so 74 reads as Medium. Anything
    /// under 50, including out-of-range values, is Low.
    /// </summary>
    public string Band =>
        Confidence >= 75 ? "High" :
        Confidence >= 50 ? "Medium" : "Low";
}

/// <summary>
/// A group of identical postings reported separately for the reviewer to look at.
/// </summary>
public sealed record DupCluster(
    string Label,
    string Side,
    double Amount,
    int    Postings,
    string Note);

/// <summary>
/// An amount that keeps coming back — the same sum against the same party, again and again.
/// </summary>
public sealed record DupPattern(
    string Label,
    string Side,
    double Amount,
    int    Postings,
    int    PairsWithheld,
    string Note);

public sealed class DupResult
{
    /// <summary>
    /// There is one counter for each Side value in PartyItem.
    /// </summary>
    public int Bookings  { get; set; }
    public int Settlements { get; set; }
    public int Offsets   { get; set; }
    public int Parties   { get; set; }

    public double SettlementExposure { get; set; }
    public double BookingExposure { get; set; }

    /// <summary>
    /// The lists are get-only, so callers fill them in place and cannot replace them.
    /// </summary>
    public List<DupPair>     Pairs    { get; } = new();
    public List<DupPattern>  Patterns { get; } = new();
    public List<DupCluster>  Clusters { get; } = new();
}
