namespace JalriVex.Core.Reports;

/// <summary>A bold sub-heading over one or more paragraphs ("OPINION").</summary>
public sealed record Block(string Heading, List<Para> Paras) {
    /// <summary>
    /// Empty paragraph strings are dropped, so a blank text yields a block with only its heading.
    /// </summary>
    public static Block Of(string heading, params string[] paras) =>
        new(heading, paras.Where(p => p.Length > 0).Select(p => new Para(p)).ToList());
}

/// <summary>A document made of numbered paragraphs over titled groups of paragraphs.</summary>
public sealed record Document(string Title, List<Para> Preamble, List<Block> Blocks) {
    /// <summary>
    /// Preamble comes first, then each block's paragraphs in order. Headings are not included.
    /// </summary>
    public IEnumerable<Para> AllParas => Preamble.Concat(Blocks.SelectMany(b => b.Paras));

    /// <summary>
    /// One line per item: title, preamble, then each heading followed by its paragraphs. An empty
    /// heading still adds an empty line.
    /// </summary>
    public string PlainText() =>
        string.Join("\n",
            new[] { Title }
                .Concat(Preamble.Select(p => p.Text))
                .Concat(Blocks.SelectMany(b => new[] { b.Heading }.Concat(b.Paras.Select(p => p.Text)))));
}

/// <summary>Placeholder substitution for document templates.</summary>
public static class ReportText
{
    /// <summary>
    /// Or returns this when text is null, empty or whitespace only. Otherwise it returns the text
    /// trimmed.
    /// </summary>
    public const string Blank = "____________";

    /// <summary>Substitutes the tokens {COMPANY}, {YEAR_END}, {FY_START}, {FY} and {FIRM}.</summary>
    public static string Fill(string text, ClientDocument doc, Engagement eng) =>
        text.Replace("{COMPANY}", doc.CompanyName)
            .Replace("{YEAR_END}",
                StatutoryCalendar.FyEnd(eng.FinancialYear) is { } end ? end.ToString("dd MMMM yyyy") : "31 March ____")
            .Replace("{FY_START}",
                StatutoryCalendar.FyStart(eng.FinancialYear) is { } start ? start.ToString("dd MMMM yyyy") : "1 April ____")
            .Replace("{FY}", eng.FinancialYear)
            .Replace("{FIRM}", eng.FirmName);

    /// <summary>The engagement's year-end date as the reports write it, e.g.
    /// 31 March 2026.</summary>
    public static string YearEnd(Engagement eng) =>
        StatutoryCalendar.FyEnd(eng.FinancialYear) is { } end ? end.ToString("dd MMMM yyyy") : "31 March ____";

    /// <summary>The stored answer or details; the blank for anything left unsaid.</summary>
    public static string Or(string text, string fallback = Blank) =>
        string.IsNullOrWhiteSpace(text) ? fallback : text.Trim();
}
