using System.IO.Compression;

namespace JalriVex.Core.IncomeTax;

/// <summary>One column of a table, with what its values are.</summary>
/// <remarks>
/// • <see cref="Summed"/> — a column whose values are totalled (see
///   <see cref="AisCategory.ColumnTotal"/>).
/// • <see cref="Unlabelled"/> — a column with no name in the workbook.
/// </remarks>
public sealed record AisColumn(string Name, AisKind Kind, bool Summed = false,
                               bool Unlabelled = false);

/// <summary>
/// A table as read from the workbook: its columns, and one row per record.
/// </summary>
public sealed class AisGrid
{
    public List<AisColumn> Columns { get; init; } = new();
    /// <summary>
    /// Cells are positional: cell i of a row belongs to Columns[i], which is how ColumnTotal finds
    /// the summed column's values.
    /// </summary>
    public List<object?[]> Rows { get; init; } = new();
}

/// <summary>
/// One source of one kind of income/tax/transaction — inside a <see cref="AisCategory"/>.
/// </summary>
public sealed class AisElement
{
    public string Title  { get; init; } = "";
    /// <summary>The element of the workbook the values came from — <c>LS_1.DESC_OWNERSHIP</c>.</summary>
    public string Code   { get; init; } = "";
    /// <summary>The schema's text under the title.</summary>
    public string Description { get; init; } = "";
    /// <summary>Who reported it. "" on combined elements, which are many sources at once.</summary>
    public string Source { get; init; } = "";
    public string SourceId { get; init; } = "";
    public string CategoryCode { get; init; } = "";
    /// <summary>Which report line(s) the element goes into, when it is not the parent's default
    /// one; "" otherwise, where the parent's line applies.</summary>
    public string QualifiesFor { get; init; } = "";
    /// <summary>This element's summary grid.</summary>
    public AisGrid? Summary { get; init; }
    /// <summary>This element's detail grid.</summary>
    public AisGrid? Detail { get; init; }
    /// <summary>A <i>table</i> panel, whose columns are kept exactly as the workbook names them.</summary>
    public bool IsTable { get; init; }
    /// <summary>
    /// Nullable, so an element that reports no figure is told apart from one that reports zero.
    /// </summary>
    public double? Count { get; init; }
    public double? Amount { get; init; }
    public double? Derived { get; init; }
}

/// <summary>
/// A <c>&lt;section&gt;</c> of one part of the workbook.
/// </summary>
public sealed class AisSection
{
    public string Key      { get; init; } = "";       // LS_1, SA_1, SA_2
    public string Title    { get; init; } = "";       // "Demat/Unit Transaction with DP"
    public string Heading  { get; init; } = "";       // "E. SALE/PURCHASE OF SECURITIES"
    public string Part     { get; init; } = "";       // "Part C"
    public List<AisElement> Elements { get; init; } = new();
    /// <summary>Nested <c>&lt;section&gt;</c>s, when the element carries some.</summary>
    public List<AisSection> Subsections { get; init; } = new();
}

/// <summary>
/// One section of the AIS workbook (Salary, Interest From Saving Account, TDS, …) as the
/// right panel draws it: the totals the tie is done with, and the grid beside them.
/// </summary>
public sealed class AisCategory
{
    public string Part      { get; init; } = "";   // "Part A" … "Part E"
    public string PartHeading { get; init; } = "";
    public string Title     { get; init; } = "";
    public string Code      { get; init; } = "";   // SFT-001 … SFT-018
    public string Description { get; init; } = "";
    /// <summary>The category's source elements, each on its own.</summary>
    public List<AisElement> Elements { get; init; } = new();
    public AisGrid Grid     { get; init; } = new();

    /// <summary>A <i>table</i> category, whose rows are not a figure grid.</summary>
    public bool IsTable { get; init; }

    /// <summary>How many source elements the category has; 0 for a table category.</summary>
    public int Sources => IsTable ? 0 : Elements.Count;

    /// <summary>The block's own sums of what its sources reported (Total → count and amount).</summary>
    public double Count    { get; init; }
    public int    Inactive { get; init; }
    /// <summary>
    /// Null when the block reports no amount; Ties then holds without comparing anything.
    /// </summary>
    public double? Amount  { get; init; }
    public double? Derived { get; init; }

    /// <summary>The first summed column's name and its total over the rows that are not
    /// inactive. <c>null</c> for a table category or when no column is summed.</summary>
    public (string Column, double Total)? ColumnTotal()
    {
        if (IsTable) return null;   // a table's rows are not a figure grid — there is no column to sum
        // Only the first summed column is totalled; any later summed column is left out of the
        // tie.
        int c = Grid.Columns.FindIndex(col => col.Summed);
        // A cell that is not a double, such as an empty or text cell, adds nothing to the total.
        return c < 0 ? null
            : (Grid.Columns[c].Name,
               Grid.Rows.Where(r => !AisFile.IsInactive(Grid, r))   // an inactive
                       .Sum(r => r[c] as double? ?? 0));            // row totals nothing
    }

    /// <summary>Whether the column total agrees with the reported amount, within half a unit
    /// per counted record (at least one) plus a cent. True when there is nothing to compare.</summary>
    public bool Ties
    {
        get
        {
            var displayed = ColumnTotal();
            // With no summed column, or no reported amount, there is nothing to disagree with, so
            // the category is taken to tie.
            if (displayed is not var (_, total)
                || Amount is not double reported) return true;
            // The allowance grows by half a unit per counted record, since each reported figure
            // may be rounded: 4 records allow a gap of 0.5 × 4 + 0.01 = 2.01, and a count of 0
            // still allows 0.51.
            return Math.Abs(total - reported)
                   <= 0.5 * Math.Max(1d, Count) + 0.01;
        }
    }
}

/// <summary>
/// Everything the AIS workbook holds, with its sections and its categories.
/// </summary>
public sealed class AisDocument
{
    public string Title { get; init; } = "Annual Information Statement (AIS)";
    public List<KeyValuePair<string, string>> PartA { get; init; } = new();
    /// <summary>About the AIS — the schema's <c>Header/About/Element</c>.</summary>
    public List<KeyValuePair<string, string>> About { get; init; } = new();
    public string Pan { get; init; } = "";
    public string Name { get; init; } = "";
    public string FinancialYear { get; init; } = "";
    public List<AisSection> Sections   { get; init; } = new();
    public List<AisCategory> Categories { get; init; } = new();
    public List<string> NotRead { get; init; } = new();
    /// <summary>The workbook's own <c>Feedback</c> checklist.</summary>
    public AisGrid? Feedback { get; init; }
    /// <summary>The <c>FeedbackSuccessRejectedInfo</c> checklist: which remark lines were accepted
    /// and which rejected. <c>null</c> when the workbook has none.</summary>
    public AisGrid? RejectedFeedback { get; init; }

    /// <summary>The assessment year belonging to <see cref="FinancialYear"/>.</summary>
    public string AssessmentYear => AisFile.AssessmentYearOf(FinancialYear);
}

/// <summary>
/// The AIS workbook could not be read. <see cref="Locked"/> tells the caller the workbook
/// <i>exists</i> but could not be opened.
/// </summary>
public sealed class AisException : Exception
{
    /// <summary>
    /// Both flags default to false, so a bare message means a file that could not be read, neither
    /// locked nor caused by what the user entered.
    /// </summary>
    public AisException(string message, bool locked = false, bool userCaused = false) : base(message) => (Locked, UserCaused) = (locked, userCaused);
    public bool Locked { get; }
    /// <summary>The fix is in what the user gave (the PAN or date of birth in the client master), not in the file.</summary>
    public bool UserCaused { get; }
}
