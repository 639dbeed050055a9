/*
 * Builds a read-only peer-review readiness report for one engagement by checking the client
 * document and the engagement against a fixed checklist. For creates one shared list of PrFinding
 * and passes it, in a fixed order, through the document, standards, report, assembly and "cannot
 * establish" checks, each of which appends findings. Every finding has a key, a group heading, a
 * title, a state (OnFile, NotOnFile or Unknown), a detail sentence, often a newline-joined list
 * and sometimes the name of the tab it points to. The assembly date is worked out once by
 * AssembledAt and handed both to the assembly check and to the returned PrFlightRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Dues;

namespace JalriVex.Core.PeerReview;

public static class PrFlight
{
    /// <summary>
    /// Read the current file against the Manual's checklist. Writes nothing — the
    /// report is something the auditor puts in front of the reviewer, not a
    /// document the app files on the engagement.
    /// </summary>
    public static PrFlightRun For(ClientDocument doc, Engagement eng)
    {
        // The one accumulator every check appends to, so the findings in the run appear in the
        // order the checks are called below.
        var f = new List<PrFinding>();
        // Trimmed once here so that every later test can treat a zero length as "the report
        // carries no date".
        var reportDate = eng.Report.Date.Trim();
        // Computed before any check runs because the same value feeds the assembly finding and is
        // also stored on the result.
        var assembled = AssembledAt(doc, eng);

        // Documents, standards, report and assembly findings first, then the points the file
        // cannot settle; each call only appends.
        Documents(doc, eng, f);
        Standards(doc, eng, reportDate, f);
        Report(doc, eng, f);
        Assembly(eng, reportDate, assembled, f);
        Cannot(eng, f);

        // The run carries the identifying labels, the full finding list and the assembly date,
        // which is empty when the engagement was never locked.
        return new PrFlightRun(doc.CompanyName, eng.Label, eng.FinancialYear, f, assembled);
    }

    /// <summary>
    /// Group headings shown to the reviewer. GCannot is used by Cannot and also by Assembly
    /// whenever the sixty-day test cannot be run.
    /// </summary>
    const string GDocs      = "The documents the reviewer asks for";
    const string GStandards = "Compliance with the Standards";
    const string GReport    = "The report";
    const string GCannot    = "What cannot be established from this file";

    // --- the documents ---------------------------------------------------

    static void Documents(ClientDocument doc, Engagement eng, List<PrFinding> f)
    {
        // Each entry is a label followed by the explanation Answers gave, so the detail list says
        // why an item passed or failed.
        var have = new List<string>();
        var miss = new List<string>();

        // Only checklist items with a non-empty Auto key can be tested from the file; the items
        // without one are listed separately below as Unknown.
        foreach (var item in PrCatalog.Ref.PuDocuments.All.Where(i => i.Auto.Length > 0))
        {
            // A checklist item that does not apply comes back as answered, so it lands in the
            // "have" list rather than the "miss" list.
            var (yes, how) = Answers(doc, eng, item.Auto);
            (yes ? have : miss).Add(item.Label + " — " + how);
        }

        // A single missing item makes the whole finding NotOnFile. Example: 2 missing out of 9
        // gives "2 of the 9 checklist documents". The list text puts the missing items before the
        // answered ones.
        f.Add(new PrFinding("docs_auto", GDocs,
            "Documents on the Manual's checklist that this file answers",
            miss.Count == 0 ? PrState.OnFile : PrState.NotOnFile,
            miss.Count == 0
                ? $"All {have.Count} of the checklist documents this app can see are answered by "
                  + "the file, either because they are in it or because they do not apply."
                : $"{miss.Count} of the {have.Count + miss.Count} checklist documents this "
                  + $"app can see are not in the file." ,
            string.Join("\n", miss.Concat(have))));

        // Items this code cannot test are always reported Unknown, never as passed or failed, and
        // their labels are listed for a manual check.
        var rest = PrCatalog.Ref.PuDocuments.All.Where(i => i.Auto.Length == 0).ToList();
        f.Add(new PrFinding("docs_manual", GDocs,
            "The rest of the Manual's checklist", PrState.Unknown,
            $"{rest.Count} further documents on the Peer Review Manual's checklist are client "
            + "paperwork this app holds no view of. They are neither on file nor missing as far as "
            + "this paper is concerned — check them against the engagement folder.",
            string.Join("\n", rest.Select(i => i.Label))));
    }

    /// <summary>
    /// Whether a checklist document is answered, and by what.
    /// </summary>
    static (bool yes, string how) Answers(ClientDocument doc, Engagement eng, string auto)
    {
        // True when any attachment belongs to this engagement, sits in the "fin" bucket and has
        // one of the given item keys.
        bool Eft(params string[] keys) => doc.Attachments.Any(
            a => a.EngId == eng.Id && a.Bucket == "fin" && keys.Contains(a.ItemKey));

        // Each case answers one Auto key. A key with no case falls through to "no rule" and counts
        // as missing.
        switch (auto)
        {
            case "eng_letter":
                // Engagement types whose profile lacks the module pass outright with a
                // not-applicable note.
                if (!eng.Profile.Has(Mod.EngLetter)) return (true, "not applicable to this engagement type");
                // Where the letter does not apply to this engagement, it is treated as covered by
                // another one, named through CoveredBy.
                if (!EngLetter.Applies(doc, eng))
                    return (true, "covered by the letter on "
                        + EngLetter.CoveredBy(doc, eng).Label);
                // A letter counts as drawn when it has either a date or at least one paragraph;
                // the same test is used again in Standards.
                if (eng.EngLetter.Date.Trim().Length > 0 || eng.EngLetter.Paras.Count > 0)
                    return (true, "drawn on the ENG LETTER tab");
                // Only when the letter is neither drawn nor applicable-elsewhere does the result
                // depend on a filed annexure.
                return (Eft("fin_rep_engletter"), Eft("fin_rep_engletter") ? "filed as an annexure" : "neither drawn nor filed");

            case "mrl":
                if (!eng.Profile.Has(Mod.Mrl)) return (true, "not applicable to this engagement type");
                if (eng.Mrl.Date.Trim().Length > 0 || eng.Mrl.Paras.Count > 0)
                    return (true, "drawn on the REPRESENTATION tab");
                // Either of the two item keys satisfies the representation letter.
                return (Eft("fin_rep_mgt", "fin_tax_mgtrep"),
                    Eft("fin_rep_mgt", "fin_tax_mgtrep") ? "filed as an annexure" : "neither drawn nor filed");

            case "trial_balance":
                // Ingested ledgers take precedence; the annexure is only looked for when no
                // ledgers are on the FINANCIALS tab.
                if (eng.FinLedgers.Count > 0) return (true, eng.FinLedgers.Count + " ledgers ingested on the FINANCIALS tab");
                return (Eft("fin_fs_tb"), Eft("fin_fs_tb") ? "filed as an annexure" : "not in the file");

            case "fin_stat":
                // No applicability check here, so every engagement type needs one of these four
                // annexure keys.
                bool fs = Eft("fin_stat_bs", "fin_fs_bs", "fin_nc_bs", "fin_t_bs");
                return (fs, fs ? "filed as an annexure" : "not filed");

            case "confirmations":
                // Applies only when the profile includes confirmations; otherwise the register
                // needs at least one entry.
                if (!eng.Profile.Has(Mod.Confirmations)) return (true, "not applicable to this engagement type");
                return (eng.Confirmations.Count > 0,
                    eng.Confirmations.Count > 0 ? eng.Confirmations.Count + " on the CONFIRMATIONS register"
                        : "the SA 505 register is empty");

            // No profile check, so an empty challan register counts as missing on every engagement
            // type.
            case "challans":
                return (eng.Challans.Count > 0,
                    eng.Challans.Count > 0 ? eng.Challans.Count + " challans read into the DUES register"
                        : "no challans on the register");

            case "related_parties":
                // Applies only when the profile includes related parties; otherwise a non-empty
                // register is required.
                if (!eng.Profile.Has(Mod.RelatedParties)) return (true, "not applicable to this engagement type");
                return (eng.RelatedParties.Count > 0,
                    eng.RelatedParties.Count > 0
                        ? eng.RelatedParties.Count + " on the SA 550 register" : "the related-party register is empty");

            case "ifc":
                if (!eng.Profile.Has(Mod.Ifc)) return (true, "not applicable to this engagement type");
                // Marking IFC as not applicable answers the item whatever the checklist holds; a
                // blank reason is shown as "no reason recorded".
                if (eng.IfcNa) return (true, "marked not applicable — " + Or(eng.IfcNaReason, "no reason recorded"));
                // The IFC checklist is nested two levels deep; this counts non-blank responses
                // across all sections. Example: sections with 3 and 0 answers give 3.
                int done = eng.Ifc.Values.Sum(s => s.Values.Count(a => a.Response.Trim().Length > 0));
                return (done > 0, done > 0 ? done + " IFC questions answered" : "the IFC checklist is untouched");
        }

        // Reached only for an Auto key no case handles.
        return (false, "no rule");
    }

    // --- the standards ----------------------------------------------------

    static void Standards(ClientDocument doc, Engagement eng, string reportDate, List<PrFinding> f)
    {
        // SA 210 — the engagement letter.
        if (eng.Profile.Has(Mod.EngLetter) && EngLetter.Applies(doc, eng))
        {
            // Reached only when the letter module is on and the letter applies to this engagement;
            // a date or any paragraph counts as drawn.
            bool drawn = eng.EngLetter.Paras.Count > 0 || eng.EngLetter.Date.Trim().Length > 0;
            f.Add(new PrFinding("sa210", GStandards, "SA 210 — terms of the audit engagement",
                drawn ? PrState.OnFile : PrState.NotOnFile,
                drawn
                    ? "The engagement letter has been drawn on this engagement. Whether the client has signed it — which Form 1 Part B(III) 5(ii) asks — is not something this file records."
                    : "No engagement letter has been drawn or filed on this engagement.",
                "", "ENG LETTER"));
        }

        // SA 580 — the management representation letter, and when it reaches the file.
        if (eng.Profile.Has(Mod.Mrl))
        {
            // The trimmed letter date drives both the branch below and the state, so a blank date
            // is tested once here.
            var mrlDate = eng.Mrl.Date.Trim();
            bool drawn = eng.Mrl.Paras.Count > 0 || mrlDate.Length > 0;
            // Despite its name, before is true when the letter date is strictly later than the
            // report date. After compares calendar days, so a letter dated the same day as the
            // report gives false.
            bool before = After(mrlDate, reportDate);
            // The branches run in order: not drawn, letter undated, report undated, letter not
            // later, letter later.
            string detail;
            if (!drawn) detail = "No management representation letter has been drawn or filed.";
            else if (mrlDate.Length == 0) detail = "The representation letter is drawn but carries no date, so it cannot be tested against the date of the report.";
            else if (reportDate.Length == 0) detail = "The representation letter is dated " + Day(mrlDate) + ", but the report carries no date to test it against.";
            else if (!before) detail = "The representation letter is dated " + Day(mrlDate)
                + ", on or before the auditor's report of " + Day(reportDate) + ".";
            else detail = "The representation letter is dated " + Day(mrlDate)
                + ", which is after the auditor's report of " + Day(reportDate) + ".";

            // The state follows the same order: not drawn is NotOnFile, either date blank is
            // Unknown, a letter dated after the report is NotOnFile, and otherwise OnFile.
            f.Add(new PrFinding("sa580", GStandards, "SA 580 — written representations",
                !drawn ? PrState.NotOnFile : mrlDate.Length == 0 || reportDate.Length == 0
                    ? PrState.Unknown : before ? PrState.NotOnFile : PrState.OnFile,
                detail, "", "REPRESENTATION"));
        }

        // SA 315 — the risk assessment.
        if (eng.Profile.Has(Mod.Risk))
        {
            // An empty register fails. A non-empty one passes, and its list text names each risk
            // whose response is blank, with "(no area)" standing in for a blank area.
            f.Add(new PrFinding("sa315", GStandards, "SA 315 — identified risks of material misstatement",
                eng.Risks.Count > 0 ? PrState.OnFile : PrState.NotOnFile,
                eng.Risks.Count <= 0
                    ? "The risk register is empty. A reviewer reads an empty SA 315 register as an audit planned without a documented risk assessment."
                    : $"{eng.Risks.Count} risks recorded, of which {eng.Risks.Count(r => r.Significant)} are marked significant and {eng.Risks.Count(r => r.Fraud)} are fraud risks.",
                string.Join("\n", eng.Risks.Where(r => r.Response.Trim().Length == 0)
                    .Select(r => Or(r.Area, "(no area)") + " — no response recorded")), "RISK"));
        }

        // SA 320 / SA 450 — materiality and uncorrected misstatements.
        if (eng.Profile.Has(Mod.Materiality))
        {
            // Overall materiality comes from MaterialityCalc; zero or less means none has been
            // computed and the SA 320 finding fails.
            var om = MaterialityCalc.Overall(eng);
            f.Add(new PrFinding("sa320", GStandards, "SA 320 — materiality",
                om > 0m ? PrState.OnFile : PrState.NotOnFile,
                om > 0m
                    ? $"Overall materiality {om:N0}, performance materiality {MaterialityCalc.Performance(eng):N0}, clearly trivial {MaterialityCalc.Trivial(eng):N0}."
                    : "No materiality has been computed on this engagement.",
                "", "MATERIALITY"));

            // The uncorrected total is compared against om below. A blank opinion is treated as
            // unmodified for that test.
            var money = MaterialityCalc.UncorrectedTotal(eng);
            var op = eng.Report.Opinion.Trim();
            bool unmodified = op.Length == 0 || op.StartsWith("Unmodified", StringComparison.OrdinalIgnoreCase);
            // Raised only when materiality exists, misstatements exceed it strictly and the
            // opinion is unmodified. Example: om 100,000, total 120,000, blank opinion gives
            // exceeds.
            bool exceeds = om > 0m && money > om && unmodified;

            // Any total without materiality is Unknown rather than a failure; every other case,
            // including an empty schedule, is OnFile.
            f.Add(new PrFinding("sa450", GStandards, "SA 450 — uncorrected misstatements",
                exceeds ? PrState.NotOnFile : om == 0m && money > 0m ? PrState.Unknown : PrState.OnFile,
                eng.Misstatements.Count == 0
                    ? "Nothing is on the SA 450 schedule."
                    : exceeds
                        ? $"Uncorrected misstatements total {money:N0} against overall materiality of {om:N0}, and the opinion in force is {Or(op, "Unmodified")}. A reviewer will ask how both can stand."
                        : om == 0m && money > 0m
                            ? $"Uncorrected misstatements total {money:N0}, but no materiality has been computed, so they cannot be evaluated against one."
                            : $"Uncorrected misstatements total {money:N0} against overall materiality "
                              + $"of {om:N0}; the opinion in force is {Or(op, "Unmodified")}.",
                "", "MISSTATEMENTS"));
        }

        // SA 570 — going concern.
        if (eng.Profile.Has(Mod.GoingConcern))
        {
            // An item counts as answered only when its status is non-blank and not exactly "Not
            // Checked".
            var gcAnswered = eng.GoingConcern.Values.Count(s => s.Status.Trim().Length > 0
                && s.Status != "Not Checked");
            // At least one answered item passes. The going-concern section of the report is
            // mentioned only as extra detail.
            f.Add(new PrFinding("sa570", GStandards, "SA 570 — going concern",
                gcAnswered > 0 ? PrState.OnFile : PrState.NotOnFile,
                gcAnswered <= 0
                    ? "The going-concern checklist is untouched. SA 570 asks for a conclusion on every audit, not only where there is a doubt."
                    : $"{gcAnswered} going-concern items answered."
                      + (eng.Report.GcNote.Trim().Length > 0 ? " The report carries a going-concern section." : ""),
                "", "GOING CONCERN"));
        }

        // SA 505 — confirmations.
        if (eng.Profile.Has(Mod.Confirmations) && eng.Confirmations.Count > 0)
        {
            // This finding only appears when the register has entries; an empty register is caught
            // by the documents check instead. Any entry with no received date fails the finding.
            var awaited = eng.Confirmations.Count(c => c.ReceivedOn.Trim().Length == 0);
            f.Add(new PrFinding("sa505", GStandards, "SA 505 — external confirmations",
                awaited == 0 ? PrState.OnFile : PrState.NotOnFile,
                awaited != 0
                    ? $"{awaited} of {eng.Confirmations.Count} confirmations have not been "
                      + "received. SA 505.12 asks what alternative procedures were performed."
                    : $"All {eng.Confirmations.Count} confirmations on the register have "
                      + "been received.",
                string.Join("\n", eng.Confirmations.Where(c => c.ReceivedOn.Trim().Length == 0)
                    .Select(c => Or(c.Party, "(unnamed)") + " — " + Or(c.Status, "no status"))),
                "CONFIRMATIONS"));
        }

        // SA 550 — related parties.
        if (eng.Profile.Has(Mod.RelatedParties))
        {
            f.Add(new PrFinding("sa550", GStandards, "SA 550 — related parties",
                eng.RelatedParties.Count > 0 ? PrState.OnFile : PrState.NotOnFile,
                eng.RelatedParties.Count <= 0
                    ? "The related-party register is empty. An entity with no related parties at all is unusual enough that a reviewer will ask how it was established."
                    : $"{eng.RelatedParties.Count} related parties and {eng.RelatedPartyTxns.Count} transactions recorded.",
                "", "RELATED"));
        }

        // SA 240 paragraph 32(a) — journal entries and other adjustments.
        var runOk = eng.Scrutiny;
        // The SA 240 and Rule 11(g) findings appear only for profiles that include scrutiny.
        if (eng.Profile.Has(Mod.Scrutiny))
        {
            // A run counts as having run when at least one rule family is listed; any blocking
            // integrity message overrides that below.
            bool ran = runOk.Manifest.FamiliesRun.Count > 0;
            bool blocked = runOk.Manifest.Blocking.Count > 0;

            // The states are checked in order: no run on file, run blocked, families ran,
            // otherwise Unknown. The list text names the families that did not run.
            f.Add(new PrFinding("sa240", GStandards,
                "SA 240 paragraph 32(a) — testing of journal entries",
                !runOk.Any ? PrState.NotOnFile
                    : blocked ? PrState.NotOnFile
                    : ran ? PrState.OnFile
                    : PrState.Unknown,
                !runOk.Any
                    ? "No journal entry testing has been filed on this engagement. "
                      + "SA 240.32(a) is required on every audit, and it is the "
                      + "omission peer reviewers report most often."
                    : blocked
                        ? "A scrutiny run is on file but its integrity checks blocked it, so the "
                          + "rules were not run over the book: "
                          + string.Join("; ", runOk.Manifest.Blocking)
                    : ran ? $"A scrutiny run over {runOk.Manifest.LinesRead:N0} lines and {runOk.Manifest.Vouchers:N0} vouchers is on file, raising {runOk.Exceptions.Count} entries for enquiry, of which {runOk.Exceptions.Count(e => e.Disposition == "open")} are still open."
                    : "A scrutiny run is on file but no family of rules actually ran over it.",
                string.Join("\n", runOk.Manifest.NotRun), "SCRUTINY"));

            // Rule 11(g) — the audit trail assertion made in the report.
            if (runOk.Any)
            {
                // Only the presence of family "B" in the families run decides whether the
                // audit-trail paragraph has evidence; this finding is skipped when no run exists.
                bool hadTrail = runOk.Manifest.FamiliesRun.Contains("B");
                f.Add(new PrFinding("rule11g", GStandards,
                    "Rule 11(g) — the audit trail assertion in the report",
                    hadTrail ? PrState.OnFile : PrState.Unknown,
                    hadTrail
                        ? "Family B of the scrutiny catalogue examined the book's audit trail, so the "
                          + "Rule 11(g) paragraph in the report rests on evidence in this file."
                        : "The scrutiny run did not examine an audit trail — either the export carried "
                          + "no trail columns, or the run was blocked. The Rule 11(g) paragraph in the "
                          + "auditor's report is not supported by anything in this file.",
                    "", "SCRUTINY"));
            }
        }

        // SA 265 — deficiencies communicated to those charged with governance.
        if (eng.Profile.Has(Mod.Sa265))
        {
            // Zero recorded deficiencies gives Unknown rather than a failure, because the
            // communication itself is not recorded anywhere in the file.
            int deficiencies = eng.Report.Deficiencies.Count;
            f.Add(new PrFinding("sa265", GStandards,
                "SA 265 — deficiencies communicated to those charged with governance",
                deficiencies > 0 ? PrState.OnFile : PrState.Unknown,
                deficiencies <= 0
                    ? "No deficiencies are recorded. That may be right, but nothing in the file records "
                      + "the communication itself, so it cannot be shown either way."
                    : $"{deficiencies} deficiencies are recorded for the SA 265 letter.",
                "", "SA 265"));
        }

        // SA 220 — quality control for the engagement, and the EQCR below it.
        if (eng.Profile.Has(Mod.Quality))
        {
            // Quality adds exactly one sa220 finding, whichever path it takes.
            Quality(eng, reportDate, f);
        }

        // The open-points punch list the app keeps about itself.
        var punch = Outstanding.For(doc, eng);
        // Both counts in the detail sentence cover the whole list, but the list text shows only
        // the first 60 items, each as section, label and reason.
        f.Add(new PrFinding("outstanding", GStandards, "Work the file still shows as outstanding",
            punch.Count == 0 ? PrState.OnFile : PrState.NotOnFile,
            punch.Count != 0
                ? $"{punch.Count} items are outstanding on the OPEN POINTS completion list. Each of "
                  + "them is a question a reviewer can ask off the working papers."
                : "Nothing on this engagement is outstanding on the app's own completion list.",
            string.Join("\n", punch.Take(60).Select(o => $"{o.Section} — {o.Label}: {o.Why}")),
            "OPEN POINTS"));

        // The firm's own review notes on this engagement.
        int openP = eng.OpenPoints.Count(p => !p.Cleared);
        // Fails when any point is uncleared. The list text uses "raised on the review sheet" when
        // a point has no source.
        f.Add(new PrFinding("open_points", GStandards, "Open points not cleared",
            openP == 0 ? PrState.OnFile : PrState.NotOnFile,
            openP != 0 ? $"{openP} of {eng.OpenPoints.Count} open points are still open."
                : eng.OpenPoints.Count != 0 ? $"All {eng.OpenPoints.Count} open points raised have been cleared."
                    : "No open points were raised on this engagement.",
            string.Join("\n", eng.OpenPoints.Where(p => !p.Cleared)
                .Select(p => Or(p.Source, "raised on the review sheet") + " — " + p.Text)),
            "OPEN POINTS"));

        // SQC 1 — the preparer's and the reviewer's initials on each working paper.
        SignOffs(eng, f);

        // Statutory dues — only where there is something to look at.
        if (eng.Challans.Count > 0)
        {
            // CARO conclusions are requested only when the profile includes CARO and CARO is not
            // marked not applicable.
            var dues = DuesFindings.For(eng.Challans, eng.FinancialYear,
                eng.Profile.Has(Mod.Caro) && !eng.CaroNa, "");
            // Any conclusion that is not clean fails the finding; its title and verdict go into
            // the list text.
            var open = dues.Where(d => !d.Clean).ToList();
            f.Add(new PrFinding("dues", GStandards, "Statutory dues",
                open.Count == 0 ? PrState.OnFile : PrState.NotOnFile,
                open.Count != 0 ? $"{open.Count} of {dues.Count} conclusions off the challan register are not." : $"All {dues.Count} conclusions off the challan register are clean.",
                string.Join("\n", open.Select(d => d.Title + " — " + d.Verdict)), "DUES"));
        }
    }

    /// <summary>
    /// SA 220 as the firm records it on the QUALITY tab. Where nothing was entered, that is
    /// reported as not on file rather than as met: the partner's conclusion under SA 220.17
    /// is required on every audit, and an empty record is not one.
    /// </summary>
    static void Quality(Engagement eng, string reportDate, List<PrFinding> f)
    {
        // Every check below reads this one quality record.
        var q = eng.Quality;

        // An empty record gives a single NotOnFile finding and stops, so none of the detailed
        // checks run.
        if (!q.Any)
        {
            f.Add(new PrFinding("sa220", GStandards, "SA 220 — quality control for the engagement",
                PrState.NotOnFile,
                "Nothing has been recorded on the QUALITY tab — neither the partner's conclusion under "
                + "SA 220.17, which is required on every audit, nor whether an engagement quality control "
                + "review was required.", "", "QUALITY"));
            return;
        }

        // Each entry is a sentence for the list text; only the ones added before the count below
        // decide the state.
        var problems = new List<string>();

        if (q.PartnerConclusion.Trim().Length == 0) { problems.Add("The engagement partner's conclusion (SA 220.17) is not recorded."); }
        if (!q.DocumentationReviewed)               { problems.Add("The partner's review of the documentation is not recorded."); }
        // The lateness test itself is on the quality record; this only reports it, using Day to
        // format both dates.
        if (q.PartnerConclusionLate(reportDate))    { problems.Add($"The partner's conclusion is dated {Day(q.PartnerConclusionAt)}, after the report of {Day(reportDate)} (SA 220.17)."); }

        // Reviewer, completion and evaluation checks apply only when an EQCR is marked as
        // required.
        if (q.EqcrRequired)
        {
            if (q.ReviewerName.Trim().Length == 0) { problems.Add("An EQCR is required but no reviewer is named (SA 220.19)."); }
            if (q.CompletedAt.Trim().Length == 0)  { problems.Add("An EQCR is required but no completion date is recorded (SA 220.25)."); }
            if (q.ReportDatedEarly(reportDate))    { problems.Add($"The EQCR was completed on {Day(q.CompletedAt)}, after the report of {Day(reportDate)}. SA 220.19(c) forbids dating the report before the review is complete."); }
            if (!q.ProceduresPerformed)            { problems.Add("The reviewer has not recorded that the firm's required procedures were performed (SA 220.25)."); }
            if (!q.NoUnresolvedMatters)            { problems.Add("The reviewer has not recorded that no unresolved matters remain (SA 220.25)."); }
            if (q.ObjectiveEvaluation.Trim().Length == 0) { problems.Add("The reviewer's objective evaluation of the significant judgements is not recorded (SA 220.20)."); }
        }

        // Not requiring a review is itself a call, and it is one this register cannot show being
        // made. Say so, without a threshold: the criteria are the firm's, under SQC 1 ¶60(b).
        int failed = problems.Count;
        // The count is taken before the unexplained-basis note is added. That note therefore shows
        // in the list but never turns the finding NotOnFile.
        bool unexplained = !q.EqcrRequired && q.NotRequiredBasis.Trim().Length == 0;
        if (unexplained)
        {
            problems.Add("No engagement quality control review is marked as required, and no basis for "
                + "that is recorded. No standard asks for one engagement by engagement — the criteria "
                + "are the firm's own under SQC 1 ¶60(b) — but a reviewer will ask which of them this "
                + "engagement was measured against.");
        }

        // When nothing failed, the detail sentence depends on which of three paths applies: EQCR
        // done, EQCR not required with no basis recorded, or EQCR not required with a basis
        // recorded.
        f.Add(new PrFinding("sa220", GStandards, "SA 220 — quality control for the engagement",
            failed > 0 ? PrState.NotOnFile : PrState.OnFile,
            failed > 0
                ? $"{failed} matter(s) on the engagement's quality record."
                : q.EqcrRequired
                    ? $"An engagement quality control review by {q.ReviewerName} was completed on {Day(q.CompletedAt)}, and the partner's conclusion is recorded."
                    : unexplained
                        ? "No EQCR was required and the partner's conclusion is on file. The basis for not requiring one is not recorded, which no standard asks for."
                        : "No EQCR was required, the basis for that is recorded, and the partner's "
                          + "conclusion is on file.",
            string.Join("\n", problems), "QUALITY"));
    }

    /// <summary>
    /// SQC 1 paragraphs 53 and 56(j) — every working paper should carry the initials of
    /// the person who prepared it and of the person who reviewed it, because the review
    /// evidence is read out of the file.
    /// </summary>
    static void SignOffs(Engagement eng, List<PrFinding> f)
    {
        // No sign-off finding at all for profiles without working papers.
        if (!eng.Profile.Has(Mod.Workpapers)) return;

        // Hidden papers are left out of both the counts and the list.
        var papers = eng.Workpapers.Where(w => !w.Value.Hidden).ToList();
        // No visible papers means nothing to measure, so no finding is added rather than a passing
        // one.
        if (papers.Count == 0) return;

        // A blank preparer and a blank reviewer are counted separately, so one paper can be in
        // both lists.
        var unprepared = papers.Where(w => w.Value.Sign.PreparedBy.Trim().Length == 0).ToList();
        var unreviewed = papers.Where(w => w.Value.Sign.ReviewedBy.Trim().Length == 0).ToList();

        // The list text shows only unreviewed papers, capped at 40. A paper with no preparer but
        // with a reviewer is counted yet not listed. The noun and tab name come from the profile's
        // workpaper settings.
        f.Add(new PrFinding("signoffs", GStandards,
            "Preparer and reviewer sign-offs on the working papers",
            unprepared.Count == 0 && unreviewed.Count == 0 ? PrState.OnFile : PrState.NotOnFile,
            unprepared.Count == 0 && unreviewed.Count == 0
                ? $"All {papers.Count} {eng.Profile.Workpapers.Noun.ToLowerInvariant()}s carry both a preparer and a reviewer."
                : $"{unprepared.Count} of {papers.Count} {eng.Profile.Workpapers.Noun.ToLowerInvariant()}s carry no preparer and {unreviewed.Count} carry "
                  + "no reviewer. SA 230 and SQC 1 both turn on who did the work and who reviewed it.",
            string.Join("\n", unreviewed.Take(40)
                .Select(w => w.Key + " — " + (w.Value.Sign.PreparedBy.Trim().Length == 0
                    ? "neither prepared nor reviewed" : "prepared, not reviewed"))),
            eng.Profile.Workpapers.ShortName));
    }

    // --- the report -------------------------------------------------------

    static void Report(ClientDocument doc, Engagement eng, List<PrFinding> f)
    {
        // All of the report's checks read this one record.
        var rep = eng.Report;

        // The signature block: partner, FRN, membership number, UDIN, place, date.
        var missing = new List<string>();
        // Each blank field adds one phrase, and the phrases are later joined with commas in this
        // order.
        if (rep.Partner.Trim().Length == 0) missing.Add("the signing partner's name");
        if (rep.Frn.Trim().Length == 0)     missing.Add("the firm registration number");
        if (rep.Mno.Trim().Length == 0)     missing.Add("the membership number");
        if (rep.Udin.Trim().Length == 0)    missing.Add("the UDIN");
        if (rep.Date.Trim().Length == 0)    missing.Add("the date of the report");
        if (rep.Place.Trim().Length == 0)   missing.Add("the place of signature");

        // All six fields are needed for OnFile; the passing sentence prints them back, with the
        // date formatted by Day.
        f.Add(new PrFinding("signature", GReport, "The signature block",
            missing.Count == 0 ? PrState.OnFile : PrState.NotOnFile,
            missing.Count == 0
                ? $"Signed by {rep.Partner} (M.No. {rep.Mno}), FRN {rep.Frn}, UDIN {rep.Udin}, at {rep.Place} on {Day(rep.Date)}."
                : "Not entered: " + string.Join(", ", missing) + ". UDIN in particular is mandatory on "
                  + "every document a member certifies, and it is the first thing a reviewer checks.",
            "", "REPORT"));

        // The report itself, in the notified format the app generates from the file.
        f.Add(new PrFinding("report_format", GReport, "The format of the report", PrState.OnFile,
            $"The {ReportName(eng.Profile.Report)} is generated by the app in the notified "
            + "format from what the file records, so it cannot drift from the ICAI wording. What the "
            + "auditor writes into it — the basis for a modification, emphases, key audit matters, "
            + "other matters — is separate, and is what a reviewer reads.", "", "REPORT"));

        // The basis paragraph, where the opinion is modified.
        var op = rep.Opinion.Trim();
        // The basis check is skipped for a blank opinion and for opinions starting "Unmodified",
        // "Part " or "3C", ignoring case. Any other opinion needs a non-blank basis to pass.
        if (op.Length > 0 && !op.StartsWith("Unmodified", StringComparison.OrdinalIgnoreCase)
            && !op.StartsWith("Part ", StringComparison.OrdinalIgnoreCase)
            && !op.StartsWith("3C", StringComparison.OrdinalIgnoreCase))
        {
            f.Add(new PrFinding("basis", GReport, "The basis for the modification",
                rep.Basis.Trim().Length > 0 ? PrState.OnFile : PrState.NotOnFile,
                rep.Basis.Trim().Length > 0
                    ? "The opinion in force is " + op + " and the basis paragraph is written."
                    : "The opinion in force is " + op + " but no basis is written, so the report "
                      + "prints a bracketed prompt where SA 705 requires the matter to be stated.",
                "", "REPORT"));
        }
    }

    // --- what the file cannot settle ---------------------------------------

    /// <summary>
    /// SQC 1 ¶74–75 — assembly of the final engagement file. The lock records when this
    /// engagement was closed; SQC 1 asks that the file be assembled no more than sixty
    /// days after the auditor's report. Left unlocked, the point cannot be tested, and
    /// that is reported rather than passed.
    /// </summary>
    public static string AssembledAt(ClientDocument doc, Engagement eng)
    {
        // Takes the first "engagement.locked" trail entry for this engagement when ordered by At.
        var at = doc.Trail.Where(e => e.EngId == eng.Id && e.What == "engagement.locked")
            .OrderBy(e => e.At).FirstOrDefault()?.At;
        // Without a trail entry, a locked engagement falls back to LockedAt. An unlocked one
        // returns an empty string, which Assembly treats as never locked.
        if (at == null) { if (!eng.Locked) return ""; at = eng.LockedAt; }
        return at;
    }

    static void Assembly(Engagement eng, string reportDate, string assembled,
        List<PrFinding> f)
    {
        // A blank or unparseable date on either side sends the point to the cannot-establish group
        // as Unknown. DateTime.TryParse reads the text using the current culture.
        if (assembled.Length == 0 || reportDate.Length == 0
            || !DateTime.TryParse(assembled, out var a) || !DateTime.TryParse(reportDate, out var r))
        {
            f.Add(new PrFinding("assembly", GCannot,
                "SQC 1 paragraphs 74–75 — assembly of the final engagement file", PrState.Unknown,
                assembled.Length == 0
                    ? "This engagement has never been locked, so the file has no assembly date to test. "
                      + "SQC 1 ¶75 puts that time limit at ordinarily not more than 60 days after the date "
                      + "of the auditor's report; locking the engagement is what records it here."
                    : "The file was locked on " + Day(assembled) + " but the report carries no date, so the "
                      + "sixty days cannot be measured."));
            return;
        }

        // Only calendar days are compared, so time of day does not matter. Example: a lock 60 days
        // after the report passes and one at 61 days fails.
        var days = (a.Date - r.Date).Days;
        // A lock dated before the report is moved to GCannot as Unknown rather than counted as a
        // pass.
        f.Add(new PrFinding("assembly", days < 0 ? GCannot : GStandards,
            "SQC 1 paragraphs 74–75 — assembly of the final engagement file",
            days < 0 ? PrState.Unknown : days <= 60 ? PrState.OnFile : PrState.NotOnFile,
            days < 0
                ? "The file was locked on " + Day(assembled) + ", before the auditor's report of " + Day(reportDate)
                  + ", so the lock does not record the assembly of a finished file and the sixty days cannot be measured from it."
                : days <= 60
                    ? $"The file was locked on {Day(assembled)}, {days} days after the report of {Day(reportDate)} — within the sixty days SQC 1 ¶75 contemplates."
                    : $"The file was locked on {Day(assembled)}, {days} days after the report of {Day(reportDate)}. SQC 1 ¶75 contemplates ordinarily not more than sixty."));
    }

    /// <summary>The things a reviewer will ask about that this file cannot answer.</summary>
    static void Cannot(Engagement eng, List<PrFinding> f)
    {
        // Always Unknown. Only the wording changes with whether a UDIN is recorded.
        f.Add(new PrFinding("udin_portal", GCannot, "Whether the UDIN was generated on the portal",
            PrState.Unknown,
            eng.Report.Udin.Trim().Length == 0
                ? "No UDIN is recorded in this file, and this app cannot reach the UDIN portal in any "
                  + "case. Generate it and enter it on the REPORT tab."
                : "UDIN " + eng.Report.Udin + " is recorded in this file. Whether it was generated on the "
                  + "ICAI portal, and within the time AQMM v2 §1.6(iii) scores, is not something this app can see.",
            "", "REPORT"));

        // Retention, independence and article-assistant records are always Unknown, because
        // nothing in the engagement is read for them.
        f.Add(new PrFinding("retention", GCannot,
            "SQC 1 paragraph 83 — retention for seven years", PrState.Unknown,
            "Retention is a fact about where the firm keeps its files, not about this engagement. It is "
            + "answered in Part B(V) 10 of the questionnaire, on THE PRACTICE tab."));

        f.Add(new PrFinding("independence", GCannot,
            "Independence declarations from the engagement team", PrState.Unknown,
            "Signed independence declarations are firm records. Unless they are attached to this "
            + "engagement, this file says nothing about them — and Form 1 Part B(II) asks about the "
            + "policy behind them rather than about any one engagement."));

        f.Add(new PrFinding("article_records", GCannot,
            "Article assistants' attendance registers, work diaries and stipend payments", PrState.Unknown,
            "Guideline 4(4)(vii) brings these within the scope of the review. They are nowhere near this app."));
    }

    // --- small things -------------------------------------------------------

    static bool After(string later, string earlier) =>
        later.Length > 0 && earlier.Length > 0
        && DateTime.TryParse(later, out var a) && DateTime.TryParse(earlier, out var b)
        && a.Date > b.Date;

    /// <summary>
    /// Formats as a two-digit day, abbreviated month and four-digit year. A blank or unparseable
    /// input shows as "(no date)".
    /// </summary>
    static string Day(string iso) =>
        iso.Length > 0 && DateTime.TryParse(iso, out var d) ? d.ToString("dd MMM yyyy") : "(no date)";

    /// <summary>
    /// Returns the trimmed text, or the fallback when the text is blank after trimming.
    /// </summary>
    static string Or(string s, string fallback) => s.Trim().Length > 0 ? s.Trim() : fallback;

    /// <summary>
    /// Gives the report name used in the format finding; any kind not listed reads "auditor's
    /// report".
    /// </summary>
    static string ReportName(ReportKind kind) => kind switch
    {
        ReportKind.CompaniesAct => "independent auditor's report under s.143",
        ReportKind.Form3CD => "tax audit report",
        ReportKind.NonCorporate => "independent auditor's report",
        ReportKind.BankBranch => "branch auditor's report",
        _ => "auditor's report",
    };
}
