/*
 * Builds and runs the PDF Workbench tab: a rail of operations on the left, and on the right the
 * files taken in, the chosen operation's options, a run band and the results. All state lives in
 * the fields of one PdfTool, and a user action usually changes a field, clears old results through
 * Clear and calls Render, which rebuilds the whole page from those fields. Files come in by
 * picker, folder, drag and drop or from the open engagement's attachments, each wrapped as an Item
 * whose bytes are read when asked for. Run snapshots the settings, reads the bytes on the
 * dispatcher and hands them to Work on the thread pool, which fills the result lists; Result then
 * shows them, and Foot offers saving to disk, filing into the engagement or replacing the
 * attachment a file came from. Page thumbnails and compression analyses are drawn on background
 * tasks that post back to the dispatcher and are dropped through cancellation tokens when the
 * files change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using JalriVex.App.Services;
using JalriVex.Core;
using JalriVex.Core.Pdf;

namespace JalriVex.App.Tools
{
    /// <summary>
    /// PDF Workbench — split, merge, insert, remove, extract, rotate, compress
    /// and convert PDFs.
    ///
    /// <para>
    /// Everything runs on this computer: nothing is sent anywhere. Results are
    /// held until they are saved to disk or filed into the open engagement;
    /// filing is what the licence and a locked engagement gate.
    /// </para>
    /// </summary>
    public sealed class PdfTool
    {
        /// <summary>The settings a file can be squeezed at, gentlest first.</summary>
        private static readonly (Squeeze Stop, string Name, string Why, string Cost)[] Stops =
        {
            (Squeeze.Light, "Light", "Restructure only. Every picture is left exactly as it is, every pixel and every letter unchanged.", "a few %"),
            (Squeeze.Balanced, "Balanced", "Pictures down to 150 DPI. Crisp on screen and on paper. The text stays searchable.", "60–90% on a scan"),
            (Squeeze.Strong, "Strong", "Pictures down to 110 DPI. Perfectly readable; a photograph looks softer. The text stays searchable.", "75–95% on a scan"),
            (Squeeze.Extreme, "Maximum", "Pictures down to 72 DPI, and a page that is only a scan is rebuilt as one picture.", "up to 95% on a scan"),
        };

        /// <summary>Whether compression aims at a size or at a chosen setting.</summary>
        private enum Aim { Size, Stop }

        /// <summary>
        /// The host gives the session, the open engagement, the owner window and any preset;
        /// InEngagement and Eng are asked afresh on each render and on each filing, not copied
        /// here.
        /// </summary>
        private ToolHost _host;
        private readonly Grid _page = new Grid();
        /// <summary>
        /// The files taken in, in the order they will be used. For Insert the first is the document
        /// the pages go into and the rest are what goes in; for single-file operations TakePath and
        /// Take empty the list first, so it holds at most one.
        /// </summary>
        private readonly List<Item> _files = new List<Item>();
        /// <summary>
        /// The operation starts as the first in PdfOps.All until the rail or a preset picks
        /// another.
        /// </summary>
        private PdfOp _op = PdfOps.All[0];
        /// <summary>
        /// Results of the last run, held in memory until SaveToDisk or FileIntoEngagement writes
        /// them; Clear replaces this and the lists below with new ones before each run and after
        /// most changes.
        /// </summary>
        private List<PdfOps.Output> _out = new List<PdfOps.Output>();
        /// <summary>
        /// Files or pages a run had to leave out, each with its reason, shown under "Left out".
        /// </summary>
        private List<(string Name, string Why)> _skipped = new List<(string, string)>();
        private List<string> _notes = new List<string>();
        /// <summary>
        /// What a conversion could not carry across; when this has anything in it, Result also adds
        /// the line saying the output is a reconstruction.
        /// </summary>
        private List<string> _lost = new List<string>();
        /// <summary>
        /// The one-line summary of the last run; an empty string means none, and it is one of the
        /// things Right checks before showing Result.
        /// </summary>
        private string _verdict = "";
        /// <summary>
        /// Set when any compressed file lost its text layer; Work turns it into an entry in _lost.
        /// </summary>
        private bool _textLost;
        /// <summary>
        /// True while Run is working. Most handlers check it first and most controls are disabled
        /// by it, so files and settings stay as they were when the job started.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Made for each run and cancelled by the run button while busy; Run sets it back to null
        /// when the job ends.
        /// </summary>
        private CancellationTokenSource? _cancel;
        /// <summary>
        /// The latest progress line, kept so that a RunBand rebuilt during the job still shows
        /// where the job is.
        /// </summary>
        private string _progress = "";
        private TextBlock? _progressLine;
        private ProgressBar? _progressBar;
        /// <summary>
        /// One row per compressed file: its name, size before, size after (the before size again
        /// when nothing smaller was kept) and the compressor's reason.
        /// </summary>
        private List<(string Name, long Before, long After, string Why)> _sizes = new List<(string, long, long, string)>();
        /// <summary>
        /// The setting used when compression aims at a setting rather than a size; Balanced until a
        /// tile is clicked.
        /// </summary>
        private Squeeze _squeeze = Squeeze.Balanced;
        /// <summary>
        /// Only means anything at Extreme; choosing any other setting puts it back to false.
        /// </summary>
        private bool _flattenText;
        private Aim _aim = Aim.Size;
        /// <summary>
        /// The size to get under, in MB; SizePanel replaces it with a target worked out from the
        /// files until the user picks one.
        /// </summary>
        private double _targetMb = 10;
        /// <summary>
        /// Once the user clicks or types a target, SizePanel stops choosing a default, so the
        /// choice survives new files.
        /// </summary>
        private bool _targetChosen;
        /// <summary>
        /// The 1-based slot the inserted pages go in front of; one past the document's last page
        /// means at the end. Forget puts it back to 1 and InsertOptions clamps it to the document.
        /// </summary>
        private int _insertAt = 1;
        /// <summary>
        /// How many blank A4 pages to insert after whatever files go in.
        /// </summary>
        private int _blanks;
        /// <summary>
        /// 1-based page numbers ticked for Remove or Extract; Forget empties it when the file
        /// changes.
        /// </summary>
        private readonly HashSet<int> _ticked = new HashSet<int>();
        /// <summary>
        /// Analyses of files waiting to be compressed, keyed by Key. A null value means the file
        /// could not be read or analysed, which is different from no entry, meaning no answer yet.
        /// </summary>
        private readonly Dictionary<string, PdfShape?> _shapes = new Dictionary<string, PdfShape?>();
        /// <summary>
        /// Every key whose analysis has been started. StartShapes only starts keys it can add here
        /// and nothing empties this set, so each key is analysed once for the life of the tool.
        /// </summary>
        private readonly HashSet<string> _asked = new HashSet<string>();
        /// <summary>
        /// The analysis task in flight, cancelled when a newer batch starts.
        /// </summary>
        private CancellationTokenSource? _shaping;
        /// <summary>
        /// Analyses handed back by the compressor with each result, keyed by the file name Result
        /// lists them under; Clear empties it.
        /// </summary>
        private readonly Dictionary<string, PdfShape?> _shaped = new Dictionary<string, PdfShape?>();
        private PdfOps.SplitMode _splitMode = PdfOps.SplitMode.EveryPage;
        /// <summary>
        /// Pages per file for the every-N split; text that is not a whole number sets it back to 2.
        /// </summary>
        private int _splitEvery = 2;
        /// <summary>
        /// A page list typed in. Split reads it as where new files start, and the page-to-image
        /// options read and write this same field, so text typed under one is still there under the
        /// other.
        /// </summary>
        private string _splitSpec = "";
        /// <summary>
        /// One of 96, 150 or 300, the three the resolution list offers.
        /// </summary>
        private double _imageDpi = 150;
        private PdfRaster.As _imageFormat = PdfRaster.As.Jpeg;
        private PdfOps.PageFit _fit = PdfOps.PageFit.A4;
        /// <summary>
        /// What was last typed into RangeBox, so the rebuilt box still shows it; Forget empties it.
        /// </summary>
        private string _tickSpec = "";

        public PdfTool(ToolHost host) { _host = host; }

        /// <summary>
        /// Identifies a file for the analysis cache by name and byte length. The NUL between them
        /// keeps the two parts apart, so a 123-byte "a.pdf" becomes "a.pdf", NUL, "123", which
        /// cannot read as another name with another length.
        /// </summary>
        private static string Key(Item item) => item.Name + "\0" + item.Size;

        /// <summary>
        /// Tells the host how many PDFs wait on the open engagement: null when there are none,
        /// otherwise the count with a label such as "1 PDF on file" or, for three, "3 PDFs on
        /// file".
        /// </summary>
        public static JalriVex.App.Tools.Waiting? Waiting(ToolHost host)
        {
            var n = OnFile(host).Count;
            return n == 0 ? null : new JalriVex.App.Tools.Waiting(n, n == 1 ? "1 PDF on file" : $"{n} PDFs on file");
        }

        /// <summary>
        /// The open engagement's attachments whose names end in .pdf in any case, from every
        /// bucket; outside an engagement the list is empty, so no on-file button appears.
        /// </summary>
        private static List<Attachment> OnFile(ToolHost host)
            => host.InEngagement
                ? host.Session.Doc.Attachments.Where(a => a.EngId == host.Eng.Id && a.Filename.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<Attachment>();

        /// <summary>
        /// Applies any preset, draws the page once and makes the whole tab a drop target. The tab
        /// and its drop handlers are made once here; Render only replaces what sits inside _page.
        /// </summary>
        public FrameworkElement Build()
        {
            // A preset can open on a named operation and with an attachment already taken in; when
            // Find gives nothing the current operation stays.
            if (_host.Preset is { } pre)
            {
                if (PdfOps.Find(pre.Operation) is { } op) _op = op;
                if (pre.File is not null) Take(pre.File);
            }
            Render();
            var page = Ui.TabPage("PDF Workbench", null, _page);
            // The whole tab takes drops. Cards set up by Accept mark the drops they take as
            // handled, so this handler only sees drops that land outside a card or that a card
            // turned down.
            page.AllowDrop = true;
            page.DragOver += (_, e) =>
            {
                // The copy cursor shows only when idle and the drag holds something the current
                // operation takes.
                e.Effects = !_busy && Dropped(e.Data).Count > 0 ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            page.Drop += (_, e) =>
            {
                if (_busy) return;
                var dropped = Dropped(e.Data);
                if (dropped.Count == 0) return;
                foreach (var f in dropped)
                {
                    TakePath(f);
                    // For a single-file operation each TakePath empties the list first, so
                    // stopping after the first keeps the first dropped file rather than leaving
                    // the last.
                    if (One) break;
                }
                // Results from an earlier run no longer match the files, so they go, but the files
                // stay.
                Clear(keepFiles: true);
                Render();
                e.Handled = true;
            };
            return page;
        }

        /// <summary>The dropped files and folders' files that the current operation takes.</summary>
        private List<string> Dropped(IDataObject data)
        {
            // A drag that carries no shell file list yields nothing, which turns the drag away.
            if (!data.GetDataPresent(DataFormats.FileDrop)) return new List<string>();
            var dropped = data.GetData(DataFormats.FileDrop) as string[] ?? Array.Empty<string>();
            var wanted = Extensions;
            var found = new List<string>();
            // Top-level paths keep the order the drag gives; only the files inside a dropped
            // folder are sorted by name, and only that folder's own files, not its subfolders.
            foreach (var path in dropped)
            {
                try
                {
                    // The extension test ignores case, so REPORT.PDF counts as a PDF.
                    if (Directory.Exists(path))
                        found.AddRange(Directory.EnumerateFiles(path)
                            .Where(f => wanted.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
                    else if (wanted.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                        found.Add(path);
                }
                catch { }   // A folder that cannot be read is passed over.
            }
            return found;
        }

        // ------------------------------------------------------------------ //
        //  Shape
        // ------------------------------------------------------------------ //

        private void Render()
        {
            // Rebuilds everything on the tab from the fields: the rail, and the right side in a
            // scroll viewer, split by Ui.SplitGrid. Each call replaces every control, so anything
            // a control holds must already be in a field.
            _page.Children.Clear();
            _page.Children.Add(Ui.SplitGrid(Rail(), Ui.Scroll(Right()), 258, 210, 380));
            // Analyses are started after each rebuild; StartShapes returns at once unless
            // compressing with a file not yet asked about.
            StartShapes();
        }

        /// <summary>
        /// The icon path data for each operation key, parsed by Rail into a Path; a key not listed
        /// gets the empty string.
        /// </summary>
        private static string Mark(string key) => key switch
        {
            "merge" => "M3,5 H9 C15,5 15,12 20,12  M3,19 H9 C15,19 15,12 20,12  M17,9 L20.5,12 L17,15",
            "split" => "M21,5 H15 C9,5 9,12 4,12  M21,19 H15 C9,19 9,12 4,12  M7,9 L3.5,12 L7,15",
            "insert" => "M6,3.5 H18 V20.5 H6 Z  M12,7.5 V16.5  M8,12 H16",
            "remove" => "M6,3.5 H18 V20.5 H6 Z  M8.5,12 H15.5",
            "extract" => "M3.5,3.5 H12.5 V20.5 H3.5 Z  M9,12 H20.5  M17.5,9 L21,12 L17.5,15",
            "compress" => "M3.5,12 H20.5  M12,3 V8.5  M8.5,5.5 L12,2.5 L15.5,5.5  M12,21 V15.5  M8.5,18.5 L12,21.5 L15.5,18.5",
            "rotate" => "M4.5,12 A7.5,7.5 0 1 0 12,4.5 H18  M15,1.5 L18.5,4.5 L15,7.5",
            "topng" => "M3,5.5 H21 V18.5 H3 Z  M3,15 L8.5,10 L13,14 L15.5,11.5 L21,16.5  M16.5,9 A1.3,1.3 0 1 1 16.49,9",
            "frompng" => "M5,2.5 H19 V21.5 H5 Z  M8,15.5 L11.5,11.5 L14,14.5 L16,12.5  M15.5,8 A1.2,1.2 0 1 1 15.49,8",
            "toword" => "M5,2.5 H14.5 L19,7 V21.5 H5 Z  M14.5,2.5 V7 H19  M7.5,12 L9.5,17.5 L12,13.5 L14.5,17.5 L16.5,12",
            "toexcel" => "M5,2.5 H14.5 L19,7 V21.5 H5 Z  M14.5,2.5 V7 H19  M8,12 L16,17.5  M16,12 L8,17.5",
            "toppt" => "M5,2.5 H14.5 L19,7 V21.5 H5 Z  M14.5,2.5 V7 H19  M9.5,17.5 V12 H13 A2.2,2.2 0 0 1 13,16.4 H9.5",
            _ => "",
        };

        /// <summary>
        /// Lists every operation in PdfOps order; the current one gets bold accent text, an accent
        /// left border and the highlight background.
        /// </summary>
        private FrameworkElement Rail()
        {
            var col = Ui.VStack(4);
            for (int i = 0; i < PdfOps.All.Length; i++)
            {
                var op = PdfOps.All[i];
                // Matched by key rather than by reference.
                bool on = op.Key == _op.Key;
                var name = Ui.Text(op.Name, 12, on, on ? "accent" : "text");
                var takes = Ui.Text(op.Takes.ToLowerInvariant() + " → " + op.Gives.ToLowerInvariant(), 10, false, "muted");
                takes.TextWrapping = TextWrapping.Wrap;
                var icon = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(Mark(op.Key)),
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Stretch = Stretch.Uniform,
                    Width = Ui.Fs(20), Height = Ui.Fs(20), Margin = new Thickness(0, 2, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // A resource reference rather than a fixed brush, so the stroke follows the
                // theme's brush if it changes.
                icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, on ? "C.accent" : "C.muted");
                var words = Ui.VStack(1, name, takes);
                // The mark sits to the words' left, pinned to the top of the two lines.
                System.Windows.Controls.DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
                var body = new System.Windows.Controls.DockPanel();
                body.Children.Add(icon);
                body.Children.Add(words);
                var row = new Border
                {
                    Padding = new Thickness(10, 7, 10, 7),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = Ui.Tip(op.Note, 340),
                    Child = body,
                };
                row.SetResourceReference(Border.BorderBrushProperty, on ? "C.accent" : "C.bg");
                if (on) row.SetResourceReference(Border.BackgroundProperty, "C.highlight");
                var picked = op;
                row.MouseLeftButtonUp += (_, _) =>
                {
                    // A click does nothing while a job runs or on the operation already shown.
                    if (_busy || picked.Key == _op.Key) return;
                    _op = picked;
                    // Switching operation drops everything tied to the old one: the blank pages,
                    // the previews and page choices through Forget, and the files and results
                    // through Clear.
                    _blanks = 0;
                    Forget();
                    Clear(keepFiles: false);
                    Render();
                };
                col.Children.Add(row);
            }

            var note = Ui.Text("Everything here happens on this computer. Nothing is uploaded, and no file leaves the machine — which is the whole point of it being in this application rather than on a website.", 10.5, false, "muted");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(10, 14, 10, 0);

            var panel = Ui.VStack(0, col, Ui.Rule("border", 12, 8), note);
            return Ui.Scroll(panel);
        }

        /// <summary>
        /// The operation's title, the client and engagement when inside one, the files, the
        /// operation's options when it has any, the run band, and the results once there are any.
        /// </summary>
        private FrameworkElement Right()
        {
            var col = Ui.VStack(12);
            var title = Ui.SectionHead(_op.Name);
            title.Margin = new Thickness(0, 0, 0, 2);
            col.Children.Add(title);
            if (_host.InEngagement)
                col.Children.Add(Ui.Text("For " + _host.ClientName + " — " + _host.Eng.Label, 11.5, true, "accent"));

            // Insert has its own two-part list, the document and what goes into it; every other
            // operation uses the single list in Files.
            col.Children.Add(_op.Key == "insert" ? InsertFiles() : Files());

            var options = Options();
            if (options is not null) col.Children.Add(options);

            col.Children.Add(RunBand());
            // Result appears when any result list or the verdict has something in it, so a failed
            // or cancelled run still shows its verdict.
            if (_out.Count > 0 || _skipped.Count > 0 || _sizes.Count > 0 || _verdict.Length > 0) col.Children.Add(Result());
            return col;
        }

        /// <summary>
        /// Only image-to-PDF takes images alone; this changes the add button's wording and hides
        /// the engagement's PDFs.
        /// </summary>
        private bool WantsImages => _op.Key == "frompng";

        /// <summary>
        /// The operations that work on one file: for these, taking a file replaces the one before,
        /// pickers allow one selection, drops are trimmed to one and the folder button is hidden.
        /// </summary>
        private bool One => _op.Key is "split" or "toppt" or "topng" or "rotate" or "remove" or "toword" or "extract" or "toexcel";

        /// <summary>
        /// The file-dialog pattern for the current operation, e.g. "*.jpg;*.jpeg;*.png" for
        /// image-to-PDF.
        /// </summary>
        private string Masks => string.Join(";", Extensions.Select(e => "*" + e));

        /// <summary>
        /// What the picker and the drop target will take for the current
        /// operation. Only image-to-PDF and insert take anything but a PDF.
        /// </summary>
        private string[] Extensions => _op.Key switch
        {
            "frompng" => new[] { ".jpg", ".jpeg", ".png" },
            "insert" => new[] { ".pdf", ".jpg", ".jpeg", ".png" },
            _ => new[] { ".pdf" },
        };

        // ------------------------------------------------------------------ //
        //  Files in
        // ------------------------------------------------------------------ //

        private FrameworkElement Files()
        {
            // Lists the files taken in with size, page count and whether they came from the
            // engagement, then the ways to add more; the card is made a drop target through
            // Accept.
            var col = Ui.VStack(4);
            foreach (var file in _files)
            {
                var name = Ui.Text(file.Name, 11.5);
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                // The page count shows only once Counted has worked it out elsewhere; building
                // this list never reads a file.
                var facts = new List<string> { Size(file.Size) };
                if (file.PageCount > 0)
                    facts.Add($"{file.PageCount} page{(file.PageCount == 1 ? "" : "s")}");
                if (file.Attached is not null)
                    facts.Add("on file");
                var meta = Ui.Text(string.Join(" · ", facts), 10, false, "muted");
                meta.FontFamily = Ui.Mono;

                var row = new DockPanel { Margin = new Thickness(0) };
                // Removing a file keeps the others and clears results, which were made from the
                // old list.
                var remove = Ui.Button("✕", () => { _files.Remove(file); Clear(true); Render(); }, "GhostButton");
                remove.FontSize = 10; remove.Padding = new Thickness(7, 2, 7, 2);
                remove.IsEnabled = !_busy;
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);

                // Order buttons only where list order is the order of the result, merge and
                // image-to-PDF, and only when there are two or more files to order.
                if (_files.Count > 1 && _op.Key is "merge" or "frompng")
                {
                    var down = Ui.Button("▼", () => Move(file, 1), "GhostButton");
                    var up = Ui.Button("▲", () => Move(file, -1), "GhostButton");
                    // Each is docked right after the remove button, in the order added, so the row
                    // reads ▲ ▼ ✕ from left to right.
                    foreach (var b in new[] { down, up }) { b.FontSize = 9; b.Padding = new Thickness(6, 2, 6, 2); b.IsEnabled = !_busy; DockPanel.SetDock(b, Dock.Right); row.Children.Add(b); }
                }

                // Merge lets each file give its own page list, kept on the Item and passed on as
                // that input's pages when the job runs.
                if (_op.Key == "merge")
                {
                    var spec = Ui.Input(file.Pages);
                    spec.Width = 88;
                    spec.FontSize = 10.5;
                    spec.ToolTip = Ui.Tip("Which pages of this file to take — \"3-7,12\". Blank takes them all.");
                    // Written straight to the item with no Render, which would replace the box
                    // being typed in.
                    spec.TextChanged += (_, _) => file.Pages = spec.Text;
                    DockPanel.SetDock(spec, Dock.Right);
                    row.Children.Add(spec);
                }

                row.Children.Add(Ui.VStack(0, name, meta));
                col.Children.Add(new Border { Padding = new Thickness(0, 3, 0, 3), Child = row });
            }

            // An empty list shows a bordered prompt naming what the operation takes.
            if (_files.Count == 0)
            {
                var prompt = Ui.Text("Drop " + _op.Takes.ToLowerInvariant() + " anywhere on this page, or choose them below.", 11.5, false, "muted");
                prompt.TextWrapping = TextWrapping.Wrap;
                var empty = new Border
                {
                    Padding = new Thickness(14, 18, 14, 18),
                    BorderThickness = new Thickness(1),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Child = prompt,
                };
                empty.SetResourceReference(Border.BorderBrushProperty, "C.border");
                col.Children.Add(empty);
            }

            var buttons = Ui.HStack(8);
            var choose = Ui.Button(WantsImages ? "ADD IMAGES…" : "ADD FILES…", AddFromDisk, "FlatButton");
            buttons.Children.Add(choose);
            // A folder only makes sense where several files can be taken.
            if (!One) buttons.Children.Add(Ui.Button("ADD A FOLDER…", AddFolder, "GhostButton"));

            // The PDFs already on this engagement.
            var onFile = OnFile(_host);
            // The engagement's PDFs are not offered when the operation wants images.
            if (onFile.Count > 0 && !WantsImages)
                buttons.Children.Add(Ui.Button($"THE {onFile.Count} PDF{(onFile.Count == 1 ? "" : "s")} ON FILE", () => PickFromEngagement(onFile), "GhostButton"));
            foreach (var b in buttons.Children.OfType<Button>()) { b.FontSize = 11; b.IsEnabled = !_busy; }

            var card = Ui.Card(Ui.VStack(10, col, buttons));
            // The card accepts drops through TakePath, the same route as the pickers.
            Accept(card);
            return card;
        }

        /// <summary>
        /// What the panel below it is for — without it the document and the
        /// pages to insert read as two lists of the same thing.
        /// </summary>
        private static FrameworkElement Head(string title, string what)
        {
            // A bold title over a muted line that wraps.
            var reason = Ui.Text(what, 10.5, false, "muted");
            reason.TextWrapping = TextWrapping.Wrap;
            return Ui.VStack(1, Ui.Text(title, 11, true, "text"), reason);
        }

        /// <summary>A panel with nothing in it yet — the prompt inside it and, when
        /// there is a way in, the whole thing as the way in.</summary>
        private static FrameworkElement Zone(string say, Action? click = null)
        {
            // With a click action the whole bordered box works as a button; without one it is only
            // a message.
            var line = Ui.Text(say, 11.5, false, "muted");
            line.TextWrapping = TextWrapping.Wrap;
            var box = new Border
            {
                Padding = new Thickness(14, 16, 14, 16),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Child = line,
            };
            box.SetResourceReference(Border.BorderBrushProperty, "C.border");
            if (click is not null)
            {
                box.Cursor = Cursors.Hand;
                box.MouseLeftButtonUp += (_, _) => click();
            }
            return box;
        }

        /// <summary>One file, its facts, and what happens to it.</summary>
        private static FrameworkElement FileRow(Item item, FrameworkElement right, FrameworkElement? extra = null)
        {
            // Unlike Files, this counts pages itself through Counted, which reads a PDF once and
            // remembers the answer; an image always reads as one page, without being read.
            var name = Ui.Text(item.Name, 11.5);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var facts = new List<string> { Size(item.Size) };
            int n = IsImage(item.Name) ? 1 : Counted(item);
            if (n > 0)
                facts.Add(IsImage(item.Name) ? "1 page" : $"{n} page{(n == 1 ? "" : "s")}");
            if (item.Attached is not null) facts.Add("on file");
            var meta = Ui.Text(string.Join(" · ", facts), 10, false, "muted");
            meta.FontFamily = Ui.Mono;
            var row = new DockPanel();
            // The control passed as right docks at the far right, and extra, when given, docks
            // just to its left.
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            if (extra is not null)
            {
                DockPanel.SetDock(extra, Dock.Right);
                row.Children.Add(extra);
            }
            row.Children.Add(Ui.VStack(0, name, meta));
            return new Border { Padding = new Thickness(0, 3, 0, 3), Child = row };
        }

        /// <summary>
        /// Opens a picker for the operation's file types and hands each chosen path to take; with
        /// one set the picker allows a single file and only the first is taken. Cancelling changes
        /// nothing.
        /// </summary>
        private void AddFiles(Action<string> take, bool one)
        {
            var dialog = new OpenFileDialog { Multiselect = !one, Filter = $"{_op.Takes} ({Masks})|{Masks}|All files (*.*)|*.*" };
            if (dialog.ShowDialog(Window.GetWindow(_page)) != true) return;
            foreach (var f in dialog.FileNames)
            {
                take(f);
                if (one) break;
            }
            // Results are dropped and the page rebuilt only after something was chosen.
            Clear(keepFiles: true);
            Render();
        }

        /// <summary>The PDFs already on this engagement, as a button — or nothing when there are none.</summary>
        private Button? OnFileButton(Action<Attachment> take, bool one)
        {
            // The same on-file list and label as in Files, but chosen attachments go to the action
            // given, so Insert can send them either to the document or to the pages going in.
            var onFile = OnFile(_host);
            if (onFile.Count == 0) return null;
            var b = Ui.Button($"THE {onFile.Count} PDF{(onFile.Count == 1 ? "" : "s")} ON FILE", () => PickFromEngagement(onFile, take, one), "GhostButton");
            b.FontSize = 11; b.IsEnabled = !_busy;
            return b;
        }

        /// <summary>Takes the document the pages go into, in place of any before it.</summary>
        private void TakeDocument(string path)
        {
            // A new document means new pages, so the previews, ticks, turns and insert slot of the
            // old one are forgotten.
            Forget();
            var info = new FileInfo(path);
            Item item = new Item(info.Name, () => File.ReadAllBytes(path), info.Length) { Path = path };
            // The document is always the first item; replacing it keeps whatever was already
            // listed to go in.
            if (_files.Count == 0) _files.Add(item); else _files[0] = item;
        }

        private void TakeDocument(Attachment attachment)
        {
            // As with a path, but the bytes come from the attachment, and the item remembers the
            // attachment so the list can show it as on file.
            Forget();
            Item item = new Item(attachment.Filename, () => attachment.Data, attachment.Size) { Attached = attachment };
            if (_files.Count == 0) _files.Add(item); else _files[0] = item;
        }

        /// <summary>Makes a surface a drop target, and shows while a drag is over it that it is one.</summary>
        private void Accept(Border card, Action<string>? take = null)
        {
            // Without an action of its own the surface takes files the way TakePath does.
            take ??= TakePath;
            // While a job runs, the drop is simply refused.
            card.AllowDrop = !_busy;
            // The border thickens and turns accent only while something droppable is over it, and
            // the event is always marked handled so the tab's own DragOver does not set a
            // different effect.
            card.DragOver += (_, e) =>
            {
                bool ok = !_busy && Dropped(e).Count > 0;
                e.Effects = ok ? DragDropEffects.Copy : DragDropEffects.None;
                card.BorderThickness = new Thickness(ok ? 2 : 1);
                card.SetResourceReference(Border.BorderBrushProperty, ok ? "C.accent" : "C.border");
                e.Handled = true;
            };
            // Leaving, like dropping, puts the border back to its resting look.
            card.DragLeave += (_, _) => { card.BorderThickness = new Thickness(1); card.SetResourceReference(Border.BorderBrushProperty, "C.border"); };
            card.Drop += (_, e) =>
            {
                card.BorderThickness = new Thickness(1);
                card.SetResourceReference(Border.BorderBrushProperty, "C.border");
                if (_busy) return;
                var dropped = Dropped(e);
                if (dropped.Count == 0) return;
                // Every file found is handed over; on the document card TakeDocument replaces the
                // first item each time, so with several the last in name order ends as the
                // document.
                foreach (var f in dropped) take(f);
                Clear(keepFiles: true);
                Render();
                e.Handled = true;
            };
        }

        /// <summary>The dropped files, folders opened, in name order — only the first when the operation takes one.</summary>
        private List<string> Dropped(DragEventArgs e)
        {
            // Unlike the other overload, this sorts the top-level paths too, and trims the list to
            // one when the operation takes one file.
            var found = new List<string>();
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped) return found;
            foreach (var path in dropped.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.EnumerateFiles(path).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                        if (Wanted(file)) found.Add(file);
                    continue;
                }
                if (Wanted(path)) found.Add(path);
            }
            // E.g. a folder holding b.pdf and a.pdf dropped onto Split gives just a.pdf.
            return !One || found.Count <= 1 ? found : found.Take(1).ToList();
        }

        /// <summary>
        /// The listed extensions are lower case, so the found extension is lowered before the test.
        /// </summary>
        private bool Wanted(string path) => Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        private void Move(Item item, int by)
        {
            // An item not in the list gives -1, which fails the test below and leaves the list
            // alone.
            int from = _files.IndexOf(item);
            int to = from + by;
            // When inserting, the first file is the document and stays where it is.
            int first = _op.Key == "insert" ? 1 : 0;
            // E.g. in Insert, moving the first thing to go in up, from index 1 to 0, is refused;
            // moving it down swaps it with index 2 when there is one.
            if (from < first || to < first || to >= _files.Count) return;
            (_files[from], _files[to]) = (_files[to], _files[from]);
            Clear(keepFiles: true);
            Render();
        }

        private void AddFromDisk()
        {
            // Like AddFiles with TakePath: the picker allows many unless the operation takes one.
            var dialog = new OpenFileDialog { Multiselect = !One, Filter = $"{_op.Takes} ({Masks})|{Masks}|All files (*.*)|*.*" };
            if (dialog.ShowDialog(Window.GetWindow(_page)) != true) return;
            foreach (var f in dialog.FileNames) TakePath(f);
            Clear(keepFiles: true);
            Render();
        }

        private void AddFolder()
        {
            // Takes every file directly in the chosen folder that matches the operation's
            // extensions, sorted together by name; subfolders are not searched. This button only
            // shows for operations that take many files.
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog(Window.GetWindow(_page)) != true) return;
            var found = Extensions.Select(e => "*" + e).ToArray()
                .SelectMany(p => Directory.EnumerateFiles(dialog.FolderName, p))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var f in found) TakePath(f);
            Clear(keepFiles: true);
            Render();
        }

        /// <summary>
        /// Adds a file from disk, skipping a path already listed whatever its case.
        /// </summary>
        private void TakePath(string path)
        {
            // Adding pages to a document already chosen must keep that document's previews and
            // slot; any other case means the files have changed, so previews and page choices are
            // forgotten.
            if (_op.Key != "insert" || _files.Count == 0) Forget();
            // A single-file operation holds one file, so the new one replaces it.
            if (One) _files.Clear();
            if (_files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            var info = new FileInfo(path);
            _files.Add(new Item(info.Name, () => File.ReadAllBytes(path), info.Length) { Path = path });
        }

        private void Take(Attachment attachment)
        {
            // The attachment counterpart of TakePath; a duplicate is found by the attachment
            // object itself, not by its name.
            if (_op.Key != "insert" || _files.Count == 0) Forget();
            if (One) _files.Clear();
            if (_files.Any(f => ReferenceEquals(f.Attached, attachment))) return;
            _files.Add(new Item(attachment.Filename, () => attachment.Data, attachment.Size) { Attached = attachment });
        }

        /// <summary>
        /// Uses Take and the operation's own one-or-many rule.
        /// </summary>
        private void PickFromEngagement(List<Attachment> onFile) => PickFromEngagement(onFile, Take, One);

        /// <summary>The engagement's PDFs, ticked to be taken in.</summary>
        private void PickFromEngagement(List<Attachment> onFile, Action<Attachment> take, bool one)
        {
            // A dialog of the engagement's PDFs sorted by name, with those already taken in
            // ticked. The button sends ticked ones to take in that order, only the first when one
            // is set, and the page is rebuilt only when the button closed the dialog.
            var list = Ui.VStack(4);
            var ticks = new List<(CheckBox Box, Attachment File)>();
            foreach (var attachment in onFile.OrderBy(x => x.Filename, StringComparer.OrdinalIgnoreCase))
            {
                var tick = new CheckBox
                {
                    Content = attachment.Filename + "   (" + Size(attachment.Size) + ")",
                    IsChecked = _files.Any(f => ReferenceEquals(f.Attached, attachment)),
                    Margin = new Thickness(0, 2, 0, 2),
                    FontSize = Ui.Fs(11.5),
                };
                ticks.Add((tick, attachment));
                list.Children.Add(tick);
            }

            // The owner falls back to the host's window when the page is not in a window.
            var dialog = new Window { Owner = Window.GetWindow(_page) ?? _host.Owner };
            var use = Ui.Button(one ? "USE THE FIRST TICKED" : "ADD THESE", () =>
            {
                foreach (var (box, file) in ticks)
                {
                    if (box.IsChecked != true) continue;
                    take(file);
                    // With one file wanted, the first ticked in name order is the one used.
                    if (one) break;
                }
                dialog.DialogResult = true;
            }, "PrimaryButton");
            use.FontSize = 11;

            var blurb = Ui.Text(one
                    ? "This operation works on one file. The first one ticked is the one used."
                    : "These are the PDFs already filed against this engagement, in every bucket.",
                11, false, "muted");
            blurb.TextWrapping = TextWrapping.Wrap;

            Ui.MakeDialogShell(dialog, "PDFs on file", Ui.VStack(12, blurb, list, use), 520);
            // Closing the dialog any other way never reached take, so the list is as it was.
            if (dialog.ShowDialog() == true)
            {
                Clear(keepFiles: true);
                Render();
            }
        }

        // ================================================================== //
        //  Inserting — one place to put the pages, anything to put them in
        // ================================================================== //

        /// <summary>What went in, from the second item on — the first is the document.</summary>
        private List<Item> Inserts => _files.Skip(1).ToList();

        private FrameworkElement InsertOptions()
        {
            // Before the document is chosen there is only a prompt; once it is, a readable page
            // count is needed to offer slots.
            var col = Ui.VStack(10);
            if (_files.Count == 0)
            {
                col.Children.Add(Ui.Text("Choose the PDF the pages go into. Anything added after it is what goes in - PDFs or images, in the order listed.", 11, false, "muted"));
                return Ui.Card(col);
            }
            // Counted gives 0 both for a file that read but is not a PDF and for one that would
            // not read.
            int pages = Counted(_files[0]);
            if (pages <= 0)
            {
                col.Children.Add(Ui.Text("That file could not be read as a PDF.", 11, false, "danger"));
                return Ui.Card(col);
            }
            // Keeps the slot between 1 and one past the last page; for a 5-page document a slot of
            // 9 becomes 6, meaning after page 5.
            _insertAt = Math.Clamp(_insertAt, 1, pages + 1);

            col.Children.Add(Summary(pages));
            col.Children.Add(Ui.Text("Click the slot the pages go into.", 11, true));
            // Each page cell gets a gap before it and the grid ends with a gap after the last
            // page; clicking one sets _insertAt to that gap's number.
            col.Children.Add(PageGrid(_files[0], pages, p => p == _insertAt, p => p.ToString(), p => _insertAt = p, gaps: true));
            return Ui.Card(col);
        }

        /// <summary>What the pages will look like once they are in.</summary>
        private FrameworkElement Summary(int pages)
        {
            // Coming totals the pages to put in: 1 for an image, the pages its own spec picks for
            // a PDF, plus the blanks. E.g. a 10-page document, slot 4, an image, a PDF whose spec
            // picks 3 pages and 2 blanks make 6, read as "before page 4, making 16 pages in all";
            // slot 11 reads "after page 10".
            var line = Ui.Text(
                Coming() == 0
                    ? "Add what goes in above — another PDF, a photographed page, or a blank sheet — then click the slot it goes into."
                    : _insertAt > pages
                        ? $"{Going()} — {Coming()} page(s) — will be added after page {pages}, making {pages + Coming()} pages in all."
                        : $"{Going()} — {Coming()} page(s) — will go in before page {_insertAt}, making {pages + Coming()} pages in all.",
                11.5, Coming() > 0, Coming() == 0 ? "muted" : "accent");
            line.TextWrapping = TextWrapping.Wrap;
            return line;
        }

        /// <summary>Pages still to be put in, from any of the three sources.</summary>
        private int Coming()
            => Inserts.Sum(f => IsImage(f.Name) ? 1 : (Counted(f) is > 0 and var n) ? PdfOps.Range(f.Pages, n).Count : 0) + _blanks;

        /// <summary>
        /// Names what is going in, e.g. "2 files and 1 blank page", or "nothing yet".
        /// </summary>
        private string Going()
        {
            int files = Inserts.Count;
            var kinds = new List<string>();
            if (files > 0) kinds.Add($"{files} file{(files == 1 ? "" : "s")}");
            if (_blanks > 0) kinds.Add($"{_blanks} blank page{(_blanks == 1 ? "" : "s")}");
            return kinds.Count == 0 ? "nothing yet" : string.Join(" and ", kinds);
        }

        /// <summary>
        /// Decided by the extension alone, in any case; the contents are not looked at.
        /// </summary>
        private static bool IsImage(string name)
        {
            var e = System.IO.Path.GetExtension(name).ToLowerInvariant();
            return e is ".jpg" or ".jpeg" or ".png";
        }

        /// <summary>
        /// Which pages of a document go in — ticked on that document's own
        /// pages, because "page 3" of the file someone is putting pages into
        /// is a different page from "page 3" of the one being taken.
        /// </summary>
        private void PickPages(Item item)
        {
            // A dialog of one PDF's own pages for choosing which go in, starting from the item's
            // current spec. The choice lives in a local set and reaches item.Pages only when the
            // dialog is accepted, so cancelling changes nothing.
            int total = Counted(item);
            if (total <= 0) { Told("That file could not be read as a PDF."); return; }
            // The bytes are read once here, on the dispatcher, and shared with the thumbnail task
            // below.
            byte[] bytes;
            try { bytes = item.Bytes(); }
            catch (Exception ex) { Told("That file could not be read: " + ex.Message); return; }

            var chosen = new HashSet<int>(PdfOps.Range(item.Pages, total));
            // Only the first ThumbCap pages get pictures; every page still gets a cell that can be
            // clicked.
            int drawn = Math.Min(total, ThumbCap);
            var plates = new Dictionary<int, Border>();
            var cells = new Dictionary<int, (Border Frame, TextBlock Mark)>();
            var status = Ui.Text("", 11.5, true);
            status.TextWrapping = TextWrapping.Wrap;

            // Redraws one cell: "· in" after the number, bold accent text, and the accent border
            // and highlight when chosen.
            void Paint(int page)
            {
                var (frame, mark) = cells[page];
                bool on = chosen.Contains(page);
                mark.Text = on ? page + "  ·  in" : page.ToString();
                mark.FontWeight = on ? FontWeights.Bold : FontWeights.Normal;
                mark.SetResourceReference(TextBlock.ForegroundProperty, on ? "C.accent" : "C.muted");
                frame.SetResourceReference(Border.BorderBrushProperty, on ? "C.accent" : "C.bg");
                if (on) frame.SetResourceReference(Border.BackgroundProperty, "C.highlight");
                else frame.Background = null;
            }
            // The status line is in the danger colour when nothing is chosen, since the dialog
            // will not close then.
            void Count()
            {
                status.Text = chosen.Count == 0
                    ? "No page picked. Pick at least one, or cancel and take the file off the list."
                    : chosen.Count == total ? $"All {total} page(s) of this file go in." : $"{chosen.Count} of {total} page(s) go in, in page order.";
                status.SetResourceReference(TextBlock.ForegroundProperty, chosen.Count == 0 ? "C.danger" : "C.accent");
            }
            // Replaces the whole choice and repaints every cell; used by the shortcuts and the
            // typed range.
            void Set(IEnumerable<int> pages)
            {
                chosen.Clear();
                foreach (int p in pages) chosen.Add(p);
                foreach (int p in Enumerable.Range(1, total)) Paint(p);
                Count();
            }

            var grid = Ui.Wrap(112);
            grid.ItemHeight = Ui.Fs(150);
            for (int p = 1; p <= total; p++)
            {
                int page = p;
                var plate = new Border { Width = 78, Height = 99, BorderThickness = new Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, SnapsToDevicePixels = true };
                plate.SetResourceReference(Border.BorderBrushProperty, "C.border");
                plate.SetResourceReference(Border.BackgroundProperty, "C.panel");
                // Only pages that will be drawn are registered to receive a picture; the rest keep
                // an empty plate.
                if (page <= drawn) plates[page] = plate;
                var mark = Ui.Text("", 10.5);
                mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                var frame = new Border
                {
                    Padding = new Thickness(4, 6, 4, 6),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                    Child = Ui.VStack(3, plate, mark),
                };
                // A click toggles that page alone and repaints just its cell.
                frame.MouseLeftButtonUp += (_, _) => { if (chosen.Contains(page)) chosen.Remove(page); else chosen.Add(page); Paint(page); Count(); };
                cells[page] = (frame, mark);
                Paint(page);
                grid.Children.Add(Ui.Tile(frame, 112));
            }
            Count();

            // Typing a range is quicker than clicking for a handful of pages in
            // order — "3-7,12" — and it replaces what is ticked rather than adding to it.
            var typed = Ui.Input("");
            typed.Width = 96;
            typed.FontSize = 10.5;
            typed.ToolTip = Ui.Tip("Type them instead - \"3-7,12\" - and press Enter.");
            typed.KeyDown += (_, k) =>
            {
                // Enter with something typed replaces the choice; an empty box does nothing.
                if (k.Key != System.Windows.Input.Key.Enter || typed.Text.Trim().Length == 0) return;
                Set(PdfOps.Range(typed.Text, total));
            };

            // ALL, NONE and INVERT each replace the whole choice; INVERT takes the pages not
            // chosen, so 2 and 5 of 5 becomes 1, 3 and 4.
            var shortcuts = Ui.HStack(8,
                Ui.Button("ALL", () => Set(Enumerable.Range(1, total)), "GhostButton"),
                Ui.Button("NONE", () => Set(Array.Empty<int>()), "GhostButton"),
                Ui.Button("INVERT", () => Set(Enumerable.Range(1, total).Where(x => !chosen.Contains(x)).ToList()), "GhostButton"),
                Ui.Text("or type", 10.5, false, "muted"),
                typed);
            foreach (var b in shortcuts.Children.OfType<Button>()) b.FontSize = 10.5;
            foreach (var c in shortcuts.Children.OfType<FrameworkElement>()) c.VerticalAlignment = VerticalAlignment.Center;

            var dialog = new Window { Owner = Window.GetWindow(_page) ?? _host.Owner };
            var done = Ui.Button("USE THESE PAGES", () =>
            {
                // With nothing chosen the button does nothing, so a file cannot go in with no
                // pages.
                if (chosen.Count == 0) return;
                // Every page chosen is stored as the empty spec, which shows as "ALL n PAGES";
                // otherwise the pages are sorted and comma-joined, so ticks on 7, 2 and 3 become
                // "2,3,7".
                item.Pages = chosen.Count == total ? "" : string.Join(",", chosen.OrderBy(x => x));
                dialog.DialogResult = true;
            }, "PrimaryButton");
            done.FontSize = 11;

            var blurb = Ui.Text("These are the pages of " + item.Name + ". Click the ones to put into the document; the rest are left behind. They go in in page order.", 11, false, "muted");
            blurb.TextWrapping = TextWrapping.Wrap;

            var shell = Ui.VStack(12, blurb, shortcuts, status, grid);
            // Tells the user pages past the cap exist and can still be picked.
            if (total > drawn)
                shell.Children.Add(Ui.Text($"Pages {drawn + 1}-{total} are still on the list and still take a click; only the " +
                    $"first {drawn} are drawn.", 10.5, false, "muted"));
            shell.Children.Add(done);

            // Thumbnails are drawn off the dialog's thread and filled in as they come.
            var cancel = new CancellationTokenSource();
            var token = cancel.Token;
            // Closing the dialog by any route cancels the rendering task.
            dialog.Closed += (_, _) => cancel.Cancel();
            // Pages are rendered in order, one at a time, as PNG with 26 in the argument Work's
            // page-to-image fills with the chosen DPI; a page that throws or gives null is skipped
            // and keeps an empty plate.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                for (int i = 1; i <= drawn; i++)
                {
                    if (token.IsCancellationRequested) return;
                    BitmapSource shot;
                    try
                    {
                        var png = PdfRaster.Render(bytes, i, 26, PdfRaster.As.Png, 85);
                        if (png is null) continue;
                        shot = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        // Frozen so the bitmap made on the worker thread can be used on the
                        // dispatcher; OnLoad reads the whole stream at once.
                        shot.Freeze();
                    }
                    catch { continue; }
                    int page = i;
                    dialog.Dispatcher.BeginInvoke(() =>
                    {
                        // A picture arriving after the dialog closed, or for a page with no plate,
                        // is dropped.
                        if (token.IsCancellationRequested || !plates.TryGetValue(page, out var plate)) return;
                        plate.Child = Sheet(shot, 0);
                    });
                }
            }, token);

            Ui.MakeDialogShell(dialog, "Pages to put in", shell, 620);
            // Accepting rebuilds the page so the item's new page count shows on its button and in
            // the summary.
            if (dialog.ShowDialog() == true)
            {
                Clear(keepFiles: true);
                Render();
            }
        }

        private FrameworkElement InsertFiles()
        {
            // Builds Insert's two cards: the document, then what goes into it with order, remove
            // and page-choice buttons, plus the blank pages. Both cards take drops: the first for
            // the document, the second for pages, but only once a document is there.
            var col = Ui.VStack(10);

            // The document the pages go into — one, and the first thing said,
            // since everything below it is read against what it is.
            var doc = Ui.VStack(8, Head("THE DOCUMENT", "the PDF the pages go into"));
            // Without a document the empty box, the choose button and the on-file button all lead
            // to TakeDocument.
            if (_files.Count == 0)
            {
                doc.Children.Add(Zone("Drop the PDF here, or click to choose it.",
                    () => { if (!_busy) AddFiles(TakeDocument, true); }));
                var pick = Ui.Button("CHOOSE THE DOCUMENT…", () => AddFiles(TakeDocument, true), "FlatButton");
                pick.FontSize = 11;
                pick.IsEnabled = !_busy;
                var buttons = Ui.HStack(8, pick);
                var onFile = OnFileButton(TakeDocument, true);
                if (onFile is not null) buttons.Children.Add(onFile);
                doc.Children.Add(buttons);
            }
            else
            {
                var change = Ui.Button("CHANGE…", () => AddFiles(TakeDocument, true), "GhostButton");
                change.FontSize = 10.5;
                change.IsEnabled = !_busy;
                doc.Children.Add(FileRow(_files[0], change));
            }
            var docCard = Ui.Card(doc);
            Accept(docCard, TakeDocument);

            // The pages — in whatever order they are listed, each with its own
            // buttons, since this is where the order is decided.
            var pages = Ui.VStack(8, Head("PAGES TO INSERT", "PDFs, images, or a blank sheet — they all go in at the one place you point at, in this order"));
            var list = Ui.VStack(4);
            foreach (var item in Inserts)
            {
                var i = item;
                var line = Ui.HStack(4);
                // Order buttons only appear with two or more things going in.
                if (Inserts.Count > 1)
                {
                    line.Children.Add(Ui.Button("▲", () => Move(i, -1), "GhostButton"));
                    line.Children.Add(Ui.Button("▼", () => Move(i, 1), "GhostButton"));
                }
                line.Children.Add(Ui.Button("✕", () => { _files.Remove(i); Clear(true); Render(); }, "GhostButton"));
                foreach (var b in line.Children.OfType<Button>()) { b.FontSize = 9.5; b.Padding = new Thickness(6, 2, 6, 2); b.IsEnabled = !_busy; }

                // A photographed page is one page already; only something made
                // of many needs them chosen.
                FrameworkElement? pick = null;
                if (!IsImage(i.Name))
                {
                    int n = Counted(i);
                    // taking is what the item's spec yields for its page count, and 0 for a file
                    // that would not count.
                    int taking = n > 0 ? PdfOps.Range(i.Pages, n).Count : 0;
                    // The label shows the current choice, e.g. "ALL 12 PAGES…" or "3 OF 12
                    // PAGES…"; the button is off while busy or for a file that is not a readable
                    // PDF.
                    var which = Ui.Button(n > 0 ? (taking == n ? $"ALL {n} PAGES…" : $"{taking} OF {n} PAGES…") : "PAGES…", () => PickPages(i), "GhostButton");
                    which.FontSize = 10; which.Padding = new Thickness(9, 2, 9, 2); which.IsEnabled = !_busy && n > 0;
                    which.ToolTip = Ui.Tip("Pick which pages of this file go in, off its own pages.");
                    which.VerticalAlignment = VerticalAlignment.Center;
                    which.Margin = new Thickness(0, 0, 8, 0);
                    pick = which;
                }
                list.Children.Add(FileRow(i, line, pick));
            }
            // The blanks show as one row with their own count, after the files, which is also
            // where Work puts them.
            if (_blanks > 0)
            {
                // Minus and plus keep the count between 0 and 500; ✕ drops them all.
                var less = Ui.Button("−", () => { _blanks = Math.Max(0, _blanks - 1); Clear(true); Render(); }, "GhostButton");
                var more = Ui.Button("+", () => { _blanks = Math.Min(500, _blanks + 1); Clear(true); Render(); }, "GhostButton");
                var none = Ui.Button("✕", () => { _blanks = 0; Clear(true); Render(); }, "GhostButton");
                var line = Ui.HStack(4, less, more, none);
                foreach (var b in line.Children.OfType<Button>()) { b.FontSize = 9.5; b.Padding = new Thickness(7, 2, 7, 2); b.IsEnabled = !_busy; }
                var what = Ui.Text($"{_blanks} blank A4 page{(_blanks == 1 ? "" : "s")}", 11.5);
                var was = Ui.Text("empty · nothing on it", 10, false, "muted");
                was.FontFamily = Ui.Mono;
                DockPanel.SetDock(line, Dock.Right);
                var row = new DockPanel();
                row.Children.Add(line);
                row.Children.Add(Ui.VStack(0, what, was));
                list.Children.Add(new Border { Padding = new Thickness(0, 3, 0, 3), Child = row });
            }
            // The empty box says what comes next: choose the document, or, once it is chosen, add
            // the pages.
            if (Inserts.Count == 0 && _blanks == 0)
                list.Children.Add(_files.Count == 0
                    ? Zone("Choose the document above first, then add what goes into it.")
                    : Zone("Drop the pages here, or click to choose them — a PDF, a photographed page, or a blank sheet. You pick which of its pages go in once it is on the list.",
                        () => { if (!_busy) AddFiles(TakePath, false); }));
            pages.Children.Add(list);

            // Pages come in through TakePath, which for Insert adds them after the document
            // without forgetting its previews.
            var take = Ui.Button("ADD PAGES…", () => AddFiles(TakePath, false), "FlatButton");
            // One more blank page per click.
            var blank = Ui.Button("A BLANK PAGE", () => { _blanks++; Clear(true); Render(); }, "GhostButton");
            var row2 = Ui.HStack(8, take, blank);
            var fromFile = OnFileButton(Take, false);
            if (fromFile is not null) row2.Children.Add(fromFile);
            // Nothing can be added until the document is chosen.
            foreach (var b in row2.Children.OfType<Button>()) { b.FontSize = 11; b.IsEnabled = !_busy && _files.Count > 0; }
            pages.Children.Add(row2);

            var section = Ui.Card(pages);
            // Drops on this card are ignored until there is a document.
            Accept(section, path => { if (_files.Count > 0) TakePath(path); });

            col.Children.Add(docCard);
            col.Children.Add(section);
            return col;
        }

        /// <summary>
        /// The options card for the current operation; merge and the three office conversions have
        /// none and get null.
        /// </summary>
        private FrameworkElement? Options() => _op.Key switch
        {
            "compress" => CompressOptions(),
            "split" => SplitOptions(),
            "insert" => InsertOptions(),
            "remove" => TickOptions(keeping: false),
            "extract" => TickOptions(keeping: true),
            "topng" => ImageOptions(),
            "frompng" => FitOptions(),
            "rotate" => RotateOptions(),
            _ => null,
        };

        // ------------------------------------------------------------------ //
        //  Compressing
        // ------------------------------------------------------------------ //

        /// <summary>
        /// What a file might be cut down to, worked out from the file itself:
        /// fractions of its size, and 10 MB when it is bigger than that.
        /// </summary>
        private static (double Mb, string Name, string Why)[] Targets(double mb)
        {
            // E.g. a 24 MB file is offered 18, 12 and 10 MB, then 6, and 2.5 (its tenth, 2.4,
            // rounded to a half). A 0.2 MB file gets 0.15, 0.1 and 0.05; its tenth, 0.02, rounds
            // up to 0.05, a duplicate, and is left out. With no size known only 10 MB is offered.
            if (mb <= 0) return new[] { (10.0, "10 MB", "most mail servers") };

            var made = new List<(double Mb, string Name, string Why)>();
            // Rounds a candidate and adds it unless it is zero or matches one already offered; the
            // label is the rounded figure turned back into bytes.
            void Offer(double size, string why)
            {
                var rounded = Round(size);
                if (rounded <= 0 || made.Any(m => Math.Abs(m.Mb - rounded) < 0.001)) return;
                made.Add((rounded, Size((long)(rounded * 1024 * 1024)), why));
            }
            Offer(mb * 0.75, "a light trim");
            Offer(mb * 0.5, "half the size");
            // The mail-server figure is only offered to files over 10 MB, where it is a cut.
            if (mb > 10) Offer(10, "most mail servers");
            Offer(mb * 0.25, "a quarter of it");
            Offer(mb * 0.1, "as small as it goes");
            // Largest first; SizePanel's default is the second entry, so a 24 MB file defaults to
            // 12 MB.
            return made.OrderByDescending(m => m.Mb).ToArray();
        }

        /// <summary>
        /// Rounds a size to a figure worth showing on a button — whole MB from
        /// 10 up, half MB from 1, and twentieths below that.
        /// </summary>
        private static double Round(double mb)
        {
            // E.g. 18.4 → 18, 3.7 → 3.5, 0.37 → 0.35; nothing goes below 0.05.
            if (mb >= 10) return Math.Round(mb);
            if (mb >= 1) return Math.Round(mb * 2) / 2;
            return Math.Max(0.05, Math.Round(mb * 20) / 20);
        }

        /// <summary>
        /// Targets are worked from the largest file taken in, in MB (bytes / 1024 / 1024); 0 when
        /// there are no files.
        /// </summary>
        private double LargestMb => _files.Count == 0 ? 0 : _files.Max(f => f.Size) / 1024.0 / 1024.0;

        private FrameworkElement CompressOptions()
        {
            // The aim toggle, then either the size targets or the settings, then what the files
            // are made of once analysed.
            var col = Ui.VStack(10);
            col.Children.Add(Segments());
            if (_aim == Aim.Size) SizePanel(col); else StopPanel(col);

            var forecast = Forecast();
            if (forecast is not null) col.Children.Add(forecast);
            return Ui.Card(col);
        }

        /// <summary>
        /// One decision: the size the result has to come out at. The tool
        /// works out what that needs and does it.
        /// </summary>
        private void SizePanel(StackPanel stack)
        {
            // Offers targets drawn from the largest file, plus a box for any figure; until the
            // user chooses, the second target is taken, or the only one when there is one.
            var targets = Targets(LargestMb);
            if (!_targetChosen && targets.Length > 0)
                _targetMb = targets[Math.Min(1, targets.Length - 1)].Mb;

            var buttons = Ui.HStack(8);
            buttons.Margin = new Thickness(0, 2, 0, 0);
            foreach (var (mb, name, why) in targets)
            {
                // Sizes are floating point, so the chosen tile is found within 0.01 MB.
                bool on = Math.Abs(mb - _targetMb) < 0.01;
                var face = Ui.VStack(1, Ui.Text(name, 12.5, true, on ? "accent" : "text"), Ui.Text(why, 9.5, false, "muted"));
                var tile = new Border
                {
                    Padding = new Thickness(12, 7, 12, 7),
                    BorderThickness = new Thickness(on ? 2 : 1),
                    Cursor = Cursors.Hand,
                    Child = face,
                };
                tile.SetResourceReference(Border.BorderBrushProperty, on ? "C.accent" : "C.border");
                if (on) tile.SetResourceReference(Border.BackgroundProperty, "C.highlight");
                double picked = mb;
                tile.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking the tile already chosen, or clicking while busy, changes nothing.
                    if (_busy || Math.Abs(picked - _targetMb) < 0.01) return;
                    _targetMb = picked;
                    _targetChosen = true;
                    Clear(keepFiles: true);
                    Render();
                };
                buttons.Children.Add(tile);
            }

            // Any size at all, for one that is not on that list.
            var box = Ui.Input(_targetMb.ToString("0.##"));
            box.Width = 64;
            box.IsEnabled = !_busy;
            box.ToolTip = Ui.Tip("Any size, in MB.");
            // Reads the typed size on Enter or on losing focus; text that is not a positive number
            // is put back to the current target.
            void Commit()
            {
                if (!double.TryParse(box.Text, out double mb) || mb <= 0) { box.Text = _targetMb.ToString("0.##"); return; }
                _targetChosen = true;
                // The same size typed again still counts as the user's choice but does not rebuild
                // the page.
                if (Math.Abs(mb - _targetMb) < 0.001) return;
                // Anything over 4096 MB is taken as 4096.
                _targetMb = Math.Min(mb, 4096);
                Clear(keepFiles: true);
                Render();
            }
            box.LostFocus += (_, _) => Commit();
            box.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Commit(); };
            var other = Ui.HStack(6, box, Ui.Text("MB", 11, false, "text"));
            other.VerticalAlignment = VerticalAlignment.Center;
            buttons.Children.Add(other);
            stack.Children.Add(buttons);

            var note = Ui.Text("Light first, then harder, stopping at the gentlest setting that fits — " +
                "so nothing is ever squeezed further than the size asked for. A page that carries text " +
                "keeps it, whatever the target. If no setting gets a file small enough, " +
                "the result says how close it came rather than pretending. The sizes offered are worked out from the file itself, " +
                "so every one of them is a real reduction.", 10.5, false, "muted");
            note.TextWrapping = TextWrapping.Wrap;
            stack.Children.Add(note);
        }

        private void StopPanel(StackPanel stack)
        {
            // One tile per entry in Stops, gentlest first, each with its saving and effect; the
            // chosen one has the accent border.
            stack.Children.Add(Ui.Text("How hard to squeeze", 11, true));
            var wrap = Ui.Wrap(232);
            wrap.ItemHeight = double.NaN;
            foreach (var (stop, name, why, cost) in Stops)
            {
                bool on = stop == _squeeze;
                var title = Ui.Text(name, 12, true, on ? "accent" : "text");
                var price = Ui.Text(cost, 10, false, "muted");
                price.FontFamily = Ui.Mono;
                var reason = Ui.Text(why, 10.5, false, "muted");
                reason.TextWrapping = TextWrapping.Wrap;
                var face = Ui.VStack(3, title, price, reason);
                var tile = new Border
                {
                    Padding = new Thickness(10, 8, 10, 8),
                    BorderThickness = new Thickness(on ? 2 : 1),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = face,
                };
                tile.SetResourceReference(Border.BorderBrushProperty, on ? "C.accent" : "C.border");
                if (on) tile.SetResourceReference(Border.BackgroundProperty, "C.highlight");
                var picked = stop;
                tile.MouseLeftButtonUp += (_, _) =>
                {
                    if (_busy || picked == _squeeze) return;
                    _squeeze = picked;
                    // Flattening only exists at Extreme, so any other setting turns it off.
                    if (picked != Squeeze.Extreme) _flattenText = false;
                    Clear(keepFiles: true);
                    Render();
                };
                wrap.Children.Add(Ui.Tile(tile, 232));
            }
            stack.Children.Add(wrap);

            // The flatten box and its warning only show at Extreme.
            if (_squeeze != Squeeze.Extreme) return;

            var flatten = new CheckBox { Content = "Also flatten pages that carry text (destroys the text layer)", IsChecked = _flattenText, FontSize = Ui.Fs(11), IsEnabled = !_busy };
            // Each change of the tick clears results and rebuilds, so the line and the warning
            // below follow it.
            flatten.Checked += (_, _) => { _flattenText = true; Clear(keepFiles: true); Render(); };
            flatten.Unchecked += (_, _) => { _flattenText = false; Clear(keepFiles: true); Render(); };
            stack.Children.Add(flatten);
            var say = Ui.Text(_flattenText
                    ? "Every page will become a picture."
                    : "Only pages with no text on them will become pictures — a page carrying real text keeps it, and keeps its size with it.",
                10.5, false, "muted");
            stack.Children.Add(say);
            if (_flattenText)
            {
                var rail = Ui.WarningRail("The text in the result cannot be selected, searched, copied or converted to Word or Excel — it is gone. Use this on a scan that has nothing but pictures of words in it, and never on a document you may need to read back out.");
                if (rail is not null) stack.Children.Add(rail);
            }
        }

        /// <summary>The two ways of asking: a size, or a setting.</summary>
        private FrameworkElement Segments()
        {
            // Two tabs, the chosen one underlined in accent. Switching clears results but keeps
            // the files, the target and the setting.
            var bar = Ui.HStack(0);
            foreach (var (aim, name, why) in new[]
            {
                (Aim.Size, "Get it under a size", "the tool picks the setting"),
                (Aim.Stop, "Choose how hard", "you pick the setting"),
            })
            {
                bool on = aim == _aim;
                var face = Ui.VStack(1, Ui.Text(name, 12, true, on ? "accent" : "muted"), Ui.Text(why, 9.5, false, "muted"));
                var tile = new Border
                {
                    Padding = new Thickness(14, 7, 14, 7),
                    BorderThickness = new Thickness(0, 0, 0, on ? 2 : 1),
                    Cursor = Cursors.Hand,
                    Child = face,
                };
                tile.SetResourceReference(Border.BorderBrushProperty, on ? "C.accent" : "C.border");
                var picked = aim;
                tile.MouseLeftButtonUp += (_, _) =>
                {
                    if (_busy || picked == _aim) return;
                    _aim = picked;
                    Clear(keepFiles: true);
                    Render();
                };
                bar.Children.Add(tile);
            }
            return bar;
        }

        /// <summary>What each file is, and roughly what mostly makes it big.</summary>
        private FrameworkElement? Forecast()
        {
            // Only files whose analysis came back non-null are described, at most six, with a
            // count of the rest.
            var known = _files.Where(f => _shapes.GetValueOrDefault(Key(f)) is not null)
                              .Select(f => (f.Name, _shapes[Key(f)]!)).ToList();
            if (known.Count == 0) return null;

            var col = Ui.VStack(6, Ui.Text(known.Count == 1 ? "What this file is made of" : "What these files are made of", 11, true));
            foreach (var (name, shape) in known.Take(6))
            {
                var words = Ui.Text(known.Count == 1 ? shape.Sentence() : name + " — " + shape.Sentence(), 10.5, false, "muted");
                words.TextWrapping = TextWrapping.Wrap;
                col.Children.Add(Ui.VStack(3, MakeupBar(shape), words));
            }
            if (known.Count > 6) col.Children.Add(Ui.Text($"…and {known.Count - 6} more", 10.5, false, "muted"));
            var frame = new Border { Child = col, Margin = new Thickness(0, 4, 0, 0) };
            return frame;
        }

        /// <summary>
        /// Four proportions, drawn one after another — pictures, text, fonts
        /// and structure — each as its share of the file.
        /// </summary>
        private static FrameworkElement MakeupBar(PdfShape shape)
        {
            // One star-sized column per non-zero share, so widths follow the shares; shares of
            // 0.6, 0.3 and 0.1 with no fonts give three columns at 6:3:1.
            var bar = new Grid { Height = Ui.Fs(8) };
            var parts = new[] { (shape.Pictures, "C.accent", "pictures"), (shape.Text, "C.ink2", "the text and how it is laid out"), (shape.Fonts, "C.ink3", "embedded fonts"), (shape.Other, "C.border", "structure") };
            int col = 0;
            foreach (var (part, colour, what) in parts)
            {
                double share = shape.Share(part);
                // A skipped part takes no column, which keeps the column index in step with the
                // pieces actually added.
                if (share <= 0) continue;
                bar.ColumnDefinitions.Add(new() { Width = new GridLength(share, GridUnitType.Star) });
                var piece = new Border { ToolTip = Ui.Tip($"{share:P0} {what}") };
                piece.SetResourceReference(Border.BackgroundProperty, colour);
                Grid.SetColumn(piece, col++);
                bar.Children.Add(piece);
            }
            return bar;
        }

        /// <summary>
        /// Works out, off the UI thread, what is in each file — so the options
        /// above know what actually carries the size rather than guessing.
        /// </summary>
        private void StartShapes()
        {
            // Only while compressing and idle.
            if (_op.Key != "compress" || _busy) return;
            // Only the first six files, each key once: _asked.Add is false for a key already
            // started, which filters it out.
            var files = _files.Take(6).Where(f => _asked.Add(Key(f))).ToList();
            if (files.Count == 0) return;
            // A batch still running is cancelled in favour of this one.
            _shaping?.Cancel();
            var cancel = new CancellationTokenSource();
            _shaping = cancel;
            var token = cancel.Token;
            // Read the bytes here, on the dispatcher, before the work moves to the thread pool.
            var work = new List<(string Key, byte[] Bytes)>();
            // A file that cannot be read is recorded as null so Forecast does not wait for it.
            foreach (var f in files)
            {
                try { work.Add((Key(f), f.Bytes())); }
                catch { _shapes[Key(f)] = null; }   // Did not read, so there is nothing to analyse.
            }
            // Nothing readable, so no task starts.
            if (work.Count == 0) return;
            System.Threading.Tasks.Task.Run(() =>
            {
                foreach (var (key, bytes) in work)
                {
                    // Checked between files; an analysis already under way runs to its end.
                    if (token.IsCancellationRequested) return;
                    PdfShape? shape;
                    try { shape = PdfShape.Of(bytes); }
                    catch { shape = null; }
                    // Each result is stored and, when no job runs, the page rebuilt to show it;
                    // results of a cancelled batch are dropped.
                    _page.Dispatcher.BeginInvoke(() => { if (token.IsCancellationRequested) return; _shapes[key] = shape; if (!_busy) Render(); });
                }
            }, token);
        }

        // ------------------------------------------------------------------ //

        private FrameworkElement SplitOptions()
        {
            // The four ways to split, two with an input of their own, and a line saying how many
            // files the current choice makes.
            var every = Ui.Input(_splitEvery.ToString());
            every.Width = 60;
            // Any text that is not a whole number, an empty box included, counts as 2.
            every.TextChanged += (_, _) => _splitEvery = int.TryParse(every.Text, out int e) ? e : 2;
            var spec = Ui.Input(_splitSpec);
            spec.Width = 180;
            // The inputs write their fields directly and refresh the preview line; no Render, so
            // focus stays in the box being typed in.
            spec.TextChanged += (_, _) => _splitSpec = spec.Text;

            var modes = new[]
            {
                (PdfOps.SplitMode.EveryPage, "One file per page", null),
                (PdfOps.SplitMode.EveryN, "One file every", (FrameworkElement?)Ui.HStack(6, every, Ui.Text("pages", 11))),
                (PdfOps.SplitMode.AtPages, "Start a new file at page", (FrameworkElement?)spec),
                (PdfOps.SplitMode.Extract, "Take out only these pages", null),
            };

            var preview = Ui.Text("", 11, false, "muted");
            preview.TextWrapping = TextWrapping.Wrap;

            var col = Ui.VStack(6);
            foreach (var (m, label, detail) in modes)
            {
                var m1 = m;
                var radio = new RadioButton { Content = label, GroupName = "split", IsChecked = _splitMode == m, FontSize = Ui.Fs(11.5), VerticalContentAlignment = VerticalAlignment.Center };
                // Choosing a mode only sets the field and refreshes the preview.
                radio.Checked += (_, _) => { _splitMode = m1; Preview(); };
                col.Children.Add(detail is null ? radio : Ui.HStack(10, radio, detail));
            }
            col.Children.Add(Ui.Text("Page numbers are written like 3-7,12.", 10.5, false, "muted"));
            col.Children.Add(preview);

            void Preview()
            {
                // The file count comes from PdfOps.Groups and only shows for exactly one readable
                // file.
                int pages = _files.Count == 1 ? Counted(_files[0]) : 0;
                preview.Text = pages > 0
                    ? $"That makes {PdfOps.Groups(_splitMode, _splitEvery, _splitSpec, pages).Count} file(s) " +
                      $"out of {pages} page(s)."
                    : "";
            }
            spec.TextChanged += (_, _) => Preview();
            every.TextChanged += (_, _) => Preview();
            Preview();
            return Ui.Card(col);
        }

        private FrameworkElement ImageOptions()
        {
            // What to draw and in what format — between them the size of what
            // comes out — and which pages. A page count is only knowable once
            // the file is loaded, so it says nothing until then.
            var dpi = Ui.Combo(new[] { "96 DPI — for the screen", "150 DPI — for reading", "300 DPI — for printing" },
                _imageDpi switch { 96 => "96 DPI — for the screen", 300 => "300 DPI — for printing", _ => "150 DPI — for reading" });
            dpi.Width = 240;
            // List positions map to 96, 150 and 300; any other index is taken as 150.
            dpi.SelectionChanged += (_, _) => _imageDpi = dpi.SelectedIndex switch { 0 => 96, 2 => 300, _ => 150 };

            var format = Ui.Combo(new[] { "JPEG — smaller", "PNG — exact" }, _imageFormat == PdfRaster.As.Png ? "PNG — exact" : "JPEG — smaller");
            format.Width = 180;
            // Position 1 is PNG; anything else is JPEG.
            format.SelectionChanged += (_, _) => _imageFormat = format.SelectedIndex == 1 ? PdfRaster.As.Png : PdfRaster.As.Jpeg;

            var pages = Ui.Input(_splitSpec);
            pages.Width = 180;
            // The page list is kept in _splitSpec, the field Split uses too.
            pages.TextChanged += (_, _) => _splitSpec = pages.Text;

            var size = Ui.Text("", 11, false, "muted");
            size.TextWrapping = TextWrapping.Wrap;
            // The size estimate only shows for exactly one readable file.
            int count = _files.Count == 1 ? Counted(_files[0]) : 0;
            if (count > 0)
            {
                // Reckoned at about 0.35 MB a page at 96 DPI, growing with the
                // square of the resolution.
                double perPage = _imageDpi * _imageDpi / (96.0 * 96.0) * 0.35;
                size.Text = $"{count} page(s) → roughly {Size((long)(count * perPage * 1024 * 1024))} of images.";
            }

            var col = Ui.VStack(8,
                Ui.Text("Resolution", 11, true), dpi,
                Ui.Text("Format", 11, true), format,
                Ui.Text("Which pages (blank means all)", 11, true), pages,
                size);
            return Ui.Card(col);
        }

        private FrameworkElement FitOptions()
        {
            // The choice is stored as soon as a button is checked, with no rebuild.
            var fit = new RadioButton { Content = "Fit each image onto an A4 page", GroupName = "fit", IsChecked = _fit == PdfOps.PageFit.A4, FontSize = Ui.Fs(11.5) };
            var own = new RadioButton { Content = "Make each page the size of its image", GroupName = "fit", IsChecked = _fit == PdfOps.PageFit.Image, FontSize = Ui.Fs(11.5) };
            fit.Checked += (_, _) => _fit = PdfOps.PageFit.A4;
            own.Checked += (_, _) => _fit = PdfOps.PageFit.Image;
            var col = Ui.VStack(6, fit, own, Ui.Text("A page is turned landscape where the image is wider than it is tall.", 10.5, false, "muted"));
            return Ui.Card(col);
        }

        private FrameworkElement RotateOptions()
        {
            // Every page of the single PDF with its own turn buttons and the angle it will end at;
            // turns are kept in _turns and only applied to the bytes when the job runs.
            var col = Ui.VStack(10);
            if (_files.Count != 1)
            {
                col.Children.Add(Ui.Text("Choose one PDF to see its pages.", 11, false, "muted"));
                return Ui.Card(col);
            }
            // A file that will not count gives 0 and stops here.
            int pages = Counted(_files[0]);
            if (pages <= 0)
            {
                col.Children.Add(Ui.Text("That file could not be read as a PDF.", 11, false, "danger"));
                return Ui.Card(col);
            }

            // Sweeping turns every page further, on top of anything turned by hand.
            var sweep = Ui.HStack(8,
                Ui.Button("ALL LEFT ↺", () => TurnAll(pages, -1), "GhostButton"),
                Ui.Button("ALL RIGHT ↻", () => TurnAll(pages, 1), "GhostButton"),
                Ui.Button("ALL 180°", () => TurnAll(pages, 2), "GhostButton"),
                Ui.Button("RESET", () => { _turns.Clear(); Render(); }, "GhostButton"));
            foreach (var b in sweep.Children.OfType<Button>()) b.FontSize = 10.5;
            col.Children.Add(sweep);

            // How each page already sits, so the angle shown is where it will end up.
            var boxes = PdfOps.Rotations(_files[0].Bytes(), null);
            // Pictures for the first ThumbCap pages only.
            int drawn = Math.Min(pages, ThumbCap);
            var grid = Ui.Wrap(122);
            grid.ItemHeight = Ui.Fs(170);
            // Frames waiting for a picture are gathered afresh on each build, since the last
            // build's frames have been thrown away.
            _pending.Clear();
            for (int p = 1; p <= pages; p++)
            {
                int page = p;
                // change is this page's quarter turns asked for, positive to the right; resting is
                // the angle PdfOps.Rotations gives for the page as it sits now.
                int change = _turns.GetValueOrDefault(page);
                int resting = boxes.GetValueOrDefault(page);
                // The double modulo keeps the angle in 0–359 for negative turns too: a page
                // resting at 90° turned left three times is 90 − 270 = −180, shown as 180.
                int turned = ((resting + change * 90) % 360 + 360) % 360;

                var frame = new Border { Width = 84, Height = 106, BorderThickness = new Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, SnapsToDevicePixels = true };
                frame.SetResourceReference(Border.BorderBrushProperty, "C.border");
                frame.SetResourceReference(Border.BackgroundProperty, "C.panel");
                // A cached picture is used at once, turned by the quarter turns asked; a page
                // still being drawn waits in _pending.
                if (page <= drawn && _thumbs.TryGetValue(page, out var shot)) frame.Child = Sheet(shot, change);
                else if (page <= drawn) _pending[page] = frame;

                // The caption adds the final angle when it is not 0, and is bold accent when this
                // page has been turned by hand.
                var mark = Ui.Text($"{page}" + (turned == 0 ? "" : $"  ·  {turned}°"), 10.5, change != 0, change != 0 ? "accent" : "muted");
                mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                var left = Ui.Button("↺", () => Turn(page, -1), "GhostButton");
                var right = Ui.Button("↻", () => Turn(page, 1), "GhostButton");
                foreach (var b in new[] { left, right }) { b.FontSize = 10; b.Padding = new Thickness(7, 1, 7, 1); }
                var turns = Ui.HStack(4, left, right);
                turns.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

                var face = Ui.VStack(3, frame, mark, turns);
                var cell = new Border { Padding = new Thickness(4, 6, 4, 6), BorderThickness = new Thickness(0, 0, 0, 2), Child = face };
                cell.SetResourceReference(Border.BorderBrushProperty, change != 0 ? "C.accent" : "C.bg");
                grid.Children.Add(Ui.Tile(cell, 122));
            }
            col.Children.Add(grid);
            if (pages > drawn)
                col.Children.Add(Ui.Text($"Pages {drawn + 1}–{pages} are turned by the buttons above; only the first {drawn} are drawn.", 10.5, false, "muted"));

            // Thumbnails load off the UI thread and fill in as they arrive; a
            // turn is drawn as a rotation of the picture already there.
            StartThumbs(_files[0], drawn);
            return Ui.Card(col);
        }

        /// <summary>
        /// A sheet of page thumbnails, clickable — shared by Insert, Remove and
        /// Extract.
        /// </summary>
        /// <param name="lit">Which pages to mark as chosen.</param>
        /// <param name="caption">What to label each page with.</param>
        /// <param name="click">Called with the page number; the tool decides what that does to its own selection.</param>
        private FrameworkElement PageGrid(Item file, int pages, Func<int, bool> lit, Func<int, string> caption, Action<int> click, bool gaps = false)
        {
            // Draws pages 1 to pages with captions and click actions the caller supplies; pictures
            // for the first ThumbCap come from the cache or are drawn by StartThumbs.
            int drawn = Math.Min(pages, ThumbCap);
            var grid = Ui.Wrap(122);
            // A page and its caption, on two lines: the default height sits the
            // thumbnails of successive rows on top of each other.
            grid.ItemHeight = Ui.Fs(152);
            // The same pending rule as in RotateOptions.
            _pending.Clear();
            for (int p = 1; p <= pages; p++)
            {
                int page = p;
                bool on = lit(page);
                var frame = new Border { Width = 84, Height = 106, BorderThickness = new Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, SnapsToDevicePixels = true };
                frame.SetResourceReference(Border.BorderBrushProperty, "C.border");
                frame.SetResourceReference(Border.BackgroundProperty, "C.panel");
                if (page <= drawn && _thumbs.TryGetValue(page, out var shot)) frame.Child = Sheet(shot, 0);
                else if (page <= drawn) _pending[page] = frame;

                var mark = Ui.Text(caption(page), 10.5, on, on ? "accent" : "muted");
                mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                var face = Ui.VStack(3, frame, mark);

                var body = new Border
                {
                    Padding = new Thickness(4, 6, 4, 6),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                    // Where it is to go: a gap between pages, not a thing in the page.
                    Child = gaps ? Ui.HStack(0, Gap(page, on, click), face) : face,
                };
                // In gap mode the page itself is not what is chosen, so the cell is not
                // highlighted; the gap shows the choice.
                body.SetResourceReference(Border.BorderBrushProperty, (on && !gaps) ? "C.accent" : "C.bg");
                if (on && !gaps) body.SetResourceReference(Border.BackgroundProperty, "C.highlight");
                // A click goes to the caller's action and the page is then rebuilt, unless a job
                // is running.
                body.MouseLeftButtonUp += (_, _) => { if (!_busy) { click(page); Render(); } };
                grid.Children.Add(Ui.Tile(body, 122));
            }
            if (gaps)
            {
                // There is always a gap after the last page — the only way to put
                // the pages on the end.
                var end = Ui.Text("after the\nlast page", 10, false, lit(pages + 1) ? "accent" : "muted");
                end.TextWrapping = TextWrapping.Wrap;
                end.VerticalAlignment = VerticalAlignment.Center;
                var ending = new Border
                {
                    Padding = new Thickness(4, 6, 4, 6),
                    BorderThickness = new Thickness(0, 0, 0, 2),
                    Cursor = Cursors.Hand,
                    Child = Ui.HStack(6, Gap(pages + 1, lit(pages + 1), click), end),
                };
                ending.SetResourceReference(Border.BorderBrushProperty, "C.bg");
                // The end tile sends pages + 1, which InsertOptions reads as after the last page.
                ending.MouseLeftButtonUp += (_, _) => { if (!_busy) { click(pages + 1); Render(); } };
                grid.Children.Add(Ui.Tile(ending, 122));
            }
            // Starts drawing whatever this grid left pending.
            StartThumbs(file, drawn);

            var col = Ui.VStack(6, grid);
            if (pages > drawn)
                col.Children.Add(Ui.Text($"Pages {drawn + 1}–{pages} are still on the list and still take a click; only " +
                    $"the first {drawn} are drawn.", 10.5, false, "muted"));
            return col;
        }

        /// <summary>Where the pages would go — clicking it puts them there.</summary>
        private UIElement Gap(int before, bool chosen, Action<int> click)
        {
            // An 18-wide strip showing "+", or "▾" with a thick accent edge and highlight when it
            // is the chosen slot.
            var mark = Ui.Text(chosen ? "▾" : "+", chosen ? 12 : 11, true, chosen ? "accent" : "muted");
            mark.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            mark.VerticalAlignment = VerticalAlignment.Center;
            var slot = new Border
            {
                Child = mark,
                Width = 18, MinHeight = 106,
                BorderThickness = new Thickness(0, 0, chosen ? 3 : 1, 0),
                Cursor = Cursors.Hand,
                ToolTip = Ui.Tip(chosen ? "The pages go in here" : "Put the pages in here"),
            };
            slot.SetResourceReference(Border.BorderBrushProperty, chosen ? "C.accent" : "C.border");
            if (chosen) slot.SetResourceReference(Border.BackgroundProperty, "C.highlight");
            slot.MouseLeftButtonUp += (_, e) =>
            {
                if (_busy) return;
                // Marked handled so the page cell the gap sits in does not also act on the same
                // click.
                e.Handled = true;
                click(before);
                // With nothing yet to put in, choosing the place asks for the pages straight away.
                if (Coming() == 0) AddFiles(TakePath, false);
                else Render();
            };
            return slot;
        }

        /// <summary>Removing and extracting both come down to ticking pages.</summary>
        private FrameworkElement TickOptions(bool keeping)
        {
            // Shared by Remove and Extract: pages of the one PDF are ticked by click, shortcut or
            // typed range; keeping says whether the ticked pages are what comes out or what is
            // taken away.
            var col = Ui.VStack(10);
            if (_files.Count != 1)
            {
                col.Children.Add(Ui.Text("Choose one PDF to see its pages.", 11, false, "muted"));
                return Ui.Card(col);
            }
            int pages = Counted(_files[0]);
            if (pages <= 0)
            {
                col.Children.Add(Ui.Text("That file could not be read as a PDF.", 11, false, "danger"));
                return Ui.Card(col);
            }

            // ALL ticks every page, NONE clears, INVERT swaps; with 2 and 4 of 5 ticked, INVERT
            // leaves 1, 3 and 5.
            var shortcuts = Ui.HStack(8,
                Ui.Button("ALL", () => { for (int i = 1; i <= pages; i++) _ticked.Add(i); Render(); }, "GhostButton"),
                Ui.Button("NONE", () => { _ticked.Clear(); Render(); }, "GhostButton"),
                Ui.Button("INVERT", () => { var rest = Enumerable.Range(1, pages).Where(p => !_ticked.Contains(p)).ToList(); _ticked.Clear(); foreach (var p in rest) _ticked.Add(p); Render(); }, "GhostButton"),
                RangeBox(pages));
            foreach (var b in shortcuts.Children.OfType<Button>()) { b.FontSize = 10.5; b.IsEnabled = !_busy; }
            col.Children.Add(shortcuts);

            // Only ticks within the document's pages are counted.
            int picked = _ticked.Count(p => p >= 1 && p <= pages);
            // For Remove, ticking every page turns this line to the danger colour with its
            // warning.
            var words = Ui.Text(
                keeping
                    ? picked == 0
                        ? "Click the pages you want. They come out as one new PDF; this file is not changed."
                        : $"{picked} page(s) come out as a new PDF of {picked} page(s). {_files[0].Name} is left alone."
                    : picked == 0
                        ? "Click a page to take it out. Nothing is ticked yet."
                        : (pages - picked) == 0 ? "That is every page. At least one has to stay."
                        : $"{picked} page(s) out, {pages - picked} left.",
                11.5, picked > 0, !keeping && pages - picked == 0 ? "danger" : picked == 0 ? "muted" : "accent");
            words.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(words);

            // A click removes the page when it is ticked and adds it otherwise.
            col.Children.Add(PageGrid(_files[0], pages, p => _ticked.Contains(p),
                p => !_ticked.Contains(p) ? p.ToString() : keeping ? $"{p}  ·  out" : $"{p}  ·  gone",
                p => { if (!_ticked.Remove(p)) _ticked.Add(p); }));
            return Ui.Card(col);
        }

        private FrameworkElement RangeBox(int pages)
        {
            // Enter with text in the box replaces the ticks with the pages PdfOps.Range gives for
            // that text and this page count.
            var box = Ui.Input(_tickSpec);
            box.Width = 96;
            box.FontSize = 10.5;
            box.IsEnabled = !_busy;
            box.ToolTip = Ui.Tip("Type pages instead — \"3-7,12\" — and press Enter.");
            box.KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Enter || box.Text.Trim().Length == 0) return;
                // Kept so the box still shows the range after Render rebuilds it.
                _tickSpec = box.Text;
                _ticked.Clear();
                foreach (int p in PdfOps.Range(box.Text, pages)) _ticked.Add(p);
                Render();
            };
            var line = Ui.HStack(6, Ui.Text("or type", 10.5, false, "muted"), box);
            line.VerticalAlignment = VerticalAlignment.Center;
            return line;
        }

        // ------------------------------------------------------------------ //
        //  Page thumbnails
        //
        //  The previews are the reason rotating, splitting and removing have
        //  an interface rather than a row of numbers to type — you cannot tell
        //  a page is upside down, or that a clause sits on the last page of
        //  one section, by reading page numbers.
        // ------------------------------------------------------------------ //

        /// <summary>One page as it will come out — drawn, and turned by what this page has been asked for.</summary>
        /// <remarks>
        /// Turning is a <see cref="RotateTransform" /> on the finished picture,
        /// not a redraw, so a click does not call the renderer at all.
        /// </remarks>
        private static UIElement Sheet(System.Windows.Media.Imaging.BitmapSource shot, int turn) => new System.Windows.Controls.Image
        {
            Source = shot,
            Stretch = Stretch.Uniform,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform((turn * 90 % 360 + 360) % 360),
        };

        /// <summary>
        /// Renders pages 1 to pages of one item off the dispatcher and fills the frames waiting in
        /// _pending as each arrives. Pictures stay in _thumbs, so later rebuilds reuse them rather
        /// than render again.
        /// </summary>
        private void StartThumbs(Item item, int pages)
        {
            // Nothing waiting means every drawn page is already cached, so no task starts.
            if (_pending.Count == 0) return;
            // Only one drawing task at a time; the newest grid takes over.
            _thumbing?.Cancel();
            _thumbing = new CancellationTokenSource();
            var token = _thumbing.Token;
            byte[] bytes;
            // A file that cannot be read leaves the frames blank.
            try { bytes = item.Bytes(); } catch { return; }
            Task.Run(() =>
            {
                for (int i = 1; i <= pages; i++)
                {
                    if (token.IsCancellationRequested) return;
                    // Pages already cached are not drawn again.
                    if (_thumbs.ContainsKey(i)) continue;
                    BitmapSource shot;
                    try
                    {
                        var png = PdfRaster.Render(bytes, i, 26, PdfRaster.As.Png, 85);
                        if (png is null) continue;
                        shot = BitmapFrame.Create(new MemoryStream(png), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        shot.Freeze();
                    }
                    catch { continue; }                       // A page that will not draw is left blank.
                    var page = i;
                    _page.Dispatcher.BeginInvoke(() =>
                    {
                        if (token.IsCancellationRequested) return;
                        _thumbs[page] = shot;
                        // The frame is filled only if still waiting. _turns is empty outside
                        // Rotate, since changing operation calls Forget, so other grids show pages
                        // upright.
                        if (_pending.Remove(page, out var frame))
                            frame.Child = Sheet(shot, _turns.GetValueOrDefault(page));
                    });
                }
            }, token);
        }

        /// <summary>Forgets every page preview and page choice — the files have gone.</summary>
        private void Forget()
        {
            // Cancelling first stops a task still drawing pages of the old file from posting into
            // the fresh cache, since each post checks the token.
            _thumbing?.Cancel();
            _thumbing = null;
            _thumbs.Clear();
            _pending.Clear();
            _turns.Clear();
            _ticked.Clear();
            _tickSpec = "";
            _insertAt = 1;
        }

        /// <summary>Quarter turns per page, as asked — applied on the way out, not drawn over the bytes.</summary>
        private readonly Dictionary<int, int> _turns = new Dictionary<int, int>();
        /// <summary>
        /// Pictures already drawn for the current document, by 1-based page number.
        /// </summary>
        private readonly Dictionary<int, System.Windows.Media.Imaging.BitmapSource> _thumbs = new Dictionary<int, System.Windows.Media.Imaging.BitmapSource>();
        /// <summary>
        /// Frames on screen still waiting for their page's picture, by page number.
        /// </summary>
        private readonly Dictionary<int, Border> _pending = new Dictionary<int, Border>();

        /// <summary>The thumbnails being drawn — cancelled when they are replaced or the files go.</summary>
        private CancellationTokenSource? _thumbing;

        /// <summary>
        /// The most pages any grid draws a picture for.
        /// </summary>
        private const int ThumbCap = 48;
        private const string Corner = "M5,2.5 H14.5 L19,7 V21.5 H5 Z  M14.5,2.5 V7 H19";

        /// <summary>
        /// Adds quarter turns to one page and rebuilds; left then right makes 0, and four rights
        /// make 4, and either way the entry goes.
        /// </summary>
        private void Turn(int page, int by)
        {
            _turns[page] = _turns.GetValueOrDefault(page) + by;
            if (_turns[page] % 4 == 0) _turns.Remove(page);   // back where it started
            Render();
        }

        /// <summary>
        /// Every page, drawn or not, gets the same extra turn on top of what it had.
        /// </summary>
        private void TurnAll(int pages, int by)
        {
            for (int p = 1; p <= pages; p++) Turn(p, by);
        }

        // ------------------------------------------------------------------ //

        private FrameworkElement RunBand()
        {
            // One button runs the job and, while it runs, cancels it by signalling the token Run
            // gave the worker.
            var run = Ui.Button(_busy ? "CANCEL" : Verb(), () => { if (_busy) _cancel?.Cancel(); else _ = Run(); }, _busy ? "GhostButton" : "PrimaryButton");
            run.FontSize = 11;
            // Left enabled while busy so it can cancel.
            run.IsEnabled = _busy || Ready();

            // While idle and not ready, the line says what is missing.
            var line = Ui.Text(_busy ? _progress : (Ready() ? "" : WhyNotReady()), 11, false, "muted");
            line.TextWrapping = TextWrapping.Wrap;
            line.VerticalAlignment = VerticalAlignment.Center;
            // The line and the bar are kept so Progress can update them without rebuilding the
            // page.
            _progressLine = line;

            var meter = new ProgressBar { Height = 4, Width = 190, Minimum = 0, Maximum = 1, Value = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0), BorderThickness = new Thickness(0), Visibility = _busy ? Visibility.Visible : Visibility.Collapsed };
            meter.SetResourceReference(Control.ForegroundProperty, "C.accent");
            meter.SetResourceReference(Control.BackgroundProperty, "C.highlight");
            _progressBar = meter;

            var dock = new DockPanel();
            DockPanel.SetDock(run, Dock.Left);
            run.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(meter, Dock.Left);
            dock.Children.Add(run); dock.Children.Add(meter); dock.Children.Add(line);
            return dock;
        }

        /// <summary>
        /// In size mode the button names the target, the MB figure turned into bytes and worded by
        /// Size.
        /// </summary>
        private string Verb()
            => _op.Key == "compress" && _aim == Aim.Size
                ? "GET UNDER " + Size((long)(_targetMb * 1024 * 1024)).ToUpperInvariant()
                : _op.Verb;

        /// <summary>
        /// Merge needs two files, Insert a document and at least one page to put in, Remove and
        /// Extract one file with a tick, and the rest one file.
        /// </summary>
        private bool Ready() => _op.Key switch
        {
            "merge" => _files.Count >= 2,
            "insert" => _files.Count >= 1 && Coming() > 0,
            "remove" or "extract" => _files.Count == 1 && _ticked.Count > 0,
            _ => _files.Count >= 1,
        };

        /// <summary>
        /// The matching hint for each case Ready turns down.
        /// </summary>
        private string WhyNotReady() => _op.Key switch
        {
            "merge" => "Choose at least two PDFs to merge.",
            "insert" => _files.Count == 0 ? "Choose the PDF the pages go into." : "Add the pages that go in, or ask for a blank one.",
            "remove" => _files.Count == 0 ? "Choose a PDF." : "Click the pages to take out.",
            "extract" => _files.Count == 0 ? "Choose a PDF." : "Click the pages you want out of it.",
            _ => "Choose " + (WantsImages ? "at least one image" : "a PDF") + ".",
        };

        private async System.Threading.Tasks.Task Run()
        {
            // Old results go before the run; the files stay.
            Clear(keepFiles: true);
            _busy = true;
            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            // Rebuilt so the button reads CANCEL and the inputs are disabled.
            Render();

            List<PdfOps.Input> inputs;
            // Every file's bytes are read here, on the dispatcher, before the work moves; a file
            // that will not read ends the run with a verdict and nothing else.
            try { inputs = _files.Select(f => new PdfOps.Input(f.Name, f.Bytes(), null, f.Pages)).ToList(); }
            catch (Exception ex)
            {
                _busy = false;
                _verdict = "One of the files could not be read: " + ex.Message;
                Render();
                return;
            }

            // Settings are copied into locals, and the turns and ticks into new collections, so
            // the worker uses the values as they were when the run began.
            var op = _op.Key; var squeeze = _squeeze; var flatten = _flattenText;
            long target = _aim == Aim.Size ? (long)(_targetMb * 1024 * 1024) : 0;
            var mode = _splitMode; var every = _splitEvery; var spec = _splitSpec;
            var dpi = _imageDpi; var format = _imageFormat; var fit = _fit;
            var turns = new Dictionary<int, int>(_turns); int keep = _insertAt; int blanks = _blanks;
            var ticked = new HashSet<int>(_ticked);

            try
            {
                // The token goes both to Task.Run and to Work, which checks it between files and
                // pages.
                await Task.Run(() => Work(op, inputs, squeeze, flatten, target, mode, every, spec, dpi, format, fit, turns, keep, blanks, ticked, token), token);
            }
            catch (OperationCanceledException) { Clear(keepFiles: true); _verdict = "Cancelled. Nothing was written."; }
            catch (Exception ex) { App.LogError(ex); Clear(keepFiles: true); _verdict = "That did not work: " + ex.Message; }
            finally
            {
                // However the job ended, busy goes off and the page rebuilds to show the outcome.
                _busy = false; _cancel = null; _progress = ""; Render();
            }
        }

        /// <summary>
        /// Runs one operation on the thread pool from the snapshot Run took, filling _out,
        /// _skipped, _notes, _lost, _sizes and _verdict, which Result shows once Run rebuilds the
        /// page.
        /// </summary>
        private void Work(string op, List<PdfOps.Input> inputs, Squeeze squeeze, bool flattenText, long target,
                          PdfOps.SplitMode mode, int every, string spec, double dpi, PdfRaster.As format, PdfOps.PageFit fit,
                          Dictionary<int, int> turns, int keep, int blanks, HashSet<int> ticked, CancellationToken token)
        {
            // The first input's name without its extension names the outputs, e.g. "accounts" from
            // "accounts.pdf".
            var name = Path.GetFileNameWithoutExtension(inputs[0].Name);
            switch (op)
            {
                case "merge":
                {
                    // E.g. three inputs starting with accounts.pdf give "accounts and 2 more.pdf".
                    var r = PdfOps.Merge(inputs, $"{name} and {inputs.Count - 1} more.pdf");
                    Keep(r);
                    // Files merged are the inputs less those skipped: 3 in with 1 skipped reads
                    // "from 2 file(s)".
                    _verdict = r.Files.Count == 0 ? "Nothing could be merged." : $"{r.Files[0].Pages} page(s) from {inputs.Count - r.Skipped.Count} file(s).";
                    break;
                }
                case "split":
                {
                    // Split works on the first input alone, with the mode, count and spec
                    // snapshot.
                    var r = PdfOps.Split(inputs[0], mode, every, spec, name);
                    Keep(r);
                    _verdict = r.Files.Count == 0 ? "Nothing to split." : $"{r.Files.Count} file(s), {r.Files.Sum(f => f.Pages)} page(s) in all.";
                    break;
                }
                case "insert":
                {
                    // Whatever the pages came from, they go in as pages — an
                    // image arrives as a one-page PDF, and blank sheets as a
                    // PDF of their own.
                    var joining = new List<PdfOps.Input>();
                    // The first input is the document; the rest go in in list order.
                    foreach (var f in inputs.Skip(1))
                    {
                        if (!IsImage(f.Name)) { joining.Add(f); continue; }
                        var made = PdfOps.ImagesToPdf(new[] { f }, PdfOps.PageFit.A4, f.Name + ".pdf");
                        // An image that could not be made into a page is listed as left out rather
                        // than stopping the insert.
                        if (made.Files.Count == 0) _skipped.AddRange(made.Skipped);
                        else joining.Add(new PdfOps.Input(f.Name, made.Files[0].Bytes, null, null));
                    }
                    // The blanks go in as one PDF after all the files.
                    if (blanks > 0) joining.Add(new PdfOps.Input($"{blanks} blank page(s)", PdfOps.Blank(blanks), null, null));
                    // keep is the slot, one past the last page meaning the end; the output is
                    // named after the document, e.g. "accounts (pages added).pdf".
                    var r = PdfOps.Insert(inputs[0], joining, keep, Stamped(inputs[0].Name, "pages added"));
                    Keep(r);
                    _verdict = r.Files.Count == 0 ? "Nothing could be inserted." : $"{r.Files[0].Pages} page(s) in all.";
                    break;
                }
                case "remove":
                {
                    var r = PdfOps.Remove(inputs[0], ticked, Stamped(inputs[0].Name, "pages removed"));
                    Keep(r);
                    // The verdict gives the ticks asked for and the pages the new file has left.
                    _verdict = r.Files.Count == 0 ? "Nothing was taken out." : $"{ticked.Count} page(s) out, {r.Files[0].Pages} left.";
                    break;
                }
                case "extract":
                {
                    var r = PdfOps.Extract(inputs[0], ticked, Stamped(inputs[0].Name, "extracted"));
                    Keep(r);
                    _verdict = r.Files.Count == 0 ? "Nothing could be taken out." : $"{r.Files[0].Pages} page(s) out of {name}.";
                    break;
                }
                case "rotate":
                {
                    var r = PdfOps.Rotate(inputs[0], turns, Stamped(inputs[0].Name, "rotated"));
                    Keep(r);
                    // turns only holds pages with a net turn, so this counts pages that actually
                    // change.
                    _verdict = turns.Count == 0 ? "No page was turned." : $"{turns.Count} page(s) turned.";
                    break;
                }
                case "compress":
                {
                    // Totals across all files, in bytes; missed counts files that still come out
                    // over the target.
                    long before = 0, after = 0; int done = 0; int missed = 0;
                    foreach (var input in inputs)
                    {
                        // Checked before each file.
                        token.ThrowIfCancellationRequested();
                        done++;
                        string what = inputs.Count == 1 ? input.Name : $"{done} of {inputs.Count} — {input.Name}";
                        PdfCompress.Report r;
                        // With a target, the compressor chooses the setting itself and calls back
                        // with each one it tries, which becomes the progress line; without one it
                        // runs the chosen setting.
                        if (target > 0)
                            r = PdfCompress.ToFit(input, target, PdfRaster.Recode, PdfRaster.RenderPage,
                                stop => Progress($"Compressing {what} — trying {PdfCompress.Name(stop)}…"), token);
                        else
                        {
                            Progress($"Compressing {what}…");
                            r = PdfCompress.Run(input, squeeze, PdfRaster.Recode, PdfRaster.RenderPage, flattenText, token);
                        }
                        before += r.Before;
                        _textLost |= r.TextLost;
                        // Stored under the result's name, which is how Result finds it.
                        if (r.Shape is not null) _shaped[r.Name] = r.Shape;
                        _sizes.Add((r.Name, r.Before, r.Bytes is null ? r.Before : r.After, r.Why));
                        // No bytes means nothing smaller was kept: the file's own size stands as
                        // its after size, nothing goes into _out, and it is a miss when it was
                        // over the target already.
                        if (r.Bytes is null) { after += r.Before; if (target > 0 && r.Before > target) missed++; continue; }
                        after += r.After;
                        if (target > 0 && r.After > target) missed++;
                        // Each kept result is named e.g. "accounts (compressed).pdf" and its pages
                        // counted.
                        _out.Add(new PdfOps.Output(Stamped(r.Name, "compressed"), r.Bytes, PdfOps.PageCount(r.Bytes)));
                    }
                    // E.g. a 10 MB target, three files, one still over: "2 of 3 under 10 MB — …".
                    // Without a target, 40 MB in and 10 MB out reads "75% smaller"; Math.Max keeps
                    // the division off zero.
                    _verdict = target > 0
                        ? missed == 0
                            ? $"All {inputs.Count} under {Size(target)} — {Size(before)} → {Size(after)}."
                            : missed < inputs.Count
                                ? $"{inputs.Count - missed} of {inputs.Count} under {Size(target)} — {Size(before)} → {Size(after)}."
                                : $"Could not get under {Size(target)}. This is as small as it goes — {Size(before)} → {Size(after)}."
                        : _out.Count == 0
                            ? "Nothing was saved on any of these files."
                            : $"{(1 - (double)after / Math.Max(1, before)):P0} smaller — {Size(before)} → {Size(after)}.";
                    // A lost text layer is listed among what the result did not carry across.
                    if (_textLost) _lost.Add("the text — every page is now a picture, and nothing in the result can be selected, searched or converted");
                    break;
                }
                case "topng":
                {
                    var bytes = inputs[0].Bytes;
                    int count = PdfOps.PageCount(bytes);
                    // The pages the typed spec gives within the page count; the options label says
                    // a blank spec means all.
                    var pages = PdfOps.Range(spec, count);
                    var extension = format == PdfRaster.As.Png ? "png" : "jpg";
                    int done = 0;
                    foreach (var page in pages)
                    {
                        token.ThrowIfCancellationRequested();
                        // done goes up after it is passed, so the bar shows the pages finished
                        // before this one.
                        Progress($"Page {page} of {count}…", done++, pages.Count);
                        var png = PdfRaster.Render(bytes, page, dpi, format, 85);
                        if (png is null) { _skipped.Add(($"page {page}", "the page could not be rendered")); continue; }
                        // Named by page, e.g. "accounts-p3.jpg".
                        _out.Add(new PdfOps.Output($"{name}-p{page}.{extension}", png, 1));
                    }
                    _verdict = $"{_out.Count} image(s) at {dpi:0} DPI.";
                    break;
                }
                case "frompng":
                {
                    var r = PdfOps.ImagesToPdf(inputs, fit, name + ".pdf");
                    Keep(r);
                    _verdict = r.Files.Count == 0 ? "None of those files could be read as an image." : $"{r.Files[0].Pages} page(s) from {inputs.Count - r.Skipped.Count} image(s).";
                    break;
                }
                case "toword":
                case "toexcel":
                case "toppt":
                {
                    // The text is read off the pages first — with OCR where this
                    // machine has a language for it — and then laid out in the
                    // format asked for.
                    Progress("Reading the text off the page…");
                    // The text is read page by page, with the OCR reader passed in only when this
                    // machine has one available.
                    var pdf = inputs[0].Bytes;
                    var pages = PdfRead.Read(pdf, null,
                        JalriVex.App.Services.PageOcr.Available ? JalriVex.App.Services.PageOcr.Read : null);
                    token.ThrowIfCancellationRequested();
                    // One of three converters by key; anything not Word or Excel falls to
                    // PowerPoint, which also renders the pages.
                    var done = op switch
                    {
                        "toword" => PdfToOffice.ToWord(pages, name + ".docx"),
                        "toexcel" => PdfToOffice.ToExcel(pages, name + ".xlsx"),
                        _ => PdfToOffice.ToPowerPoint(pdf, pages, PdfRaster.RenderPage, name + ".pptx", 150, token),
                    };

                    var result = done;
                    // A null result means the PDF had no pages; nothing is added.
                    if (result is null) { _verdict = "That PDF has no pages."; break; }
                    _out.Add(new PdfOps.Output(result.Name, result.Bytes, pages.Count));
                    _notes.AddRange(result.Notes);
                    _lost.AddRange(result.Lost);

                    // A page with no text found in it at all, and no OCR
                    // language installed to recognise any — say so rather than
                    // handing back a file that simply has nothing on that page
                    // and no explanation of why.
                    if (!JalriVex.App.Services.PageOcr.Available && pages.Any(p => p.Unreadable))
                        _notes.Add("This machine has no OCR language installed, so a page with no text layer could not be read at all.");

                    _verdict = $"{pages.Count} page(s) converted.";
                    break;
                }
            }
        }

        /// <summary>
        /// Appends one result's files, skipped entries and notes to the lists Result shows.
        /// </summary>
        private void Keep(PdfOps.Result r)
        {
            _out.AddRange(r.Files);
            _skipped.AddRange(r.Skipped);
            _notes.AddRange(r.Notes);
        }

        /// <summary>
        /// Progress is set from the worker, which cannot touch a control — so
        /// the line and the bar are updated on the dispatcher. With a total it
        /// shows how far along the bar is; without one the bar just runs.
        /// </summary>
        private void Progress(string line, int done = 0, int total = 0)
        {
            // Called from the worker. The text is stored at once so a RunBand rebuilt mid-job
            // starts from it; the controls are captured now and touched only on the dispatcher.
            _progress = line;
            var text = _progressLine;
            var meter = _progressBar;
            _page.Dispatcher.BeginInvoke(() =>
            {
                // An update arriving after the job ended is dropped.
                if (!_busy) return;
                if (text is not null) text.Text = line;
                if (meter is null) return;
                // With no total the bar runs indeterminate; with one it shows done out of total,
                // never past the end.
                if (total <= 0) { meter.IsIndeterminate = true; return; }
                meter.IsIndeterminate = false;
                meter.Maximum = total;
                meter.Value = Math.Min(done, total);
            });
        }

        /// <summary>
        /// Empties every result list and the verdict, making new lists rather than emptying the old
        /// ones; with keepFiles false the taken files go as well.
        /// </summary>
        private void Clear(bool keepFiles)
        {
            _out = new List<PdfOps.Output>();
            _skipped = new List<(string, string)>();
            _notes = new List<string>();
            _lost = new List<string>();
            _sizes = new List<(string, long, long, string)>();
            // Analyses that came with results go too; the analyses of input files in _shapes stay.
            _shaped.Clear();
            _verdict = "";
            _textLost = false;
            if (!keepFiles) _files.Clear();
        }

        // ------------------------------------------------------------------ //

        private FrameworkElement Result()
        {
            // The verdict first, larger when compression sizes follow; then a row per compressed
            // file, or for other operations a list of outputs; then notes, what was left out, what
            // was lost, and the save and file buttons when there is output.
            var col = Ui.VStack(10);
            if (_verdict.Length > 0) col.Children.Add(Ui.Text(_verdict, _sizes.Count > 0 ? 18 : 13, true, "accent"));

            // At most 40 rows, then a count of the rest.
            foreach (var (name, before, after, why) in _sizes.Take(40))
            {
                var bar = new DockPanel();
                // "unchanged" when there is no before size or the file did not shrink; otherwise
                // e.g. 8 MB → 2 MB reads "75% smaller".
                var figure = Ui.Text(before <= 0 || after >= before ? Size(before) + " — unchanged" : $"{Size(before)} → {Size(after)}   {1 - (double)after / before:P0} smaller", 11, true);
                figure.FontFamily = Ui.Mono;
                DockPanel.SetDock(figure, Dock.Right);
                figure.Margin = new Thickness(12, 0, 0, 0);
                bar.Children.Add(figure);
                var label = Ui.Text(name, 11.5);
                label.TextTrimming = TextTrimming.CharacterEllipsis;
                bar.Children.Add(label);

                // What came out as a fraction of what went in.
                double kept = before <= 0 ? 1 : Math.Clamp((double)after / before, 0.02, 1);
                // The fraction is clamped to 2%–100% so even a large saving leaves a sliver of
                // accent; 3 MB out of 10 MB fills 0.3 of the gauge.
                var gauge = new Grid { Height = Ui.Fs(7), Margin = new Thickness(0, 4, 0, 0) };
                gauge.ColumnDefinitions.Add(new() { Width = new GridLength(kept, GridUnitType.Star) });
                gauge.ColumnDefinitions.Add(new() { Width = new GridLength(1 - kept, GridUnitType.Star) });
                var left = new Border(); left.SetResourceReference(Border.BackgroundProperty, "C.accent");
                var right = new Border(); right.SetResourceReference(Border.BackgroundProperty, "C.border");
                Grid.SetColumn(right, 1);
                gauge.Children.Add(left); gauge.Children.Add(right);
                var explain = Ui.Text(why, 10.5, false, "muted");
                explain.TextWrapping = TextWrapping.Wrap;
                explain.Margin = new Thickness(0, 3, 0, 0);
                var shown = Ui.VStack(0, bar, gauge, explain);
                // A file's breakdown shows only when the compressor gave one for that name and it
                // has a sentence to say.
                if (_shaped.GetValueOrDefault(name) is { } shape && shape.Sentence().Length > 0)
                {
                    var parts = MakeupBar(shape);
                    parts.Margin = new Thickness(0, 6, 0, 0);
                    parts.ToolTip = Ui.Tip(shape.Sentence());
                    shown.Children.Add(parts);
                    var made = Ui.Text(shape.Sentence(), 10.5, false, "muted");
                    made.TextWrapping = TextWrapping.Wrap;
                    made.Margin = new Thickness(0, 3, 0, 0);
                    shown.Children.Add(made);
                }
                col.Children.Add(new Border { Padding = new Thickness(0, 4, 0, 6), Child = shown });
            }
            if (_sizes.Count > 40) col.Children.Add(Ui.Text($"…and {_sizes.Count - 40} more", 11, false, "muted"));

            // The plain list of outputs is for operations other than compression, whose size rows
            // already name each file.
            if (_out.Count > 0 && _sizes.Count == 0)
            {
                var list = Ui.VStack(2);
                foreach (var f in _out.Take(40))
                {
                    var facts = Ui.Text(f.Name + "   " + Size(f.Bytes.Length), 11);
                    facts.FontFamily = Ui.Mono;
                    list.Children.Add(facts);
                }
                if (_out.Count > 40) list.Children.Add(Ui.Text($"…and {_out.Count - 40} more", 11, false, "muted"));
                col.Children.Add(list);
            }

            foreach (var note in _notes)
            {
                var n = Ui.Text(note, 11, false, "muted");
                n.TextWrapping = TextWrapping.Wrap;
                col.Children.Add(n);
            }

            if (_skipped.Count > 0)
            {
                var skipped = Ui.VStack(2, Ui.Text("Left out", 11, true, "danger"));
                foreach (var (who, why) in _skipped)
                    skipped.Children.Add(Ui.Text(who + " — " + why, 11, false, "muted"));
                col.Children.Add(skipped);
            }

            if (_lost.Count > 0)
            {
                var lost = Ui.VStack(2, Ui.Text("What this did not carry across", 11, true));
                foreach (var item in _lost)
                {
                    var line = Ui.Text("· " + item, 11, false, "muted");
                    line.TextWrapping = TextWrapping.Wrap;
                    lost.Children.Add(line);
                }
                lost.Children.Add(Ui.Text("This is a reconstruction, not a copy of the document. Read it over before it goes anywhere.", 11, true));
                col.Children.Add(lost);
            }

            // No output, no buttons: only the account of what happened.
            if (_out.Count == 0) return Ui.Card(col);

            col.Children.Add(Foot());
            return Ui.Card(col);
        }

        private FrameworkElement Foot()
        {
            // Saving is always offered. Filing and replacing appear only inside an engagement, and
            // are disabled, with the reason as tooltip, when Writable is false.
            var row = Ui.HStack(8);
            row.Children.Add(Ui.Button(_out.Count == 1 ? "SAVE AS…" : "SAVE TO A FOLDER…", SaveToDisk, "PrimaryButton"));
            if (_host.InEngagement)
            {
                var keep = Ui.Button("KEEP IN THE FILE", FileIntoEngagement, "FlatButton");
                keep.IsEnabled = Writable;
                keep.ToolTip = Ui.Tip(Why());
                row.Children.Add(keep);

                // Compress, Rotate and Remove are about a file that IS in the
                // engagement, so they can put the result in its place — with
                // the original kept beside it.
                var original = CanReplace();
                // Replacing is offered only when CanReplace finds the attachment the single result
                // came from.
                if (original is not null)
                {
                    var replace = Ui.Button("REPLACE THE FILE ON THE ENGAGEMENT", () => Replace(original), "FlatButton");
                    replace.IsEnabled = Writable;
                    replace.ToolTip = Ui.Tip(Writable ? "Puts this in place of " + original.Filename + ". The original is kept beside it." : Why());
                    row.Children.Add(replace);
                }
            }
            foreach (var b in row.Children.OfType<Button>()) b.FontSize = 11;

            var note = Ui.Text(_host.InEngagement
                    ? "Keeping attaches the result to this engagement. Nothing has been written yet."
                    : "Nothing has been written yet. Open a client file and run this from the engagement to file the result into it.",
                11, false, "muted");
            note.TextWrapping = TextWrapping.Wrap;
            return Ui.VStack(8, Ui.Rule("border", 0, 0), row, note);
        }

        /// <summary>Saving to disk is always possible; filing into the engagement is not on an expired licence or a locked engagement.</summary>
        private bool Writable => _host.InEngagement && !App.ReadOnly && !(_host.Eng?.Locked ?? false);

        /// <summary>
        /// The tooltip gives the first reason that applies, the read-only licence before a locked
        /// engagement; when neither does it says what the button does.
        /// </summary>
        private string Why()
            => App.ReadOnly ? "The licence has expired — the file is open to read only"
             : (_host.Eng?.Locked ?? false) ? "This engagement is locked"
             : "Attach the result to this engagement";

        /// <summary>
        /// A single output goes through a Save As dialog filtered by its own extension, e.g. "PDF
        /// file (*.pdf)" for a .pdf name; several go into a chosen folder.
        /// </summary>
        private void SaveToDisk()
        {
            if (_out.Count == 1)
            {
                var file = _out[0];
                var ext = Path.GetExtension(file.Name).TrimStart('.');
                var dialog = new SaveFileDialog
                {
                    FileName = file.Name,
                    Filter = $"{ext.ToUpperInvariant()} file (*.{ext})|*.{ext}|All files (*.*)|*.*",
                };
                if (dialog.ShowDialog(Window.GetWindow(_page)) != true) return;
                File.WriteAllBytes(dialog.FileName, file.Bytes);
                Told("Saved as " + Path.GetFileName(dialog.FileName) + ".");
                return;
            }

            var folder = new OpenFolderDialog();
            if (folder.ShowDialog(Window.GetWindow(_page)) != true) return;
            // The names already in the folder are gathered so PdfOps.Unique can name each output
            // against them.
            var taken = PdfOps.Names(Directory.EnumerateFiles(folder.FolderName).Select(Path.GetFileName)!);
            foreach (var f in _out)
                File.WriteAllBytes(Path.Combine(folder.FolderName, PdfOps.Unique(f.Name, taken)), f.Bytes);
            Told($"{_out.Count} file(s) written into {folder.FolderName}.");
        }

        private void FileIntoEngagement()
        {
            // Does nothing when filing is not allowed, however it was reached.
            if (!Writable) return;
            var session = _host.Session;
            var eng = _host.Eng;
            // Names are made unique against this engagement's attachments only.
            var taken = PdfOps.Names(session.Doc.Attachments.Where(a => a.EngId == eng.Id).Select(a => a.Filename));
            foreach (var f in _out)
            {
                // Under its own item key, so it is not mixed in with the working
                // papers and can be found again.
                session.Doc.Attachments.Add(new Attachment
                {
                    EngId = eng.Id,
                    Bucket = "pdf",
                    ItemKey = "pdf_workbench",
                    Filename = PdfOps.Unique(f.Name, taken),
                    Data = f.Bytes,
                });
            }
            // One audit entry for the whole batch, naming at most the first five files, with the
            // user's initials.
            AuditTrail.Append(session.Doc, eng.Id, "pdf.filed",
                _op.Name + ": " + _out.Count + " file(s) filed — " + string.Join(", ", _out.Take(5).Select(f => f.Name)), App.Prefs.Initials);
            // Marks the session as changed; nothing in this method writes it to disk.
            session.MarkDirty();
            Told($"{_out.Count} file(s) attached to {eng.Label}.");
        }

        /// <summary>
        /// What to put in place of, when there is one — the three operations
        /// that are genuinely about one file in the engagement: squeezing it,
        /// turning its pages, and taking pages out of it.
        /// </summary>
        private Attachment? CanReplace()
        {
            // Only Compress, Rotate and Remove, with exactly one file in and one out, and only
            // when that file came from an attachment; a file from disk gives null.
            if (_op.Key is not ("compress" or "rotate" or "remove") || _files.Count != 1 || _out.Count != 1) return null;
            return _files[0].Attached;
        }

        private void Replace(Attachment original)
        {
            // Puts the single output in place of the attachment it came from, after the user
            // confirms.
            if (!Writable) return;
            var session = _host.Session;
            var eng = _host.Eng;
            var result = _out[0];

            var window = Window.GetWindow(_page);
            // The question shows the size change, e.g. "8 MB → 2 MB".
            string question = $"Replace {original.Filename} on this engagement?\n\n{Size(original.Size)} → {Size(result.Bytes.Length)}\n\n";
            if (MessageBox.Show(window, question + "The file you started with is kept beside it, with \"(original)\" added to its name, so nothing is lost.",
                    "PDF Workbench", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The original's bytes are held before the original leaves the list.
            var saved = original.Data;
            // E.g. "accounts.pdf" is kept as "accounts (original).pdf", with the same engagement,
            // bucket and item key.
            var keptName = Path.GetFileNameWithoutExtension(original.Filename) + " (original)" + Path.GetExtension(original.Filename);
            session.Doc.Attachments.Add(new Attachment
            {
                EngId = original.EngId,
                Bucket = original.Bucket,
                ItemKey = original.ItemKey,
                Filename = keptName,
                Data = saved,
            });
            // The order is: add the kept copy, remove the original, add the result under the
            // original name. The Annexure value goes with the replacement, not with the kept copy.
            session.Doc.Attachments.Remove(original);
            session.Doc.Attachments.Add(new Attachment
            {
                EngId = original.EngId,
                Bucket = original.Bucket,
                ItemKey = original.ItemKey,
                Filename = original.Filename,
                Data = result.Bytes,
                Annexure = original.Annexure,
            });
            // The audit detail depends on the operation: the squeeze setting for Compress, the
            // tick count for Remove, and the number of turned pages otherwise.
            AuditTrail.Append(session.Doc, eng.Id, "pdf.replaced",
                $"{_op.Name} ({(_op.Key == "compress" ? $"{_squeeze}" : _op.Key == "remove" ? $"{_ticked.Count} page(s) taken out" : $"{_turns.Count} page(s) turned")}): " +
                $"{original.Filename} {Size(original.Size)} → {Size(result.Bytes.Length)}; " +
                $"the original was kept as \"{keptName}\"", App.Prefs.Initials);
            session.MarkDirty();
            // The replaced attachment is no longer what the tool is working on, so files and
            // results are both cleared.
            _files.Clear();
            Clear(keepFiles: false);
            Told(original.Filename + " replaced. The original is on file as \"" + keptName + "\".");
            Render();
        }

        /// <summary>
        /// An information box owned by the tool's window.
        /// </summary>
        private void Told(string what)
            => MessageBox.Show(Window.GetWindow(_page), what, "PDF Workbench", MessageBoxButton.OK, MessageBoxImage.Information);

        // ------------------------------------------------------------------ //

        /// <summary>
        /// A page count is worked out once and remembered, rather than the
        /// whole file being re-read on every keystroke.
        /// </summary>
        private static int Counted(Item item)
        {
            // -1 means not yet counted; a file that throws while being read or counted is recorded
            // as 0, so it is not tried again.
            if (item.PageCount < 0)
                try { item.PageCount = PdfOps.PageCount(item.Bytes()); }
                catch { item.PageCount = 0; }
            return item.PageCount;
        }

        /// <summary>
        /// E.g. ("accounts.pdf", "rotated") gives "accounts (rotated).pdf".
        /// </summary>
        private static string Stamped(string name, string what)
            => Path.GetFileNameWithoutExtension(name) + " (" + what + ")" + Path.GetExtension(name);

        /// <summary>
        /// Every size in the tool is worded by PdfCompress.Bytes.
        /// </summary>
        private static string Size(long bytes) => PdfCompress.Bytes(bytes);

        /// <summary>One file taken into the workbench, and what to do with it.</summary>
        private sealed class Item
        {
            /// <summary>
            /// Bytes is a function, not data: an item from disk re-reads the file on each call, and
            /// one from an attachment returns the attachment's data. Size is the length given at
            /// creation, used for display and for the compression targets.
            /// </summary>
            public Item(string name, Func<byte[]> bytes, long size)
            {
                Name = name; Bytes = bytes; Size = size;
                PageCount = -1;   // Not worked out - see Counted().
            }

            /// <summary>The file name it goes by.</summary>
            public string Name { get; }
            public Func<byte[]> Bytes { get; }
            public long Size { get; }

            /// <summary>Pages to take from it, in the order written — blank takes them all.</summary>
            public string Pages = "";

            /// <summary>
            /// The PDF's page count, worked out lazily and remembered, but -1
            /// until then: 0 is a real answer meaning the file was read and
            /// turned out not to be one, which is different from not having
            /// looked yet.
            /// </summary>
            public int PageCount;

            /// <summary>The engagement file this came from, or null for one taken off disk.</summary>
            public Attachment? Attached;
            /// <summary>
            /// The disk path for a file taken off disk and null for an attachment; TakePath uses it
            /// to spot a path already listed.
            /// </summary>
            public string? Path;
        }
    }
}
