using System.Globalization;
using System.Text.RegularExpressions;

namespace JalriVex.Core.Dues;

//  The challans the register reads: the EPFO combined challan and payment confirmation, the ESIC
//  challan, the income-tax challan ITNS 281 (TDS and TCS) and the GST challan PMT-06.
//
//  Every figure is a labelled value on the page: the label's own line, else the line below it.
public static class Challans
{
    /// <summary>
    /// The contribution split a supporting document states: the employees' share and, where it
    /// says, the employer's. Scope "E" is a figure for the whole establishment, "P" a page total
    /// of a listing that runs on.
    /// </summary>
    public sealed record WageSplit(string Head, string Period, string PartyId, string Scope,
        double Employee, double? Employer, double? EmployerEpf, double? Total);

    const RegexOptions I = RegexOptions.IgnoreCase;

    /// <summary>
    /// Shape of a TAN: four letters, five digits, a letter.
    /// </summary>
    const string Tan = @"\b[A-Z]{4}\d{5}[A-Z]\b";
    const string Gstin = @"\b\d{2}[A-Z]{5}\d{4}[A-Z][A-Z0-9]Z[A-Z0-9]\b";
    /// <summary>
    /// Section codes such as 94C, 194J, 92B and 206CE. The TCS codes may drop their leading "20".
    /// </summary>
    const string NatureCode = @"\b(?:1?9[2-6][A-Z]{0,2}|4[A-Z][A-Z0-9]|(?:20)?6C[A-Z]{1,2})\b";

    // ------------------------------------------------------------------ classify

    /// <summary>The head a document pays: its own words first, then the folder and file it came in.</summary>
    public static string Classify(LineDoc doc, string path)
    {
        // The document's own words come first, and the folder and file name are used only when
        // they say nothing. The one override is when the text shows an income-tax challan with no
        // nature code: it reads as TDS, but a TCS folder turns it to TCS.
        var head = FromText(doc);
        var named = FromPath(path);
        if (head == "TDS" && named == "TCS" && Nature(doc).Length == 0) return "TCS";
        return head != "UNKNOWN" ? head : named;
    }

    /// <summary>
    /// The first pattern that matches wins, so the order GST, PF, ESI and income tax decides
    /// documents that mention more than one.
    /// </summary>
    internal static string FromText(LineDoc doc)
    {
        var t = doc.Joined;
        if (Regex.IsMatch(t, @"PMT\s*-?\s*06|\bCPIN\b|Goods\s+and\s+Services\s+Tax|\bGSTIN\b", I)) return "GST";
        if (Regex.IsMatch(t, @"Provident\s+Fund|\bEPFO\b|\bTRRN\b|COMBINED\s+CHALLAN|\bECR\b", I)) return "PF";
        if (Regex.IsMatch(t, @"State\s+Insurance|\bESIC\b|\bESI\b", I)) return "ESI";
        if (Regex.IsMatch(t, @"ITNS\s*(?:No\.?)?\s*[:.\-]?\s*281", I) ||
            (Regex.IsMatch(t, Tan) && Regex.IsMatch(t, @"Income\s*Tax|\bBSR\b|Tax\s+(?:Deducted|Collected)", I)))
        {
            var code = Nature(doc);
            // A 6C code, with or without its "20", is a collection, so the challan is TCS; any
            // other code means TDS.
            if (code.Length > 0) return Regex.IsMatch(code, "^(?:20)?6C") ? "TCS" : "TDS";
            return Regex.IsMatch(t, @"Tax\s+Collected\s+at\s+Source", I) ? "TCS" : "TDS";
        }
        return "UNKNOWN";
    }

    // The innermost folder or file name that names a head.
    private static string FromPath(string path)
    {
        // A null path is taken as empty. Parts are searched from the file name inward, and within
        // a part the first token that names a head wins.
        var parts = (path ?? "").Split('/', '\\');
        for (var i = parts.Length - 1; i >= 0; i--)
            foreach (var token in Regex.Split(parts[i].ToUpperInvariant(), @"[^A-Z0-9]+"))
                switch (token)
                {
                    case "PF" or "EPF" or "EPFO" or "ECR": return "PF";
                    case "ESI" or "ESIC": return "ESI";
                    case "TDS": return "TDS";
                    case "TCS": return "TCS";
                    case "GST" or "PMT06": return "GST";
                }
        return "UNKNOWN";
    }

    // The nature-of-payment code of an income-tax challan: 94C, 92B, 6CE …
    private static string Nature(LineDoc d) =>
        Find(d, s => Regex.Match(s, NatureCode).Value, @"Nature\s*of\s*Payment", @"Section\s*(?:Code)?\s*:");

    // --------------------------------------------------------------------- parse

    /// <summary>The register's row for one challan of a known head.</summary>
    public static ChallanRow Parse(string head, LineDoc d, ChallanContext ctx)
    {
        // Only PF, ESI and GST return a period. An income-tax row takes the file-name hint or gets
        // a caution.
        var row = new ChallanRow { Head = head, Filename = ctx.Filename };
        var period = "";
        switch (head)
        {
            case "PF": period = Pf(d, row); break;
            case "ESI": period = Esi(d, row); break;
            case "TDS" or "TCS": IncomeTax(d, row); break;
            case "GST": period = Gst(d, row); break;
        }

        if (period.Length > 0) row.Period = period;
        else if (ctx.PeriodHint.Length > 0)
        {
            row.Period = ctx.PeriodHint;
            // Only PF and ESI are cautioned about a borrowed month, because there it is a wage
            // month their due date rests on.
            if (head is "PF" or "ESI")
                Caution(row, $"the wage month is not printed on this challan; it is taken from the file name ({ctx.PeriodHint})");
        }
        else
            Caution(row, "the period could not be read — neither the challan nor the file name names the month, so its due date cannot be worked out");

        // Every parser falls back to 0, so 0 here means no figure was found.
        if (row.Amount == 0) Caution(row, "no amount could be read off this challan");
        if (row.PaidOn.Length == 0) Caution(row, "the date of payment could not be read");
        return row;
    }

    private static string Pf(LineDoc d, ChallanRow r)
    {
        // The labelled establishment id comes first. Failing that, the first token of five letters
        // and ten digits anywhere on the page is used.
        Put(r, "establishment_id", Or(Find(d, Pat(@"\b[A-Z]{5}\d{7,17}\b"), @"Establishment\s*(?:Code|ID|No)"),
            Regex.Match(d.Joined, @"\b[A-Z]{5}\d{10}\b").Value));
        Put(r, "establishment_name", Find(d, Txt, @"Establishment\s*Name", @"Name\s*of\s*(?:the\s*)?Establishment"));
        Put(r, "total_members", Find(d, Pat(@"\d[\d,]*"), @"Total\s*(?:Members|Subscribers)", @"No\.?\s*of\s*(?:Members|Subscribers|Employees)"));
        Put(r, "ecr_id", Find(d, Pat(@"[A-Z0-9]{6,}"), @"ECR\s*(?:ID|No\.?)"));
        Put(r, "lin", Find(d, Pat(@"\d{10}"), @"\bLIN\b"));
        Put(r, "challan_status", Find(d, Txt, @"Challan\s*Status", @"Payment\s*Status", @"\bStatus\b"));
        Put(r, "crn", Find(d, Pat(@"[A-Z0-9]{6,}"), @"\bCRN\b"));
        Put(r, "bank", Find(d, Txt, @"Bank\s*Name", @"Name\s*of\s*(?:the\s*)?Bank", @"Paid\s*through"));
        Put(r, "generated_on", Find(d, Date, @"Generated\s*On", @"Challan\s*(?:Generation\s*)?Date", @"Created\s*On"));

        string[] keys = ["ac1_employer", "ac2_admin", "ac10_pension", "ac21_edli", "ac22"];
        string[] numbers = ["1", "2", "10", "21", "22"];
        var (grid, total, employee) = PfGrid(d);
        for (var k = 0; k < keys.Length; k++)
            Put(r, keys[k], grid != null ? Num(grid[k]) : Find(d, Amt, $@"A/?C\.?\s*(?:No\.?\s*)?0?{numbers[k]}(?!\d)"));

        r.Reference = Find(d, Pat(@"\b\d{13}\b"), @"\bTRRN\b");
        r.PaidOn = Find(d, Date, @"Payment\s*(?:Confirmation\s*)?Date", @"Date\s*of\s*(?:Payment|Credit|Realisation)",
            @"Paid\s*(?:On|Date)", @"Transaction\s*Date", @"Presentation\s*Date");
        // Amount order: the grid's total, then a labelled total, then the sum of the account
        // figures, then 0.
        r.Amount = total ?? Money.Parse(Find(d, Amt, @"Grand\s*Total", @"Total\s*Amount(?:\s*Paid)?", @"Amount\s*Paid",
            @"Total\s*(?:Challan\s*)?Amount", @"Total\s*Payable")) ?? Sum(r, keys) ?? 0;
        // The employer's share is what the payment holds beyond the employees'. An amount of 10000
        // with an employee share of 3600 gives 6400.
        if (employee is > 0 && r.Amount > 0)
        {
            r.Fields["employee_contribution"] = Num(employee.Value);
            r.Fields["employer_contribution"] = Num(Math.Round(r.Amount - employee.Value, 2));
        }
        return MonthOf(Find(d, Txt, @"Wage\s*Month", @"Wage\s*Period", @"Dues\s*for\s*the\s*(?:wage\s*)?month\s*of",
            @"Contribution\s*Month", @"Month\s*(?:&|and)\s*Year"));
    }

    // The account table of a combined challan: a header naming the accounts, then rows of figures,
    // the Grand Total row giving A/c 1, 2, 10, 21, 22 and the challan's total.
    private static (double[]? Accounts, double? Total, double? Employee) PfGrid(LineDoc d)
    {
        double[]? accounts = null;
        double? total = null, employee = null;
        // At least four of the five account names on one line mark the grid's header.
        var header = new Regex(@"A/?C\.?\s*(?:No\.?\s*)?0?(?:1|2|10|21|22)(?!\d)", I);
        var at = -1;
        for (var i = 0; i < d.Lines.Count && at < 0; i++)
            if (header.Matches(Line(d.Lines[i])).Count >= 4) at = i;
        if (at < 0) return (null, null, null);
        for (var i = at + 1; i < d.Lines.Count; i++)
        {
            var s = Line(d.Lines[i]);
            var figures = Figures(d.Lines[i]);
            // Lines with fewer than five figures are not grid rows. The first Employee's Share row
            // supplies its first figure, and later ones are ignored.
            if (figures.Count < 5) continue;
            if (Regex.IsMatch(s, @"Employee['’]?s?\s*Share", I)) employee ??= figures[0];
            if (!Regex.IsMatch(s, @"Grand\s*Total|^\s*Total\b", I)) continue;
            accounts = figures.Take(5).ToArray();
            // A sixth figure on the total row is the challan total; without one, the five accounts
            // are summed.
            total = figures.Count > 5 ? figures[5] : accounts.Sum();
            break;
        }
        return (accounts, total, employee);
    }

    private static string Esi(LineDoc d, ChallanRow r)
    {
        // A code of 17 to 24 characters with spaces or hyphens inside is read with those removed.
        // Otherwise the text after the label is kept as printed.
        Put(r, "employer_code", Or(Find(d, s => Regex.Replace(Regex.Match(s, @"\d[\d\s-]{15,22}\d").Value, @"[\s-]", ""),
            @"Employer['’]?s?\s*Code"), Find(d, Txt, @"Employer['’]?s?\s*Code")));
        Put(r, "employer_name", Find(d, Txt, @"Employer['’]?s?\s*Name", @"Name\s*of\s*(?:the\s*)?Employer"));
        Put(r, "number_of_employees", Find(d, Pat(@"\d[\d,]*"), @"No\.?\s*of\s*(?:Employees|IPs?)\b", @"Number\s*of\s*Employees", @"Total\s*(?:IPs|Employees)"));
        Put(r, "employee_contribution", Find(d, Amt, @"(?:IP|Employees?['’]?s?)\s*(?:Share|Contribution)"));
        Put(r, "employer_contribution", Find(d, Amt, @"Employer['’]?s?\s*(?:Share|Contribution)"));
        Put(r, "challan_created_date", Find(d, Date, @"Challan\s*Created\s*(?:Date|On)", @"Created\s*(?:Date|On)"));
        Put(r, "transaction_number", Find(d, Pat(@"[A-Z0-9]{6,}"), @"Transaction\s*(?:Number|No\.?|ID)"));
        Put(r, "transaction_status", Find(d, Txt, @"Transaction\s*Status", @"Payment\s*Status", @"\bStatus\b"));

        // The challan number comes first, then the transaction number.
        r.Reference = Or(Find(d, Pat(@"\d{6,}"), @"Challan\s*(?:Number|No\.?)"), r.Fields.GetValueOrDefault("transaction_number", ""));
        r.PaidOn = Find(d, Date, @"Challan\s*Submitted\s*(?:Date|On)", @"Paid\s*(?:On|Date)", @"Payment\s*Date",
            @"Date\s*of\s*(?:Payment|Deposit)", @"Transaction\s*Date", @"Submitted\s*(?:Date|On)");
        r.Amount = Money.Parse(Find(d, Amt, @"Amount\s*Paid", @"Total\s*Amount", @"Challan\s*Amount", @"Total\s*Contribution",
            @"^\s*Amount\b")) ?? Sum(r, ["employee_contribution", "employer_contribution"]) ?? 0;
        // The lookbehind stops the bare Period label from matching inside "Challan Period", which
        // was already tried and gave nothing.
        return MonthOf(Find(d, Txt, @"Challan\s*Period", @"Contribution\s*(?:Period|Month)", @"Wage\s*Month",
            @"(?<!Challan\s)\bPeriod\b", @"\bMonth\b"));
    }

    private static void IncomeTax(LineDoc d, ChallanRow r)
    {
        Put(r, "tan", Or(Find(d, Pat(Tan), @"\bTAN\b"), Regex.Match(d.Joined, Tan).Value));
        Put(r, "name", Find(d, Txt, @"Name\s*of\s*(?:the\s*)?(?:Deductor|Collector|Taxpayer|Assessee)", @"^\s*(?:Full\s*)?Name\b"));
        Put(r, "section_code", Nature(d));
        Put(r, "nature_of_payment", Find(d, Txt, @"Nature\s*of\s*Payment"));
        Put(r, "assessment_year", Find(d, Pat(@"20\d{2}\s*-\s*\d{2,4}"), @"Assessment\s*Year"));
        Put(r, "financial_year", Find(d, Pat(@"20\d{2}\s*-\s*\d{2,4}"), @"Financial\s*Year"));
        Put(r, "major_head", Find(d, Txt, @"Major\s*Head"));
        Put(r, "minor_head", Find(d, Txt, @"Minor\s*Head", @"Type\s*of\s*Payment"));
        Put(r, "bsr_code", Find(d, Pat(@"\b\d{7}\b"), @"BSR\s*Code"));
        // The lookahead skips a "Challan No./ITNS" label, whose value is the form number and not
        // the serial.
        Put(r, "challan_no", Find(d, Pat(@"\b\d{5}\b"), @"Challan\s*(?:Serial\s*|Sr\.?\s*)?(?:No|Number)\.?(?!\s*/?\s*ITNS)"));
        Put(r, "tender_date", Find(d, Date, @"Tender\s*Date"));
        Put(r, "mode_of_payment", Find(d, Txt, @"Mode\s*of\s*Payment", @"Payment\s*Mode"));
        Put(r, "bank", Find(d, Txt, @"Bank\s*Name", @"Name\s*of\s*(?:the\s*)?Bank"));
        // Anchored to the start of the line so that "Income Tax" inside a heading or sentence is
        // not read as the tax figure.
        Put(r, "tax", Find(d, Amt, @"^\s*(?:A\s+)?(?:Income\s*)?Tax\b"));
        Put(r, "surcharge", Find(d, Amt, @"Surcharge"));
        Put(r, "cess", Find(d, Amt, @"\bCess\b"));
        Put(r, "interest", Find(d, Amt, @"\bInterest\b"));
        Put(r, "penalty", Find(d, Amt, @"\bPenalty\b"));
        // The section 234E label is tried first; the bare Fee label is used only when it yields
        // nothing.
        Put(r, "fee_234e", Find(d, Amt, @"Fee\s*(?:under|u/s)\s*(?:section\s*)?234E", @"\bFee\b"));

        r.PaidOn = Find(d, Date, @"Date\s*of\s*Deposit", @"Deposit\s*Date", @"Payment\s*Date", @"Date\s*of\s*Payment",
            @"Paid\s*On", @"Transaction\s*Date", @"Tender\s*Date");
        // TDS and TCS share one breakup, so Breakup("TDS") serves both.
        r.Amount = Money.Parse(Find(d, Amt, @"Amount\s*\((?:in\s*)?(?:Rs\.?|₹|INR)\)", @"Total\s*\(A\s*\+[^)]*\)",
            @"Total\s*Amount", @"Amount\s*Paid", @"^\s*Total\b", @"^\s*Amount\b"))
            ?? Sum(r, Breakup("TDS")) ?? 0;
        // The challan identification number: the bank's BSR code, the date of deposit and the serial number.
        var bsr = r.Fields.GetValueOrDefault("bsr_code", "");
        var serial = r.Fields.GetValueOrDefault("challan_no", "");
        var cin = Find(d, Pat(@"\b[A-Z0-9]{15,22}\b"), @"\bCIN\b");
        // A printed CIN is used as it stands. Otherwise it is built as "BSR DDMMYYYY serial". An
        // unreadable date leaves a double space, which is collapsed to one.
        r.Reference = cin.Length > 0 ? cin
            : bsr.Length > 0 && serial.Length > 0 ? $"{bsr} {Compact(r.PaidOn)} {serial}".Replace("  ", " ") : "";
    }

    private static string Gst(LineDoc d, ChallanRow r)
    {
        Put(r, "gstin", Or(Find(d, Pat(Gstin), @"\bGSTIN\b"), Regex.Match(d.Joined, Gstin).Value));
        Put(r, "name", Find(d, Txt, @"Legal\s*Name", @"Name\s*of\s*(?:the\s*)?(?:Taxpayer|Business)", @"^\s*Name\b", @"Trade\s*Name"));
        Put(r, "cpin", Find(d, Pat(@"\b\d{14}\b"), @"\bCPIN\b"));
        Put(r, "cin", Find(d, Pat(@"\b[A-Z0-9]{15,22}\b"), @"\bCIN\b"));
        Put(r, "brn", Find(d, Pat(@"\b[A-Z0-9]{4,}\b"), @"\bBRN\b", @"Bank\s*Ref(?:erence)?\.?\s*(?:No|Number)\.?"));
        Put(r, "bank", Find(d, Txt, @"Bank\s*Name", @"Name\s*of\s*(?:the\s*)?Bank"));
        Put(r, "reason", Find(d, Txt, @"Reason\s*(?:for\s*Challan)?"));
        Put(r, "mode_of_payment", Find(d, Txt, @"Mode\s*of\s*Payment", @"Payment\s*Mode", @"Mode\s*of\s*Deposit"));
        // SGST and UTGST fill one field.
        Put(r, "cgst", RowTotal(d, @"\bCGST\b"));
        Put(r, "sgst", RowTotal(d, @"\b(?:SGST|UTGST)\b"));
        Put(r, "igst", RowTotal(d, @"\bIGST\b"));
        Put(r, "cess", RowTotal(d, @"\bCESS\b"));

        string[] paid = [@"Date\s*of\s*Deposit", @"Deposit\s*Date", @"Payment\s*Date", @"Date\s*of\s*Payment", @"Paid\s*On",
            @"Transaction\s*Date", @"Date\s*of\s*Credit"];
        r.PaidOn = Find(d, Date, paid);
        // The time of deposit is looked for after the same labels as the date.
        Put(r, "deposit_time", Find(d, Pat(@"\b\d{1,2}:\d{2}(?::\d{2})?(?:\s*[AP]M)?"), paid));
        r.Amount = Money.Parse(Find(d, Amt, @"Total\s*Challan\s*Amount", @"Total\s*Amount", @"Grand\s*Total", @"Amount\s*Paid"))
            ?? Sum(r, Breakup("GST")) ?? 0;
        // The CIN comes first, then the CPIN.
        r.Reference = Or(r.Fields.GetValueOrDefault("cin", ""), r.Fields.GetValueOrDefault("cpin", ""));
        return MonthOf(Find(d, Txt, @"Tax\s*Period", @"Return\s*Period", @"(?<!Challan\s)\bPeriod\b"));
    }

    // A row of the GST deposit table: its last figure is the row's total.
    private static string RowTotal(LineDoc d, string label)
    {
        var re = new Regex(label, I);
        foreach (var line in d.Lines)
        {
            if (!re.IsMatch(Line(line))) continue;
            var figures = Figures(line);
            if (figures.Count > 0) return Num(figures[^1]);
        }
        return "";
    }

    // ------------------------------------------------------------------ splits

    /// <summary>The contribution split a supporting PF or ESI document states, or null.</summary>
    public static WageSplit? SplitOf(string head, LineDoc d)
    {
        // Null for any head but PF and ESI, and whenever no positive employee share can be read.
        if (head is not ("PF" or "ESI")) return null;
        var pf = head == "PF";
        var employee = Money.Parse(pf
            ? Find(d, Amt, @"\bEE\s*Share", @"Employee['’]?s?\s*Share", @"EPF\s*Contribution\s*\(?\s*EE", @"Employees?['’]?\s*(?:EPF\s*)?Contribution")
            : Find(d, Amt, @"(?:IP|Employees?['’]?s?)\s*(?:Share|Contribution)"));
        if (employee is not > 0) return null;
        var employerEpf = pf
            ? Money.Parse(Find(d, Amt, @"\bER\s*Share", @"EPF\s*Contribution\s*\(?\s*ER", @"EPF\s*-\s*EPS", @"Diff(?:erence)?\s*(?:Contribution|Remitted)"))
            : null;
        // A PF employer's share is what the payment holds beyond the employees': the register takes it
        // from the challan's own amount, so only ESI states one here.
        var employer = pf ? null : Money.Parse(Find(d, Amt, @"Employer['’]?s?\s*(?:Share|Contribution)"));
        var total = Money.Parse(Find(d, Amt, @"Grand\s*Total", @"Total\s*(?:Contribution|Amount)"));
        // "P" applies only when a page or sub total is printed and no grand total is.
        var scope = Regex.IsMatch(d.Joined, @"Page\s*Total|Sub\s*-?\s*Total", I) && !Regex.IsMatch(d.Joined, @"Grand\s*Total", I)
            ? "P" : "E";
        var period = MonthOf(pf
            ? Find(d, Txt, @"Wage\s*Month", @"Wage\s*Period", @"Contribution\s*Month", @"Month\s*(?:&|and)\s*Year")
            : Find(d, Txt, @"Challan\s*Period", @"Contribution\s*(?:Period|Month)", @"Wage\s*Month", @"\bPeriod\b", @"\bMonth\b"));
        var party = pf
            ? Or(Find(d, Pat(@"\b[A-Z]{5}\d{7,17}\b"), @"Establishment\s*(?:Code|ID|No)"), Regex.Match(d.Joined, @"\b[A-Z]{5}\d{10}\b").Value)
            : Find(d, s => Regex.Replace(Regex.Match(s, @"\d[\d\s-]{15,22}\d").Value, @"[\s-]", ""), @"Employer['’]?s?\s*Code");
        return new WageSplit(head, period, party, scope, employee.Value, employer, employerEpf, total);
    }

    // ---------------------------------------------------------- corroboration

    /// <summary>Whether something else on the document confirms the row's total: the amount
    /// printed in words, or a breakup of heads that adds up to it.</summary>
    public static bool TotalCorroborated(ChallanRow row, LineDoc doc)
    {
        // A row with no amount is never corroborated.
        if (row.Amount <= 0) return false;
        foreach (var line in doc.Lines)
        {
            var s = Line(line);
            if (!Regex.IsMatch(s, @"\bRupees\b|in\s*words|\bOnly\b", I)) continue;
            // The paise clause is cut off first. The words are then compared with the amount
            // rounded to whole rupees, allowing a difference of one.
            var words = Regex.Replace(s, @"(?i)\band\s+\w+\s+paise\b.*$", "");
            if (Money.FromWords(words) is { } w && Math.Abs(w - Math.Round(row.Amount)) <= 1) return true;
        }
        var parts = Breakup(row.Head).Select(k => Money.Parse(row.Fields.GetValueOrDefault(k))).OfType<double>().ToList();
        // A breakup needs at least two readable heads, and their sum must be within one of the
        // amount.
        return parts.Count > 1 && Math.Abs(parts.Sum() - row.Amount) <= 1;
    }

    private static string[] Breakup(string head) => head switch
    {
        "PF" => ["ac1_employer", "ac2_admin", "ac10_pension", "ac21_edli", "ac22"],
        "ESI" => ["employee_contribution", "employer_contribution"],
        "TDS" or "TCS" => ["tax", "surcharge", "cess", "interest", "penalty", "fee_234e"],
        "GST" => ["cgst", "sgst", "igst", "cess"],
        _ => [],
    };

    // ----------------------------------------------------------------- helpers

    private static string Line(IReadOnlyList<Word> line) => string.Join(" ", line.Select(w => w.Text));

    // The value printed after the first label that yields one: on the label's line, else on the next line.
    private static string Find(LineDoc d, Func<string, string> read, params string[] labels)
    {
        foreach (var label in labels)
        {
            var re = new Regex(label, I);
            for (var i = 0; i < d.Lines.Count; i++)
            {
                var s = Line(d.Lines[i]);
                var m = re.Match(s);
                if (!m.Success) continue;
                // Separators between label and value are trimmed. When the label ends its line,
                // the next line is read, but only if it is on the same page. Every line is
                // expected to hold at least one word.
                var after = s[(m.Index + m.Length)..].TrimStart(' ', ':', '-', '.', '=', '#');
                var v = after.Length > 0 ? read(after)
                    : i + 1 < d.Lines.Count && d.Lines[i + 1][0].Page == d.Lines[i][0].Page
                        ? read(Line(d.Lines[i + 1]).TrimStart(' ', ':', '-')) : "";
                if (v.Length > 0) return v;
            }
        }
        return "";
    }

    // A value ends where the next "Label :" on the same line begins.
    private static string Txt(string s) =>
        Regex.Replace(s, @"(?:^[A-Za-z][A-Za-z.()/'&-]{0,40}?|\s+[A-Za-z][A-Za-z .()/'&-]{0,40}?)\s*:(?=\s|$).*$", "").Trim(' ', ':', '-', '|');

    private static string Date(string s) => Money.ParseDate(s);

    // A figure leading the value: "₹ 12,345", "Rs. 1,200/-", "12345.00".
    private static string Amt(string s)
    {
        // Up to ten characters other than digits and slashes, such as "Rs. " or "₹ ", may come
        // before the figure. The brackets are kept for Money.Parse.
        var m = Regex.Match(Txt(s), @"^[^\d/]{0,10}?(\(?\d[\d,]*(?:\.\d+)?\)?)");
        return m.Success && Money.Parse(m.Groups[1].Value) is { } v ? Num(v) : "";
    }

    private static Func<string, string> Pat(string pattern) => s => Regex.Match(s, pattern).Value;

    private static string MonthOf(string raw)
    {
        var m = Money.ParseMonth(raw);
        if (m.Length > 0) return m;
        // A bare MMYYYY is turned into YYYY-MM.
        var mmyyyy = Regex.Match(raw, @"\b(0[1-9]|1[0-2])(20\d{2})\b");
        return mmyyyy.Success ? $"{mmyyyy.Groups[2].Value}-{mmyyyy.Groups[1].Value}" : "";
    }

    // The figures of one printed line, a head code such as "(0005)" left out.
    private static List<double> Figures(IReadOnlyList<Word> line) => line
        .Select(w => w.Text.Trim().TrimStart('₹'))
        .Where(t => Regex.IsMatch(t, @"^\(?\d[\d,]*(?:\.\d+)?\)?(?:/-)?$") && !Regex.IsMatch(t, @"^\(\d{4}\)$"))
        .Select(t => Money.Parse(t)).OfType<double>().ToList();

    /// <summary>
    /// At most two decimals and no group separators: 1200.5 gives "1200.5" and 1200 gives "1200".
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    private static double? Sum(ChallanRow r, string[] keys)
    {
        var parts = keys.Select(k => Money.Parse(r.Fields.GetValueOrDefault(k))).OfType<double>().ToList();
        // Null when nothing parses or the sum is not positive, so the caller goes on to its next
        // fallback.
        return parts.Count > 0 && parts.Sum() > 0 ? Math.Round(parts.Sum(), 2) : null;
    }

    private static string Compact(string isoDate) =>
        isoDate.Length == 10 ? isoDate[8..10] + isoDate[5..7] + isoDate[..4] : "";

    private static string Or(string a, string b) => a.Length > 0 ? a : b;

    private static void Put(ChallanRow r, string key, string value)
    {
        // A blank value never overwrites a field, and values are stored trimmed.
        if (value.Trim().Length > 0) r.Fields[key] = value.Trim();
    }

    private static void Caution(ChallanRow r, string caution) =>
        r.Caution = r.Caution.Length == 0 ? caution : r.Caution + "; " + caution;
}
