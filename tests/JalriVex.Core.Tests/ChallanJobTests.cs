using JalriVex.Core.Dues;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace JalriVex.Core.Tests;

public sealed class ChallanJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("challan-job-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly string[] PfEcr =
    [
        "COMBINED CHALLAN OF A/C NO. 01, 02, 10, 21 & 22 (With ECR)",
        "Employees' Provident Fund Organisation",
        "TRRN : 1234567890123",
        "Establishment Code : MHBAN0012345000",
        "Establishment Name : ACME TRADERS PRIVATE LIMITED",
        "Wage Month : August 2024",
        "Total Subscribers : 12",
        "Particulars A/C 1 A/C 2 A/C 10 A/C 21 A/C 22 Total",
        "Employer's Share 1,800 500 2,500 250 0 5,050",
        "Employee's Share 3,000 0 0 0 0 3,000",
        "Grand Total 4,800 500 2,500 250 0 8,050",
        "Payment Date : 14-09-2024",
        "Bank Name : State Bank of India",
    ];

    private static readonly string[] Itns281 =
    [
        "Challan Receipt",
        "ITNS No. : 281",
        "TAN : MUMA12345B",
        "Name : ACME TRADERS PRIVATE LIMITED",
        "Assessment Year : 2025-26",
        "Financial Year : 2024-25",
        "Major Head : Corporation Tax (0020)",
        "Minor Head : TDS/TCS Payable by Taxpayer (200)",
        "Nature of Payment : 94C",
        "Amount (in Rs.) : 12,500",
        "Amount (in words) : Rupees Twelve Thousand Five Hundred Only",
        "CIN : 05100051510202412345",
        "Mode of Payment : Net Banking",
        "Bank Name : State Bank of India",
        "BSR code : 0510005",
        "Date of Deposit : 15-10-2024",
        "Challan No : 12345",
        "A Tax 12,500",
        "B Surcharge 0",
        "C Cess 0",
        "D Interest 0",
        "E Penalty 0",
        "F Fee under section 234E 0",
        "Total (A+B+C+D+E+F) 12,500",
    ];

    private static readonly string[] Pmt06 =
    [
        "Form GST PMT-06",
        "Challan for deposit of goods and services tax",
        "CPIN : 24092700123456",
        "GSTIN : 27AABCA1234F1Z5",
        "Legal Name : ACME TRADERS PRIVATE LIMITED",
        "Tax Period : September 2024",
        "Reason for Challan : Monthly payment",
        "Head Tax Interest Penalty Fee Others Total",
        "CGST (0005) 9,000 0 0 0 0 9,000",
        "SGST (0006) 9,000 0 0 0 0 9,000",
        "IGST (0008) 2,000 0 0 0 0 2,000",
        "CESS (0009) 0 0 0 0 0 0",
        "Total Challan Amount : 20,000",
        "Mode of Payment : Net Banking",
        "Bank Name : HDFC Bank",
        "CIN : HDFC24101800012345",
        "Date of Deposit : 18-10-2024",
    ];

    [Fact]
    public void Challans_are_read_into_rows_the_late_tds_is_named_and_the_workbook_written()
    {
        var files = new (string Name, byte[] Pdf)[]
        {
            ("PF ECR Aug-2024.pdf", Pdf(PfEcr)), ("TDS Aug-2024.pdf", Pdf(Itns281)), ("GST PMT-06 Sep-2024.pdf", Pdf(Pmt06)),
        }.Select(f => (Path.Combine(_dir, f.Name), f.Pdf)).ToList();

        var ing = DuesModule.Read(files, "Acme Traders", null!, _dir);

        Assert.Empty(ing.NeedsAttention);
        var rows = ing.Rows.ToDictionary(r => r.Head);
        Assert.Equal(["GST", "PF", "TDS"], rows.Keys.Order());
        Assert.Equal(("2024-08", 8050d, "2024-09-14"), (rows["PF"].Period, rows["PF"].Amount, rows["PF"].PaidOn));
        Assert.Equal("3000", rows["PF"].Fields["employee_contribution"]);
        Assert.Equal(("2024-08", 12500d, "2024-10-15"), (rows["TDS"].Period, rows["TDS"].Amount, rows["TDS"].PaidOn));
        Assert.Equal(("2024-09", 20000d, "2024-10-18"), (rows["GST"].Period, rows["GST"].Amount, rows["GST"].PaidOn));

        var late = DuesFindings.For(ing.Rows, "2024-25", false).Single(f => f.Key == "late");
        Assert.False(late.Clean);
        Assert.StartsWith("1 of 3 payments", late.Verdict);
        Assert.StartsWith("TDS Aug-2024: due 07/09/2024, paid 15/10/2024 — 38 days late", late.Detail);

        var path = Path.Combine(_dir, "dues.xlsx");
        DuesWorkbook.Save(ing.Rows, path, "Acme Traders", "2024-25");
        var book = Xlsx.ReadAll(path);
        Assert.Equal(5, book.Count);                     // Findings, Summary, PF, TDS, GST
        Assert.Contains(book[0], r => r.Any(c => c.Contains("38 days late")));
        var tds = book[3].Single(r => r.Count > 4 && r[0] == "Aug-2024");
        Assert.Equal(["07/09/2024", "38", "12500"], new[] { tds[1], tds[3], tds[4] });

        // Challans of one name in month folders under the chosen folder stay apart, each named by where it sat.
        var months = new[] { "Aug", "Sep" }.Select(m => (Path.Combine(_dir, m, "ITNS281.pdf"), Pdf(Itns281))).ToList();
        Assert.Equal([Path.Combine("Aug", "ITNS281.pdf"), Path.Combine("Sep", "ITNS281.pdf")],
            DuesModule.Read(months, "Acme Traders", null!, _dir).Items.Select(i => i.Filename));
    }

    [Fact]
    public void A_pdf_without_a_text_layer_and_no_page_reader_is_reported_unreadable()
    {
        var b = new PdfDocumentBuilder();
        b.AddPage(PageSize.A4).DrawRectangle(new PdfPoint(40, 40), 300, 400);
        var scan = Path.Combine(_dir, "TDS scan.pdf");

        var ing = DuesModule.Read([(scan, b.Build())], "", null!);

        Assert.Empty(ing.Rows);
        var item = Assert.Single(ing.NeedsAttention);
        Assert.Equal("TDS scan.pdf", item.Filename);
        Assert.Contains("no text layer", item.Problem);
    }

    [Theory]
    [InlineData("TDS", "2024-08", "2024-09-07")]
    [InlineData("TDS", "2025-03", "2025-04-30")]     // March: 30 April, not 7 April
    [InlineData("TCS", "2025-03", "2025-04-07")]     // TCS keeps the 7th in March
    [InlineData("PF", "2024-12", "2025-01-15")]      // across the year end
    [InlineData("GST", "2024-09", "2024-10-20")]
    public void Due_date_of_a_month_by_head(string head, string period, string due) =>
        Assert.Equal(DateTime.Parse(due), DueDates.For(head, period));

    [Theory]
    [InlineData("TDS", "2025-03", "29-04-2025", 0)]
    [InlineData("TDS", "2025-03", "02-05-2025", 2)]
    [InlineData("PF", "2024-02", "16/03/2024", 1)]
    [InlineData("TDS", "", "02-05-2025", null)]
    [InlineData("TDS", "2025-03", "", null)]
    public void Days_late_from_period_and_payment_date(string head, string period, string paid, int? days) =>
        Assert.Equal(days, DueDates.DaysLate(new ChallanRow { Head = head, Period = period, PaidOn = paid }));

    [Theory]
    [InlineData("ITNS No. : 281|TAN : MUMA12345B|Nature of Payment : 94C", "challan.pdf", "TDS")]
    [InlineData("ITNS No. : 281|TAN : MUMA12345B|Nature of Payment : 6CE", "challan.pdf", "TCS")]
    [InlineData("ITNS No. : 281|TAN : MUMA12345B", "TCS/Oct.pdf", "TCS")]
    [InlineData("Form GST PMT-06|CIN : HDFC24101800012345", "TDS/Oct.pdf", "GST")]
    public void Head_of_a_challan_by_its_words_then_its_path(string lines, string path, string head)
    {
        var words = lines.Split('|').SelectMany((l, i) => l.Split(' ').Select((t, j) => new Word(t, 40 + 60 * j, 40 + 16 * i, 50, 10, 1)));
        Assert.Equal(head, Challans.Classify(new LineDoc(words), path));
    }

    private static byte[] Pdf(string[] lines)
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        var page = b.AddPage(PageSize.A4);
        for (var i = 0; i < lines.Length; i++) page.AddText(lines[i], 10, new PdfPoint(40, 800 - 16 * i), font);
        return b.Build();
    }
}
