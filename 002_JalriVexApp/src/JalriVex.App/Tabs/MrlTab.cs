/*
 * Builds the WPF tab for editing a management representation letter and renders that letter as
 * HTML. Build calls Rebuild, which empties _body and refills it from the model: a letter-details
 * card, one section panel per header row from Mrl.Rows with its paragraph rows, and then the
 * signed-copy attachment panel. Each edit writes through Mrl or Eng.Mrl and then calls
 * _session.MarkDirty. Section-wide ticks, adding and removing all re-run Rebuild, so the tab is
 * regenerated from the model. The static LetterHtml feeds both printing and Word export, and the
 * static Html gives a summary table of every row with its inclusion status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>
/// Management Representation Letter — SA 580. The standard
/// representations are ticked in and out, reworded, and extended with the
/// firm's own points; the letter is printed on the client's letterhead and
/// the signed copy is attached back onto the engagement.
/// </summary>
public sealed class MrlTab
{
    /// <summary>
    /// Session that holds the client document; every change on this tab marks it dirty.
    /// </summary>
    private DocumentSession _session;
    private readonly EngagementWindow _win;
    /// <summary>
    /// The one container that Rebuild clears and refills; Build returns it, wrapped under a warning
    /// when there is one.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Created once and placed in the header, so it survives each Rebuild; only UpdateBadge changes
    /// its text.
    /// </summary>
    private readonly TextBlock _badge;

    public MrlTab(DocumentSession session, EngagementWindow win)
    {
        _session = session;
        _win = win;
        _body = new StackPanel();
        _badge = Ui.Text(string.Empty, 12, @bold: false, "muted");
    }

    /// <summary>
    /// Both are read through the window on every access, so they follow the window's current
    /// engagement and lock state.
    /// </summary>
    private Engagement Eng => _win.Eng;
    private bool Locked => _win.IsLocked;

    public FrameworkElement Build()
    {
        // The catalogue warning below is computed only here, so later Rebuilds and edits do not
        // refresh it.
        Rebuild();
        var (included, total) = CatalogTrust.Mrl(Eng);
        FrameworkElement? warning = Ui.WarningRail(CatalogTrust.Warning(included, total, "representation paragraphs"), "danger");
        FrameworkElement content = warning == null ? _body : Ui.VStack(0, warning, _body);
        return Ui.TabPage("Management Representation Letter — SA 580", Reg.Header(_badge,
            Ui.Button("PRINT LETTER", Print, "GhostButton"),
            Ui.Button("SAVE AS WORD", SaveDocx, "GhostButton")), content, true);
    }

    private void UpdateBadge()
    {
        var (inc, total, custom) = Mrl.Counts(Eng);
        // With 12 included, 20 in total and 2 custom, the badge reads "12 of 20 paragraphs
        // included · 2 custom"; with no custom rows the suffix is dropped.
        _badge.Text = $"{inc} of {total} paragraphs included" + (custom > 0 ? $" · {custom} custom" : string.Empty);
    }

    private void Rebuild()
    {
        // Every control is discarded and rebuilt from the model, so the handlers bound to old rows
        // go with them.
        _body.Children.Clear();
        _body.Children.Add(Ui.Text("Tick the representations this client is to make; untick the ones that do not apply. " +
            "Any paragraph can be reworded in place, and a custom point can be added to any section. Attach the " +
            "signed copy at the bottom of this tab.", 12, @bold: false, "muted"));
        _body.Children.Add(LetterDetails());

        // This stays null until the first header row, so any paragraph row that comes before a
        // header is not shown.
        StackPanel? section = null;
        foreach (var row in Mrl.Rows(Eng))
        {
            if (row.IsHeader)
            {
                section = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
                section.Children.Add(SectionHead(row));
                _body.Children.Add(section);
            }
            else
            {
                section?.Children.Add(ParaRow(row));
            }
        }

        _body.Children.Add(AttachmentPanel.SignedCopy(_session, Eng.Id, "fin_rep_mgt", "SIGNED REPRESENTATION LETTER",
            "The copy signed by management on the client's letterhead. Also listed on the Financials tab.", Locked));
        // Run last so the counts match the rows just rebuilt.
        UpdateBadge();
    }

    private FrameworkElement LetterDetails()
    {
        // Each field reads and writes Eng.Mrl through its getter and setter lambdas and marks the
        // session dirty, without rebuilding the tab.
        var date = Reg.Date(() => Eng.Mrl.Date, v => { Eng.Mrl.Date = v; _session.MarkDirty(); }, Locked);
        date.Width = 150;
        var addressee = Reg.Text(() => Eng.Mrl.Addressee, v => { Eng.Mrl.Addressee = v; _session.MarkDirty(); }, Locked, false);
        addressee.Width = 320;
        var signedBy = Reg.Text(() => Eng.Mrl.SignedBy, v => { Eng.Mrl.SignedBy = v; _session.MarkDirty(); }, Locked, true);
        signedBy.MinHeight = 56;
        var intro = Reg.Text(() => Eng.Mrl.Intro, v => { Eng.Mrl.Intro = v; _session.MarkDirty(); }, Locked, true);
        TextBlock L(string t) => Ui.Text(t, 10.5, @bold: true, "accent");
        var form = Ui.Card(Ui.VStack(8,
            Ui.HStack(24, Ui.VStack(3, L("DATE OF LETTER"), date), Ui.VStack(3, L("ADDRESSED TO (AUDITOR)"), addressee)),
            Ui.VStack(3, L("SIGNED BY — ONE PER LINE, e.g. \"S. Rao — Managing Director\""), signedBy),
            Ui.VStack(3, L("OPENING PARAGRAPH (OPTIONAL — PRINTED BEFORE THE REPRESENTATIONS)"), intro)), 14);
        form.Margin = new Thickness(0, 12, 0, 0);
        return form;
    }

    private FrameworkElement SectionHead(Mrl.Row row)
    {
        var title = Ui.SectionHead(row.Text, "accent");
        // Each button captures this header's key, which is the section key used by SetSection and
        // AddCustom.
        var all = Ui.Button("ALL", () => SetSection(row.Key, @on: true), "GhostButton");
        var none = Ui.Button("NONE", () => SetSection(row.Key, @on: false), "GhostButton");
        var add = Ui.Button("+ POINT", () => AddCustom(row.Key), "GhostButton");
        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        StackPanel actions = Ui.HStack(6, all, none, add);
        foreach (var b in new[] { all, none, add })
        {
            b.FontSize = 10;
            b.Padding = new Thickness(7, 1, 7, 1);
            // The lock is read when the tab is built, so a later lock change only shows after the
            // next Rebuild or Build.
            b.IsEnabled = !Locked;
        }
        // The actions are docked right and added first, so the title, added last, fills the
        // remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(title);
        return bar;
    }

    private FrameworkElement ParaRow(Mrl.Row row)
    {
        // The EDITED stamp beside the row is built once, so it does not appear until the next
        // Rebuild.
        var text = Reg.Text(() => row.Text, v => { Mrl.SetText(Eng, row.Key, v); _session.MarkDirty(); UpdateBadge(); }, Locked, true);
        text.MinHeight = 30;
        text.ToolTip = row.Custom ? "Your own representation — type the wording" : "Reword this representation. Clear the box to restore the standard wording.";
        // Keeps the model, the dimming, the dirty flag and the badge in step without rebuilding
        // the row.
        void SetIncl(bool on)
        {
            Mrl.SetIncluded(Eng, row.Key, on);
            text.Opacity = on ? 1 : 0.45;
            _session.MarkDirty();
            UpdateBadge();
        }
        var include = new CheckBox
        {
            IsChecked = row.Included,
            IsEnabled = !Locked,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 8, 0),
            ToolTip = "Include this paragraph in the letter"
        };
        // The handlers are attached after IsChecked is set in the initializer, so the starting
        // state does not fire SetIncl or mark the session dirty.
        include.Checked += (_, _) => SetIncl(true);
        include.Unchecked += (_, _) => SetIncl(false);
        text.Opacity = row.Included ? 1 : 0.45;

        var tag = new StackPanel { Width = 118, Margin = new Thickness(10, 4, 0, 0) };
        // A row with an empty reference gets no reference line.
        if (row.Ref.Length > 0) tag.Children.Add(Ui.Text(row.Ref, 10, @bold: false, "muted"));
        // CUSTOM takes precedence, so a custom row never shows EDITED.
        if (row.Custom) tag.Children.Add(Ui.Stamp("CUSTOM", "accent2", 9.5));
        else if (row.Edited) tag.Children.Add(Ui.Stamp("EDITED", "accent", 9.5));
        if (row.Custom && !Locked)
        {
            var del = Ui.Button("✕ REMOVE", () => Delete(row.Key), "GhostButton");
            del.FontSize = 10; del.Padding = new Thickness(6, 1, 6, 1);
            del.HorizontalAlignment = HorizontalAlignment.Left;
            del.Margin = new Thickness(0, 4, 0, 0);
            del.SetResourceReference(Control.ForegroundProperty, "C.danger");
            tag.Children.Add(del);
        }
        // Checkbox on the left and tag column on the right; the text box, added last, fills the
        // middle.
        var grid = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(include, Dock.Left);
        DockPanel.SetDock(tag, Dock.Right);
        grid.Children.Add(include);
        grid.Children.Add(tag);
        grid.Children.Add(text);
        return grid;
    }

    private void SetSection(string sectionKey, bool @on)
    {
        // Applies to every non-header row in the section, then marks dirty and rebuilds once, so
        // the checkboxes show the new states.
        foreach (var r in Mrl.Rows(Eng).Where(r => !r.IsHeader && r.Section == sectionKey))
            Mrl.SetIncluded(Eng, r.Key, @on);
        _session.MarkDirty();
        Rebuild();
    }

    private void AddCustom(string sectionKey)
    {
        // The new point starts with empty wording, which the user types into the rebuilt row.
        Mrl.AddCustom(Eng, sectionKey, string.Empty);
        _session.MarkDirty();
        Rebuild();
    }

    private void Delete(string key)
    {
        // Anything but Yes leaves the model untouched.
        if (MessageBox.Show("Remove this custom representation?", "Remove",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        Mrl.Remove(Eng, key);
        _session.MarkDirty();
        Rebuild();
    }

    private void Print()
    {
        // Print and SaveDocx both render from LetterHtml, so the printed and Word copies carry the
        // same content.
        var doc = _session.Doc;
        HtmlPrinter.Print("Management Representation Letter — " + doc.CompanyName, Eng.Label,
            LetterHtml(doc, Eng), letter: true);
    }

    private void SaveDocx()
        => DocxWriter.SaveAs("Management Representation Letter - " + _session.Doc.CompanyName + " - " + Eng.FinancialYear,
            LetterHtml(_session.Doc, Eng));

    /// <summary>
    /// Every user-supplied value passes through this before it is placed in HTML.
    /// </summary>
    private static string E(string s) => HtmlPrinter.Esc(s);

    /// <summary>"31 March 2026" from the engagement's year-ended key.</summary>
    private static string YearEnd(Engagement eng)
        => StatutoryCalendar.FyEnd(eng.FinancialYear) is { } d ? d.ToString("dd MMMM yyyy") : eng.FinancialYear;

    /// <summary>
    /// The letter exactly as it is printed — addressee, date, the included
    /// representations by section, and the signature block.
    /// </summary>
    public static string LetterHtml(ClientDocument doc, Engagement eng)
    {
        var sb = new StringBuilder();
        // An empty or unparseable date prints as a blank line to fill in by hand.
        string date = System.DateTime.TryParse(eng.Mrl.Date, out var d) ? d.ToString("dd MMMM yyyy") : "____________";
        // Falls back from the addressee to the firm name to a fixed title; an addressee of spaces
        // with a firm name of "A & Co" gives "A & Co".
        string to = eng.Mrl.Addressee.Trim().Length > 0 ? eng.Mrl.Addressee.Trim()
            : eng.FirmName.Trim().Length > 0 ? eng.FirmName.Trim() : "The Statutory Auditors";

        sb.Append("<p><b>" + E(doc.CompanyName) + "</b>");
        // Escaping runs before the newline replacement, so the inserted <br> tags are not escaped.
        if (doc.CompanyAddr.Trim().Length > 0) sb.Append("<br>" + E(doc.CompanyAddr).Replace("\n", "<br>"));
        if (doc.CompanyCin.Trim().Length > 0) sb.Append($"<br>{E(EntityTypes.IdLabel(doc.EntityType))}: {E(doc.CompanyCin)}");
        sb.Append("</p>");
        sb.Append($"<p>Date: {E(date)}</p>");
        sb.Append($"<p>To,<br>{E(to).Replace("\n", "<br>")}<br>Chartered Accountants</p>");

        sb.Append("<p>Dear Sir / Madam,</p>");
        sb.Append("<p><b>Sub: Management representation letter in connection with the audit of the financial statements " +
                  $"for the year ended {E(YearEnd(eng))}</b></p>");
        if (eng.Mrl.Intro.Trim().Length > 0)
            sb.Append($"<p>{E(eng.Mrl.Intro).Replace("\n", "<br>")}</p>");

        // Sections are numbered in the order Mrl.Letter returns them; paragraphs inside each are
        // numbered by the <ol>.
        int n = 0;
        foreach (var (section, rows) in Mrl.Letter(eng))
        {
            n++;
            sb.Append($"<h2>{n}. {E(section)}</h2><ol>");
            foreach (var row in rows) sb.Append("<li>" + E(row.Text) + "</li>");
            sb.Append("</ol>");
        }

        sb.Append("<p style=\"margin-top:24px;text-align:left\">Yours faithfully,<br>For <b>" + E(doc.CompanyName) + "</b></p>");
        // A non-blank signatory text is used untrimmed; otherwise a blank signature, name and
        // designation placeholder is printed.
        sb.Append("<div class=\"sig\">" + E(eng.Mrl.SignedBy.Trim().Length > 0 ? eng.Mrl.SignedBy
            : "\n\n____________________\nName:\nDesignation:") + "</div>");
        // Appended after the signature; it adds nothing when its conditions are not met.
        sb.Append(MisstatementAnnexure(eng));
        return sb.ToString();
    }

    /// <summary>
    /// The annexure the uncorrected-misstatement representation points to.
    /// It appears only when that representation is ticked and uncorrected
    /// misstatements remain.
    /// </summary>
    private static string MisstatementAnnexure(Engagement eng)
    {
        var open = eng.Misstatements.Where(m => !m.Corrected).ToList();
        // The annexure depends on the row keyed "mr_cl_01" being present and included.
        bool listed = Mrl.Rows(eng)
            .Any(r => r.Key == "mr_cl_01" && r.Included);
        // No open misstatements, or that row not included, means no annexure.
        if (open.Count == 0 || !listed) return string.Empty;
        var sb = new StringBuilder();
        sb.Append("<h2 style=\"page-break-before:always\">Annexure — Summary of Uncorrected Misstatements</h2>");
        sb.Append("<table><tr><th>#</th><th style=\"width:42%\">Description</th><th>Financial statement caption</th>" +
                  "<th>Nature</th><th class=\"num\">Effect on profit before tax</th></tr>");
        // Select pairs each misstatement with its zero-based index, which is printed plus one.
        foreach (var (i, mis) in open.Select((v, i) => (i, v)))
            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{E(mis.Description)}</td><td>{E(mis.Caption)}</td>" +
                      $"<td>{E(mis.Kind)}</td><td class=\"num\">{Reg.Parse(mis.Amount):N0}</td></tr>");
        // The total sums the same parsed amounts as the rows, formatted with N0, so it shows no
        // decimals.
        sb.Append($"<tr><th colspan=\"4\">Total</th><th class=\"num\">{open.Sum(m => Reg.Parse(m.Amount)):N0}</th></tr>");
        sb.Append("</table>");
        return sb.ToString();
    }

    public static string Html(Engagement eng)
    {
        var (inc, total, custom) = Mrl.Counts(eng);
        var sb = new StringBuilder();
        // The date must be non-empty and parse; "2026-03-31" reads "Letter dated 31-03-2026.",
        // otherwise "Letter not yet dated.".
        sb.Append($"<p>{inc} of {total} paragraphs included" + (custom > 0 ? $", of which {custom} custom" : "") +
            (eng.Mrl.Date.Length > 0 && System.DateTime.TryParse(eng.Mrl.Date, out var d) ? $". Letter dated {d:dd-MM-yyyy}." : ". Letter not yet dated.") + "</p>");
        sb.Append("<table><tr><th style=\"width:60%\">Representation</th><th>Reference</th><th>In letter</th></tr>");
        foreach (var row in Mrl.Rows(eng))
        {
            if (row.IsHeader)
            {
                // Header rows become full-width shaded rows that group the paragraphs below them.
                sb.Append($"<tr><td colspan=\"3\" style=\"background:#f0f0f0;font-weight:bold\">{E(row.Text)}</td></tr>");
                continue;
            }
            // As on the tab, Custom outranks Edited, and an unchanged standard row gets no flag.
            string flag = row.Custom ? "Custom" : row.Edited ? "Edited" : string.Empty;
            sb.Append("<tr><td class=\"obs\">" + E(row.Text) + (flag.Length > 0 ? " <i>(" + flag + ")</i>" : "") + "</td>");
            // Excluded rows are listed as "N/A", so the table keeps every paragraph, not just
            // those in the letter.
            sb.Append("<td>" + E(row.Ref) + "</td><td>" + HtmlPrinter.StatusBadge(row.Included ? "Yes" : "N/A") + "</td></tr>");
        }
        sb.Append("</table>");
        return sb.ToString();
    }
}
