using JalriVex.Core.Scrutiny;

namespace JalriVex.Core.Fjt;

/// <summary>
/// Reads the client's vendor, customer and employee masters out of a workbook and into
/// <see cref="MasterRow"/>s.
///
/// Every column is optional except the party's name, and the name is found by word, not by
/// position.
/// </summary>
public static class MasterReader
{
    public sealed class Read
    {
        public required string Kind { get; init; }                  // MasterKind.*
        public List<MasterRow> Rows { get; } = new();
        public Dictionary<string, int> Columns { get; set; } = new();
        public int HeaderRow { get; set; }
        public int SheetIndex { get; set; }
        public string FileName { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public int Skipped { get; set; }
        public List<string> Warnings { get; } = new();

        public bool Has(string field) => Columns.ContainsKey(field);
        public bool Any(Func<MasterRow, string> f) => Rows.Any(r => f(r).Length > 0);
    }

    /// <summary>
    /// How each canonical field is named across ERPs. <c>FieldOf</c> tries an exact match
    /// against every synonym first, and only then a <b>contains</b> match against synonyms
    /// of four or more characters.
    /// </summary>
    static readonly (string Field, string[] Synonyms)[] Synonyms =
    {
        ("code",    new[] { "vendor code", "supplier code", "customer code", "debtor code",
                            "employee code", "party code", "account code", "ledger code",
                            "emp code", "emp id", "employee id", "vendor no", "customer no",
                            "lifnr", "kunnr", "pernr", "code", "id" }),
        ("name",    new[] { "vendor name", "supplier name", "customer name", "debtor name",
                            "employee name", "party name", "account name", "ledger name",
                            "beneficiary name", "emp name", "name of the party", "name of vendor",
                            "particulars", "name" }),
        ("pan",     new[] { "pan no", "pan number", "permanent account number", "income tax pan", "pan" }),
        ("gstin",   new[] { "gstin no", "gst number", "gst no", "gst identification number", "gstin", "gst" }),
        ("account", new[] { "bank account number", "bank account no", "bank account", "account number",
                            "account no", "ac no", "acno", "account no", "salary account", "bank ac" }),
        ("ifsc",    new[] { "ifsc code", "ifsc", "rtgs code", "neft code", "branch code" }),
        ("address", new[] { "registered address", "billing address", "postal address", "address",
                            "address line 1", "location", "city" }),
        ("phone",   new[] { "mobile number", "mobile no", "contact number", "telephone no",
                            "phone no", "mobile", "phone", "contact" }),
        ("email",   new[] { "email address", "email id", "mail id", "email", "mail" }),
        ("created", new[] { "created on", "creation date", "created date", "date of creation",
                            "opened on", "master created on", "date of joining", "doj", "created" }),
        ("status",  new[] { "vendor status", "customer status", "account status", "active inactive",
                            "blocked", "status" }),
        ("msme",    new[] { "udyam registration number", "udyam no", "udyam", "msme registration",
                            "msme no", "msme", "mic small" }),
        ("ledger",  new[] { "ledger in books", "ledger name", "g ledger", "control account", "ledger" }),
    };

    /// <summary>
    /// Lower-cases and keeps only letters and digits, and a null header becomes "", so "PAN No."
    /// and "pan-no" both normalise to "panno".
    /// </summary>
    static string Norm(string h) => new(
        (h ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// Fields are tried in array order, so a synonym listed under two fields (such as "ledger
    /// name", under both name and ledger) always resolves to the earlier field.
    /// </summary>
    static string? FieldOf(string header)
    {
        var h = Norm(header);
        if (h.Length == 0) return null;
        // Exact match first, then a synonym contained in the header, longest first within
        // each field — so "Vendor GSTIN Number" is the GSTIN and not the name, and
        // "Billing address" is the address and not a vendor name.
        foreach (var (field, syn) in Synonyms)
            foreach (var s in syn.Select(Norm).OrderByDescending(n => n.Length))
                if (h == s) return field;
        // Synonyms under four characters ("id", "pan", "gst", "doj") only ever match exactly,
        // because as substrings they would turn up inside unrelated headers.
        foreach (var (field, syn) in Synonyms)
            foreach (var s in syn.Select(Norm).OrderByDescending(n => n.Length))
                if (s.Length >= 4 && h.Contains(s, StringComparison.Ordinal)) return field;
        return null;
    }

    /// <summary>Header → column. The name is mandatory; everything else optional.</summary>
    public static Dictionary<string, int>? MapHeader(IReadOnlyList<string> row)
    {
        var map = new Dictionary<string, int>();
        for (int i = 0; i < row.Count; i++)
        {
            var f = FieldOf(row[i]);
            // When two columns map to the same field, the leftmost one is used and later ones are
            // ignored.
            if (f != null && !map.ContainsKey(f)) map[f] = i;
        }
        // A null result means "this row is not a header", and both ReadWorkbook and Best rely on
        // it.
        return map.ContainsKey("name") ? map : null;
    }

    public static Read ReadWorkbook(string path, string kind, int? sheetIndex = null, bool dayFirst = true)
    {
        var sheets = Xlsx.ReadAll(path);
        // An explicit sheetIndex skips the guess. Best returns -1 when no sheet qualifies, and the
        // range check below catches that.
        int sheet = sheetIndex ?? Best(sheets, kind);
        if (sheet < 0 || sheet >= sheets.Count)
            throw new InvalidDataException($"Nothing in that workbook looks like a {MasterKind.Noun(kind)} master — " +
                "no sheet has a column naming the party. Use PUBLISH A BLANK MASTER and paste the export into it.");

        var r = new Read { Kind = kind, SheetIndex = sheet, FileName = Path.GetFileName(path) };
        var rows = sheets[sheet];

        Dictionary<string, int>? col = null;
        // Only the first forty rows are searched. HeaderRow is stored 1-based, so it is also the
        // 0-based index of the first data row.
        for (int at = 0; at < Math.Min(40, rows.Count); at++)
        {
            var m = MapHeader(rows[at]);
            if (m != null) { col = m; r.HeaderRow = at + 1; r.Columns = m; break; }
        }
        if (col is null)
            throw new InvalidDataException($"Nothing in the first forty rows of that sheet names a {MasterKind.Noun(kind)}. " +
                "Map the columns by hand, or use PUBLISH A BLANK MASTER and paste the export into it.");

        for (int i = r.HeaderRow; i < rows.Count; i++)
        {
            var row = rows[i];
            // Missing columns and rows shorter than the header (ragged export rows) both read as
            // "".
            string Cell(string field) => col.TryGetValue(field, out int c) && c < row.Count ? (row[c] ?? "").Trim() : "";

            var name = Cell("name");
            var code = Cell("code");
            if (name.Length == 0)
            {
                // A row with other values but no name is a party we cannot attribute a
                // voucher to — counted, so the working paper can say how many rows were
                // skipped rather than silently dropping them.
                if (row.Any(c => (c ?? "").Trim().Length > 0)) r.Skipped++;
                continue;
            }

            r.Rows.Add(new MasterRow
            {
                Kind     = kind,
                Line     = i + 1,
                Code     = code,
                Name     = name,
                Pan      = Cell("pan"),
                Gstin    = Cell("gstin"),
                Account  = Cell("account"),
                Ifsc     = Cell("ifsc"),
                Address  = Cell("address"),
                Phone    = Cell("phone"),
                Email    = Cell("email"),
                CreatedOn = Xlsx.Date(Cell("created"), dayFirst),
                Status   = Cell("status"),
                Msme     = Cell("msme"),
                Ledger   = Cell("ledger"),
            });
        }
        if (r.Skipped > 0)
            r.Warnings.Add($"{r.Skipped:N0} row(s) of the {MasterKind.Noun(kind)} master carry data but no party name, and were not read.");

        // The hash is of the file on disk, taken after reading.
        r.Sha256 = DaybookReader.HashOf(path);
        return r;
    }

    /// <summary>
    /// A sheet's score is the number of fields its header row maps, plus one if a cell starts with
    /// the kind's noun. For example, two sheets both mapping code and name score 2 each, and the
    /// one whose header also starts with the noun scores 3 and wins. Only a strictly higher score
    /// replaces the current pick, so ties go to the earlier sheet. Rows without a name column never
    /// count.
    /// </summary>
    static int Best(IReadOnlyList<List<List<string>>> sheets, string kind)
    {
        int best = -1, bestHits = 0;
        for (int s = 0; s < sheets.Count; s++)
            for (int at = 0; at < Math.Min(40, sheets[s].Count); at++)
            {
                var m = MapHeader(sheets[s][at]);
                // A header naming the kind ("Customer name") is the sheet for it where one workbook holds every master.
                var hits = (m?.Count ?? 0) + (sheets[s][at].Any(h => h.StartsWith(MasterKind.Noun(kind), StringComparison.OrdinalIgnoreCase)) ? 1 : 0);
                if (m != null && hits > bestHits) { bestHits = hits; best = s; break; }
            }
        return best;
    }

    // ---------------------------------------------------------------- the published template

    static readonly (string Header, double W, string Note)[] Columns =
    {
        ("Code",            14, "Groups a party's postings where two records share a name."),
        ("Name",            34, "Required. Matched against the ledger names in the daybook."),
        ("PAN",             14, "PAN validation, s.206AA exposure, and grouping one supplier's several codes into one party."),
        ("GSTIN",           18, "GSTIN structure, state code, check character, and whether it was issued against this PAN."),
        ("Bank account",    20, "The strongest test in this tool: a party sharing an account with an employee, or with another party."),
        ("IFSC",            13, "Tells a re-keyed branch code apart from a genuinely different bank."),
        ("Address",         40, "Parties at one address, and the party-at-an-employee's-address cross-match."),
        ("Phone",           14, "Parties sharing a telephone number."),
        ("E-mail",          26, "Parties sharing a mailbox."),
        ("Created on",      14, "\"Created and paid the same day\", and masters opened during the year."),
        ("Status",          12, "Postings to a blocked or inactive record."),
        ("MSME / Udyam no.",20, "Which creditors the s.15 MSMED payment period runs for."),
        ("Ledger in books", 30, "Only where the ledger is named differently from the party. Blank is normal."),
    };

    /// <summary>
    /// One sheet per master with the right headers in row 1 and nothing else, plus a sheet
    /// saying how to fill them in.
    /// </summary>
    public static void SaveTemplate(string path)
    {
        var book = new XlsxBook();
        foreach (var kind in MasterKind.All)
        {
            var sh = book.Add(MasterKind.Title(kind));
            // Freezing at A2 keeps row 1, the header, in view while scrolling.
            sh.Freeze = "A2";
            sh.SetWidths(Columns.Select(c => c.W).ToArray());
            for (int c = 0; c < Columns.Length; c++)
            {
                var h = Columns[c].Header;
                // The word the identifier is for — "Vendor code", not just "Code" — because
                // these sheets are opened blank and the header row is all they carry to
                // say what goes into them.
                if (h is "Code" or "Name")
                    h = char.ToUpperInvariant(MasterKind.Noun(kind)[0]) + MasterKind.Noun(kind)[1..] + " " + h.ToLowerInvariant();
                sh.At(1, c + 1, h).Bold().Fill("E8EEF3").Ruled(XlsxBook.Rule.Top);
            }
        }

        var g = book.Add("How to fill this in");
        g.SetWidths(30, 96);
        int row = 1;
        void W(string k, string v, bool bold = false)
        {
            var kc = g.At(row, 1, k); if (bold) kc.Bold();
            g.At(row, 2, v).Wrap();
            row++;
        }
        W("Forensic Journal Tester", "The client's vendor, customer and employee masters.", bold: true);
        W("", "");
        W("One sheet each", "Paste the ERP's own export under the headings — extra columns are ignored and the order does not matter. Only the name is required.");
        W("Why the employee master", "A vendor sharing a bank account, a PAN, a telephone or an address with someone on the payroll is the strongest single indicator this tool has. Without the employee sheet that test does not run, and the working paper says so.");
        W("Nothing is concluded", "Every line this tool raises is raised for enquiry. A vendor sharing an account with an employee is capable of being a reimbursement account set up on purpose.");
        W("", "");
        W("Column", "What it unlocks", bold: true);
        foreach (var c in Columns) W(c.Header, c.Note);

        // Puts the guide sheet first, ahead of one sheet per master.
        book.Order(new[] { "How to fill this in" }.Concat(MasterKind.All.Select(MasterKind.Title)).ToArray());
        book.Save(path);
    }
}
