/*
 * Writes a sampling run out as an Excel workbook of up to five sheets: the selection basis with
 * its statistics panel, the sample listing, a key-items listing when there are any, the projection
 * of misstatements, and the full population. Save builds each sheet in turn through XlsxBook and
 * writes the file once at the end. The Basis panel is made of live formulas over the Sample and
 * Population sheets. Those sheet names and their column layout (amount in C, sampled-from amount
 * in E) therefore have to stay as they are. The Projection sheet holds plain values from
 * SamplingProjector, so editing misstatements in the workbook does not re-project them.
 */
namespace JalriVex.Core.Sampling;

using static XlsxBook;

/// <summary>
/// The workpaper: the sample as a sheet, with the basis and the panel of mean,
/// median and standard deviation on their own, the working-paper footing, and
/// colour carrying the reading.
/// </summary>
public static class SamplingWorkbook
{
    /// <summary>
    /// Three-part number format: positives with thousands separators and two decimals, negatives in
    /// parentheses, zeros as a dash; -1234.5 shows as (1,234.50) and 0 as "-".
    /// </summary>
    private const string Money = "#,##0.00;(#,##0.00);\"-\"";
    /// <summary>
    /// Hex RGB fills: grey for header cells, green for a favourable reading, amber for one that
    /// needs attention.
    /// </summary>
    private const string HeadFill = "EFEFEF", GreenFill = "92D050", AmberFill = "FFE599";

    public static void Save(SampleRun run, string path,
        string client = "", string what = "",
        IReadOnlyList<string>? extraHeaders = null,

        // The misstatement found, when one was found — keyed by the row it is
        // found on. Null leaves the sample listing with nothing beside it.
        IReadOnlyDictionary<int, double>? errors = null,

        double? tolerable = null)
    {
        // Null optional arguments become empty collections here so the sheet writers never test
        // for null. Sheets become tabs in the order added, and the key-items sheet is left out
        // when the run has none.
        var b  = new XlsxBook();
        var ex = extraHeaders ?? Array.Empty<string>();
        var er = errors       ?? new Dictionary<int, double>();
        Basis(b.Add("Basis"), run, client, what);
        Listing(b.Add("Sample"), run.Sample, ex, er);
        if (run.KeyItems.Count > 0) Listing(b.Add("Key items"), run.KeyItems, ex, er);
        Projection(b.Add("Projection"), run, er, tolerable);
        Population(b.Add("Population"), run, ex);
        b.Save(path);
    }

    /// The projection, spelled out — found, divided, compared.
    private static void Projection(XlsxBook.Sheet ws, SampleRun run,
        IReadOnlyDictionary<int, double> errors, double? tolerable)
    {
        // Every figure below comes from the projector and is written as a plain number rather than
        // a formula.
        var p = SamplingProjector.Project(run, errors, tolerable);
        int r = 1;

        ws.At(r++, 1, Lit("WHAT WAS FOUND, PROJECTED — SA 530.14-.15")).Bold().Size(14);
        ws.At(r++, 1, Lit(
            "SA 530.14: \"For tests of details, the auditor shall project misstatements found in " +
            "the sample to the population.\" This sheet performs that projection. It does not " +
            "conclude that the population is or is not materially misstated - that is SA 450's " +
            "question.")).Italic(10).Wrap();
        r++;

        // Writes a label in column A and its value in column C, then moves down a row. Strings go
        // in as text; anything else is converted to double, so an int count of 25 lands as the
        // number 25.
        void row(string label, object value, string? fmt = null)
        {
            ws.At(r, 1, Lit(label));
            var c = value is string s ? ws.At(r, 3, Lit(s)) : ws.At(r, 3, Convert.ToDouble(value));
            if (fmt != null) c.Num(fmt);
            r++;
        }

        row("Items examined in the sample",               run.Sample.Count);
        row("Of them, recorded as misstated",             p.SampleErrors);
        row("Misstatement found in the sample",           p.SampleMisstatement, Money);
        r++;
        row("Items examined in full (key items)",         run.KeyItems.Count);
        row("Of them, recorded as misstated",             p.KeyItemErrors);
        row("Misstatement found in them",                 p.KeyItemMisstatement, Money);
        r++;
        row("Value of the population sampled (the residual)", p.ResidualValue, Money);
        row("Value of the sample drawn from it",          p.SampleValue, Money);
        // The interval row is written only for monetary-unit sampling; other methods skip it.
        if (run.Options.Method == Method.MonetaryUnit)
            row("Sampling interval",                      p.Interval, Money);
        r++;

        // Laid out as an addition, projected residual misstatement plus key-item misstatement. The
        // total shown is the projector's p.Total, not a sum formula over these cells.
        ws.At(r, 1, Lit("Projected misstatement in the sampled population")).Bold();
        ws.At(r, 3, p.ProjectedToResidual).Num(Money).Bold(); r++;
        ws.At(r, 1, Lit("Add: misstatement found in the items examined in full")).Bold();
        ws.At(r, 3, p.KeyItemMisstatement).Num(Money).Bold(); r++;
        ws.At(r, 1, Lit("PROJECTED MISSTATEMENT IN THE POPULATION")).Bold().Size(12);
        ws.At(r, 3, p.Total).Num(Money).Bold().Size(12); r++;
        r++;

        // With no tolerable figure the row is flagged amber instead of showing a value.
        if (p.Tolerable != null)
        {
            ws.At(r, 1, Lit("Tolerable misstatement")).Bold();
            ws.At(r, 3, p.Tolerable.Value).Num(Money).Bold(); r++;
        }
        else
        {
            ws.At(r, 1, Lit("Tolerable misstatement — none stated")).Bold().Fill(AmberFill);
            r++;
        }
        r++;

        ws.At(r, 1, Lit("How it was projected")).Bold(); r++;
        ws.At(r, 1, Lit(p.Basis)).Wrap(); r++;
        r++;
        // Exceeds is nullable: only true gives amber, while false and null both give green.
        ws.At(r, 1, Lit(p.Conclusion)).Wrap().Fill(p.Exceeds == true ? AmberFill : GreenFill);
        ws.SetWidths(52, 4, 22);
    }

    private static void Basis(XlsxBook.Sheet ws, SampleRun run, string client, string what)
    {
        var o = run.Options;
        int r = 1;
        ws.At(r++, 1, Lit("STATISTICAL SAMPLE — HOW IT WAS SELECTED")).Bold().Size(14);
        if (client.Length > 0) ws.At(r++, 1, Lit(client)).Bold().Size(12);
        if (what.Length > 0)   ws.At(r++, 1, Lit(what)).Size(11);
        ws.At(r++, 1, Lit(
            "The items were selected at random. They were not chosen to match the population " +
            "and none was substituted for another.")).Italic(10).Wrap();
        r++;

        // When the run records a problem, the sheet states it and stops here, so no facts, panel
        // or closing note are written.
        if (run.Problem is { } pr)
        {
            ws.At(r++, 1, Lit("No sample was drawn.")).Bold().Size(12).Fill(AmberFill);
            ws.At(r,  1, Lit(pr)).Wrap();
            ws.SetWidths(3, 26, 22, 4, 20, 18, 18, 16, 16, 12);
            return;
        }

        // The facts block (columns B–C) and the panel (E–J) both start on this row and run side by
        // side.
        int facts = r;
        // Works like row in Projection, except for strings. A string starting with '=' is passed
        // bare, the way the panel's formula strings are; every other string is wrapped in Lit.
        void fact(string label, object value, string? fmt = null)
        {
            ws.At(r, 2, Lit(label));
            var c = ws.At(r, 3, value is string s && !s.StartsWith('=') ? Lit(s) : value);
            if (fmt != null) c.Num(fmt);
            r++;
        }

        // Sums every amount on the Population sheet, key items included. The header text in C1 is
        // not a number and does not add to it.
        fact("Population value", "=SUM(Population!C:C)", Money);
        fact("Items in the population", run.Population.Count);
        if (run.KeyItems.Count > 0)
        {
            fact("Key items, examined in full", run.KeyItems.Count);
            // A null threshold is shown as 0, which the money format prints as a dash.
            fact("Key-item threshold", o.KeyItemThreshold ?? 0, Money);
            fact("Sampled from", run.Residual.Count);
        }
        fact("Sample size", run.Sample.Count);
        fact("Method",      run.MethodLine);
        if (o.Method == Method.MonetaryUnit)
        {
            fact("Sampling interval", run.Interval, Money);
            if (run.NegativesExcluded > 0)
                fact("Credits left out of the draw", run.NegativesExcluded);
        }
        fact("Seed", o.Seed);
        fact("Draws taken", run.DrawLine);
        fact("Population fingerprint", run.Fingerprint);
        fact("Value covered (on absolute amounts)", run.Coverage, "0.0%");
        if (run.Unreadable > 0)
            fact("Rows whose amount would not read", run.Unreadable);

        // The panel — the working paper's own footing.
        int t = facts;
        foreach (var (c, h) in new[] { (5, "Particulars"), (6, "Population"), (7, "Sample"),
                                        (8, "Difference"), (9, "Tolerance"), (10, "Within") })
            ws.At(t, c, Lit(h)).Bold().Fill(HeadFill).Ruled(XlsxBook.Rule.Top);
        t++;

        // The k-th label pairs with run.Panel[k], so Panel must hold its limits in this same
        // order: mean, median, standard deviation.
        var rows = new[] { ("Mean", "AVERAGE"), ("Median", "MEDIAN"), ("Std. deviation", "STDEVP") };
        for (int k = 0; k < rows.Length; k++)
        {
            var (label, fn) = rows[k];
            var p = run.Panel[k];
            ws.At(t, 5, Lit(label)).Bold();
            // Column E of the Population sheet holds only the non-key amounts. The panel therefore
            // compares the sample with the residual it was drawn from, not with the whole
            // population.
            ws.At(t, 6, "=" + fn + "(Population!E:E)").Num(Money);
            ws.At(t, 7, "=" + fn + "(Sample!C:C)").Num(Money);
            // Difference is population minus sample. Column J tests its absolute value against the
            // limit in I, so a difference of -40 against a limit of 50 reads "Yes".
            ws.At(t, 8, $"=F{t}-G{t}").Num(Money).Bold();
            ws.At(t, 9, p.Limit).Num(Money);
            ws.At(t, 10, $"=IF(ABS(H{t})<=I{t},\"Yes\",\"No\")").Bold();
            t++;
        }
        // Covers just the three statistic rows, from the row below the panel header to the last
        // row written.
        ws.ColourWhenEqual($"J{facts + 1}:J{t - 1}", "\"Yes\"", GreenFill);
        ws.ColourWhenEqual($"J{facts + 1}:J{t - 1}", "\"No\"",  AmberFill);

        // Places the note one blank row below whichever block is longer, facts or panel.
        int n = Math.Max(r, t) + 1;
        ws.At(n++, 2, Lit(
            run.WithinTolerance
                ? $"{run.Draws:N0} random selections were drawn and the one closest to the population is " +
                  "the one listed; its mean, median and standard deviation each fall within the tolerance above. " +
                  "Every item had a chance of selection on every draw, and no item was substituted for another — " +
                  "each draw is a whole random sample and this is one of them, entire."
                : $"{run.Draws:N0} draws were taken and none fell inside the tolerance on all three; the " +
                  "closest is the one listed. A larger sample, a stratified draw, or a lower key-item " +
                  "threshold will each close the gap. The sample is still a random one.")).Italic(10);
        ws.At(n, 2, Lit(
            "The standard deviation is STDEVP — divisor N — on both sides, as in the firm's own sheet.")).Italic(10);

        ws.SetWidths(3, 30, 24, 4, 18, 16, 16, 16, 16, 10);
    }

    private static void Listing(XlsxBook.Sheet ws, IReadOnlyList<SampleItem> items,
        IReadOnlyList<string> extra, IReadOnlyDictionary<int, double> errors)
    {
        ws.At(1, 1, Lit("Sl. No")).Bold().Fill(HeadFill);
        ws.At(1, 2, Lit("Voucher / reference")).Bold().Fill(HeadFill);
        ws.At(1, 3, Lit("Amount")).Bold().Fill(HeadFill);
        ws.At(1, 4, Lit("Row")).Bold().Fill(HeadFill);
        ws.At(1, 5, Lit("Misstatement found")).Bold().Fill(HeadFill);
        for (int i = 0; i < extra.Count; i++) ws.At(1, 6 + i, Lit(extra[i])).Bold().Fill(HeadFill);

        int r = 2;
        foreach (var it in items)
        {
            // The serial number counts from 1 down the listing, while column D keeps the item's
            // row in the source population.
            ws.At(r, 1, r - 1);
            ws.At(r, 2, Lit(it.Ref));
            ws.At(r, 3, it.Amount).Num(Money);
            ws.At(r, 4, it.Line);
            // Errors are looked up by source row. Amounts within 0.005 of zero count as no
            // misstatement and the cell stays blank.
            if (errors.TryGetValue(it.Line, out double mis) && Math.Abs(mis) > 0.005)
                ws.At(r, 5, mis).Num(Money);
            // Bounded by both counts: an item with fewer extra values than headers leaves cells
            // blank, and values beyond the headers are dropped.
            for (int i = 0; i < it.Extra.Count && i < extra.Count; i++) ws.At(r, 6 + i, Lit(it.Extra[i]));
            r++;
        }
        // Keeps the header row in view while scrolling.
        ws.Freeze = "A2";
        ws.SetWidths(8, 28, 16, 8, 18);
    }

    private static void Population(XlsxBook.Sheet ws, SampleRun run, IReadOnlyList<string> extra)
    {
        ws.At(1, 1, Lit("Row")).Bold().Fill(HeadFill);
        ws.At(1, 2, Lit("Voucher / reference")).Bold().Fill(HeadFill);
        ws.At(1, 3, Lit("Amount")).Bold().Fill(HeadFill);
        ws.At(1, 4, Lit("Selection")).Bold().Fill(HeadFill);
        ws.At(1, 5, Lit("Sampled from")).Bold().Fill(HeadFill);
        for (int i = 0; i < extra.Count; i++) ws.At(1, 6 + i, Lit(extra[i])).Bold().Fill(HeadFill);

        // Membership is by source row number, so each Line is taken to identify one population
        // item.
        var keyLines = new HashSet<int>(run.KeyItems.Select(i => i.Line));
        var sampled  = new HashSet<int>(run.Sample.Select(i => i.Line));

        int r = 2;
        foreach (var it in run.Population)
        {
            bool key = keyLines.Contains(it.Line);
            ws.At(r, 1, it.Line);
            ws.At(r, 2, Lit(it.Ref));
            ws.At(r, 3, it.Amount).Num(Money);
            // A key item is labelled as such even if the same row also appears in the sample.
            ws.At(r, 4, Lit(key ? "Key item" : sampled.Contains(it.Line) ? "Sample" : ""));
            // Key items are left out of column E, the column the Basis panel reads as the
            // population side.
            if (!key) ws.At(r, 5, it.Amount).Num(Money);
            for (int i = 0; i < it.Extra.Count && i < extra.Count; i++) ws.At(r, 6 + i, Lit(it.Extra[i]));
            r++;
        }
        // Math.Max keeps the range valid when the population is empty: r stays 2, and D2:D1 would
        // run backwards.
        ws.ColourWhenEqual($"D2:D{Math.Max(2, r - 1)}", "\"Sample\"", GreenFill);
        ws.Freeze = "A2";
        ws.SetWidths(8, 28, 16, 12, 16);
    }
}
