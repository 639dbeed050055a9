/*
 * Builds one HTML audit file for an engagement and hands it to HtmlPrinter.Print. Run appends
 * everything to a single StringBuilder in a fixed order: the cover table, an optional catalog
 * warning and a draft banner, one section per module, then open points, the reports, the review
 * summary and the annexure register. Each section is included either because a profile module flag
 * is set, because the engagement holds data for it, or both. Each helper only appends to the
 * shared builder. Text these helpers insert goes through E, while HTML returned by the tab classes
 * is appended unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.App.Tabs;

namespace JalriVex.App.Services;

/// <summary>
/// The whole audit file as one document. One section per module
/// the engagement actually used.
/// </summary>
public static class FullExport
{
    public static void Run(ClientDocument doc, Engagement eng)
    {
        // The order of the appends below is the order of the printed document, because everything
        // lands in this one builder.
        var b = new StringBuilder();
        Cover(b, doc, eng);

        // The pair from CatalogTrust.All feeds Warning; a non-null result puts a yellow banner
        // above every section.
        var (cCable, cTotal) = CatalogTrust.All(eng);
        var catWarn = CatalogTrust.Warning(cCable, cTotal, "catalog entries");
        if (catWarn != null)
            b.Append($"<div style=\"border:1px solid #8a6d1c;background:#fdf6e3;color:#5a4410;padding:8px 12px;margin:10px 0;font-size:11px\">{E(catWarn)}</div>");
        // A non-null reason marks the file as a draft. The reason is escaped first and its
        // newlines are then turned into <br>, so the inserted breaks stay markup while the reason
        // text cannot.
        var draftReason = AuditReport.NotReadyReason(eng);
        if (draftReason != null)
            b.Append($"<div style=\"border:2px solid #8a1c1c;background:#fbeaea;color:#5a0f0f;padding:10px 14px;margin:12px 0;font-weight:bold\">DRAFT — NOT FOR ISSUE<br><span style=\"font-weight:normal\">{E(draftReason).Replace("\n", "<br>")}</span></div>");

        // Arguments are evaluated before Section checks include, so a tab's HTML is built even
        // when its section is then dropped.
        Section(b, "Engagement Letter — SA 210", EngLetterTab.Html(eng, doc),
            EngLetter.Applies(doc, eng));

        // Helpers called behind an if are skipped entirely when their module is off, unlike
        // Section calls, which still render their HTML argument.
        var p = eng.Profile;
        if (p.Has(Mod.PreAudit)) PreAudit(b, eng, doc);
        Section(b, "Permanent File — the client's standing documents", PermanentFilePanel.Html(doc), true);
        if (p.Has(Mod.Financials)) Financials(b, eng, doc);
        if (p.Has(Mod.ConsolDocs)) Checklist(b, "Consolidation Documents", Catalog.ConsolItems, eng.Consol);
        if (p.Has(Mod.Variance)) Variance(b, eng);
        Section(b, "Materiality — SA 320", MaterialityTab.Html(eng), p.Has(Mod.Materiality));
        Section(b, "Risk Assessment — SA 315 / SA 330", RiskTab.Html(eng),
            eng.Risks.Count > 0);
        if (p.Has(Mod.Workpapers)) Workpapers(b, eng, doc);
        if (p.Has(Mod.Deed)) Checklist(b, "Deed & Constitution", Catalog.DeedItemsFor(eng), eng.Deed);
        if (p.Has(Mod.Sch3)) Checklist(b, "Schedule III — Additional Disclosures", Catalog.Sch3ItemsFor(eng), eng.Sch3);
        if (p.Has(Mod.Ifc)) Ifc(b, eng);
        if (p.Has(Mod.Caro)) Caro(b, eng);
        if (p.Has(Mod.LegalSec)) Checklist(b, "Legal & Secretarial Compliance", Catalog.LegalSecItemsFor(eng), eng.LegalSec);
        Section(b, "Advances & IRAC Classification", AdvancesTab.Html(eng), p.Has(Mod.Advances));
        if (p.Has(Mod.Lfar)) Checklist(b, "Long Form Audit Report — RBI branch format", Catalog.LfarItemsFor(eng), eng.Lfar);
        if (p.Has(Mod.Certificates)) Checklist(b, "Certificates", Catalog.BankCertItems, eng.BankCerts);
        if (p.Has(Mod.GhoshJilani)) Checklist(b, "Ghosh & Jilani Committee Compliance", Catalog.GhoshJilaniItems, eng.GhoshJilani);
        if (p.Has(Mod.TrustCompliance)) Checklist(b, "Registration & Compliance", Catalog.TrustComplianceItems, eng.TrustCompliance);
        // These sections need both the module and some data, so a module with nothing recorded is
        // left out (for example Dues with zero challans).
        Section(b, "Statutory Dues", DuesTab.Html(eng), p.Has(Mod.Dues) && eng.Challans.Count > 0);
        Section(b, "Ledger Scrutiny", ScrutinyTab.Html(eng), p.Has(Mod.Scrutiny) && eng.Scrutiny.Any);
        Section(b, "Ledger Scrutiny — counterparties", ScrutinyTab.FjtHtml(eng), p.Has(Mod.Fjt) && eng.Fjt.Any);
        Section(b, "External Confirmations — SA 505", ConfirmationsTab.Html(eng), p.Has(Mod.Confirmations) && eng.Confirmations.Count > 0);
        Section(b, "Related Parties — SA 550", RelatedPartyTab.Html(eng), p.Has(Mod.RelatedParties) && (eng.RelatedParties.Count > 0 || eng.RelatedPartyTxns.Count > 0));
        Section(b, "Components & Branch Auditors — SA 600", ComponentsTab.Html(eng), p.Has(Mod.Components) && eng.Components.Count > 0);
        if (p.Has(Mod.GoingConcern)) Checklist(b, "Going Concern & Written Representations — SA 570 / SA 580", Catalog.GoingConcernItems, eng.GoingConcern);
        Section(b, "Misstatements — SA 450", MisstatementsTab.Html(eng), true);
        Section(b, "Memorandum of Changes", MisstatementsTab.MocHtml(eng), p.Has(Mod.Moc));
        Section(b, "Management Representation Letter — SA 580", MrlTab.Html(eng), p.Has(Mod.Mrl));
        Section(b, "Quality Management — SA 220", QualityTab.Html(eng), p.Has(Mod.Quality));
        // OpenPoints, ReviewSummary and Annexures decide for themselves and append nothing when
        // they have no rows.
        OpenPoints(b, eng);
        Section(b, AuditReport.Title(eng), ReportTab.Html(eng), true);
        Section(b, "Report on Internal Financial Controls — Annexure B (s.143(3)(i))", ReportTab.IfcReportHtml(doc, eng), IfcReport.Applies(eng));
        Section(b, "CARO 2020 — Annexure A", ReportTab.CaroAnnexureHtml(eng), Core.Reports.CaroAnnexure.Applies(eng));
        Section(b, "Deficiencies in Internal Control — SA 265", ReportTab.DeficienciesHtml(eng), p.Has(Mod.Sa265));
        ReviewSummary(b, eng);
        Annexures(b, eng, doc);

        HtmlPrinter.Print($"Audit File — {doc.CompanyName}", eng.Label, b.ToString(), false);
    }

    private static string E(string s) => HtmlPrinter.Esc(s);
    /// <summary>
    /// Only the title is escaped; html is trusted to be markup already built by the caller.
    /// </summary>
    private static void Section(StringBuilder b, string title, string html, bool include)
    {
        if (!include) return;
        b.Append($"<h2>{E(title)}</h2>{html}");
    }
    /// <summary>
    /// A FormatException becomes 0, so a malformed amount prints as 0.00 instead of stopping the
    /// export; any other exception still propagates.
    /// </summary>
    private static double Amount(string s) { try { return JalriVex.Core.Variance.ParseAmount(s); } catch (FormatException) { return 0; } }

    private static void Cover(StringBuilder b, ClientDocument doc, Engagement eng)
    {
        // The identifier row's label depends on the entity type; any row whose value is empty is
        // skipped below.
        var rows = new (string, string)[] {
            ("Company", doc.CompanyName), (EntityTypes.IdLabel(doc.EntityType), doc.CompanyCin),
            ("Financial Year", eng.FinancialYear), ("Engagement", eng.Label), ("Firm", eng.FirmName),
        };
        b.Append("<table style=\"width:auto\">");
        foreach (var (k, v) in rows)
            if (v.Length > 0) b.Append($"<tr><th style=\"text-align:left\">{E(k)}</th><td>{E(v)}</td></tr>");
        b.Append("</table>");
        if (eng.EngagementNotes.Length > 0)
            b.Append($"<p class=\"obs\"><b>Notes:</b> {E(eng.EngagementNotes)}</p>");
    }

    private static void PreAudit(StringBuilder b, Engagement eng, ClientDocument doc)
    {
        // One row per pre-audit document, looked up under the "pad" bucket with item key "pad_"
        // plus the document key.
        var rows = Catalog.PreAuditFor(eng).Select(d =>
        {
            var ann = doc.AttachmentsFor(eng.Id, "pad", "pad_" + d.Key).Select(a => $"A-{a.Annexure} {a.Filename}").ToList();
            // N/A takes precedence over attachments, so a document marked N/A with two files reads
            // "N/A" while still listing both files.
            var status = eng.PadNa.GetValueOrDefault(d.Key) ? "N/A" : ann.Count > 0 ? "Attached" : "Pending";
            return $"<tr><td>{E(d.Label)}</td><td>{E(status)}</td><td>{E(string.Join(", ", ann))}</td></tr>";
        });
        b.Append($"<h2>Pre-Audit Documents</h2><table><tr><th>Document</th><th>Status</th><th>Annexures</th></tr>{string.Join("", rows)}</table>");
    }

    private static void Financials(StringBuilder b, Engagement eng, ClientDocument doc)
    {
        b.Append("<h2>Financials</h2>");
        // Catalog entries of kind "header" are dropped here, so the documents table is flat.
        var docs = Catalog.FinancialsDocsFor(eng).Where(d => d.Kind != "header").Select(d =>
        {
            var ann = doc.AttachmentsFor(eng.Id, "fin", d.Key).Select(a => $"A-{a.Annexure} {a.Filename}").ToList();
            return $"<tr><td>{E(d.Label)}</td><td>{(ann.Count > 0 ? "Attached" : "Not attached")}</td><td>{E(string.Join(", ", ann))}</td></tr>";
        });
        b.Append($"<table><tr><th>Document</th><th>Status</th><th>Annexures</th></tr>{string.Join("", docs)}</table>");

        // The review checklist is only written for Companies Act profiles; other profiles stop
        // after the documents table.
        if (!eng.Profile.IsCompaniesAct) return;
        var rows = Catalog.FinChecklistItems.Select(i =>
        {
            // An item with no stored entry shows "Not Checked" with no observation and no
            // sign-off.
            var st = eng.FinChecklist.GetValueOrDefault(i.Key);
            return $"<tr><td>{E(i.Label)}</td><td>{HtmlPrinter.StatusBadge(st?.Status ?? "Not Checked")}</td>" +
                   $"<td class=\"obs\">{E(st?.Text)}</td><td>{HtmlPrinter.SignOffLine(st?.Sign)}</td></tr>";
        });
        b.Append($"<h3>Financial Review Checklist</h3><table><tr><th style=\"width:45%\">Item</th><th>Status</th><th>Observations</th><th>Sign-off</th></tr>{string.Join("", rows)}</table>");
    }

    private static void Workpapers(StringBuilder b, Engagement eng, ClientDocument doc)
    {
        b.Append($"<h2>{E(eng.Profile.Workpapers.TabTitle)}</h2>");
        var noun = eng.Profile.Workpapers.Noun;
        // The fourth element of each visible workpaper tuple is not used here.
        foreach (var (key, code, title, _) in WorkpaperList.Visible(eng))
        {
            var e = eng.Workpapers.GetValueOrDefault(key);
            var ann = doc.AttachmentsFor(eng.Id, "wp", key).Select(a => $"A-{a.Annexure} {a.Filename}").ToList();
            b.Append($"<h3>{E($"{noun} {code} — {title}")}</h3>");
            b.Append($"<p>Status: {HtmlPrinter.StatusBadge(e?.Status ?? "Not Started")}</p>");
            b.Append(SchedulesTab.Html(eng, key));
            b.Append("<table><tr><th style=\"width:50%\">Audit procedure</th><th>Observations</th></tr>");
            // The catalog's process note is used when there is no entry or when the entry's
            // ProcessNotes is null.
            b.Append($"<tr><td class=\"obs\">{E(e?.ProcessNotes ?? Catalog.ProcessNoteFor(key, eng))}</td>");
            b.Append($"<td class=\"obs\">{E(e?.Observations)}</td></tr></table>");
            if (ann.Count > 0) b.Append($"<p>Annexures: {E(string.Join(", ", ann))}</p>");
            b.Append(HtmlPrinter.SignOffLine(e?.Sign));
        }
    }

    /// <summary>
    /// Splits a flat item list into subtables at each "header" item and looks up each item's status
    /// in store by key.
    /// </summary>
    private static void Checklist(StringBuilder b, string title, List<KeyLabelKind> items, Dictionary<string, StatusText> store)
    {
        b.Append($"<h2>{E(title)}</h2>");
        var sb = new StringBuilder();
        // cur starts as the section title, so items that come before the first header are grouped
        // under a subheading that repeats the title.
        var cur = title;
        void Flush()
        {
            // An empty buffer writes nothing, so two headers in a row, or a header at the very
            // start, produce no empty table.
            if (sb.Length == 0) return;
            b.Append($"<h3>{E(cur)}</h3><table><tr><th style=\"width:50%\">Item</th><th>Status</th><th>Remarks</th><th>Sign-off</th></tr>{sb}</table>");
            sb.Clear();
        }
        foreach (var it in items)
        {
            if (it.Kind == "header") { Flush(); cur = it.Label; continue; }
            var st = store.GetValueOrDefault(it.Key);
            sb.Append($"<tr><td>{E(it.Label)}</td><td>{HtmlPrinter.StatusBadge(st?.Status ?? "Not Checked")}</td>" +
                      $"<td class=\"obs\">{E(st?.Text)}</td><td>{HtmlPrinter.SignOffLine(st?.Sign)}</td></tr>");
        }
        // The last group has no following header to trigger a flush, so it is flushed here.
        Flush();
    }

    private static void Caro(StringBuilder b, Engagement eng)
    {
        // When CARO is marked not applicable, the heading and the reason replace the whole
        // checklist.
        if (eng.CaroNa)
        {
            b.Append($"<h2>CARO 2020 Checklist</h2><p><b>Marked Not Applicable.</b> Reason: {E(eng.CaroNaReason)}</p>");
            return;
        }
        Checklist(b, "CARO 2020 Checklist", Catalog.CaroItemsFor(eng), eng.Caro);
    }

    private static void Ifc(StringBuilder b, Engagement eng)
    {
        // The heading is written before the N/A check, so it appears in both cases.
        b.Append("<h2>Internal Financial Controls</h2>");
        if (eng.IfcNa)
        {
            b.Append($"<p><b>Marked Not Applicable.</b> Reason: {E(eng.IfcNaReason)}</p>");
            return;
        }
        foreach (var sec in Catalog.IfcChecklistsFor(eng))
        {
            var rows = sec.Questions.Select(q =>
            {
                // This is a two-level lookup, by section key and then by question key; a miss at
                // either level leaves a as null.
                var a = eng.Ifc.GetValueOrDefault(sec.Key)?.GetValueOrDefault(q.Key);
                // N/A takes precedence over any response, and a null or empty response shows as a
                // dash.
                var resp = a?.Na == true ? "N/A" : string.IsNullOrEmpty(a?.Response) ? "—" : a!.Response;
                return $"<tr><td>{E(q.Label)}</td><td>{HtmlPrinter.StatusBadge(resp)}</td>" +
                       $"<td class=\"obs\">{E(a?.Comment)}</td><td>{HtmlPrinter.SignOffLine(a?.Sign)}</td></tr>";
            });
            b.Append($"<h3>{E(sec.Name)}</h3><table><tr><th style=\"width:55%\">Question</th><th>Response</th><th>Comments</th><th>Sign-off</th></tr>{string.Join("", rows)}</table>");
        }
    }

    /// <summary>Balance sheet and P and L variance, with totals computed.</summary>
    private static void Variance(StringBuilder b, Engagement eng)
    {
        // Renders one statement. Header rows become full-width bands, and every other row shows
        // current year, prior year, variance, percentage and remarks.
        string Table(string title, List<VarianceRow> rows)
        {
            var computed = JalriVex.Core.Variance.Compute(rows);
            var body = string.Join("", rows.Select(row =>
            {
                if (row.Type == "header") return $"<tr><td colspan=\"6\" style=\"background:#f0f0f0;font-weight:bold\">{E(row.Label)}</td></tr>";
                double cy, py;
                // Total rows use the values from Variance.Compute when it returned one for that
                // row id; other rows, and totals it did not return, parse the typed cells.
                if (row.Type == "total" && computed.TryGetValue(row.Id, out var cell)) { cy = cell.Item1; py = cell.Item2; }
                else { cy = Amount(row.Cy); py = Amount(row.Py); }
                var variance = cy - py;
                // The change is divided by the absolute prior value so its sign follows the
                // variance. For example, cy 120 and py 100 give 20.00 and 20.0%, and cy 80 and py
                // −100 give 180.00 and 180.0%. A zero prior year shows a dash instead of dividing
                // by zero.
                var pct = py != 0 ? (variance / Math.Abs(py) * 100).ToString("N1") + "%" : "—";
                var bold = row.Type == "total" ? " style=\"font-weight:bold\"" : "";
                return $"<tr{bold}><td>{E(row.Label)}</td><td class=\"num\">{cy:N2}</td><td class=\"num\">{py:N2}</td>" +
                       $"<td class=\"num\">{variance:N2}</td><td class=\"num\">{pct}</td><td>{E(row.Remarks)}</td></tr>";
            }));
            return $"<h3>{E(title)}</h3><table><tr><th>Line item</th><th class=\"num\">{E(eng.Variance.CyLabel)}</th>" +
                   $"<th class=\"num\">{E(eng.Variance.PyLabel)}</th><th class=\"num\">Variance</th><th class=\"num\">%</th><th>Remarks</th></tr>{body}</table>";
        }
        b.Append("<h2>BS &amp; P&amp;L Variance</h2>");
        b.Append(Table("Balance Sheet", eng.Variance.RowsBs));
        b.Append(Table("Profit & Loss", eng.Variance.RowsPl));
    }

    private static void OpenPoints(StringBuilder b, Engagement eng)
    {
        if (eng.OpenPoints.Count == 0) return;
        // Points are numbered from 1 in list order, and a point with a blank source is labelled
        // "Review sheet".
        var rows = eng.OpenPoints.Select((p, i) =>
            $"<tr><td class=\"num\">{i + 1}</td><td>{E(p.Source.Length > 0 ? p.Source : "Review sheet")}</td>" +
            $"<td class=\"obs\">{E(p.Text)}</td><td class=\"obs\">{E(p.Response)}</td>" +
            $"<td>{HtmlPrinter.StatusBadge(p.Cleared ? "Completed" : "In Progress")}</td></tr>");
        b.Append("<h2>Open Points &amp; Queries</h2><table><tr><th>#</th><th style=\"width:22%\">Raised against</th><th style=\"width:32%\">Point</th><th style=\"width:28%\">Resolution</th><th>Status</th></tr>" + string.Join("", rows) + "</table>");
    }

    private static void ReviewSummary(StringBuilder b, Engagement eng)
    {
        // Lists only signed items whose ReviewedBy is empty; if there are none, the heading is
        // omitted as well.
        var items = EngagementReport.SignedItems(eng).Where(i => i.Sign.ReviewedBy.Length == 0).ToList();
        if (items.Count == 0) return;
        var rows = items.Select(i => $"<tr><td>{E(i.Section)}</td><td>{E(i.Label)}</td><td>{HtmlPrinter.SignOffLine(i.Sign)}</td></tr>");
        b.Append($"<h2>Items Awaiting Review</h2><table><tr><th>Section</th><th style=\"width:50%\">Item</th><th>Sign-off</th></tr>{string.Join("", rows)}</table>");
    }

    private static void Annexures(StringBuilder b, Engagement eng, ClientDocument doc)
    {
        // Only this engagement's attachments are kept, ordered by annexure number, and the total
        // is summed as a long byte count.
        var rows = doc.Attachments.Where(a => a.EngId == eng.Id).OrderBy(a => a.Annexure).ToList();
        if (rows.Count == 0) return;
        long total = rows.Sum(a => a.Size);
        var trs = rows.Select(a =>
            $"<tr><td class=\"num\">A-{a.Annexure}</td><td>{E(a.Filename)}</td>" +
            $"<td>{E(EngagementReport.BucketName(a.Bucket))} · {E(EngagementReport.AttachmentLabel(eng, a.Bucket, a.ItemKey))}</td>" +
            $"<td class=\"num\">{(a.Size == 0 ? "empty" : AnnexuresTab.HumanSize(a.Size))}</td></tr>");
        b.Append($"<h2>Annexure Register</h2><p>{rows.Count} annexures · {AnnexuresTab.HumanSize(total)} total</p>" +
                 $"<table><tr><th>Annexure</th><th style=\"width:40%\">File</th><th>Filed under</th><th>Size</th></tr>{string.Join("", trs)}</table>");
    }
}
