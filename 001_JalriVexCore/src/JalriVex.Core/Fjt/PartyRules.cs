/*
 * Runs the party tests as a catalogue of PartyRule objects in five arrays, which All joins in the
 * order A, M, G, D, B, with Families captioning each letter. Each rule pairs an id, a family
 * letter, a title, the PNeeds flags it depends on, its reasoning text, a body over a PartyContext
 * and a PartySink, a severity word and a flag. Bodies read master rows through c.Of, per-party
 * totals through c.Parties, the book through c.Book and c.Items, and precomputed duplicate results
 * through c.Dup. They report through s.Raise, s.Note and s.Block. Rules keep no state between
 * runs: each body rebuilds its lookups from the context every time, so the rules can run in any
 * order.
 */
using JalriVex.Core.Scrutiny;

namespace JalriVex.Core.Fjt;

/// <summary>
/// The party tests, in five families. Every rule here is written from records the client
/// kept for its own purposes: the masters, the party ledgers and the book. No rule
/// concludes — each returns its own reasons.
///
/// A rule states its own prerequisite, so one whose inputs are absent returns nothing
/// rather than crashing.
/// </summary>
public static class PartyRules
{
    /// <summary>
    /// Formats with "N2", so thousands grouping and two decimals come from the current culture;
    /// 45600 becomes "₹45,600.00" where commas group thousands.
    /// </summary>
    private static string Money(double v) => "₹" + v.ToString("N2");

    // --- population helpers ---

    /// <summary>Masters of the two trading parties, which is what almost every test reads.</summary>
    private static List<MasterRow> Trading(PartyContext c) =>
        c.Of("vendor").Concat(c.Of("customer")).ToList();

    /// <summary>Every master record, of every kind.</summary>
    private static List<MasterRow> Everyone(PartyContext c) =>
        MasterKind.All.SelectMany(c.Of).ToList();

    /// <summary>Where a master record was read from, in words an auditor can go to.</summary>
    private static string Where(MasterRow r) => $"{MasterKind.Title(r.Kind)}, row {r.Line}";

    /// <summary>
    /// The groups in which one key value is carried by more than one different master
    /// row. The same row met twice is not counted twice.
    /// </summary>
    private static IEnumerable<(string Value, List<MasterRow> Rows)> Sharing(
        IEnumerable<MasterRow> rows, Func<MasterRow, string> field) =>
        from r in rows
        let value = field(r)
        where value.Length > 0
        group (value, r) by value into g
        where g.Select(x => $"{x.r.Kind}|{x.r.Line}").Distinct().Count() > 1
        select (g.Key, g.Select(x => x.r).ToList());

    /// <summary>
    /// Shared body of G1, G2 and G3. It indexes employees by the normalised field value, then looks
    /// up each vendor and customer row under the same value and raises one finding per trading row
    /// that matches. Amount is the matched party's settled total, or 0 when the row's key has no
    /// party.
    /// </summary>
    private static void CrossMatch(PartyContext c, PartySink s, Func<MasterRow, string> field,
                                  string what, string how)
    {
        // An empty employee master leaves nothing to compare against, so the rule ends with no
        // finding and no note.
        var people = c.Of("employee");
        if (people.Count == 0) return;
        var employees = new Dictionary<string, MasterRow>(StringComparer.Ordinal);
        foreach (var e in people)
        {
            var v = field(e);
            // TryAdd keeps the first employee carrying a value. A second employee with the same
            // value is never named in a finding.
            if (!string.IsNullOrEmpty(v)) employees.TryAdd(v, e);
        }
        // Every employee may carry a blank value for this field, for example no telephone numbers
        // at all. The trading rows are then not scanned.
        if (employees.Count == 0) return;
        foreach (var r in Trading(c))
        {
            var v = field(r);
            // Trading rows whose value is empty are skipped, so two blanks never count as a match.
            if (v.Length == 0 || !employees.TryGetValue(v, out var e)) continue;
            // The party can be absent from c.Parties. The settled sentence is then left out and
            // Amount falls back to 0.
            var p = c.Parties.GetValueOrDefault(r.Key);
            // Only the bank-account call adds the IFSC remark. It is true when both IFSCs are
            // non-empty after PartyIds.Ifsc and differ, which turns the sentence's closing full
            // stop into the re-keyed-branch remark.
            var sameIfsc = what == "bank account"
                           && PartyIds.Ifsc(r.Ifsc).Length > 0 && PartyIds.Ifsc(e.Ifsc).Length > 0
                           && PartyIds.Ifsc(r.Ifsc) != PartyIds.Ifsc(e.Ifsc);
            // Where lists the trading row's location first and the employee's second, so a reader
            // can open both records.
            s.Raise($"The {what} on {MasterKind.Noun(r.Kind)} “{r.Name}” is also employee " +
                    $"“{e.Label}”'s — {how}" +
                    (sameIfsc ? ", and the IFSC codes differ, which is what a re-keyed branch code looks like." : ".") +
                    (p != null && p.Settled > 0 ? $" {Money(p.Settled)} was settled to it in the year." : ""),
                null, r.Name, r.Kind, e.Label,
                Where: [Where(r), Where(e)], Amount: p?.Settled ?? 0);
        }
    }

    /// <summary>
    /// Shows only the last four characters after an ellipsis, so "123456789012" prints as "…9012".
    /// An account of four characters or fewer is printed whole.
    /// </summary>
    private static string Tail(string account) =>
        account.Length > 4 ? "…" + account[^4..] : account;

    /// <summary>
    /// Any side other than exactly "booking" reads as "settlements".
    /// </summary>
    private static string SideWord(string side) => side == "booking" ? "bookings" : "settlements";

    // ====================================================== Family A

    private static readonly PartyRule[] FamilyA =
    [
        new("A1", "A", "No master was supplied", PNeeds.None,
            "Nothing in this module can run over a book alone: every test is a master " +
            "record put against what the book did with it.",
            (c, s) =>
            {
                // Blocks only when all three masters are absent. A single employee master is
                // enough to stop the block, though most later rules then find nothing.
                if (c.HasVendors || c.HasCustomers || c.HasEmployees) return;
                s.Block("No vendor, customer or employee master was read, so there is " +
                        "nothing to put against the book. Nothing in this run was tested.");
            }, "high", true),

        new("A2", "A", "The masters name almost nothing in the book", PNeeds.Book,
            "A duplicate search over a quarter of the payables is not a search over the " +
            "payables, and a working paper that does not say so reads as though it were.",
            (c, s) =>
            {
                // With only an employee master there are no party postings to cover, so the
                // coverage note is not written.
                if (!c.HasVendors && !c.HasCustomers) return;
                var pct = c.Coverage;
                // Named postings are c.Items and the total adds c.Unidentified. With 300 items and
                // 900 unidentified, the note reads "300 of the 1,200", and the same pattern
                // applies to the amounts.
                s.Note($"The masters named {c.Items.Count:N0} of the {c.Items.Count + c.Unidentified:N0} " +
                       $"party postings in the book — {pct:0.#}% of them, {Money(c.Items.Sum(i => i.Amount))} " +
                       $"of {Money(c.Items.Sum(i => i.Amount) + c.UnidentifiedValue)}.");
                // The cases are exclusive. Zero matched with some unmatched blocks the run. A
                // share above 0 and below 50 raises a finding. At 50% or more only the note above
                // stands. When the book has no party postings at all, neither branch fires.
                if (c.Items.Count == 0 && c.Unidentified > 0)
                    s.Block("Not one of the " + $"{c.Unidentified:N0} party postings in the book could be matched " +
                            "to a master record. These are not the masters of this book, or the names in " +
                            "them are written differently from the ledger names. Nothing drawn from putting " +
                            "the two together would mean anything.");
                else if (pct > 0 && pct < 50)
                    s.Raise("The masters named only " + $"{pct:0.#}% of the book's party postings. Every test in families D and B " +
                            "ran over that share and over no more of it — the rest of the payables and " +
                            "receivables was not examined by this tool.", Amount: c.UnidentifiedValue, Confidence: "high");
            }, "high", true),

        new("A3", "A", "A party ledger in the book that no master names", PNeeds.Book,
            "A ledger the client transacts through and keeps no master record for is a " +
            "party nobody approved, and it is where a fictitious supplier sits.",
            (c, s) =>
            {
                // Without a vendor or customer master every ledger would be unknown, so the rule
                // would flag every trade ledger in the book.
                if (!c.HasVendors && !c.HasCustomers) return;
                // Every ledger any party is linked to, compared case-insensitively, so "ABC
                // Traders" and "abc traders" count as one known ledger.
                var known = c.Parties.Values.SelectMany(p => p.Ledgers)
                             .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Keeps non-zero rows on unknown ledgers and groups them case-insensitively, with
                // absolute value and count per ledger. It retains only ledgers that c.Led finds
                // mapped and whose Line mentions Trade, Creditor or Debtor, largest first. With no
                // book loaded the sequence is empty.
                foreach (var g in (c.Book?.Rows ?? [])
                                   .Where(r => r.Amount != 0 && !known.Contains(r.Ledger))
                                   .GroupBy(r => r.Ledger, StringComparer.OrdinalIgnoreCase)
                                   .Select(g => (g.Key, Abs: g.Sum(r => r.Abs), Count: g.Count()))
                                   .Where(g => { var led = c.Led(g.Key); return led != null && led.Mapped
                                                && (led.Line.Contains("Trade", StringComparison.OrdinalIgnoreCase)
                                                    || led.Line.Contains("Creditor", StringComparison.OrdinalIgnoreCase)
                                                    || led.Line.Contains("Debtor", StringComparison.OrdinalIgnoreCase)); })
                                   .OrderByDescending(g => g.Abs))
                    s.Raise($"“{g.Key}” is grouped as a trade party account and carries {g.Count:N0} " +
                            $"posting(s) totalling {Money(g.Abs)}, but no master record names it.",
                        null, g.Key, "", "", g.Abs);
            }, "medium", false),

        new("A4", "A", "A master record that never traded in the year", PNeeds.Vendors | PNeeds.Book,
            "A master is an approved counterparty. One that has sat unused for a whole " +
            "year is a standing means of paying somebody with no fresh approval, and it " +
            "is the record a dormant-vendor scheme reactivates.",
            (c, s) =>
            {
                // Every party without a single posting is raised, of whatever kind, in name order.
                // Where lists each master record behind it.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count == 0)
                                    .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase))
                    s.Raise($"{MasterKind.Noun(p.Kind)} “{p.Label}” is on the master and " +
                            "carries no posting anywhere in the year.",
                        p, "", Where: p.Records.Select(Where),
                        Confidence: "low");
            }, "low", false),

        new("A5", "A", "A master record with nothing to identify it by", PNeeds.None,
            "A record with no code, no PAN, no GSTIN and no bank account cannot be told " +
            "from another record of the same name, cannot be paid without somebody " +
            "typing the details afresh, and cannot be tested by anything else in " +
            "this catalogue.",
            (c, s) =>
            {
                // A record is flagged only when all four identifiers are absent together. A code
                // alone, a real-looking PAN, any GSTIN characters or an account number each clear
                // it.
                foreach (var r in Trading(c).Where(r => r.Code.Length == 0 && !PartyIds.PanLooksReal(r.Pan)
                                                        && PartyIds.Alnum(r.Gstin).Length == 0 && PartyIds.Account(r.Account).Length == 0))
                    s.Raise($"“{r.Name}” carries no code, PAN, GSTIN or bank account.",
                        null, r.Name, r.Kind, Where: [Where(r)],
                        Confidence: "low");
            }, "low", false),

        new("A6", "A", "One code against two different parties", PNeeds.None,
            "A code is what the ledger, the purchase order and the payment file all " +
            "refer to. Two records under one code means one of those three is reaching " +
            "the wrong party.",
            (c, s) =>
            {
                // Codes are trimmed and upper-cased before grouping, so " ab12" and "AB12" share a
                // group. Blank codes never form a group.
                foreach (var (code, rows) in Sharing(Trading(c), r => r.Code.Trim().ToUpperInvariant()))
                {
                    // Counts distinct simplified names. Rows whose names differ only in what
                    // Similar.Name removes count as one name and are not raised.
                    var names = rows.Select(r => Similar.Name(r.Name)).Distinct().Count();
                    // Sharing yields only groups with at least two distinct rows, so rows[1]
                    // always exists here.
                    if (names >= 2)
                        s.Raise($"Code “{code}” is held by {rows.Count} records under {names} " +
                                "different names.",
                            null, rows[0].Name, rows[0].Kind, rows[1].Name,
                            Where: rows.Select(r => $"{r.Label} — {Where(r)}"), Confidence: "high");
                }
            }, "high", false),

        new("A7", "A", "A party's postings do not agree with its closing balance", PNeeds.Book | PNeeds.Mapping,
            "The trial balance is what the statements were drawn from. Where a party's " +
            "own ledger does not move by the difference between its two balances, " +
            "either the export is partial or something reached the ledger outside the " +
            "book that was given.",
            (c, s) =>
            {
                // Checks each ledger of each party that posted in the year. A party linked to two
                // ledgers is tested once per ledger.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count > 0))
                    foreach (var name in p.Ledgers)
                    {
                        var led = c.Led(name);
                        // Ledgers that c.Led cannot find, or that are not mapped to the trial
                        // balance, have no closing balance to compare and are passed over.
                        if (led == null || !led.Mapped) continue;
                        // Sums the signed amounts of every book row on this ledger name, matched
                        // case-insensitively.
                        var moved = (c.Book?.Rows ?? []).Where(r => string.Equals(r.Ledger, name, StringComparison.OrdinalIgnoreCase))
                                        .Sum(r => r.Amount);
                        // The trial-balance movement is the signed closing less the prior-year
                        // closing. A missing prior year is treated as 0 here, but the next line
                        // skips that case.
                        var expected = led.Signed - (led.Py ?? 0);
                        // Differences up to ₹1 are ignored. With closing 150,000 and prior
                        // 100,000, expected is 50,000: a book movement of 49,999.50 passes, while
                        // 48,000 raises a 2,000 difference.
                        if (led.Py == null || Math.Abs(moved - expected) <= 1) continue;
                        s.Raise($"“{name}” moved {Money(moved)} in the book, and the trial " +
                                $"balance has it moving {Money(expected)} — a difference of {Money(moved - expected)}.",
                            p, Amount: Math.Abs(moved - expected),
                            Where: [
                                $"Opening (prior-year closing): {Money(led.Py ?? 0)}",
                                $"Closing per trial balance: {Money(led.Signed)}",
                                $"Movement in the daybook: {Money(moved)}",
                            ]);
                    }
            }, "high", false),
    ];

    // ====================================================== Family M

    private static readonly PartyRule[] FamilyM =
    [
        new("M1", "M", "A PAN that is not a PAN", PNeeds.Pans,
            "An invented PAN is invented by somebody. Structure and the holder-type " +
            "character are as far as arithmetic honestly goes — the tenth character's " +
            "algorithm has never been published — and it is still enough to catch a " +
            "number nobody was issued.",
            (c, s) =>
            {
                // Covers every master kind, employees included. A PAN that is blank after trimming
                // is skipped here, because M2 deals with absence.
                foreach (var r in Everyone(c).Where(r => r.Pan.Trim().Length > 0))
                {
                    // CheckPan returns a pass flag and the reason text that goes into the finding.
                    var (ok, why) = PartyIds.CheckPan(r.Pan);
                    if (!ok) s.Raise($"“{r.Pan}” on {MasterKind.Noun(r.Kind)} “{r.Name}” is not a " +
                                     $"PAN — {why}.", null, r.Name, r.Kind,
                        Where: [Where(r)]);
                }
            }, "high", false),

        new("M2", "M", "No PAN on a party transacted with above the threshold",
            PNeeds.Book | PNeeds.Materiality,
            "s.206AA: where the deductee has no PAN, tax is deducted at the higher of " +
            "the specified rate or 20%, and the shortfall is the deductor's own " +
            "liability.",
            (c, s) =>
            {
                // A threshold of zero or below switches the rule off altogether rather than
                // flagging every party.
                var thr = c.T.NoPan;
                if (thr <= 0) return;
                // The comparison is inclusive, so turnover exactly at the threshold is raised. A
                // PAN that fails PanLooksReal counts as no PAN, and the largest parties come
                // first.
                foreach (var p in c.Parties.Values.Where(p => p.Turnover >= thr && !PartyIds.PanLooksReal(p.Pan))
                                    .OrderByDescending(p => p.Turnover))
                    s.Raise($"{MasterKind.Noun(p.Kind)} “{p.Label}” was transacted with for " +
                            $"{Money(p.Turnover)} and has no PAN on record.",
                        p, Amount: p.Turnover, Where: p.Records.Select(Where));
            }, "high", false),

        new("M3", "M", "A GSTIN that does not check out", PNeeds.None,
            "State code, embedded PAN, the fixed fourteenth character and the " +
            "published checksum. A GSTIN that fails any of them was not issued.",
            (c, s) =>
            {
                // Every kind of master is checked, and GSTINs that are blank after trimming are
                // skipped.
                foreach (var r in Everyone(c).Where(r => r.Gstin.Trim().Length > 0))
                {
                    // The second argument is passed as null, as it is wherever CheckGstin is
                    // called in these rules.
                    var (ok, why) = PartyIds.CheckGstin(r.Gstin, null);
                    if (!ok) s.Raise($"“{r.Gstin}” on {MasterKind.Noun(r.Kind)} “{r.Name}” — {why}.",
                        null, r.Name, r.Kind, Where: [Where(r)]);
                }
            }, "high", false),

        new("M4", "M", "The GSTIN was issued against a different PAN", PNeeds.Pans,
            "Characters 3 to 12 of a GSTIN are the holder's PAN. Where they are not " +
            "the party's own PAN, that GSTIN was not issued to that party — whatever " +
            "the master says, and however well-formed both numbers are.",
            (c, s) =>
            {
                foreach (var r in Everyone(c))
                {
                    // The PAN carried inside the GSTIN is compared with the record's own
                    // normalised PAN.
                    var inside = PartyIds.PanInside(r.Gstin);
                    var own = PartyIds.Pan(r.Pan);
                    // Raises only when the GSTIN yields a PAN, the record's own PAN is ten
                    // characters long and the two differ. A blank or short own PAN is left to M1
                    // and M2.
                    if (inside.Length != 0 && own.Length == 10 && inside != own)
                        s.Raise($"{MasterKind.Noun(r.Kind)} “{r.Name}” has PAN {own} on record, and its " +
                                $"GSTIN {PartyIds.Alnum(r.Gstin)} carries PAN {inside}.",
                            null, r.Name, r.Kind, inside, Where: [Where(r)]);
                }
            }, "high", false),

        new("M5", "M", "One PAN across several master records", PNeeds.Pans,
            "One PAN is one person. Several records under it is either one supplier " +
            "maintained several times — in which case the limits, the ageing and the " +
            "balance confirmation are all computed on a fraction of the exposure — or " +
            "the number was copied from one record into another.",
            (c, s) =>
            {
                // Only real-looking PANs are keyed. Anything else maps to the empty string, which
                // Sharing drops, so placeholder PANs never group records together.
                foreach (var (pan, rows) in Sharing(Everyone(c), r => PartyIds.PanLooksReal(r.Pan) ? PartyIds.Pan(r.Pan) : ""))
                    s.Raise($"PAN {pan} is on {rows.Count} master records: " +
                            string.Join("; ", rows.Select(r => $"“{r.Name}”")) + ".",
                        null, rows[0].Name, rows[0].Kind, rows[1].Name,
                        Where: rows.Select(r => $"{r.Label} — {Where(r)}"));
            }, "high", false),

        new("M6", "M", "One GSTIN across several master records", PNeeds.None,
            "A GSTIN is one registration in one state. Two records under it are one " +
            "party maintained twice, and input credit claimed against both is claimed " +
            "twice.",
            (c, s) =>
            {
                // Only GSTINs that pass CheckGstin are grouped, on their alphanumeric form, so a
                // malformed number reported by M3 is not reported again here.
                foreach (var (g, rows) in Sharing(Everyone(c), r => PartyIds.CheckGstin(r.Gstin, null).Valid ? PartyIds.Alnum(r.Gstin) : ""))
                    s.Raise($"GSTIN {g} is on {rows.Count} master records: " +
                            string.Join("; ", rows.Select(r => $"“{r.Name}”")) + ".",
                        null, rows[0].Name, rows[0].Kind, rows[1].Name,
                        Where: rows.Select(r => $"{r.Label} — {Where(r)}"));
            }, "high", false),

        new("M7", "M", "A PAN whose holder type contradicts the name", PNeeds.Pans,
            "The fourth character of a PAN states what the holder is. A record called " +
            "“… Private Limited” whose PAN says individual is one of the two written " +
            "down wrong, and the PAN is what the return will be filed against.",
            (c, s) =>
            {
                // The order decides the outcome, because the first keyword found in the name
                // settles the check. "private limited" is listed before "limited" and " ltd", and
                // every company keyword allows only holder type C.
                var shapes = new[]
                {
                    ("private limited", new[] { 'C' }), ("pvt ltd", new[] { 'C' }),
                    ("limited", new[] { 'C' }), (" ltd", new[] { 'C' }),
                    ("llp", new[] { 'F' }), ("trust", new[] { 'T' }),
                    ("foundation", new[] { 'T' }), ("huf", new[] { 'H' }),
                };
                foreach (var r in Everyone(c))
                {
                    // Only PANs that pass CheckPan are read for the holder type, so an invalid PAN
                    // produces no finding here.
                    var pan = PartyIds.Pan(r.Pan);
                    if (!PartyIds.CheckPan(pan).Valid) continue;
                    // Padding with spaces lets " ltd" match a name that begins or ends with "ltd",
                    // while still requiring a space before it. "Acme Ltd" becomes " acme ltd ".
                    var name = " " + r.Name.ToLowerInvariant() + " ";
                    // At most one finding per record. Once a keyword is found the loop stops,
                    // whether the holder character agreed with it or a finding was raised.
                    foreach (var (kw, ok) in shapes)
                    {
                        if (!name.Contains(kw, StringComparison.Ordinal)) continue;
                        // The fourth character of the PAN (index 3) is the holder type. When it is
                        // one the keyword allows, the record passes silently.
                        if (ok.Contains(pan[3])) break;
                        // The noun comes from the first allowed character. The PAN's own holder
                        // word comes from PartyIds.Holders, and "something else" is used when the
                        // character has no entry there.
                        s.Raise($"“{r.Name}” reads as a {(ok[0] == 'C' ? "company" : ok[0] == 'F' ? "firm or LLP" : ok[0] == 'T' ? "trust" : "HUF")}, " +
                                $"and its PAN {pan} says {PartyIds.Holders.GetValueOrDefault(pan[3], "something else").ToLowerInvariant()}.",
                            null, r.Name, r.Kind, Where: [Where(r)]);
                        break;
                    }
                }
            }, "medium", false),

        new("M8", "M", "Postings to a record the client has blocked", PNeeds.Book,
            "A blocked or inactive master is an instruction not to transact. An entry " +
            "against one is either the block being worked around or the block being " +
            "ignored.",
            (c, s) =>
            {
                // Each word is matched as a case-insensitive substring of the status, so "Blocked"
                // and "Suspended by finance" both qualify.
                string[] blocked = ["block", "inactive", "closed", "suspend", "delete", "do not use", "dnu"];
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count > 0))
                {
                    // The first record of the party whose status matches is quoted. A party with
                    // several records is flagged if any one of them is marked.
                    var r = p.Records.FirstOrDefault(r => blocked.Any(b => r.Status.Contains(b, StringComparison.OrdinalIgnoreCase)));
                    if (r == null) continue;
                    // Where is capped at the first 20 postings by date, however many the party
                    // carries.
                    s.Raise($"“{p.Label}” is marked “{r.Status}” on the master and carries " +
                            $"{p.Items.Count:N0} posting(s) totalling {Money(p.Turnover)} in the year.",
                        p, Amount: p.Turnover, Where: p.ByDate.Take(20).Select(i => i.Describe));
                }
            }, "high", false),

        new("M9", "M", "A master record opened during the year", PNeeds.Created,
            "Not a finding on its own — it is the population the rest of this catalogue " +
            "is most worth reading over, because a record approved before the year " +
            "began has had a year of transactions to be wrong in front of somebody.",
            (c, s) =>
            {
                // Both ends of the financial year are inclusive. Records with no creation date are
                // left out.
                var opened = Trading(c).Where(r => r.CreatedOn is { } d && d >= c.FyStart && d <= c.FyEnd).ToList();
                if (opened.Count == 0) return;
                // The count note comes first, then one low-confidence finding per record, oldest
                // opening date first.
                s.Note($"{opened.Count:N0} master record(s) were opened during the year.");
                foreach (var r in opened.OrderBy(r => r.CreatedOn))
                {
                    // The record may have no aggregated party. The null-conditional comparison is
                    // then false and the amount is 0.
                    var p = c.Parties.GetValueOrDefault(r.Key);
                    s.Raise($"{MasterKind.Title(r.Kind)} record “{r.Name}” was opened on {r.CreatedOn:dd MMM yyyy}" +
                            (p?.Items.Count > 0 ? $" and transacted for {Money(p.Turnover)}." : "."),
                        null, r.Name, r.Kind, Created: r.CreatedOn, Amount: p?.Turnover ?? 0,
                        Where: [Where(r)], Confidence: "low");
                }
            }, "low", false),

        new("M10", "M", "No bank account for a party settled through the book",
            PNeeds.Book | PNeeds.Accounts,
            "Where the master carries bank details for everybody else, a party settled " +
            "without them is a party somebody paid by typing an account number in by hand.",
            (c, s) =>
            {
                // All over an empty record list is true, so a settled party with no master record
                // at all would also qualify. Largest settled total first.
                foreach (var p in c.Parties.Values.Where(p => p.Settled > 0 && p.Records.All(r => PartyIds.Account(r.Account).Length == 0))
                                    .OrderByDescending(p => p.Settled))
                    s.Raise($"“{p.Label}” was settled for {Money(p.Settled)} across " +
                            $"{p.Settlements.Count():N0} posting(s) and has no bank account on the master.",
                        p, Amount: p.Settled, Where: p.Records.Select(Where));
            }, "medium", false),

        new("M11", "M", "Micro and small enterprise dues outstanding beyond the statutory period",
            PNeeds.Book,
            "s.15 of the MSMED Act 2006: payment falls due within the agreed period, and in any " +
            "event within 45 days. Beyond it interest runs at three times the bank rate whether " +
            "or not the supplier asks — and both Schedule III and clause 22 of Form 3CD require it " +
            "disclosed.",
            (c, s) =>
            {
                // A party counts as micro or small when any of its records carries a non-blank
                // Msme value. No declared enterprise ends the rule quietly.
                var msme = c.Parties.Values.Where(p => p.Records.Any(r => r.Msme.Trim().Length > 0)).ToList();
                if (msme.Count == 0) return;
                foreach (var p in msme)
                {
                    // Year billing less year settlement, so booked 100,000 and settled 60,000
                    // leaves 40,000. A nil or negative result is not raised.
                    var outstanding = p.Booked - p.Settled;
                    if (outstanding <= 0) continue;
                    // A party with no billing in the year has no date to measure from and is
                    // skipped.
                    var last = p.Bookings.Any() ? p.Bookings.Max(i => i.Date) : (DateTime?)null;
                    if (last == null) continue;
                    // Whole days from the last billing to the year end. A last bill on 1 Feb
                    // against a 31 Mar year end gives 58 days in a non-leap year.
                    var idle = (c.FyEnd - last.Value).Days;
                    // The limit itself passes. With MsmeDays at 45, 45 idle days is not raised and
                    // 46 is.
                    if (idle <= c.T.MsmeDays) continue;
                    s.Raise($"“{p.Label}” is declared a micro or small enterprise, {Money(outstanding)} of " +
                            $"its billing was unsettled at the year end, and its last billing was {idle} days " +
                            $"before it.",
                        p, Amount: outstanding, Created: last, Where: new[]
                        {
                            $"Billed in the year: {Money(p.Booked)}",
                            $"Settled in the year: {Money(p.Settled)}",
                            $"Last billing: {last:dd MMM yyyy}",
                        });
                }
            }, "high", false),
    ];

    // ====================================================== Family G

    private static readonly PartyRule[] FamilyG =
    [
        new("G1", "G", "A party's bank account is also an employee's",
            PNeeds.Employees | PNeeds.Accounts,
            "The strongest single test in this module. A supplier paid into a salary " +
            "account is a supplier whose money reaches somebody on the payroll — and " +
            "is still capable of being a reimbursement account opened deliberately, " +
            "which is why this is an enquiry.",
            (c, s) => CrossMatch(c, s, r => PartyIds.Account(r.Account), "bank account",
                "the account number matches"), "high", false),

        new("G2", "G", "A party's PAN is also an employee's",
            PNeeds.Employees | PNeeds.Pans,
            "One PAN is one person. A vendor and an employee under one PAN are one " +
            "person on both sides of the payroll.",
            (c, s) => CrossMatch(c, s, r => PartyIds.PanLooksReal(r.Pan) ? PartyIds.Pan(r.Pan) : "",
                "PAN", "the PAN matches"), "high", false),

        new("G3", "G", "A party's telephone or e-mail is also an employee's",
            PNeeds.Employees,
            "The contact details on a master are how the party is reached to confirm a " +
            "balance. Where they reach somebody on the payroll, the confirmation " +
            "confirms nothing.",
            (c, s) =>
            {
                // The two matches run independently, so a party sharing both a number and an
                // address with one employee gets two findings.
                CrossMatch(c, s, r => PartyIds.Phone(r.Phone), "telephone number", "the number matches");
                CrossMatch(c, s, r => PartyIds.Email(r.Email), "e-mail address", "the address matches");
            }, "high", false),

        new("G4", "G", "A party's name is close to an employee's", PNeeds.Employees,
            "A supplier trading under a name a letter away from someone on the payroll.",
            (c, s) =>
            {
                var people = c.Of("employee");
                if (people.Count == 0) return;
                // Indexes employees by name words so that each trading name is scored only against
                // employees sharing a word with it. The values read back are positions in people,
                // and 200 is the argument as given.
                var blocks = Similar.Block(people, e => e.Name, 200);
                foreach (var r in Trading(c))
                {
                    // Reset for each trading row. An employee reached through several shared words
                    // is scored and reported once for that row.
                    var seen = new HashSet<int>();
                    // Words come from the simplified name and are de-duplicated, so a repeated
                    // word looks up its bucket once.
                    foreach (var w in Similar.Name(r.Name).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct())
                        foreach (var i in blocks.GetValueOrDefault(w) ?? [])
                        {
                            if (!seen.Add(i)) continue;
                            var score = Similar.Names(r.Name, people[i].Name);
                            // Pairs scoring below the configured name threshold are dropped. The
                            // threshold is inclusive, so a score equal to it is raised.
                            if (score < c.T.NameSimilarity) continue;
                            s.Raise($"{MasterKind.Noun(r.Kind)} “{r.Name}” and employee " +
                                    $"“{people[i].Label}” score {score:0.00} on name similarity.",
                                null, r.Name, r.Kind, people[i].Label,
                                Where: [Where(r), Where(people[i])]);
                        }
                }
            }, "medium", false),

        new("G5", "G", "A party's address is also an employee's", PNeeds.Employees | PNeeds.Addresses,
            "A supplier registered at somebody's home. Measured by how many of the " +
            "words are actually the same, with a differing PIN code settling it " +
            "outright — a name measure on an address scores two unrelated addresses " +
            "in one city at 0.88 and buries the real ones.",
            (c, s) =>
            {
                var people = c.Of("employee");
                if (people.Count == 0) return;
                // Employees are indexed by address words in the same way as G4 indexes names.
                // Blank employee addresses cannot share a word with anything.
                var blocks = Similar.Block(people, e => e.Address, 200);
                // Trading rows with a blank address are excluded before any lookup.
                foreach (var r in Trading(c).Where(r => r.Address.Trim().Length > 0))
                {
                    // One set per trading row, so each employee address is scored at most once
                    // against it.
                    var seen = new HashSet<int>();
                    foreach (var w in Similar.Name(r.Address).Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct())
                        foreach (var i in blocks.GetValueOrDefault(w) ?? [])
                        {
                            if (!seen.Add(i)) continue;
                            // Uses the address measure rather than the name measure, and compares
                            // it with its own threshold.
                            var score = Similar.Address(r.Address, people[i].Address);
                            if (score < c.T.AddressSimilarity) continue;
                            s.Raise($"{MasterKind.Noun(r.Kind)} “{r.Name}” is at an address scoring " +
                                    $"{score:0.00} against employee “{people[i].Label}”'s.",
                                null, r.Name, r.Kind, people[i].Label,
                                Where: [r.Address, people[i].Address, Where(r), Where(people[i])]);
                        }
                }
            }, "medium", false),

        new("G6", "G", "Two parties sharing one bank account", PNeeds.Accounts,
            "Two approved suppliers paid into one account. Either they are one " +
            "supplier under two records — so every limit and every confirmation is " +
            "computed on half the exposure — or one of them is being paid into " +
            "somebody else's account.",
            (c, s) =>
            {
                // Groups every trading row by normalised account number. A blank account never
                // forms a group.
                foreach (var (account, rows) in Sharing(Trading(c), r => PartyIds.Account(r.Account)))
                {
                    // Rows of one party, sharing the same Key, are one party maintained in two
                    // places. They are not raised as two parties.
                    if (rows.Select(r => r.Key).Distinct().Count() < 2) continue;
                    // Collects the distinct non-empty IFSCs in the group. More than one adds the
                    // re-keyed-branch remark, while one or none ends the sentence plainly.
                    var ifsc = rows.Select(r => PartyIds.Ifsc(r.Ifsc)).Where(i => i.Length > 0).Distinct().ToList();
                    s.Raise($"Account ending {Tail(account)} is on {rows.Count} master records: " +
                            string.Join("; ", rows.Select(r => $"“{r.Name}”")) +
                            (ifsc.Count > 1 ? " — and the IFSC codes differ, which is what a re-keyed branch code looks like." : "."),
                        null, rows[0].Name, rows[0].Kind, rows[1].Name,
                        Where: rows.Select(r => $"{r.Label} — {Where(r)}"));
                }
            }, "high", false),

        new("G7", "G", "Two parties under near-identical names",
            PNeeds.None,
            "One supplier maintained twice. Both records get paid, neither balance is " +
            "confirmed in full, and the limits are tested on each half.",
            (c, s) =>
            {
                // Candidate pairs come from the name-word blocks, so names sharing no word are
                // never compared.
                var rows = Trading(c);
                var blocks = Similar.Block(rows, r => r.Name, 200);
                // Pairs are stored as smaller index then larger. Two rows that meet in several
                // word buckets are judged once, for example rows 3 and 7 that both carry "steel"
                // and "traders".
                var seen = new HashSet<(int, int)>();
                foreach (var (_, list) in blocks)
                    for (var i = 0; i < list.Count; i++)
                        for (var j = i + 1; j < list.Count; j++)
                        {
                            var pair = (Math.Min(list[i], list[j]), Math.Max(list[i], list[j]));
                            if (!seen.Add(pair)) continue;
                            var a = rows[pair.Item1]; var b = rows[pair.Item2];
                            // Two rows with one Key belong to one party and are not paired with
                            // themselves.
                            if (a.Key == b.Key) continue;
                            // Identical simplified names are raised at high confidence and skip
                            // the score. Such a pair therefore never appears twice, once as
                            // identical and once as similar.
                            if (Similar.Name(a.Name) == Similar.Name(b.Name))
                            {
                                s.Raise($"“{a.Name}” and “{b.Name}” are the same name once the " +
                                        "form of incorporation is taken off.",
                                    null, a.Name, a.Kind, b.Name,
                                    Where: [Where(a), Where(b)], Confidence: "high");
                                continue;
                            }
                            // Otherwise the pair is scored, and a score below the name threshold
                            // is dropped.
                            var score = Similar.Names(a.Name, b.Name);
                            if (score < c.T.NameSimilarity) continue;
                            s.Raise($"“{a.Name}” and “{b.Name}” score {score:0.00} on name similarity.",
                                null, a.Name, a.Kind, b.Name,
                                Where: [Where(a), Where(b)]);
                        }
            }, "medium", false),

        new("G8", "G", "Two parties at one address", PNeeds.Addresses,
            "Two suppliers at one address may be a group, a shared office or one " +
            "supplier twice. It is worth asking which.",
            (c, s) =>
            {
                // Blank addresses are removed first, and the indices the blocks return point into
                // this filtered list, not into Trading(c).
                var rows = Trading(c).Where(r => r.Address.Trim().Length > 0).ToList();
                var blocks = Similar.Block(rows, r => r.Address, 200);
                var seen = new HashSet<(int, int)>();
                foreach (var (_, list) in blocks)
                    for (var i = 0; i < list.Count; i++)
                        for (var j = i + 1; j < list.Count; j++)
                        {
                            var pair = (Math.Min(list[i], list[j]), Math.Max(list[i], list[j]));
                            // The same ordered-pair set as in G7 stops a pair being raised once
                            // per shared address word.
                            if (!seen.Add(pair)) continue;
                            var a = rows[pair.Item1]; var b = rows[pair.Item2];
                            if (a.Key == b.Key) continue;
                            var score = Similar.Address(a.Address, b.Address);
                            // A score below the address threshold is dropped, and a score equal to
                            // it is raised.
                            if (score < c.T.AddressSimilarity) continue;
                            s.Raise($"“{a.Name}” and “{b.Name}” are at addresses scoring {score:0.00} " +
                                    "against each other.",
                                null, a.Name, a.Kind, b.Name,
                                Where: [a.Address, b.Address, Where(a), Where(b)]);
                        }
            }, "medium", false),

        new("G9", "G", "Two parties sharing a telephone number or a mailbox", PNeeds.None,
            "Where a balance confirmation to two suppliers arrives at one mailbox, it " +
            "was confirmed by one person.",
            (c, s) =>
            {
                // Telephone numbers are grouped in their normalised form, and blanks are dropped
                // by Sharing.
                foreach (var (phone, rows) in Sharing(Trading(c), r => PartyIds.Phone(r.Phone)))
                {
                    // At least two distinct party keys are needed. Two rows of one party sharing a
                    // number are not raised.
                    if (rows.Select(r => r.Key).Distinct().Count() <= 1) continue;
                    s.Raise($"Telephone {phone} is on {rows.Count} master records: " +
                            string.Join("; ", rows.Select(r => $"“{r.Name}”")) + ".",
                        null, rows[0].Name, rows[0].Kind, rows[1].Name,
                        Where: rows.Select(Where));
                }
                // E-mail runs separately after the telephone pass, so one pair of parties can be
                // raised under both.
                foreach (var (mail, rows) in Sharing(Trading(c), r => PartyIds.Email(r.Email)))
                {
                    if (rows.Select(r => r.Key).Distinct().Count() <= 1) continue;
                    s.Raise($"E-mail {mail} is on {rows.Count} master records: " +
                            string.Join("; ", rows.Select(r => $"“{r.Name}”")) + ".",
                        null, rows[0].Name, rows[0].Kind, rows[1].Name,
                        Where: rows.Select(Where));
                }
            }, "medium", false),

        new("G10", "G", "One party is both a vendor and a customer",
            PNeeds.Vendors | PNeeds.Customers,
            "Trading both ways with one party is ordinary. It matters because the two " +
            "balances must not be netted off in the balance sheet without a right of " +
            "set-off, and because two-way trading of similar amounts is what circular " +
            "trading looks like.",
            (c, s) =>
            {
                // Vendors are keyed by normalised PAN, keeping the first vendor under each PAN.
                // Records whose PAN fails PanLooksReal are left out, so placeholder PANs cannot
                // link a vendor to a customer.
                var vendors = c.Of("vendor").Where(r => PartyIds.PanLooksReal(r.Pan))
                    .GroupBy(r => PartyIds.Pan(r.Pan), StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                // Raises once per customer record whose real-looking PAN is also a vendor's.
                foreach (var r in c.Of("customer").Where(r => PartyIds.PanLooksReal(r.Pan)))
                {
                    if (!vendors.TryGetValue(PartyIds.Pan(r.Pan), out var v)) continue;
                    var p = c.Parties.GetValueOrDefault(r.Key);
                    var q = c.Parties.GetValueOrDefault(v.Key);
                    // Amount is the larger of the two parties' turnovers, or 0 for a side with no
                    // aggregated party.
                    s.Raise($"PAN {PartyIds.Pan(r.Pan)} is on the vendor master as “{v.Name}” and on the " +
                            $"customer master as “{r.Name}”.",
                        null, r.Name, r.Kind, v.Name,
                        Amount: Math.Max(p?.Turnover ?? 0, q?.Turnover ?? 0),
                        Where: [Where(v), Where(r)]);
                }
            }, "medium", false),
    ];

    // ====================================================== Family D

    private static readonly PartyRule[] FamilyD =
    [
        .. Duplicates.Strategies.Select((st, i) => new PartyRule("D" + (i + 1), "D",
            DupTitle(st.Key), PNeeds.Book, DupWhy(st.Key),
            (c, s) => RaiseDup(c, s, st.Key),
            st.Weight >= 85 ? "high" : st.Weight >= 70 ? "medium" : "low", false)),

        new("D7", "D", "Standing charges withheld from the pair list", PNeeds.Book,
            "Twelve months of rent at one amount is sixty-six pairs, every one of them " +
            "noise. The pattern is reported once and the pairs are not reported at all " +
            "— withheld, not down-scored, because a low-confidence pair is still a line " +
            "somebody has to read.",
            (c, s) =>
            {
                // Reports each withheld pattern as a note with its count of withheld pairs. With
                // no duplicate results at all, the rule is silent.
                foreach (var pat in c.Dup?.Patterns ?? [])
                    s.Note($"“{pat.Label}” — {pat.Note}. {pat.PairsWithheld:N0} candidate pair(s) of " +
                           $"{Money(pat.Amount)} were withheld as this pattern.");
            }, "low", false),

        new("D8", "D", "One amount to one party too many times to pair off", PNeeds.Book,
            "Where a party carries dozens of postings of one amount there are more " +
            "combinations than there are entries, and pairing them off produces " +
            "thousands of lines that say one thing. It is a pattern to examine whole.",
            (c, s) =>
            {
                // Amount is the per-posting amount times the count, so 30 postings of 5,000 report
                // 150,000.
                foreach (var cl in c.Dup?.Clusters ?? [])
                    s.Raise($"“{cl.Label}” carries {cl.Postings:N0} {SideWord(cl.Side)} of " +
                            $"{Money(cl.Amount)}. {cl.Note}",
                        null, cl.Label, "", "", cl.Amount * cl.Postings);
            }, "medium", false),
    ];

    /// <summary>
    /// Titles for the rules built from Duplicates.Strategies at the head of Family D. Strategy i
    /// becomes rule "D"+(i+1), and a Weight of 85 or more makes it high, 70 or more medium,
    /// otherwise low. An unknown key is shown as its own title.
    /// </summary>
    private static string DupTitle(string key) => key switch
    {
        "exact" => "The same invoice number and amount, twice",
        "fuzzy" => "One invoice number typed two ways",
        "cross" => "One invoice booked against two parties",
        "tolerance" => "The same invoice at two amounts, within tolerance",
        "amount" => "The same amount to one party under two invoice numbers",
        "transposed" => "Two amounts that are digit transpositions of each other",
        _ => key,
    };

    /// <summary>
    /// Reasoning texts for the same strategy-built rules. An unknown key gets an empty string.
    /// </summary>
    private static string DupWhy(string key) => key switch
    {
        "exact" => "The plainest form: one invoice entered twice. Nothing but a credit note or a reversal explains it.",
        "fuzzy" => "Two people entering one invoice format its number differently — leading zeros, a slash for a dash, a capital O for a nought. The amounts agree exactly.",
        "cross" => "One invoice recorded against two suppliers with different PANs. Either the invoice reached two people to process, or one supplier is being paid under another's code.",
        "tolerance" => "One booked gross and one net of tax deducted is the commonest shape of a duplicate that an equality test cannot see.",
        "amount" => "The weakest of the six on its own, and the one that catches an invoice re-entered under a fresh number. Read it with what else was weighed.",
        "transposed" => "₹45,600 keyed as ₹54,600. Two postings of one liability where somebody re-keyed the figure and the amounts no longer match.",
        _ => "",
    };

    /// <summary>
    /// Every strategy-built rule walks the whole pair list and keeps only pairs whose first reason
    /// equals that strategy's Catches text. A pair is routed by its first reason alone, and later
    /// reasons only appear in its details.
    /// </summary>
    private static void RaiseDup(PartyContext c, PartySink s, string strategy)
    {
        // Without duplicate results, none of the strategy-built rules raises anything.
        if (c.Dup == null) return;
        foreach (var p in c.Dup.Pairs)
        {
            // A pair with no reasons gets the empty string and is taken only by a strategy whose
            // Catches text is empty.
            var why = p.Reasons.Count > 0 ? p.Reasons[0] : "";
            // The key always comes from Duplicates.Strategies, since the strategy-built rules are
            // the only callers, so First finds a match.
            if (Duplicates.Strategies.First(x => x.Key == strategy).Catches != why) continue;
            // The empty entry puts a blank line between the two postings and the reasoning in the
            // finding's Where list.
            var info = new List<string> { p.A.Describe, p.B.Describe, "" };
            info.Add("Raised because: " + string.Join("; ", p.Reasons) + ".");
            // The weighed factors appear only when there are any, so pairs without them carry no
            // empty "Weighed:" line.
            if (p.Weighed.Count > 0) info.Add("Weighed: " + string.Join("; ", p.Weighed) + ".");
            info.Add($"Confidence {p.Confidence} ({p.Band} band) — an ordering aid, not a " +
                     "probability and not a conclusion.");
            // The invoice clause appears when either side has an invoice number, with a dash for
            // the side that lacks one. Band "High" maps to high, "Medium" to medium, and anything
            // else to low.
            s.Raise($"“{p.A.Label}”: two {SideWord(p.Side)} of {Money(p.Amount)}, {p.GapDays} day(s) apart" +
                    (p.A.Invoice.Length > 0 || p.B.Invoice.Length > 0
                        ? $" (invoice {(p.A.Invoice.Length > 0 ? p.A.Invoice : "—")} and {(p.B.Invoice.Length > 0 ? p.B.Invoice : "—")})"
                        : "") + ".",
                null, p.A.Label, "", p.B.Label, p.Amount, p.A.Date,
                p.A.VoucherType, p.A.VoucherNo, info,
                p.Band == "High" ? "high" : p.Band == "Medium" ? "medium" : "low");
        }
    }

    // ====================================================== Family B

    private static readonly PartyRule[] FamilyB =
    [
        new("B1", "B", "A party created and first transacted on the same day",
            PNeeds.Book | PNeeds.Created,
            "There was no interval in which anybody could have checked that the party " +
            "exists. Whatever the approval process is, it did not run.",
            (c, s) =>
            {
                // Only parties with postings can have a first transaction to compare with a
                // creation date.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count > 0))
                {
                    // Takes the first non-null creation date in record order. Later records of the
                    // same party are not consulted.
                    var made = p.Records.Select(r => r.CreatedOn).FirstOrDefault(d => d != null);
                    var first = p.First;
                    // Compares calendar dates only, so opened at 09:00 and first posted at 17:00
                    // on the same day still matches.
                    if (made == null || first == null || made.Value.Date != first.Value.Date) continue;
                    // The earliest posting by date supplies the amount and voucher quoted in the
                    // finding.
                    var i = p.ByDate[0];
                    s.Raise($"“{p.Label}” was opened on {made:dd MMM yyyy} and transacted the same day " +
                            $"for {Money(i.Amount)}.",
                        p, Created: first, VoucherType: i.VoucherType, VoucherNo: i.VoucherNo,
                        Amount: i.Amount, Where: [i.Describe]);
                }
            }, "high", false),

        new("B2", "B", "One transaction all year, and a material one",
            PNeeds.Book | PNeeds.Materiality,
            "A party opened, used once for a material amount and never used again. It is " +
            "what a one-off fictitious supplier looks like, and it is also what a " +
            "genuine capital purchase looks like — which is why it is an enquiry.",
            (c, s) =>
            {
                var thr = c.T.SingleTransaction;
                // A threshold of zero or below turns the rule off rather than flagging every
                // single-posting party.
                if (thr <= 0) return;
                // Exactly one posting, and turnover at or above the threshold, inclusive. Largest
                // first.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count == 1 && p.Turnover >= thr)
                                    .OrderByDescending(p => p.Turnover))
                {
                    var i = p.Items[0];
                    s.Raise($"“{p.Label}” carries one posting all year, of {Money(p.Turnover)} on " +
                            $"{p.First:dd MMM yyyy}.", p, Amount: p.Turnover, Created: p.First,
                        VoucherType: i.VoucherType, VoucherNo: i.VoucherNo, Where: [i.Describe]);
                }
            }, "medium", false),

        new("B3", "B", "Every posting to a party a round figure", PNeeds.Book,
            "A real invoice carries tax and seldom lands on a round thousand. A party " +
            "every one of whose postings does is a party whose amounts were decided rather " +
            "than incurred.",
            (c, s) =>
            {
                foreach (var p in c.Parties.Values)
                {
                    var amts = p.Items.Select(i => i.Amount).ToList();
                    // Parties with fewer than RoundMin postings are skipped, so two round payments
                    // alone cannot raise a finding.
                    if (amts.Count < c.T.RoundMin) continue;
                    // Every amount must be positive and an exact multiple of RoundStep. With a
                    // step of 1,000, 5,000 and 12,000 pass, while 5,000.50 or any negative amount
                    // clears the party.
                    if (!amts.All(a => a > 0 && a % c.T.RoundStep == 0)) continue;
                    s.Raise($"All {amts.Count:N0} postings to “{p.Label}” are exact multiples of " +
                            $"{Money(c.T.RoundStep)}, totalling {Money(p.Turnover)}.",
                        p, Amount: p.Turnover, Where: p.ByDate.Take(20).Select(i => i.Describe));
                }
            }, "medium", false),

        new("B4", "B", "Postings clustering just below an approval limit", PNeeds.Book | PNeeds.Limits,
            "Splitting shows as a wall at ONE limit: several amounts just under it and " +
            "next to none just over. Counting hits below any limit in a list flags " +
            "ordinary spending — with four limits and a 5% band, one payment in five " +
            "lands in a band by chance.",
            (c, s) =>
            {
                // Converts the configured percentage to a fraction, so 5 becomes 0.05.
                var band = c.T.ApprovalBandPct / 100.0;
                foreach (var p in c.Parties.Values)
                {
                    // Only settlements are tested, and a party needs at least three of them.
                    var amts = p.Settlements.Select(i => i.Amount).ToList();
                    if (amts.Count < 3) continue;
                    // Limits are tried in list order, and zero or negative limits are ignored.
                    foreach (var lim in c.T.ApprovalLimits.Where(l => l > 0))
                    {
                        // Under is [lim×(1−band), lim) and over is (lim, lim×(1+band)], so a
                        // payment exactly at the limit counts in neither.
                        var under = amts.Where(a => a >= lim * (1 - band) && a < lim).ToList();
                        var over = amts.Count(a => a > lim && a <= lim * (1 + band));
                        // Needs three under and at least twice one more than the over count. At
                        // 100,000 with 5%, four under and one over gives 4 ≥ 4 and raises, while
                        // three under and one over is skipped.
                        if (under.Count < 3 || under.Count < 2 * (over + 1)) continue;
                        s.Raise($"{under.Count} of {amts.Count} settlements to “{p.Label}” fall in the " +
                                $"{c.T.ApprovalBandPct:0.#}% band below {Money(lim)}, and {over} just above " +
                                "it.", p, Amount: under.Sum(), Where: under.OrderBy(a => a).Take(12).Select(a => Money(a)));
                        // Stops at the first limit that qualifies, so a party is raised at most
                        // once and under the earliest qualifying limit in the list.
                        break;
                    }
                }
            }, "high", false),

        new("B5", "B", "A dormant party reactivated", PNeeds.Book,
            "A master that has sat unused and then moves is the record a dormant-vendor " +
            "scheme reaches for: it is already approved, and nobody is looking at it.",
            (c, s) =>
            {
                foreach (var p in c.Parties.Values)
                {
                    var items = p.ByDate;
                    // Walks consecutive postings in date order, measuring the whole days between
                    // each and the one before it.
                    for (var j = 1; j < items.Count; j++)
                    {
                        var gap = (items[j].Date - items[j - 1].Date).Days;
                        // Gaps shorter than DormantDays are passed over. With 180, a posting on 10
                        // Apr followed by one on 15 Oct is 188 days apart and is raised.
                        if (gap < c.T.DormantDays) continue;
                        s.Raise($"“{p.Label}” carried nothing for {gap} days, from {items[j - 1].Date:dd MMM yyyy} " +
                                $"to {items[j].Date:dd MMM yyyy}, when {Money(items[j].Amount)} was posted.",
                            p, Amount: items[j].Amount, Created: items[j].Date,
                            VoucherType: items[j].VoucherType, VoucherNo: items[j].VoucherNo,
                            Where: [items[j - 1].Describe, items[j].Describe]);
                        // Only the first long gap is reported for each party, even if it went
                        // dormant again later.
                        break;
                    }
                }
            }, "medium", false),

        new("B6", "B", "A party settled without ever being billed", PNeeds.Book,
            "Money left for a supplier who never invoiced. It is an advance, a direct " +
            "payment that bypassed the purchase process, or a payment against nothing.",
            (c, s) =>
            {
                // A nil billing total with positive settlements, largest settled first. Parties
                // billed anything at all are left to B7.
                foreach (var p in c.Parties.Values.Where(p => p.Settled > 0 && p.Booked == 0).OrderByDescending(p => p.Settled))
                    s.Raise($"“{p.Label}” was settled {Money(p.Settled)} across {p.Settlements.Count():N0} posting(s) " +
                            "and was never billed in the year.",
                        p, Amount: p.Settled, Where: p.ByDate.Take(20).Select(i => i.Describe));
            }, "high", false),

        new("B7", "B", "Settlements exceed billings materially", PNeeds.Book | PNeeds.Materiality,
            "More was paid than was ever charged. It may be an opening balance " +
            "discharged, an advance for next year, or an overpayment nobody has asked for " +
            "back — and only the first is already in the accounts.",
            (c, s) =>
            {
                var thr = c.T.Performance;
                // A performance threshold of zero or below disables the rule.
                if (thr <= 0) return;
                // Requires some billing, which keeps B6's unbilled parties out, and an excess at
                // or above the threshold. Billed 200,000 and settled 260,000 with a threshold of
                // 50,000 raises 60,000.
                foreach (var p in c.Parties.Values.Where(p => p.Booked > 0 && p.Settled - p.Booked >= thr)
                                    .OrderByDescending(p => p.Settled - p.Booked))
                    s.Raise($"“{p.Label}” was billed {Money(p.Booked)} and settled {Money(p.Settled)} — " +
                            $"{Money(p.Settled - p.Booked)} more than was charged.",
                        p, Amount: p.Settled - p.Booked,
                        Where: new[] { $"Billed: {Money(p.Booked)} over {p.Bookings.Count():N0} posting(s)",
                                       $"Settled: {Money(p.Settled)} over {p.Settlements.Count():N0} posting(s)" });
            }, "high", false),

        new("B8", "B", "One party takes a large share of the year", PNeeds.Book,
            "Concentration is not itself a finding — it is a fact about the business " +
            "that decides how much the confirmation of one balance is worth, and SA 315 " +
            "asks for it to be understood.",
            (c, s) =>
            {
                foreach (var kind in new[] { "vendor", "customer" })
                {
                    // Vendors and customers are measured separately, each against its own kind's
                    // billed total.
                    var ps = c.Parties.Values.Where(p => p.Kind == kind && p.Booked > 0).ToList();
                    var total = ps.Sum(p => p.Booked);
                    if (total <= 0) continue;
                    // Takes the TopParties largest by billing. With fewer parties than that, the
                    // note names all of them.
                    var top = ps.OrderByDescending(p => p.Booked).Take(c.T.TopParties).ToList();
                    // The note is always written for a kind with billing. With a total of
                    // 1,000,000 and a top party at 350,000, that party shows as 35%.
                    s.Note($"The top {top.Count} {MasterKind.Noun(kind)}s take {100.0 * top.Sum(p => p.Booked) / total:0.#}% of the year's " +
                           $"{(kind == "vendor" ? "purchases" : "sales")} ({Money(total)}): " +
                           string.Join("; ", top.Select(p => $"{p.Label} {100.0 * p.Booked / total:0.#}%")) + ".");
                    // Only parties inside the top list can be raised, at or above
                    // ConcentrationPct.
                    foreach (var p in top.Where(p => 100.0 * p.Booked / total >= c.T.ConcentrationPct))
                        s.Raise($"“{p.Label}” accounts for {100.0 * p.Booked / total:0.#}% of the year's " +
                                $"{(kind == "vendor" ? "purchases" : "sales")} — {Money(p.Booked)} " +
                                $"of {Money(total)}.", p, Amount: p.Booked, Confidence: "low");
                }
            }, "low", false),

        new("B9", "B", "A party that appears only in the closing weeks", PNeeds.Book,
            "A counterparty first transacted in the last month of the year, with " +
            "nothing before it and nothing after, is where the year's result gets adjusted.",
            (c, s) =>
            {
                // The window runs from 31 days before the year end, so a 31 Mar year end starts it
                // on 28 Feb in a non-leap year.
                var from = c.FyEnd.AddDays(-31);
                // First and Last must both fall inside the window. When either is null the lifted
                // comparison is false and the party is excluded.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count > 0
                                                          && p.First >= from && p.Last <= c.FyEnd)
                                    .OrderByDescending(p => p.Turnover))
                    s.Raise($"Everything “{p.Label}” carries — {p.Items.Count:N0} posting(s), " +
                            $"{Money(p.Turnover)} — falls in the last month of the year.",
                        p, Amount: p.Turnover, Created: p.First,
                        Where: p.ByDate.Take(20).Select(i => i.Describe));
            }, "medium", false),

        new("B10", "B", "A party transacted with on one day only", PNeeds.Book,
            "Several postings, all on one date. Splitting one liability into parts on " +
            "one day is what an amount looks like when it has been brought under a " +
            "limit somebody has to sign above.",
            (c, s) =>
            {
                // Three postings at least, so one or two same-day entries do not qualify.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count >= 3))
                {
                    // The time of day is dropped, so postings at different hours of one date count
                    // as one day.
                    if (p.Items.Select(i => i.Date.Date).Distinct().Count() != 1) continue;
                    s.Raise($"All {p.Items.Count:N0} postings to “{p.Label}” fall on {p.First:dd MMM yyyy}, " +
                            $"totalling {Money(p.Turnover)}.", p, Amount: p.Turnover, Created: p.First,
                        Where: p.ByDate.Select(i => i.Describe));
                }
            }, "medium", false),

        new("B11", "B", "One login carries a party's whole account", PNeeds.Book,
            "Where every entry to a supplier was made by one person and by nobody " +
            "else, nothing in the book has been through a second pair of hands.",
            (c, s) =>
            {
                // Distinct non-blank logins across every party posting in the book, compared
                // case-insensitively.
                var users = c.Items.Select(i => i.EnteredBy).Where(u => u.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // An export with no login column, or an empty one, gives nothing to test, and the
                // rule ends silently.
                if (users.Count == 0) return;
                // With one login for the whole book, every party would qualify. A single note
                // stands in for all of them.
                if (users.Count == 1)
                {
                    s.Note($"Every party posting in the book was made by one login, “{users[0]}”. " +
                           "Segregation of duties over the counterparty ledgers cannot be tested from " +
                           "this export, and no party is singled out on it.");
                    return;
                }
                // Only parties with five or more postings are examined.
                foreach (var p in c.Parties.Values.Where(p => p.Items.Count >= 5))
                {
                    var by = p.Items.Select(i => i.EnteredBy).Where(u => u.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Exactly one login, and no posting without one. A single blank entry leaves
                    // the sole author unproven, so the party is skipped.
                    if (by.Count != 1 || p.Items.Any(i => i.EnteredBy.Length == 0)) continue;
                    // With a positive performance threshold, parties below it are dropped. A
                    // threshold of zero or below applies no amount floor.
                    if (c.T.Performance > 0 && p.Turnover < c.T.Performance) continue;
                    s.Raise($"All {p.Items.Count:N0} postings to “{p.Label}” ({Money(p.Turnover)}) were " +
                            $"made by “{by[0]}”, of the {users.Count} logins that posted to the " +
                            "party ledgers this year.", p, "", "", by[0], p.Turnover,
                        Where: p.ByDate.Take(20).Select(i => i.Describe));
                }
            }, "medium", false),
    ];

    /// <summary>
    /// The order of the families here is the order in which the rules appear to whoever runs or
    /// lists All.
    /// </summary>
    public static readonly PartyRule[] All =
        [.. FamilyA, .. FamilyM, .. FamilyG, .. FamilyD, .. FamilyB];

    /// <summary>
    /// Each key matches the family letter passed as the second argument of the rules above, and the
    /// order follows All.
    /// </summary>
    public static readonly (string key, string caption, string who)[] Families =
    [
        ("A", "The masters against the book", "Are these the masters of this book, and how much of it do they name?"),
        ("M", "Identity and master hygiene", "PAN, GSTIN, and whether a record identifies anybody."),
        ("G", "One party under two names", "Ghost parties, duplicate masters, and the payroll cross-match."),
        ("D", "One liability, recorded twice", "Duplicate bookings and duplicate settlements."),
        ("B", "How the book behaved towards a party", "What the entries say about the relationship."),
    ];
}
