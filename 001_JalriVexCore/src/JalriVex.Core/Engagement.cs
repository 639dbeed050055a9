using JalriVex.Core.Scrutiny;
using System.Collections.Generic;
using System.Linq;

namespace JalriVex.Core;

/// <summary>One audit engagement: its type, year, work papers, checklists and the documents it produces.</summary>
public sealed class Engagement
{
    /// <summary>
    /// Built from the local clock when the object is created: "eng_", then the date, the time and
    /// six fractional-second digits.
    /// </summary>
    public string Id { get; set; } = "eng_" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss_ffffff");
    public string AuditType { get; set; } = "Statutory Audit";
    public string FinancialYear { get; set; } = "";
    public string EngagementNotes { get; set; } = "";
    public string FirmName { get; set; } = "";
    /// <summary>
    /// Sortable local time with no offset, set when the object is constructed.
    /// </summary>
    public string CreatedAt { get; set; } = System.DateTime.Now.ToString("s");
    public string? AccountingStandard { get; set; }

    public bool Locked { get; set; }
    public string LockedAt { get; set; } = "";
    public string LockedBy { get; set; } = "";
    public string? LockPasswordHash { get; set; }
    public int UnlockCount { get; set; }

    public bool Archived { get; set; }
    public string ArchivedAt { get; set; } = "";
    public string ArchivedBy { get; set; } = "";

    public string Form3cdVersion { get; set; } = "";
    public string CaroVersion { get; set; } = "";
    public string NotesAsVersion { get; set; } = "";
    public string NotesIndasVersion { get; set; } = "";
    public string Sch3Version { get; set; } = "";
    public string LegalSecVersion { get; set; } = "";
    public string IfcVersion { get; set; } = "";

    public bool IfcNa { get; set; }
    public string IfcNaReason { get; set; } = "";
    /// <summary>
    /// Each N/A flag has its own free-text reason beside it; nothing here ties the reason to the
    /// flag.
    /// </summary>
    public bool CaroNa { get; set; }
    public string CaroNaReason { get; set; } = "";
    public bool CashFlowNa { get; set; }
    public string CashFlowNaReason { get; set; } = "";
    public bool FirstFinancialYear { get; set; }

    public string EntityForm { get; set; } = "";
    public string TrustForm { get; set; } = "";
    public string AgmDate { get; set; } = "";
    public string BankName { get; set; } = "";
    public string BranchName { get; set; } = "";
    public string BranchCode { get; set; } = "";
    public string BranchCategory { get; set; } = "";

    /// <summary>
    /// The profile is resolved again from AuditType on every read, so changing AuditType changes
    /// the profile at once.
    /// </summary>
    public EngagementProfile Profile => Profiles.For(AuditType);
    /// <summary>
    /// These are exact, case-sensitive matches. The strings must equal the AuditType values that
    /// Label switches on. Any other value, including the default "Statutory Audit", takes Label's
    /// last branch, which prints "Statutory (AS)" while AccountingStandard is null.
    /// </summary>
    public bool IsTax => AuditType == "Tax Audit";
    public bool IsConsol => AuditType == "Statutory Audit Consolidation";

    /// <summary>The year and a short description of the engagement, for lists and titles.</summary>
    public string Label => FinancialYear + "  •  " + (AuditType switch
    {
        "Tax Audit" => "Tax Audit",
        "Statutory Audit Consolidation" => "Consolidation (" + (AccountingStandard ?? "AS") + ")",
        "Statutory Audit Non-Corporate" => "Non-Corporate (" + (EntityForm.Length > 0 ? EntityForm : "Firm") + ")",
        "Bank Branch Audit" => "Bank Branch" + (BranchName.Length > 0 ? " — " + BranchName : ""),
        "Trust Audit" => "Trust (Form " + (TrustForm.Length > 0 ? TrustForm : "10BB") + ")",
        _ => "Statutory (" + (AccountingStandard ?? "AS") + ")"
    });

    /// <summary>
    /// The dictionaries and lists here are get-only. Callers add and remove entries but cannot swap
    /// the instance.
    /// </summary>
    public Dictionary<string, WorkpaperEntry> Workpapers { get; } = new();
    public Dictionary<string, List<List<string>>> Schedules { get; } = new();
    public Dictionary<string, bool> PadNa { get; } = new();
    public Dictionary<string, StatusText> FinChecklist { get; } = new();
    public Dictionary<string, Dictionary<string, IfcAnswer>> Ifc { get; } = new();
    public Dictionary<string, StatusText> Caro { get; } = new();
    public Dictionary<string, StatusText> LegalSec { get; } = new();
    public Dictionary<string, StatusText> Sch3 { get; } = new();
    public Dictionary<string, StatusText> Consol { get; } = new();
    public Dictionary<string, StatusText> GoingConcern { get; } = new();
    public Dictionary<string, StatusText> Deed { get; } = new();
    public Dictionary<string, StatusText> Lfar { get; } = new();
    public Dictionary<string, StatusText> BankCerts { get; } = new();
    public Dictionary<string, StatusText> GhoshJilani { get; } = new();
    public Dictionary<string, StatusText> TrustCompliance { get; } = new();
    public Dictionary<string, StatusText> IfcApplicability { get; } = new();
    public Dictionary<string, StatusText> CaroApplicability { get; } = new();
    public Dictionary<string, string> Materiality { get; } = new();

    /// <summary>
    /// Unlike the collections, the single objects from here on can be replaced whole.
    /// </summary>
    public VarianceAnalysis Variance { get; set; } = new();
    public List<QueryNote> OpenPoints { get; } = new();
    public List<Misstatement> Misstatements { get; } = new();
    public List<QualityMatter> QualityMatters { get; } = new();
    public QualityReview Quality { get; set; } = new();
    public List<RiskRow> Risks { get; } = new();
    public List<Confirmation> Confirmations { get; } = new();
    public List<AdvanceRow> Advances { get; } = new();
    public List<FinLedger> FinLedgers { get; } = new();
    public Dictionary<string, string> FinMeta { get; } = new();
    public List<ChallanRow> Challans { get; } = new();
    public LedgerScrutiny Scrutiny { get; set; } = new();
    public FjtRun Fjt { get; set; } = new();
    public List<AuditComponent> Components { get; } = new();
    public List<RelatedParty> RelatedParties { get; } = new();
    public List<RelatedPartyTxn> RelatedPartyTxns { get; } = new();

    public EngLetterDoc EngLetter { get; set; } = new();
    public MrlLetter Mrl { get; set; } = new();
    public AuditReportDoc Report { get; set; } = new();

    /// <summary>The net signed balance of the mapped ledgers by the section of their head (INCOME,
    /// EXPENSES and the rest) in this engagement's format pack; empty until a trial balance is in.</summary>
    public Dictionary<string, double> FinTotals
    {
        get
        {
            // The totals are rebuilt and the pack reloaded on every read. Nothing is cached, so
            // read this once rather than inside a loop.
            var totals = new Dictionary<string, double>();
            // Without a "pack" entry in FinMeta there is no map from head to section, so the
            // result is empty rather than a set of zero totals.
            if (!FinMeta.TryGetValue("pack", out var id)) return totals;
            var pack = Financials.FinPack.Load(id);
            // Ledgers without both a head and a line are left out, and so are ledgers whose head
            // the pack does not know. Section totals can therefore fall short of the whole trial
            // balance.
            foreach (var l in FinLedgers.Where(l => l.Mapped && pack.ByName.ContainsKey(l.Head)))
            {
                var section = pack.ByName[l.Head].Section;
                // Each section starts from 0 and credits come through negative. Two INCOME ledgers
                // with Signed −500 and −250 give INCOME −750.
                totals[section] = totals.GetValueOrDefault(section) + l.Signed;
            }
            return totals;
        }
    }

    /// <summary>The head and note line a ledger of this trial balance is grouped under, found by
    /// its name; empty where it is not on the trial balance or not grouped.</summary>
    public (string Head, string Line) ResolveFinLine(string ledger)
    {
        // The stored names and the lookup name go through the same normalisation, so names that
        // differ only in what NormLedger removes still match.
        var key = Financials.FinGrouping.NormLedger(ledger);
        // If two ledgers normalise to the same key, the first one in FinLedgers wins.
        var l = FinLedgers.FirstOrDefault(x => Financials.FinGrouping.NormLedger(x.Name) == key);
        // A ledger that is found but not fully mapped returns its own Head and Line, which may be
        // partly empty. Only a ledger that is not on the trial balance gives ("", "").
        return l is null ? ("", "") : (l.Head, l.Line);
    }
}

/// <summary>Sign-off trail for OM section 8.</summary>
public sealed class SignOff
{
    public string PreparedBy { get; set; } = "";
    public string PreparedAt { get; set; } = "";
    public string ReviewedBy { get; set; } = "";
    public string ReviewedAt { get; set; } = "";
    /// <summary>
    /// Only the two names are checked, so a date entered without a name still reads as empty.
    /// </summary>
    public bool IsEmpty => PreparedBy.Length == 0 && ReviewedBy.Length == 0;
}

/// <summary>An unresolved query to management (OM sections 8 and 9).</summary>
public sealed class QueryNote
{
    /// <summary>
    /// "op_" plus the first eight hex digits of a GUID without hyphens. The other ids in this file
    /// follow the same pattern with their own prefix.
    /// </summary>
    public string Id { get; set; } = "op_" + System.Guid.NewGuid().ToString("N")[..8];

    public string Text { get; set; } = "";
    public string Response { get; set; } = "";
    public string RaisedBy { get; set; } = "";
    public string CreatedAt { get; set; } = System.DateTime.Now.ToString("s");

    public bool Cleared { get; set; }

    /// <summary>What the query points at (TallyQ14.1) — a stable reference the UI can jump to.</summary>
    public string SourceKey { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>
/// An audit misstatement (SA 450) — omission, misclassification, or other error in the
/// audited numbers.
/// </summary>
public sealed class Misstatement
{
    public string Id { get; set; } = "ms_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Description { get; set; } = "";
    public string Caption { get; set; } = "";
    /// <summary>
    /// Nothing here restricts the value to these three; it is held as plain text.
    /// </summary>
    public string Kind { get; set; } = "Factual"; // Factual|Judgemental|Projected
    /// <summary>
    /// The amount is kept as the text entered, and nothing in this file parses it. The same holds
    /// for the other string-typed amounts and balances.
    /// </summary>
    public string Amount { get; set; } = "";
    public bool Corrected { get; set; }
    public bool PriorPeriod { get; set; } // carried from a previous engagement
    public string Response { get; set; } = "";
    public string RaisedBy { get; set; } = "";
    public string CreatedAt { get; set; } = System.DateTime.Now.ToString("s");
    public string MocCategory { get; set; } = "";
}

/// <summary>One account line in the advances schedule.</summary>
public sealed class AdvanceRow
{
    public string Id { get; set; } = "adv_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Borrower { get; set; } = "";
    public string Facility { get; set; } = "";
    public string Limit { get; set; } = "";
    public string Balance { get; set; } = "";
    public string Security { get; set; } = "";
    /// <summary>
    /// ClassAudit uses the same codes, and both start at "std".
    /// </summary>
    public string ClassBranch { get; set; } = "std"; // std|sma|npa|na
    public string ClassAudit { get; set; } = "std";
    public string ProvisionBranch { get; set; } = "";
    public string ProvisionAudit { get; set; } = "";
    public bool InfraEscrow { get; set; }
    public string MocId { get; set; } = "";
    public string Remarks { get; set; } = "";
    public string CreatedAt { get; set; } = System.DateTime.Now.ToString("s");
}

/// <summary>A ledger from the client's trial balance, with its mapping to the financial statements.</summary>
public sealed class FinLedger
{
    public string Name { get; set; } = "";
    public string Parent { get; set; } = "";
    public double Debit { get; set; }
    public double Credit { get; set; }
    public double? Py { get; set; }
    public string Head { get; set; } = "";
    public string Line { get; set; } = "";
    public string Cfs { get; set; } = "";

    /// <summary>
    /// Debit minus credit, rounded to two places. Debit 1200 with Credit 450 gives 750, and Debit 0
    /// with Credit 300 gives −300.
    /// </summary>
    public double Signed => System.Math.Round(Debit - Credit, 2);
    /// <summary>
    /// Both a head and a note line are needed. A ledger with only a head counts as unmapped and
    /// FinTotals skips it.
    /// </summary>
    public bool Mapped => Head.Length > 0 && Line.Length > 0;
    /// <summary>The prior-year balance under the names the comparisons read it by; the trial balance
    /// carries one prior-year figure, nil where there is none.</summary>
    public double OpeningPy => Py ?? 0;
    /// <summary>
    /// Opening and closing read the same single prior-year figure. A null Py reads as 0, so the
    /// comparisons see "no figure" and "nil" alike.
    /// </summary>
    public double ClosingPy => Py ?? 0;
    /// <summary>Moved by the format pack from a retired heading to where that content now sits, so its
    /// prior-year figure was reported under another heading.</summary>
    public bool Migrated { get; set; }
}

/// <summary>A tax payment challan checked against the books.</summary>
public sealed class ChallanRow
{
    public string Id { get; set; } = "chl_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Head { get; set; } = "";
    public string Period { get; set; } = "";
    public double Amount { get; set; }
    public string PaidOn { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Filename { get; set; } = "";
    public string BlobId { get; set; } = "";
    public bool Ocr { get; set; }
    public string Caution { get; set; } = "";
    public Dictionary<string, string> Fields { get; set; } = new();
    public bool Checked { get; set; }
    public string Note { get; set; } = "";
    public SignOff Sign { get; set; } = new();
}

/// <summary>An assessed risk of material misstatement and the audit response to it.</summary>
public sealed class RiskRow
{
    public string Id { get; set; } = "risk_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Area { get; set; } = "";
    public string Description { get; set; } = "";
    public string Assertions { get; set; } = "";
    public string Inherent { get; set; } = "Medium";
    public string Control { get; set; } = "Medium";
    public bool Significant { get; set; }
    public bool Fraud { get; set; }
    public string Response { get; set; } = "";
    public string Reference { get; set; } = "";
    public SignOff Sign { get; set; } = new();
    public bool FsLevel { get; set; }
    public string Understanding { get; set; } = "";
    public string Procedures { get; set; } = "";
    public bool SubstantiveInsufficient { get; set; }
    public string Controls { get; set; } = "";
    public string SignificantBecause { get; set; } = "";
}

/// <summary>An external balance confirmation request and its outcome.</summary>
public sealed class Confirmation
{
    public string Id { get; set; } = "conf_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Party { get; set; } = "";
    public string Category { get; set; } = "Trade Receivable";
    public string BookBalance { get; set; } = "";
    public string ConfirmedBalance { get; set; } = "";
    public string Status { get; set; } = "Not Sent";
    public string SentOn { get; set; } = "";
    public string ReceivedOn { get; set; } = "";
    public string Remarks { get; set; } = "";
    public SignOff Sign { get; set; } = new();
    public string RequestType { get; set; } = "Positive";
    public bool NegativeConditionsMet { get; set; }
    public string RefusalReasons { get; set; } = "";
    public string RefusalAssessment { get; set; } = "";
    public bool CommunicatedToTcwg { get; set; }
}

/// <summary>A component of a group audited by another auditor.</summary>
public sealed class AuditComponent
{
    public string Id { get; set; } = "comp_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Relationship { get; set; } = "Subsidiary";
    public string Auditor { get; set; } = "";
    public bool Significant { get; set; }
    public string MaterialityAssigned { get; set; } = "";
    public string InstructionsSentOn { get; set; } = "";
    public string ResponseReceivedOn { get; set; } = "";
    public string Status { get; set; } = "Not Started";
    public bool ReportModified { get; set; }
    public string Remarks { get; set; } = "";
    public SignOff Sign { get; set; } = new();
    public string ShareAssets { get; set; } = "";
    public string ShareRevenue { get; set; } = "";
    public string ShareProfit { get; set; } = "";
    public string ProceduresPerformed { get; set; } = "";
    public string ModifiedReportHandling { get; set; } = "";
    public string CompetenceAssessment { get; set; } = "";
    public bool ComplianceRepresentation { get; set; }
    public string NotMaterialBasis { get; set; } = "";
}

/// <summary>A related party of the entity.</summary>
public sealed class RelatedParty
{
    public string Id { get; set; } = "rp_" + System.Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string Relationship { get; set; } = "Subsidiary";
    public string Pan { get; set; } = "";
    public string Notes { get; set; } = "";
    public string UndisclosedResponse { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>A transaction with a related party.</summary>
public sealed class RelatedPartyTxn
{
    public string Id { get; set; } = "rpt_" + System.Guid.NewGuid().ToString("N")[..8];
    public string PartyId { get; set; } = "";
    public string Nature { get; set; } = "Sale of goods";
    public string Amount { get; set; } = "";
    public string Balance { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a new transaction counts as arm's length until someone changes it.
    /// </summary>
    public bool ArmsLength { get; set; } = true;
    public string Approval { get; set; } = "Board";
    public string Remarks { get; set; } = "";
    public bool OutsideNormalCourse { get; set; }
    public string Purpose { get; set; } = "";
    public string BusinessRationale { get; set; } = "";
    public bool ContractInspected { get; set; }
    public bool TermsConsistent { get; set; }
    public string ApprovalEvidence { get; set; } = "";
    public string ArmsLengthEvidence { get; set; } = "";
    public string Source { get; set; } = "";
}

/// <summary>The engagement letter.</summary>
public sealed class EngLetterDoc
{
    public string Date { get; set; } = "";
    public string ApptDate { get; set; } = "";
    public string Addressee { get; set; } = "";
    public string Partner { get; set; } = "";
    public string Place { get; set; } = "";
    public string Intro { get; set; } = "";
    public List<MrlPara> Paras { get; set; } = new();
}

/// <summary>The management representation letter.</summary>
public sealed class MrlLetter
{
    public string Date { get; set; } = "";
    public string Addressee { get; set; } = "";
    public string SignedBy { get; set; } = "";
    public string Intro { get; set; } = "";
    public List<MrlPara> Paras { get; set; } = new();
}

/// <summary>One paragraph of a letter or report, which may be left out.</summary>
public sealed class MrlPara
{
    public string Key { get; set; } = "";
    public string Section { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// New paragraphs start out included; leaving one out is an explicit choice.
    /// </summary>
    public bool Included { get; set; } = true;
}

/// <summary>The audit report and its annexures.</summary>
public sealed class AuditReportDoc
{
    public string Opinion { get; set; } = "";
    public string Date { get; set; } = "";
    public string Place { get; set; } = "";
    public string Partner { get; set; } = "";
    public string Frn { get; set; } = "";
    public string Mno { get; set; } = "";
    public string Udin { get; set; } = "";
    public string Basis { get; set; } = "";
    public List<MrlPara> Paras { get; set; } = new();
    public string GcNote { get; set; } = "";
    public string GcText { get; set; } = "";
    public List<ReportMatter> Eom { get; set; } = new();
    public List<ReportMatter> Kam { get; set; } = new();
    public string OtherMatters { get; set; } = "";
    public string CompanyClass { get; set; } = "";
    public bool BranchReturnsReceived { get; set; }
    public string AuditTrailOperated { get; set; } = "";
    public string AuditTrailException { get; set; } = "";
    public string OtherInformation { get; set; } = "";
    public string OtherInformationText { get; set; } = "";
    public List<ReportMatter> F26Impact { get; set; } = new();
    public List<ReportMatter> F26Qual { get; set; } = new();
    public Dictionary<string, string> CaroText { get; set; } = new();
    public List<Deficiency> Deficiencies { get; set; } = new();
    public string IfcOpinion { get; set; } = "";
    public string IfcOpinionText { get; set; } = "";
    public string IfcWeaknesses { get; set; } = "";
}

/// <summary>
/// A consultation, difference of opinion or ethical issue raised on the engagement,
/// and how it was resolved.
/// </summary>
public sealed class QualityMatter
{
    /// <summary>
    /// Kind holds one of these strings. Kinds lists them in this order for pickers.
    /// </summary>
    public const string Consultation = "Consultation",
        Difference = "Difference of opinion",
        Ethical = "Ethical issue";

    public string Id { get; set; } = "qm_" + System.Guid.NewGuid().ToString("N")[..8];

    /// <summary>Consultation | Difference of opinion | Ethical issue</summary>
    public string Kind { get; set; } = Consultation;

    public string Matter { get; set; } = "";
    public string Parties { get; set; } = "";
    public string Conclusion { get; set; } = "";
    public string Resolution { get; set; } = "";

    public bool ResolvedBeforeReport { get; set; }
    public string RaisedBy { get; set; } = "";
    public string CreatedAt { get; set; } = System.DateTime.Now.ToString("s");
    public SignOff Sign { get; set; } = new();

    public static readonly string[] Kinds = [Consultation, Difference, Ethical];
}

/// <summary>
/// The independent review under SA 220. The engagement partner supervises and reviews;
/// an EQCR partner reviews where the firm's policy or this engagement calls for it.
/// The dates here are assertions the user makes, not the moment the app records.
/// </summary>
public sealed class QualityReview
{
    /// <summary>What the partner concluded in reviewing the work, and when in the audit.</summary>
    public string PartnerConclusion { get; set; } = "";
    public string PartnerConclusionAt { get; set; } = "";

    public bool DocumentationReviewed { get; set; }

    /// <summary>Whether an EQCR partner was required for this engagement (SA 220). The tool
    /// has no way to know — the firm's policy and the engagement's nature decide it — so the
    /// partner states it, with the basis in the words below.</summary>
    public bool EqcrRequired { get; set; }

    public string NotRequiredBasis { get; set; } = "";

    /// <summary>The EQCR partner. Blank where the review is not required (TallyQ14.3).</summary>
    public string ReviewerName { get; set; } = "";
    public string ReviewerAppointedAt { get; set; } = "";

    public string MattersDiscussed { get; set; } = "";
    public string ObjectiveEvaluation { get; set; } = "";
    public bool ProceduresPerformed { get; set; }

    /// <summary>EQCR's conclusion that no significant judgements or conclusions were reached
    /// without appropriate consideration (SA 220).</summary>
    public bool NoUnresolvedMatters { get; set; }

    /// <summary>When the objective evaluation was completed — on or before the report date.</summary>
    public string CompletedAt { get; set; } = "";
    public string ReviewerNotes { get; set; } = "";

    /// <summary>The partner's conclusion is dated after the report date. Dates that do not
    /// parse are not compared.</summary>
    public bool PartnerConclusionLate(string reportDate) => After(PartnerConclusionAt, reportDate);

    /// <summary>The EQCR was required, yet the report was dated before the objective
    /// evaluation was completed. An EQCR that was not required has no report to be early
    /// against, so the test does not fire then.</summary>
    public bool ReportDatedEarly(string reportDate) => EqcrRequired && After(CompletedAt, reportDate);

    /// <summary>Whether any of it has been said (TallyQ14.1).</summary>
    public bool Any =>
        PartnerConclusion.Length > 0 || PartnerConclusionAt.Length > 0 || DocumentationReviewed
        || EqcrRequired || NotRequiredBasis.Length > 0
        || ReviewerName.Length > 0 || ReviewerAppointedAt.Length > 0 || MattersDiscussed.Length > 0
        || ObjectiveEvaluation.Length > 0 || ProceduresPerformed || NoUnresolvedMatters
        || CompletedAt.Length > 0 || ReviewerNotes.Length > 0;

    /// <summary>
    /// Only the calendar day is compared, so a later time on the same day does not count as
    /// "after". An empty or unparseable string on either side gives false, so a missing date never
    /// raises a warning.
    /// </summary>
    private static bool After(string later, string earlier) =>
        later.Length > 0 && earlier.Length > 0
        && System.DateTime.TryParse(later, out var l) && System.DateTime.TryParse(earlier, out var c)
        && l.Date > c.Date;
}

/// <summary>A deficiency in internal control to be communicated (SA 265).</summary>
public sealed class Deficiency
{
    /// <summary>SA 265: whether the control observed is a significant deficiency.</summary>
    public bool Significant { get; set; }

    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Effect { get; set; } = "";
    public string Recommendation { get; set; } = "";
    /// <summary>
    /// New deficiencies start out included in the communication, just as report paragraphs do.
    /// </summary>
    public bool Included { get; set; } = true;
}

/// <summary>
/// A matter drawn into the audit report. The Note is how the matter was assessed;
/// the Text is what the report prints.
/// </summary>
public sealed class ReportMatter
{
    public string Note { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>The state of one work paper in the engagement file.</summary>
public sealed class WorkpaperEntry
{
    public bool Hidden { get; set; }
    public string Status { get; set; } = "Not Started";
    public string Observations { get; set; } = "";
    public string ProcessNotes { get; set; } = "";
    public string DisplayNum { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public SignOff Sign { get; set; } = new();
}

/// <summary>Status dropdown + free text, signed off.</summary>
public sealed class StatusText
{
    public string Status { get; set; } = "Not Checked";
    public string Text { get; set; } = "";
    public SignOff Sign { get; set; } = new();
}

/// <summary>One Internal Financial Controls checklist row: the audit firm's response (a
/// Yes/No/N-A picker) plus a free-text comment.</summary>
public sealed class IfcAnswer
{
    public bool Na { get; set; }
    public string Response { get; set; } = "";
    public string Comment { get; set; } = "";
    public SignOff Sign { get; set; } = new();
}

/// <summary>
/// Year-on-year analysis of the balance sheet and profit and loss lines, with the
/// auditor's remarks.
/// </summary>
public sealed class VarianceAnalysis
{
    public List<VarianceRow> RowsBs { get; set; } = [];
    public List<VarianceRow> RowsPl { get; set; } = [];
    public string CyLabel { get; set; } = "CY";
    public string PyLabel { get; set; } = "PY";
}

public sealed class VarianceRow
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Total and subtotal rows may carry a Formula over other rows; Cy and Py stay text as entered.
    /// </summary>
    public string Type { get; set; } = "item"; // total | subtotal | item
    public string Cy { get; set; } = "";
    public string Py { get; set; } = "";
    public string Remarks { get; set; } = "";

    /// <summary>Optional live formula of signed row refs.</summary>
    public List<FormulaTerm>? Formula { get; set; }

    /// <summary>A copy that does not share the formula list with this row.</summary>
    public VarianceRow Clone() => new()
    {
        Id = Id, Label = Label, Type = Type, Cy = Cy, Py = Py, Remarks = Remarks,
        Formula = Formula?.Select(t => new FormulaTerm { Sign = t.Sign, Ref = t.Ref }).ToList()
    };
}

/// <summary>One signed term of a live-formula line: ±the named row's value. Sign is −1 or +1.</summary>
public sealed class FormulaTerm
{
    /// <summary>
    /// Defaults to +1, so a term built without a sign adds the referenced row's value.
    /// </summary>
    public int Sign { get; set; } = 1;
    public string Ref { get; set; } = "";
}

/// <summary>
/// The retained outcome of the ledger/register scrutiny run (TallyQ5) — what arrived,
/// what was run and what was found.
/// </summary>
public sealed class LedgerScrutiny
{
    public ScrutinyManifest Manifest { get; set; } = new();
    public List<ScrutinyException> Exceptions { get; set; } = new();
    public List<ScrutinyMonth> Monthly { get; set; } = new();

    /// <summary>
    /// A run counts as recorded once RunAt is set or at least one exception exists. Monthly figures
    /// on their own do not make it count.
    /// </summary>
    public bool Any => Manifest.RunAt.Length > 0 || Exceptions.Count > 0;
}

/// <summary>What the scrutiny run read, how it read it and which checks it ran.</summary>
public sealed class ScrutinyManifest
{
    public string FileName { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Dialect { get; set; } = "";
    public int HeaderRow { get; set; }
    public int LinesRead { get; set; }
    public int Vouchers { get; set; }
    /// <summary>
    /// Counts and value describe the file as it was read; Value is a double, not a text amount.
    /// </summary>
    public int Unpaired { get; set; }
    public int LedgersSeen { get; set; }
    public int LedgersGrouped { get; set; }
    public double Value { get; set; }
    public string FirstEntry { get; set; } = "";
    public string LastEntry { get; set; } = "";
    /// <summary>
    /// Dates are read day-first unless the run records otherwise.
    /// </summary>
    public bool DayFirst { get; set; } = true;
    public string RunAt { get; set; } = "";
    public string RunBy { get; set; } = "";
    public List<string> Thresholds { get; set; } = new();
    public List<string> NotRun { get; set; } = new();
    public List<string> FamiliesRun { get; set; } = new();
    public List<string> Blocking { get; set; } = new();
    public int Cap { get; set; } = 500;
    public List<string> Notes { get; set; } = new();
}
