using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;

namespace JalriVex.Core;

/// <summary>
/// The HTML a report, letter or certificate is printed from, as a Word document: headings,
/// paragraphs, bold, italic and underline, numbered and bulleted lists, tables, line and page
/// breaks. What Word has no use for (scripts, styles, pictures) is left out.
/// </summary>
public static class Docx
{
    public static void Save(string path, string html)
    {
        // File.Create truncates a file that is already there.
        using var f = File.Create(path);
        Write(f, html);
    }

    public static byte[] Bytes(string html)
    {
        using var ms = new MemoryStream();
        Write(ms, html);
        return ms.ToArray();
    }

    static void Write(Stream to, string html)
    {
        var h = new HtmlDocument();
        // A null input gives an empty document rather than an exception.
        h.LoadHtml(html ?? "");
        using var doc = WordprocessingDocument.Create(to, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        // The styles part is added before the body so that the Heading1–3 style ids the writer
        // uses resolve.
        main.AddNewPart<StyleDefinitionsPart>().Styles = Styles();
        var body = new Body();
        new Writer(body, false).Nodes(h.DocumentNode, default);
        // A4, with an inch less a little either side.
        body.Append(new SectionProperties(new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin { Top = 1440, Bottom = 1440, Left = 1304U, Right = 1304U, Header = 708U, Footer = 708U, Gutter = 0U }));
        main.Document = new Document(body);
        main.Document.Save();
    }

    static Styles Styles()
    {
        // Font size is in half-points, so 32 is 16 pt. The outline level is zero-based, so heading
        // 1 gets level 0.
        Style Heading(int level, int halfPoints) => new(
            new StyleName { Val = "heading " + level }, new BasedOn { Val = "Normal" }, new NextParagraphStyle { Val = "Normal" },
            new PrimaryStyle(),
            new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "120" }, new OutlineLevel { Val = level - 1 }),
            new StyleRunProperties(new Bold(), new FontSize { Val = halfPoints.ToString() }))
            { Type = StyleValues.Paragraph, StyleId = "Heading" + level };

        return new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri" }, new FontSize { Val = "22" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "120", Line = "264", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle()) { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true },
            Heading(1, 32), Heading(2, 26), Heading(3, 23));
    }

    /// <summary>
    /// The inline formatting in force. Each tag passes a copy made with `with`, so a format never
    /// leaks from a tag to its siblings.
    /// </summary>
    record struct Fmt(bool B, bool I, bool U, bool Mono, bool Pre, VerticalPositionValues? Va);

    /// <summary>Walks the HTML into one container — the body, or a table's cell. Inline content
    /// gathers into the paragraph open at the time; a block closes it.</summary>
    sealed class Writer(OpenXmlCompositeElement into, bool cell)
    {
        Paragraph? _p;
        string? _style;
        JustificationValues? _align;
        int _indent;
        bool _pageBreak;

        void Break() => _p = null;

        /// <summary>
        /// Opens a paragraph only when content arrives, so an empty block leaves nothing behind. A
        /// pending page break goes on that first paragraph only.
        /// </summary>
        Paragraph P()
        {
            if (_p != null) return _p;
            var pr = new ParagraphProperties();
            if (_style != null) pr.Append(new ParagraphStyleId { Val = _style });
            if (_pageBreak) pr.Append(new PageBreakBefore());
            // Paragraphs in a table cell get tight spacing so rows stay compact.
            if (cell) pr.Append(new SpacingBetweenLines { Before = "20", After = "20" });
            if (_indent > 0) pr.Append(new Indentation { Left = _indent.ToString() });
            if (_align is { } a) pr.Append(new Justification { Val = a });
            _pageBreak = false;
            return _p = into.AppendChild(new Paragraph(pr));
        }

        public void Nodes(HtmlNode n, Fmt f)
        {
            foreach (var c in n.ChildNodes) Node(c, f);
        }

        void Node(HtmlNode n, Fmt f)
        {
            switch (n.Name)
            {
                case "#text": Text(HtmlEntity.DeEntitize(n.InnerText), f); break;
                case "#comment" or "script" or "style" or "head" or "title" or "img": break;
                case "br": P().Append(new Run(new Break())); break;
                case "b" or "strong": Nodes(n, f with { B = true }); break;
                case "i" or "em" or "cite": Nodes(n, f with { I = true }); break;
                case "u" or "ins": Nodes(n, f with { U = true }); break;
                case "sup": Nodes(n, f with { Va = VerticalPositionValues.Superscript }); break;
                case "sub": Nodes(n, f with { Va = VerticalPositionValues.Subscript }); break;
                case "code" or "tt" or "kbd": Nodes(n, f with { Mono = true }); break;
                // h4 to h6 fall back to Heading3, because only three heading styles are defined.
                // The second character of the tag name is its level digit.
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6": Block(n, f, "Heading" + Math.Min(3, n.Name[1] - '0')); break;
                case "pre": Block(n, f with { Mono = true, Pre = true }); break;
                case "div" when n.HasClass("sig"): Block(n, f with { Pre = true }); break;   // the signature block, printed pre-wrap
                case "ul" or "ol": List(n, f); break;
                // An li outside any list still gets a bullet.
                case "li": Item(n, f, "• "); break;
                case "table": Table(n, f); break;
                case "p" or "div" or "blockquote" or "section" or "article" or "header" or "footer" or "address"
                    or "center" or "dl" or "dt" or "dd" or "caption" or "hr": Block(n, f); break;
                // Any other tag, such as span or a, is passed through for its content only.
                default: Nodes(n, f); break;
            }
        }

        void Text(string s, Fmt f)
        {
            if (!f.Pre)
            {
                // Whitespace is collapsed as a browser would do it. The leading space is dropped
                // at the start of a paragraph so lines do not begin indented.
                s = Regex.Replace(s, @"[ \t\r\n]+", " ");
                if (_p == null || !_p.Elements<Run>().Any()) s = s.TrimStart();
            }
            if (s.Length == 0) return;
            var p = P();
            // In pre-wrap text each newline becomes a Word line break. An empty line still yields
            // its break.
            var lines = s.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) p.Append(new Run(new Break()));
                if (lines[i].Length > 0) p.Append(R(lines[i], f));
            }
        }

        static Run R(string s, Fmt f)
        {
            var rp = new RunProperties();
            if (f.Mono) rp.Append(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" });
            if (f.B) rp.Append(new Bold());
            if (f.I) rp.Append(new Italic());
            if (f.U) rp.Append(new Underline { Val = UnderlineValues.Single });
            if (f.Va is { } va) rp.Append(new VerticalTextAlignment { Val = va });
            // Preserve keeps leading and trailing spaces, which separate adjacent runs of
            // differing format.
            return new Run(rp, new Text(s) { Space = SpaceProcessingModeValues.Preserve });
        }

        /// <summary>
        /// The style, alignment and indent are saved on entry and restored on exit, so a nested
        /// block affects only itself. A page break request is not restored and waits for the next
        /// paragraph.
        /// </summary>
        public void Block(HtmlNode n, Fmt f, string? style = null)
        {
            Break();
            var was = (_style, _align, _indent);
            if (style != null) _style = style;
            var css = Regex.Replace(n.GetAttributeValue("style", "").ToLowerInvariant(), @"\s+", "");
            // The CSS text-align takes precedence over the align attribute, and the class "num"
            // forces right alignment.
            var align = Regex.Match(css, @"text-align:(\w+)").Groups[1].Value;
            if (align.Length == 0) align = n.GetAttributeValue("align", "").ToLowerInvariant();
            if (n.HasClass("num")) align = "right";
            _align = align switch
            {
                "center" => JustificationValues.Center, "right" => JustificationValues.Right,
                "justify" => JustificationValues.Both, "left" => JustificationValues.Left, _ => _align,
            };
            var margin = Regex.Match(css, @"margin-left:(\d+)px");
            // At 96 dpi a pixel is 15 twips, so margin-left of 20px indents by 300.
            if (margin.Success) _indent += int.Parse(margin.Groups[1].Value) * 15;
            // 720 twips is half an inch.
            if (n.Name == "blockquote") _indent += 720;
            if (css.Contains("page-break-before:always") || css.Contains("break-before:page")) _pageBreak = true;
            Nodes(n, f);
            Break();
            (_style, _align, _indent) = was;
        }

        void List(HtmlNode n, Fmt f)
        {
            Break();
            // Each list level indents 360 twips further. A list nested directly in a list recurses
            // and adds another level.
            _indent += 360;
            var type = n.Name == "ul" ? "•" : n.GetAttributeValue("type", "1");
            // The number of the first item; a missing start attribute gives 1.
            int k = n.GetAttributeValue("start", 1);
            foreach (var li in n.ChildNodes.Where(c => c.Name is "li" or "ul" or "ol"))
                if (li.Name != "li") List(li, f);
                else Item(li, f, type switch
                {
                    "•" => "• ",
                    "a" => Letter(k++) + ". ",
                    "A" => Letter(k++).ToUpperInvariant() + ". ",
                    "i" => "(" + Roman(k++) + ") ",
                    "I" => Roman(k++).ToUpperInvariant() + ". ",
                    _ => k++ + ". ",
                });
            _indent -= 360;
        }

        /// <summary>
        /// Counting in base 26 with no zero digit: 26 is "z", 27 is "aa" and 28 is "ab".
        /// </summary>
        static string Letter(int k) => k <= 26 ? ((char)('a' + k - 1)).ToString() : Letter((k - 1) / 26) + Letter((k - 1) % 26 + 1);

        /// <summary>
        /// Greedy from the largest value: 14 is "xiv". A count of zero gives an empty string.
        /// </summary>
        static string Roman(int k)
        {
            var s = "";
            foreach (var (v, r) in new[] { (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"), (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") })
                for (; k >= v; k -= v) s += r;
            return s;
        }

        void Item(HtmlNode li, Fmt f, string mark)
        {
            Break();
            P().Append(R(mark, f));
            Nodes(li, f);
            Break();
        }

        void Table(HtmlNode n, Fmt f)
        {
            Break();
            // Rows are taken straight from the table or from its thead, tbody and tfoot. Rows of a
            // nested table are left to that table's own cell.
            var rows = n.ChildNodes.SelectMany(c => c.Name is "thead" or "tbody" or "tfoot" ? c.ChildNodes : (IEnumerable<HtmlNode>)[c])
                .Where(c => c.Name == "tr").ToList();
            if (rows.Count == 0) return;
            static IEnumerable<HtmlNode> Cells(HtmlNode tr) => tr.ChildNodes.Where(c => c.Name is "td" or "th");
            static int Span(HtmlNode td) => Math.Max(1, td.GetAttributeValue("colspan", 1));
            // The grid is as wide as the widest row, counting colspan. It is never narrower than
            // one column.
            int cols = Math.Max(1, rows.Max(r => Cells(r).Sum(Span)));

            var table = new Table(new TableProperties(
                new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4U }, new LeftBorder { Val = BorderValues.Single, Size = 4U },
                    new BottomBorder { Val = BorderValues.Single, Size = 4U }, new RightBorder { Val = BorderValues.Single, Size = 4U },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U })),
                new TableGrid(Enumerable.Range(0, cols).Select(_ => new GridColumn { Width = (9298 / cols).ToString() })));
            foreach (var tr in rows)
            {
                var row = table.AppendChild(new TableRow());
                foreach (var td in Cells(tr))
                {
                    var props = new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Auto, Width = "0" });
                    if (Span(td) > 1) props.Append(new GridSpan { Val = Span(td) });
                    var tc = row.AppendChild(new TableCell(props));
                    // Each cell gets its own writer, so paragraph state never crosses cells. A th
                    // cell is set bold.
                    new Writer(tc, true).Block(td, f with { B = f.B || td.Name == "th" });
                    // Word needs a cell to end with a paragraph. A cell that is empty, or that
                    // ends in a nested table, would otherwise be invalid.
                    if (tc.LastChild is not Paragraph) tc.Append(new Paragraph());
                }
            }
            into.Append(table);
        }
    }
}
