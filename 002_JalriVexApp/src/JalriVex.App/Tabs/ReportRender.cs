using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.Core;
using JalriVex.Core.Reports;

namespace JalriVex.App.Tabs;

/// <summary>Renders a <see cref="Document"/> as an on-screen preview and as HTML for printing, so the same
/// text is what the firm sees on screen and what it sends.</summary>
public static class ReportRender
{
    private static string E(string s) => HtmlPrinter.Esc(s);

    public static FrameworkElement Preview(Document d)
    {
        var panel = new StackPanel { MaxWidth = 780 };
        var title = Ui.Text(d.Title, 13.5, true, "text");
        title.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        title.TextAlignment = System.Windows.TextAlignment.Center;   // centred, not left-hugging
        title.Margin = new Thickness(0, 0, 0, 12);
        panel.Children.Add(title);

        /* The statutory opening "This matter may be treated..." is normal body text, not a shouted heading. */
        foreach (Para p in d.Preamble)
            panel.Children.Add(Line(p, preamble: true));

        foreach (Block b in d.Blocks)
        {
            // A block with an empty heading adds only its paragraphs, with no heading spacing.
            if (b.Heading.Length > 0)
            {
                var h = Ui.Text(b.Heading, 12.5, true, "accent");
                h.TextWrapping = System.Windows.TextWrapping.Wrap;
                h.Margin = new Thickness(0, 16, 0, 6);
                panel.Children.Add(h);
            }
            foreach (Para p in b.Paras)
                panel.Children.Add(Line(p));
        }
        return panel;
    }

    /// <summary>Body paragraphs read as flowing text, indented by their level.</summary>
    private static TextBlock Line(Para p, bool preamble = false)
    {
        var t = Ui.Text(p.Text, 12.5, p.Bold, "text");
        t.TextWrapping = System.Windows.TextWrapping.Wrap;
        /* Ordinary paragraph text justifies to a straight right edge; the preamble and bold lines
         * stay left-aligned. */
        t.TextAlignment = (preamble || p.Bold)
            ? System.Windows.TextAlignment.Left : System.Windows.TextAlignment.Justify;
        // Indent is 22 units per level, so level 2 starts 44 in. The bottom margin of 9 separates
        // paragraphs.
        t.Margin = new Thickness(p.Level * 22, 0, 0, 9);
        t.LineHeight = 19;       // blank space between lines for easier reading and marking
        return t;
    }

    public static string Html(Document d, ClientDocument doc, Engagement eng, bool signature = true)
    {
        var sb = new StringBuilder();
        sb.Append($"<p style=\"text-align:center\"><b>{E(d.Title)}</b></p>");

        /* The statutory preamble is left-aligned ordinary text; headings are emitted as h2. */
        foreach (Para p in d.Preamble)
            sb.Append($"<p style=\"text-align:left\">{(p.Bold ? "<b>" : "")}{E(p.Text)}{(p.Bold ? "</b>" : "")}</p>");

        foreach (Block b in d.Blocks)
        {
            if (b.Heading.Length > 0) sb.Append($"<h2>{E(b.Heading)}</h2>");
            foreach (Para p in b.Paras) sb.Append(Paragraph(p));
        }

        if (signature) sb.Append(Signature(doc, eng));
        return sb.ToString();
    }

    /// <summary>A paragraph, indented when it is a sub-item; line breaks in the text are kept.</summary>
    private static string Paragraph(Para p)
    {
        // The class name stops at ind2, but the margin keeps growing: level 3 gets class ind2 and
        // a 72px margin.
        string style = p.Level > 0 ? $" class=\"ind{Math.Min(p.Level, 2)}\" style=\"margin-left:{p.Level * 24}px\"" : "";
        // Escape first and then add the breaks, so the inserted <br> tags are not escaped
        // themselves.
        string t = E(p.Text).Replace("\n", "<br>");
        return $"<p{style}>{(p.Bold ? "<b>" + t + "</b>" : t)}</p>";
    }

    /// <summary>A required report field is either written or visibly marked - never blank space that can be mistaken for an omission.</summary>
    private static string Required(string value) =>
        value.Trim().Length > 0 ? value.Trim() : "[NOT ENTERED]";

    /// <summary>The partner sign-off. Firm Registration and Membership numbers are printed as entered; a
    /// field the firm has not yet completed shows as unmistakable "[NOT ENTERED]" rather than a blank that
    /// could be read as deliberate.</summary>
    public static string Signature(ClientDocument doc, Engagement eng)
    {
        var r = eng.Report;
        var sb = new StringBuilder();
        sb.Append("<p style=\"margin-top:28px;text-align:left\">For <b>"
            + E(eng.FirmName.Length > 0 ? eng.FirmName : "____________") + "</b><br>");
        sb.Append("Chartered Accountants");
        sb.Append($"<br>Firm Registration No.: {E(Required(r.Frn))}");
        sb.Append("</p>");

        /* The signature block is kept together as one unit. */
        sb.Append("<div class=\"sig\">");
        // Unlike Paragraph, these newlines are not turned into <br>, so they show as line breaks
        // only if the sig class keeps white space.
        sb.Append("\n\n____________________\n");
        // The partner name is not marked "[NOT ENTERED]". A blank or whitespace-only name prints
        // the placeholder "Name", and any other name prints untrimmed.
        sb.Append(E(r.Partner.Trim().Length > 0 ? r.Partner : "Name") + "\nPartner");
        sb.Append($"\nMembership No.: {E(Required(r.Mno))}");
        sb.Append($"\nUDIN: {E(Required(r.Udin))}");
        sb.Append("</div>");

        // TryParse reads the entered date in the current culture. Text it cannot read prints as a
        // blank line, never as the raw input.
        string prettyDate = System.DateTime.TryParse(r.Date, out var dt) ? dt.ToString("dd MMMM yyyy") : "____________";
        sb.Append($"<p style=\"margin-top:16px\">Place: {E(r.Place.Length > 0 ? r.Place : "____________")}"
            + $"<br>Date: {E(prettyDate)}</p>");
        return sb.ToString();
    }
}
