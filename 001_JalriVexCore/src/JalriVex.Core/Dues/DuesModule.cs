using System.IO.Compression;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using JalriVex.Core.Storage;

namespace JalriVex.Core.Dues;

//  Compliance payments: PF, ESI, TDS, TCS and GST.
//
//  The PDFs are read as words and their positions, never as the page text as one string.
public static class DuesModule
{
    public static List<DuesModule.Item> ReadFile(byte[] pdf, ChallanContext ctx, ChallanPdf.PageReader ocr)
    {
        ChallanPdf.ChallanRead read = ChallanPdf.Read(pdf, ocr);
        if (read.Words.Count == 0) return new List<DuesModule.Item>
        {
            new DuesModule.Item(ctx.Filename, "UNKNOWN", null, read.Problem ?? "Nothing could be read.", false)
        };
        return ReadWords(read.Words, ctx, read.Ocr, read.Problem, TelvonorBox.IdFor(pdf), read.OcrPages, read.Unreadable);
    }

    // The unread pages that belong to document `n`: each page is assigned to the last document
    // whose first page is at or before it.
    private static int[] Lost(IReadOnlyList<int> unread, IReadOnlyList<int> firstPages, int n)
    {
        int At(int page)
        {
            int k = 0;
            for (int i = 0;
                 i < firstPages.Count;
                 i++) if (firstPages[i] <= page) k = i;
            return k;
        }

        return unread.Where(p => At(p) == n).OrderBy(p => p).ToArray();
    }


    public static List<DuesModule.Item> ReadWords(IReadOnlyList<Word> words, ChallanContext ctx, bool ocr = false,
        string? problem = null, string blobId = "",
        IReadOnlyList<int>? ocrPages = null, IReadOnlyList<int>? unreadPages = null)
    {
        string path = Path.Combine(ctx.FolderPath, ctx.Filename);
        string fileHead = Challans.Classify(new LineDoc(words), path);
        List<List<Word>> segments = ChallanSplit.Segments(words);
        List<int> firstPages =
            segments.Select(s => s.Min(w => w.Page)).ToList();
        List<DuesModule.Item> items = new List<DuesModule.Item>();
        for (int index = 0;
             index < segments.Count;
             index++)
        {
            List<Word> segment = segments[index];
            LineDoc doc = new LineDoc(segment);
            string head = Challans.Classify(doc, path);
            if (head == "UNKNOWN") head = fileHead;
            int i = index + 1;
            int n = segments.Count;
            string name = n > 1 ? $"{ctx.Filename} ({i} of {n})" : ctx.Filename;
            if (head == "UNKNOWN")
            {
                items.Add(new DuesModule.Item(ctx.Filename, head, null,
                    $"{name} does not look like any challan the app knows. File it by hand if it belongs here.",
                    false, i, n));
                continue;
            }

            if (DuesModule.IsSupportingOnly(head, doc))
            {
                items.Add(new DuesModule.Item(ctx.Filename, head, null, null, true, i, n,
                    Challans.SplitOf(head, doc)));
                continue;
            }

            ChallanRow row = Challans.Parse(head, doc, ctx);
            row.BlobId = blobId;
            if (n > 1) row.Filename = $"{ctx.Filename} ({i})";
            HashSet<int> pages = segments[index].Select(w => w.Page).ToHashSet();
            row.Ocr = ocrPages == null ? ocr : ocrPages.Any(pages.Contains);
            // A challan read off a rendered page is flagged when nothing on it confirms the total.
            if (row.Ocr && !Challans.TotalCorroborated(row, doc))
                DuesModule.Add(row,
                    "this challan was read off a rendered page and nothing on it confirms the total — there is no amount printed in words and no breakup that adds up to it, so agree the figure to the document before relying on it");
            if (unreadPages == null)
            {
                if (problem != null) DuesModule.Add(row, problem);
            }
            else
            {
                // Only the unread pages that fall within this document are reported on its row.
                int[] lost = DuesModule.Lost(unreadPages, firstPages, index);
                if (lost.Length > 0)
                    DuesModule.Add(row,
                        $"page{(lost.Length == 1 ? "" : "s")} {string.Join(", ", lost)} of this file " +
                        "could not be read, so anything printed there is missing from this challan — and if a further challan began there, that payment is not in this register");
            }

            // A document that carries several different values of one kind was not split into
            // separate payments; the row says so.
            foreach ((string kind, IReadOnlyList<string> nums) in ChallanSplit.ByKind(segments[index]))
            {
                if (nums.Count > 1)
                    DuesModule.Add(row,
                        $"this challan carries {nums.Count} different {kind}s and was not split " +
                        $"into separate payments, so these figures may come off more than one document");
            }

            items.Add(new DuesModule.Item(ctx.Filename, head, row, null, false, i, n));
        }

        DuesModule.SameFileDifferentMonths(items, ctx);
        return items;
    }


    // TDS, TCS and GST receipts state no period of their own. When one file holds such challans
    // deposited in different months, every row of that head is told to agree the month it was given.
    private static void SameFileDifferentMonths(List<DuesModule.Item> items, ChallanContext ctx)
    {
        foreach (IGrouping<string, ChallanRow> b in items.Select(i => i.Row!)
                     .Where(r => r is { Head: "TDS" or "TCS" or "GST", Period.Length: > 0 } &&
                                 r.PaidOn.Length >= 7)
                     .GroupBy(r => r.Head))
        {
            List<string> months = b.Select(r => r.PaidOn[..7]).Distinct().ToList();
            if (months.Count < 2) continue;
            foreach (ChallanRow r in b)
                DuesModule.Add(r,
                    $"this printout holds {Heads.Label(b.Key)} challans deposited in {months.Count} different months, and a receipt of this kind states no period " +
                    $"of its own — so every row here takes the month the file is named for " +
                    $"({ctx.PeriodHint}). Agree that they are all for that month");
        }
    }


    // A supporting attachment is not a challan and should not be counted as one.
    //
    // A PF page is a payment only when it is a combined challan or a payment confirmation. An ESI
    // page is a payment only when it carries `Amount Paid` or a `Challan Number`.
    private static bool IsSupportingOnly(string head, LineDoc doc)
    {
        string t = doc.Joined;
        bool Has(string s) => t.Contains(s, StringComparison.OrdinalIgnoreCase);
        return head switch
        {
            "PF" => !Has("COMBINED CHALLAN") && !Has("Payment Confirmation"),
            "ESI" => !Has("Amount Paid") && !Has("Challan Number"),
            _ => false
        };
    }

    public static DuesModule.Ingest Read(IEnumerable<(string LocalPath, byte[] Bytes)> files, string clientName,
        ChallanPdf.PageReader ocr, string rootFolder = "", Action<int,
            int>? progress = null)
    {
        IReadOnlyCollection<(string LocalPath, byte[] Bytes)> all = files as IReadOnlyCollection<(string, byte[])> ??
                                                                    files.ToList();
        List<DuesModule.Item> items = new List<DuesModule.Item>();
        int done = 0;
        foreach ((string localPath, byte[] bytes) in all)
        {
            string folder = Path.GetDirectoryName(localPath) ?? "";
            if (rootFolder.Length > 0 && folder.StartsWith(rootFolder, StringComparison.OrdinalIgnoreCase))
                folder = folder[rootFolder.Length..];
            // Named by where it sat under the chosen folder; a name already on file is kept as it is.
            string name = rootFolder.Length > 0 ? Path.GetRelativePath(rootFolder, localPath)
                : Path.IsPathRooted(localPath) ? Path.GetFileName(localPath) : localPath;
            items.AddRange(DuesModule.ReadFile(bytes, new ChallanContext(name, folder, clientName), ocr));
            if (progress != null) progress(++done, all.Count);
        }

        return new DuesModule.Ingest(DuesModule.Assemble(items), items);
    }


    // The set as the register reads it: rows merged, PF twins collapsed, the contribution splits
    // applied and cautions that are no longer true removed.
    public static List<ChallanRow> Assemble(IReadOnlyList<DuesModule.Item> items)
    {
        List<ChallanRow> rows =
            DuesModule.CollapsePfTwins(DuesModule.Merge(items.Where(i => i.Row != null).Select(i => i.Row!)));
        DuesModule.ApplySplits(rows, items);
        foreach (ChallanRow row in rows) DuesModule.ResolveCautions(row);
        return rows;
    }


    // Rows of the same head, period and reference are one payment; the later ones are folded into
    // the first. Rows without a reference stand on their own.
    public static List<ChallanRow> Merge(IEnumerable<ChallanRow> rows)
    {
        List<ChallanRow> output = new List<ChallanRow>();
        Dictionary<(string, string, string), ChallanRow> byKey = new Dictionary<(string, string, string), ChallanRow>();
        foreach (ChallanRow row in rows)
        {
            if (row.Reference.Length == 0)
            {
                output.Add(row);
                continue;
            }

            var key = (row.Head, row.Period, row.Reference);
            if (!byKey.TryGetValue(key, out ChallanRow? existing))
            {
                byKey[key] = row;
                output.Add(row);
            }
            else
            {
                DuesModule.Fold(existing, row);
            }
        }

        foreach (ChallanRow row in output) DuesModule.ResolveCautions(row);
        return output;
    }


    //  A caution records what reading a file could not settle at the time it was read. Cautions
    //  about a date, amount or period that the row now carries are dropped.
    private static void ResolveCautions(ChallanRow row)
    {
        if (row.Caution.Length == 0) return;
        IEnumerable<string> rest = row.Caution.Split("; ", StringSplitOptions.RemoveEmptyEntries).Where(c =>
            !(row.PaidOn.Length > 0 && c == "the date of payment could not be read") &&
            !(row.Amount != 0 && c.StartsWith("no amount could be read")) &&
            !(row.Period.Length > 0 && c.StartsWith("the period could not be read")));
        row.Caution = string.Join("; ", rest);
    }


    //  One sum of money, paid once, reported as the two documents that evidence it.
    //
    //  A pair of PF rows is collapsed only when all of the following hold:
    //    • the same wage month, never blank
    //    • a positive amount, the same to within half a rupee
    //    • exactly one side has a payment date
    //    • the accounts agree (`AccountsAgree`)
    //
    //  The row with the date is kept and the other is folded into it.
    private static List<ChallanRow> CollapsePfTwins(List<ChallanRow> rows)
    {
        HashSet<ChallanRow> drop = new HashSet<ChallanRow>();
        List<ChallanRow> pf = rows.Where(r => r.Head == "PF").ToList();
        for (int a = 0;
             a < pf.Count;
             a++)
        for (int b = a + 1; b < pf.Count; b++)
        {
            ChallanRow x = pf[a], y = pf[b];
            if (drop.Contains(x) || drop.Contains(y)) continue;
            if (x.Period.Length == 0 || x.Period != y.Period) continue;
            if (x.Amount <= 0 || Math.Abs(x.Amount - y.Amount) > 0.5) continue;
            if ((x.PaidOn.Length > 0) == (y.PaidOn.Length > 0)) continue;
            if (!DuesModule.AccountsAgree(x, y)) continue;
            ChallanRow keep = x.PaidOn.Length > 0 ? x : y, gone = ReferenceEquals(keep, x) ? y : x;
            string kept = gone.Reference;
            DuesModule.Fold(keep, gone);
            if (kept.Length > 0 && keep.Reference.Length > 0 && kept != keep.Reference)
                DuesModule.Add(keep,
                    $"the combined challan quotes receipt {kept} and the payment confirmation " +
                    $"quotes {keep.Reference}; they are the same wage month and the same amount, " +
                    $"so they are one payment");
            drop.Add(gone);
        }

        return rows.Where(r => !drop.Contains(r)).ToList();
    }


    // The account figures two printouts of one PF payment must agree on.
    private static readonly string[] AccountKeys =
        ["ac1_employer", "ac2_admin", "ac10_pension", "ac21_edli", "ac22"];

    // Every account figure both rows carry must agree. Where none can be compared, the two rows
    // must name the same establishment.
    private static bool AccountsAgree(ChallanRow a, ChallanRow b)
    {
        int compared = 0;
        foreach (string key in DuesModule.AccountKeys)
        {
            if (!a.Fields.TryGetValue(key, out string? left) || !b.Fields.TryGetValue(key, out string? right))
                continue;
            double? av = Money.Parse(left), bv = Money.Parse(right);
            if (av == null || bv == null) continue;
            if (Math.Abs(av.Value - bv.Value) > 0.5) return false;
            compared++;
        }

        if (compared > 0) return true;
        string pa = DuesModule.PartyOf(a), pb = DuesModule.PartyOf(b);
        return pa.Length > 0 && pa.Equals(pb, StringComparison.OrdinalIgnoreCase);
    }


    private static string PartyOf(ChallanRow row) =>
        DuesModule.Norm(row.Fields.GetValueOrDefault("establishment_id") ??
                        row.Fields.GetValueOrDefault("employer_code") ?? "");

    // Codes are compared without whitespace and case, since two printouts may break them differently.
    private static string Norm(string s) => Regex.Replace(s, @"\s+", "").ToUpperInvariant();


    //  The employee's share read from a split is written onto the matching row that has none yet,
    //  and the employer's share is taken from the split or, failing that, from the remainder of the
    //  row's amount. Rows that already carry an employee share are cautioned where it differs.
    private static void ApplySplits(List<ChallanRow> rows, IReadOnlyList<DuesModule.Item> items)
    {
        foreach (IGrouping<(string, string, string), Challans.WageSplit> g in items.Select(i => i.Split)
                     .OfType<Challans.WageSplit>().ToList().GroupBy(s => (s.Head, s.Period, DuesModule.Norm(s.PartyId))))
        {
            // Two different figures for the same row are a clash, not a split to carry.
            if (g.Max(s => s.Employee)
                    - g.Min(s => s.Employee) > 1) continue;
            Challans.WageSplit split = g.FirstOrDefault(s => s.Scope == "E") ?? g.First();
            var same = rows.Where(r => r.Head == split.Head && r.Period == split.Period &&
                                       DuesModule.SameParty(DuesModule.PartyOf(r), split.PartyId)).ToList();
            foreach (ChallanRow row in same.Where(r => r.Fields.ContainsKey("employee_contribution")))
            {
                if (Money.Parse(row.Fields["employee_contribution"]) is { } prior &&
                    Math.Abs(prior - split.Employee) > 1)
                    DuesModule.Add(row,
                        $"{(split.Head == "ESI" ? "the contribution report" : "the electronic return")}" +
                        $" states the employee's share as {split.Employee:N0}, the challan as {prior:N0}");
            }

            List<ChallanRow> employerCol = same.Where(r => !r.Fields.ContainsKey("employee_contribution")).ToList();
            if (employerCol.Count == 1 && DuesModule.SplitTies(employerCol[0], split))
            {
                ChallanRow row = employerCol[0];
                row.Fields["employee_contribution"] = split.Employee.ToString("0.##");
                double? employer = split.Employer;
                if (employer == null && row.Amount > 0)
                {
                    double rest = Math.Round(row.Amount - split.Employee, 2);
                    if (rest >= 0) employer = rest;
                }

                if (employer is { } er and >= 0) row.Fields["employer_contribution"] = er.ToString("0.##");
            }
        }
    }


    //  Tied to this row's own amount: a split of another document's charge must not reach it. ESI
    //  rows tie on the row's amount, by the split's total or by both portions; PF rows tie on the
    //  `ac1_employer` figure.
    private static bool SplitTies(ChallanRow row, Challans.WageSplit split)
    {
        if (split.Employee <= 0) return false;
        if (split.Head == "ESI")
        {
            if (row.Amount <= 0 || split.Employee >= row.Amount) return false;
            if (split.Total is { } total) return Math.Abs(total - row.Amount) <= 0.5;
            if (split.Employer is { } er) return Math.Abs(split.Employee + er - row.Amount) <= 0.5;
            return false;
        }

        if (row.Amount > 0 && split.Employee >= row.Amount) return false;
        if (split.EmployerEpf is not { } e) return false;
        if (Money.Parse(row.Fields.GetValueOrDefault("ac1_employer")) is not { } a) return false;
        return Math.Abs(split.Employee + e - a) <= 1;
    }


    //  An unknown party on either side matches; otherwise the normalised ids must agree.
    private static bool SameParty(string rowParty, string splitParty) =>
        rowParty.Length == 0 || splitParty.Length == 0 ||
        rowParty.Equals(DuesModule.Norm(splitParty), StringComparison.OrdinalIgnoreCase);


    // What one printout adds to another that already holds the same payment. Blank fields are
    // filled in; two different amounts are raised as a caution rather than overwritten.
    private static void Fold(ChallanRow into, ChallanRow other)
    {
        if (into.PaidOn.Length == 0) into.PaidOn = other.PaidOn;
        if (into.Period.Length == 0) into.Period = other.Period;
        if (into.Amount == 0) into.Amount = other.Amount;
        else if (other.Amount != 0 && Math.Abs(into.Amount - other.Amount) > 0.5)
            DuesModule.Add(into,
                $"two documents for this payment disagree on the amount: {into.Amount:N0} and {other.Amount:N0}");
        foreach (var (key, value) in other.Fields) into.Fields.TryAdd(key, value);
        if (other.Ocr) into.Ocr = true;
        if (other.Caution.Length > 0) DuesModule.Add(into, other.Caution);
        if (other.Filename.Length > 0 && !into.Filename.Contains(other.Filename))
            into.Filename = into.Filename + "; " + other.Filename;
    }


    //  Reviewer marks survive a rebuild: a mark on an old row carries across to the new row with
    //  the same head, period and reference.
    public static void CarryChecks(IEnumerable<ChallanRow> from, IEnumerable<ChallanRow> to)
    {
        Dictionary<(string, string, string), ChallanRow> old = new Dictionary<(string, string, string), ChallanRow>();
        foreach (ChallanRow row in from)
            if (row.Reference.Length > 0) old.TryAdd((row.Head, row.Period, row.Reference), row);
        if (old.Count == 0) return;
        foreach (ChallanRow row in to)
        {
            if (row.Reference.Length == 0 || !old.TryGetValue((row.Head, row.Period, row.Reference), out ChallanRow? was))
                continue;
            if (was.Checked) row.Checked = true;
            if (was.Note.Length > 0 && row.Note.Length == 0) row.Note = was.Note;
        }
    }


    private static void Add(ChallanRow row, string caution)
    {
        List<string> parts = row.Caution.Split("; ", StringSplitOptions.RemoveEmptyEntries).ToList();
        foreach (string part in caution.Split("; ", StringSplitOptions.RemoveEmptyEntries))
            if (!parts.Contains(part)) parts.Add(part);
        row.Caution = string.Join("; ", parts);
    }


    //  The twelve wage months of the financial year, April to March, starting in the first year
    //  named.
    public static IEnumerable<string> MonthsOf(string financialYear)
    {
        Match m = Regex.Match(financialYear ?? "", @"(20\d{2})");
        if (!m.Success) yield break;
        var start = new DateTime(int.Parse(m.Groups[1].Value), 4, 1);
        for (int i = 0;
             i < 12;
             i++)
            yield return start.AddMonths(i).ToString("yyyy-MM");
    }


    //  Which wage months a head is missing for the year. TDS, TCS and unknown heads are not
    //  checked, and a head with no month at all is not reported.
    public static IEnumerable<(string, string[])> Gaps(IEnumerable<ChallanRow> rows, string financialYear)
    {
        string[] months = DuesModule.MonthsOf(financialYear).ToArray();
        if (months.Length == 0) yield break;
        foreach (IGrouping<string, ChallanRow> g in rows.Where(r => r.Period.Length > 0).GroupBy(r => r.Head))
        {
            if (g.Key is "TDS" or "TCS" or "UNKNOWN") continue;
            HashSet<string> have = g.Select(r => r.Period).ToHashSet();
            string[] missing = months.Where(m => !have.Contains(m)).ToArray();
            if (missing.Length > 0 && missing.Length < months.Length) yield return (g.Key, missing);
        }
    }


    // One PDF read. `Problem` is explicit because a genuine filing can have no reconciliation
    // figures at all, and an empty amount must never be the only view of a failure. A printout that
    // holds more than one challan produces several items with the same `Filename`; `Document` and
    // `Documents` say which one this is.
    public sealed record Item(string Filename, string Head, ChallanRow? Row, string? Problem, bool Supporting,
        int Document = 1,
        int Documents = 1, Challans.WageSplit? Split = null)
    {
        public bool Ok => Problem == null;
        public string Display => Documents <= 1 ? Filename : $"{Filename} ({Document} of {Documents})";
    }

    public sealed record Ingest(List<ChallanRow> Rows, List<DuesModule.Item> Items)
    {
        public IEnumerable<DuesModule.Item> NeedsAttention => Items.Where(i => !i.Ok);
        public IEnumerable<ChallanRow> Cautioned => Rows.Where(r => r.Caution.Length > 0 || r.Ocr);
        public IEnumerable<ChallanRow> Clean => Rows.Where(r => r.Caution.Length == 0 && !r.Ocr);
    }
}
