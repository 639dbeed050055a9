/*
 * Builds the fixed catalogue of scrutiny rules once, in the static constructor. It fills nine
 * per-letter rule arrays, a combined array, a list of retired identifiers and a table of family
 * captions. Each rule row pairs an identifier and family letter with a caption, the inputs it
 * needs as combined Needs flags, a free-text reference, a method group for its check, a severity
 * word and two booleans. All is built by concatenating the nine family arrays after they are
 * filled, so it lists every rule in family order A to I. Every field is static readonly and is
 * assigned only here.
 */
using System.Linq;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The master scrutiny rules, grouped by family, each with the data it needs, its reference and its severity.
/// </summary>
public static partial class ScrutinyRules
{
    /// <summary>
    /// The nine family fields, All, Retired and Families are assigned once by the static
    /// constructor below. Readonly fixes which array each field refers to, but the elements of the
    /// array stay assignable.
    /// </summary>
    public static readonly ScrutinyRule[] FamilyA;
    public static readonly ScrutinyRule[] FamilyB;
    public static readonly ScrutinyRule[] FamilyC;
    public static readonly ScrutinyRule[] FamilyD;
    public static readonly ScrutinyRule[] FamilyE;
    public static readonly ScrutinyRule[] FamilyF;
    public static readonly ScrutinyRule[] FamilyG;
    public static readonly ScrutinyRule[] FamilyH;
    public static readonly ScrutinyRule[] FamilyI;
    /// <summary>
    /// All is its own array, copied from the family arrays when the type initialises. If a slot in
    /// a family array is replaced afterwards, All does not change.
    /// </summary>
    public static readonly ScrutinyRule[] All;

    /// <summary>Rule identifiers that have been retired from the index.</summary>
    public static readonly string[] Retired;

    /// <summary>
    /// Holds one tuple per family letter, in the same A-to-I order the arrays are concatenated into
    /// All. The key matches the second argument passed by every rule of that family, caption names
    /// the family, and the third string, named who, is a one-line remark. Only the shared letter
    /// links a tuple to its rules, so a new family needs both an array here and a tuple.
    /// </summary>
    public static readonly (string key, string caption, string who)[] Families;

    /// <summary>
    /// Runs once, before the first use of any static member of ScrutinyRules. Static field
    /// initialisers in any part of the partial class run before this body. The order of assignments
    /// matters: All concatenates the family arrays, and Enumerable.Concat throws
    /// ArgumentNullException on a null source, so every family must be assigned first. An exception
    /// thrown here, for example by a ScrutinyRule constructor, surfaces as
    /// TypeInitializationException on this and every later access to the type.
    /// </summary>
    static ScrutinyRules()
    {
        // Each row passes, in order: the rule identifier, its family letter, a caption, and the
        // Needs flags it requires, combined with bitwise OR (so A5 carries both Mapping and
        // Prior). Then come a reference string, the method group that runs the check, a severity
        // word and two booleans. In this family the last boolean is true only for A1, A2 and A3,
        // whose references begin with "blocking". A8 is skipped here and appears in Retired
        // instead.
        FamilyA = new[]
        {
            new ScrutinyRule("A1", "A", "Total debits do not equal total credits", Needs.None, "blocking", DaybookBalances, "high", false, true),
            new ScrutinyRule("A2", "A", "A voucher whose debits do not equal its credits", Needs.None, "blocking · exception", VouchersBalance, "high", false, true),
            new ScrutinyRule("A3", "A", "Per-ledger movement does not agree with the trial balance", Needs.Mapping, "blocking · manifest", MovementTiesToTrialBalance, "high", false, true),
            new ScrutinyRule("A4", "A", "A ledger in the daybook that is not in the trial balance", Needs.Mapping, "exception", DaybookLedgerOnTrialBalance, "high", false, false),
            new ScrutinyRule("A5", "A", "A trial-balance ledger with movement but no daybook entries", Needs.Mapping | Needs.Prior, "exception", TrialBalanceMovementInDaybook, "high", false, false),
            new ScrutinyRule("A6", "A", "Entry dated outside the financial year", Needs.None, "exception", EntriesInYear, "high", false, false),
            new ScrutinyRule("A7", "A", "Gap in a voucher-number series", Needs.None, "exception", VoucherNumberGaps, "medium", false, false),
            new ScrutinyRule("A9", "A", "Blank date, ledger or amount", Needs.None, "exception", UnclassifiedLedger, "high", false, false),
            new ScrutinyRule("A10", "A", "Zero-amount entry", Needs.None, "exception", ZeroAmountPostings, "low", false, false),
            new ScrutinyRule("A11", "A", "A ledger the grouping left ungrouped", Needs.Mapping, "open point", LedgersWithoutMajorHead, "high", false, false),
            new ScrutinyRule("A12", "A", "Opening-balance voucher dated after the first day of the year", Needs.None, "exception", OpeningBalanceMidYear, "medium", false, false),
            new ScrutinyRule("A13", "A", "A credit written as a negative debit", Needs.None, "manifest", NegativesNormalised, "low", false, false),
            new ScrutinyRule("A14", "A", "The daybook does not cover the whole financial year", Needs.None, "manifest · open point", YearCoverage, "high", false, false),
            new ScrutinyRule("A15", "A", "The voucher-type mix is implausible", Needs.None, "open point", VoucherTypeMix, "high", false, false),
            new ScrutinyRule("A16", "A", "The same voucher number on two different dates", Needs.None, "exception", SameNumberDifferentDates, "medium", false, false),
        };

        // Twelve of the thirteen rows need the trail input; B12 alone needs nothing. B10 is the
        // only one that adds Mapping. Both trailing booleans are false for every row in this
        // family.
        FamilyB = new[]
        {
            new ScrutinyRule("B1", "B", "Back-dated entry — created well after the voucher date", Needs.Trail, "Rule 11(g) · exception", BackDatedEntry, "medium", false, false),
            new ScrutinyRule("B2", "B", "Entry dated in the year but created after the year end", Needs.Trail, "cut-off · clause 27(b)", PostedAfterYearEnd, "high", false, false),
            new ScrutinyRule("B3", "B", "Entry created after the auditor's report or the AGM", Needs.Trail, "subsequent events (SA 560)", PostedAfterReportDate, "high", false, false),
            new ScrutinyRule("B4", "B", "Voucher altered after it was created", Needs.Trail, "Rule 11(g)", AlteredAfterCreation, "medium", false, false),
            new ScrutinyRule("B5", "B", "Voucher cancelled or deleted", Needs.Trail, "Rule 11(g) · CARO 3(xi) (enquiry only)", CancelledOrDeleted, "medium", false, false),
            new ScrutinyRule("B6", "B", "Entry created outside business hours", Needs.Trail, "exception", CreatedOutsideBusinessHours, "low", false, false),
            new ScrutinyRule("B7", "B", "Entry created on a Sunday or a holiday", Needs.Trail, "exception", CreatedOnHoliday, "low", false, false),
            new ScrutinyRule("B8", "B", "One login posting a disproportionate share of the journals", Needs.Trail, "exception", JournalConcentratedInOnePerson, "medium", false, false),
            new ScrutinyRule("B9", "B", "A login used only a handful of times all year", Needs.Trail, "exception", RareUser, "medium", false, false),
            new ScrutinyRule("B10", "B", "A login posting to a head it touches nowhere else", Needs.Mapping | Needs.Trail, "exception", SoleUserOfAHead, "medium", false, false),
            new ScrutinyRule("B11", "B", "Vouchers created in a burst", Needs.Trail, "manifest", BulkAutomatedBurst, "medium", false, false),
            new ScrutinyRule("B12", "B", "The audit-trail columns are absent", Needs.None, "stated on the paper; Rule 11(g) evidence not obtained", TrailMissingFromDaybook, "high", false, false),
            new ScrutinyRule("B13", "B", "A trail that records nothing", Needs.Trail, "Rule 11(g)", EntryTimeCarriesNoSeconds, "high", false, false),
        };

        // Rule identifiers and method-group names are independent here. Row C6 passes the method
        // group C1, C11 passes C20 and C15 passes C23, so searching by the rule identifier does
        // not find its check. Eight rows need no input and seven need Mapping and Paired together.
        // C9 needs Narration, C13 needs Paired and C14 needs Trail.
        FamilyC = new[]
        {
            new ScrutinyRule("C1", "C", "Journal touching cash", Needs.Mapping | Needs.Paired, "SA 240 · exception", JournalInvolvingCash, "high", false, false),
            new ScrutinyRule("C2", "C", "Journal touching a bank ledger", Needs.Mapping | Needs.Paired, "SA 240", JournalInvolvingBank, "high", false, false),
            new ScrutinyRule("C3", "C", "Journal to revenue from operations", Needs.Mapping | Needs.Paired, "SA 240 · revenue recognition", JournalToRevenue, "high", false, false),
            new ScrutinyRule("C4", "C", "Journal direct to reserves or share capital", Needs.Mapping | Needs.Paired, "SA 240 · clause 16", JournalMovesReserves, "high", false, false),
            new ScrutinyRule("C5", "C", "Journal in the last seven days of the year", Needs.None, "cut-off", JournalAtYearEnd, "medium", false, false),
            new ScrutinyRule("C6", "C", "Journal dated on the last day of the year", Needs.None, "cut-off", C1, "high", false, false),
            new ScrutinyRule("C7", "C", "A journal of the new year reversing one of the old", Needs.None, "SA 240 · cut-off", C2, "high", false, false),
            new ScrutinyRule("C8", "C", "Journal for a round sum", Needs.None, "SA 240", C3, "medium", false, false),
            new ScrutinyRule("C9", "C", "Journal with no narration", Needs.Narration, "SA 240 · s.128", C4, "medium", false, false),
            new ScrutinyRule("C10", "C", "Journal above performance materiality", Needs.None, "SA 240", C10, "high", false, false),
            new ScrutinyRule("C11", "C", "A pairing of heads that happens in no other voucher all year", Needs.Mapping | Needs.Paired, "SA 240", C20, "medium", false, false),
            new ScrutinyRule("C12", "C", "Journal touching a suspense or difference ledger", Needs.None, "SA 240", C21, "high", false, false),
            new ScrutinyRule("C13", "C", "Journal reversed by an identical opposite journal", Needs.Paired, "SA 240", C12, "medium", false, false),
            new ScrutinyRule("C14", "C", "A login that posts journals and nothing else", Needs.Trail, "SA 240", C14, "medium", false, false),
            new ScrutinyRule("C15", "C", "A last-day reclassification within one section", Needs.Mapping | Needs.Paired, "SA 240 · ratios", C23, "high", false, false),
            new ScrutinyRule("C16", "C", "Journals as a share of the book", Needs.None, "manifest", C28, "low", false, false),
            new ScrutinyRule("C17", "C", "A compound journal touching many ledgers", Needs.None, "SA 240", C29, "medium", false, false),
            new ScrutinyRule("C18", "C", "Journal moving an investing or financing head", Needs.Mapping | Needs.Paired, "CFS", C22, "medium", false, false),
        };

        // All thirty-two rows need Mapping except D27, which needs only Paired. D13 is the one row
        // here that also needs Prior, and D18 the one that needs Dues. The method groups passed
        // here carry C- and E-style names, such as E1 for D13, so they do not follow the rule
        // letter.
        FamilyD = new[]
        {
            new ScrutinyRule("D1", "D", "Abnormal balance — a head closing the wrong way round", Needs.Mapping, "Schedule III · exception", C24, "high", false, false),
            new ScrutinyRule("D2", "D", "Wrong-direction movement", Needs.Mapping, "exception", C25, "medium", false, false),
            new ScrutinyRule("D3", "D", "An expense head paired with fixed assets in one voucher", Needs.Mapping | Needs.Paired, "clause 21(a)", C26, "medium", false, false),
            new ScrutinyRule("D4", "D", "A fixed-asset addition posted through a journal", Needs.Mapping | Needs.Paired, "SA 240 · FA verification", C27, "high", false, false),
            new ScrutinyRule("D5", "D", "Repairs above the capitalisation threshold", Needs.Mapping, "clause 21(a)", C19, "medium", false, false),
            new ScrutinyRule("D6", "D", "Reserves moved by something other than the year's profit", Needs.Mapping | Needs.Paired, "clause 16 · CARO", C30, "high", false, false),
            new ScrutinyRule("D7", "D", "Cash on hand negative on some day of the year", Needs.Mapping, "s.128 · SA 240 · open point", C5, "high", false, false),
            new ScrutinyRule("D8", "D", "Cash on hand above a plausible ceiling", Needs.Mapping, "exception", C6, "medium", false, false),
            new ScrutinyRule("D9", "D", "A bank ledger under an asset head that is overdrawn at the year end", Needs.Mapping, "Schedule III", C7, "high", false, false),
            new ScrutinyRule("D10", "D", "A trade receivable with a credit balance", Needs.Mapping, "Schedule III", C8, "medium", false, false),
            new ScrutinyRule("D11", "D", "A trade payable with a debit balance", Needs.Mapping, "Schedule III", C9, "medium", false, false),
            new ScrutinyRule("D12", "D", "Inventory moved straight to the profit and loss", Needs.Mapping | Needs.Paired, "AS 2", C11, "high", false, false),
            new ScrutinyRule("D13", "D", "A ledger regrouped since last year with no restated comparative", Needs.Mapping | Needs.Prior, "Schedule III · comparatives", E1, "medium", false, false),
            new ScrutinyRule("D14", "D", "A provision utilised with no creation, or created with no charge", Needs.Mapping, "AS 29", E2, "medium", false, false),
            new ScrutinyRule("D15", "D", "Depreciation posted once, at the year end", Needs.Mapping, "clause 18 · AS 10", E3, "medium", false, false),
            new ScrutinyRule("D16", "D", "Finance costs with no movement in borrowings", Needs.Mapping, "clause 21 · CARO 3(ix)", E9, "high", false, false),
            new ScrutinyRule("D17", "D", "Borrowings with no finance cost — an interest-free loan", Needs.Mapping, "s.186 · clause 23 · CARO 3(iv)", E8, "high", false, false),
            new ScrutinyRule("D18", "D", "Statutory dues cleared only after the year end", Needs.Mapping | Needs.Dues, "clause 26 · CARO 3(vii)(a)", E6, "high", false, false),
            new ScrutinyRule("D19", "D", "A material debit to revenue after the year end reversing this year's sales", Needs.Mapping, "cut-off · SA 240", E11, "high", false, false),
            new ScrutinyRule("D20", "D", "A material credit to an expense head", Needs.Mapping, "exception", E4, "medium", false, false),
            new ScrutinyRule("D21", "D", "A material posting to a catch-all line", Needs.Mapping, "exception", E5, "medium", false, false),
            new ScrutinyRule("D22", "D", "A ledger's cash-flow tag does not match how it moves", Needs.Mapping | Needs.Paired, "CFS", E14, "medium", false, false),
            new ScrutinyRule("D23", "D", "A balance-sheet head paired with a profit-and-loss head, neither of them a party account", Needs.Mapping | Needs.Paired, "SA 240", E16, "medium", false, false),
            new ScrutinyRule("D24", "D", "Deferred tax moved outside the year-end computation", Needs.Mapping, "AS 22", E17, "medium", false, false),
            new ScrutinyRule("D25", "D", "A direct posting to current tax", Needs.Mapping | Needs.Paired, "clause 26", E19, "medium", false, false),
            new ScrutinyRule("D26", "D", "An exceptional item", Needs.Mapping, "disclosure", E23, "high", false, false),
            new ScrutinyRule("D27", "D", "A sale and a purchase to the same party, same day, same value", Needs.Paired, "SA 240 · round-tripping", E18, "high", false, false),
            new ScrutinyRule("D28", "D", "Any movement on a related-party or director loan ledger", Needs.Mapping, "s.185/186 · CARO 3(iii)/(iv) · clause 23", E20, "high", false, false),
            new ScrutinyRule("D29", "D", "Micro and small enterprise dues outstanding beyond the statutory period", Needs.Mapping, "s.43B(h) · clause 22 · CARO", E7, "high", false, false),
            new ScrutinyRule("D30", "D", "An employee advance still outstanding at the year end", Needs.Mapping, "clause 23 · s.17(2) perquisite", E21, "medium", false, false),
            new ScrutinyRule("D31", "D", "A residual line too large to be residual — Schedule III separate disclosure", Needs.Mapping, "Schedule III · presentation", E22, "medium", false, false),
            new ScrutinyRule("D32", "D", "A provision that does not prove, or that never moved", Needs.Mapping, "AS 29 · clause 26", E24, "medium", false, false),
        };

        FamilyE = new[]
        {
            new ScrutinyRule("E1", "E", "Cash payment above the s.40A(3) limit", Needs.Mapping | Needs.Paired, "clause 21(d)", CashPaymentLimit, "high", false, false),
            new ScrutinyRule("E2", "E", "Cash payments to one person in one day crossing the limit in aggregate", Needs.Mapping | Needs.Paired, "clause 21(d)", CashPaymentAggregated, "high", false, false),
            new ScrutinyRule("E3", "E", "Cash receipt of two lakh or more — s.269ST", Needs.Mapping | Needs.Paired, "clause 31(ba)–(bd)", CashReceiptLimit, "high", false, false),
            new ScrutinyRule("E4", "E", "A loan or deposit of twenty thousand or more accepted in cash — s.269SS", Needs.Mapping | Needs.Paired, "clause 31(a)/(b)", CashLoanTaken, "high", false, false),
            new ScrutinyRule("E5", "E", "A loan or deposit of twenty thousand or more repaid in cash — s.269T", Needs.Mapping | Needs.Paired, "clause 31(c)–(e)", CashLoanRepaid, "high", false, false),
            new ScrutinyRule("E6", "E", "Cash taken for a transfer of immovable property — s.269SS second limb", Needs.Mapping | Needs.Narration | Needs.Paired, "clause 31(a)", CashForImmovableProperty, "high", false, false),
            new ScrutinyRule("E7", "E", "A payment to a party on the SA 550 register — s.40A(2)(b)", Needs.Mapping | Needs.Register, "clause 23", RelatedPartyListed, "high", false, false),
            new ScrutinyRule("E8", "E", "A party transacting materially that is not on the SA 550 register", Needs.Mapping | Needs.Register, "clause 23 · CARO 3(xiii) · open point", RelatedPartyUnlisted, "medium", false, false),
            new ScrutinyRule("E9", "E", "Penalty, fine, late fee or compounding charge", Needs.Mapping | Needs.Narration, "clause 21(a)", PenaltyOrFine, "high", false, false),
            new ScrutinyRule("E10", "E", "Donation, CSR or political contribution", Needs.Mapping | Needs.Narration, "clause 21(a) · s.80G · CARO 3(xx)", DonationOrPolitical, "medium", false, false),
            new ScrutinyRule("E11", "E", "Capital expenditure debited to a revenue head", Needs.Mapping | Needs.Narration, "clause 21(a)", CapitalExpenditureInRevenue, "high", false, false),
            new ScrutinyRule("E12", "E", "Personal expenditure of a director, partner or proprietor", Needs.Mapping | Needs.Narration, "clause 21(a)", PrivateExpenditure, "medium", false, false),
            new ScrutinyRule("E13", "E", "Club, entertainment or hospitality expenditure", Needs.Mapping | Needs.Narration, "clause 21(a)", EntertainmentOrGifts, "low", false, false),
            new ScrutinyRule("E14", "E", "Advertisement in a political party's publication — s.37(2B)", Needs.Narration, "clause 21(a)", PoliticalAdvertisement, "medium", false, false),
            new ScrutinyRule("E15", "E", "Prior-period income or expenditure", Needs.Mapping | Needs.Narration, "clause 27(b)", PriorPeriodInYear, "medium", false, false),
            new ScrutinyRule("E16", "E", "Tax deductible at source, but no TDS leg in the voucher", Needs.Mapping | Needs.Paired, "clause 21(b) · clause 34(a)", TdsSectionThreshold, "high", false, false),
            new ScrutinyRule("E17", "E", "Tax deducted but not paid by the due date", Needs.Mapping | Needs.Dues, "clause 34(a)/(b) · clause 26", TdsChallanCheck, "high", false, false),
            new ScrutinyRule("E18", "E", "A s.43B head unpaid at the year end", Needs.Mapping, "clause 26", StatutoryDuesUnpaid, "high", false, false),
            new ScrutinyRule("E19", "E", "Interest on late payment of a statutory due", Needs.Mapping | Needs.Narration, "clause 21(a) · clause 26", InterestOnStatutory, "medium", false, false),
            new ScrutinyRule("E20", "E", "A hundi borrowing or repayment otherwise than by account-payee cheque — s.69D", Needs.Mapping | Needs.Narration, "clause 30", HundiDeemedIncome, "high", false, false),
            new ScrutinyRule("E21", "E", "An amount credited direct to a reserve that is in substance income", Needs.Mapping | Needs.Paired, "clause 16", DeductionThroughReserves, "high", false, false),
            new ScrutinyRule("E22", "E", "Amounts clustered just below a statutory limit", Needs.None, "clause 21(d) · clause 31 · SA 240", CashStructuring, "high", false, false),
            new ScrutinyRule("E23", "E", "Purchase or sale of land or building", Needs.Mapping, "clause 17 (prompt only)", SubstantialProperty, "low", false, false),
            new ScrutinyRule("E24", "E", "Expenditure to entities not registered under GST", Needs.Mapping | Needs.Gstin, "manifest · clause 44 (opt)", GstSupplierSplit, "low", true, false),
            new ScrutinyRule("E25", "E", "Bonus or commission to an employee in place of profit or dividend — s.36(1)(ii)", Needs.Mapping | Needs.Narration, "clause 20(a)", DisallowedBonus, "medium", false, false),
            new ScrutinyRule("E26", "E", "A payment to a non-resident with no tax deducted — s.40(a)(i)", Needs.Mapping | Needs.Narration | Needs.Paired, "clause 21(b)(i)", NonResidentWithoutTds, "high", false, false),
            new ScrutinyRule("E27", "E", "Cash payments over the limit that are exempt under Rule 6DD", Needs.Mapping | Needs.Narration, "clause 21(d)", CashExceptions, "low", false, false),
        };

        // Every one of the fifteen rows includes Caro: F14 has nothing else, and F5 pairs it only
        // with Register. F4 is the only row in the catalogue that combines four flags: Mapping,
        // Register, Paired and Caro. Register is used only here and in E7 and E8.
        FamilyF = new[]
        {
            new ScrutinyRule("F1", "F", "A loan, advance or guarantee to a related party or director", Needs.Mapping | Needs.Register | Needs.Caro, "CARO 3(iii) · 3(iv) · s.185/186", RelatedPartyBalances, "high", false, false),
            new ScrutinyRule("F2", "F", "A related-party loan with no stipulated terms", Needs.Mapping | Needs.Caro, "CARO 3(iii)(f)", LoansToRelatedParties, "medium", false, false),
            new ScrutinyRule("F3", "F", "A related-party loan with neither repayment nor interest in the year", Needs.Mapping | Needs.Caro, "CARO 3(iii)(c)/(d)", UnconvertedLoans, "high", false, false),
            new ScrutinyRule("F4", "F", "A non-cash transaction with a director — s.192", Needs.Mapping | Needs.Register | Needs.Paired | Needs.Caro, "CARO 3(xv)", NonCashRelatedPartyTransaction, "high", false, false),
            new ScrutinyRule("F5", "F", "Any transaction with a party on the SA 550 register", Needs.Register | Needs.Caro, "CARO 3(xiii) · s.188", RelatedPartyTransactions, "medium", false, false),
            new ScrutinyRule("F6", "F", "Amounts from members or the public that may be deposits — s.73–76", Needs.Mapping | Needs.Narration | Needs.Caro, "CARO 3(v)", UnschemedDeposits, "medium", false, false),
            new ScrutinyRule("F7", "F", "A month with no repayment on a borrowing that is being serviced", Needs.Mapping | Needs.Caro, "CARO 3(ix)(a)", InstalmentBorrowings, "high", false, false),
            new ScrutinyRule("F8", "F", "Short-term borrowings funding a long-term asset", Needs.Mapping | Needs.Paired | Needs.Caro, "CARO 3(ix)(d)", MisusedShortTerm, "high", false, false),
            new ScrutinyRule("F9", "F", "A term loan applied to something other than its purpose", Needs.Mapping | Needs.Caro, "CARO 3(ix)(c)", TermLoanDiversion, "high", false, false),
            new ScrutinyRule("F10", "F", "CSR spend against the s.135 obligation", Needs.Mapping | Needs.Caro, "CARO 3(xx)(a)/(b) · s.135", CsrUnspent, "medium", false, false),
            new ScrutinyRule("F11", "F", "Cash loss for the year", Needs.Mapping | Needs.Caro, "CARO 3(xvii)", CashLosses, "high", false, false),
            new ScrutinyRule("F12", "F", "Income surrendered or disclosed under the Income-tax Act", Needs.Mapping | Needs.Narration | Needs.Caro, "CARO 3(viii)", SearchDisclosures, "high", false, false),
            new ScrutinyRule("F13", "F", "Statutory dues, from the accrual side", Needs.Mapping | Needs.Dues | Needs.Caro, "CARO 3(vii)(a)", StatutoryAccruals, "medium", false, false),
            new ScrutinyRule("F14", "F", "The fraud enquiry list", Needs.Caro, "manifest · CARO 3(xi)(a) (enquiry only)", FraudEnquiryList, "low", false, false),
            new ScrutinyRule("F15", "F", "Managerial remuneration against the s.197 limit", Needs.Mapping | Needs.Caro, "s.197 · disclosure", OverMaximumRemuneration, "medium", false, false),
        };

        // Seven rows need no input: G1, G4, G5, G8, G12, G17 and G24. G3, G20, G21 and G22 need
        // Narration alone, and G9, G13, G14 and G18 need Mapping with Prior. The remaining ten
        // need Mapping only, which makes twenty-five in all.
        FamilyG = new[]
        {
            new ScrutinyRule("G1", "G", "Benford's Law — the first-digit distribution", Needs.None, "SA 520", FirstDigitAnomaly, "medium", false, false),
            new ScrutinyRule("G2", "G", "Round-sum concentration by ledger", Needs.Mapping, "SA 520", WeakRecordKeeping, "medium", false, false),
            new ScrutinyRule("G3", "G", "Duplicate entries", Needs.Narration, "exception", SameDayTwinEntries, "high", false, false),
            new ScrutinyRule("G4", "G", "Near-duplicates — the same amount and ledger a few days apart", Needs.None, "exception", NearDuplicateWeek, "medium", false, false),
            new ScrutinyRule("G5", "G", "The same amount repeated many times in one ledger", Needs.None, "exception", RepeatedAmount, "low", false, false),
            new ScrutinyRule("G6", "G", "Month-wise movement, and the March spike", Needs.Mapping, "SA 520 · cut-off", ShareCapitalRecurring, "high", false, false),
            new ScrutinyRule("G7", "G", "Last-week and first-week-of-next-year concentration", Needs.Mapping, "cut-off", ConduitLedger, "high", false, false),
            new ScrutinyRule("G8", "G", "Vouchers dated on a Sunday or a holiday", Needs.None, "exception", HolidayPostings, "low", false, false),
            new ScrutinyRule("G9", "G", "A dormant ledger that suddenly moves", Needs.Mapping | Needs.Prior, "exception", LedgerFirstSeenAfterMarch, "medium", false, false),
            new ScrutinyRule("G10", "G", "A ledger with one transaction all year", Needs.Mapping, "exception", LedgerPostedOnce, "low", false, false),
            new ScrutinyRule("G11", "G", "Material movement, nil closing balance", Needs.Mapping, "SA 240 · round-tripping", FlowThroughLedger, "high", false, false),
            new ScrutinyRule("G12", "G", "Equal and opposite entries to one party within a few days", Needs.None, "SA 240", OffsettingEntries, "medium", false, false),
            new ScrutinyRule("G13", "G", "Head-level year-on-year drift", Needs.Mapping | Needs.Prior, "SA 520 · variance", YoyGrossClosingDrift, "medium", false, false),
            new ScrutinyRule("G14", "G", "Expense as a percentage of revenue, against last year", Needs.Mapping | Needs.Prior, "SA 520", RevenueMix, "medium", false, false),
            new ScrutinyRule("G15", "G", "Month-wise gross margin volatility", Needs.Mapping, "SA 520", MonthlyMarginMove, "medium", false, false),
            new ScrutinyRule("G16", "G", "Concentration — the top parties as a share of purchases and sales", Needs.Mapping, "SA 520 · CARO 3(iii)", TopParties, "medium", false, false),
            new ScrutinyRule("G17", "G", "Every entry above performance materiality", Needs.None, "SA 330", MaterialTxns, "low", false, false),
            new ScrutinyRule("G18", "G", "A ledger created during the year with material movement", Needs.Mapping | Needs.Prior, "exception", NewLedger, "medium", false, false),
            new ScrutinyRule("G19", "G", "An entry far larger than the ledger's own median", Needs.Mapping, "exception", ItemwiseMean, "medium", false, false),
            new ScrutinyRule("G20", "G", "Narration keyword sweep", Needs.Narration, "exception", Keywords, "medium", false, false),
            new ScrutinyRule("G21", "G", "Blank narration, by value and as a share of the book", Needs.Narration, "s.128 · SA 230", NoExplanation, "medium", false, false),
            new ScrutinyRule("G22", "G", "One narration repeated across unrelated vouchers", Needs.Narration, "exception", NarrationReuse, "medium", false, false),
            new ScrutinyRule("G23", "G", "An entry exactly equal to the ledger's opening or closing balance", Needs.Mapping, "SA 240", BalancingFigure, "medium", false, false),
            new ScrutinyRule("G24", "G", "Days with no entries at all", Needs.None, "manifest", Frequency, "low", false, false),
            new ScrutinyRule("G25", "G", "A recurring expense that does not recur", Needs.Mapping, "SA 520 · cut-off", RecurringCharges, "medium", false, false),
        };

        // H1 and H5 need no input, H3 needs Trail and the other three need Mapping. Every row here
        // is rated high except H1, which is medium.
        FamilyH = new[]
        {
            new ScrutinyRule("H1", "H", "Every entry dated the last day of the year", Needs.None, "cut-off", YearEnd, "medium", false, false),
            new ScrutinyRule("H2", "H", "Revenue in the last five days reversed in the first fortnight of the next year", Needs.Mapping, "cut-off · SA 240", Backdated, "high", false, false),
            new ScrutinyRule("H3", "H", "Purchases dated before the year end but created after it", Needs.Trail, "cut-off", BackdatedPurchases, "high", false, false),
            new ScrutinyRule("H4", "H", "Round-sum provisions created on the last day", Needs.Mapping, "AS 29 · clause 26", Forensic, "high", false, false),
            new ScrutinyRule("H5", "H", "Year-end journals as a share of all journals", Needs.None, "SA 240", Closing, "high", false, false),
            new ScrutinyRule("H6", "H", "The last month's expenses against the monthly average", Needs.Mapping, "cut-off", Spike, "high", false, false),
        };

        // All five rows need Mapping, are rated low and pass true as the eighth argument. I3 adds
        // Dues, and I4 and I5 add Narration.
        FamilyI = new[]
        {
            new ScrutinyRule("I1", "I", "Output tax as a ratio of taxable turnover, by month", Needs.Mapping, "clause 44 · GST", I1OutputTaxRatio, "low", true, false),
            new ScrutinyRule("I2", "I", "Input credit movement against purchase movement", Needs.Mapping, "GST", I2InputCredit, "low", true, false),
            new ScrutinyRule("I3", "I", "GST paid in cash against credit utilised", Needs.Mapping | Needs.Dues, "GST", I3ChallansAgainstBook, "low", true, false),
            new ScrutinyRule("I4", "I", "Reverse-charge entries", Needs.Mapping | Needs.Narration, "GST", I4ReverseCharge, "low", true, false),
            new ScrutinyRule("I5", "I", "Blocked credits under s.17(5)", Needs.Mapping | Needs.Narration, "GST", I5BlockedCredits, "low", true, false),
        };

        // Lists identifiers that have no row in any family array. A8 is the only one, which is why
        // FamilyA runs from A7 straight to A9. This constructor does not check Retired against
        // All, so keeping a retired identifier out of the rows depends on whoever edits them.
        Retired = new[] { "A8" };

        // Concatenates the arrays in letter order and copies the result into a new array with
        // ToArray, so All is not re-enumerated on each read. It holds 156 entries, since
        // 15+13+18+32+27+15+25+6+5 = 156. Duplicate identifiers across families would not be
        // rejected here; the rows shown carry none, because each family uses its own letter.
        All = FamilyA.Concat(FamilyB).Concat(FamilyC).Concat(FamilyD).Concat(FamilyE)
                     .Concat(FamilyF).Concat(FamilyG).Concat(FamilyH).Concat(FamilyI).ToArray();

        // The captions and remarks are plain strings. Their order matches the concatenation order
        // above, so walking Families and filtering All by key gives the rules of each family in
        // turn.
        Families = new[]
        {
            ("A", "Integrity and completeness",    "Does this file represent the book the statements were drawn from?"),
            ("B", "Audit trail — Rule 11(g)",       "Who made each entry, and when."),
            ("C", "Journal-entry testing — SA 240.32(a)(i)", "The family the module exists for."),
            ("D", "Head-aware posting anomalies",   "What the Schedule III mapping makes visible."),
            ("E", "Income-tax statutory limits",    "Form 3CD / Form No. 26."),
            ("F", "Companies Act 2013 and CARO 2020", "For a company audit."),
            ("G", "Analytical and statistical — SA 520", "The shape of the book."),
            ("H", "Cut-off and period end",         "What fell either side of the close."),
            ("I", "Goods and services tax",         "Where the GST heads are mapped."),
        };
    }
}
