using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace JalriVex.App.Services;

/// <summary>
/// Printed output (AS 1215:2007 §11.2(c)(i)–(ii) call for printed working papers and signed
/// management letters). Builds a self-contained HTML page, opens it in the default browser,
/// and allows the auditor's Ctrl+P to print or print-to-PDF.
///
/// Two document kinds: a memo-style page for the work-paper summaries and the monthly
/// checklist, and a letter format (<c>letter: true</c>) for the management letter
/// (different sheet, different font — it's a letter, not a memo).
/// </summary>
public static class HtmlPrinter
{
    /// <summary>HTML-escape a value (everything entered is text, never markup).</summary>
    public static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>Prepared/reviewed-by line for a print header; empty when unsigned.</summary>
    public static string SignOffLine(JalriVex.Core.SignOff? s)
    {
        // Dates that parse are shown as dd-MM-yyyy. Anything that does not parse under the current
        // culture is printed exactly as stored rather than dropped.
        static string D(string iso) => DateTime.TryParse(iso, out var d) ? d.ToString("dd-MM-yyyy") : iso;
        // A null or empty sign-off gives an empty string rather than an empty paragraph, so an
        // unsigned page has no blank header line.
        if (s == null || s.IsEmpty) return "";
        var parts = new List<string>();
        // Only the bold wrapper is markup. The names and dates are escaped, so a name containing
        // '<' prints as text.
        if (s.PreparedBy.Length > 0) parts.Add("Prepared by <b>" + Esc(s.PreparedBy) + "</b> on " + Esc(D(s.PreparedAt)));
        if (s.ReviewedBy.Length > 0) parts.Add("Reviewed by <b>" + Esc(s.ReviewedBy) + "</b> on " + Esc(D(s.ReviewedAt)));
        return "<p style=\"font-size:9pt;color:#555\">" + string.Join(" &nbsp;·&nbsp; ", parts) + "</p>";
    }

    /// <summary>A coloured status chip for the printed output.</summary>
    public static string StatusBadge(string status)
    {
        // Matching is exact and case-sensitive. Any other text, such as "completed" in lower case,
        // gets the neutral grey.
        var color = status switch
        {
            "Completed" or "Compliant" or "Yes" => "#2e7d32",
            "In Progress" or "Partial"          => "#e65100",
            "Non-Compliant" or "No"             => "#c62828",
            "N/A"                               => "#757575",
            _                                   => "#9e9e9e",
        };
        // The colour comes only from the fixed set above, so only the status text needs escaping.
        return $"<span style=\"background:{color};color:#fff;padding:2px 8px;border-radius:4px;font-size:11px\">{Esc(status)}</span>";
    }

    /// <summary>Open the printable HTML page in the default browser. The
    /// <paramref name="letter"/> format is letterhead proportion — serif Times
    /// body with line spacing, justified paragraphs, and an A4 page. The default
    /// format is for working-paper output — headed with the title and subtitle.</summary>
    public static void Print(string title, string subtitle, string bodyHtml, bool letter = false)
    {
        // The read-only check runs before anything is built, so a blocked print writes no
        // temporary file.
        if (App.BlockedReadOnly("Printing")) return;
        // The letter page has no heading and no printed timestamp. The body supplies the whole
        // letter, and the title appears only as the browser tab text.
        if (letter) Open($@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>{Esc(title)}</title>
<style>
  body {{ font-family: 'Times New Roman', Georgia, serif; font-size: 12pt; line-height: 1.55;
         color: #000; margin: 25mm 20mm; max-width: 190mm; }}
  h2 {{ font-size: 12pt; margin: 18px 0 6px; }}
  p {{ margin: 0 0 10px; text-align: justify; }}
  ol {{ margin: 0 0 10px 0; padding-left: 26px; }}
  li {{ margin-bottom: 8px; text-align: justify; }}
  table {{ border-collapse: collapse; width: 100%; margin: 8px 0 16px; font-size: 10.5pt; }}
  th, td {{ border: 1px solid #000; padding: 5px 8px; text-align: left; vertical-align: top; }}
  .num {{ text-align: right; white-space: nowrap; }}
  .sig {{ margin-top: 40px; white-space: pre-wrap; }}
  @media print {{ body {{ margin: 20mm; }} }}
</style></head>
<body>{bodyHtml}</body></html>");
        else
        PrintPage(title, subtitle, bodyHtml);
    }

    /// <summary>
    /// CSS braces are doubled because this is an interpolated string. The body goes in unescaped,
    /// so callers must escape any entered text with Esc.
    /// </summary>
    private static void PrintPage(string title, string subtitle, string bodyHtml) => Open($@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>{Esc(title)}</title>
<style>
  body {{ font-family: 'Segoe UI', Arial, sans-serif; margin: 40px; color: #222; }}
  h1 {{ font-size: 20px; margin-bottom: 2px; }}
  h2 {{ font-size: 15px; margin: 24px 0 6px; border-bottom: 2px solid #444; padding-bottom: 3px; }}
  .sub {{ color: #666; font-size: 12px; margin-bottom: 24px; }}
  table {{ border-collapse: collapse; width: 100%; margin: 8px 0 16px; }}
  th, td {{ border: 1px solid #ccc; padding: 6px 9px; font-size: 12px; text-align: left; vertical-align: top; }}
  th {{ background: #f0f0f0; }}
  .num {{ text-align: right; white-space: nowrap; }}
  .obs {{ white-space: pre-wrap; }}
  @media print {{ body {{ margin: 12mm; }} }}
</style></head>
<body>
<h1>{Esc(title)}</h1>
<div class=""sub"">{Esc(subtitle)} &nbsp;·&nbsp; Printed {DateTime.Now:dd MMM yyyy HH:mm}</div>
{bodyHtml}
</body></html>");

    private static void Open(string html)
    {
        // A fresh GUID per page means a second print never overwrites a page the browser may still
        // have open.
        var path = Path.Combine(Path.GetTempPath(), $"TELVONOR_print_{Guid.NewGuid():N}.html");
        File.WriteAllText(path, html, Encoding.UTF8);
        // The path is registered before the browser is launched, so it is recorded even if the
        // launch throws.
        DocumentSession.TrackTempFile(path);
        // Shell execution is needed to open a file path in its associated program. Without it the
        // .html would be run as an executable.
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
