using System.Windows;
using System.Windows.Controls;
using JalriVex.App;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>
/// The engagement letter under SA 210 — a TABLE OF TERMS the client is asked to agree before work starts, not
/// the engagement report. Every paragraph here is optional: each line can be left out, reworded in place, or
/// added to a section as a client-specific term. Sub-terms hang off their section with their own tick and wording.
/// </summary>
public sealed class EngLetterTab
{
    readonly DocumentSession S;
    readonly EngagementWindow W;
    public EngLetterTab(DocumentSession session, EngagementWindow win)
    {
        S = session;
        W = win;
        // The body and badge exist from construction, so Rebuild and UpdateBadge never see them
        // null.
        _body = new StackPanel();
        _badge = Ui.Text("", 12, color: "muted");
    }
    Engagement Eng => W.Eng;
    bool Locked => W.IsLocked;
    readonly StackPanel _body;
    readonly TextBlock _badge;

    public FrameworkElement Build()
    {
        // The table is filled before the warning rail is wrapped around it.
        Rebuild();
        var (heads, rows) = CatalogTrust.EngLetter(Eng);
        // The rail appears only when Warning returns something. Otherwise the body stands alone.
        var body = Ui.WarningRail(CatalogTrust.Warning(heads, rows, "engagement-letter paragraphs"), "danger") is { } warn
            ? Ui.VStack(0, warn, _body) : (FrameworkElement)_body;
        return Ui.TabPage("Engagement Letter — SA 210", Reg.Header(_badge,
            Ui.Button("PRINT LETTER", Print, "GhostButton"),
            Ui.Button("SAVE AS WORD", SaveDocx, "GhostButton")), body);
    }

    void UpdateBadge()
    {
        var (inc, total, cust) = EngLetter.Counts(Eng, S.Doc);
        _badge.Text = $"{EngLetter.Variant(Eng, S.Doc)}  ·  {inc} of {total} paragraphs included"
                      + (cust > 0 ? $" · {cust} custom" : "");
    }

    /// <summary>Re-render the table. Wording and included-state edit in place without this (the TextBox and the
    /// CheckBox own that state themselves); it runs when a changed paragraph can add or remove other rows.</summary>
    void Rebuild()
    {
        _body.Children.Clear();
        _body.Children.Add(Ui.Text(
            "The letter follows the engagement: a tax audit gets the s.44AB letter, marking IFC N/A drops Part B and the "
            + "s.143(3)(i) wording, and the consolidation paragraphs come in as soon as the file carries a consolidation "
            + "engagement for this year or a component on the SA 600 tab. Terms are agreed once a year, so the consolidation "
            + "engagement has no separate letter of its own — this one covers both. Untick anything that does not apply, "
            + "reword a paragraph in place, or add your own term to a section. Clear an edited box to restore the standard wording.", 12, color: "muted"));
        _body.Children.Add(LetterDetails());
        // cur stays null until the first header. Any paragraph row before a header is silently
        // dropped by the cur?. below.
        StackPanel cur = null!;
        foreach (var row in EngLetter.Rows(Eng, S.Doc))
        {
            if (row.IsHeader)
            {
                cur = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
                // Part B opens a second letter with its own addressee, restated opening and own signature block.
                if (row.Key == "el_b_obj_h")
                    cur.Children.Add(Ui.Text("PART B — AUDIT OF INTERNAL FINANCIAL CONTROLS OVER FINANCIAL REPORTING (s.143(3)(i)). Printed as a second letter with its own signature and acknowledgement.", 11, bold: true, color: "accent2"));
                cur.Children.Add(SectionHead(row));
                _body.Children.Add(cur);
            }
            else
                cur?.Children.Add(ParaRow(row));
        }
        _body.Children.Add(AttachmentPanel.SignedCopy(S, Eng.Id, "fin_rep_engletter",
            title: "SIGNED ENGAGEMENT LETTER",
            hint: "The copy returned signed by the client. Also listed on the Financials tab under \"Engagement Letter\".",
            locked: Locked));
        UpdateBadge();
    }

    /// <summary>The covering details above the table: date of letter, the appointment letter it answers, the place,
    /// the signing partner, the addressee and an optional opening paragraph — everything the printed letter carries
    /// that is not one of the numbered terms.</summary>
    FrameworkElement LetterDetails()
    {
        // Of the covering details, only the letter date re-renders the whole table. The others
        // just mark the session dirty.
        var date  = Reg.Date(() => Eng.EngLetter.Date,      v => { Eng.EngLetter.Date = v;      S.MarkDirty(); Rebuild(); }, Locked);
        date.Width = 150;
        var appt  = Reg.Date(() => Eng.EngLetter.ApptDate,  v => { Eng.EngLetter.ApptDate = v;  S.MarkDirty(); }, Locked);
        appt.Width = 150;
        var place = Reg.Text(() => Eng.EngLetter.Place,     v => { Eng.EngLetter.Place = v;     S.MarkDirty(); }, Locked);
        place.Width = 150;
        var part  = Reg.Text(() => Eng.EngLetter.Partner,   v => { Eng.EngLetter.Partner = v;   S.MarkDirty(); }, Locked);
        part.Width = 240;
        var addr  = Reg.Text(() => Eng.EngLetter.Addressee, v => { Eng.EngLetter.Addressee = v; S.MarkDirty(); }, Locked, multi: true);
        addr.MinHeight = 56;
        var intro = Reg.Text(() => Eng.EngLetter.Intro,     v => { Eng.EngLetter.Intro = v;     S.MarkDirty(); }, Locked, multi: true);
        TextBlock L(string t) => Ui.Text(t, 10.5, bold: true, color: "accent");
        FrameworkElement card = Ui.Card(Ui.VStack(8,
            Ui.HStack(24, Ui.VStack(3, L("DATE OF LETTER"), date), Ui.VStack(3, L("APPOINTMENT LETTER DATED"), appt), Ui.VStack(3, L("PLACE"), place)),
            Ui.HStack(24, Ui.VStack(3, L("SIGNING PARTNER — BLANK USES THE REPORT'S"), part)),
            Ui.VStack(3, L("ADDRESSED TO — BLANK USES THE CLIENT'S OWN NAME AND ADDRESS"), addr),
            Ui.VStack(3, L("OPENING PARAGRAPH (OPTIONAL — e.g. THE AGREED FEE, PRINTED BEFORE THE TERMS)"), intro)), 14);
        card.Margin = new Thickness(0, 12, 0, 0);
        return card;
    }

    /// <summary>A section heading with the ALL / NONE ticks and the own-term adder.</summary>
    FrameworkElement SectionHead(EngLetter.Row row)
    {
        var head = Ui.SectionHead(row.Text, "accent");
        var all  = Ui.Button("ALL",  () => SetSection(row.Key, true),  "GhostButton");
        var none = Ui.Button("NONE", () => SetSection(row.Key, false), "GhostButton");
        var add  = Ui.Button("+ TERM", () => AddCustom(row.Key), "GhostButton");
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var ticks = Ui.HStack(6, all, none, add);
        foreach (var b in new[] { all, none, add }) { b.FontSize = 10; b.Padding = new Thickness(7, 1, 7, 1); b.IsEnabled = !Locked; }
        DockPanel.SetDock(ticks, Dock.Right);
        bar.Children.Add(ticks);
        bar.Children.Add(head);
        return bar;
    }

    /// <summary>One paragraph row — the included tick, the paragraph itself editable in place, and on its right a
    /// narrow stack with the reference, the badges and remove.</summary>
    FrameworkElement ParaRow(EngLetter.Row row)
    {
        // A wording edit refreshes the badge but not the row, so an EDITED stamp appears only
        // after the next Rebuild.
        var text = Reg.Text(() => row.Text, v => { EngLetter.SetText(Eng, row.Key, v, S.Doc); S.MarkDirty(); UpdateBadge(); },
                            Locked, multi: true);
        text.MinHeight = 30;
        text.Margin = new Thickness(row.Lvl * 22, 0, 0, 0);   // sub-terms step in from the two-level menu
        text.ToolTip = row.Custom ? "Your own term — type the wording" : "Reword this paragraph. Clear the box to restore the standard wording.";
        var inc = new CheckBox { IsChecked = row.Included, IsEnabled = !Locked, VerticalAlignment = VerticalAlignment.Top,
                                 Margin = new Thickness(0, 6, 8, 0), ToolTip = "Include this paragraph in the letter" };
        // Checked and Unchecked fire only on a change, so setting IsChecked at construction writes
        // nothing back.
        inc.Checked   += (_, _) => setInc(true);
        inc.Unchecked += (_, _) => setInc(false);
        void setInc(bool on)
        {
            EngLetter.SetIncluded(Eng, row.Key, on, S.Doc);
            text.Opacity = on ? 1 : 0.45;   // struck-through look without touching the wording underneath
            S.MarkDirty(); UpdateBadge();
        }
        // The starting opacity matches the stored included state, the same way setInc sets it.
        text.Opacity = row.Included ? 1 : 0.45;

        var tools = new StackPanel { Width = 118, Margin = new Thickness(10, 4, 0, 0) };
        if (row.Ref.Length > 0)
            tools.Children.Add(Ui.Text(row.Ref, 10, color: "muted"));
        if (row.Custom)
            tools.Children.Add(Ui.Stamp("CUSTOM", "accent2", 9.5));
        else if (row.Edited)
            tools.Children.Add(Ui.Stamp("EDITED", "accent", 9.5));
        if (row.Custom && !Locked)
        {
            var rm = Ui.Button("✕ REMOVE", () => Delete(row.Key), "GhostButton");
            rm.FontSize = 10; rm.Padding = new Thickness(6, 1, 6, 1);
            rm.HorizontalAlignment = HorizontalAlignment.Left;
            rm.Margin = new Thickness(0, 4, 0, 0);
            rm.SetResourceReference(Control.ForegroundProperty, "C.danger");
            tools.Children.Add(rm);
        }

        var dock = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        // Tick and tools are docked first. The text box, added last, takes the remaining width.
        DockPanel.SetDock(inc, Dock.Left);
        DockPanel.SetDock(tools, Dock.Right);
        dock.Children.Add(inc);
        dock.Children.Add(tools);
        dock.Children.Add(text);
        return dock;
    }

    void SetSection(string sectionKey, bool on)
    {
        // Only paragraph rows of this section are changed. The Rebuild is needed because the tick
        // boxes already on screen still show the old state.
        foreach (var r in EngLetter.Rows(Eng, S.Doc).Where(r => !r.IsHeader && r.Section == sectionKey))
            EngLetter.SetIncluded(Eng, r.Key, on, S.Doc);
        S.MarkDirty(); Rebuild();
    }

    void AddCustom(string sectionKey)
    {
        // The new term starts with empty wording for the user to type into.
        EngLetter.AddCustom(Eng, sectionKey, "");
        S.MarkDirty(); Rebuild();
    }

    void Delete(string key)
    {
        // Only custom terms carry a remove button. The standard ones can only be unticked.
        if (MessageBox.Show("Remove this custom term?", "Remove", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        EngLetter.Remove(Eng, key);
        S.MarkDirty(); Rebuild();
    }

    void Print() => HtmlPrinter.Print($"Engagement Letter — {S.Doc.CompanyName}", Eng.Label, LetterHtml(S.Doc, Eng));
    void SaveDocx() => DocxWriter.SaveAs($"Engagement Letter - {S.Doc.CompanyName} - {Eng.FinancialYear}", LetterHtml(S.Doc, Eng));

    static string E(string s) => HtmlPrinter.Esc(s);

    /// <summary>The year under audit named by its period, so the opening sentence reads the way the signed letter
    /// reads. The FY is April-to-March, so the ending date follows from the FY start year alone — no parsing of the
    /// "2024-25" label, and a value that is not a stored FY shows as written rather than guessed at.</summary>
    static string YearEnd(Engagement eng) =>
        StatutoryCalendar.FyEnd(eng.FinancialYear) is { } end ? end.ToString("dd MMMM yyyy") : eng.FinancialYear;

    /// <summary>The filled-in engagement letter as HTML — the terms in order under their headings, with the
    /// signature and acknowledgement blocks. Used both for printing and for the Word export.</summary>
    public static string LetterHtml(ClientDocument doc, Engagement eng)
    {
        var d = eng.EngLetter;
        var h = new System.Text.StringBuilder();
        // The PART A heading is printed only when the letter also has a Part B.
        if (EngLetter.HasPartB(eng, doc))
            h.Append("<p style=\"text-align:center\"><b>PART A — AUDIT OF THE FINANCIAL STATEMENTS</b></p>");
        h.Append(Address(doc, eng));
        h.Append($"<p><b>Re: Engagement for the {E(Party.For(eng).Subject)} "
               + $"of your entity for the year ended {E(YearEnd(eng))}</b></p>");
        h.Append("<p>Dear Sir(s),</p>");
        // A blank opening paragraph is skipped. Escaping runs before the newline replacement, so
        // the inserted <br> is not escaped.
        if (d.Intro.Trim().Length > 0)
            h.Append($"<p>{E(EngLetter.Fill(d.Intro, doc, eng)).Replace("\n", "<br>")}</p>");
        bool partBDone = false;
        foreach (var (key, heading, paras) in EngLetter.Sections(eng, doc))
        {
            // Part B sections carry the el_b_ prefix. The first one met closes Part A's letter and
            // opens the second. partBDone makes this happen once.
            if (!partBDone && key.StartsWith("el_b_", StringComparison.Ordinal))
            {
                partBDone = true;
                // An empty closing omits the "Yours faithfully" line from Part A's signature.
                h.Append(Signature(doc, eng, ""));       // Part A's letter ends before Part B's opens
                h.Append(Acknowledgement(doc, eng));
                h.Append("<p style=\"page-break-before:always;text-align:center\"><b>PART B — AUDIT OF INTERNAL FINANCIAL CONTROLS OVER FINANCIAL REPORTING</b></p>");
                h.Append(Address(doc, eng));
                h.Append("<p>Dear Sir(s),</p>");
            }
            h.Append($"<h2>{E(heading)}</h2>");
            h.Append(Paragraphs(paras, s => E(EngLetter.Fill(s, doc, eng))));
        }
        // This final signature closes whichever letter is last, which is Part B when there is one.
        h.Append(Signature(doc, eng, "Yours faithfully,"));
        h.Append(Acknowledgement(doc, eng));
        return h.ToString();
    }

    /// <summary>The included terms of one section as HTML, sub-letters as a real (a)/(b) list the way the printed
    /// terms read — each depth level opening its own list, so a run of sub-terms numbers from (a) again rather than
    /// carrying on from the term above it.</summary>
    static string Paragraphs(List<EngLetter.Row> paras, Func<string, string> F)
    {
        var sb = new System.Text.StringBuilder();
        int depth = 0;
        foreach (var r in paras)
        {
            // Lists deeper than this row's level are closed first, then lists are opened up to its
            // level.
            for (; depth > r.Lvl; depth--) sb.Append("</ol>");
            // Level 1 opens a lettered list and deeper levels open roman ones. Levels 0,1,1,0 give
            // a paragraph, two (a)/(b) items in one list, then a paragraph.
            for (; depth < r.Lvl; depth++) sb.Append(depth == 0 ? "<ol type=\"a\">" : "<ol type=\"i\">");
            // Level-0 rows are plain paragraphs, never list items.
            sb.Append(depth == 0 ? $"<p>{F(r.Text).Replace("\n", "<br>")}</p>" : $"<li>{F(r.Text).Replace("\n", "<br>")}</li>");
        }
        // Lists still open after the last row are closed so the section HTML stays balanced.
        for (; depth > 0; depth--) sb.Append("</ol>");
        return sb.ToString();
    }

    static string Address(ClientDocument doc, Engagement eng)
    {
        var d = eng.EngLetter;
        // An unparseable or empty date prints a blank line to be filled in by hand.
        string date = DateTime.TryParse(d.Date, out var dt) ? dt.ToString("dd MMMM yyyy") : "____________";
        return $"<p>Date: {E(date)}</p>" +
               "<p>To,<br>" + (d.Addressee.Trim().Length > 0
                  ? E(d.Addressee.Trim()).Replace("\n", "<br>")
                  : (Party.For(eng).Addressee is { Length: > 0 } ad ? E(ad) + "<br>" : "")
                    + $"<b>{E(doc.CompanyName)}</b>"
                    + (doc.CompanyAddr.Trim().Length > 0 ? "<br>" + E(doc.CompanyAddr).Replace("\n", "<br>") : "")) + "</p>";
    }

    /// <summary>The signing block every letter ends with — closing line, partner name (falling back to the audit
    /// report's), the firm's name, registration number, place and date. Place and date print as blanks when they
    /// are not filled in.</summary>
    static string Signature(ClientDocument doc, Engagement eng, string closing)
    {
        var d = eng.EngLetter;
        // The partner falls back to the audit report's. If both are blank, the word "Name" prints.
        string partner = d.Partner.Trim().Length > 0 ? d.Partner.Trim() : eng.Report.Partner.Trim();
        // Place falls back the same way, and prints as a blank line when neither is set.
        string place = d.Place.Trim().Length > 0 ? d.Place.Trim() : eng.Report.Place.Trim();
        string date  = DateTime.TryParse(d.Date, out var dt) ? dt.ToString("dd MMMM yyyy") : "____________";
        return (closing.Length > 0 ? $"<p style=\"margin-top:24px\">{E(closing)}</p>" : "")
             + "<div class=\"sig\">\n\n____________________\n"
             + (partner.Length > 0 ? E(partner) : "Name") + "\nPartner\n"
             + E(eng.FirmName.Trim().Length > 0 ? eng.FirmName.Trim() : "____________________")
             + "\nChartered Accountants"
             + (eng.Report.Frn.Trim().Length > 0 ? $"\nFirm Registration No.: {E(eng.Report.Frn)}" : "") + "</div>"
             + $"<p style=\"margin-top:12px\">Place: {E(place.Length > 0 ? place : "____________")}<br>Date: {E(date)}</p>";
    }

    /// <summary>The acknowledgement slip the letter carries — read-and-agree line, authorised-to-accept line, then
    /// signature, name, designation, place, date. The designation follows the entity (Director with DIN for a
    /// company, Karta for a HUF, Proprietor for a proprietorship, and so on); name, place and date stay as the
    /// client fills them in.</summary>
    static string Acknowledgement(ClientDocument doc, Engagement eng)
    {
        var h = new System.Text.StringBuilder();
        h.Append($"<p style=\"margin-top:28px;text-align:left\"><b>Acknowledged on behalf of {E(doc.CompanyName)}</b></p>");
        var party = Party.For(eng);
        h.Append($"<p>We are in agreement with the above terms and conditions on behalf of the {E(party.Noun)} "
               + "and we are authorised to accept them on its behalf.</p>");
        h.Append($"<p style=\"text-align:left\"><b>{E(party.ForLine)} {E(doc.CompanyName)}</b></p>");
        h.Append("<div class=\"sig\">\n\n____________________\nName:\n" + E(party.Designation) + "\nPlace:\nDate:</div>");
        return h.ToString();
    }

    /// <summary>The letter's subject, default addressee, party noun, acknowledgement line and signing designation
    /// by audit type, and for a non-corporate statutory audit by entity form.</summary>
    sealed record Party(string Subject, string Addressee, string Noun, string ForLine, string Designation)
    {
        public static Party For(Engagement eng) => eng.AuditType switch
        {
            "Tax Audit" => new Party("tax audit under section 44AB of the Income-tax Act, 1961", "", "entity", "For", "Designation:"),
            "Bank Branch Audit" => new Party("audit of the returns of the branch", "The Board of Directors", "Bank", "For", "Designation:"),
            "Trust Audit" => new Party("audit under section 12A(1)(b) of the Income-tax Act, 1961 (Form " + (eng.TrustForm == "10B" ? "10B" : "10BB") + ")",
                                       "The Board of Trustees", "trust", "For and on behalf of the Board of Trustees of", "Trustee:"),
            "Statutory Audit Non-Corporate" => eng.EntityForm switch
            {
                "LLP" => new Party("audit of the financial statements", "The Designated Partners", "LLP", "For and on behalf of", "Designated Partner (DPIN:)"),
                "Proprietorship" => new Party("audit of the financial statements", "The Proprietor", "entity", "For", "Proprietor:"),
                "AOP-BOI" => new Party("audit of the financial statements", "The Governing Body", "association", "For and on behalf of", "Member of the Governing Body:"),
                "HUF" => new Party("audit of the financial statements", "The Karta", "Hindu Undivided Family", "For", "Karta:"),
                _ => new Party("audit of the financial statements", "The Partners", "firm", "For and on behalf of", "Partner:"),
            },
            _ => new Party("statutory audit", "The Board of Directors", "company", "For and on behalf of the Board of Directors of", "Director (DIN:)"),
        };
    }

    public static string Html(Engagement eng, ClientDocument? doc = null)
    {
        // doc may be null here and is passed through as it is.
        var (inc, total, cust) = EngLetter.Counts(eng, doc);
        var h = new System.Text.StringBuilder();
        h.Append($"<p><b>{E(EngLetter.Variant(eng, doc))}</b> — {inc} of {total} paragraphs included"
               + (cust > 0 ? $", of which {cust} custom" : "")
               + (eng.EngLetter.Date.Length > 0 && DateTime.TryParse(eng.EngLetter.Date, out var d)
                   ? $". Letter dated {d:dd-MM-yyyy}." : ". Letter not yet dated.") + "</p>");
        h.Append("<table><tr><th style=\"width:60%\">Term</th><th>Reference</th><th>In letter</th></tr>");
        foreach (var r in EngLetter.Rows(eng, doc))
        {
            if (r.IsHeader) h.Append($"<tr><td colspan=\"3\" style=\"background:#f0f0f0;font-weight:bold\">{E(r.Text)}</td></tr>");
            else
            {
                // A custom term is labelled Custom even if it has been edited.
                string how = r.Custom ? "Custom" : r.Edited ? "Edited" : "";
                h.Append($"<tr><td class=\"obs\">{E(r.Text)}{(how.Length > 0 ? $" <i>({how})</i>" : "")}</td>"
                       + $"<td>{E(r.Ref)}</td><td>{HtmlPrinter.StatusBadge(r.Included ? "Yes" : "N/A")}</td></tr>");
            }
        }
        h.Append("</table>");
        return h.ToString();
    }
}
