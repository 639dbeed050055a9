using JalriVex.Core;
namespace JalriVex.Core.Scrutiny;

/// <summary>The sink every rule reports through: notes, blocks and findings.
/// Caps the findings, counts the overflow.</summary>
public sealed class Sink(List<ScrutinyException> into, int cap)
{
    private readonly List<ScrutinyException> _out = into; private readonly int _cap = cap;
    private ScrutinyRule _rule = null!;
    /// <summary>The rule currently being checked. Setting it resets the findings counters.</summary>
    public ScrutinyRule Rule
    {
        get => _rule;
        // Setting the rule resets both counters, so the cap applies to each rule separately and
        // not to the whole run.
        internal set { _rule = value; Raised = 0; Dropped = 0; }
    }
    public int Raised { get; private set; }
    public int Dropped { get; private set; }
    public List<string> Notes { get; } = [];
    public List<string> Blocks { get; } = [];
    public void Note(string line) => Notes.Add(line);
    public void Block(string line) => Blocks.Add(line);

    /// <summary>
    /// Files a finding under the current rule: family/title/severity, with the severity override
    /// when one is given. Amount defaults to the voucher value (or the row amount when there is
    /// no voucher). Evidence lines default to the voucher's legs, at most 40.
    /// The rule files name the same slots their own way: voucher (a voucher or a row), ledgerRow,
    /// rupees/value for the amount, evidence/extra/detail/context for the lines, sev/confidence for the severity.
    /// </summary>
    public void Raise(string text, Voucher? v = null, DayRow? row = null, string ledger = "", string head = "", double amount = 0, IEnumerable<string>? lines = null, string? severity = null,
        object? voucher = null, DayRow? ledgerRow = null, double rupees = 0, double value = 0, string? sev = null, string? confidence = null,
        IEnumerable<string>? evidence = null, IEnumerable<string>? extra = null, IEnumerable<string>? detail = null, IEnumerable<string>? context = null)
    {
        Raised++;
        // Every call counts, but only the first _cap are filed. With cap 3 and five calls, Raised
        // is 5, Dropped is 2 and three findings are added. A cap of 0 or less drops everything.
        if (Raised > _cap) { Dropped++; return; }
        // The positional slots win over the aliases. A voucher argument that is a DayRow only
        // fills row when neither row nor ledgerRow was given.
        v ??= voucher as Voucher; row ??= ledgerRow ?? voucher as DayRow;
        // Zero means "not given". The first non-zero of amount, rupees and value is used. If all
        // are zero, the voucher value or the row's Abs is used below.
        amount = amount != 0 ? amount : rupees != 0 ? rupees : value;
        lines ??= evidence ?? extra ?? detail ?? context;
        severity ??= sev ?? confidence;
        var date = v?.Date ?? row?.Date;
        _out.Add(new ScrutinyException
        {
            Rule = Rule.Id, Family = Rule.Family, Title = Rule.Title, Severity = severity ?? Rule.Severity,
            Ledger = ledger.Length > 0 ? ledger : (row?.Ledger ?? ""), Head = head,
            VoucherType = v?.Type ?? row?.VoucherType ?? "", VoucherNo = v?.No ?? row?.VoucherNo ?? "",
            Date = date?.ToString("yyyy-MM-dd") ?? "", Amount = amount != 0 ? amount : (v?.Value ?? row?.Abs ?? 0),
            Detail = text, Lines = (lines ?? (v is null ? [] : Evidence(v))).Take(40).ToList(),
        });
    }

    /// <summary>The form the journal tests use: the account as the head, its caption as the line item.</summary>
    public void Raise(string text, string lineItem, DayRow? row = null, string head = "", double value = 0, IEnumerable<string>? detail = null, string? severity = null)
        => Raise(text, null, row, head, lineItem, value, detail, severity);

    /// <summary>
    /// One line per leg, with the sign giving Dr/Cr. A leg of -1500 on Cash reads "Cash — Cr
    /// 1,500.00", with grouping taken from the current culture, and the narration is appended only
    /// when it is non-empty.
    /// </summary>
    public static IEnumerable<string> Evidence(Voucher v)
        => v.Legs.Select(l => $"{l.Ledger} — {(l.Amount >= 0 ? "Dr" : "Cr")} {Math.Abs(l.Amount):N2}" + (l.Narration.Length > 0 ? "  (" + l.Narration + ")" : ""));
}
