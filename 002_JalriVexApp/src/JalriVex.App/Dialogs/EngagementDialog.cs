/*
 * Builds two modal WPF windows for managing an engagement: one collects the settings to add or
 * edit it, the other makes the user retype the company name before a delete or archive. The editor
 * builds every input up front. A single local handler, UpdateVersions, then shows only the fields
 * the chosen audit type uses and refreshes the regulatory-version summary whenever the type or
 * financial year changes. On Add or Save, Commit checks the plan once more, copies the inputs into
 * the public properties, blanks those the type does not use, and sets DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.Core;
using JalriVex.Core.Catalogs;
using JalriVex.Core.Licensing;

namespace JalriVex.App.Dialogs;

public sealed class EngagementDialog : Window
{
    /// <summary>
    /// Each property keeps its initializer until Commit assigns it. Unused string fields end up as
    /// "" rather than null; the exception is Standard, which is null for audit types that carry no
    /// accounting standard.
    /// </summary>
    public string AuditType { get; private set; } = "Statutory Audit";
    public string FinancialYear { get; private set; } = "";
    public string? Standard { get; private set; }
    public string FirmName { get; private set; } = "";
    public string EngagementNotes { get; private set; } = "";
    public string EntityForm { get; private set; } = "";
    public string TrustForm { get; private set; } = "";
    public string BankName { get; private set; } = "";
    public string BranchName { get; private set; } = "";
    public string BranchCode { get; private set; } = "";
    public string BranchCategory { get; private set; } = "";
    public string AgmDate { get; private set; } = "";
    public bool FirstFinancialYear { get; private set; }
    /// <summary>
    /// Null means the user chose to start blank, or the carry-forward picker was never shown.
    /// </summary>
    public Engagement? CarryFrom { get; private set; }

    /// <summary>
    /// Fixed option lists for the combos; WithCurrent adds a stored value that is no longer in
    /// them.
    /// </summary>
    static readonly string[] EntityForms = ["Firm", "LLP", "Proprietorship", "AOP-BOI", "HUF", "Society"];
    static readonly string[] TrustForms = ["10B", "10BB"];
    static readonly string[] BranchCategories = ["Very Large", "Large", "Medium", "Small"];

    // Never drop an existing value just because it isn't in the list any more -
    // otherwise opening an old engagement and pressing OK would overwrite whatever
    // was stored with the first item in the list.
    internal static IEnumerable<string> WithCurrent(IEnumerable<string> options, string? current)
        => !string.IsNullOrEmpty(current) && !options.Contains(current) ? options.Prepend(current) : options;

    public EngagementDialog(Engagement? existing, IReadOnlyList<Engagement>? priors = null, string entityType = "")
    {
        // One snapshot of the plan, captured by the combo locks and reused by the check in Commit,
        // so both judge the same entitlements.
        var ent = Entitlements.Current;
        // Only what the engineagement actually has - an entity type slot is a slot,
        // not a licence to run every other type.
        var auditTypes = EntityTypes.AuditTypesFor(entityType);
        var auditTypeItems = WithCurrent(auditTypes, existing?.AuditType);
        // Initial pick: the stored type if there is one, else the first type the plan covers, else
        // the first type in the list even if it is locked.
        var type = Ui.Combo(auditTypeItems, existing?.AuditType ?? auditTypes.FirstOrDefault(t => ent.Covers(t)) ?? auditTypes[0]);
        // The predicate is true for every type except the stored one that the plan does not cover,
        // so an old engagement keeps its own type selectable.
        Ui.LockItems(type, t => t != existing?.AuditType && !ent.Covers(t));
        // Offer, do not take: every type the plan leaves out, named, so the partner sees
        // what they could have instead of wondering why the list stops where it does.
        var locked = auditTypes.Where(t => !ent.Covers(t)).ToArray();
        // Empty when nothing is locked, and the label is then collapsed. The tier name and its
        // trailing space are added only when Tier is non-empty. "it" or "them" follows the count,
        // so two locked types read "A, B — ... add them".
        var upsell = locked.Length == 0 ? ""
            : $"{string.Join(", ", locked)} — not included in your {(ent.Tier.Length > 0 ? ent.Tier + " " : "")}plan. Contact Northwind Partners to add {(locked.Length == 1 ? "it" : "them")} — upgrade.northwind.example";
        var upsellLabel = Ui.Text(upsell, "MutedText");
        upsellLabel.TextWrapping = TextWrapping.Wrap;
        upsellLabel.Visibility = locked.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The type is a property of the entity file now, not of this dialog - a statutory
        // engagement has no statutory audit standards, so letting it be set here as well
        // only ever produced a contradictory file. The standard (AS / Ind AS) stays here:
        // it may genuinely differ between engagements for the same entity, and the guard
        // below turns away Ind AS on a plan without it.
        var entityTypeLabel = Ui.Text(entityType.Length == 0 ? "" :
            EntityTypes.LabelFor(entityType) + " — set on the file (EDIT COMPANY). Change it there to offer other audits.", "MutedText");
        entityTypeLabel.TextWrapping = TextWrapping.Wrap;
        // New engagements default to the first catalog year. A stored year missing from the
        // catalog is prepended by WithCurrent.
        var fy = Ui.Combo(WithCurrent(Catalog.FinancialYears, existing?.FinancialYear), existing?.FinancialYear ?? Catalog.FinancialYears[0]);
        var std = Ui.Combo(WithCurrent(["AS", "Ind AS"], existing?.AccountingStandard), existing?.AccountingStandard ?? "AS");
        // Ind AS is marked when the plan lacks "indas", unless it is already the stored standard;
        // AS is never marked.
        Ui.LockItems(std, v => v == "Ind AS" && v != existing?.AccountingStandard && !ent.Has("indas"));
        var stdLabel = Ui.Text("Accounting standard:", "MutedText");

        Control firmText; Func<string> firmTextGet;
        // With firm presets the field is an editable combo, so a preset can be picked or any name
        // typed; otherwise it is a plain text box. firmTextGet hides which one was built, so
        // Commit reads both the same way.
        if (Brand.FirmPresets.Length > 0)
        {
            var combo = Ui.Combo(Brand.FirmPresets, null);
            combo.IsEditable = true; combo.Text = existing?.FirmName ?? "";
            firmText = combo; firmTextGet = () => combo.Text;
        }
        else { var box = Ui.Input(existing?.FirmName ?? ""); firmText = box; firmTextGet = () => box.Text; }
        var notes = Ui.Input(existing?.EngagementNotes ?? "", multi: true);
        var verLabel = Ui.Text("", 11.5, false, "muted");
        verLabel.TextWrapping = TextWrapping.Wrap;

        var entityFormLabel = Ui.Text("Entity form:", "MutedText");
        // The default form comes from the entity type's EntityForm when that is non-empty, else
        // "Firm". The stored form still wins on the next line.
        string formDefault = EntityTypes.For(entityType)?.EntityForm is { Length: > 0 } ef ? ef : "Firm";
        var entityForm = Ui.Combo(WithCurrent(EntityForms, existing?.EntityForm), existing?.EntityForm is { Length: > 0 } eef ? eef : formDefault);
        var trustFormLabel = Ui.Text("Form:", "MutedText");
        // No fallback here: a new engagement or a stored blank leaves the form unselected, which
        // the help text warns blocks the report.
        var trustForm      = Ui.Combo(WithCurrent(TrustForms, existing?.TrustForm), existing?.TrustForm);
        var t10bTests = new[]
        {
            new CheckBox { Content = "Total income, before giving effect to s.11 and s.12, exceeds Rs 5 crore" },
            new CheckBox { Content = "Any foreign contribution was received during the year" },
            new CheckBox { Content = "Any part of the income was applied outside India during the year" }
        };
        var trustTestsBox = Ui.VStack(2, t10bTests);
        // Any one ticked flips this to 10B and says so on the spot; clearing them all
        // never decides for the user, since which of the two was filed last year means
        // nothing about this one.
        void UpdateTrustForm()
        {
            // Only ticking and unticking call this, so on open the selection still comes from the
            // stored value. With all boxes clear it restores the stored form, or leaves the
            // current pick if none was stored.
            if (t10bTests.Any(c => c.IsChecked == true)) { trustForm.SelectedItem = "10B"; return; }
            if (existing?.TrustForm is { Length: > 0 }) trustForm.SelectedItem = existing.TrustForm;
        }
        foreach (var cb in t10bTests) { cb.Checked += (_, _) => UpdateTrustForm(); cb.Unchecked += (_, _) => UpdateTrustForm(); }
        var trustFormHelp = Ui.Text("Rule 16CC / 17B: Form 10B where any of the three above is true, otherwise Form 10BB. Leaving this unset blocks the report — it is a test on the trust's figures, not a choice.", "MutedText");
        trustFormHelp.TextWrapping = TextWrapping.Wrap;

        var bankLabel = Ui.Text("Bank:", "MutedText");
        var bankName  = Ui.Input(existing?.BankName ?? "");
        var branchLabel = Ui.Text("Branch:", "MutedText");
        var branchName  = Ui.Input(existing?.BranchName ?? "");
        var branchCodeLabel = Ui.Text("Branch code:", "MutedText");
        var branchCode     = Ui.Input(existing?.BranchCode ?? "");
        var branchCatLabel = Ui.Text("Branch category:", "MutedText");
        var branchCat      = Ui.Combo(WithCurrent(BranchCategories, existing?.BranchCategory), existing?.BranchCategory is { Length: > 0 } ebc ? ebc : "Medium");

        // Blank is a valid state: the AGM has not been held yet (or not yet recorded),
        // so AOC-4 / MGT-7 / CSR-2 fall back to the latest day the AGM could have been
        // held and say so plainly.
        var agmLabel = Ui.Text("Date of AGM (leave blank until held):", "MutedText");
        var agm      = new DatePicker { SelectedDateFormat = DatePickerFormat.Short };
        // Parsed with the invariant culture because Commit stores the date as yyyy-MM-dd. A blank
        // or unparsable stored value leaves the picker empty.
        if (DateTime.TryParse(existing?.AgmDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var agmInit) && (existing?.AgmDate.Length ?? 0) > 0)
            agm.SelectedDate = agmInit;

        var firstFy = new CheckBox { Content = "First financial year of the company (first AGM: nine months, s.96(1) first proviso)", IsChecked = existing?.FirstFinancialYear ?? false, Margin = new Thickness(0, 4, 0, 0) };

        var agmHelp = Ui.Text("Left blank, AOC-4, MGT-7 and CSR-2 are shown from the last date on which the AGM could have been held, and marked \"assumed\". Record the actual date as soon as the meeting is held — those filings run from the meeting, not from the deadline.", "MutedText");
        agmHelp.TextWrapping = TextWrapping.Wrap;

        var bankRow = Row(Ui.VStack(3, bankLabel, bankName), Ui.VStack(3, branchLabel, branchName));
        var branchRow = Row(Ui.VStack(3, branchCodeLabel, branchCode), Ui.VStack(3, branchCatLabel, branchCat));
        // Hidden by default; the selection-changed handler below shows the ones the
        // chosen audit type needs and nothing else.
        UIElement[] extraFields = [entityFormLabel, entityForm, trustFormLabel, trustTestsBox, trustForm, trustFormHelp,
                       bankRow, branchRow,
                       agmLabel, agm, firstFy, agmHelp];

        // The version summary depends on both the type and the year, so either change reruns it.
        type.SelectionChanged += (_, _) => UpdateVersions();
        fy.SelectionChanged += (_, _) => UpdateVersions();
        // Called once so the first layout matches the initial type. The call has to come after
        // every variable UpdateVersions captures is assigned, or it will not compile.
        UpdateVersions();

        var cfItems = new List<string> { "— Start blank —" };
        var cfMap = new Dictionary<string, Engagement>();
        // A null priors list behaves like an empty one, and the picker then stays hidden.
        foreach (var p in priors ?? [])
        {
            // Labels key the lookup, so duplicates get trailing spaces until unique: three priors
            // labelled "X" become "X", "X " and "X  ", each mapped to its own engagement.
            var label = p.Label;
            while (cfMap.ContainsKey(label)) label += " ";
            cfItems.Add(label);
            cfMap[label] = p;
        }
        // The "Start blank" entry is never added to cfMap, so choosing it makes CarryFrom null.
        var cf = Ui.Combo(cfItems, "— Start blank —");
        var cfLabel = Ui.Text("Carry forward from — rolls the prior year's setup into this one: process notes, hidden and renamed items, the variance layout with CY→PY figures, the letter and report wording edits, and the standing registers. Statuses, balances, dates, sign-offs and the IFC / CARO N/A decisions do not travel, and everything is copied, so the prior year stays as filed.", "MutedText");
        cfLabel.TextWrapping = TextWrapping.Wrap;
        // Pointless once this year has been built: carrying in would overwrite it.
        var showCf = existing is null && cfMap.Count > 0;
        // Chained assignment sets both controls to the same visibility.
        cf.Visibility = cfLabel.Visibility = showCf ? Visibility.Visible : Visibility.Collapsed;

        var buttons = Ui.HStack(8,
            Ui.Button(existing is null ? "Add" : "Save", Commit, "PrimaryButton"),
            Ui.Button("Cancel", () => DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        var panel = Ui.VStack(10,
            Ui.Text(existing is null ? "Add engagement" : "Edit engagement", "HeadingText"),
            Ui.Text("Type of audit:", "MutedText"), type, entityTypeLabel, upsellLabel,
            Ui.Text("Financial year:", "MutedText"), fy,
            stdLabel, std, verLabel,
            entityFormLabel, entityForm,
            trustFormLabel, trustTestsBox, trustForm, trustFormHelp,
            bankRow, branchRow,
            agmLabel, agm, firstFy, agmHelp,
            Ui.Text("Name of auditing firm:", "MutedText"), firmText,
            cfLabel, cf,
            Ui.Text("Engagement notes (optional):", "MutedText"), notes,
            buttons);

        Ui.MakeDialogShell(this, existing is null ? "Add Engagement" : "Edit Engagement", panel, 520);

        void UpdateVersions()
        {
            // Falls back to the first catalog year and to "Statutory Audit" when nothing is
            // selected.
            var f = fy.SelectedItem as string ?? Catalog.FinancialYears[0];
            var at = type.SelectedItem as string ?? "Statutory Audit";
            var form3cd = Catalog.DefaultVersion(Catalog.VersionsByFy.Form3cd, f);
            // Tax Audit shows only the Form 3CD pin, labelled as Form No. 26 when the version id
            // starts with "form26". Every other type lists the CARO, notes, Schedule III, legal
            // and IFC pins for the year.
            verLabel.Text = at == "Tax Audit"
                ? $"Regulatory versions:  {(form3cd.StartsWith("form26") ? "Form No. 26 (s.63, Income-tax Act, 2025)" : "Form 3CD")}: {form3cd}"
                : $"Regulatory versions:  CARO: {Catalog.DefaultVersion(Catalog.VersionsByFy.Caro, f)}  ·  " +
                  $"AS Notes: {Catalog.DefaultVersion(Catalog.VersionsByFy.NotesAs, f)}  ·  " +
                  $"Ind AS Notes: {Catalog.DefaultVersion(Catalog.VersionsByFy.NotesIndas, f)}  ·  " +
                  $"Sch III: {Catalog.DefaultVersion(Catalog.VersionsByFy.Sch3, f)}  ·  " +
                  $"Legal & Sec: {Catalog.DefaultVersion(Catalog.VersionsByFy.LegalSec, f)}  ·  " +
                  $"IFC: {Catalog.DefaultVersion(Catalog.VersionsByFy.Ifc, f)}";

            // Version pins do not apply to Bank Branch or Trust Audit.
            verLabel.Visibility = (at == "Bank Branch Audit" || at == "Trust Audit") ? Visibility.Collapsed : Visibility.Visible;

            // Non-Corporate audit is AS only, always.
            var nonCorp = at == "Statutory Audit Non-Corporate";
            // Tax, bank branch and trust audits have no accounting standard, so both the label and
            // the combo are hidden for them.
            var showAudit  = at != "Tax Audit" && at != "Bank Branch Audit" && at != "Trust Audit";
            stdLabel.Visibility = std.Visibility = showAudit ? Visibility.Visible : Visibility.Collapsed;
            std.IsEnabled = !nonCorp;
            // Forces AS for Non-Corporate even if Ind AS was picked under another type, and
            // disables the combo so it stays that way.
            if (nonCorp) std.SelectedItem = "AS";

            // Everything is collapsed first so switching types never leaves the previous type's
            // fields showing. Each branch below then reveals its own set and returns.
            foreach (var extra in extraFields) extra.Visibility = Visibility.Collapsed;
            // Non-Corporate shows only the entity form, with no AGM fields.
            if (at == "Statutory Audit Non-Corporate") { entityFormLabel.Visibility = entityForm.Visibility = Visibility.Visible; return; }
            if (at == "Trust Audit")               { trustFormLabel.Visibility = trustTestsBox.Visibility = trustForm.Visibility = trustFormHelp.Visibility = Visibility.Visible; return; }
            if (at == "Bank Branch Audit")
            {
                bankRow.Visibility   = Visibility.Visible;
                branchRow.Visibility = Visibility.Visible;
                return;
            }

            // AGM + first-FY do not apply to tax audit
            agmLabel.Visibility = agm.Visibility = firstFy.Visibility = agmHelp.Visibility = at == "Tax Audit" ? Visibility.Collapsed : Visibility.Visible;
        }

        void Commit()
        {
            // Falls back to the stored type, then to "Statutory Audit", when the combo has no
            // selection.
            AuditType = (type.SelectedItem as string) ?? existing?.AuditType ?? "Statutory Audit";
            // The combo only offers what the plan licenses, but catching it again here costs
            // nothing and keeps the rule in one obvious place.
            if (AuditType != existing?.AuditType && !ent.Covers(AuditType, (std.SelectedItem as string)))
            {
                MessageBox.Show(this, ent.UpsellFor(AuditType), Brand.Title("plan"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            FinancialYear = (fy.SelectedItem as string) ?? existing?.FinancialYear ?? Catalog.FinancialYears[0];
            // Null for the three types with no accounting standard. The others use the selection,
            // then the stored value, then "AS".
            Standard = AuditType == "Tax Audit" || AuditType == "Bank Branch Audit" || AuditType == "Trust Audit"
                ? null : (std.SelectedItem as string) ?? existing?.AccountingStandard ?? "AS";
            FirmName = firmTextGet().Trim();
            EngagementNotes = notes.Text.Trim();

            // Each type-specific field is kept only for its own type and cleared to "" otherwise,
            // so switching type drops stale values.
            EntityForm = AuditType == "Statutory Audit Non-Corporate" ? (entityForm.SelectedItem as string ?? formDefault) : "";
            TrustForm  = AuditType == "Trust Audit" ? (trustForm.SelectedItem as string ?? "") : "";

            if (AuditType == "Bank Branch Audit")
            {
                BankName = bankName.Text.Trim();
                BranchName = branchName.Text.Trim();
                BranchCode = branchCode.Text.Trim();
                BranchCategory = branchCat.SelectedItem as string ?? "Medium";
            }
            else
            {
                BankName = BranchName = BranchCode = BranchCategory = "";
            }

            if (AuditType != "Tax Audit" && AuditType != "Bank Branch Audit" && AuditType != "Trust Audit" && AuditType != "Statutory Audit Non-Corporate")
            {
                // Stored as yyyy-MM-dd, the form the constructor parses back with the invariant
                // culture; an empty picker stores "".
                AgmDate = agm.SelectedDate is { } d ? d.ToString("yyyy-MM-dd") : "";
                FirstFinancialYear = firstFy.IsChecked == true;
            }
            else
            {
                AgmDate = "";
                FirstFinancialYear = false;
            }

            // Requires showCf, so editing an existing engagement never carries anything in, even
            // though the picker still holds a selection.
            CarryFrom = showCf && cf.SelectedItem is string cfPick && cfMap.TryGetValue(cfPick, out var prior) ? prior : null;
            DialogResult = true;
        }
    }

    /// <summary>
    /// Places two controls side by side in equal star columns with a fixed 12-pixel gutter column
    /// between them.
    /// </summary>
    private static Grid Row(UIElement left, UIElement right)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(left, 0); Grid.SetColumn(right, 2);
        grid.Children.Add(left); grid.Children.Add(right);
        return grid;
    }
}

public sealed class DeleteEngagementDialog : Window
{
    /// <summary>
    /// With archive set, the same window confirms finalising the engagement instead of deleting it;
    /// only the wording changes, and both paths return true on confirmation.
    /// </summary>
    public DeleteEngagementDialog(Engagement eng, string companyName, bool archive = false)
    {
        string action = archive ? "Archive Permanently" : "Delete Permanently";
        string verb = archive ? "Archive" : "Delete";
        string question = archive ? "Archive engagement?" : "Delete engagement?";
        string consequence = archive
            ? $"{eng.Label}\n\nThis finalises the engagement. Nothing in it can be changed again: no status, no sign-off, no annexure added or removed. It is the final audit file for SA 230 and SQC 1 purposes, and this app cannot reopen it."
            : $"{eng.Label}\n\nThis permanently deletes the engagement, all its workpapers, checklists, variance data and attachments. This cannot be undone.";

        var confirm = Ui.Input("");
        var errorLabel = Ui.Text("", 12, false, "danger");
        // Pressing Enter or clicking can still reach this handler, so the name is checked again
        // here rather than trusting the enabled state alone.
        var deleteButton = Ui.Button(action, () =>
        {
            // Deliberately literal: re-type the name, never a keystroke that can hit the
            // wrong button of a dialog the eye can sweep past.
            if (confirm.Text.Trim() != companyName)
            {
                errorLabel.Text = "Name does not match.";
                return;
            }
            DialogResult = true;
        }, "DangerButton");
        deleteButton.IsEnabled = false;
        // The match is exact after trimming the input, so case and inner spacing must agree with
        // companyName before the button enables.
        confirm.TextChanged += (_, _) => deleteButton.IsEnabled = confirm.Text.Trim() == companyName;

        var buttons = Ui.HStack(8,
            deleteButton,
            Ui.Button("Cancel", () => DialogResult = false, "FlatButton"));
        buttons.HorizontalAlignment = HorizontalAlignment.Right;

        var panel = Ui.VStack(10,
            Ui.Text(question, "HeadingText"),
            Ui.Text(consequence, "MutedText"),
            Ui.Text($"Type the company name ({companyName}) to confirm:", "MutedText"),
            confirm,
            errorLabel,
            buttons);

        Ui.MakeDialogShell(this, $"{verb} Engagement", panel, 460);
        // Focus goes to the confirmation box once the window is loaded, so typing can start at
        // once.
        Loaded += (_, _) => confirm.Focus();
    }
}
