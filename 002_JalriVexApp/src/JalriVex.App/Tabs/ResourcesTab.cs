/*
 * Builds the "Other Resources" tab as headed sections of link tiles. Each tile has a type badge
 * and a button that opens the item's URL through the operating system's default handler.
 * Catalog.IcaiGuidanceNotes is always added, and Catalog.OtherResources only when the engagement
 * profile is an FS audit.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;
using JalriVex.Core.Catalogs;

namespace JalriVex.App.Tabs;

/// <summary>Tab 11 — Other Resources (a convenience library of links out to).</summary>
public static class ResourcesTab
{
    public static FrameworkElement Build(Engagement eng)
    {
        var panel = new StackPanel();
        // ICAI guidance notes are shown for every engagement; the other resources
        // only apply to FS audits.
        void AddSections(System.Collections.Generic.IEnumerable<LinkSection> sections)
        {
            foreach (var section in sections)
            {
                FrameworkElement head = Ui.SectionHead(section.Section);
                head.Margin = new Thickness(0, 16, 0, 10);
                panel.Children.Add(head);
                var wrap = Ui.Wrap(470);
                foreach (var item in section.Items)
                {
                    // A null or empty Tag shows as "WEB". Only "PDF" gets the danger style; every
                    // other tag uses accent.
                    var badge = Ui.Stamp(string.IsNullOrEmpty(item.Tag) ? "WEB" : item.Tag,
                        item.Tag == "PDF" ? "danger" : "accent", 9.5);
                    badge.VerticalAlignment = VerticalAlignment.Top;
                    badge.Margin = new Thickness(0, 4, 8, 0);
                    Button btn = Ui.Button(item.Title, () => OpenUrl(item.Url), "GhostButton");
                    btn.HorizontalContentAlignment = HorizontalAlignment.Left;
                    btn.FontSize = 12;
                    btn.Padding = new Thickness(4, 3, 4, 3);
                    btn.SetResourceReference(Control.ForegroundProperty, "C.text");
                    // Replaces the plain-text content with a wrapping TextBlock, so long titles
                    // wrap inside the 470-wide tile instead of being cut off.
                    btn.Content = new TextBlock { Text = item.Title, TextWrapping = TextWrapping.Wrap };
                    var row = new DockPanel();
                    // The badge is docked left and added first, so the button, as the DockPanel's
                    // last child, fills the remaining width.
                    DockPanel.SetDock(badge, Dock.Left);
                    row.Children.Add(badge);
                    row.Children.Add(btn);
                    wrap.Children.Add(Ui.Tile(row, 470));
                }
                panel.Children.Add(wrap);
            }
        }
        AddSections(Catalog.IcaiGuidanceNotes);
        if (eng.Profile.IsFsAudit) AddSections(Catalog.OtherResources);
        return Ui.TabPage("Other Resources", body: panel);
    }

    /// <summary>
    /// UseShellExecute = true hands the URL to the shell. Without it, Process.Start would try to
    /// run the URL as an executable file.
    /// </summary>
    private static void OpenUrl(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
}
