/*
 * Gives a name and value kind to each position of the FH, BH, CD and DD records, and sets the
 * batch-header positions that Read uses for row context. Known maps each tag to a position-keyed
 * layout. Read takes headers and parse kinds from it, and the summaries read fields by the same
 * positions. SD has a label but no layout, so its fields, like those of any unknown tag, become
 * plain text. SectionShape and SectionSlots pick the section for deductee rows.
 */
using System.Text.RegularExpressions;

namespace JalriVex.Core.Conso;

/// <summary>The consolidated (conso) file of a TDS return: caret-delimited lines, each with its
/// record type in the second field — File Header (FH), Batch Header (BH), Challan Detail (CD),
/// Deductee Detail (DD) and Salary Detail (SD). The column layouts below name and type the
/// fields of each record; fields beyond a layout, and records without one, are read as text.</summary>
public static partial class ConsoFile
{
    /// <summary>
    /// These match BatchHeaderCols: 4 Form Type, 12 TAN, 17 Quarter, 18 Deductor Name. The interest
    /// summary also reads position 17 of CD rows, which is Challan Date in ChallanCols.
    /// </summary>
    const int FForm = 4, FTan = 12, FQuarter = 17, FName = 18;
    const int Ctx = 5, TanCol = 3, NameCol = 4;

    /// <summary>
    /// Short aliases keep the layout tables compact.
    /// </summary>
    const Fld T = Fld.Text, M = Fld.Money, N = Fld.Int, D = Fld.Date;
    static readonly Dictionary<string, string> Labels = new() { { "FH", "File header" }, { "BH", "Batch header" }, { "CD", "Challan detail" }, { "DD", "Deductee detail" }, { "SD", "Salary detail" } };

    /// <summary>
    /// An Excel format with three sections: positives with thousands separators and two decimals,
    /// negatives in parentheses, and zero as a dash, e.g. -1234.5 shows as (1,234.50).
    /// </summary>
    const string Money = "#,##0.00;(#,##0.00);\"-\"";
    /// <summary>
    /// Each entry's index is its field position in the split line, with 0 Sl No and 1 the record
    /// type, so adding or removing an entry shifts the name and kind of every later field.
    /// </summary>
    static readonly (string n, Fld k)[] FileHeaderCols = {
        ("Sl No",N),("Record Type",T),("File Type",T),("Upload Type",T),("File Creation Date",D),
        ("File Sequence No",N),("Uploader Type",T),("TAN of Deductor",T),("Batch Count",N),
        ("Preparation Utility",T),("Record Hash",T),("FVU Version",T),("File Hash",T),
        ("SAM Version",T),("SAM Hash",T),("SCM Version",T),("SCM Hash",T),("Consolidated File Hash",T)
    };
    /// <summary>
    /// Positions 4, 12, 17 and 18 must stay in step with FForm, FTan, FQuarter and FName.
    /// </summary>
    static readonly (string n, Fld k)[] BatchHeaderCols = {
        ("Sl No",N),("Record Type",T),("Batch No",N),("Challan Count",N),("Form Type",T),
        ("Transaction Type",T),("Batch Updation Indicator",T),("Original Token No",T),
        ("Previous Statement Token No",T),("Token No",T),("Token No Date",D),("Last TAN",T),
        ("TAN",T),("Receipt No (TIN)",T),("PAN of Deductor",T),("Assessment Year",T),
        ("Financial Year",T),("Quarter",T),("Deductor Name",T),("Deductor Branch / Division",T),
        ("Deductor Address 1",T),("Deductor Address 2",T),("Deductor Address 3",T),
        ("Deductor Address 4",T),("Deductor Address 5",T),("Deductor State",T),("Deductor PIN",T),
        ("Deductor Email",T),("Deductor STD Code",T),("Deductor Phone",T),
        ("Deductor Address Changed",T),("Deductor Type",T),("Responsible Person",T),
        ("Responsible Person Designation",T),("Responsible Person Address 1",T),
        ("Responsible Person Address 2",T),("Responsible Person Address 3",T),
        ("Responsible Person Address 4",T),("Responsible Person Address 5",T),
        ("Responsible Person State",T),("Responsible Person PIN",T),("Responsible Person Email",T),
        ("Mobile No",T),("Responsible Person STD Code",T),("Responsible Person Phone",T),
        ("Responsible Person Address Changed",T),("Batch Total Deposited",M),
        ("Unmatched Challan Count",N),("Salary Record Count",N),("Batch Gross Total Income",M),
        ("AO Approval",T),("Earlier 27Q Filed",T),("Last Deductor Type",T),("State Name",T),
        ("PAO Code",T),("DDO Code",T),("Ministry Name",T),("Ministry Name (Other)",T),
        ("TAN Registration No",T),("PAO Registration No",T),("DDO Registration No",T),
        ("Deductor STD Code (Alt)",T),("Deductor Phone (Alt)",T),("Deductor Email (Alt)",T),
        ("Responsible Person STD Code (Alt)",T),("Responsible Person Phone (Alt)",T),
        ("Responsible Person Email (Alt)",T),("AIN of PAO / TO / CDDO",T),("Record Hash",T)
    };
    /// <summary>
    /// The summaries read position 24 (OLTAS Interest) for interest and 32 (Total TDS) for the
    /// challan total.
    /// </summary>
    static readonly (string n, Fld k)[] ChallanCols = {
        ("Sl No",N),("Record Type",T),("Batch No",N),("Challan Details",N),("Deductee Count",N),
        ("Nil Challan",T),("Challan Updation Indicator",T),("Filler",T),("Filler",T),("Filler",T),
        ("Last Bank Challan No",T),("Bank Challan No",N),("Last Transfer Voucher No",T),
        ("DDO Serial No (24G)",T),("Last Branch Code",T),("Branch Code",N),("Last Challan Date",T),
        ("Challan Date",D),("Filler",T),("Filler",T),("Section",T),("OLTAS Income Tax",M),
        ("OLTAS Surcharge",M),("OLTAS Cess",M),("OLTAS Interest",M),("OLTAS Others",M),
        ("Total",M),("Last Total Deposited",M),("Total Tax Deposited",M),("Income Tax",M),
        ("Surcharge",M),("Cess",M),("Total TDS",M),("Interest",M),("Others",M),
        ("Cheque / DD No",T),("Book Entry / Cash",T),("Remarks",T),("Fee",M),
        ("Minor Head of Challan",T),("Record Hash",T)
    };
    /// <summary>
    /// The summaries read position 16 (Total TDS), 21 (Amount Paid) and 32 (Section, the first slot
    /// tried for the section).
    /// </summary>
    static readonly (string n, Fld k)[] DeducteeCols = {
        ("Sl No",N),("Record Type",T),("Batch No",N),("Challan Details",N),("Deductee Record No",N),
        ("Mode",T),("Employee Serial No",T),("Deductee Code",N),("Last PAN",T),("PAN",T),
        ("Last Deductee Ref No",T),("Deductee Ref No",T),("Name of Deductee",T),
        ("Income Tax",M),("Surcharge",M),("Cess",M),("Total TDS",M),("Last Total TDS",M),
        ("Total Tax Deposited",M),("Last Total Tax Deposited",M),("Total Value of Purchase",M),
        ("Amount Paid",M),("Date of Amount Paid",D),("Date of Deduction",D),("Date of Deposit",D),
        ("Rate",M),("Grossing Up Indicator",T),("Book Entry / Cash",T),
        ("Date of Certificate",D),("Remarks 1 (Reason Code)",T),("Remarks 2",T),("Remarks 3",T),
        ("Section",T),("Certificate No u/s 197",T),
        ("Filler",T),("Filler",T),("Filler",T),("Filler",T),("Record Hash",T)
    };
    /// <summary>
    /// A tag missing here, such as SD, gets an empty layout in Read, so all its fields are
    /// F-numbered text.
    /// </summary>
    static readonly Dictionary<string, Dictionary<int, (string n, Fld k)>> Known = new()
    {
        ["FH"] = Map(FileHeaderCols), ["BH"] = Map(BatchHeaderCols),
        ["CD"] = Map(ChallanCols),    ["DD"] = Map(DeducteeCols),
    };
    // The deductee fields tried for the section, the Section field first; a value counts only
    // if it has a section's shape (two or three digits and up to three letters).
    static readonly Regex SectionShape = new(@"^\d{2,3}[A-Z]{0,3}$");
    /// <summary>
    /// The first slot whose text fits the shape wins: "194C" at 32 is used directly, and if 32 is
    /// blank a fitting value at 33 is taken. If none fits, the section is empty and the summary
    /// shows "—".
    /// </summary>
    static readonly int[] SectionSlots = { 32, 33, 31, 34 };

    /// <summary>
    /// Keys are positions, so repeated names such as "Filler" do not collide.
    /// </summary>
    static Dictionary<int, (string n, Fld k)> Map((string, Fld)[] cols) =>
        cols.Select((c, i) => (c, i)).ToDictionary(x => x.i, x => x.c);
}
