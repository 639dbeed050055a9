using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// The annexure register: every file filed under this engagement, in annexure
/// order, the way an auditor lists them at the back of the working papers.
///
/// Attachments remain the single store — this tab owns no data. It is what turns
/// numbers the records already assigned (attachment.annexure) into a page a
/// reviewer can read, and what prints that page (Print -> HtmlPrinter).
/// </summary>
public static class AnnexuresTab
{
    /// <summary>
    /// Builds the register once, then rebuilds it on every session change while the page is loaded.
    /// </summary>
    public static FrameworkElement Build(DocumentSession session, EngagementWindow win)
    {
        var eng = win.Eng;

        var badge = Ui.Text("", 12, color: "muted");
        // Print reads the session when clicked, so the page shows the register as it stands then,
        // not as it was when the tab was built.
        var printBtn = Ui.Button("PRINT", () => Print(session, eng), style: "GhostButton");
        printBtn.FontSize = 11;

        StackPanel list = new();

        void CompleteList()
        {
            list.Children.Clear();

            // Only this engagement's files, in annexure order. OrderBy is stable, so files sharing
            // a number keep their store order.
            var files = session.Doc.Attachments
                .Where(a => a.EngId == eng.Id)
                .OrderBy(a => a.Annexure)
                .ToList();
            long totalSize = files.Sum(a => a.Size);
            // Zero-byte files are counted separately so the badge can flag them.
            int empty = files.Count(a => a.Size == 0);

            badge.Text = files.Count == 0
                ? "No annexures filed"
                : $"{files.Count} annexure{(files.Count == 1 ? "" : "s")} · {HumanSize(totalSize)}"
                  + (empty > 0 ? $" · {empty} empty" : "");

            if (files.Count == 0)
            {
                list.Children.Add(Ui.Text(
                    "No files have been attached to this engagement yet. Attach documents from any tab "
                    + "and they'll be numbered and listed here.", "MutedText"));
                return;
            }

            list.Children.Add(HeaderRow());
            list.Children.Add(Ui.Rule("border", 2, 2));
            foreach (var a in files) list.Children.Add(Row(eng, a));
        }

        CompleteList();

        var root = Ui.VStack(10);
        var header = new DockPanel();
        var actions = Ui.HStack(10, badge, printBtn);
        // The DockPanel's last child fills the rest, so the right-docked actions are added before
        // the heading.
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        header.Children.Add(Ui.SectionHead("Annexure register", "accent"));
        root.Children.Add(header);
        root.Children.Add(list);

        // Unsubscribing first keeps a tab that is loaded again from holding two handlers. The
        // rebuild picks up changes made while it was unloaded.
        root.Loaded += (_, _) => { session.Changed -= CompleteList; session.Changed += CompleteList; CompleteList(); };
        // Detaching stops the session from rebuilding a list that is no longer shown.
        root.Unloaded += (_, _) => session.Changed -= CompleteList;
        return root;
    }

    // Column widths shared by header and rows, so the stamp, the file name and
    // the size line up no matter how many rows there are.
    private static Grid RowGrid()
    {
        var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        return g;
    }

    private static void Put(Grid g, int col, FrameworkElement e)
    {
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }

    private static UIElement HeaderRow()
    {
        var g = RowGrid();
        Put(g, 0, Ui.Text("ANNEX", 10, true, "muted"));
        Put(g, 1, Ui.Text("FILE", 10, true, "muted"));
        Put(g, 2, Ui.Text("SIZE", 10, true, "muted"));
        Put(g, 3, Ui.Text("DATE", 10, true, "muted"));
        return g;
    }

    private static UIElement Row(Engagement eng, Attachment a)
    {
        var g = RowGrid();

        // The annexure number, in the accent colour.
        var num = Ui.Stamp("A-" + a.Annexure, "accent");
        num.VerticalAlignment = VerticalAlignment.Top;
        num.HorizontalAlignment = HorizontalAlignment.Left;
        Put(g, 0, num);

        // The type, by the name it arrived with. Common document formats get a
        // colour; everything else is a neutral stamp.
        string ext = Path.GetExtension(a.Filename).ToLowerInvariant();
        // The extension without its dot: "Report.PDF" shows "pdf". A name with no extension shows
        // "FILE".
        string kind = ext.Length > 1 ? ext[1..] : "FILE";
        string kindColor = ext switch
        {
            ".pdf" => "danger",
            ".xlsx" or ".xls" or ".xlsm" or ".csv" => "success",
            ".docx" or ".doc" => "accent",
            _ => "muted",
        };
        var kindStamp = Ui.Stamp(kind, kindColor);
        kindStamp.VerticalAlignment = VerticalAlignment.Center;

        var nameLine = Ui.HStack(6, kindStamp, Ui.Text(a.Filename, 12));
        var filedUnder = Ui.Text(
            EngagementReport.BucketName(a.Bucket) + " · " +
            EngagementReport.AttachmentLabel(eng, a.Bucket, a.ItemKey),
            11, color: "muted");
        var fileCell = Ui.VStack(2, nameLine, filedUnder);
        fileCell.Margin = new Thickness(0, 0, 12, 0);
        Put(g, 1, fileCell);

        Put(g, 2, Ui.Text(a.Size == 0 ? "empty" : HumanSize(a.Size), 11,
            color: a.Size == 0 ? "danger" : "muted"));
        Put(g, 3, Ui.Text(ShortDate(a.AddedAt), 11, color: "muted"));

        return g;
    }

    /// <summary>
    /// A missing or unparseable date shows a dash instead of throwing. Parsing follows the current
    /// culture.
    /// </summary>
    private static string ShortDate(string iso) =>
        DateTime.TryParse(iso, out var d) ? d.ToString("dd-MM-yyyy") : "—";

    /// <summary>
    /// Binary units to one decimal: 1536 gives "1.5 KB", 1048576 gives "1.0 MB", and 1023 stays
    /// "1023 B".
    /// </summary>
    public static string HumanSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):N1} MB",
        >= 1024 => $"{bytes / 1024.0:N1} KB",
        _ => $"{bytes} B",
    };

    /// <summary>
    /// The register as a page — number, name, where it is filed, size, date for
    /// every file. The file table in the back of a working paper; rendered
    /// through HtmlPrinter.
    /// </summary>
    private static void Print(DocumentSession session, Engagement eng)
    {
        // Same filter and order as the on-screen list, so the page matches what the reviewer saw.
        var files = session.Doc.Attachments
            .Where(a => a.EngId == eng.Id)
            .OrderBy(a => a.Annexure)
            .ToList();
        long totalSize = files.Sum(a => a.Size);

        // File names and filing labels pass through Esc before they are placed in the HTML.
        var rows = string.Concat(files.Select(a =>
            $"<tr><td class=\"num\">A-{a.Annexure}</td><td>{HtmlPrinter.Esc(a.Filename)}</td>" +
            $"<td>{HtmlPrinter.Esc(EngagementReport.BucketName(a.Bucket))} · " +
            $"{HtmlPrinter.Esc(EngagementReport.AttachmentLabel(eng, a.Bucket, a.ItemKey))}</td>" +
            $"<td class=\"num\">{(a.Size == 0 ? "empty" : HumanSize(a.Size))}</td>" +
            $"<td>{HtmlPrinter.Esc(ShortDate(a.AddedAt))}</td></tr>"));

        string html =
            $"<p>{files.Count} annexures · {HumanSize(totalSize)} total</p>" +
            "<table><tr><th>Annexure</th><th style=\"width:40%\">File</th><th>Filed under</th><th>Size</th><th>Date</th></tr>" +
            rows + "</table>";
        HtmlPrinter.Print("Annexure Register — " + session.Doc.CompanyName, eng.Label, html, false);
    }
}
