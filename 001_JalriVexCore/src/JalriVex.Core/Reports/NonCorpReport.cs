namespace JalriVex.Core.Reports;

/// <summary>The independent auditor's report for a <em>non-company</em> that is still audited under SA 700: an LLP, a society, a proprietor's firm, an AOP or BOI, or a HUF.</summary>
/// <remarks>
/// <para><b>This is SA 700, not the CARO 2020 section 143(11).</b> The Companies (Auditor's Report) Order, 2020 under section 143(11) applies to <em>companies</em> only (CARO 2020 para 1). An LLP, a society, a proprietor's firm and a HUF are not companies, so that report does not exist for them. This report has no CARO paragraphs at all.</para>
/// </remarks>
public static class NonCorpReport
{
    // One sentence, reused in several paragraphs.
    private const string Framework =
        "the Accounting Standards issued by the Institute of Chartered Accountants of India and other accounting principles generally accepted in India";

    /// <summary>
    /// Gathers what every section branches on: the form's wording, whether a cash-flow statement
    /// exists, and the opinion type.
    /// </summary>
    private static Facts Read(Engagement eng)
    {
        var e = Ent.For(eng.EntityForm);
        // Cash flows are included unless the engagement marks them not applicable.
        bool cf = !eng.CashFlowNa;
        return new Facts(e, cf, AuditReport.Opinion(eng));
    }

    /// <summary>"the Balance Sheet as at {YEAR_END}, the Statement of Profit and Loss and the Statement of Cash Flows for the year then ended".</summary>
    /// <remarks>A Disclaimer of Opinion does not suppress the list of statements: the auditor still names what the entity's financial statements comprise, but expresses no opinion on them. The opinion paragraph — not this list — is where the suppression happens.</remarks>
    private static string Statements(Facts f)
    {
        // Without cash flows this gives "the Balance Sheet as at {YEAR_END} and the Statement of
        // Profit and Loss for the year then ended".
        var parts = new List<string> { "the Balance Sheet as at {YEAR_END}", "the Statement of Profit and Loss" };
        if (f.Cf) parts.Add("the Statement of Cash Flows");
        return Join(parts) + " for the year then ended";
    }

    /// <summary>"of the state of affairs of X as at {YEAR_END}, and its profit / (loss) and its cash flows for the year ended on that date".</summary>
    private static string TrueAndFairOf(Facts f)
    {
        var parts = new List<string> { "its profit / (loss)" };
        if (f.Cf) parts.Add("its cash flows");
        // Without cash flows the tail reads "and its profit / (loss) for the year ended on that
        // date."
        return $"of the state of affairs of {f.E.The} as at {{YEAR_END}}, and {Join(parts)} for the year ended on that date.";
    }

    /// <summary>"a, b and c". A one-element list is itself; more lists read correctly.</summary>
    private static string Join(List<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
    };

    /// <summary>
    /// Blocks are added in the order they print: opinion, basis, going concern, emphasis of matter,
    /// key audit matters, other matters, the two responsibilities sections, the LLP's statutory
    /// report, then any warning.
    /// </summary>
    public static Document Build(ClientDocument doc, Engagement eng)
    {
        var f = Read(eng);
        var r = eng.Report;
        var blocks = new List<Block>();

        // The comprise-list is built from the engagement's facts, so an engagement with no cash-flow statement reports only the statements it has (see Statements above).
        var audited = f.Disclaimer ? "We were engaged to audit" : "We have audited";
        var scope = $"{audited} the accompanying financial statements of {{COMPANY}} (\"{f.E.The}\"), which comprise {Statements(f)}, and notes to the financial statements, including a summary of material accounting policies " +
                    $"and other explanatory information.";

        // The default arm takes "Unmodified" and every value not named above, and gives the
        // unmodified wording.
        var opinionText = f.Opinion switch
        {
            "Qualified"  => "In our opinion and to the best of our information and according to the explanations given to us, " +
                            "except for the effects / possible effects of the matter described in the Basis for Qualified Opinion section of our report, " +
                            $"the aforesaid financial statements give a true and fair view in conformity with {Framework}, " +
                            TrueAndFairOf(f),
            "Adverse" => "In our opinion and to the best of our information and according to the explanations given to us, " +
                            "because of the significance of the matter described in the Basis for Adverse Opinion section of our report, " +
                            $"the aforesaid financial statements do not give a true and fair view in conformity with {Framework}, " +
                            TrueAndFairOf(f),
            "Disclaimer" => $"We do not express an opinion on the accompanying financial statements of {f.E.The}. Because of the significance of the matter described in the Basis for Disclaimer of Opinion section of our report, we have not been able to obtain sufficient appropriate audit evidence to provide a basis for an audit opinion on these financial statements.",
            _ => "In our opinion and to the best of our information and according to the explanations given to us, " +
                            $"the aforesaid financial statements give a true and fair view in conformity with {Framework}, " +
                            TrueAndFairOf(f),
        };

        // Only the heading changes for a Disclaimer. The scope paragraph stays first, ahead of the
        // opinion text.
        blocks.Add(Block.Of(f.Disclaimer ? "Disclaimer of Opinion" : "Opinion", scope, opinionText));

        // The qualification, adverse or disclaimed matter is set out here. The opinion says a matter gives rise to a qualification, adverse opinion or disclaimer; without this the reader is sent to a section that is not where they are.
        var basis = new List<Para>();
        if (f.Modified)
            basis.Add(new Para(ReportText.Or(r.Basis, "[Describe the matter giving rise to the modification, and quantify its effect on the financial statements.]")));
        // The independence paragraph is written once and used on every opinion except the Disclaimer, whose responsibilities section carries it. A Disclaimer of Opinion does not state that the audit was conducted in accordance with SAs, nor that the evidence obtained is sufficient and appropriate.
        var indep = new Para($"We are independent of {f.E.The} in accordance with the Code of Ethics issued by the Institute of Chartered Accountants of India together with the ethical requirements that are relevant to our audit of the financial statements, and we have fulfilled our other ethical responsibilities in accordance with these requirements and the Code of Ethics.");

        // A Disclaimer is always modified, so its basis block holds only the matter paragraph. For
        // the other opinions the three standard paragraphs follow the matter in this order.
        if (!f.Disclaimer)
        {
            basis.Add(new Para("We conducted our audit of the financial statements in accordance with the Standards on Auditing (SAs) issued by the Institute of Chartered Accountants of India. Our responsibilities under those Standards are further described in the Auditor's Responsibilities for the Audit of the Financial Statements section of our report."));
            // The same independence sentence is written out again in DisclaimerResponsibilities,
            // so a wording change has to be made in both places.
            basis.Add(indep);
            basis.Add(new Para("We believe that the audit evidence we have obtained is sufficient and appropriate to provide a basis for our opinion on the financial statements."));
        }

        // The opinion text names its "Basis for ... Opinion" section, so the heading returned here
        // has to match that name.
        blocks.Add(new Block(AuditReport.BasisHeading(eng), basis));

        // The text names the note and the events or conditions it describes.
        if (AuditReport.HasGoingConcernSection(eng))
        {
            // With no note number, the underscores leave a blank for the number to be written in
            // by hand.
            blocks.Add(Block.Of("Material Uncertainty Related to Going Concern",
                $"We draw attention to Note {ReportText.Or(r.GcNote, "____________")} to the financial statements, which indicates {ReportText.Or(r.GcText, "the events or conditions set out therein")}. As stated in that note, these events or " +
                $"conditions indicate that a material uncertainty exists that may cast significant doubt on {f.E.The}'s ability to continue as a going concern. Our opinion is not modified in respect of this matter."));
        }

        // Below the going-concern block, matching ICAI's order: Material Uncertainty Related to Going Concern, then Emphasis of Matter, then the key audit matters.
        if (r.Eom.Count > 0)
        {
            blocks.Add(new("Emphasis of Matter", [.. r.Eom.Select(m =>
            {
                // A blank or whitespace-only note drops the "We draw attention to Note" lead-in
                // and uses the matter text alone.
                var text = m.Note.Trim().Length > 0
                    ? $"We draw attention to Note {m.Note.Trim()} to the financial statements, which describes {ReportText.Or(m.Text, "the matter set out therein")}"
                    : ReportText.Or(m.Text, "[Describe the matter emphasised]");
                // Every trailing full stop is stripped before one is added, so "the fire" and "the
                // fire." both end as "the fire. Our opinion is not modified in respect of this
                // matter."
                return new Para($"{text.TrimEnd('.')}. Our opinion is not modified in respect of this matter.");
            })]));
        }

        if (r.Kam.Count > 0)
        {
            // The fixed introduction comes first. Each matter then follows as a bold heading taken
            // from its Note, with its description under it.
            var paras = new List<Para> { new("Key audit matters are those matters that, in our professional judgement, were of most significance in our audit of the financial statements of the current period. These matters were addressed in the context of our audit of the financial statements as a whole, and in forming our opinion thereon, and we do not provide a separate opinion on these matters. We have determined the matters described below to be the key audit matters to be communicated in our report.") };
            foreach (var m in r.Kam)
            {
                paras.Add(Para.Head(ReportText.Or(m.Note, "[Key audit matter]")));
                paras.Add(new(ReportText.Or(m.Text, "[Describe the matter and how it was addressed in the audit.]")));
            }
            blocks.Add(new("Key Audit Matters", paras));
        }

        // Text in OtherMatters replaces the branch-components paragraph rather than adding to it.
        // With both empty, the Other Matters block is left out.
        var other = r.OtherMatters.Trim().Length > 0 ? r.OtherMatters.Trim() : ComponentsPara(eng);
        if (other.Length > 0) blocks.Add(Block.Of("Other Matters", other));

        // This gives "financial position and financial performance", or "financial position,
        // financial performance and cash flows" when a cash-flow statement is present.
        var fairView = new List<string> { "financial position", "financial performance" };
        if (f.Cf) fairView.Add("cash flows");
        // Among the forms in Ent.For, only the LLP has a statute, so only an LLP's management
        // paragraph cites section 34(3).
        var responsible = f.E.Statute.Length > 0
            ? $"{f.E.MgmtCap} of {f.E.The} are responsible, under section 34(3) of {f.E.Statute}, for the preparation of these "
            : f.E.MgmtCap + " of " + f.E.The + " are responsible for the preparation of these ";
        blocks.Add(Block.Of("Responsibilities of Management for the Financial Statements",
            responsible + "financial statements that give a true and fair view of the " + Join(fairView) + " of " + f.E.The + " in accordance with " + Framework + ". This responsibility also includes maintenance of adequate accounting records for safeguarding the assets of " + f.E.The + " and for preventing and detecting frauds and other irregularities; selection and application of appropriate accounting policies; making judgements and estimates that are reasonable and prudent; "
            + "and the design, implementation and maintenance of adequate internal financial controls that were operating effectively for ensuring the accuracy and completeness of the accounting records, relevant to the preparation and presentation of the financial statements that give a true and fair view and are free from material misstatement, whether due to fraud or error.",
            "In preparing the financial statements, " + f.E.Mgmt + " are responsible for assessing " + f.E.The + "'s ability to continue as a going concern, disclosing, as applicable, matters related to going concern and using the going concern basis of accounting unless " + f.E.Mgmt +
                " either intend to liquidate " + f.E.The + " or to cease operations, or have no realistic alternative but to do so.",
            f.E.MgmtCap + " are also responsible for overseeing " + f.E.The + "'s financial reporting process."));

        // On a Disclaimer of Opinion the section carries a short statement in place of the long form.
        blocks.Add(new("Auditor's Responsibilities for the Audit of the Financial Statements",
            f.Disclaimer ? DisclaimerResponsibilities(f) : AuditorResponsibilities(f)));

        // Only an entity with a governing statute (the LLP) gets the statutory report, including the designated partners' Statement of Account and Solvency under section 34(2) and rule 24. The other forms carry no such section.
        if (f.E.Statute.Length > 0)
            blocks.Add(Block.Of("Report on Other Legal and Regulatory Requirements",
                        "As required by " + f.E.Statute + " and the rules made thereunder, we report that:",
                        "(a) We have sought and obtained all the information and explanations which to the best of our knowledge and belief were necessary for the purposes of our audit.",
                        "(b) In our opinion, proper books of account as required by law have been kept by " + f.E.The + " so far as it appears from our examination of those books.",
                        "(c) The Balance Sheet and the Statement of Profit and Loss dealt with by this report are in agreement with the books of account.",
                        "(d) The Statement of Account and Solvency for the year ended {YEAR_END}, required by section 34(2) of the said Act and rule 24 of the Limited Liability Partnership Rules, 2009, has been drawn up by the designated partners and is annexed to these financial statements."));

        // Only the Society form carries a warning. It is added after every other block and has no
        // heading, so it is the last block in the report body.
        if (f.E.Warning.Length > 0)
            blocks.Add(Block.Of("", f.E.Warning));

        // The addressee line comes before the report heading. Its {COMPANY} is filled along with
        // the rest.
        var preamble = new List<Para>
        {
            new(f.E.Addressee),
            Para.Head("Report on the Audit of the Financial Statements"),
        };

        // Placeholders such as {COMPANY} and {YEAR_END} stay literal through every block above and
        // are replaced only here. That is why the interpolated strings double their braces: a
        // single brace would make C# read the name as an expression.
        return Filled(new Document("INDEPENDENT AUDITOR'S REPORT", preamble, blocks), doc, eng);
    }

    /// <summary>The fixed paragraph used when other auditors audited branches included in the financial statements. Empty when there are no branch components.</summary>
    private static string ComponentsPara(Engagement eng)
    {
        // With no components the empty string means there is no Other Matters block unless
        // OtherMatters is filled.
        if (eng.Components.Count == 0) return "";
        var n = eng.Components.Count;
        // One component reads "1 branch" and any other count reads "branches". For example, 3
        // gives "3 branches" and "these branches".
        var es = n == 1 ? "" : "es";
        return $"We did not audit the financial statements of {n} branch{es} included in the financial statements, whose financial " +
               $"statements reflect the total assets, total revenues and net cash flows set out in the accompanying statement of components. These financial statements have been audited by other auditors whose reports have been furnished to us by the Management, and our opinion, in so far as it relates to the amounts and disclosures included in respect of these branch{es}, is based solely on the reports of such other auditors. Our opinion is not modified in respect of this matter.";
    }

    // The long form — materiality, judgement and the risk of non-detection — used for every opinion except a Disclaimer.
    private static List<Para> AuditorResponsibilities(Facts f) =>
    [
        new("Our objectives are to obtain reasonable assurance about whether the financial statements as a whole are free from material misstatement, whether due to fraud or error, and to issue an auditor's report that includes our opinion. Reasonable assurance is a high level of assurance, but is not a guarantee that an audit conducted in accordance with SAs will always detect a material misstatement when it exists. Misstatements can arise from fraud or error and are considered material if, individually or in the aggregate, they could reasonably be expected to influence the economic decisions of users taken on the basis of these financial statements."),
        new("As part of an audit in accordance with SAs, we exercise professional judgement and maintain professional scepticism throughout the audit. We also:"),
        new("Identify and assess the risks of material misstatement of the financial statements, whether due to fraud or error, design and perform audit procedures responsive to those risks, and obtain audit evidence that is sufficient and appropriate to provide a basis for our opinion. The risk of not detecting a material misstatement resulting from fraud is higher than for one resulting from error, as fraud may involve collusion, forgery, intentional omissions, misrepresentations, or the override of internal control.", 1),
        new("Obtain an understanding of internal control relevant to the audit in order to design audit procedures that are appropriate in the circumstances, but not for the purpose of expressing an opinion on the effectiveness of " + f.E.The + "'s internal control.", 1),
        new("Evaluate the appropriateness of accounting policies used and the reasonableness of accounting estimates and related disclosures made by " + f.E.Mgmt + ".", 1),
        new("Conclude on the appropriateness of " + f.E.Mgmt + "' use of the going concern basis of accounting and, based on the audit evidence obtained, whether a material uncertainty exists related to events or conditions that may cast significant doubt on " + f.E.The + "'s ability to continue as a going concern. If we conclude that a material uncertainty exists, we are required to draw attention in our auditor's report to the related disclosures in the financial statements or, if such disclosures are inadequate, to modify our opinion. Our conclusions are based on the audit evidence obtained up to the date of our auditor's report. However, future events or conditions may cause " + f.E.The + " to cease to continue as a going concern.", 1),
        new("Evaluate the overall presentation, structure and content of the financial statements, including the disclosures, and whether the financial statements represent the underlying transactions and events in a manner that achieves fair presentation.", 1),
        new("We communicate with " + f.E.Mgmt + " regarding, among other matters, the planned scope and timing of the audit and significant audit findings, including any significant deficiencies in internal control that we identify during our audit."),
    ];

    /// <summary>SA 700 (Revised), illustrative "Disclaimer of Opinion" report. The long-form "Auditor's Responsibilities" the unmodified report carries is replaced by a short statement that the auditor's responsibility is to audit and report, and that "because of the matter described in the Basis for Disclaimer of Opinion section" the auditor was not able to obtain sufficient appropriate audit evidence to provide a basis for an audit opinion.</summary>
    private static List<Para> DisclaimerResponsibilities(Facts f) =>
    [
        new("Our responsibility is to conduct an audit of the financial statements in accordance with the Standards on Auditing issued by the Institute of Chartered Accountants of India and to issue an auditor's report. However, because of the matter described in the Basis for Disclaimer of Opinion section of our report, we were not able to obtain sufficient appropriate audit evidence to provide a basis for an audit opinion on these financial statements."),
        new($"We are independent of {f.E.The} in accordance with the Code of Ethics issued by the Institute of Chartered Accountants of India together with the ethical requirements that are relevant to our audit of the financial statements, and we have fulfilled our other ethical responsibilities in accordance with these requirements and the Code of Ethics."),
    ];

    /// <summary>
    /// Only paragraph text is filled. The title and block headings pass through unchanged, so a
    /// placeholder put in a heading would reach the reader unreplaced. The with expression keeps
    /// each paragraph's Level and Bold.
    /// </summary>
    private static Document Filled(Document d, ClientDocument doc, Engagement eng) =>
        new(d.Title,
            d.Preamble.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList(),
            d.Blocks.Select(b => new Block(b.Heading, b.Paras.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList())).ToList());

    /// <summary>Who the report is addressed to and how management is described, per form, with the governing statute and any warning the report carries.</summary>
    private sealed record Ent(string The, string TheCap, string Addressee, string Mgmt, string MgmtCap, string Statute = "", string Warning = "")
    {
        /// <summary>
        /// Matching is exact and case-sensitive. Any other string, including an empty one, falls to
        /// the partnership-firm wording.
        /// </summary>
        public static Ent For(string entityForm) => entityForm switch
        {
            "LLP"         => new("the LLP", "The LLP", "To the Partners of {COMPANY}", "the Designated Partners", "The Designated Partners",
                // An LLP's accounts and its Statement of Account and Solvency are governed by section 34 of the LLP Act.
                "the Limited Liability Partnership Act, 2008"),
            "Society"     => new("the Society", "The Society", "To the Members of {COMPANY}", "the Committee of Management", "The Committee of Management",
                "", "[This report is issued under SA 700 only. A co-operative society is audited under the co-operative societies Act of its State, which additionally requires an audit memorandum, a classification award and schedules of defects, overdue debts and irregular payments in the form that Act prescribes. This software does not generate any of those; they must be prepared separately before the audit is complete.]"),
            "Proprietorship"  => new("the Entity", "The Entity", "To the Proprietor of {COMPANY}", "the Proprietor", "The Proprietor"),
            "AOP-BOI"         => new("the Association", "The Association", "To the Members of {COMPANY}", "the Governing Body", "The Governing Body"),
            "HUF"             => new("the Hindu Undivided Family", "The Hindu Undivided Family", "To the Karta of {COMPANY}", "the Karta", "The Karta"),
            _                 => new("the Firm", "The Firm", "To the Partners of {COMPANY}", "the Partners", "The Partners"),
        };
    }

    private sealed record Facts(Ent E, bool Cf, string Opinion)
    {
        /// <summary>
        /// Any value other than exactly "Unmodified" counts as modified, so Qualified, Adverse and
        /// Disclaimer all get the matter paragraph in the basis block.
        /// </summary>
        public bool Modified => Opinion != "Unmodified";
        public bool Disclaimer => Opinion == "Disclaimer";
    }

}

/// <summary>A paragraph of body text. <paramref name="Level"/> indents it.</summary>
public sealed record Para(string Text, int Level = 0, bool Bold = false)
{
    /// <summary>
    /// A heading paragraph is an ordinary paragraph with Bold set.
    /// </summary>
    public static Para Head(string text, int level = 0) => new(text, level, true);
}
