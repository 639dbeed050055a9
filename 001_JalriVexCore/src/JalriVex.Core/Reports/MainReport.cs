/*
 * Turns an engagement's recorded answers into the wording of an audit report, returned as a
 * Document made of a title, preamble paragraphs and headed blocks of paragraphs. Build picks the
 * form by report kind: Statutory assembles the company form, Tax or Form26 the income-tax forms,
 * and the other kinds are handed to their own builders. The company form reads the engagement once
 * into a Facts record, and its flags (group, Ind AS, cash flows, opinion) steer the helpers that
 * vary the wording. Text is written with placeholders such as {COMPANY}, {YEAR_END} and
 * {FY_START}, and Statutory, Tax and Form26 each pass their Document through Filled as their last
 * step, so placeholders stay literal until then.
 */
namespace JalriVex.Core.Reports;

/// <summary>The main report, taken from the engagement. Each form is an entity's statutory auditor's report or
/// audit report.</summary>
public static class MainReport
{
    /// <summary>Builds the main report for the engagement's report kind. Each form is an entity's statutory
    /// auditor's report or audit report.</summary>
    public static Document Build(ClientDocument doc, Engagement eng) => eng.Profile.Report switch
    {
        // Form 3CA / 3CB under section 44AB read with rule 6G, or Form No. 26 under the Income-tax Act, 2025.
        ReportKind.Form3CD => Tax(doc, eng),
        // The non-corporate entity statutory audit (NonCorpReport).
        ReportKind.NonCorporate => NonCorpReport.Build(doc, eng),
        // A bank branch's statutory audit (BankBranchReport).
        ReportKind.BankBranch => BankBranchReport.Build(doc, eng),
        // A charitable trust's or institution's audit report (TrustReport).
        ReportKind.Trust => TrustReport.Build(doc, eng),
        _ => Statutory(doc, eng),
    };

    /// <summary>What the engagement's answers decide. Each is a condition the wording is assembled from.</summary>
    static Facts Read(Engagement eng) => new(
        Cfs: eng.IsConsol,
        Ind: (eng.AccountingStandard ?? "AS") == "Ind AS",
        Cf: !eng.CashFlowNa,
        Opinion: AuditReport.Opinion(eng));

    /// <summary>The list of statements the opinion paragraph names: the statement of changes in equity under Ind AS
    /// (Ind AS 1.10(f)), and the statement of cash flows where one is part of the set.</summary>
    static string Statements(Facts f)
    {
        // The balance sheet and the profit and loss statement are listed for every report. Ind AS
        // adds the OCI wording and the statement of changes in equity, and Cf adds cash flows.
        // Example, standalone Ind AS with cash flows: four parts, joined as "the Balance Sheet as
        // at {YEAR_END}, the Statement of Profit and Loss (including Other Comprehensive Income),
        // the Statement of Changes in Equity and the Statement of Cash Flows".
        var parts = new List<string> { "the " + f.C + "Balance Sheet as at {YEAR_END}" };
        parts.Add(f.Ind ? "the " + f.C + "Statement of Profit and Loss (including Other Comprehensive Income)"
            : "the " + f.C + "Statement of Profit and Loss");
        if (f.Ind) parts.Add("the " + f.C + "Statement of Changes in Equity");
        if (f.Cf) parts.Add("the " + f.C + "Statement of Cash Flows");
        // The closing phrase is added after joining, so it follows the last statement named,
        // whichever that is. {YEAR_END} in the first part stays a placeholder until Filled runs.
        return Join(parts) + " for the year then ended";
    }

    /// <summary>The closing of the opinion — what the financial statements show, per SA 700. Total comprehensive
    /// income and changes in equity are named under Ind AS, cash flows where a cash-flow statement is part of the
    /// set, and the group form speaks of the Group instead of the Company.</summary>
    static string TrueAndFairOf(Facts f)
    {
        // The profit item comes first in every case. The later items follow the same Ind AS and
        // cash-flow flags as Statements, so the opinion's list of statements and its true-and-fair
        // list stay in step. Example: a standalone AS report with cash flows gives "its profit /
        // (loss) and its cash flows".
        var items = new List<string> { "its profit / (loss)" };
        if (f.Ind) items.Add("total comprehensive income");
        if (f.Ind) items.Add("the changes in equity");
        if (f.Cf) items.Add("its cash flows");
        // Only the state of affairs names the Group in a consolidated report; other paragraphs
        // refer to the entity through Facts.Co, which gives "the Holding Company".
        string entity = f.Cfs ? "the Group" : "the Company";
        // The doubled braces in the interpolated string produce a literal {YEAR_END} placeholder,
        // which Filled replaces later.
        return $"of the state of affairs of {entity} as at {{YEAR_END}}, and {Join(items)} for the year ended on that date.";
    }

    /// <summary>The accounting framework the opinion names — the Indian Accounting Standards under section 133,
    /// only for a company that follows them (Ind AS).</summary>
    static string Framework(Facts f) => f.Ind
        ? "the Indian Accounting Standards prescribed under section 133 of the Act read with the Companies (Indian Accounting Standards) Rules, 2015, as amended, "
            + "and other accounting principles generally accepted in India"
        : "the accounting principles generally accepted in India";

    /// <summary>
    /// Joins a list in English style. No items gives an empty string, and one item is returned as
    /// is. Two or more items are joined with commas, with " and " before the last item. Example:
    /// [a, b, c] gives "a, b and c", and [a, b] gives "a and b".
    /// </summary>
    static string Join(List<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[parts.Count - 1],
    };

    /// <summary>A statutory auditor's report on a company's financial statements: the opinion, the basis of
    /// opinion, going concern and emphasis of matter, key audit matters where identified, other matters, other
    /// information, the responsibilities of management and of the auditor, and the report on other legal and
    /// regulatory requirements. The entity's details are filled in from the client file.</summary>
    static Document Statutory(ClientDocument doc, Engagement eng)
    {
        // Facts is read once and passed down. Every flag that changes the wording comes from this
        // one object, so the helpers agree with each other on group, framework, cash flows and
        // opinion.
        var f = Read(eng);
        // r holds the free-text answers from the report tab: basis, going concern, emphasis of
        // matter, key audit matters, other matters and the audit trail.
        var r = eng.Report;
        // Blocks are added in the order the report prints them, so reordering the Add calls below
        // reorders the report.
        var blocks = new List<Block>();

        // A disclaimer says the firm was engaged to audit rather than that it audited, because no
        // opinion follows.
        string audited = f.Disclaimer ? "We were engaged to audit" : "We have audited";
        // The opening sentence names the entity and its statements. The group form defines "the
        // Holding Company" and "the Group", and Facts.Co and the later paragraphs use those terms.
        string want = f.Cfs
            ? audited + " the accompanying consolidated financial statements of {COMPANY} (\"the Holding Company\") and its subsidiaries (the Holding "
                + "Company and its subsidiaries together referred to as \"the Group\"), which comprise " + Statements(f) + ", and notes to the consolidated "
                + "financial statements, including a summary of material accounting policies and other explanatory information (hereinafter referred to as "
                + "\"the consolidated financial statements\")."
            : audited + " the accompanying financial statements of {COMPANY} (\"the Company\"), which comprise " + Statements(f) + ", and notes to the "
                + "financial statements, including a summary of material accounting policies and other explanatory information.";
        // The opinion sentence is chosen by the opinion string. Qualified and Adverse each name
        // their own basis section, and Disclaimer states that no opinion is expressed. Any other
        // value, Unmodified included, gets the clean opinion. Framework and TrueAndFairOf finish
        // the sentence for the three forms that give an opinion.
        string opinion = f.Opinion switch
        {
            "Qualified" => "In our opinion and to the best of our information and according to the explanations given to us, except for the effects / possible "
                + "effects of the matter described in the Basis for Qualified Opinion section of our report, the aforesaid " + f.Fs + " give the information "
                + "required by the Companies Act, 2013 (\"the Act\") in the manner so required and give a true and fair view in conformity with " + Framework(f)
                + ", " + TrueAndFairOf(f),
            "Adverse" => "In our opinion and to the best of our information and according to the explanations given to us, because of the significance of the "
                + "matter described in the Basis for Adverse Opinion section of our report, the aforesaid " + f.Fs + " do not give the information required by "
                + "the Companies Act, 2013 (\"the Act\") in the manner so required and do not give a true and fair view in conformity with " + Framework(f) + ", "
                + TrueAndFairOf(f),
            "Disclaimer" => $"We do not express an opinion on the accompanying {f.Fs} of {f.Co}. Because of the significance of the matter "
                + $"described in the Basis for Disclaimer of Opinion section of our report, we have not been able to obtain sufficient appropriate audit evidence to provide a basis "
                + $"for an audit opinion on these {f.Fs}.",
            _ => "In our opinion and to the best of our information and according to the explanations given to us, the aforesaid " + f.Fs + " give the information "
                + "required by the Companies Act, 2013 (\"the Act\") in the manner so required and give a true and fair view in conformity with " + Framework(f)
                + ", " + TrueAndFairOf(f),
        };
        // The heading follows the disclaimer flag: a disclaimer reads "Disclaimer of Opinion", and
        // every other opinion reads "Opinion".
        blocks.Add(Block.Of(f.Disclaimer ? "Disclaimer of Opinion" : "Opinion", new[] { want, opinion }));

        var basis = new List<Para>();
        // Any opinion other than Unmodified opens the basis with the matter behind the
        // modification. That text comes from r.Basis, with a bracketed prompt paired with it in
        // ReportText.Or.
        if (f.Modified)
            basis.Add(new Para(ReportText.Or(r.Basis, "[Describe the matter giving rise to the modification, and quantify its effect on the financial statements.]")));
        // A disclaimer leaves out the sentences on SA conduct, independence and sufficient
        // evidence, because no basis for an opinion was obtained; its independence statement
        // appears under the auditor's responsibilities instead. For an unmodified opinion, this
        // branch alone fills the basis block.
        if (!f.Disclaimer)
        {
            basis.Add(new Para("We conducted our audit of the " + f.Fs + " in accordance with the Standards on Auditing (SAs) specified under section 143(10) of the Act. "
                + "Our responsibilities under those Standards are further described in the Auditor's Responsibilities for the Audit of the " + (f.Cfs ? "Consolidated " : "")
                + "Financial Statements section of our report."));
            basis.Add(new Para(Independence(f)));
            basis.Add(new Para("We believe that the audit evidence we have obtained is sufficient and appropriate to provide a basis for our opinion on the " + f.Fs + "."));
        }
        // The heading comes from AuditReport.BasisHeading for this engagement, while the
        // paragraphs are the ones gathered above.
        blocks.Add(new Block(AuditReport.BasisHeading(eng), basis));

        // The going-concern block is added only when AuditReport.HasGoingConcernSection holds. The
        // note number and the description come from r.GcNote and r.GcText, each paired with
        // alternative text in ReportText.Or.
        if (AuditReport.HasGoingConcernSection(eng))
            blocks.Add(Block.Of("Material Uncertainty Related to Going Concern",
                "We draw attention to Note " + ReportText.Or(r.GcNote, "____________") + " to the " + f.Fs + ", which indicates " + ReportText.Or(r.GcText, "the events or conditions set out therein") + ". As stated in that note, these events or "
                + "conditions indicate that a material uncertainty exists that may cast significant doubt on " + f.Co + "'s ability to "
                + "continue as a going concern. Our opinion is not modified in respect of this matter."));
        // Each emphasis item becomes one paragraph. If the note number is not blank after
        // trimming, the paragraph uses the "We draw attention to Note" form; otherwise the item's
        // text stands alone. All trailing full stops are trimmed before one is added, so "the fire
        // at the plant." ends in a single full stop before "Our opinion is not modified".
        if (r.Eom.Count > 0)
            blocks.Add(new Block("Emphasis of Matter", r.Eom.Select(m => new Para(
                (m.Note.Trim().Length > 0 ? $"We draw attention to Note {m.Note.Trim()} to the {f.Fs}, which describes {ReportText.Or(m.Text, "the matter set out therein")}" : ReportText.Or(m.Text, "[Describe the matter emphasised]")).TrimEnd('.') + ". "
                + "Our opinion is not modified in respect of this matter.")).ToList()));

        // Key audit matters are printed only when some were recorded and the opinion is not a
        // disclaimer. For a Private or Public company class, the lead paragraph adds that they are
        // given voluntarily; a Listed or unanswered class gets no such sentence.
        if (r.Kam.Count > 0 && !f.Disclaimer)
        {
            var kam = new List<Para> { new Para("Key audit matters are those matters that, in our professional judgement, were of most significance in our audit "
                + $"of the {f.Fs} of the current period. These matters were addressed in the context of our audit of the {f.Fs} as a whole, and in "
                + "forming our opinion thereon, and we do not provide a separate opinion on these matters. We have determined the matters described below to be "
                + "the key audit matters to be communicated in our report." + (eng.Report.CompanyClass is "Private" or "Public"
                    ? " Key audit matters are communicated here voluntarily: SA 701 is required of listed entities and of entities where the law or regulation requires it, and neither applies to the Company." : "")) };
            // Each matter adds a heading from its Note and a paragraph from its Text, so two
            // matters give four paragraphs after the lead paragraph.
            foreach (var m in r.Kam)
            { kam.Add(Para.Head(ReportText.Or(m.Note, "[Key audit matter]"))); kam.Add(new Para(ReportText.Or(m.Text, "[Describe the matter and how it was addressed in the audit.]"))); }
            blocks.Add(new Block("Key Audit Matters", kam));
        }

        // SA 600 (Revised) — the group auditor's report
        string otherMatters = r.OtherMatters.Trim().Length > 0 ? r.OtherMatters.Trim() : ComponentsPara(eng, f);
        // Typed other-matters text takes precedence over the generated components paragraph. The
        // block is left out only when both are empty, that is, when there is no typed text and no
        // components are listed.
        if (otherMatters.Length > 0) blocks.Add(Block.Of("Other Matters", otherMatters));

        // The other-information block ends with a sentence picked by OtherInformation. "Nothing",
        // "None" (Board's Report not yet available) and "Report" each have set wording. Any other
        // value, including no answer, prints a bracketed prompt rather than a conclusion.
        blocks.Add(Block.Of("Information Other than the Financial Statements and Auditor's Report Thereon",
            f.CoCap + "'s Board of Directors is responsible for the other information. The other information comprises the information included in the Board's Report "
                + "including Annexures to the Board's Report, but does not include the " + f.Fs + " and our auditor's report thereon.",
            "Our opinion on the " + f.Fs + " does not cover the other information and we do not express any form of assurance conclusion thereon.",
            $"In connection with our audit of the {f.Fs}, our responsibility is to read the other information and, in doing so, "
                + $"consider whether the other information is materially inconsistent with the {f.Fs} or our knowledge obtained during "
                + "the course of our audit, or otherwise appears to be materially misstated. If, based on the work we have performed, we conclude that there is a "
                + "material misstatement of this other information, we are required to report that fact."
                + (eng.Report.OtherInformation switch
                {
                    "Nothing" => " We have nothing to report in this regard.",
                    "None" => " The Board's Report is not available to us as at the date of this auditor's report. We will read it when it becomes "
                        + "available and, if we conclude that there is a material misstatement therein, we are required to communicate the matter to those charged "
                        + "with governance and take appropriate action.",
                    "Report" => " " + ReportText.Or(eng.Report.OtherInformationText, "[Describe the material misstatement of the other information that we are required to report.]"),
                    // Unanswered: asserting "nothing to report" on a document not yet seen is a conclusion without a basis.
                    _ => " [Not answered — state whether the other information was obtained before the date of this report and, if it was, whether there is anything to report on it. The Board's Report is usually not available at this date, and asserting that there is nothing to report on a document not yet seen is a conclusion without a basis.]",
                })));

        // The items covered by the Board's true-and-fair responsibility follow the same Ind AS and
        // cash-flow flags as the opinion. Example: AS without cash flows gives "financial position
        // and financial performance", and Ind AS with cash flows gives four items.
        var responsibilities = new List<string> { "financial position", f.Ind ? "financial performance including other comprehensive income" : "financial performance" };
        if (f.Ind) responsibilities.Add("changes in equity");
        if (f.Cf) responsibilities.Add("cash flows");
        // Under AS, the framework phrase is extended with the Accounting Standards under section
        // 133. Under Ind AS, Framework already names the section 133 standards, so nothing is
        // added.
        blocks.Add(Block.Of(
            "Responsibilities of Management and Those Charged with Governance for the " + (f.Cfs ? "Consolidated " : "") + "Financial Statements",
            f.CoCap + $"'s Board of Directors is responsible for the matters stated in section 134(5) of the Act with respect to the "
                + $"preparation of these {f.Fs} that give a true and fair view of the {Join(responsibilities)} of {(f.Cfs ? "the Group" : "the Company")} "
                + $"in accordance with {Framework(f)}" + (f.Ind ? "" : ", including the Accounting Standards specified under section 133 of the Act")
                + ". This responsibility also includes maintenance of adequate accounting records in accordance with the provisions of the Act for safeguarding "
                + "the assets of " + (f.Cfs ? "the Group" : "the Company") + " and for preventing and detecting frauds and other irregularities; selection and "
                + "application of appropriate accounting policies; making judgements and estimates that are reasonable and prudent; and the design, "
                + "implementation and maintenance of adequate internal financial controls that were operating effectively for ensuring the accuracy and "
                + "completeness of the accounting records, relevant to the preparation and presentation of the " + f.Fs + " that give a true and fair view and "
                + "are free from material misstatement, whether due to fraud or error.",
            $"In preparing the {f.Fs}, the Board of Directors is responsible for assessing {f.Co}'s ability to continue as a going "
                + "concern, disclosing, as applicable, matters related to going concern and using the going concern basis of accounting unless the Board of "
                + "Directors either intends to liquidate " + f.Co + " or to cease operations, or has no realistic alternative but to do so.",
            "The Board of Directors is also responsible for overseeing " + f.Co + "'s financial reporting process."));

        // A disclaimer gets the short responsibilities text, which carries the independence
        // statement. Every other opinion gets the full list from AuditorResponsibilities.
        blocks.Add(new Block(
            "Auditor's Responsibilities for the Audit of the " + (f.Cfs ? "Consolidated " : "") + "Financial Statements",
            f.Disclaimer ? DisclaimerResponsibilities(f) : AuditorResponsibilities(eng, f)));

        // The legal and regulatory block is built for every opinion, a disclaimer included.
        blocks.Add(new Block("Report on Other Legal and Regulatory Requirements", LegalAndRegulatory(eng, f)));

        // The preamble is addressed to the members. Its {COMPANY} placeholder is filled together
        // with the rest of the report.
        var header = new List<Para>
        {
            new Para("To the Members of {COMPANY}"),
            Para.Head("Report on the Audit of the " + (f.Cfs ? "Consolidated " : "") + "Financial Statements"),
        };
        // Filled runs last so that the placeholders written above, in the preamble, the block
        // headings and the paragraphs, are replaced in one pass.
        return Filled(new Document("INDEPENDENT AUDITOR'S REPORT", header, blocks), doc, eng);
    }

    /// <summary>The independence statement, shared by the basis of opinion and a disclaimer's auditor's
    /// responsibilities.</summary>
    static string Independence(Facts f) => "We are independent of " + (f.Cfs ? "the Group" : "the Company") + " in accordance with the Code of Ethics issued by the "
        + "Institute of Chartered Accountants of India together with the ethical requirements that are relevant to our audit of the " + f.Fs + " under the "
        + "provisions of the Act and the Rules thereunder, and we have fulfilled our other ethical responsibilities in accordance with these requirements and "
        + "the Code of Ethics.";

    /// <summary>The other matter on branches / components audited by other auditors, when the engagement lists any;
    /// empty when it lists none.</summary>
    static string ComponentsPara(Engagement eng, Facts f)
    {
        // With no components this returns an empty string, and Statutory then leaves out the Other
        // Matters block unless other-matters text was typed.
        if (eng.Components.Count == 0) return "";
        // The count sets the plural: 1 gives "1 branch / component", and 3 gives "3 branches /
        // components". The amounts themselves are only referred to through the accompanying
        // statement of components.
        int n = eng.Components.Count;
        return $"We did not audit the financial statements of {n} branch{(n == 1 ? "" : "es")} / component{(n == 1 ? "" : "s")} "
            + $"included in the {f.Fs}, whose financial statements reflect the total assets, total revenues and net cash flows set "
            + "out in the accompanying statement of components. These financial statements have been audited by other "
            + "auditors whose reports have been furnished to us by the Management, and our opinion, in so far as it relates to the amounts and "
            + $"disclosures included in respect of these branch{(n == 1 ? "" : "es")} / component{(n == 1 ? "" : "s")}, is based "
            + "solely on the reports of such other auditors. Our opinion is not modified in respect of this matter.";
    }

    /// <summary>
    /// Builds the Auditor's Responsibilities paragraphs for every opinion except a disclaimer. The
    /// paragraphs given 1 as a second argument are the items under the "We also:" lead-in; the
    /// closing paragraphs on materiality and communication are given none.
    /// </summary>
    static List<Para> AuditorResponsibilities(Engagement eng, Facts f)
    {
        // The internal-control item depends on IfcNa. When reporting under section 143(3)(i) does
        // not apply, the item disclaims any opinion on internal control; otherwise it states the
        // duty to report on internal financial controls. The entity and the statements are named
        // through f.Co and f.Fs, so one list serves both the standalone and the group form.
        var items = new List<Para>
        {
            new Para("Our objectives are to obtain reasonable assurance about whether the " + f.Fs + " as a whole are free from material misstatement, whether due "
                + "to fraud or error, and to issue an auditor's report that includes our opinion. Reasonable assurance is a high level of assurance, but is not a guarantee that "
                + "an audit conducted in accordance with SAs will always detect a material misstatement when it exists. Misstatements can arise from fraud or error and are considered material if, individually or in "
                + "the aggregate, they could reasonably be expected to influence the economic decisions of users taken on the basis of these " + f.Fs + "."),
            new Para("As part of an audit in accordance with SAs, we exercise professional judgement and maintain professional scepticism throughout the audit. We also:"),
            new Para("Identify and assess the risks of material misstatement of the " + f.Fs + ", whether due to fraud or error, design and perform audit "
                + "procedures responsive to those risks, and obtain audit evidence that is sufficient and appropriate to provide a basis for our opinion. The risk of not detecting a material "
                + "misstatement resulting from fraud is higher than for one resulting from error, as fraud may involve collusion, forgery, intentional omissions, "
                + "misrepresentations, or the override of internal control.", 1),
            new Para(eng.IfcNa
                ? "Obtain an understanding of internal control relevant to the audit in order to design audit procedures that are appropriate in the circumstances, "
                    + "but not for the purpose of expressing an opinion on the effectiveness of " + f.Co + "'s internal control."
                : "Obtain an understanding of internal control relevant to the audit in order to design audit procedures that are appropriate in the circumstances. "
                    + "Under section 143(3)(i) of the Act, we are also responsible for expressing our opinion on whether " + f.Co + " has adequate internal financial controls "
                    + "with reference to financial statements in place and the operating effectiveness of such controls.", 1),
            new Para("Evaluate the appropriateness of accounting policies used and the reasonableness of accounting estimates and related disclosures made by the Management and Board of Directors.", 1),
            new Para("Conclude on the appropriateness of the Board of Directors' use of the going concern basis of accounting and, based on the audit evidence obtained, whether a material "
                + "uncertainty exists related to events or conditions that may cast significant doubt on " + f.Co + "'s ability to continue as a going concern. If we conclude that a material uncertainty exists, we are required to draw attention "
                + "in our auditor's report to the related disclosures in the " + f.Fs + " or, if such disclosures are inadequate, to modify our opinion. Our conclusions are based on the audit evidence "
                + "obtained up to the date of our auditor's report. However, future events or conditions may cause " + f.Co + " to cease to continue as a going concern.", 1),
            new Para($"Evaluate the overall presentation, structure and content of the {f.Fs}, including the disclosures, and whether the {f.Fs} represent the underlying transactions and events in a manner that achieves fair presentation.", 1),
        };
        // A group audit adds one more "We also" item, placed after the presentation item, on
        // obtaining evidence about the entities within the Group.
        if (f.Cfs) items.Add(new Para("Obtain sufficient appropriate audit evidence regarding the financial information of the entities or business activities within the Group to express an "
            + "opinion on the consolidated financial statements. We are responsible for the direction, supervision and performance of the audit of the financial statements of such entities "
            + "included in the consolidated financial statements of which we are the independent auditors. We remain solely responsible for our audit opinion.", 1));

        // The materiality, governance and independence paragraphs follow the items and are not
        // passed a level.
        items.Add(new Para($"Materiality is the magnitude of misstatements in the {f.Fs} that, individually or in aggregate, makes it probable that "
            + $"the economic decisions of a reasonably knowledgeable user of the {f.Fs} may be influenced. We consider quantitative "
            + $"materiality and qualitative factors in (i) planning the scope of our audit work and in evaluating the results of our work; and (ii) to evaluate the effect of any identified misstatements in the {f.Fs}."));
        items.Add(new Para("We communicate with those charged with governance regarding, among other matters, the planned scope and timing of the audit and "
            + "significant audit findings, including any significant deficiencies in internal control that we identify during our audit."));
        items.Add(new Para("We also provide those charged with governance with a statement that we have complied with relevant ethical requirements regarding independence, and to communicate with them "
            + "all relationships and other matters that may reasonably be thought to bear on our independence, and where applicable, related safeguards."));
        // The key-audit-matters paragraph appears only when matters were recorded, in line with
        // the Key Audit Matters block in Statutory. A disclaimer never reaches this method,
        // because Statutory calls DisclaimerResponsibilities instead.
        if (eng.Report.Kam.Count > 0)
            items.Add(new Para("From the matters communicated with those charged with governance, we determine those matters that were of most significance in the audit of the " + f.Fs + " of the current period "
                + "and are therefore the key audit matters. We describe these matters in our auditor's report unless law or regulation precludes public disclosure about the matter or when, in extremely rare "
                + "circumstances, we determine that a matter should not be communicated in our report because the adverse consequences of doing so would reasonably be expected to outweigh the public interest benefits of "
                + "such communication."));
        return items;
    }

    /// <summary>A disclaimer's Auditor's Responsibilities: the responsibility to conduct the audit and why no basis
    /// for an opinion could be obtained, then the independence statement — no description of what a
    /// reasonable-assurance audit involves.</summary>
    static List<Para> DisclaimerResponsibilities(Facts f) => new()
    {
        new Para($"Our responsibility is to conduct an audit of {f.Co}'s {f.Fs} in accordance with Standards on Auditing and to issue an "
            + $"auditor's report. However, because of the matter described in the Basis for Disclaimer of Opinion section of our report, we were not able to obtain "
            + $"sufficient appropriate audit evidence to provide a basis for an audit opinion on these {f.Fs}."),
        new Para(Independence(f)),
    };

    /// <summary>The Report on Other Legal and Regulatory Requirements: the CARO annexure or clause 3(xxi), the
    /// section 143(3) statements, the section 197(16) managerial-remuneration statement, and the Rule 11 other
    /// matters. The reference to the annexure is adapted where the Order doesn't apply.</summary>
    static List<Para> LegalAndRegulatory(Engagement eng, Facts f)
    {
        // Items carry their numbering inside their own text. A new item must therefore bring its
        // own label, and the labels that follow it may need renumbering.
        var items = new List<Para>();
        // Item 1 takes one of three forms. A group report reports under clause 3(xxi) whatever
        // CaroNa says. A standalone report exempt from the Order states the exemption and appends
        // the trimmed CaroNaReason when one is given. Otherwise the item refers to Annexure A.
        if (f.Cfs)
        {
            // Consolidated: clause 3(xxi) on the CARO reports of the companies included in the consolidated
            // financial statements.
            string cPara = CaroAnnexure.Status(eng, "caro_21a") switch
            {
                "Non-Compliant" => ReportText.Or(eng.Caro.GetValueOrDefault("caro_21a")?.Text, "[Set out the details of the companies whose "
                    + "CARO reports contain qualifications or adverse remarks, and the paragraph numbers of those remarks, as clause 3(xxi) requires.]"),
                "Compliant" => "there are no qualifications or adverse remarks in those CARO reports.",
                _ => "[Clause 3(xxi) has not been answered on the CARO tab. State whether any of those CARO reports contains a qualification or adverse "
                    + "remark, and give the details if so.]",
            };
            // The clause 3(xxi) finding comes from CaroAnnexure.Status for "caro_21a".
            // Non-Compliant uses that answer's text, which is null when the key is missing,
            // because of GetValueOrDefault and ?.Text. Compliant gives a fixed sentence, and
            // anything else gives a bracketed prompt. The result completes the sentence after "we
            // report that".
            items.Add(new Para("1. As required by paragraph 3(xxi) of the Companies (Auditor's Report) Order, 2020 (\"the Order\"), issued by the Central Government "
                + "of India in terms of sub-section (11) of section 143 of the Act, and based on the CARO reports issued by us and by the respective auditors of the "
                + "companies included in the consolidated financial statements, we report that " + cPara));
        }
        else if (eng.CaroNa)
            items.Add(new Para("1. The Companies (Auditor's Report) Order, 2020 (\"the Order\") issued by the Central Government of India in terms of sub-section (11) "
                + "of section 143 of the Act is not applicable to the Company, the Company being covered by the exemption in paragraph 1(2) of the Order."
                + (eng.CaroNaReason.Trim().Length > 0 ? " " + eng.CaroNaReason.Trim() : "")));
        else items.Add(new Para("1. As required by the Companies (Auditor's Report) Order, 2020 (\"the Order\"), issued by the Central Government of India in terms "
            + "of sub-section (11) of section 143 of the Act, we give in \"Annexure A\" a statement on the matters specified in paragraphs 3 and 4 of the Order, to the "
            + "extent applicable."));
        // Sub-items (a) to (g) follow at level 1, then (h), whose Rule 11 points are at level 2.
        items.Add(new Para("2. As required by section 143(3) of the Act, we report that:"));
        items.Add(new Para("(a) We have sought and obtained all the information and explanations which to the best of our knowledge and belief were necessary for "
            + "the purposes of our audit.", 1));
        // Only an explicit "No" counts as the audit trail not operating. "Yes" and an unanswered
        // point both leave clause (b) without the exception; in the unanswered case, point (vi)
        // below prints a prompt.
        bool audTrailYesAud = eng.Report.AuditTrailOperated != "No";
        // Clause (b) grows with the answers. A group report adds the other auditors' reports,
        // BranchReturnsReceived adds the branch returns, and a "No" on the audit trail adds the
        // cross-reference to 2(h)(vi). Example: a standalone report with returns received and a
        // trail answer of "No" gets both phrases before the final full stop.
        items.Add(new Para("(b) In our opinion, proper books of account as required by law have been kept by " + f.Co + " so far as it appears from our examination of those "
            + "books" + (f.Cfs ? " and the reports of the other auditors" : "") + (eng.Report.BranchReturnsReceived ? " and proper returns adequate for the purposes of our audit have been received from "
            + "the branches not visited by us" : "") + (audTrailYesAud ? "" : ", except for the matters stated in paragraph 2(h)(vi) below on the audit trail") + ".", 1));
        // The statements found in agreement with the books are listed by the same flags as
        // Statements. The list starts with a capital "The" because it opens sentence (c).
        var ssSofa = new List<string> { "The " + f.C + "Balance Sheet" };
        ssSofa.Add(f.Ind ? "the " + f.C + "Statement of Profit and Loss (including Other Comprehensive Income)" : "the " + f.C + "Statement of Profit and Loss");
        if (f.Ind) ssSofa.Add("the " + f.C + "Statement of Changes in Equity");
        if (f.Cf) ssSofa.Add("the " + f.C + "Statement of Cash Flows");
        // The verb agrees with the number of statements: one statement takes "is", and more than
        // one take "are".
        items.Add(new Para($"(c) {Join(ssSofa)} dealt with by this Report {(ssSofa.Count > 1 ? "are" : "is")} in agreement with the books "
            + "of account" + (f.Cfs ? " maintained for the purpose of preparation of the consolidated financial statements" : "") + ".", 1));
        // Clause (d) cites the rules that match the framework: the Indian Accounting Standards
        // Rules, 2015 under Ind AS, and otherwise the Companies (Accounts) Rules, 2014.
        items.Add(new Para(f.Ind
            ? "(d) In our opinion, the aforesaid " + f.Fs + " comply with the Indian Accounting Standards specified under section 133 of the Act, read with the Companies "
                + "(Indian Accounting Standards) Rules, 2015, as amended."
            : "(d) In our opinion, the aforesaid " + f.Fs + " comply with the Accounting Standards specified under section 133 of the Act, read with the Companies "
                + "(Accounts) Rules, 2014, as amended.", 1));
        // {YEAR_END} appears twice in this sentence, and Filled replaces both.
        items.Add(new Para("(e) On the basis of the written representations received from the directors as on {YEAR_END} and taken on record by the Board of Directors, none of the directors "
            + "is disqualified as on {YEAR_END} from being appointed as a director in terms of section 164(2) of the Act.", 1));
        // Clause (f) has three forms. The standalone and group forms point to Annexure B and name
        // its opinion through IfcOpinionPhrase; the group form also carries a bracketed
        // instruction to extend Annexure B to each Indian subsidiary. When IfcNa is set, the
        // exemption is stated instead.
        items.Add(new Para(!eng.IfcNa
            ? (!f.Cfs
                ? "(f) With respect to the adequacy of the internal financial controls with reference to financial statements of " + f.Co + " and the operating effectiveness "
                    + "of such controls, we give our separate report in \"Annexure B\". Our report " + "expresses " + IfcOpinionPhrase(eng) + " on the adequacy and operating "
                    + "effectiveness of " + f.Co + $"'s internal financial controls " + "with reference to financial statements."
                : "(f) With respect to the adequacy of the internal financial controls with reference to financial statements of the Holding Company and its subsidiary companies "
                    + "incorporated in India, and the operating effectiveness of such controls, we give our separate report in \"Annexure B\", which is based on our audit and, in so far as it relates "
                    + "to those subsidiary companies, on the reports of their respective auditors. Our report expresses " + IfcOpinionPhrase(eng) + " on the adequacy and operating "
                    + "effectiveness of those internal financial controls. [Annexure B as generated addresses a single entity — extend it to name each Indian subsidiary and its auditor before issue.]")
            : "(f) In view of the exemption available under the Ministry of Corporate Affairs Notification No. G.S.R. 583(E) dated 13 June 2017, reporting under section 143(3)(i) of the Act "
                + "on the adequacy of the internal financial controls with reference to financial statements of " + f.Co + " and the operating effectiveness of such controls is not applicable.", 1));

        // Section 197(16) applies to a public company only, so the statement follows the filing's own company class.
        switch (eng.Report.CompanyClass)
        {
            // Public and Listed companies both get the section 197(16) statement that remuneration
            // was paid within the limits.
            case "Public" or "Listed":
                items.Add(new Para("(g) In our opinion and to the best of our information and according to the explanations given to us, the managerial remuneration for the year has "
                    + "been paid / provided by " + f.Co + " to its directors in accordance with the provisions of section 197 read with Schedule V to the Act, and no remuneration has "
                    + "been paid to any director in excess of the limit laid down under that section.", 1));
                break;
            // A private company gets a statement that section 197 does not apply to it.
            case "Private":
                items.Add(new Para("(g) Section 197 of the Act is not applicable to " + f.Co + ", it being a private company, and accordingly no report is required under section 197(16) on the managerial remuneration paid or provided during the year.", 1));
                break;
            // Any other class, including no answer, prints a bracketed prompt, so that no
            // statement is made without knowing the company class.
            default:
                items.Add(new Para("(g) [Not answered — this file does not record whether the Company is private, public or listed. Section 197 applies to public companies only, "
                    + "so what this clause should say cannot be determined. Set it on the report tab.]", 1));
                break;
        }

        // Points (i) to (vi) are passed level 2, under this heading at level 1. Sub-clauses (b)
        // and (c) of point (iv) are passed level 2 as well.
        items.Add(new Para("(h) With respect to the other matters to be included in the Auditor's Report in accordance with Rule 11 of the Companies (Audit and Auditors) Rules, 2014, as amended, in our opinion and to the best of our information and according to the explanations given to us:", 1));
        // Points (i) to (v) are fixed text that names the entity through f.Co or f.CoCap; they do
        // not read any answer from the engagement.
        items.Add(new Para($"(i) {f.CoCap} has disclosed the impact of pending litigations on its financial position in its {f.Fs} — refer the notes to the financial statements.", 2));
        items.Add(new Para("(ii) " + f.CoCap + " did not have any long-term contracts including derivative contracts for which there were any material foreseeable losses.", 2));
        items.Add(new Para("(iii) There were no amounts which were required to be transferred to the Investor Education and Protection Fund by " + f.Co + ".", 2));
        items.Add(new Para("(iv) (a) The Management has represented that, to the best of its knowledge and belief, no funds have been advanced or loaned or invested (either from borrowed funds or share "
            + "premium or any other sources or kind of funds) by " + f.Co + " to or in any other person or entity, including foreign entities (\"Intermediaries\"), with "
            + "the understanding, whether recorded in writing or otherwise, that the Intermediary shall, whether directly or indirectly, lend or invest in other "
            + "persons or entities identified in any manner whatsoever by or on behalf of " + f.Co + " (\"Ultimate Beneficiaries\") or provide any guarantee, security or the like on "
            + "behalf of the Ultimate Beneficiaries.", 2));
        items.Add(new Para("(b) The Management has represented that, to the best of its knowledge and belief, no funds have been received by " + f.Co + " from any "
            + "person or entity, including foreign entities (\"Funding Parties\"), with the understanding, whether recorded in writing or otherwise, that " + f.Co
            + " shall, whether directly or indirectly, lend or invest in other persons or entities identified in any manner whatsoever by or on behalf of the Funding "
            + "Party (\"Ultimate Beneficiaries\") or provide any guarantee, security or the like on behalf of the Ultimate Beneficiaries.", 2));
        items.Add(new Para("(c) Based on such audit procedures as we considered reasonable and appropriate in the circumstances, nothing has come to our notice "
            + "that has caused us to believe that the representations under sub-clause (a) and (b) above contain any material misstatement.", 2));
        items.Add(new Para("(v) The dividend declared or paid during the year by " + f.Co + " is in compliance with section 123 of the Act.", 2));
        // Point (vi) follows AuditTrailOperated. "Yes" gives the clean statement. "No" places the
        // recorded exception text into the sentence, paired with a bracketed prompt in
        // ReportText.Or, and it is this case that clause (b) cross-refers to. Any other value
        // gives a prompt that lists what Rule 11(g) asks.
        items.Add(new Para(eng.Report.AuditTrailOperated switch
        {
            "Yes" => "(vi) Based on our examination, which included test checks, " + f.Co + " has used an accounting software for maintaining its books of account which has "
                + "a feature of recording audit trail (edit log) facility, and the same has operated throughout the year for all relevant transactions recorded in the "
                + "software. Further, during the course of our audit we did not come across any instance of the audit trail feature being tampered with, and the audit "
                + "trail has been preserved by " + f.Co + " as per the statutory requirements for record retention.",
            // The exception noted on the software, as answered on the report tab.
            "No" => "(vi) Based on our examination, which included test checks, " + f.Co + " has used an accounting software for maintaining its books of account, and "
                + ReportText.Or(eng.Report.AuditTrailException, "[state the exception: the software has no audit trail (edit log) feature, or the feature was not enabled throughout the year, or the trail was tampered with, or it has not been preserved as required — and identify the software and the period concerned]")
                + ". Except as stated above, we did not come across any instance of the audit trail feature being tampered with.",
            // Rule 11(g) requires the statement; where the point was never answered, the gap is stated.
            _ => "(vi) [Not answered — Rule 11(g) requires the auditor to report on whether the accounting software has an audit trail (edit log) feature, whether it "
                + "operated throughout the year for all relevant transactions, whether it was tampered with, and whether the trail has been preserved for the statutory "
                + "retention period. Answer it on the report tab; it cannot be inferred from the working papers.]",
        }));
        return items;
    }

    /// <summary>
    /// Maps the opinion of the separate internal-financial-controls report to the phrase used in
    /// clause (f). Qualified, Adverse and Disclaimer each get their own phrase; every other value,
    /// including none, reads "an unmodified opinion".
    /// </summary>
    static string IfcOpinionPhrase(Engagement eng) => IfcReport.Opinion(eng) switch
    {
        "Qualified" => "a qualified opinion",
        "Adverse" => "an adverse opinion",
        "Disclaimer" => "a disclaimer of opinion",
        _ => "an unmodified opinion",
    };

    /// <summary>The Income-tax Act, 1961 audit report under section 44AB read with rule 6G: Form No. 3CA where the
    /// accounts have been audited under another law, Form No. 3CB where they have not, each annexing the statement
    /// of particulars in Form No. 3CD. Where Form No. 26 under the Income-tax Act, 2025 applies, that form is
    /// drawn instead.</summary>
    static Document Tax(ClientDocument doc, Engagement eng)
    {
        // Form 26 takes over entirely when Catalog.IsForm26 says it applies; the rest of this
        // method draws Form 3CA or Form 3CB.
        if (Catalogs.Catalog.IsForm26(eng)) return Form26(doc, eng);
        // For the tax report kind, AuditReport.Opinion holds the form to draw. "3CA" selects the
        // form for accounts already audited under another law, and any other value gives 3CB.
        bool partA = AuditReport.Opinion(eng) == "3CA";
        // The observations text is trimmed once and reused below; if it is empty, "None." is
        // printed in its place.
        var basis = eng.Report.Basis.Trim();
        var blocks = new List<Block>();
        // The preamble cites rule 6G(1)(a) for 3CA and 6G(1)(b) for 3CB. Line breaks in the
        // address are replaced with ", " so it prints on one line, and a blank address prints
        // underscores. AssessmentYear can return an empty string, which leaves the assessment year
        // blank.
        var paras = new List<Para> { Para.Head("[See rule 6G(1)(" + (partA ? "a" : "b") + ")]"),
            new Para("Audit report under section 44AB of the Income-tax Act, 1961, in a case where the accounts of the business or profession of a person have " + (partA ? "been" : "not been") + " audited under any other law"),
            new Para("Name of the assessee: {COMPANY}"),
            new Para("Address: " + (doc.CompanyAddr.Trim().Length > 0 ? doc.CompanyAddr.Replace("\n", ", ") : "____________")),
            new Para("Previous year ended: " + ReportText.YearEnd(eng) + "    Assessment year: " + AssessmentYear(eng)) };

        // Form 3CA puts items 1 to 3 in one block, followed by the observations block that answers
        // item 3.
        if (partA)
        {
            blocks.Add(Block.Of("",
                "1. I / We report that the statutory audit of {COMPANY} was conducted by me / us / by another chartered accountant in pursuance of the provisions of the ____________ Act, "
                    + "and I / we annex hereto a copy of my / our / their audit report dated ____________ along with a copy each of the audited Profit and Loss Account for the year ended {YEAR_END} and the audited "
                    + "Balance Sheet as at {YEAR_END}, along with the documents declared by the said Act to be part of, or annexed to, the Profit and Loss Account and Balance Sheet.",
                "2. The statement of particulars required to be furnished under section 44AB is annexed herewith in Form No. 3CD.",
                "3. In my / our opinion and to the best of my / our information and according to the explanations given to me / us, the particulars given in the said Form No. 3CD are true and correct, subject to the following "
                    + "observations / qualifications, if any:"));
            blocks.Add(Block.Of("", basis.Length > 0 ? basis : "None."));
        }
        else
        {
            // Form 3CB follows the form's own order: items 1 to 3(a), then the observations, then
            // the (b) confirmations made subject to them, then items 4 and 5.
            blocks.Add(Block.Of("",
                "1. I / We have examined the Balance Sheet as at {YEAR_END} and the Profit and Loss Account for the period beginning from {FY_START} and ending on {YEAR_END}, attached herewith, of {COMPANY}.",
                "2. I / We certify that the Balance Sheet and the Profit and Loss Account are in agreement with the books of account maintained at the head office and the branches of the assessee.",
                "3. (a) I / We report the following observations / comments / discrepancies / inconsistencies, if any:"));
            blocks.Add(Block.Of("", basis.Length > 0 ? basis : "None."));
            blocks.Add(Block.Of("",
                "(b) Subject to the above, —",
                "(A) I / We have obtained all the information and explanations which, to the best of my / our knowledge and belief, were necessary for the purpose of the audit.",
                "(B) In my / our opinion, proper books of account have been kept by the head office and the branches of the assessee so far as appears from my / our examination of the books.",
                "(C) In my / our opinion and to the best of my / our information and according to the explanations given to me / us, the said accounts, read with the notes thereon, if any, give a true and fair view: (i) in the case of the Balance Sheet, of the state of affairs of the assessee as at {YEAR_END}; and (ii) in the case of the Profit and Loss Account, of the profit / loss of the assessee for the year ended on that date."));
            blocks.Add(Block.Of("",
                "4. The statement of particulars required to be furnished under section 44AB is annexed herewith in Form No. 3CD.",
                "5. In my / our opinion and to the best of my / our information and according to the explanations given to me / us, the particulars given in the said Form No. 3CD are true and correct, subject to the observations stated above."));
        }

        // The title follows the form chosen. Filled then replaces {COMPANY}, {YEAR_END} and
        // {FY_START} in the preamble and the blocks.
        return Filled(new Document("FORM NO. " + (partA ? "3CA" : "3CB"), paras, blocks), doc, eng);
    }

    /// <summary>The audit report under section 63 of the Income-tax Act, 2025 in Form No. 26: Part A where the
    /// accounts have been audited under another law, Part B where they have not, then the impact of audit
    /// qualifications, the observations on the particulars, and a note that Part C and Part D (the statement of
    /// particulars, clauses 9 to 53) are annexed. A missing fact is a named blank.</summary>
    static Document Form26(ClientDocument doc, Engagement eng)
    {
        // For Form 26, AuditReport.Opinion holds the part to draw: "Part A" for accounts audited
        // under another law, and any other value gives Part B.
        bool partA = AuditReport.Opinion(eng) == "Part A";
        var basis = eng.Report.Basis.Trim();
        var blocks = new List<Block>();
        // The preamble states the category, (i) for Part A and (ii) for Part B. The address is
        // handled as in Tax, and the tax year prints the engagement's FinancialYear as stored.
        var paras = new List<Para>
        {
            Para.Head("[See rule 47]"),
            new("Audit report and Statement of particulars required to be furnished under section 63 of the Income-tax Act, 2025"),
            new("Category of assessee: (" + (partA ? "i" : "ii") + ") a person who carries on business or profession "
                + (partA ? "and who is required by or under any other law to get his accounts audited" : "but not being a person required by or under any other law to get his accounts audited")),
            new("Name of the assessee: {COMPANY}"),
            new("Address: " + (doc.CompanyAddr.Trim().Length > 0 ? doc.CompanyAddr.Replace("\n", ", ") : "____________")),
            new("Permanent Account Number: ____________    Tax year: " + eng.FinancialYear),
        };

        // Part A has items 1 and 2 in one block; its item 3 is added after this branch.
        if (partA)
        {
            blocks.Add(Block.Of("PART A — WHERE THE ACCOUNTS HAVE BEEN AUDITED UNDER ANY OTHER LAW",
                "1. I / We report that the statutory audit of {COMPANY} was conducted by me / us / M/s ____________ in pursuance of the provisions of the ____________ Act.",
                "2. I / We annex hereto a copy of my / our / their audit report dated ____________ along with a copy of each of: (a) the audited profit and loss account / income and expenditure account and notes to accounts for the period beginning from {FY_START} and ending on {YEAR_END}; (b) the audited balance sheet and notes to accounts as at {YEAR_END}; and (c) the documents declared by the said Act to be part of, or annexed to, the profit and loss account / income and expenditure account and balance sheet."));
        }
        else
        {
            // Part B has items 1 to 3(a), then the observations, then (c). Its (b) is inserted
            // between the observations and (c) after this branch.
            blocks.Add(Block.Of("PART B — WHERE THE ACCOUNTS HAVE NOT BEEN AUDITED UNDER ANY OTHER LAW",
                "1. I / We have examined the balance sheet as on {YEAR_END} and the profit and loss account / income and expenditure account for the period beginning from {FY_START} and ending on {YEAR_END}, attached herewith, of the assessee.",
                "2. I / We certify that the balance sheet and the profit and loss account / income and expenditure account and notes to account are in agreement with the books of account maintained at the head office and the branches of the assessee.",
                "3. (a) I / We report the following observations / comments / discrepancies / inconsistencies, if any:"));
            blocks.Add(Block.Of("", basis.Length > 0 ? basis : "None."));
            // Clause (c) is one paragraph, with its confirmations (A) to (C) run together.
            blocks.Add(Block.Of("",
                "(c) Subject to the above, — (A) I / We have obtained all the information and explanations which, to the best of my / our knowledge and belief, were necessary for the purpose of the audit; "
                    + "(B) in my / our opinion, proper books of account have been kept by the head office and branches of the assessee so far as appears from my / our examination of the books; and (C) in my / our "
                    + "opinion and to the best of my / our information and according to the explanations given to me / us, the said accounts, read with the notes thereon, if any, give a true and fair view — (i) in the case of the balance sheet, of the state of the affairs of the assessee as at {YEAR_END}; and (ii) in the case of the profit and loss account / income and expenditure account, of the profit / loss or surplus / deficit of the assessee for the year ended on that date."));
        }

        // Item 3 (Part A) or (b) (Part B): the impact of audit qualifications on income, loss or book profit.
        var impact = eng.Report.F26Impact.Where(m => (m.Note + m.Text).Trim().Length > 0).ToList();
        // Only impact entries that have a note or text after trimming count, and the Yes / No
        // answer follows whether any remain. The label is "3." in Part A and "(b)" in Part B.
        var item3 = new List<Para> { new Para((partA ? "3." : "(b)") + " Impact of audit qualifications — whether any observation, qualification, adverse remark, disclaimer or emphasis of matter has been made which "
            + "would result in a variation in income or loss or book profit: " + (impact.Count > 0 ? "Yes" : "No")) };
        if (impact.Count > 0)
        {
            // The list appears only when the answer is Yes. Entries are numbered from (1), and a
            // blank note or text prints as underscores.
            item3.Add(new Para("The effect of each, so far as it has not been considered in the particulars filed in Part D of Form No. 26:"));
            for (int i = 0; i < impact.Count; i++)
            {
                item3.Add(Para.Head($"({i + 1}) {ReportText.Or(impact[i].Note, "____________")}", 1));
                item3.Add(new Para(ReportText.Or(impact[i].Text, "____________"), 1));
            }
        }
        // Part A appends item 3 after its only block. Part B inserts it before its last block,
        // which is (c). Its blocks are [items 1 to 3(a), observations, (c)], so index 3 − 1 = 2
        // places (b) between the observations and (c).
        blocks.Insert(partA ? blocks.Count : blocks.Count - 1, new Block("", item3));
        // Items 4 and 5 follow item 3 in both parts.
        blocks.Add(Block.Of("",
            "4. The statement of particulars required to be furnished under section 63 is annexed herewith in Part D of Form No. 26.",
            "5. In my / our opinion and to the best of my / our information and according to the examination of the books of account including other relevant documents and the explanations given to me / us, the particulars given in Part D of Form No. 26 are true and correct, subject to the following observations / qualifications, if any:"));
        // The item 5 observations use the same blank filter as the impact list. If none remain,
        // "None." is printed; otherwise each entry gives a heading and a paragraph.
        var qual = eng.Report.F26Qual.Where(m => (m.Note + m.Text).Trim().Length > 0).ToList();
        if (qual.Count == 0) blocks.Add(Block.Of("", "None."));
        else
        {
            var ps = new List<Para>();
            foreach (var m in qual) { ps.Add(Para.Head(ReportText.Or(m.Note, "____________"), 1)); ps.Add(new Para(ReportText.Or(m.Text, "____________"), 1)); }
            blocks.Add(new Block("", ps));
        }

        // The closing block only states that Parts C and D are annexed; this method does not write
        // their content.
        blocks.Add(Block.Of("PART C AND PART D",
            "Part C — the particulars of the assessee (name, address, Permanent Account Number, status, residential status, email id, contact "
                + "number and tax year) — is items 1 to 8 of the statement.",
            "Part D — the statement of particulars, clauses 9 to 53, with its schedules — is the clause working of this engagement, and is annexed to and filed with this report."));

        // The title is fixed for both parts; Filled then replaces the placeholders.
        return Filled(new Document("FORM NO. 26", paras, blocks), doc, eng);
    }

    /// <summary>The assessment year that follows the engagement's financial year, written as both years (for a year
    /// ending 31 March 2025, 2025-26); empty where the financial year's end cannot be read.</summary>
    public static string AssessmentYear(Engagement eng)
    {
        // StatutoryCalendar.FyEnd gives the end date or null. When it gives null, an empty string
        // is returned.
        var fyEnd = StatutoryCalendar.FyEnd(eng.FinancialYear);
        if (fyEnd is not { } end) return "";
        // The first year is the end year, and the second is the next year's last two digits. An
        // end of 31 March 2025 gives "2025-26", and an end in 2099 gives "2099-00", because 2100 %
        // 100 is 0.
        return $"{end.Year}-{(end.Year + 1) % 100:00}";
    }

    /// <summary>Fills the placeholders in a report's preamble, block headings and paragraphs; the title and the
    /// reports' own wording are unchanged.</summary>
    public static Document Filled(Document d, ClientDocument doc, Engagement eng) => new(
        d.Title,
        d.Preamble.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList(),
        d.Blocks.Select(b => new Block(ReportText.Fill(b.Heading, doc, eng),
            b.Paras.Select(p => p with { Text = ReportText.Fill(p.Text, doc, eng) }).ToList())).ToList());

    /// <param name="Cfs">This is a group report — the one form written for a consolidated statement.</param>
    /// <param name="Ind">The statements are under Ind AS.</param>
    /// <param name="Cf">A cash-flow statement is part of the set.</param>
    /// <param name="Opinion">The opinion the audit report records.</param>
    sealed record Facts(bool Cfs, bool Ind, bool Cf, string Opinion)
    {
        /// <summary>How the paragraphs re-mention the entity: the Holding Company in a group report.</summary>
        public string Co => Cfs ? "the Holding Company" : "the Company";
        /// <summary>
        /// Same as Co but with a capital first letter, for use at the start of a sentence.
        /// </summary>
        public string CoCap => Cfs ? "The Holding Company" : "The Company";

        /// <summary>What the statements are called in the paragraphs.</summary>
        public string Fs => Cfs ? "consolidated financial statements" : "financial statements";

        /// <summary>The prefix for "Consolidated Balance Sheet", "Consolidated Statement of Profit and Loss" and the
        /// like; empty for a standalone report.</summary>
        public string C => Cfs ? "Consolidated " : "";

        /// <summary>
        /// Any opinion string other than "Unmodified" counts as modified. Qualified, Adverse and
        /// Disclaimer therefore all open the basis block with the matter.
        /// </summary>
        public bool Modified => Opinion != "Unmodified";
        /// <summary>
        /// This flag drives the changes beyond the opinion sentence: the opening wording, the
        /// opinion heading, the basis content, the omission of key audit matters and the shorter
        /// responsibilities section.
        /// </summary>
        public bool Disclaimer => Opinion == "Disclaimer";
    }
}
