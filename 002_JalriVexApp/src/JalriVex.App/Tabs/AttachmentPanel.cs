/*
 * Shows the attachments a session holds for one engagement, bucket and item key, and lets the user
 * add, open, save out or remove them. Each change goes through the DocumentSession, then Refresh
 * rebuilds every child from the session's store, and then the optional callback runs so the host
 * can update. A locked panel still lists and opens files but builds no attach or remove buttons.
 * PDF rows also get a menu that opens the PDF tool shelf preset to that file.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.App.Tools;
using JalriVex.Core;
using JalriVex.Core.Pdf;

namespace JalriVex.App.Tabs;

/// <summary>
/// The attach control that sits against each mapping row and each working paper section.
/// Attachments live inside the .telvonor and are how a paper becomes evidence: a client email,
/// the bank statement, a schedule, a photo of a signed board minute.
///
/// Every panel renders a plain list of file names with add / open / remove.
/// </summary>
public sealed class AttachmentPanel : StackPanel
{
    /// <summary>
    /// Together with the engagement id, bucket and item key, this session selects both the
    /// attachments listed here and where new files are filed; none of them change after
    /// construction.
    /// </summary>
    private readonly DocumentSession _session;
    private readonly string _engId;
    private readonly string _bucket;
    private readonly string _itemKey;
    private readonly bool _locked;
    /// <summary>
    /// When false, rows drop the A- annexure stamp and show only the type stamp and name.
    /// </summary>
    private readonly bool _annexures;
    /// <summary>
    /// Runs after an attach or remove, once Refresh has rebuilt the list, so the host can redraw
    /// anything that depends on these files.
    /// </summary>
    private readonly Action? _onChanged;

    public AttachmentPanel(DocumentSession session, string engId, string bucket,
        string itemKey, bool locked, bool annexures = true, Action? onChanged = null)
    {
        _session = session;
        _engId = engId;
        _bucket = bucket;
        _itemKey = itemKey;
        _locked = locked;
        _annexures = annexures;
        _onChanged = onChanged;
        // Fills the panel at once, so it shows its list or the empty message before it is ever
        // laid out.
        Refresh();
    }

    /// <summary>
    /// "The signed client copy" — an evidence attachment for a finance paper, filed
    /// in the same Attachments store as every other AttachmentPanel under the "fin"
    /// bucket: no separate flag, the attach IS the evidence.
    /// </summary>
    public static FrameworkElement SignedCopy(DocumentSession session, string engId,
        string itemKey, string title, string hint, bool locked)
    {
        // The card wraps an ordinary panel under the "fin" bucket, keeping annexure stamps and
        // passing no change callback.
        FrameworkElement card = Ui.Card(Ui.VStack(4,
            Ui.Text(title, 10.5, true, "accent"),
            Ui.Text(hint, 11, color: "muted"),
            new AttachmentPanel(session, engId, "fin", itemKey, locked)), 14);
        card.Margin = new Thickness(0, 14, 0, 0);
        return card;
    }

    private void Refresh()
    {
        // The whole list is rebuilt from the store each time; without clearing, every refresh
        // would append duplicate rows.
        Children.Clear();
        var existing = _session.Doc.AttachmentsFor(_engId, _bucket, _itemKey).ToList();

        foreach (var att in existing)
        {
            string ext = Path.GetExtension(att.Filename).ToLowerInvariant();
            // "Report.PDF" gives ".pdf" and so the stamp "pdf"; a name with no extension, or
            // ending in a bare dot, gives length 0 or 1 and shows "FILE".
            string kind = ext.Length > 1 ? ext[1..] : "FILE";
            string kindColor = ext switch { ".pdf" => "danger", ".xlsx" or ".xls" or ".xlsm" or ".csv" => "success", ".docx" or ".doc" => "accent", _ => "muted" };
            var kindStamp = Ui.Stamp(kind, kindColor);
            kindStamp.VerticalAlignment = VerticalAlignment.Center;

            // the annexure number the file is filed under
            var annStamp = Ui.Stamp($"A-{att.Annexure}", "accent");
            annStamp.VerticalAlignment = VerticalAlignment.Center;
            annStamp.ToolTip = $"Annexure {att.Annexure}";

            // Open, remove and save all identify the attachment by file name within this
            // engagement, bucket and item, not by the object captured here.
            var open = Ui.Button(att.Filename, () => Open(att.Filename), style: "GhostButton");
            open.HorizontalContentAlignment = HorizontalAlignment.Left;
            open.FontSize = 12;
            open.Padding = new Thickness(6, 2, 6, 2);

            DockPanel row = new() { Margin = new Thickness(0, 2, 0, 2) };

            // Right-docked buttons are added before the name stack because a DockPanel's last
            // child fills the space left over, so the name takes the remaining width.
            if (!_locked)
            {
                var remove = Ui.Button("✕", () => Remove(att.Filename), style: "GhostButton");
                remove.FontSize = 11;
                remove.Padding = new Thickness(6, 2, 6, 2);
                remove.SetResourceReference(Control.ForegroundProperty, "C.danger");
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
            }

            // A PDF attachment gets a menu that opens it straight in the PDF tools.
            if (ext == ".pdf")
            {
                // Added after the remove button, so it docks just to its left.
                var pdfBtn = PdfButton(att);
                DockPanel.SetDock(pdfBtn, Dock.Right);
                row.Children.Add(pdfBtn);
            }

            row.Children.Add(_annexures
                ? Ui.HStack(6, annStamp, kindStamp, open)
                : Ui.HStack(6, kindStamp, open));
            Children.Add(row);
        }

        if (existing.Count == 0)
        {
            Children.Add(Ui.Text("No files attached.", 11, color: "status_na"));
        }

        if (!_locked)
        {
            // The label reads "ATTACH" when the list is empty and "ATTACH ANOTHER" otherwise.
            var add = Ui.Button(existing.Count == 0 ? "ATTACH" : "ATTACH ANOTHER",
                Attach, style: "FlatButton");
            add.FontSize = 10.5;
            add.Margin = new Thickness(0, 4, 0, 0);
            add.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(add);
        }
    }

    private Button PdfButton(Attachment att)
    {
        // The action passed here does nothing; the menu is built on each click so it reflects the
        // current PdfOps lookup.
        var button = Ui.Button("PDF ▾", () => { }, style: "GhostButton");
        button.FontSize = 10;
        button.Padding = new Thickness(6, 2, 6, 2);
        button.ToolTip = Ui.Tip("Compress, rotate, split or convert this PDF — on this computer, " +
                                "without uploading it anywhere.");
        button.Click += delegate
        {
            var menu = new ContextMenu { PlacementTarget = button, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (string opKey in new[] { "compress", "rotate", "split", "toword", "toexcel" })
            {
                PdfOp? op = PdfOps.Find(opKey);
                // Operation keys that PdfOps cannot find are skipped, so the menu can hold fewer
                // than five items.
                if (op == null) continue;
                var item = new MenuItem { Header = op.Name };
                string key = opKey;
                // The shelf opens over the window holding this panel, or the main window if there
                // is none; the engagement passed is null when no engagement has this id.
                item.Click += (_, _) => ToolShelf.Open("pdf", Window.GetWindow(this) ?? Application.Current.MainWindow!,
                    _session, _session.Doc.Engagements.FirstOrDefault(e => e.Id == _engId),
                    new ToolPreset(key, att));
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        };
        return button;
    }

    private void Attach()
    {
        var dlg = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "All supported|*.pdf;*.xlsx;*.xls;*.xlsm;*.doc;*.docx;*.csv;*.txt;*.png;*.jpg"
                     + "|All files|*.*",
        };
        // A cancelled or closed dialog attaches nothing and leaves the panel unchanged.
        if (dlg.ShowDialog() != true) return;

        var failed = new System.Collections.Generic.List<string>();
        // Each chosen file is attached on its own; a failure records the name and message and the
        // loop carries on with the rest.
        foreach (string p in dlg.FileNames)
        {
            try { _session.AttachFile(_engId, _bucket, _itemKey, p); }
            catch (Exception ex) { failed.Add(Path.GetFileName(p) + " — " + ex.Message); }
        }
        // Refresh and the callback run even when some files failed, because the others may already
        // be attached.
        Refresh();
        _onChanged?.Invoke();
        if (failed.Count > 0)
            MessageBox.Show("Could not attach:\n\n" + string.Join("\n", failed),
                "Attach", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void Remove(string filename)
    {
        if (MessageBox.Show($"Remove '{filename}'?\n\nThis deletes the file from the .telvonor permanently.",
                "Remove Attachment", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Runs only after the user answers Yes; any other answer leaves the store untouched.
        _session.RemoveAttachment(_engId, _bucket, _itemKey, filename);
        Refresh();
        _onChanged?.Invoke();
    }

    private void Open(string filename)
    {
        // .telvonor files travel between machines, so only document types the session
        // knows how to open are opened; everything else is saved out, not run.
        if (!DocumentSession.CanOpen(filename)) { SaveCopy(filename); return; }
        // Errors from opening are shown to the user rather than thrown out of the click handler.
        try { _session.OpenAttachment(_engId, _bucket, _itemKey, filename); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void SaveCopy(string filename)
    {
        var answer = MessageBox.Show(
            $"'{filename}' is not a document type this app will open.\n\n" +
            "Opening it here would run it, and a .telvonor file can arrive from a client or off a shared drive. " +
            "Save a copy instead, and open it yourself if you are sure of it?",
            "Attachment", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        var save = new SaveFileDialog { FileName = filename };
        if (save.ShowDialog() != true) return;
        try
        {
            // First throws when no attachment with that name remains here; the catch below shows
            // that as an error message.
            var att = _session.Doc.AttachmentsFor(_engId, _bucket, _itemKey).First(a => a.Filename == filename);
            // The stored bytes are written out exactly as held in the attachment, to the path the
            // user chose.
            System.IO.File.WriteAllBytes(save.FileName, att.Data);
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
