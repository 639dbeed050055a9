using System.Globalization;
using System.Security.Cryptography;
using JalriVex.Core.Financials;

namespace JalriVex.Core.Scrutiny;

/// <summary>
/// The client's own daybook — every voucher of the year, one line per leg — read from a worksheet.
///
/// Three layouts are recognised by their column headings:
///
/// **Tally Prime / ERP 9** — Display › Day Book, exported to Excel. Columns <c>Date, Particulars, Vch Type, Vch No., Debit, Credit, Narration, Entered By, Entered At, Altered</c>. The reader cannot assume the first row is headings: it scans the first forty rows for the header row by reading the names.
///
/// **SAP** — FBL1N / FBL5N / FBL3N line-item lists, or a document journal. <c>Posting Date, Document Number, Document Type, G/L Account, Amount in Local Currency, Debit/Credit Ind., Text, User Name, Entry Date, Cost Center, Profit Center</c>. SAP's own field names (<c>BLART, BELNR, SHKZG, CPUDT</c>) are accepted too.
///
/// **A cloud or retail journal** — Zoho Books, QuickBooks, Marg, Vyapar. <c>Date, Transaction Type, Transaction Number, Account, Debit, Credit, Description</c>.
///
/// and the app's own daybook template.
///
/// What is read is lines, not vouchers: each line keeps the voucher number, type and date it came with, carried down from the row above where the cell is blank.
/// </summary>
public static partial class DaybookReader
{
    /// <summary>
    /// The order of fields matters. The substring pass in FieldOf returns the first field with any
    /// contained name, and longest-first only orders names within one field. Tally's "Particulars"
    /// is the account, so it maps to ledger.
    /// </summary>
    private static readonly (string Field, string[] Names)[] Synonyms =
    {
        ("date",     new[] { "transactiondate", "postingdate", "documentdate", "vouncherdate", "voucherdate", "entrydatecolumn", "txndate", "date" }),
        ("vtype",    new[] { "vouchertype", "vchtype", "voucher type", "transactiontype", "documenttype", "documenttypecode", "doctype", "blart", "type", "vch type", "particularstype" }),
        ("vno",      new[] { "vouchernumber", "voucherno", "vchno", "vchnumber", "documentnumber", "docno", "belnr", "transactionnumber", "transactionid", "journalno", "entryno", "reference", "referenceno", "vouno", "vno" }),
        ("ledger",   new[] { "ledgername", "accountname", "glaccount", "glaccountname", "glaccountno", "subledgeraccount", "subledger", "offsettingaccount", "accounthead", "particulars", "account", "ledger", "head" }),
        ("debit",    new[] { "debitamount", "debit", "dr", "dramount", "amountdebit" }),
        ("credit",   new[] { "creditamount", "credit", "cr", "cramount", "amountcredit" }),
        ("amount",   new[] { "amountinlocalcurrency", "amountinlc", "localcurrencyamount", "netamount", "amount", "value" }),
        ("drcr",     new[] { "debitcreditindicator", "drcrindicator", "shkzg", "drcr", "indicator" }),
        ("narration", new[] { "narration", "description", "particularsnarration", "text", "remarks", "notes", "memo", "reference text" }),
        ("by",       new[] { "enteredby", "createdby", "username", "user", "postedby", "author", "maker" }),
        ("at",       new[] { "enteredat", "createdat", "entrydate", "entrydatetime", "createdon", "systemdate", "cpudt", "timestamp", "datetimeofentry" }),
        ("altered",  new[] { "altered", "modified", "alteredon", "cancelled", "canceled", "deleted", "reversal" }),
        ("cost",     new[] { "costcentre", "costcenter", "profitcentre", "profitcenter", "department", "branch", "segment" }),
        ("gstin",   new[] { "gstin", "gstno", "gstnumber", "partygstin", "supplierGstin" }),
        ("party",   new[] { "partyname", "partyledger", "vendorname", "suppliername", "customername", "counterparty", "customer", "vendor", "party" }),
        ("invno",   new[] { "supplierinvoiceno", "supplierinvoicenumber", "vendorinvoiceno", "invoicenumber", "invoiceno", "billnumber", "billno", "invno" }),
        ("invdate", new[] { "supplierinvoicedate", "vendorinvoicedate", "invoicedate", "billdate" })
    };

    /// <summary>Lower-cased, punctuation removed, so "Vch. Type" and "vch type" and "VCHTYPE" are one header.</summary>
    private static string Norm(string h)
        => new((h ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string? FieldOf(string header)
    {
        var n = Norm(header);
        if (n.Length == 0) return null;
        // The exact pass runs over every field before any substring is tried. Without it, "Entry
        // Date" would fall to the substring pass and be claimed by "date" through its name "date",
        // instead of matching "entrydate" under "at".
        foreach (var (field, names) in Synonyms)
            foreach (var name in names.Select(Norm).OrderByDescending(x => x.Length))
                if (n == name) return field;
        // Substring as a fallback, longest-first. Four characters at least, or "No" would match everything.
        foreach (var (field, names) in Synonyms)
            foreach (var name in names.Select(Norm).OrderByDescending(x => x.Length))
                if (name.Length >= 4 && n.Contains(name, StringComparison.Ordinal)) return field;
        return null;
    }

    /// <summary>
    /// A row as a column map, or <c>null</c> if this row is not a header. An export need not have its header in row one, so <see cref="ReadWorkbook"/> cannot simply assume row one is headings, and this is what decides.
    /// </summary>
    public static Dictionary<string, int>? MapHeader(IReadOnlyList<string> row)
    {
        var map = new Dictionary<string, int>();
        for (var c = 0; c < row.Count; c++)
        {
            var field = FieldOf(row[c]);
            // The first column that claims the field keeps it.
            if (field != null && !map.ContainsKey(field)) map[field] = c;
        }
        // A header needs a date and an account, plus at least one of debit, credit or a signed
        // amount. A row meeting fewer than this is treated as data or preamble.
        if (!map.ContainsKey("date") || !map.ContainsKey("ledger")) return null;
        return map.ContainsKey("debit") || map.ContainsKey("credit") || map.ContainsKey("amount") ? map : null;
    }

    /// <summary>
    /// Reads a second export — the Tally Audit or Alteration report, or SAP's change document — and writes the users, timestamps and alteration flags found in it into the daybook's own lines, matched by voucher number, type and date.
    ///
    /// These reports carry no amounts, which is why they could not simply be read as a Day Book: <see cref="MapHeader"/> asks for a date, an account and an amount and will refuse them.
    /// </summary>
    public static int JoinTrail(Read book, string path, int sheetIndex = 0)
    {
        var trail = ReadTrail(path, sheetIndex, book.DayFirst);
        if (trail.Count == 0)
            throw new InvalidDataException("Nothing in that workbook names a voucher and who created it. The Tally Audit or Alteration report carries a voucher number, a date, the user and the time it was entered; a Day Book export does not.");
        // Three keys, tried in order: type, number and date; number and date; the number alone.
        var byTrail = Index(trail, t => Key(t.Type, t.No, t.Date));
        var byNo = Index(trail, t => Key("", t.No, t.Date));
        // A null date formats as nothing, so this key is "|pur/0001|". Where one number appears on
        // several dates, this index holds the earliest-entered row, and any line falling through
        // to it takes that row's user and time.
        var byNoOnly = Index(trail, t => Key("", t.No, null));
        var matched = 0;
        for (var i = 0; i < book.Rows.Count; i++)
        {
            var r = book.Rows[i];
            // Both sides hold types passed through VoucherTypes.Norm, and Key lower-cases, so the
            // first key compares like with like. The looser keys let a line match where the two
            // reports name the type differently, or the dates disagree.
            var t = byTrail.GetValueOrDefault(Key(r.VoucherType, r.VoucherNo, r.Date))
                ?? byNo.GetValueOrDefault(Key("", r.VoucherNo, r.Date))
                ?? byNoOnly.GetValueOrDefault(Key("", r.VoucherNo, null));
            if (t == null) continue;
            // Values already in the daybook win, and the trail only fills blanks. Altered is
            // OR-ed, so a join can set it but never clear it.
            book.Rows[i] = r with
            {
                EnteredBy = r.EnteredBy.Length > 0 ? r.EnteredBy : t.By,
                EnteredAt = r.EnteredAt ?? t.At,
                Altered = r.Altered || t.Altered
            };
            // This counts daybook lines, not vouchers or trail rows.
            matched++;
        }
        book.TrailSource = Path.GetFileName(path);
        book.TrailMatched = matched;
        if (matched == 0)
            book.Warnings.Add($"{Path.GetFileName(path)} was read as an audit trail but not one of its {trail.Count:N0} rows could be matched to a voucher in the daybook. Both files have " +
                              "to be the same period of the same company, exported with their voucher numbers.");
        else if (matched < book.Rows.Count)
            book.Warnings.Add($"The audit trail covers {matched:N0} of {book.Rows.Count:N0} entries " +
                              $"({(double)matched / book.Rows.Count:P0}). Every family B rule is silent about the " +
                              "rest — they were not examined, which is not the same as their being clean.");
        return matched;
    }

    private static Dictionary<string, TrailRow> Index(List<TrailRow> rows, Func<TrailRow, string> key)
    {
        var d = new Dictionary<string, TrailRow>();
        foreach (var t in rows)
        {
            var k = key(t);
            if (k.Length == 0) continue;
            // Where an export repeats a voucher, the row entered earliest is the one that is kept.
            if (d.TryGetValue(k, out var prior) && !(t.At is { } at && prior.At is { } pat && at < pat)) continue;
            d[k] = t;
        }
        return d;
    }

    /// <summary>
    /// A blank number gives an empty key, which Index skips, so such lines are never matched.
    /// Key("Purchase", " PUR/0001 ", 1 Apr 2025) gives "purchase|pur/0001|20250401".
    /// </summary>
    private static string Key(string type, string no, DateTime? date)
        => no.Trim().Length == 0 ? "" : $"{type.Trim().ToLowerInvariant()}|{no.Trim().ToLowerInvariant()}|{date:yyyyMMdd}";

    private sealed record TrailRow(string Type, string No, DateTime? Date, string By, DateTime? At, bool Altered);

    private static List<TrailRow> ReadTrail(string path, int sheetIndex, bool dayFirst)
    {
        var done = new List<TrailRow>();
        Dictionary<string, int>? col = null;
        var seen = 0;
        var fallbackType = "";
        var fallbackNo = "";          // the audit report leaves the repeated cells in a run blank
        DateTime? fallbackDate = null;
        foreach (var row in Xlsx.Stream(path, sheetIndex))
        {
            seen++;
            if (col == null)
            {
                // The header must show within forty rows. Otherwise the list comes back empty and
                // JoinTrail throws.
                if (seen > 40) return done;
                var m = new Dictionary<string, int>();
                for (var c = 0; c < row.Count; c++)
                {
                    var f = FieldOf(row[c]);
                    if (f != null && !m.ContainsKey(f)) m[f] = c;
                }
                // A trail header needs a voucher number plus a user, a time or an alteration flag.
                // It needs no date or amount, which MapHeader would insist on.
                if (m.ContainsKey("vno") && (m.ContainsKey("by") || m.ContainsKey("at") || m.ContainsKey("altered"))) col = m;
                continue;
            }
            // A column index past the end of a short row reads as blank.
            string Cell(string field) => col.TryGetValue(field, out var ix) && ix < row.Count ? (row[ix] ?? "").Trim() : "";
            var no = Cell("vno"); var type = Cell("vtype"); var date = Xlsx.Date(Cell("date"), dayFirst);
            // Fallbacks update before the skips below, so a row dropped for carrying no user still
            // passes its number, type and date down.
            if (no.Length > 0) fallbackNo = no; else no = fallbackNo;
            // An unfilled cell carries the last one down rather than marking a new voucher.
            if (type.Length > 0) fallbackType = type; else type = fallbackType;
            if (date.HasValue) fallbackDate = date; else date = fallbackDate;
            if (no.Length == 0) continue;
            var by = Cell("by"); var at = Xlsx.Date(Cell("at"), dayFirst); var alt = IsAltered(Cell("altered"));
            if (by.Length == 0 && at == null && !alt) continue;   // nothing in it to join
            // The type is normalised here so it compares with the daybook rows' normalised type in
            // the first join key.
            done.Add(new TrailRow(VoucherTypes.Norm(type), no, date, by, at, alt));
        }
        return done;
    }

    public static Read ReadWorkbook(
        string path,
        int sheetIndex = 0,
        IReadOnlyDictionary<string, int>? map = null,
        int? headerRow = null,
        bool dayFirst = true)
    {
        // Without an explicit sheet and without a hand map the reader looks at every sheet and takes the one with the most lines under a recognised header.
        if (map == null && headerRow == null && sheetIndex == 0)
            sheetIndex = PickSheet(path);
        var book = new Read { DayFirst = dayFirst };
        // The map is copied so the caller's dictionary is never changed by the reader.
        var col = map == null ? null : new Dictionary<string, int>(map);
        if (col != null) { book.Columns = col; book.HeaderRow = headerRow ?? 1; book.Dialect = "Columns mapped by hand"; }
        DateTime? prevDate = null;
        var prevNo = ""; var prevType = ""; var prevModeType = ""; var seen = 0;
        foreach (var row in Xlsx.Stream(path, sheetIndex))
        {
            seen++;
            string Cell(string field) => col!.TryGetValue(field, out var ix) && ix < row.Count ? (row[ix] ?? "").Trim() : "";
            // With a hand map, col is set from the start, so the header search never runs and rows
            // up to HeaderRow are simply dropped.
            if (map != null && seen <= book.HeaderRow) continue;
            if (col == null)
            {
                // An explicit header row without a map is a starting point, not a fixed header.
                // The search runs from that row on, and the forty-row limit below applies only
                // when no header row was given.
                if (headerRow is { } hr && seen < hr) continue;
                if (seen > 40 && headerRow == null) break;
                if (MapHeader(row) is { } h2)
                {
                    col = h2; var names = row.ToList();
                    book.HeaderRow = seen; book.Columns = h2; book.Dialect = DialectOf(h2, names);
                }
                continue;
            }
            var aLedger = Cell("ledger");
            var date = Cell("date"); var ds = Xlsx.Date(date, dayFirst);
            var dr = Amount(Cell("debit"), Cell("credit"), Cell("amount"), Cell("drcr"), out var negWritten);
            if (negWritten) book.NegativesNormalised++;
            // A row counts as a spacer only if it has no ledger, no date text and no amount at
            // all. Anything else carries the number, type and date down from above.
            if (aLedger.Length == 0 && date.Length == 0 && dr == null) continue;   // a spacer
            // A date cell that does not parse leaves the earlier date in force, so the row is
            // filed under the previous date rather than skipped.
            if (ds != null) prevDate = ds;
            var no = Cell("vno"); var type = Cell("vtype");
            if (no.Length > 0) prevNo = no; else no = prevNo;
            if (type.Length > 0) { prevType = type; prevModeType = VoucherTypes.Norm(type); }
            var vtype = type.Length > 0 ? VoucherTypes.Norm(type) : prevModeType;
            // Only rows before any readable date are skipped. Skipped counts every one, but
            // warnings stop at twenty.
            if (prevDate == null) { book.Skipped++; if (book.Warnings.Count < 20) book.Warnings.Add($"Row {seen}: no date, and no earlier row to carry one down from."); continue; }
            book.LinesRead++;
            // A missing type becomes "Other" for the normalised type, while the raw type carries
            // the last one written. A row with no amount is kept at zero.
            book.Rows.Add(new DayRow(seen, prevDate.Value, vtype.Length > 0 ? vtype : "Other", type.Length > 0 ? type : prevType, no,
                aLedger,
                dr ?? 0, Cell("narration"), Cell("by"), Xlsx.Date(Cell("at"), dayFirst), IsAltered(Cell("altered")), Cell("cost"))
            { Party = Cell("party"), InvoiceNo = Cell("invno"), InvoiceDate = Xlsx.Date(Cell("invdate"), dayFirst), Gstin = Cell("gstin") });
        }
        if (col == null)
            throw new InvalidDataException("No daybook could be found in that workbook — nothing in the first forty rows names a date, an account and an amount. Map the columns by hand, or use PUBLISH A BLANK DAYBOOK and paste the book into it.");
        return book;
    }

    /// <summary>The sheet most likely to be the daybook: of the sheets with a recognised header in their first forty rows, the one with the most filled rows under it, counted up to row 250.</summary>
    private static int PickSheet(string path)
    {
        int count;
        // If the sheets cannot be counted, the reader falls back to the first sheet.
        try { count = Xlsx.SheetCount(path); } catch (Exception) { return 0; }
        var best = 0; var bestScore = -1;
        for (var s = 0; s < count; s++)
        {
            var seen = 0; var headers = 0; var done = 0;
            try
            {
                foreach (var row in Xlsx.Stream(path, s))
                {
                    seen++;
                    if (headers == 0)
                    {
                        if (seen > 40) break;
                        if (MapHeader(row) != null) headers++;
                        continue;
                    }
                    if (row.Any(c => (c ?? "").Trim().Length > 0)) done++;
                    // Counting stops at about row 250, so two long sheets can tie. The strict
                    // comparison below then keeps the earlier sheet.
                    if (seen > 250) break;
                }
            }
            catch (Exception) { continue; }
            // bestScore starts at -1, so a header with nothing under it still beats a sheet with
            // no header. If no sheet has one, sheet 0 is returned.
            if (headers > 0 && done > bestScore) { bestScore = done; best = s; }
        }
        return best;
    }

    /// <summary>
    /// A line's signed amount, debits positive. Separate debit and credit columns are netted; otherwise a single amount column is signed by its Dr / Cr (or SAP's S / H) indicator, and taken as written where there is none. <paramref name="negativeWritten"/> is set where a debit or credit column itself holds a negative.
    /// </summary>
    private static double? Amount(string debit, string credit, string amount, string drcr, out bool negativeWritten)
    {
        negativeWritten = false;
        var d = TrialBalanceImport.Num(debit);
        var c = TrialBalanceImport.Num(credit);
        // Debit and credit columns take precedence over an amount column whenever either one
        // parses. Debit blank and credit 118000 gives -118000.
        if (d != null || c != null)
        {
            // The value is netted as written, so a debit of -500 returns -500 and is only counted.
            if ((d ?? 0) < 0 || (c ?? 0) < 0) negativeWritten = true;
            return (d ?? 0) - (c ?? 0);
        }
        var amt = TrialBalanceImport.Num(amount);
        if (amt == null) return null;
        var ind = drcr.Trim().ToUpperInvariant();
        // The indicator overrides the sign in the cell. "H" with 118000 gives -118000, and "S"
        // with -100000 gives 100000. An unknown indicator leaves the amount as written.
        if (ind is "H" or "CR" or "C" or "CREDIT") return -Math.Abs(amt.Value);
        if (ind is "S" or "DR" or "D" or "DEBIT") return Math.Abs(amt.Value);
        return amt;
    }

    /// <summary>Whether an "altered" cell marks the line as changed after it was made: "Yes", the word itself, a date or a count above nought. Blank, "No" and nought do not.</summary>
    private static bool IsAltered(string cell)
    {
        var v = cell.Trim().ToLowerInvariant();
        if (v.Length == 0 || v is "no" or "n" or "false" or "-") return false;
        // Any text Num cannot read as a number ("Yes", "Cancelled") counts as altered. A number
        // counts unless it is zero.
        return TrialBalanceImport.Num(v) is not { } n || n != 0;
    }

    /// <summary>Lines put back together into vouchers by type, number and date, in the order each voucher was first seen.</summary>
    public static List<Voucher> Group(IEnumerable<DayRow> rows)
    {
        var map = new Dictionary<string, Voucher>();
        var order = new List<Voucher>();
        foreach (var r in rows)
        {
            // Unlike Key, this is case-sensitive and untrimmed beyond the reader's own trimming,
            // so "pur/0001" and "PUR/0001" become two vouchers. Lines with no number form one
            // voucher per type and date.
            var k = $"{r.VoucherType}|{r.VoucherNo}|{r.Date:yyyyMMdd}";
            if (!map.TryGetValue(k, out var v)) { v = new Voucher { Type = r.VoucherType, No = r.VoucherNo, Date = r.Date }; map[k] = v; order.Add(v); }
            v.Legs.Add(r);
        }
        return order;
    }

    // ── The blank daybook worksheet ──

    public const string TemplateSheet = "Daybook";

    /// <summary>
    /// Which accounting software the columns look like, named the way the owner would know it.
    /// </summary>
    public static string DialectOf(IReadOnlyDictionary<string, int> col, IReadOnlyList<string> headers)
    {
        // Headers are joined with spaces so a match cannot span two headings. Tally is tested
        // first, so a sheet with both "Vch No" and "Document Number" reads as Tally.
        var h = string.Join(" ", headers.Select(Norm));
        if (h.Contains("vchtype") || h.Contains("vchno")) return "Tally Prime / ERP 9 Day Book";
        if (h.Contains("glaccount") || h.Contains("amountinlocalcurrency") || h.Contains("documentnumber") || h.Contains("blart") || h.Contains("subledger")) return "SAP G/L and sub-ledger line items";
        if (h.Contains("transactiontype") || h.Contains("transactionnumber")) return "Cloud / retail journal report (Zoho, QuickBooks, Marg, Vyapar)";
        // This applies only when all three audit-trail fields were found.
        if (col.ContainsKey("by") && col.ContainsKey("at") && col.ContainsKey("altered")) return "The app's own daybook template";
        return "Recognised by its column headings";
    }

    /// <summary>Writes the blank daybook workbook: the template sheet with its voucher-type list, an explainer, and one example sheet per accounting software.</summary>
    public static void SaveTemplate(string path)
    {
        var wb = new XlsxBook();
        var s = wb.Add(TemplateSheet);
        var headers = new[] { "Date", "Voucher Type", "Voucher No", "Ledger", "Debit", "Credit", "Narration", "Entered By", "Entered At", "Altered", "Cost Centre" };
        for (var c = 0; c < headers.Length; c++)
            s.At(1, c + 1, XlsxBook.Lit(headers[c])).Bold().Fill("EFEFEF").Wrap();
        // The warning style lets a user keep a type not in the list. The prompt text matches how
        // unknown types are read.
        s.Dropdown("B2:B2000", "VchTypes", true, "warning", "Not one of the standard types", "Anything else is kept as written and treated as a journal, which is the conservative reading. Continue?");
        for (var r = 2; r <= 2000; r++)
        {
            s.At(r, 1).Num("dd-mm-yyyy").Input();
            s.At(r, 9).Num("dd-mm-yyyy hh:mm").Input();
            s.At(r, 5).Num("#,##0.00").Input();
            s.At(r, 6).Num("#,##0.00").Input();
        }
        s.SetWidths(12, 16, 14, 40, 15, 15, 46, 16, 18, 12, 18);
        s.Freeze = "A2";

        var lists = wb.Add("Lists");
        lists.Hidden = true;
        for (var i = 0; i < VoucherTypes.All.Length; i++) lists.At(i + 1, 1, XlsxBook.Lit(VoucherTypes.All[i]));
        // The named range spans exactly the rows written to the list sheet, so the dropdown offers
        // every type and no blanks.
        wb.Name("VchTypes", $"Lists!$A$1:$A${VoucherTypes.All.Length}");

        var help = wb.Add("What each column is");
        (string Field, string What)[] rows =
        {
            ("Date", "The voucher date — the date the entry belongs to in the books."),
            ("Voucher Type", "Sales, Purchase, Receipt, Payment, Contra, Journal, Credit Note, Debit Note or Stock. Anything else is kept as written and read as a journal."),
            ("Voucher No", "The series number. Every line of one voucher carries the same number — that is what puts the two sides of an entry back together."),
            ("Ledger", "The account name exactly as the books have it. Do not tidy the names: they are matched against the trial balance already grouped in the audit file."),
            ("Debit / Credit", "One of the two, per line. A voucher's debits must equal its credits."),
            ("Narration", "What the entry is for. A journal with no narration is itself a finding."),
            ("Entered By", "The user who created the entry in the accounting software — not who signed the voucher."),
            ("Entered At", "When it was created, with the time. This is NOT the voucher date, and the gap between the two is the whole of the audit-trail testing under Rule 11(g)."),
            ("Altered", "Yes where the voucher was modified, cancelled or deleted after it was first created."),
            ("Cost Centre", "Carried through and shown against any entry queried. Nothing is derived from it.")
        };
        help.At(1, 1, XlsxBook.Lit("Filling this in")).Bold().Size(14);
        help.At(2, 1, XlsxBook.Lit("One row per line of a voucher. If an entry debits one account and credits two, that is three rows, all carrying the same date, type and voucher number.")).Wrap();
        var r2 = 4;
        foreach (var (field, what) in rows) { help.At(r2, 1, XlsxBook.Lit(field)).Bold(); help.At(r2++, 2, XlsxBook.Lit(what)).Wrap(); }
        // The gap of one row separates this note from the column table.
        help.At(r2 + 1, 1, XlsxBook.Lit("The last four columns are optional. Where the software cannot export them, leave them empty — the working paper then says the audit-trail tests were not run, which is the honest answer, rather than reporting that they found nothing.")).Italic(10).Wrap();
        help.SetWidths(20, 96);

        // One example worksheet per accounting software, each carrying the names that software gives the fields.
        (string Sheet, string[] Headers, string[][] Lines, string Note)[] dialects =
        {
            ("Tally — Day Book", new[] { "Date", "Particulars", "Vch Type", "Vch No.", "Debit", "Credit", "Narration", "Entered By", "Entered At", "Altered" },
             new[] { new[] { "01-04-2025", "ABC Traders", "Purchase", "PUR/0001", "", "118000", "Being goods purchased vide bill 221", "data.entry", "01-04-2025 10:22", "" },
                     new[] { "01-04-2025", "Purchases", "Purchase", "PUR/0001", "100000", "", "Being goods purchased vide bill 221", "data.entry", "01-04-2025 10:22", "" } },
             "Export the Day Book for the whole year with these columns (Gateway of Tally → Display → Day Book → F2 period → export to Excel). Tally puts “Entered By / Entered At / Altered” in its Audit and Alteration reports, not the Day Book — send those as a second file and the tool joins them."),
            ("SAP — Document Journal", new[] { "Posting Date", "Document Date", "Document Number", "Document Type", "G/L Account", "Sub-ledger Account", "Account Name", "Amount in Local Currency", "Debit/Credit Ind.", "Text", "User Name", "Entry Date", "Cost Center", "Profit Center" },
             new[] { new[] { "01.04.2025", "31.03.2025", "1900000123", "KR", "", "0000401001", "ABC Traders", "118000", "H", "Goods purchased bill 221", "RAMESH", "01.04.2025", "", "PC-100" },
                     new[] { "01.04.2025", "31.03.2025", "1900000123", "KR", "0000500100", "", "Purchases – Trading", "100000", "S", "Goods purchased bill 221", "RAMESH", "01.04.2025", "CC-2200", "PC-100" } },
             "An FB03 / S_ALR document journal, or an FBL3N + FBL1N + FBL5N line-item extract combined. Keep the Document Type (BLART — KR, KZ, DR, DZ, SA, AB…) and both the G/L and the sub-ledger (customer / vendor) account columns: the sub-ledger line is where the counterparty is. SHKZG S = debit, H = credit."),
            ("Zoho / Cloud — Journal", new[] { "Transaction Date", "Transaction Type", "Transaction Number", "Account", "Debit", "Credit", "Description" },
             new[] { new[] { "2025-04-01", "Vendor Payment", "1", "ABC Traders", "", "118000", "Payment for bill 221" },
                     new[] { "2025-04-01", "Vendor Payment", "1", "HDFC Bank", "118000", "", "Payment for bill 221" } },
             "Zoho Books, QuickBooks, Marg or Vyapar: run the Journal Report (not the ledger) for the whole year and export to Excel. Any report with a date, an account, a debit / credit and a transaction number is read."),
            ("Other ERPs", Array.Empty<string>(), Array.Empty<string[]>(),
             "If your software is none of the above, export any journal or day-book report covering the whole year and paste it into the “Daybook” sheet, or send it as-is. The reader matches columns by their headings, so the names do not have to be exact — it needs a date, an account / ledger name, an amount (one signed column, or separate debit and credit), and a voucher / document number. Narration, the user, the entry timestamp and an “altered” flag are optional and unlock the audit-trail tests.")
        };
        foreach (var (sheet, headers2, lines, note) in dialects)
        {
            var d = wb.Add(sheet);
            d.At(1, 1, XlsxBook.Lit("EXAMPLE — " + note)).Italic(10).Wrap();
            // Headings sit on row 3, under the note on row 1. Freezing at A4 keeps both in view.
            for (var c = 0; c < headers2.Length; c++) d.At(3, c + 1, XlsxBook.Lit(headers2[c])).Bold().Fill("EFEFEF").Wrap();
            for (var r = 0; r < lines.Length; r++)
                for (var c = 0; c < lines[r].Length; c++)
                    if (lines[r][c].Length > 0) d.At(4 + r, c + 1, XlsxBook.Lit(lines[r][c]));
            // Sheets with no headings hold only the note, so one wide column is set for it.
            if (headers2.Length > 0) { d.Freeze = "A4"; d.SetWidths(headers2.Select((_, i) => i is 0 or 6 or 9 ? 34.0 : 16).ToArray()); }
            else d.SetWidths(120);
        }

        // The hidden list goes last.
        var first = new[] { TemplateSheet, "What each column is" }.Concat(dialects.Select(d => d.Sheet)).Append("Lists").ToArray();
        wb.Order(first);
        wb.Save(path);
    }

    public static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);
        // This gives 64 lower-case hex characters of SHA-256 over the file's bytes, so any
        // byte-level difference gives a different hash.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Invariant culture groups in thousands, so 118000.4 gives "118,000" whatever the machine's
    /// locale.
    /// </summary>
    internal static string Money(double v) => v.ToString("N0", CultureInfo.InvariantCulture);

    public sealed class Read
    {
        /// <summary>The 1-based workbook row carrying headers.</summary>
        public int HeaderRow { get; set; }
        public List<DayRow> Rows { get; } = new();
        public Dictionary<string, int> Columns { get; set; } = new();
        public string Dialect { get; set; } = "";
        public int LinesRead { get; set; }
        public int Skipped { get; set; }
        /// <summary>Lines where a debit or credit column itself held a negative amount.</summary>
        public int NegativesNormalised { get; set; }
        /// <summary>
        /// This counts daybook lines that found a trail row, as set by JoinTrail.
        /// </summary>
        public int TrailMatched { get; set; }
        /// <summary>
        /// This is kept so JoinTrail parses trail dates the same way the daybook's were parsed.
        /// </summary>
        public bool DayFirst { get; set; } = true;
        public List<string> Warnings { get; } = new();
        public string TrailSource { get; set; } = "";
        /// <summary>
        /// The lines are regrouped on every call, so changes to Rows show up.
        /// </summary>
        public List<Voucher> Vouchers() => DaybookReader.Group(Rows);
    }
}
