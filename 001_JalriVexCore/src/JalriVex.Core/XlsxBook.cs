using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace JalriVex.Core;

/// <summary>
/// An .xlsx workbook written cell by cell. A string starting with "=" is a formula; text that must
/// stay text whatever it starts with goes in as <see cref="Lit"/>.
/// </summary>
public sealed class XlsxBook
{
    public enum Rule { Top, TopAndDouble }

    /// <summary>Text written as it stands, never read as a formula.</summary>
    public sealed record Literal(string Text);

    public static Literal Lit(string? text) => new(text ?? "");

    /// <summary>A column number as its letters: 1 is "A", 27 is "AA".</summary>
    public static string Col(int col) => XLHelper.GetColumnLetterFromNumber(col);

    /// <summary>Text made safe inside a formula's double-quoted string.</summary>
    public static string Quoted(string text) => text.Replace("\"", "\"\"");

    /// <summary>A sheet name as a formula names it: in single quotes, any quote in it doubled.</summary>
    public static string SheetRef(string name) => "'" + name.Replace("'", "''") + "'";

    readonly XLWorkbook _book = new();
    readonly Dictionary<string, Sheet> _sheets = new();   // by the name asked for

    /// <summary>A new sheet. Excel's rules for a tab name (31 characters, none of []:*?/\, unique) are applied
    /// here; <see cref="Sheet.Name"/> is the name the tab finally carries.</summary>
    public Sheet Add(string name)
    {
        var clean = Regex.Replace(name, @"[\[\]:*?/\\]", "-").Trim('\'');
        var tab = clean.Length > 31 ? clean[..31] : clean;
        for (var n = 2; _book.Worksheets.Contains(tab); n++)
            tab = (clean.Length > 26 ? clean[..26] : clean) + $" ({n})";
        return _sheets[name] = new Sheet(_book.Worksheets.Add(tab));
    }

    public Sheet this[string name] => _sheets[name];

    /// <summary>A workbook-level defined name, e.g. <c>Name("Heads", "Lists!$A$2:$A$9")</c>.</summary>
    public void Name(string name, string reference) => _book.DefinedNames.Add(name, reference);

    /// <summary>The tab order: these sheets first, in this order; any others after them.</summary>
    public void Order(params string[] names)
    {
        for (var i = 0; i < names.Length; i++) _sheets[names[i]].Ws.Position = i + 1;
    }

    public void Save(string path) => _book.SaveAs(path);

    public sealed class Sheet
    {
        internal readonly IXLWorksheet Ws;
        string _freeze = "", _filter = "";
        bool _protect;

        internal Sheet(IXLWorksheet ws) => Ws = ws;

        public string Name => Ws.Name;

        /// <summary>The top-left cell that scrolls: "A4" keeps rows 1–3 in view, "B5" also column A.</summary>
        public string Freeze
        {
            get => _freeze;
            set { _freeze = value; var a = Ws.Cell(value).Address; Ws.SheetView.Freeze(a.RowNumber - 1, a.ColumnNumber - 1); }
        }

        /// <summary>The range carrying the auto-filter, header row first.</summary>
        public string Filter
        {
            get => _filter;
            set { _filter = value; Ws.Range(value).SetAutoFilter(); }
        }

        /// <summary>A protected sheet lets only its <see cref="Cell.Input"/> cells be typed into.</summary>
        public bool Protect
        {
            get => _protect;
            set { _protect = value; if (value) Ws.Protect(); else Ws.Unprotect(); }
        }

        public bool Hidden
        {
            get => Ws.Visibility != XLWorksheetVisibility.Visible;
            set => Ws.Visibility = value ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.Visible;
        }

        /// <summary>A cell, with its value when one is given: a string (a formula when it starts with "="),
        /// a <see cref="Literal"/>, a number or a date. Null leaves the cell's value as it is.</summary>
        public Cell At(int row, int col, object? value = null) => Put(Ws.Cell(row, col), value);

        public Cell At(string address, object? value = null) => Put(Ws.Cell(address), value);

        static Cell Put(IXLCell c, object? value)
        {
            switch (value)
            {
                case null or "": break;
                case Literal l: c.Value = l.Text; break;
                case string s when s.StartsWith('='): c.FormulaA1 = s[1..]; break;
                case string s: c.Value = s; break;
                case DateTime d: c.Value = d; break;
                default: c.Value = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
            }
            return new Cell(c);
        }

        public void Width(int col, double width) => Ws.Column(col).Width = width;

        /// <summary>The widths of columns A, B, C… in turn.</summary>
        public void SetWidths(params double[] widths)
        {
            for (var i = 0; i < widths.Length; i++) Width(i + 1, widths[i]);
        }

        /// <summary>Fills the cells of the range whose value equals <paramref name="value"/> (a formula operand: text in double quotes).</summary>
        public void ColourWhenEqual(string range, string value, string fill) =>
            Ws.Range(range).AddConditionalFormat().WhenEquals(value).Fill.SetBackgroundColor(Colour(fill));

        /// <summary>
        /// An in-cell list over the range. <paramref name="name"/> is what the list reads: a defined name, a formula
        /// such as INDIRECT(…), or the items themselves in double quotes ("\"a,b\""). With <paramref name="reject"/>
        /// an entry outside the list raises the alert: <paramref name="style"/> "warning" or "information" lets the
        /// user keep it, otherwise it is refused.
        /// </summary>
        public void Dropdown(string range, string name, bool reject = false, string? style = null, string? title = null, string? msg = null)
        {
            var v = Ws.Range(range).CreateDataValidation();
            v.List(name, true);
            v.ShowErrorMessage = reject;
            v.ErrorStyle = Enum.TryParse<XLErrorStyle>(style, true, out var s) ? s : XLErrorStyle.Stop;
            if (title != null) v.ErrorTitle = title;
            if (msg != null) v.ErrorMessage = msg;
        }
    }

    /// <summary>One cell, styled in a chain: <c>ws.At(1, 1, Lit("Total")).Bold().Ruled(Rule.TopAndDouble)</c>.</summary>
    public sealed class Cell
    {
        readonly IXLCell _c;
        internal Cell(IXLCell c) => _c = c;

        public Cell Bold() { _c.Style.Font.Bold = true; return this; }

        public Cell Italic(double? pt = null) { _c.Style.Font.Italic = true; return pt is { } p ? Size(p) : this; }

        public Cell Size(double pt) { _c.Style.Font.FontSize = pt; return this; }

        /// <summary>A background in hex RGB ("EFEFEF"); an empty string leaves the cell unfilled.</summary>
        public Cell Fill(string rgb) { if (rgb.Length > 0) _c.Style.Fill.BackgroundColor = Colour(rgb); return this; }

        /// <summary>An Excel number format, e.g. "#,##0.00" or "dd-mm-yyyy".</summary>
        public Cell Num(string format) { _c.Style.NumberFormat.Format = format; return this; }

        public Cell Wrap() { _c.Style.Alignment.WrapText = true; return this; }

        /// <summary>A rule above the cell; with TopAndDouble also the double rule under a total.</summary>
        public Cell Ruled(Rule rule)
        {
            _c.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            if (rule == Rule.TopAndDouble) _c.Style.Border.BottomBorder = XLBorderStyleValues.Double;
            return this;
        }

        /// <summary>Left unlocked, so it can be typed into when the sheet is protected.</summary>
        public Cell Input() { _c.Style.Protection.Locked = false; return this; }

        /// <summary>Shown as a link (for a HYPERLINK formula in the cell).</summary>
        public Cell Link() { _c.Style.Font.FontColor = XLColor.Blue; _c.Style.Font.Underline = XLFontUnderlineValues.Single; return this; }
    }

    static XLColor Colour(string rgb) => XLColor.FromHtml("#" + rgb.TrimStart('#'));
}
