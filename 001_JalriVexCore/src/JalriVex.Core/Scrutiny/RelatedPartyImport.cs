using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The client's related-party workbook: the SA 550 list of parties and the transactions with
/// each, read out of a workbook and put on the engagement's register.
///
/// Columns are found by word, not by position; only the party's name is required.
/// </summary>
public static class RelatedPartyImport
{
    public sealed record Party(string Name, string Relationship, string Pan, string Notes);
    public sealed record Txn(string Party, string Nature, string Amount, string Balance, bool? ArmsLength, string Remarks);

    public sealed class Read
    {
        public List<Party> Parties { get; } = new();
        public List<Txn> Txns { get; } = new();
        public string FileName { get; set; } = "";
        public List<string> Notes { get; } = new();
    }

    /// <summary>What putting a workbook on the register did: parties and transactions added, and
    /// those the register already had.</summary>
    public sealed record Result(int PartiesAdded, int PartiesKnown, int TxnsAdded, int TxnsKnown, List<string> Notes)
    {
        public bool Any => PartiesAdded + TxnsAdded > 0;

        public string Sentence =>
            $"{PartiesAdded} related part{(PartiesAdded == 1 ? "y" : "ies")} added"
            + (PartiesKnown > 0 ? $" ({PartiesKnown} already on the register)" : "")
            + $", {TxnsAdded} transaction{(TxnsAdded == 1 ? "" : "s")} added"
            + (TxnsKnown > 0 ? $" ({TxnsKnown} already recorded)" : "") + ".";
    }

    /// <summary>How each field is named. Exact first, then a synonym contained in the header —
    /// the amount before the nature, so "Transaction amount" is the amount.</summary>
    static readonly (string Field, string[] Synonyms)[] Synonyms =
    {
        ("relation", new[] { "nature of relationship", "relationship", "relation" }),
        ("amount",   new[] { "transaction amount", "amount of transaction", "value of transaction", "amount", "value" }),
        ("balance",  new[] { "balance at year end", "year end balance", "closing balance", "outstanding", "balance" }),
        ("nature",   new[] { "nature of transaction", "transaction type", "nature", "transaction" }),
        ("arm",      new[] { "at arms length", "arms length" }),
        ("pan",      new[] { "pan no", "pan number", "pan" }),
        ("notes",    new[] { "remarks", "notes", "comments" }),
        ("name",     new[] { "name of related party", "name of the related party", "related party name", "related party",
                             "party name", "name of party", "party", "name" }),
    };

    static string Norm(string h) => new((h ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    static string? FieldOf(string header)
    {
        var h = Norm(header);
        // A sentence is an explanation, not a heading.
        if (h.Length == 0 || h.Length > 40) return null;
        foreach (var (field, syn) in Synonyms)
            if (syn.Any(s => Norm(s) == h)) return field;
        foreach (var (field, syn) in Synonyms)
            foreach (var s in syn.Select(Norm).OrderByDescending(n => n.Length))
                if (s.Length >= 4 && h.Contains(s, StringComparison.Ordinal)) return field;
        return null;
    }

    static Dictionary<string, int>? MapHeader(IReadOnlyList<string> row)
    {
        var map = new Dictionary<string, int>();
        for (int i = 0; i < row.Count; i++)
        {
            var f = FieldOf(row[i] ?? "");
            if (f != null && !map.ContainsKey(f)) map[f] = i;
        }
        return map.ContainsKey("name") && map.Count >= 2 ? map : null;
    }

    /// <summary>Each sheet's header: the row it is on and the columns it names.</summary>
    static (int Row, Dictionary<string, int> Map)? HeaderOf(IReadOnlyList<IReadOnlyList<string>> rows)
    {
        for (int at = 0; at < Math.Min(40, rows.Count); at++)
            if (MapHeader(rows[at]) is { } m) return (at, m);
        return null;
    }

    public static Read ReadWorkbook(string path)
    {
        var sheets = Xlsx.ReadAll(path);
        var heads = sheets.Select(s => HeaderOf(s)).ToList();

        // The transactions are the sheet with amounts; the parties the best sheet without.
        int Best(Func<Dictionary<string, int>, bool> kind, int not = -1)
        {
            int best = -1, hits = 0;
            for (int s = 0; s < sheets.Count; s++)
                if (s != not && heads[s] is { } h && kind(h.Map) && h.Map.Count > hits) { best = s; hits = h.Map.Count; }
            return best;
        }
        int txnSheet = Best(m => m.ContainsKey("amount"));
        int partySheet = Best(m => !m.ContainsKey("amount"), txnSheet);
        if (txnSheet < 0 && partySheet < 0)
            throw new InvalidDataException("Nothing in that workbook names a related party — no sheet has a column for the party's name. " +
                "Use PUBLISH A BLANK WORKBOOK and paste the client's schedule into it.");

        var r = new Read { FileName = Path.GetFileName(path) };
        int skipped = 0;
        IEnumerable<Func<string, string>> Rows(int sheet)
        {
            var (header, map) = heads[sheet]!.Value;
            var rows = sheets[sheet];
            for (int i = header + 1; i < rows.Count; i++)
            {
                var row = rows[i];
                string Cell(string field) => map.TryGetValue(field, out int c) && c < row.Count ? (row[c] ?? "").Trim() : "";
                if (Cell("name").Length > 0) yield return Cell;
                else if (row.Any(c => (c ?? "").Trim().Length > 0)) skipped++;
            }
        }

        if (partySheet >= 0)
            foreach (var cell in Rows(partySheet))
                r.Parties.Add(new Party(cell("name"), cell("relation"), cell("pan").ToUpperInvariant(), cell("notes")));
        if (txnSheet >= 0)
            foreach (var cell in Rows(txnSheet))
            {
                var arm = Norm(cell("arm"));
                r.Txns.Add(new Txn(cell("name"), cell("nature"), cell("amount"), cell("balance"),
                    arm.Length == 0 ? null : !(arm is "no" or "n" or "false" or "notatarmslength"), cell("notes")));
                // A schedule of transactions alone still names its parties, and the relationship where it says one.
                if (!r.Parties.Any(p => Same(p.Name, cell("name"))))
                {
                    r.Parties.Add(new Party(cell("name"), cell("relation"), cell("pan").ToUpperInvariant(), ""));
                    if (partySheet >= 0) r.Notes.Add($"{cell("name")} has transactions but is not on the sheet of parties; it is read as a party all the same.");
                }
            }
        if (skipped > 0)
            r.Notes.Add($"{skipped:N0} row(s) of the related-party workbook carry data but no party name, and were not read.");
        return r;
    }

    static bool Same(string a, string b) => FinGrouping.NormLedger(a) == FinGrouping.NormLedger(b);

    /// <summary>
    /// Puts what was read on the engagement's SA 550 register. A party already on it — by name,
    /// or by PAN — is left as the auditor has it; a new one keeps the relationship the client
    /// stated. A transaction already recorded for the party, of the same nature and amount, is
    /// not added again; a new one waits with an approval of "Pending".
    /// </summary>
    public static Result Apply(Engagement eng, Read read)
    {
        int pAdded = 0, pKnown = 0, tAdded = 0, tKnown = 0;
        var source = "Related-party workbook" + (read.FileName.Length > 0 ? " — " + read.FileName : "");
        var notes = new List<string>(read.Notes);

        // Each name read, to the party on the register it is.
        var on = new Dictionary<string, RelatedParty>();
        foreach (var p in read.Parties)
        {
            var known = eng.RelatedParties.FirstOrDefault(x => Same(x.Name, p.Name)
                || (p.Pan.Length > 0 && string.Equals(x.Pan, p.Pan, StringComparison.OrdinalIgnoreCase)));
            if (known != null) { pKnown++; on[FinGrouping.NormLedger(p.Name)] = known; continue; }
            var added = new RelatedParty { Name = p.Name, Relationship = p.Relationship, Pan = p.Pan, Notes = p.Notes, Source = source };
            eng.RelatedParties.Add(added);
            on[FinGrouping.NormLedger(p.Name)] = added;
            pAdded++;
        }

        static string Digits(string s) => new(s.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        foreach (var t in read.Txns)
        {
            if (!on.TryGetValue(FinGrouping.NormLedger(t.Party), out var party))
            {
                notes.Add($"A transaction names {t.Party}, which is not on the register, and was not put on it.");
                continue;
            }
            if (eng.RelatedPartyTxns.Any(x => x.PartyId == party.Id
                    && string.Equals(x.Nature.Trim(), t.Nature, StringComparison.OrdinalIgnoreCase)
                    && Digits(x.Amount) == Digits(t.Amount)))
            { tKnown++; continue; }
            var txn = new RelatedPartyTxn
            {
                PartyId = party.Id, Nature = t.Nature, Amount = t.Amount, Balance = t.Balance, Approval = "Pending",
                Remarks = t.Remarks, Source = source,
            };
            if (t.ArmsLength is { } arm) txn.ArmsLength = arm;
            eng.RelatedPartyTxns.Add(txn);
            tAdded++;
        }
        return new Result(pAdded, pKnown, tAdded, tKnown, notes);
    }

    // ---------------------------------------------------------------- the published template

    static readonly (string Header, double W, string Note)[] PartyColumns =
    {
        ("Name of related party", 36, "Required. As the ledger is named in the books — it is matched against the daybook."),
        ("Relationship",          28, "As Ind AS 24 / AS 18 / s.2(76) puts it: subsidiary, associate, KMP, relative of a director, a firm in which a director is a partner…"),
        ("PAN",                   14, "Ties the several ledgers of one person or company together."),
        ("Remarks",               40, "Anything the client wants the auditor to know."),
    };

    static readonly (string Header, double W, string Note)[] TxnColumns =
    {
        ("Related party",         36, "Required. The same name as on the parties sheet."),
        ("Nature of transaction", 28, "Sale of goods, purchase, rent, loan given, loan taken, guarantee, remuneration…"),
        ("Amount",                16, "For the year."),
        ("Closing balance",       16, "At the year end, receivable or payable."),
        ("At arm's length (Yes / No)", 16, "The client's own statement; the auditor settles it."),
        ("Remarks",               40, "The approval (board, audit committee, shareholders) and its date, where there was one."),
    };

    /// <summary>A sheet of parties and a sheet of their transactions with the right headers in
    /// row 1 and nothing else, after a sheet saying how to fill them in.</summary>
    public static void SaveTemplate(string path)
    {
        var book = new XlsxBook();
        foreach (var (title, cols) in new[] { ("Related parties", PartyColumns), ("Transactions", TxnColumns) })
        {
            var sh = book.Add(title);
            sh.Freeze = "A2";
            sh.SetWidths(cols.Select(c => c.W).ToArray());
            for (int c = 0; c < cols.Length; c++)
                sh.At(1, c + 1, XlsxBook.Lit(cols[c].Header)).Bold().Fill("E8EEF3").Ruled(XlsxBook.Rule.Top);
        }

        var g = book.Add("How to fill this in");
        g.SetWidths(30, 96);
        int row = 1;
        void W(string k, string v, bool bold = false)
        {
            var kc = g.At(row, 1, XlsxBook.Lit(k)); if (bold) kc.Bold();
            g.At(row, 2, XlsxBook.Lit(v)).Wrap();
            row++;
        }
        W("SA 550 — related parties", "The entity's related parties, and every transaction with them during the year.", bold: true);
        W("", "");
        W("Two sheets", "One row per party on the first; one row per transaction on the second. Extra columns are ignored and the order does not matter.");
        W("Read into the audit file", "Each party goes on the engagement's related-party register with the relationship stated here; each transaction waits there with an approval of \"Pending\" until the auditor settles it.");
        W("", "");
        W("Column", "What goes in it", bold: true);
        foreach (var c in PartyColumns.Concat(TxnColumns)) W(c.Header, c.Note);

        book.Order(new[] { "How to fill this in", "Related parties", "Transactions" });
        book.Save(path);
    }
}
