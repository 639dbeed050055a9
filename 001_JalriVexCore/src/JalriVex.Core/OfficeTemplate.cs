using System.IO.Compression;
using System.Text;
using JalriVex.Core.Reports;

namespace JalriVex.Core;

/// <summary>Fills an uploaded .docx/.xlsx template (mail merge): its {FIELD} tokens are replaced with
/// the client and audit fields, leaving the firm's own layout, formatting and logos untouched.</summary>
public static class OfficeTemplate {
    /// <summary>The zip parts whose text carries tokens: Word body, header/footer and core properties,
    /// Excel shared strings and sheets. Every other part is copied through byte-for-byte.</summary>
    static bool IsTextPart(string name) =>
        name == "word/document.xml" || name == "xl/sharedStrings.xml" || name == "docProps/core.xml"
        || name.StartsWith("word/header", StringComparison.Ordinal) || name.StartsWith("word/footer", StringComparison.Ordinal)
        || name.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal);

    /// <summary>The token-to-value table for a client and an engagement. Values are the rendered text;
    /// a missing datum prints as its placeholder label or a blank line.</summary>
    public static Dictionary<string, string> Fields(ClientDocument doc, Engagement eng) {
        string D(string iso, string fallback)
            => System.DateTime.TryParse(iso, out var d) ? d.ToString("dd MMMM yyyy") : fallback;
        var r = eng.Report;
        // A year that gives no start date leaves start null, which prints the blank line below.
        var start = StatutoryCalendar.FyStart(eng.FinancialYear);
        return new Dictionary<string, string>(StringComparer.Ordinal) {
            ["{COMPANY}"] = ReportText.Or(doc.CompanyName, "Company Name"),
            ["{COMPANY_ADDR}"] = ReportText.Or(doc.CompanyAddr, "Company Address"),
            ["{CIN}"] = ReportText.Or(doc.CompanyCin, "CIN"),
            ["{FIRM}"] = ReportText.Or(eng.FirmName, "Firm Name"),
            ["{PARTNER}"] = ReportText.Or(r.Partner, "Name of Partner"),
            ["{FRN}"] = ReportText.Or(r.Frn, "Firm Registration Number"),
            ["{MNO}"] = ReportText.Or(r.Mno, "Membership Number"),
            ["{UDIN}"] = ReportText.Or(r.Udin, "____________"),
            ["{PLACE}"] = ReportText.Or(r.Place, "Place"),
            ["{AUDIT_TYPE}"] = ReportText.Or(eng.AuditType, "Audit"),
            ["{FY}"] = ReportText.Or(eng.FinancialYear, "Financial Year"),
            ["{FY_START}"] = start?.ToString("dd MMMM yyyy") ?? "____________",
            ["{YEAR_END}"] = ReportText.YearEnd(eng),
            ["{AGM_DATE}"] = D(eng.AgmDate, "____________"),
            ["{DATE}"] = System.DateTime.Today.ToString("dd MMMM yyyy"),
        };
    }

    /// <summary>Copies the .docx/.xlsx zip, replacing the tokens in its text parts with the supplied
    /// values (XML-escaped); every other part is copied through untouched.</summary>
    public static byte[] Fill(byte[] template, IReadOnlyDictionary<string, string> fields) {
        try { return FillCore(template, fields); }
        catch (InvalidDataException) { return template; }   // not a real .docx/.xlsx zip: hand it back as-is
    }

    /// <summary>The archive work Fill wraps, so an invalid archive lands on one catch.</summary>
    static byte[] FillCore(byte[] template, IReadOnlyDictionary<string, string> fields) {
        using var src = new ZipArchive(new MemoryStream(template), ZipArchiveMode.Read);
        var output = new MemoryStream();
        // The output stream is left open because the archive writes its central directory on
        // dispose, so ToArray must run after this block.
        using (var dst = new ZipArchive(output, ZipArchiveMode.Create, true)) {
            foreach (var entry in src.Entries) {
                using var read = entry.Open();
                // Every entry is recompressed under its own name, in the source order.
                using var write = dst.CreateEntry(entry.FullName, CompressionLevel.Optimal).Open();
                if (!IsTextPart(entry.FullName)) { read.CopyTo(write); continue; }
                // GetBytes below writes no byte-order mark, so a mark read from the source part is
                // not carried over.
                var text = new StreamReader(read, Encoding.UTF8).ReadToEnd();
                // Replacement works on the raw XML text, so a token is replaced only where its
                // characters stand unbroken within the part.
                foreach (var (token, value) in fields) text = text.Replace(token, Esc(value), StringComparison.Ordinal);
                var bytes = Encoding.UTF8.GetBytes(text);
                write.Write(bytes, 0, bytes.Length);
            }
        }
        return output.ToArray();
    }

    static string Esc(string value)
        => value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Download name: the document, company, then year, e.g.
    /// "Report on Internal Financial Controls - ABC Pvt Ltd - FY 2025-26" (blank parts dropped).</summary>
    public static string FileName(string docName, ClientDocument doc, Engagement eng)
        => string.Join(" - ", new[] { docName, doc.CompanyName.Trim(), eng.FinancialYear.Trim() }.Where(p => p.Length > 0));
}
