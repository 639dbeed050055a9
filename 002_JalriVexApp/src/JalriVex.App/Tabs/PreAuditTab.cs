using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;           // Geometry.Parse — the badge gauge morphs live
using System.Windows.Shapes;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.App.Theme;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// Pre-Audit Documents — the standing letters every engagement needs on file. A year
/// can be marked N/A; the client's signed instruments cannot. No N/A toggle, so a
/// false mark is impossible to make.
/// </summary>
public sealed class PreAuditTab
{
    private DocumentSession Session;
    private Engagement Eng => Win.Eng;
    private EngagementWindow Win;
    private bool Locked => Win.IsLocked;
    /// Entity-aware list.
    private List<KeyLabel> Docs => Catalog.PreAuditFor(Eng);

    private readonly TextBlock _badge;
    private readonly System.Windows.Shapes.Path _badgeMark;
    private readonly Dictionary<string, TextBlock> _countLabels;
    private readonly Dictionary<string, string> _countDocKeys;
    private readonly Dictionary<string, Border> _rails;

    public PreAuditTab(DocumentSession session, EngagementWindow win)
    {
        Session = session;
        Win = win;
        _badge = Ui.Text("", 12, false, "muted");
        _badgeMark = Icons.Glyph("M6,12 A6,6 0 1 0 18,12 A6,6 0 1 0 6,12  M12,10.5 V13.5", "status_ns", 15);
        _countLabels = new Dictionary<string, TextBlock>();
        _countDocKeys = new Dictionary<string, string>();
        _rails = new Dictionary<string, Border>();
    }

    public FrameworkElement Build()
    {
        var grid = Ui.Wrap();
        /// The Permanent File leads the page.
        grid.Children.Add(PermanentFilePanel.Card(Win, Session));
        /// The file's engagement letter, when the window offers one.
        if (Win.EngLetterCard() is { } letter)
            grid.Children.Add(letter);
        foreach (var d in Docs) grid.Children.Add(BuildCard(d.Key, d.Label));

        /// The page's own controls sit in its own header, beside the gauge.
        var print = Ui.Button("PRINT", Print, "GhostButton");
        print.FontSize = 11;
        // Set before the page first shows, so the gauge starts with real counts rather than the
        // not-started glyph.
        UpdateBadge();

        /// The whole page is wired to one session, so it refreshes the whole page — and
        /// only while shown.
        var page = Ui.TabPage("Pre-Audit Documents",
            Ui.HStack(8, Ui.Detach(_badgeMark), _badge, print), grid, live: true);
        page.Loaded += (_, _) =>
        {
            // The handler is removed before it is added, so a page loaded more than once holds one
            // handler. Unloaded drops it, and the call below catches up on changes made while the
            // page was hidden.
            Session.Changed -= OnSessionChanged;
            Session.Changed += OnSessionChanged;
            OnSessionChanged();
        };
        page.Unloaded += (_, _) => Session.Changed -= OnSessionChanged;
        return page;
    }

    /// <summary>
    /// N/A outranks files. N/A is keyed by the document key, attachments by the pad key ("pad_" +
    /// document key).
    /// </summary>
    private string RailKey(string docKey, string padKey) =>
        Eng.PadNa.GetValueOrDefault(docKey) ? "status_na"
        : Session.Doc.AttachmentsFor(Eng.Id, "pad", padKey).Any() ? "status_done" : "status_ns";

    private void OnSessionChanged()
    {
        UpdateBadge();
        foreach (var (padKey, lbl) in _countLabels)
        {
            var docKey = _countDocKeys[padKey];
            var n = Session.Doc.AttachmentsFor(Eng.Id, "pad", padKey).Count();
            lbl.Text = Eng.PadNa.GetValueOrDefault(docKey) ? "N/A"
                : n == 0 ? "Not attached" : $"{n} file{(n == 1 ? "" : "s")}";
            if (_rails.TryGetValue(padKey, out var r))
                r.SetResourceReference(Border.BackgroundProperty, "C." + RailKey(docKey, padKey));
        }
    }

    private void UpdateBadge()
    {
        // A document marked N/A is never counted as attached, even with files on it, so attached
        // plus N/A never exceeds the total. Example: 6 documents, 3 attached and 1 N/A give "3
        // attached · 1 N/A · of 6" and f = 4/6.
        var attached = Docs.Count(d => !Eng.PadNa.GetValueOrDefault(d.Key) &&
            Session.Doc.AttachmentsFor(Eng.Id, "pad", "pad_" + d.Key).Any());
        var na = Docs.Count(d => Eng.PadNa.GetValueOrDefault(d.Key));
        _badge.Text = $"{attached} attached · {na} N/A · of {Docs.Count}";
        /// Marked-off documents count as done: a document that does not exist is not
        /// work the officer has yet to do.
        var n = attached + na;
        // No documents gives 0 rather than dividing by zero.
        var f = Docs.Count == 0 ? 0 : (double)n / Docs.Count;
        /// The curve marks completeness, the colour its status; only the colour follows the theme.
        _badgeMark.Data = Geometry.Parse(Icons.ForProgress(f));
        _badgeMark.SetResourceReference(Shape.StrokeProperty, "C." + ThemeManager.ProgressKey(f));
    }

    private Border BuildCard(string docKey, string docName)
    {
        var padKey = "pad_" + docKey;
        var na = Eng.PadNa.GetValueOrDefault(docKey);

        var title = Ui.Text(docName, 13, true);
        var count = Ui.Text("", 11, false, "muted");
        // The rebuild after an N/A toggle overwrites these entries, so OnSessionChanged updates
        // the new card's label and not the removed one.
        _countLabels[padKey] = count;
        _countDocKeys[padKey] = docKey;

        void RefreshCount()
        {
            var n = Session.Doc.AttachmentsFor(Eng.Id, "pad", padKey).Count();
            count.Text = Eng.PadNa.GetValueOrDefault(docKey) ? "N/A"
                : n == 0 ? "Not attached" : $"{n} file{(n == 1 ? "" : "s")}";
        }
        RefreshCount();

        var attach = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Attachments are read-only while locked or while marked N/A.
        attach.Children.Add(new AttachmentPanel(Session, Eng.Id, "pad", padKey, Locked | na, true, null));

        // The click action is wired further down, once card exists, because the handler swaps this
        // card out of its parent.
        var naBtn = Ui.Button(na ? "CLEAR N/A" : "N/A", () => { }, na ? "DangerButton" : "GhostButton");
        naBtn.FontSize = 10;
        if (!na) naBtn.SetResourceReference(Control.ForegroundProperty, "C.ghost_na");
        naBtn.IsEnabled = !Locked;
        var naRow = Ui.HStack(6, naBtn);

        /// A prepared template — the firm's own letter — downloads on the document it
        /// belongs to, so the officer starts from the firm's wording rather than a blank
        /// page.
        if (Catalog.PadTemplates.TryGetValue(docKey, out var tmpl))
        {
            var tmplBtn = Ui.Button("TEMPLATE", () => SaveTemplate(docKey, docName, tmpl), "GhostButton");
            tmplBtn.FontSize = 10;
            tmplBtn.SetResourceReference(Control.ForegroundProperty, "C.ghost_alt");
            tmplBtn.IsEnabled = !Locked && !na;
            // Index 0 puts TEMPLATE to the left of the N/A button.
            naRow.Children.Insert(0, tmplBtn);
        }

        var left = Ui.VStack(1, title, count);
        var top = new DockPanel();
        DockPanel.SetDock(naRow, Dock.Right);
        top.Children.Add(naRow);
        top.Children.Add(left);

        UIElement body = Ui.VStack(0, top, attach);
        // Without the rail, _rails has no entry for this card and OnSessionChanged passes it by.
        if (Brand.StatusColour)
        {
            var rail = Ui.Rail(RailKey(docKey, padKey), accent: 14);
            _rails[padKey] = rail;
            var wrap = new DockPanel();
            DockPanel.SetDock(rail, Dock.Left);
            wrap.Children.Add(rail);
            wrap.Children.Add(body);
            body = wrap;
        }
        var card = Ui.Tile(Ui.Card(body, 14));
        if (na) card.Opacity = 0.55;

        /// N/A toggles in place: only this one tile is rebuilt.
        naBtn.Click += (_, _) =>
        {
            // A missing key reads as false, so the first click marks the document N/A.
            Eng.PadNa[docKey] = !Eng.PadNa.GetValueOrDefault(docKey);
            Session.MarkDirty();
            // The index keeps the rebuilt card in the same place in the grid.
            var host = (Panel)card.Parent;
            var i = host.Children.IndexOf(card);
            host.Children.RemoveAt(i);
            host.Children.Insert(i, BuildCard(docKey, docName));
            UpdateBadge();
        };
        return card;
    }

    /// Writes the firm's template for this document, filled with the file's fields,
    /// and opens it.
    private void SaveTemplate(string docKey, string docName, PadTemplate tmpl)
    {
        var dlg = new SaveFileDialog
        {
            FileName = Safe(OfficeTemplate.FileName(docName, Session.Doc, Eng)) + tmpl.Ext,
            Filter = "Document (*" + tmpl.Ext + ")|*" + tmpl.Ext,
        };
        if (dlg.ShowDialog(Win) != true) return;
        // The template is held as base64. Writing it overwrites any file already at the chosen
        // path.
        File.WriteAllBytes(dlg.FileName, OfficeTemplate.Fill(Convert.FromBase64String(tmpl.B64),
            OfficeTemplate.Fields(Session.Doc, Eng)));
        // Shell execute opens the file in the application registered for its extension.
        Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
    }

    /// <summary>
    /// Each character not allowed in a file name becomes '_', so "A/B" becomes "A_B".
    /// </summary>
    private static string Safe(string name) =>
        new(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    private void Print()
    {
        var rows = string.Join("", Docs.Select(d =>
        {
            var files = Session.Doc.AttachmentsFor(Eng.Id, "pad", "pad_" + d.Key).Select(a => a.Filename).ToList();
            // N/A outranks attached files, as it does on screen.
            var status = Eng.PadNa.GetValueOrDefault(d.Key) ? "N/A"
                        : files.Count > 0 ? "Attached" : "Pending";
            return $"<tr><td>{HtmlPrinter.Esc(d.Label)}</td><td>{HtmlPrinter.Esc(status)}</td><td>{HtmlPrinter.Esc(string.Join(", ", files))}</td></tr>";
        }));
        HtmlPrinter.Print($"Pre-Audit Documents — {Session.Doc.CompanyName}", Eng.Label,
            "<table><tr><th>Document</th><th>Status</th><th>Files</th></tr>" + rows + "</table>", false);
    }
}
