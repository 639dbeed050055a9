namespace JalriVex.Core.Fjt;

/// <summary>
/// <b>What a party-master rule is.</b>
///
/// These rules look at the client's vendor, customer and employee masters against the
/// ledger and the daybook, and they may only raise <b>enquiry</b>. A vendor whose GSTIN's
/// state code does not match the vendor's state is capable of being a genuine branch
/// office; a vendor sharing a bank account with an employee is capable of being the
/// employee's reimbursement account.
/// </summary>
public sealed record PartyRule(
    string Id,
    string Family,
    string Title,
    PNeeds Needs,
    string Why,
    Action<PartyContext, PartySink> Run,
    string Severity = "medium",
    bool Blocking = false);

/// <summary>
/// Collects exceptions for one rule at a time into a shared list, capping how many each rule may
/// add.
/// </summary>
public sealed class PartySink
{
    readonly List<PartyException> _out;
    readonly int _cap;
    PartyRule? _rule;

    public PartyRule Rule
    {
        get => _rule!;
        // Assigning a rule resets both counters, so the cap applies per rule. Rule must be set
        // before Raise, whose getter assumes it is non-null. Notes and Blocks are not cleared here
        // and accumulate across rules.
        set { _rule = value; Raised = 0; Dropped = 0; }
    }

    public int Raised  { get; private set; }
    public int Dropped { get; private set; }

    /// <summary>Procedures the rule could not complete, and why — never a silent pass.</summary>
    public List<string> Notes  { get; } = new();
    public List<string> Blocks { get; } = new();

    public PartySink(List<PartyException> into, int cap) { _out = into; _cap = cap; }

    public void Note(string line)  => Notes.Add(line);
    public void Block(string line) => Blocks.Add(line);

    public void Raise(
        string detail,
        Party? party = null,
        string partyName = "", string kind = "",
        string other = "",
        double Amount = 0,
        DateTime? Created = null, string VoucherType = "", string VoucherNo = "",
        IEnumerable<string>? Where = null,
        string? Confidence = null)
    {
        Raised++;
        // Raised counts every call and Dropped counts those past the cap. With a cap of 100 and
        // 130 calls, 100 are added, Raised is 130 and Dropped is 30.
        if (Raised > _cap) { Dropped++; return; }
        _out.Add(new PartyException
        {
            Rule    = Rule.Id,
            Family  = Rule.Family,
            Title   = Rule.Title,
            Severity = Confidence ?? Rule.Severity,
            Party   = partyName.Length > 0 ? partyName : party?.Label ?? "",
            Kind    = kind.Length > 0 ? kind : party?.Kind ?? "",
            Other   = other,
            VoucherType = VoucherType,
            VoucherNo   = VoucherNo,
            Date    = Created?.ToString("yyyy-MM-dd") ?? "",
            Amount  = Amount,
            Detail  = detail,
            Lines   = (Where ?? Enumerable.Empty<string>()).Take(40).ToList(),
        });
    }
}
