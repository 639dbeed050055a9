using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriVex.Core.Pdf;
using JalriVex.Core.Scrutiny;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using Catalog = JalriVex.Core.Catalogs.Catalog;
using PageSize = UglyToad.PdfPig.Content.PageSize;

namespace JalriVex.Core.Tests;

public sealed class AppCoreClassTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("appcore-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // ------------------------------------------------------------------ SAVE AS WORD

    [Fact]
    public void A_reports_html_saved_as_word_keeps_its_headings_paragraphs_table_and_signature_lines()
    {
        // The layout the report tab's HTML comes in: a bold centred title, h2 headings, paragraphs with
        // line breaks and indents, the SA 265 table, and the signature block the print sheet keeps pre-wrapped.
        var html = "<p style=\"text-align:center\"><b>ANNEXURE B TO THE INDEPENDENT AUDITOR'S REPORT</b></p>"
            + "<h2>Basis for Qualified Opinion</h2>"
            + "<p>According to the information given to us:<br>(1) Purchases: <i>no three-way match</i></p>"
            + "<p class=\"ind1\" style=\"margin-left:24px\">A material weakness is a deficiency.</p>"
            + "<table><tr><th>#</th><th style=\"width:40%\">Deficiency</th></tr>"
            + "<tr><td class=\"num\">1</td><td>Stock &amp; stores not counted</td></tr></table>"
            + "<ol><li>First point</li><li>Second point</li></ol>"
            + "<div class=\"sig\">\n\n____________________\nR. Kumar\nPartner\nMembership No.: 123456</div>";
        var path = Path.Combine(_dir, "Annexure B.docx");

        Docx.Save(path, html);

        using var word = WordprocessingDocument.Open(path, false);
        var body = word.MainDocumentPart!.Document.Body!;
        var paras = body.Elements<Paragraph>().ToList();
        var title = paras.First(p => p.InnerText.StartsWith("ANNEXURE B"));
        Assert.Equal(JustificationValues.Center, title.ParagraphProperties!.Justification!.Val!.Value);
        Assert.NotNull(title.Descendants<Bold>().FirstOrDefault());
        Assert.Equal("Heading2", paras.Single(p => p.InnerText == "Basis for Qualified Opinion").ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        Assert.Contains("According to the information given to us:\n(1) Purchases: no three-way match", paras.Select(Lines));
        Assert.NotNull(paras.Single(p => p.InnerText.Contains("three-way")).Descendants<Italic>().FirstOrDefault());
        Assert.Equal("360", paras.Single(p => p.InnerText.StartsWith("A material weakness")).ParagraphProperties!.Indentation!.Left!.Value);
        Assert.Equal(new[] { "1. First point", "2. Second point" }, paras.Select(p => p.InnerText).Where(t => t.EndsWith("point")));
        var table = body.Elements<Table>().Single();
        Assert.Equal(new[] { "#|Deficiency", "1|Stock & stores not counted" },
            table.Elements<TableRow>().Select(r => string.Join("|", r.Elements<TableCell>().Select(c => c.InnerText))));
        Assert.Contains(paras, p => Lines(p).Contains("____________________\nR. Kumar\nPartner\nMembership No.: 123456"));
    }

    // ------------------------------------------------------------------ PDF to Word and Excel

    [Fact]
    public void A_pdf_page_of_text_becomes_a_word_document_and_a_sheet_of_figures()
    {
        var pdf = TrialBalancePdf();
        var pages = PdfRead.Read(pdf, null, null);

        var word = PdfToOffice.ToWord(pages, "tb.docx")!;
        var excel = PdfToOffice.ToExcel(pages, "tb.xlsx")!;

        using (var doc = WordprocessingDocument.Open(new MemoryStream(word.Bytes), false))
        {
            var paras = doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ToList();
            Assert.Equal("Heading1", paras.Single(p => p.InnerText == "Trial Balance").ParagraphProperties!.ParagraphStyleId!.Val!.Value);
            Assert.Contains(paras, p => p.InnerText == "The balances below are as at 31 March 2025 and agree with the ledgers produced to us.");
        }
        using (var wb = new XLWorkbook(new MemoryStream(excel.Bytes)))
        {
            var ws = wb.Worksheet("Page 1");
            var bank = ws.RowsUsed().Single(r => r.Cell(1).GetString() == "Bank").RowNumber();
            var sales = ws.RowsUsed().Single(r => r.Cell(1).GetString() == "Sales").RowNumber();
            Assert.Equal(45000, ws.Cell(bank, 2).GetDouble());
            Assert.Equal(40000, ws.Cell(sales, 3).GetDouble());
            Assert.True(ws.Cell(sales, 2).IsEmpty());
        }
        // The second page carries no text and there is no OCR: both files say it was not read.
        Assert.All(new[] { word, excel }, c => Assert.Contains(c.Lost, l => l.StartsWith("the text of page(s) 2")));
    }

    // ------------------------------------------------------------------ related parties

    [Fact]
    public void A_filled_related_party_workbook_goes_on_the_register_once()
    {
        var path = Path.Combine(_dir, "Related parties.xlsx");
        RelatedPartyImport.SaveTemplate(path);
        using (var wb = new XLWorkbook(path))
        {
            Fill(wb.Worksheet("Related parties"), ["Mehta Holdings Private Limited", "Holding company", "aaacm1234k", ""],
                ["Anil Mehta", "KMP — managing director", "ABCPM5678L", ""]);
            Fill(wb.Worksheet("Transactions"), ["Anil Mehta", "Remuneration", "12,00,000", "", "Yes", ""],
                ["Mehta Holdings Private Limited", "Loan taken", "50,00,000", "50,00,000", "No", "Board 12-06-2024"],
                ["Sunrise Exports", "Sale of goods", "3,40,000", "40,000", "", ""]);
            wb.Save();
        }
        var eng = new Engagement { FinancialYear = "2024-25" };
        var holding = new RelatedParty { Name = "Mehta Holdings Pvt Ltd", Relationship = "Holding company", Pan = "AAACM1234K" };
        eng.RelatedParties.Add(holding);

        var read = RelatedPartyImport.ReadWorkbook(path);
        var done = RelatedPartyImport.Apply(eng, read);

        Assert.Equal((3, 3), (read.Parties.Count, read.Txns.Count));
        Assert.Equal((2, 1, 3, 0), (done.PartiesAdded, done.PartiesKnown, done.TxnsAdded, done.TxnsKnown));
        Assert.Equal("2 related parties added (1 already on the register), 3 transactions added.", done.Sentence);
        Assert.Contains(done.Notes, n => n.StartsWith("Sunrise Exports has transactions but is not on the sheet of parties"));
        var loan = eng.RelatedPartyTxns.Single(t => t.Nature == "Loan taken");
        Assert.Equal((holding.Id, false, "Pending"), (loan.PartyId, loan.ArmsLength, loan.Approval));
        Assert.Equal("Related-party workbook — Related parties.xlsx", eng.RelatedParties.Single(p => p.Name == "Anil Mehta").Source);

        var again = RelatedPartyImport.Apply(eng, RelatedPartyImport.ReadWorkbook(path));
        Assert.False(again.Any);
        Assert.Equal((0, 3, 0, 3), (again.PartiesAdded, again.PartiesKnown, again.TxnsAdded, again.TxnsKnown));
        Assert.Equal(3, eng.RelatedParties.Count);
    }

    [Fact]
    public void A_workbook_that_names_no_party_is_refused()
    {
        var path = Path.Combine(_dir, "bills.xlsx");
        var wb = new XlsxBook();
        var s = wb.Add("Bills");
        s.At(1, 1, XlsxBook.Lit("Bill no")); s.At(1, 2, XlsxBook.Lit("Amount"));
        s.At(2, 1, XlsxBook.Lit("B/1")); s.At(2, 2, 1000);
        wb.Save(path);

        var ex = Assert.Throws<InvalidDataException>(() => RelatedPartyImport.ReadWorkbook(path));
        Assert.StartsWith("Nothing in that workbook names a related party", ex.Message);
    }

    // ------------------------------------------------------------------ variance

    [Fact]
    public void The_variance_sheet_saved_edited_in_excel_and_read_back_keeps_its_lines_and_formulas()
    {
        var va = new VarianceAnalysis
        {
            CyLabel = "FY 24-25", PyLabel = "FY 23-24",
            RowsBs =
            [
                new() { Id = "h_eq", Type = "header", Label = "Equity" },
                new() { Id = "sc", Label = "Share capital", Cy = "10,00,000", Py = "10,00,000" },
                new() { Id = "res", Label = "Reserves and surplus", Cy = "(2,50,000)", Py = "₹ 1,00,000" },
                new() { Id = "tot", Type = "total", Label = "Total equity",
                        Formula = [new() { Ref = "sc" }, new() { Ref = "res" }] },
            ],
            RowsPl = [new() { Id = "rev", Label = "Revenue from operations", Cy = "5,00,000", Py = "4,00,000", Remarks = "New customer" }],
        };
        var path = Path.Combine(_dir, "Variance.xlsx");

        Xlsx.Save(path, "Variance", VarianceSheet.ToSheet(va), VarianceSheet.Widths);
        var sheet = Xlsx.Read(path);
        Assert.Equal(new[] { "Statement", "Id", "Type", "Line item", "FY 24-25", "FY 23-24", "Remarks" }, sheet[0]);
        Assert.Equal(new[] { "BS", "tot", "total", "Total equity", "750000", "1100000" }, sheet[4].Take(6));
        using (var wb = new XLWorkbook(path))
        {
            var ws = wb.Worksheet("Variance");
            ws.Cell(3, 5).Value = 1200000;                  // share capital, edited
            ws.Row(5).InsertRowsBelow(1);                   // a new line under the total, with no id
            ws.Cell(6, 1).Value = "BS"; ws.Cell(6, 3).Value = "item"; ws.Cell(6, 4).Value = "Borrowings"; ws.Cell(6, 5).Value = 300000;
            wb.Save();
        }

        var (bs, pl) = VarianceSheet.FromSheet(Xlsx.Read(path), va.RowsBs.Concat(va.RowsPl));

        Assert.Equal(new[] { "h_eq", "sc", "res", "tot" }, bs.Take(4).Select(r => r.Id));
        Assert.StartsWith("row_", bs[4].Id);
        Assert.Equal(("Borrowings", "300000"), (bs[4].Label, bs[4].Cy));
        Assert.Equal(new[] { "sc", "res" }, bs[3].Formula!.Select(t => t.Ref));
        Assert.Equal((950000.0, 1100000.0), Variance.Compute(bs)["tot"]);
        Assert.Equal(("rev", "500000", "New customer"), (pl.Single().Id, pl.Single().Cy, pl.Single().Remarks));
    }

    [Theory]
    [InlineData("Line item", "BS", "That is not the variance sheet")]
    [InlineData("Statement", "Notes", "Row 2: the Statement column says “Notes”")]
    public void A_sheet_that_is_not_the_variance_sheet_is_refused(string first, string statement, string message)
    {
        var rows = new List<List<string>>
        {
            new() { first, "Id", "Type", "Line item", "CY", "PY", "Remarks" },
            new() { statement, "sc", "item", "Share capital", "100", "90", "" },
        };

        var ex = Assert.Throws<InvalidDataException>(() => VarianceSheet.FromSheet(rows, []));
        Assert.StartsWith(message, ex.Message);
    }

    [Theory]
    [InlineData("₹ 1,23,456.50", 123456.5)]
    [InlineData("Rs. (2,500)", -2500.0)]
    [InlineData("-40", -40.0)]
    [InlineData("12 lakh", null)]
    [InlineData("", null)]
    public void An_amount_is_read_as_the_auditor_types_it_and_anything_else_is_refused(string text, double? amount)
    {
        if (amount is { } v) Assert.Equal(v, Variance.ParseAmount(text));
        else Assert.Throws<FormatException>(() => Variance.ParseAmount(text));
    }

    [Fact]
    public void Last_years_figures_come_from_the_prior_engagement_of_the_same_type_and_standard()
    {
        static Engagement Eng(string fy, string type, string std, params (string Id, string Label, string Cy)[] rows)
        {
            var e = new Engagement { FinancialYear = fy, AuditType = type, AccountingStandard = std };
            e.Variance.RowsBs.AddRange(rows.Select(r => new VarianceRow { Id = r.Id, Label = r.Label, Cy = r.Cy }));
            return e;
        }
        var eng = Eng("2025-26", Profiles.Statutory, "Ind AS", ("sc", "Share capital", ""), ("tp_new", "Trade payables", ""), ("inv", "Investments", ""));
        var priorAs = Eng("2024-25", Profiles.Statutory, "AS", ("sc", "Share capital", "77"));
        var taxAudit = Eng("2024-25", Profiles.Tax, "Ind AS", ("sc", "Share capital", "99"));
        var older = Eng("2023-24", Profiles.Statutory, "Ind AS", ("sc", "Share capital", "55"));
        var prior = Eng("2024-25", Profiles.Statutory, "Ind AS", ("sc", "Share capital", "10,00,000"), ("tp", " trade Payables ", "3,20,000"));

        Assert.True(Variance.AutofillPy(eng, [eng, priorAs, taxAudit, older, prior]));
        Assert.Equal(new[] { "10,00,000", "3,20,000", "" }, eng.Variance.RowsBs.Select(r => r.Py));

        Assert.False(Variance.AutofillPy(Eng("2025-26", Profiles.Statutory, "Ind AS", ("sc", "Share capital", "")), [taxAudit, older]));
    }

    // ------------------------------------------------------------------ IFC report

    [Theory]
    [InlineData("Yes", "", "Unmodified", false)]
    [InlineData("Partial", "", "Qualified", true)]
    [InlineData("No", "", "Adverse", true)]
    [InlineData("No", "Qualified", "Qualified", true)]
    [InlineData(null, "", "", true)]
    public void The_ifc_opinion_follows_the_checklist_answers(string? answer, string chosen, string opinion, bool modified)
    {
        var doc = new ClientDocument { CompanyName = "Rao Textiles Pvt Ltd" };
        var eng = new Engagement { FinancialYear = "2024-25", AuditType = Profiles.Statutory };
        eng.Report.IfcOpinion = chosen;
        var sections = Catalog.IfcEntityChecklistsFor(eng);
        var first = sections[0].Questions[0];
        if (answer != null)
        {
            foreach (var s in sections)
                eng.Ifc[s.Key] = s.Questions.ToDictionary(q => q.Key, _ => new IfcAnswer { Response = "Yes" });
            eng.Ifc[sections[0].Key][first.Key] = new IfcAnswer { Response = answer, Comment = "No segregation of duties" };
        }

        var report = IfcReport.Document(doc, eng);

        Assert.Equal(opinion, IfcReport.Opinion(eng));
        Assert.Equal(modified, IfcReport.IsModified(eng));
        Assert.Equal(answer == null ? 0 : sections.Sum(s => s.Questions.Count), IfcReport.Coverage(eng).Answered);
        Assert.Equal(answer == "No", IfcReport.Weaknesses(eng).Any(w => w.Material));
        Assert.Equal(modified, report.Blocks.Any(b => b.Heading == IfcReport.BasisHeading(eng)));
        if (answer is "No" or "Partial")
            Assert.Contains(report.Blocks.Single(b => b.Heading == IfcReport.BasisHeading(eng)).Paras,
                p => p.Text == $"(1) {sections[0].Name}: {first.Label} — No segregation of duties");
        Assert.Contains("Rao Textiles Pvt Ltd", report.Blocks[0].Paras[0].Text);
        Assert.Equal(IfcReport.GeneratedOpinion(eng).Split('\n')[0].Trim(), report.Blocks[^1].Paras[0].Text);
    }

    // ------------------------------------------------------------------ statutory calendar

    [Theory]
    [InlineData(Profiles.Statutory, "", false, "2025-06-01", "AGM — s.96(1)", "2025-09-30", false)]
    [InlineData(Profiles.Statutory, "", true, "2025-11-01", "First AGM — s.96(1)", "2025-12-31", false)]
    [InlineData(Profiles.Statutory, "", false, "2025-10-01", "AOC-4 — s.137(1)", "2025-10-30", true)]
    [InlineData(Profiles.Statutory, "2025-09-15", false, "2025-10-01", "AOC-4 — s.137(1)", "2025-10-15", false)]
    [InlineData(Profiles.Statutory, "", false, "2026-01-01", "MGT-7 — s.92(4)", "2025-11-29", true)]
    [InlineData(Profiles.Tax, "", false, "2025-08-01", "Tax audit report — s.44AB", "2025-09-30", false)]
    public void The_next_statutory_date_of_an_engagement_or_the_last_once_all_have_passed(
        string type, string agm, bool firstYear, string today, string label, string date, bool assumed)
    {
        var eng = new Engagement { FinancialYear = "2024-25", AuditType = type, AgmDate = agm, FirstFinancialYear = firstYear };

        var due = StatutoryCalendar.Next(eng, DateTime.Parse(today));

        Assert.Equal(new StatutoryCalendar.Due(label, DateTime.Parse(date), assumed), due);
        Assert.Null(StatutoryCalendar.Next(new Engagement { FinancialYear = "", AuditType = type }, DateTime.Parse(today)));
    }

    // ------------------------------------------------------------------ inputs

    /// <summary>A paragraph's text with its line breaks as newlines.</summary>
    private static string Lines(Paragraph p) =>
        string.Concat(p.Descendants().Select(e => e is Text t ? t.Text : e is Break ? "\n" : ""));

    private static void Fill(IXLWorksheet ws, params string[][] rows)
    {
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                ws.Cell(r + 2, c + 1).Value = rows[r][c];
    }

    /// <summary>A large bold title, two lines of text, a trial balance in three columns, then a page with nothing on it.</summary>
    private static byte[] TrialBalancePdf()
    {
        var b = new PdfDocumentBuilder();
        var font = b.AddStandard14Font(Standard14Font.Helvetica);
        var bold = b.AddStandard14Font(Standard14Font.HelveticaBold);
        var page = b.AddPage(PageSize.A4);
        page.AddText("Trial Balance", 18, new PdfPoint(60, 780), bold);
        page.AddText("The balances below are as at 31 March 2025 and agree with", 10, new PdfPoint(60, 756), font);
        page.AddText("the ledgers produced to us.", 10, new PdfPoint(60, 744), font);
        string[][] rows =
        [
            ["Ledger", "Debit", "Credit"], ["Cash", "1,200.00", ""], ["Bank", "45,000.00", ""],
            ["Sales", "", "40,000.00"], ["Capital", "", "6,200.00"],
        ];
        for (int i = 0; i < rows.Length; i++)
            for (int c = 0; c < 3; c++)
                if (rows[i][c].Length > 0) page.AddText(rows[i][c], 10, new PdfPoint(60 + 110 * c, 716 - 13 * i), i == 0 ? bold : font);
        b.AddPage(PageSize.A4);
        return b.Build();
    }
}
