/*
 * Shows an engagement's ledger scrutiny results on a WPF tab page, and writes them out as HTML
 * document bodies. Build creates the page panel, fills it through Render and adds a button that
 * opens the scrutiny tool. Rebuild is handed to the view as a callback; it clears the panel and
 * renders it again. Render shows a placeholder card when neither result set has anything, and
 * otherwise reuses one cached ScrutinyView. Html covers the account-based scrutiny and FjtHtml the
 * counterparty reading; both use Esc and Day and return an empty string when their result set is
 * empty.
 */
using System;
using System.Linq;
using System.Text;

using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;
using JalriVex.Core.Fjt;
using JalriVex.Core.Scrutiny;
using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.App.Windows;

namespace JalriVex.App.Tabs;

/// <summary>
/// SA 240 paragraph 32(a)(i) journal-entry testing, carried out <b>across
/// the whole population</b> rather than on a sample, together with the
/// same book read by counterparty.
/// </summary>
public sealed class ScrutinyTab
{
    private readonly DocumentSession _session;
    private readonly EngagementWindow _win;

    public ScrutinyTab(DocumentSession session, EngagementWindow win)
    {
        _session = session;
        _win = win;
    }

    /// <summary>
    /// Read through the window on each use, so every render and export sees whatever engagement the
    /// window currently holds.
    /// </summary>
    private Engagement Eng => _win.Eng;
    /// <summary>
    /// Read only when the view is created, so a cached view keeps the lock state it was built with.
    /// </summary>
    private bool Locked => _win.IsLocked;

    /// <summary>
    /// Assigned in Build; until then it is null, which Rebuild checks before touching it.
    /// </summary>
    private StackPanel _page = null!;
    /// <summary>
    /// Kept across rebuilds so the same view is shown again. It holds the results, lock state and
    /// message passed in when it was constructed.
    /// </summary>
    private ScrutinyView _view = null!;

    public FrameworkElement Build()
    {
        _page = new StackPanel();
        Render();

        var rerun = Ui.Button("RUN THE SCRUTINY AGAIN…",
            () => ToolShelf.Open("scrutiny", _win, _session, Eng), "GhostButton");
        rerun.FontSize = 11;
        rerun.ToolTip = "Open the scrutiny tool to read a corrected daybook, or to re-rule the year";
        return Ui.TabPage("Ledger Scrutiny", rerun, _page);
    }

    private void Rebuild()
    {
        // Rebuild may be called before Build has created the panel; doing nothing then avoids a
        // null dereference.
        if (_page == null) return;
        _page.Children.Clear();
        Render();
    }

    private void Render()
    {
        var r = Eng.Scrutiny;
        // The placeholder appears only when both result sets are empty. If only the counterparty
        // results exist, the view is still built, with an empty scrutiny result.
        if (!r.Any && !Eng.Fjt.Any)
        {
            _page.Children.Add(Ui.Card(Ui.VStack(8,
                Ui.Display("No scrutiny on file yet", 15),
                Wrapped("Use TOOLS in the top bar to put the client's daybook through the scrutiny catalogue." +
                        " It is SA 240 paragraph 32(a)(i) journal-entry testing over the whole population, with" +
                        " the Schedule III grouping from the FINANCIALS tab as the discriminator. Give it the" +
                        " vendor, customer and employee masters and the related-party workbook and it also reads" +
                        " the book by counterparty."))));
            // Drops the cached view so that a fresh one is constructed once results appear.
            _view = null!;
            return;
        }

        if (_view == null)
        {
            // Editing is allowed only when the engagement is unlocked, and the lock message is
            // passed only in that case.
            _view = new ScrutinyView(r, Eng, _session, _win, !Locked, Rebuild, Locked ? "This engagement is locked." : "", Eng.Fjt);
        }
        // The panel was cleared first, so the same view element is added exactly once per render.
        _page.Children.Add(Ui.Detach(_view.Element));
    }

    private static TextBlock Wrapped(string text)
    {
        var t = Ui.Text(text, "MutedText");
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// An empty string becomes a dash. Text that parses under the current culture is rewritten as
    /// two-digit day, abbreviated month and four-digit year. Anything else is returned unchanged.
    /// </summary>
    private static string Day(string iso) =>
        iso.Length == 0 ? "—" : (DateTime.TryParse(iso, out var d) ? d.ToString("dd MMM yyyy") : iso);

    /// <summary>
    /// The whole book as one document body: control totals, findings,
    /// exceptions by family with their dispositions, thresholds and what
    /// was not run.
    /// </summary>
    public static string Html(Engagement eng)
    {
        var r = eng.Scrutiny;
        // With no scrutiny results the body is empty, so a caller can test for an empty string and
        // skip the section.
        if (!r.Any) return "";
        var m = r.Manifest;
        var b = new StringBuilder();

        // Escapes both the label and the value, so callers pass raw text.
        void Row(string k, string v) => b.Append($"<tr><td>{Esc(k)}</td><td>{Esc(v)}</td></tr>");

        b.Append("<p>SA 240 paragraph 32(a)(i) journal-entry testing, run over the whole population, with the" +
                 " Schedule III grouping as the discriminator. Every entry below is raised <b>for enquiry</b>;" +
                 " nothing here concludes that anything is a fraud, a misstatement or a non-compliance.</p>");

        b.Append("<h3>Control totals</h3><table>");
        Row("Daybook", $"{m.FileName} ({m.Size:N0} bytes)");
        Row("SHA-256", m.Sha256);
        Row("Read as", m.Dialect);
        Row("Entries · vouchers · value", $"{m.LinesRead:N0} · {m.Vouchers:N0} · {m.Value:N2}");
        Row("Covering", Day(m.FirstEntry) + " to " + Day(m.LastEntry));
        Row("Ledgers seen · grouped", $"{m.LedgersSeen:N0} · {m.LedgersGrouped:N0}");
        Row("Vouchers that could not be paired", m.Unpaired.ToString("N0"));
        // Records which date order was used to read the daybook, so ambiguous dates in the tables
        // can be interpreted.
        Row("Date order", m.DayFirst ? "day first" : "month first");
        Row("Run", Day(m.RunAt) + (m.RunBy.Length > 0 ? " by " + m.RunBy : ""));
        b.Append("</table>");

        if (m.Blocking.Count > 0)
        {
            b.Append("<h3>The daybook was refused for the head-aware families</h3><ul>");
            foreach (var x in m.Blocking) b.Append($"<li>{Esc(x)}</li>");
            b.Append("</ul>");
        }

        b.Append("<h3>What the daybook shows</h3>");
        // Each finding becomes a paragraph marked OK when clean and LOOK otherwise. Its detail is
        // split on newlines with empty lines dropped, and each remaining line becomes a bullet.
        foreach (var f in ScrutinyFindings.For(r, eng))
        {
            b.Append($"<p><b>{Esc(f.Title)}</b> — {Esc(f.Clean ? "OK" : "LOOK")}<br>{Esc(f.Verdict)}</p>");
            var lines = f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0)
            {
                b.Append("<ul>");
                foreach (var x in lines) b.Append($"<li>{Esc(x)}</li>");
                b.Append("</ul>");
            }
        }

        // Walks the families in catalogue order, so sections follow that order. An exception whose
        // family is not in the catalogue gets no section, and a family with no exceptions is
        // skipped.
        foreach (var (key, name, _) in ScrutinyRules.Families)
        {
            var rows = r.Exceptions.Where(e => e.Family == key).ToList();
            if (rows.Count == 0) continue;
            b.Append($"<h3>Family {Esc(key)} — {Esc(name)}</h3>");
            b.Append("<table><tr><th>Rule</th><th>Date</th><th>Voucher</th><th>Ledger</th>" +
                     "<th class='num'>Amount</th><th>What was found</th><th>Disposition</th><th>Why</th></tr>");
            // The voucher cell shows type and number only when a number exists. An amount of zero
            // shows as a dash; any other amount is printed as its absolute value, so the sign is
            // dropped.
            foreach (var e in rows)
                b.Append($"<tr><td>{Esc(e.Rule)}</td><td>{Esc(Day(e.Date))}</td>" +
                         $"<td>{Esc(e.VoucherNo.Length > 0 ? e.VoucherType + " " + e.VoucherNo : "—")}</td>" +
                         $"<td>{Esc(e.Ledger)}</td><td class='num'>{(e.Amount == 0 ? "—" : Math.Abs(e.Amount).ToString("N2"))}</td>" +
                         $"<td>{Esc(e.Detail)}</td><td>{Esc(ScrutinyWorkbook.Disposition(e.Disposition))}</td>" +
                         $"<td>{Esc(e.Reason)}</td></tr>");
            b.Append("</table>");
        }

        b.Append("<h3>Thresholds in force</h3><ul>");
        foreach (var t in m.Thresholds)
            b.Append($"<li>{Esc(t)}</li>");
        b.Append("</ul>");

        if (m.NotRun.Count > 0)
        {
            b.Append("<h3>What was not looked for, and why</h3><ul>");
            foreach (var x in m.NotRun) b.Append($"<li>{Esc(x)}</li>");
            b.Append("</ul>");
        }

        return b.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first, so the entities produced by the later replacements are not
    /// escaped a second time.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // ------- The other half of the page -------

    /// <summary>
    /// The companion testing, written out as its own body: the same
    /// book read by counterparty, against the masters the client was
    /// asked to hand over.
    /// </summary>
    public static string FjtHtml(Engagement eng)
    {
        var r = eng.Fjt;
        // Returns empty when there are no counterparty results, independently of the scrutiny
        // results that Html reports.
        if (!r.Any) return "";
        var m = r.Manifest;
        var b = new StringBuilder();

        void Row(string k, string v) => b.Append($"<tr><td>{Esc(k)}</td><td>{Esc(v)}</td></tr>");

        b.Append("<p>The client's vendor, customer and employee masters put against the book — the same book" +
                 " Ledger Scrutiny rules by account, read here by who was on the other side of each entry. Every" +
                 " line is raised <b>for enquiry</b>; nothing here concludes that a counterparty is fictitious or" +
                 " that anything was paid twice.</p>");

        b.Append("<h3>What was examined</h3><table>");
        Row("Master records", $"{m.Vendors:N0} vendor · {m.Customers:N0} customer · {m.Employees:N0} employee");
        Row("Distinct counterparties", m.Parties.ToString("N0"));
        Row("Postings identified · value", $"{m.Postings:N0} · {m.Value:N2}");
        Row("Not identified · value", $"{m.Unidentified:N0} · {m.UnidentifiedValue:N2}");
        // The 0.# format keeps at most one decimal and drops a trailing zero: 87.24 prints as
        // 87.2%, and 100 prints as 100%.
        Row("Coverage", $"{m.Coverage:0.#}%");
        // The period row appears only when a first entry date was recorded. Unlike Html, it is
        // left out rather than shown as a dash.
        if (m.FirstEntry.Length > 0) Row("Covering", Day(m.FirstEntry) + " to " + Day(m.LastEntry));
        Row("Run", Day(m.RunAt) + (m.RunBy.Length > 0 ? " by " + m.RunBy : ""));
        b.Append("</table>");

        if (m.Sources.Count > 0)
        {
            b.Append("<h3>What was read</h3><ul>");
            foreach (var s in m.Sources) b.Append($"<li>{Esc(s)}</li>");
            b.Append("</ul>");
        }

        if (m.Blocking.Count > 0)
        {
            b.Append("<h3>The masters do not describe this book</h3><ul>");
            foreach (var x in m.Blocking) b.Append($"<li>{Esc(x)}</li>");
            b.Append("</ul>");
        }

        b.Append("<h3>What the masters and the book show</h3>");
        foreach (var f in PartyFindings.For(r, eng))
        {
            b.Append($"<p><b>{Esc(f.Title)}</b> — {Esc(f.Clean ? "OK" : "LOOK")}<br>" +
                     $"{Esc(f.Verdict)}</p>");
            var lines = f.Detail.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0)
            {
                b.Append("<ul>");
                // Trims a trailing carriage return, so detail written with Windows line endings
                // does not carry it into the bullet.
                foreach (var x in lines) b.Append($"<li>{Esc(x.TrimEnd('\r'))}</li>");
                b.Append("</ul>");
            }
        }

        // Same per-family layout as Html, with the families taken from the counterparty catalogue.
        foreach (var (key, name, _) in PartyRules.Families)
        {
            var rows = r.Exceptions.Where(e => e.Family == key).ToList();
            if (rows.Count == 0) continue;
            b.Append($"<h3>Family {Esc(key)} — {Esc(name)}</h3>");
            b.Append("<table><tr><th>Rule</th><th>Counterparty</th><th>The other party</th>" +
                     "<th class='num'>Amount</th><th>What was raised</th><th>Disposition</th><th>Why</th></tr>");
            foreach (var e in rows)
                b.Append($"<tr><td>{Esc(e.Rule)}</td><td>{Esc(e.Party)}</td><td>{Esc(e.Other)}</td>" +
                         $"<td class='num'>{(e.Amount == 0 ? "—" : Math.Abs(e.Amount).ToString("N2"))}</td>" +
                         $"<td>{Esc(e.Detail)}</td><td>{Esc(PartyWorkbook.Disposition(e.Disposition))}</td>" +
                         $"<td>{Esc(e.Reason)}</td></tr>");
            b.Append("</table>");
        }

        if (m.NotRun.Count > 0)
        {
            b.Append("<h3>What was not looked for, and why</h3><ul>");
            foreach (var x in m.NotRun) b.Append($"<li>{Esc(x)}</li>");
            b.Append("</ul>");
        }

        return b.ToString();
    }
}
