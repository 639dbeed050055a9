using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JalriVex.App.Licensing;
using JalriVex.Core;

namespace JalriVex.App.Windows;

/// <summary>
/// Blocking Terms-of-Use dialog. Accepting records version + timestamp into settings.
///
/// The user cannot tick "I agree" until they've scrolled to the end. The detector is armed
/// only after the first layout pass, and the document is scrolled to the top before it.
/// </summary>
public sealed class TermsWindow : Window
{
    // A changed version invalidates earlier consent, so the business can require re-acceptance.
    public const string Version = "1.1";

    private readonly CheckBox _agree;
    private readonly Button _accept;
    private readonly TextBlock _hint;
    private bool _readToEnd;
    private bool _armed;

    public bool IsAccepted { get; private set; }

    public TermsWindow(bool review = false)
    {
        Title = Brand.Title("Terms of Use");
        Width = 780; Height = 700; MinWidth = 560; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "C.bg");

        var body = Render(LoadTerms());

        var scroll = Ui.Scroll(new Border { Padding = new Thickness(26, 20, 26, 20), Child = body });
        _hint = Ui.Text("Scroll to the end to continue.", "MutedText");

        _agree = new CheckBox { Content = "I have read and accept these Terms of Use.", IsEnabled = false, VerticalContentAlignment = VerticalAlignment.Center };
        _agree.SetResourceReference(Control.ForegroundProperty, "C.text");
        // This handler reads _accept, which is assigned below. It is safe because the box stays
        // disabled and cannot be ticked until CheckEnd runs.
        _agree.Checked += (_, _) => _accept.IsEnabled = true;
        _agree.Unchecked += (_, _) => _accept.IsEnabled = false;

        _accept = Ui.Button("ACCEPT", Accept, "PrimaryButton");
        _accept.IsEnabled = false;
        var cancel = Ui.Button("Decline and exit", Close, "FlatButton");

        // The document is put at the top first, and the gate is armed only once the
        // dispatcher runs after the layout pass.
        Loaded += (_, _) =>
        {
            scroll.ScrollToHome();
            // Loaded priority runs this after the layout pass. The second ScrollToHome undoes any
            // offset that layout applied after the first one.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                scroll.ScrollToHome();
                _armed = true;
                // Checked immediately so that a document short enough to fit unlocks without any
                // scrolling.
                CheckEnd(scroll);
                // Lets arrow keys / PageDown / Space scroll the document.
                scroll.Focusable = true;
                scroll.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        };

        scroll.ScrollChanged += (_, _) => CheckEnd(scroll);
        scroll.SizeChanged += (_, _) => CheckEnd(scroll);

        var actions = Ui.HStack(8, _accept, cancel);
        actions.HorizontalAlignment = HorizontalAlignment.Right;

        var footer = new DockPanel { Margin = new Thickness(26, 12, 26, 16), LastChildFill = false };
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(Ui.VStack(2, _agree, _hint));

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        var rule = Ui.Rule("border", 0, 0);
        DockPanel.SetDock(rule, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(rule);
        root.Children.Add(scroll);
        Content = root;

        if (review)
        {
            // Review mode only shows the text and the existing acceptance. The scroll gate still
            // runs but unlocks nothing visible.
            _agree.Visibility = Visibility.Collapsed;
            _accept.Visibility = Visibility.Collapsed;
            cancel.Content = "CLOSE";
            cancel.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
            _hint.Text = AcceptedLine();
        }
    }

    // "The user has seen the content" means they scrolled all the way to the bottom.
    // Requires a measured document.
    private void CheckEnd(ScrollViewer scroll)
    {
        // Before arming, the viewport is unmeasured and would look like a document that fits, so
        // nothing unlocks until the post-layout callback. Once _readToEnd is set it stays set, so
        // scrolling back up never re-disables the checkbox.
        if (!_armed || _readToEnd) return;
        if (scroll.ViewportHeight <= 0 || scroll.ExtentHeight <= 0)
            return;

        // No scrollable height means everything fits; otherwise the offset must have
        // reached the far edge.
        if (scroll.ScrollableHeight > 0 && scroll.VerticalOffset < scroll.ScrollableHeight - 2)
            return;

        _readToEnd = true;
        _agree.IsEnabled = true;
        _hint.Text = "You have reached the end.";
    }

    /// <summary>Footer line for the About dialog: accepted version + date, or not.</summary>
    public static string AcceptedLine()
    {
        if (App.Prefs.AcceptedTermsVersion.Length == 0) return "Not yet accepted.";
        // RoundtripKind keeps the "o" UTC stamp as UTC so ToLocalTime converts it once. If the
        // stamp is unparsable, the line just ends with a period.
        var when = DateTime.TryParse(App.Prefs.AcceptedTermsAtUtc, null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? $" on {d.ToLocalTime():d MMM yyyy, HH:mm}." : ".";
        return "Accepted version " + App.Prefs.AcceptedTermsVersion + when;
    }

    private void Accept()
    {
        App.Prefs.AcceptedTermsVersion = Version;
        // Bind acceptance to the active licence, so swapping licences afterwards
        // invalidates consent and forces a fresh read + accept.
        App.Prefs.AcceptedTermsKey = CurrentKey();
        App.Prefs.AcceptedTermsAtUtc = DateTime.UtcNow.ToString("o");
        // Saved before IsAccepted and Close, so a caller that sees IsAccepted can rely on the
        // prefs already being on disk.
        App.Prefs.Save();
        IsAccepted = true;
        Close();
    }

    /// <summary>
    /// With no licence payload the key is empty, so consent given without a licence matches only
    /// while there is still none.
    /// </summary>
    private static string CurrentKey() => LicenseService.Status.Payload?.Key ?? "";

    /// <summary>True when the current version isn't accepted, or when the licence has changed
    /// since consent was given (acceptance is per-licence, not standing).</summary>
    public static bool NeedsAcceptance()
        => App.Prefs.AcceptedTermsVersion != Version
        || App.Prefs.AcceptedTermsKey != CurrentKey();

    // Shown when the embedded terms resource is missing.
    private const string FallbackText =
        "# WelreRo — Terms of Use\n\n" +
        "The full text could not be loaded from this installation.\n\n" +
        "Please read the current Terms of Use at **justaudit.welrero.in** before continuing. " +
        "By accepting here you agree to be bound by them, including the clauses on data and passphrases, " +
        "professional responsibility, limitation of liability and refunds.\n";

    /// <summary>Reads the embedded TERMS.md; falls back to a minimal note if the
    /// resource is missing.</summary>
    private static string LoadTerms()
    {
        using var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("JalriVex.App.TERMS.md");
        // A missing resource yields FallbackText, so the dialog always has something to read and
        // to accept.
        if (s is null) return FallbackText;
        using var r = new System.IO.StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>Minimal markdown renderer for TERMS.md: # ## ### > - paragraphs, **bold**, hr. No external dependency.</summary>
    private static StackPanel Render(string markdown)
    {
        var panel = Ui.VStack(0);
        panel.MaxWidth = 720;

        static void Gap(Panel panel, double height)
            => panel.Children.Add(new Border { Height = height });

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            var trimmed = line.TrimStart();

            // Blank lines become fixed 7-unit gaps, so consecutive blanks stack up.
            if (trimmed.Length == 0) { Gap(panel, 7); continue; }
            // These are tested before bullets, so "***" becomes a rule, not a bullet.
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                panel.Children.Add(Ui.Rule("border", 10, 10));
                continue;
            }
            if (trimmed.StartsWith("### ")) panel.Children.Add(Head(trimmed[4..], 13.5, 12));
            else if (trimmed.StartsWith("## ")) panel.Children.Add(Head(trimmed[3..], 16, 18));
            else if (trimmed.StartsWith("# ")) panel.Children.Add(Head(trimmed[2..], 21, 4, "accent"));
            else if (trimmed.StartsWith("> "))
            {
                // Warning bar on the left, panel-coloured background.
                var q = Para(trimmed[2..], 12.5);
                q.FontWeight = FontWeights.SemiBold;
                var quote = new Border
                {
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(14, 11, 14, 11),
                    Margin = new Thickness(0, 6, 0, 6),
                    Child = q
                };
                quote.SetResourceReference(Border.BorderBrushProperty, "C.danger");
                quote.SetResourceReference(Border.BackgroundProperty, "C.panel");
                panel.Children.Add(quote);
            }
            else if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
            {
                var b = Para("•  " + trimmed[2..], 12.5);
                b.Margin = new Thickness(12, 1, 0, 1);
                panel.Children.Add(b);
            }
            else
            {
                // line is only end-trimmed, so this difference is the leading whitespace. Any
                // amount of it gives the same 16-unit indent.
                var indent = line.Length - trimmed.Length;
                var p = Para(trimmed, 12.5);
                p.Margin = new Thickness(indent > 0 ? 16 : 0, 1, 0, 1);
                panel.Children.Add(p);
            }
        }
        return panel;
    }

    // Heading paragraph: bold serif with a gap above.
    private static TextBlock Head(string text, double size, double topGap, string colorKey = "text")
    {
        var h = Para(text, size, colorKey);
        h.FontWeight = FontWeights.Bold;
        h.FontFamily = Ui.Serif;
        h.Margin = new Thickness(0, topGap, 0, 4);
        return h;
    }

    /// <summary>Paragraph with inline **bold** handled.</summary>
    private static TextBlock Para(string md, double size, string colorKey = "text")
    {
        var t = new TextBlock
        {
            FontSize = size, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.55,
        };
        t.SetResourceReference(Control.ForegroundProperty, "C." + colorKey);

        // Each "**" flips bold. An empty part only flips, with no run added. "x **y** z" splits
        // into "x ", "y", " z", which render as normal, bold, normal. "**y**" splits into "", "y",
        // "", which gives a single bold "y".
        var parts = md.Split("**");
        var bold = false;
        foreach (var part in parts)
        {
            if (part.Length == 0) { bold = !bold; continue; }
            // Stray single asterisks and backticks are dropped rather than rendered.
            t.Inlines.Add(new Run(part.Replace("`", "").Replace("*", "")) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
            bold = !bold;
        }
        return t;
    }
}
