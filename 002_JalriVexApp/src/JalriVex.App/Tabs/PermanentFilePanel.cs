using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>
/// The Permanent File — the standing documents that belong to the CLIENT rather than
/// to any one year. It files once, into the client document, and because every
/// engagement in the file reads that same document it appears in all of them.
/// </summary>
public static class PermanentFilePanel
{
    /// <summary>
    /// The page itself — one card per standing document, each with its own attachments.
    /// </summary>
    public static FrameworkElement Build(DocumentSession session, bool locked = false)
    {
        var doc = session.Doc;
        // Read-only mode locks every card, whatever the caller passed.
        locked = locked || App.ReadOnly;
        var grid = Ui.Wrap();
        foreach (var d in Catalog.PermanentFileFor(doc.EntityType))
            grid.Children.Add(Card(session, d.Key, d.Label, locked));
        return grid;
    }

    /// <summary>
    /// Brings the Permanent File up on its own. <c>owner</c> may be null.
    /// </summary>
    public static void Show(Window? owner, DocumentSession session)
    {
        var win = new Window();
        var note = Ui.Text("Documents of continuing relevance, filed once for the client. Every engagement in this file — of any year and any type — sees these, and there is only ever one copy: attaching here files it for all of them.", "MutedText");
        note.TextWrapping = TextWrapping.Wrap;
        var counted = Ui.Text(CountLabel(session.Doc), 11, true, "accent");

        /// A tabless window — the document list is the whole window.
        var content = Ui.VStack(10, note, counted, Build(session));

        /// The panel has no Loaded reason of its own, so refresh on activation instead:
        /// whatever was attached above lands here every time the window comes forward.
        win.Activated += (_, _) => counted.Text = CountLabel(session.Doc);

        Ui.MakeDialogShell(win, "Permanent File — " + session.Doc.CompanyName, content, 980);
        win.Owner = owner;
        win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        win.ShowDialog();
    }

    /// <summary>
    /// A card standing on its own in a page of someone else's window.
    /// </summary>
    public static FrameworkElement Card(Window? owner, DocumentSession session)
    {
        var count = Ui.Text(CountLabel(session.Doc), 11, false, "muted");
        var open = Ui.Button("OPEN ⧉", () =>
        {
            Show(owner, session);
            // ShowDialog blocks until the window closes, so this picks up anything attached while
            // it was open.
            count.Text = CountLabel(session.Doc);
        }, "GhostButton");
        open.FontSize = 10;
        var top = new DockPanel();
        DockPanel.SetDock(open, Dock.Right);
        top.Children.Add(open);
        var title = Ui.Text("Permanent File", 13, true);
        title.TextWrapping = TextWrapping.Wrap;
        top.Children.Add(Ui.VStack(1, title, count));
        var note = Ui.Text("The client's standing documents — constitution, registrations, agreements and earlier years' signed accounts. Shared by every engagement in this file.", 11, false, "muted");
        note.TextWrapping = TextWrapping.Wrap;
        return Ui.Tile(Ui.Card(Ui.VStack(6, top, note), 14));
    }

    public static string CountLabel(ClientDocument doc)
    {
        // For example, (2, 7) reads "2 of 7 on file".
        var (n, of) = PermanentFile.Count(doc);
        return $"{n} of {of} on file";
    }

    private static FrameworkElement Card(DocumentSession session, string key, string label, bool locked)
    {
        var count = Ui.Text("", 11, false, "muted");
        /// Assigned after the AttachmentPanel below — the local function reads the
        /// variable each time it runs.
        System.Windows.Controls.Border? rail = null;
        // Both the attachment callback and the first render go through here. When status colour is
        // off, rail stays null and only the count text changes.
        void Refresh()
        {
            var n = PermanentFile.FilesFor(session.Doc, key).Count();
            // For example, 0 gives "Not on file", 1 gives "1 file on file" and 3 gives "3 files on
            // file".
            count.Text = n == 0 ? "Not on file" : $"{n} file{(n == 1 ? "" : "s")} on file";
            rail?.SetResourceReference(Border.BackgroundProperty, "C." + (n > 0 ? "status_done" : "status_ns"));
        }

        var title = Ui.Text(label, 13, true);
        title.TextWrapping = TextWrapping.Wrap;
        UIElement content = Ui.VStack(6,
            Ui.VStack(1, title, count),
            new AttachmentPanel(session, "", "perm", key, locked, false, Refresh));
        /// Under color these cards carry a status rail: on file or not yet.
        if (Brand.StatusColour)
        {
            // The rail's first colour uses the same on-file test as Refresh, which repeats it
            // straight away.
            rail = Ui.Rail("status_" + (PermanentFile.FilesFor(session.Doc, key).Any() ? "done" : "ns"), accent: 14);
            var wrap = new DockPanel();
            DockPanel.SetDock(rail, Dock.Left);
            wrap.Children.Add(rail);
            wrap.Children.Add(content);
            content = wrap;
        }
        // Runs once after the rail exists, so the card opens with its count filled in (it starts
        // empty) and its rail matching. From then on the AttachmentPanel calls it after each
        // change.
        Refresh();
        return Ui.Tile(Ui.Card(content, 12));
    }

    /// <summary>
    /// The section rendered flat: every standing document and where it stands.
    /// </summary>
    public static string Html(ClientDocument doc)
    {
        // Null labels or filenames are escaped as empty text.
        static string E(string? s) => HtmlPrinter.Esc(s ?? "");

        // With no catalog entries, the table has only its header row.
        var rows = string.Join("", Catalog.PermanentFileFor(doc.EntityType).Select(d =>
        {
            var files = PermanentFile.FilesFor(doc, d.Key).Select(a => a.Filename).ToList();
            return $"<tr><td>{E(d.Label)}</td>" +
                   $"<td>{(files.Count > 0 ? "On file" : "Not on file")}</td>" +
                   $"<td>{E(string.Join(", ", files))}</td></tr>";
        }));

        return "<table><tr><th style=\"width:55%\">Document</th><th>Status</th><th>Files</th></tr>" + rows + "</table>";
    }
}
