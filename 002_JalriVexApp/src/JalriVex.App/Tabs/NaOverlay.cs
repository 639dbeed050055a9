/*
 * Builds the "not applicable" panel for an audit area and renders the same applicability checklist
 * as HTML. Build binds a reason box and, for each criterion, Yes/No buttons plus a remarks box to
 * caller-supplied delegates and a dictionary keyed by the item Key, marking the session dirty on
 * every edit. PrintHtml reads that dictionary to produce the printed table. The two static arrays
 * supply the criteria lists that callers pass in as items. Store entries are created lazily, so
 * criteria that were never touched have no entry in the dictionary.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>Applicability overlay (CARO / IFC).</summary>
public static class NaOverlay
{
    /// <summary>
    /// Display order is not key order (apl_5 and apl_7 come before apl_3), and saved answers are
    /// matched by key, so renaming a key detaches its stored answer.
    /// </summary>
    public static readonly (string Key, string Text)[] IfcItems =
    [
        ("apl_1", "The company is a private limited company (Sec 2(68))"),
        ("apl_2", "The company is not a subsidiary of a public company (a private subsidiary of a public company is deemed public — proviso to Sec 2(71))"),
        ("apl_5", "Gate for either limb below: the company has not committed a default in filing its financial statements u/s 137 or its annual return u/s 92"),
        ("apl_7", "LIMB (i) — the company is a one person company (Sec 2(62)) or a small company (Sec 2(85)). If this is Yes, the two turnover / borrowing tests below do NOT have to be met."),
        ("apl_3", "LIMB (ii), first test — turnover as per the latest audited financial statements is less than ₹50 crore"),
        ("apl_4", "LIMB (ii), second test — aggregate borrowings from banks, financial institutions and body corporates at any point of time during the FY is less than ₹25 crore"),
        ("apl_6", "Conclusion: exemption under MCA notification G.S.R. 583(E) dated 13 June 2017 applies — the company is a private company that has not defaulted under s.137 / s.92, AND satisfies EITHER limb (i) OR both tests of limb (ii)"),
    ];

    /// <summary>
    /// Keys apl_1 to apl_7 also occur in IfcItems with different meanings, so sharing one store
    /// between the two lists would mix their answers.
    /// </summary>
    public static readonly (string Key, string Text)[] CaroItems =
    [
        ("apl_1", "The company is a banking company as defined in Sec 5(c) of the Banking Regulation Act, 1949"),
        ("apl_2", "The company is an insurance company as defined under the Insurance Act, 1938"),
        ("apl_3", "The company is licensed to operate under Section 8 of the Companies Act, 2013"),
        ("apl_4", "The company is a One Person Company (Sec 2(62))"),
        ("apl_5", "The company is a small company (Sec 2(85))"),
        ("apl_6", "Private company test — not a subsidiary or holding company of a public company"),
        ("apl_7", "Private company test — paid-up capital plus reserves and surplus ≤ ₹1 crore as on the balance sheet date"),
        ("apl_8", "Private company test — total borrowings from banks and financial institutions ≤ ₹1 crore at any point of time during the FY"),
        ("apl_9", "Private company test — total revenue (incl. revenue from discontinuing operations, per Schedule III) ≤ ₹10 crore in the FY"),
        ("apl_10", "This report relates to consolidated financial statements (the Order applies only to clause xxi)"),
    ];

    /// <summary>
    /// When locked is true, every input and the MARK APPLICABLE button are disabled. reEnable is
    /// only invoked from that button; what happens to the overlay afterwards is left to the caller.
    /// </summary>
    public static Border Build(DocumentSession session, bool locked, string title, Func<string> getReason,
        Action<string> setReason, (string Key, string Text)[] items, Dictionary<string, StatusText> store, Action reEnable)
    {
        var naReason = Ui.Input(getReason(), multi: true); naReason.MinHeight = 70; naReason.IsEnabled = !locked;
        // Every keystroke is written through setReason and marks the session dirty.
        naReason.TextChanged += (_, _) => { setReason(naReason.Text); session.MarkDirty(); };
        var reenable = Ui.Button("MARK APPLICABLE", reEnable, "PrimaryButton"); reenable.IsEnabled = !locked;
        reenable.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        var body = Ui.VStack(10,
            Ui.HStack(12, Ui.Stamp("NOT APPLICABLE", "danger", 13), reenable),
            Ui.Display($"{title} — Not Applicable", 18, true, "text"),
            Ui.Text("Reason not applicable:", 12, false, "muted"),
            naReason,
            Ui.SectionHead("Applicability assessment — Companies Act, 2013", "accent"),
            Ui.Text("Document the basis for non-applicability. Mark each criterion Yes / No and add remarks (amounts, computation references).", 11.5, false, "muted"));
        foreach (var (key, text) in items)
        {
            // The getter reports only "Yes" or "No"; any other stored status, including "Not
            // Checked" or no entry at all, shows as no selection.
            var row = Ui.StatusButtons(["Yes", "No"], () => store.GetValueOrDefault(key)?.Status is "Yes" or "No" ? store[key].Status : "", s =>
            {
                // Clicking the button that is already selected toggles it off. For example, with
                // status "Yes", clicking Yes gives "Not Checked" and clicking No gives "No".
                var st = Get(key); st.Status = st.Status == s ? "Not Checked" : s; session.MarkDirty();
            }, !locked);
            // Reading the initial remarks does not create an entry; one is created only when the
            // text is first edited, through Get.
            var remarks = Ui.Input(store.GetValueOrDefault(key)?.Text ?? "", multi: false);
            remarks.IsEnabled = !locked;
            remarks.TextChanged += (_, _) => { Get(key).Text = remarks.Text; session.MarkDirty(); };
            body.Children.Add(Ui.Card(Ui.VStack(6, Ui.Text(text, 12, false, "text"), row, remarks), 10));
        }
        body.MaxWidth = 680; body.Margin = new Thickness(24); body.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;

        // Returns the existing entry or inserts a new StatusText, so the handlers above always
        // mutate an object that is held in the store.
        StatusText Get(string k) => store.TryGetValue(k, out var v) ? v : store[k] = new StatusText();
        var border = new Border { Child = Ui.Scroll(body) };
        // A resource reference rather than a fixed brush, so the background follows theme changes.
        border.SetResourceReference(Border.BackgroundProperty, "C.sidebar");
        return border;
    }

    /// <summary>
    /// Rows follow the order of items. A missing entry, or any status other than Yes or No, prints
    /// as "—".
    /// </summary>
    public static string PrintHtml((string Key, string Text)[] items, Dictionary<string, StatusText> store)
    {
        var rows = string.Concat(items.Select(i =>
        {
            var st = store.GetValueOrDefault(i.Key);
            var s = st?.Status is "Yes" or "No" ? st.Status : "—";
            // Criterion text and remarks are passed through HtmlPrinter.Esc before being embedded
            // in the markup.
            return $"<tr><td>{HtmlPrinter.Esc(i.Text)}</td><td>{HtmlPrinter.StatusBadge(s)}</td><td class=\"obs\">{HtmlPrinter.Esc(st?.Text)}</td></tr>";
        }));
        return $"<h2>Applicability Assessment — Companies Act, 2013</h2><table><tr><th style=\"width:60%\">Criterion</th><th>Yes / No</th><th>Remarks</th></tr>{rows}</table>";
    }
}
