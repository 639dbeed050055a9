/*
 * Shows one of two pages in a single panel: a set-up form while no engagement is held, and the
 * statements over a session and engagement once one is. Build takes both from the host when it is
 * inside an engagement; otherwise Begin makes them from the form. Render is the single place the
 * panel is swapped, so every change of _session and _eng is followed by it. "Start over" clears
 * both and Render brings the form back. The lock check given to StatementsTab only ever reports
 * locked inside an engagement, so a standalone run stays editable.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Tabs;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Financials;

namespace JalriVex.App.Tools;

/// Draws up financial statements from a trial balance, in the format that follows from what the entity is.
///
/// Two ways in:
/// * Run on its own — the name, the entity and the year are asked for and a standalone engagement is made, because StatementsTab reads the engagement's entity, year and
///   locked flag off the engagement it is shown.
/// * Run from an open engagement — the session and the engagement are taken from the host, so the statements are shown over that session.
public sealed class FinancialsTool
{
    private readonly ToolHost _host;
    private readonly StackPanel _page;

    private DocumentSession? _session;
    private Engagement? _eng;

    public FinancialsTool(ToolHost host) { _host = host; _page = new StackPanel(); }

    /// <summary>
    /// Returns null when there is no engagement or it has no ledgers, so nothing is shown as
    /// waiting. For example, 3 ledgers give "3 ledgers on the trial balance".
    /// </summary>
    public static Waiting? Waiting(ToolHost host)
    {
        var n = host.Eng?.FinLedgers.Count ?? 0;
        return n == 0 ? null : new Waiting(n, n == 1 ? "1 ledger on the trial balance" : $"{n} ledgers on the trial balance");
    }

    public FrameworkElement Build()
    {
        // Run on its own, both fields stay null here, so Render shows the set-up form first.
        if (_host.InEngagement) { _session = _host.Session; _eng = _host.Eng; }
        Render();
        return Ui.TabPage("Financial Statements", null, _page, true);
    }

    private void Render()
    {
        _page.Children.Clear();
        _page.Children.Add(_eng is null ? Setup() : Statements());
    }

    /// <summary>
    /// The combo lists the labels in this order, and Setup maps its selected index back to a key,
    /// so the two must stay aligned; the first entry is the default.
    /// </summary>
    private static readonly (string Key, string Label)[] Entities =
    [
        ("company", "Company — Schedule III Division I (AS)"),
        ("partnership", "Partnership Firm — ICAI non-corporate format"),
        ("proprietorship", "Sole Proprietorship — ICAI non-corporate format"),
        ("huf", "Hindu Undivided Family — ICAI non-corporate format"),
        ("aop", "Association of Persons / BOI — ICAI non-corporate format"),
        ("society", "Co-operative Society — ICAI non-corporate format"),
    ];

    // ------------------------------------------------------------------ set up
    private FrameworkElement Setup()
    {
        var name = Ui.Input(_host.ClientName);
        var entity = Ui.Combo(Entities.Select(e => e.Label), Entities[0].Label);
        var year = Ui.Combo(Catalog.FinancialYears, Catalog.FinancialYears.FirstOrDefault());
        var start = Ui.Button("START", () =>
        {
            // SelectedIndex is -1 when nothing is selected; Math.Max turns that into the first
            // entry, "company".
            var key = Entities[Math.Max(0, entity.SelectedIndex)].Key;
            Begin(name.Text.Trim(), key, year.SelectedItem as string ?? "");
        }, "PrimaryButton");
        start.FontSize = 11;

        var intro = Ui.Text(
            "Which format the statements are drawn in follows what the entity is: a company reporting under Accounting Standards gets Schedule III Division I, and a firm, " +
            "LLP, proprietorship, HUF, AOP-BOI or co-operative society gets the ICAI non-corporate format. Nothing else is asked, because nothing else changes the statements.", 11, false, "muted");
        intro.TextWrapping = TextWrapping.Wrap;

        var boundary = Ui.Text(
            "Run here, the trial balance and its grouping are not kept — the workbook you save is the output, and this window forgets everything when it closes. Open a client " +
            "file and use TOOLS there (or the FINANCIALS tab) to keep the grouping with the audit file, carry it to next year, and have the basic-details sheet filled in from " +
            "the engagement.", 11, false, "muted");
        boundary.TextWrapping = TextWrapping.Wrap;

        var form = Ui.VStack(10,
            Ui.Text("Name of the entity", 11, true, "text"), name,
            Ui.Text("What the entity is", 11, true, "text"), entity,
            Ui.Text("Financial year", 11, true, "text"), year,
            start);

        var heading = Ui.SectionHead("Draw up financial statements from a trial balance", "accent");
        heading.Margin = new Thickness(0, 0, 0, 10);
        return Ui.VStack(0, heading, Ui.Card(Ui.VStack(12, intro, form, Ui.Rule("border", 0, 0), boundary)));
    }

    /// A standalone engagement — nothing in it came off a client file, so the grouping saves with the workbook and nowhere else.
    private void Begin(string name, string entityKey, string year)
    {
        // A blank name is stored as "Untitled".
        var doc = new ClientDocument { CompanyName = name.Length == 0 ? "Untitled" : name, EntityType = entityKey };
        // Only the "company" key gets the "Statutory Audit" template; every other entity type gets
        // the non-corporate one.
        var eng = Catalog.MakeEngagement(entityKey == "company" ? "Statutory Audit" : "Statutory Audit Non-Corporate", year, "AS");
        doc.Engagements.Add(eng);
        _session = new DocumentSession(doc, "", "");
        _eng = eng;
        // With _eng now set, Render replaces the form with the statements.
        Render();
    }

    // --------------------------------------------------------------- statements
    private FrameworkElement Statements()
    {
        var start = Ui.Button(_host.InEngagement ? "" : "START OVER", () =>
        {
            // Anything other than Yes leaves the statements as they are.
            if (MessageBox.Show(Window.GetWindow(_page), "Start again with a different entity or year?\n\nThe trial balance and the grouping in this window are not " +
                "saved anywhere and will be lost.", "Financial Statements", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Clearing both fields makes Render show the set-up form again.
            _session = null; _eng = null; Render();
        }, "GhostButton");
        start.FontSize = 10;
        start.Visibility = _host.InEngagement ? Visibility.Collapsed : Visibility.Visible;

        // If no format can be found for the document and engagement, "no format" is shown in its
        // place.
        var who = Ui.Text(
            _session!.Doc.CompanyName + " · " + _eng!.FinancialYear + " · " + (FinPack.PackFor(_session.Doc, _eng, out _) ?? "no format") +
            (_host.InEngagement ? " · saved with the audit file" : " · not saved anywhere"), 11, true, "accent");

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(start, Dock.Right);
        bar.Children.Add(start);
        bar.Children.Add(who);

        // GetWindow returns null while the panel is not yet in a window, so the host's owner is
        // used instead.
        var tab = new StatementsTab(_session, _eng, Window.GetWindow(_page) ?? _host.Owner, () => _host.InEngagement && _eng.Locked);
        return Ui.VStack(0, bar, tab.Build());
    }
}
