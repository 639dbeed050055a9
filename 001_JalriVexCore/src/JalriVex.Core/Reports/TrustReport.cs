/*
 * Builds the trust audit report as a Document: Form 10B when the engagement's TrustForm is exactly
 * "10B", else Form 10BB. Build assembles the opening paragraphs, a particulars block from
 * ClauseObservations, an opinion block shaped by AuditReport.Opinion, optional observation and
 * other-matters blocks, and the form heading. Tokens such as {COMPANY} and {YEAR_END} stay literal
 * until Filled replaces them in one final pass.
 */
namespace JalriVex.Core.Reports;

/// <summary>
/// Audit report for trusts, charities and institutions — the Sec.12A/10(23C)
/// qualification audit: Form 10B where the engagement is set to it, else Form 10BB.
/// </summary>
public static class TrustReport
{
    /// <summary>True when the engagement is set to Form 10B.</summary>
    static bool Is10B(Engagement eng) => eng.TrustForm == "10B";

    /// <summary>True for a trust audit whose form is neither 10B nor 10BB.</summary>
    public static bool NotDetermined(Engagement eng) =>
        eng.AuditType == "Trust Audit" && eng.TrustForm is not ("10B" or "10BB");

    public static Document Build(ClientDocument doc, Engagement eng)
    {
        // Any TrustForm other than "10B", including an unset one, produces the 10BB wording and
        // title.
        bool f10b = Is10B(eng);
        var opinion = AuditReport.Opinion(eng);
        // Any opinion but "Unmodified" counts as modified, so "Disclaimer" sets both flags. It
        // gets the disclaimer sentence, no (i)/(ii) lines, and still the basis paragraph.
        bool modified = opinion != "Unmodified";
        bool disclaimer = opinion == "Disclaimer";
        var report = eng.Report;
        string fi = "the above named fund or trust or institution or university or other educational institution or hospital or other medical institution";

        // The third paragraph points at serial number 14 of the Annexure for 10B and at row 11 for
        // 10BB.
        var paras = new List<Para>
        {
            new("We have examined the balance sheet of {COMPANY} as at {YEAR_END}, and the Income and Expenditure account for the year ended on that date, which are in agreement with the books of account maintained by the said fund or trust or institution or university or other educational institution or hospital or other medical institution."),
            new("We have obtained all the information and explanations to the best of our knowledge and belief which were necessary for the purposes of the audit."),
            new($"In our opinion, proper books of account have been maintained at the registered office of {fi} at " +
                $"the address mentioned at {(f10b ? "serial number 14" : "row 11")} of the Annexure."),
        };

        // The opening paragraphs sit in a block with an empty heading.
        var blocks = new List<Block> { new("", paras) };

        // ---- Particulars annexed hereto ------------------------------------
        var obs = ClauseObservations(eng);
        // The sentence ends with a full stop when no clause has observations, else it introduces
        // the lettered list.
        var part = new List<Para>
        {
            new("In our opinion and to the best of our information and according to the explanations given to us, the particulars given in the Annexure are true and correct" +
                (obs.Count == 0 ? "." : ", subject to the following observations or qualifications:")),
        };
        // Observations are lettered from (a); i % 26 wraps, so the 27th is lettered (a) again.
        foreach (var (i, o) in obs.Index())
            part.Add(new Para($"({(char)('a' + i % 26)}) {o}", 1));
        blocks.Add(new Block("Particulars annexed hereto", part));

        // ---- Opinion on the accounts ---------------------------------------
        var op = new List<Para>
        {
            new(disclaimer
                ? "Because of the significance of the matter described below, we have not been able to obtain sufficient appropriate audit evidence to provide a basis for an audit opinion on the said accounts, and accordingly we do not express an opinion on them."
                : "In our opinion and to the best of our information, and according to the information given to us, the said accounts give a true and fair view" +
                  (modified ? ", subject to the observations or qualifications set out below —" : " —")),
        };
        if (!disclaimer)
        {
            // Inside an interpolated string the doubled braces yield the literal {YEAR_END} token,
            // which Filled replaces later. The next line is a plain string, so single braces are
            // enough.
            op.Add(new($"(i) in the case of the balance sheet, of the state of affairs of {fi} as at {{YEAR_END}}; and", 1));
            op.Add(new("(ii) in the case of the Income and Expenditure account, of the income and application of its accounting year ending on {YEAR_END}.", 1));
        }
        // A blank Basis becomes a bracketed instruction for the preparer to replace.
        if (modified)
            op.Add(new(ReportText.Or(report.Basis,
                "[State the observation or qualification, and the reasons for it. Note 3 to the form requires the reasons to be stated wherever a matter is answered in the negative or with a qualification.]")));
        blocks.Add(new Block("Opinion on the accounts", op));

        // ---- Other observations --------------------------------------------
        if (report.Eom.Count > 0)
            blocks.Add(new Block("Other observations",
                report.Eom.Select(m => new Para(ReportText.Or(m.Text, "[Describe the matter]"))).ToList()));

        // Trimming first drops text that is only whitespace.
        if (report.OtherMatters.Trim().Length > 0)
            blocks.Add(Block.Of("Other matters", report.OtherMatters.Trim()));

        blocks.Add(Block.Of("", "The prescribed particulars are annexed hereto."));

        // ---- Form heading --------------------------------------------------
        var head = new List<Para> { new("[See rules 16CC and 17B]") };
        // The full statutory form heading goes into the preamble under the rule reference.
        head.Add(Para.Head(
            "Audit report under clause (b) of the tenth proviso to clause (23C) of " +
            "section 10 and sub-clause (ii) of clause (b) of sub-section (1) of section " +
            "12A of the Income-tax Act, 1961, in the case of a fund or trust or " +
            "institution or any university or other educational institution or any " +
            "hospital or other medical institution which is required to be audited", 0));
        // {FY} is replaced with the engagement's FinancialYear text as stored.
        head.Add(new Para("Name of the assessee: {COMPANY}    Previous year: {FY}"));

        // Filled must run last, because every token is placed before this point.
        return Filled(new Document("FORM No. " + (f10b ? "10B" : "10BB"), head, blocks), doc, eng);
    }

    /// <summary>Every clause that has something to report, in the order the
    /// Annexure asks them.</summary>
    public static List<string> ClauseObservations(Engagement eng)
    {
        var outp = new List<string>();
        // Only the rows that WorkpaperList.Visible returns are checked, in its order. A missing
        // workpaper or blank observations is skipped; row 5 with "Not maintained" gives "Clause 5
        // — Not maintained".
        foreach (var row in WorkpaperList.Visible(eng))
        {
            string o = eng.Workpapers.GetValueOrDefault(row.Key)?.Observations.Trim() ?? "";
            if (o.Length > 0) outp.Add("Clause " + row.Num + " — " + o);
        }
        return outp;
    }

    /// <summary>
    /// Each Para is copied with its Text filled. Block headings and the title are not filled, so
    /// tokens placed there would stay literal.
    /// </summary>
    static Document Filled(Document d, ClientDocument doc, Engagement eng) => new(
        d.Title,
        d.Preamble.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList(),
        d.Blocks.Select(b => new Block(b.Heading,
            b.Paras.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList())).ToList());
}
