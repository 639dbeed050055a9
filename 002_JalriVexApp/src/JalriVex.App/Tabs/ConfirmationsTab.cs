/*
 * Builds the tab that shows and edits an engagement's confirmation requests as an editable grid,
 * with a status badge and a coverage summary, and renders the same data as an HTML table for
 * printing. Edits go straight into Eng.Confirmations and mark the session dirty. Changes that
 * alter which rows, bands or warnings appear call Touch, which rebuilds the whole grid. Amount
 * edits call Figure, which only re-runs the registered _derived refreshers, so the badge,
 * difference cells and summary update without rebuilding the rows. Html is static and reads only
 * the engagement it is given, so it can be called without a tab instance.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalriVex.App.Services;
using JalriVex.App.Windows;
using JalriVex.Core;

namespace JalriVex.App.Tabs;

/// <summary>
/// EXTERNAL CONFIRMATIONS (SA 505). Every request is recorded with its type, who it went
/// to, the amounts, the response, the resulting difference and the alternative procedures.
/// </summary>
public sealed class ConfirmationsTab
{
    /// <summary>
    /// Choices for the Category combo; the summary groups rows by this value, so free-text or empty
    /// categories form their own groups.
    /// </summary>
    private static readonly string[] Categories = { "Bank", "Trade Receivable", "Trade Payable", "Loan / Borrowing", "Legal Counsel", "Stock with third party", "Other" };

    /// <summary>
    /// Status values are compared as literal strings throughout the class, so a renamed entry here
    /// must also be renamed in Outstanding, SetBadge, Summary and Html.
    /// </summary>
    private static readonly string[] Statuses = { "Not Sent", "Sent", "Received", "Reconciled", "No Reply", "Alternative Procedures", Refused };

    /// <summary>
    /// Public so other code can test for a refusal with the same literal; the Statuses array and
    /// every refusal check use this constant.
    /// </summary>
    public const string Refused = "Refused by management";

    private static readonly string[] Types = { "Positive", "Negative" };

    private readonly StackPanel _body;

    private readonly TextBlock _badge;

    /// <summary>
    /// Holds the refresh callbacks that Figure re-runs; Rebuild clears and re-registers them, so
    /// callbacks that point at discarded controls do not pile up.
    /// </summary>
    private readonly Reg.Derived _derived;

    /// <summary>
    /// A single border kept across rebuilds; only its Child is swapped, so the derived refresher
    /// can replace the summary in place.
    /// </summary>
    private readonly Border _summary;

    private DocumentSession _session;

    private EngagementWindow _win;

    public ConfirmationsTab(DocumentSession session, EngagementWindow win)
    {
        _session = session;
        _win = win;
        _body = new StackPanel();
        _badge = Ui.Text("", 12, false, "muted");
        _derived = new Reg.Derived();
        _summary = new Border();
    }

    /// <summary>
    /// Read through the window on each use rather than cached, so the tab always works on the
    /// window's current engagement and lock state.
    /// </summary>
    private Engagement Eng => _win.Eng;

    private bool Locked => _win.IsLocked;

    /// <summary>
    /// Rebuild runs before the page is returned so _body is already filled; the add button's
    /// enabled state is read once here, when the page is built.
    /// </summary>
    public FrameworkElement Build()
    {
        var add = Ui.Button("+ ADD CONFIRMATION", Add, "GhostButton");
        add.IsEnabled = !Locked;
        Rebuild();
        return Ui.TabPage("External Confirmations — SA 505", Reg.Header(_badge, add, Ui.Button("PRINT", Print, "GhostButton")), _body, true);
    }

    /// <summary>
    /// For edits that change structure (rows added or removed, type, status, flags), which need the
    /// grid and its documentation bands recreated.
    /// </summary>
    private void Touch()
    {
        _session.MarkDirty();
        Rebuild();
    }

    /// <summary>
    /// For amount edits: updates computed cells, badge and summary through _derived while leaving
    /// the existing input controls in place.
    /// </summary>
    private void Figure()
    {
        _session.MarkDirty();
        _derived.Run();
    }

    /// <summary>
    /// Positive means the books show more than the confirmation, e.g. 10,000 per books and 9,400
    /// confirmed gives 600.
    /// </summary>
    private static double Diff(Confirmation c) => Reg.Parse(c.BookBalance) - Reg.Parse(c.ConfirmedBalance);

    /// <summary>
    /// Reconciled and Alternative Procedures rows never count; a Received row counts only while its
    /// difference is at least half a cent, e.g. 600 counts but 0.001 does not.
    /// </summary>
    private static bool Outstanding(Confirmation c) =>
        c.Status is "Not Sent" or "Sent" or "No Reply" or Refused || (c.Status == "Received" && Math.Abs(Diff(c)) > 0.005);

    /// <summary>
    /// "Sent" counts every status except Not Sent, so Refused and No Reply rows also count as sent.
    /// </summary>
    private void SetBadge()
    {
        var sent = Eng.Confirmations.Count(c => c.Status != "Not Sent");
        var received = Eng.Confirmations.Count(c => c.Status is "Received" or "Reconciled");
        var outstanding = Eng.Confirmations.Count(Outstanding);
        _badge.Text = Eng.Confirmations.Count == 0
            ? "No confirmations requested"
            : $"{Eng.Confirmations.Count} requests · {sent} sent · {received} received · {outstanding} outstanding";
    }

    /// <summary>
    /// Recreates every row from Eng.Confirmations; SetBadge runs once now and is registered again
    /// so Figure keeps the badge current.
    /// </summary>
    private void Rebuild()
    {
        _body.Children.Clear();
        _derived.Clear();
        SetBadge();
        _derived.Add(SetBadge);

        // Free-text, category and date edits only mark the session dirty, while type and status
        // edits call Touch because they change the band under the row, and amounts call Figure.
        // The Difference cell is handed _derived, the same set Figure re-runs, and shows a dash in
        // muted style when the absolute difference is below 0.005, otherwise the signed value in
        // danger style.
        var columns = new List<Reg.Col<Confirmation>>
        {
            Reg.Flex<Confirmation>("Party",
                c => Reg.Text(() => c.Party, v => { c.Party = v; _session.MarkDirty(); }, Locked),
                weight: 1.0),

            Reg.C<Confirmation>("Category", 150,
                c => Reg.Combo(Categories, () => c.Category, v => { c.Category = v; _session.MarkDirty(); }, Locked)),

            Reg.C<Confirmation>("Type", 108,
                c => Reg.Combo(Types, () => c.RequestType, v => { c.RequestType = v; Touch(); }, Locked)),

            Reg.C<Confirmation>("Per books", 115,
                c => Reg.Amount(() => c.BookBalance, v => { c.BookBalance = v; Figure(); }, Locked)),

            Reg.C<Confirmation>("Confirmed", 115,
                c => Reg.Amount(() => c.ConfirmedBalance, v => { c.ConfirmedBalance = v; Figure(); }, Locked)),

            Reg.C<Confirmation>("Difference", 105,
                c => Reg.Computed(
                    () => Math.Abs(Diff(c)) < 0.005 ? "—" : Diff(c).ToString("N0"),
                    () => Math.Abs(Diff(c)) < 0.005 ? "muted" : "danger",
                    _derived)),

            Reg.C<Confirmation>("Status", 165,
                c => Reg.Combo(Statuses, () => c.Status, v => { c.Status = v; Touch(); }, Locked)),

            Reg.C<Confirmation>("Sent", 118,
                c => Reg.Date(() => c.SentOn, v => { c.SentOn = v; _session.MarkDirty(); }, Locked)),

            Reg.C<Confirmation>("Received", 118,
                c => Reg.Date(() => c.ReceivedOn, v => { c.ReceivedOn = v; _session.MarkDirty(); }, Locked)),

            Reg.Flex<Confirmation>("Reconciliation / alternative procedures",
                c => Reg.Text(() => c.Remarks, v => { c.Remarks = v; _session.MarkDirty(); }, Locked, multi: true),
                weight: 1.2),

            Reg.C<Confirmation>("Sign-off", 120, c => Ui.SignOffChips(c.Sign, _session.MarkDirty, Locked, _session, Eng.Id, "Confirmation — " + c.Party))
        };

        _body.Children.Add(Ui.Text(
            "Record every confirmation request and its outcome. Where no reply is received, or a reply differs from the books, " +
            "record the alternative procedures performed or the reconciliation obtained (SA 505.12–.14).", 12, false, "muted"));

        // Delete is the row-removal callback and Documentation supplies an optional band shown
        // under each row.
        var grid = Reg.Build(Eng.Confirmations, columns, Locked, Delete,
            "No confirmation requests recorded. Add one per bank, debtor, creditor or lender circularised.", Documentation);
        grid.Margin = new Thickness(0, 10, 0, 0);
        _body.Children.Add(grid);

        // The summary is shown only when at least one request exists, and the same rule is
        // registered to run again whenever amounts change.
        _summary.Child = Eng.Confirmations.Count > 0 ? Summary() : null;
        _derived.Add(() => _summary.Child = Eng.Confirmations.Count > 0 ? Summary() : null);
        _body.Children.Add(Ui.Detach(_summary));
    }

    /// <summary>
    /// Returns the extra band for a row, or null when none applies; a refusal returns first, so a
    /// refused negative request shows only the refusal band here, whereas Html prints both notes.
    /// </summary>
    private FrameworkElement? Documentation(Confirmation c)
    {
        // The TCWG flag calls Touch rather than only marking dirty, so the summary's
        // unescalated-refusal warning is recomputed.
        if (c.Status == Refused)
        {
            // SA 505.8-.9: management's refusal to allow a request to be sent has to be
            // investigated, evaluated and communicated — not just observed.
            return Reg.Band("Management refused the request — SA 505.8-.9", new FrameworkElement[]
            {
                Reg.Field("SA 505.8(a) — management's reasons for the refusal", () => c.RefusalReasons, v => { c.RefusalReasons = v; _session.MarkDirty(); }, Locked, grow: 1.2, multiline: true),

                Reg.Field("SA 505.8(a)-(b) — validity and reasonableness of those reasons, and the effect on the assessed risks including fraud", () => c.RefusalAssessment, v => { c.RefusalAssessment = v; _session.MarkDirty(); }, Locked, grow: 1.4, multiline: true),

                Reg.Flag("SA 505.9", () => c.CommunicatedToTcwg, v => { c.CommunicatedToTcwg = v; Touch(); }, Locked, "Communicated to TCWG", grow: 0.7)
            });
        }

        // The flag calls Touch so the negative-conditions warning in the summary is recomputed.
        if (c.RequestType == "Negative")
        {
            return Reg.Band("Negative confirmation — SA 505.15", new FrameworkElement[]
            {
                Reg.Flag("All four conditions present", () => c.NegativeConditionsMet, v => { c.NegativeConditionsMet = v; Touch(); }, Locked,
                    "Low assessed risk with evidence on the relevant controls; a large population of small, homogeneous items; a very low expected exception rate; no reason to think recipients will disregard the request", grow: 3)
            });
        }

        return null;
    }

    /// <summary>
    /// Builds the coverage text from the current data on every call; it holds no state of its own.
    /// </summary>
    private FrameworkElement Summary()
    {
        // Groups are sorted by category name so the lines keep a stable order between refreshes.
        var groups = Eng.Confirmations.GroupBy(c => c.Category).OrderBy(g => g.Key).ToList();

        var body = new List<UIElement> { Ui.Display("Coverage", 15, true, "text") };

        foreach (var g in groups)
        {
            var book = g.Sum(c => Reg.Parse(c.BookBalance));

            // Only Received or Reconciled rows add to the confirmed total; other statuses
            // contribute nothing even if an amount was typed.
            var confirmed = g.Where(c => c.Status is "Received" or "Reconciled").Sum(c => Reg.Parse(c.ConfirmedBalance));

            // Absolute value keeps the percentage positive when both totals are negative, e.g.
            // -200,000 per books and -150,000 confirmed gives 75%; a zero book total gives 0 and
            // the percentage is left off the line.
            var coverage = book == 0 ? 0 : Math.Abs(confirmed / book) * 100;

            body.Add(Ui.Text($"{g.Key}: {g.Count()} request(s) · balance per books {book:N0} · confirmed {confirmed:N0}" + (book == 0 ? "" : $" ({coverage:N0}% covered)"), 12.5, false, "text"));
        }

        // A non-reply is flagged only while its Remarks, which hold the alternative procedures,
        // are blank or whitespace.
        var noReply = Eng.Confirmations.Where(c => c.Status == "No Reply" && c.Remarks.Trim().Length == 0).ToList();

        if (noReply.Count > 0)
        {
            body.Add(Ui.Text($"{noReply.Count} non-reply(ies) with no alternative procedures recorded: {string.Join("; ", noReply.Select(u => u.Party.Length > 0 ? u.Party : "(unnamed)"))}", 12.5, false, "danger"));
        }

        // MANAGEMENT REFUSED (SA 505.8-.9): three mandatory steps — inquire into the reasons,
        // evaluate their validity and their effect on the assessed risks, perform alternative
        // procedures — plus communication to those charged with governance.
        var refused = Eng.Confirmations.Where(c => c.Status == Refused).ToList();

        if (refused.Count > 0)
        {
            body.Add(Ui.Text(
                $"{refused.Count} request(s) management refused to allow to be sent. " +
                "SA 505.8 makes three things mandatory for each: inquire into the reasons and seek evidence of their validity, " +
                "evaluate the effect on the assessed risks including fraud, and perform alternative procedures.",
                12.5, false, "danger"));

            // A refusal is listed if either text field is blank; both must be filled for it to
            // drop out.
            var unanswered = refused.Where(c => c.RefusalReasons.Trim().Length == 0 || c.RefusalAssessment.Trim().Length == 0).ToList();

            if (unanswered.Count > 0)
            {
                body.Add(Ui.Text($"{unanswered.Count} of them record no reasons, or no assessment of them: {string.Join("; ", unanswered.Select(u => u.Party.Length > 0 ? u.Party : "(unnamed)"))}", 12.5, false, "danger"));
            }

            // A refusal is listed only when it has neither the TCWG flag nor any remarks; either
            // one removes it.
            var unescalated = refused.Where(c => !c.CommunicatedToTcwg && c.Remarks.Trim().Length == 0).ToList();

            if (unescalated.Count > 0)
            {
                body.Add(Ui.Text(
                    $"{unescalated.Count} refusal(s) record neither alternative procedures nor a communication " +
                    "to those charged with governance (SA 505.9, SA 260) — and SA 705 then has to be considered for the opinion.",
                    12.5, false, "danger"));
            }
        }

        // The or-pattern belongs to the is test, so this matches positive requests whose status is
        // either No Reply or Alternative Procedures.
        var positiveNotAnswered = Eng.Confirmations.Where(c => c.RequestType == "Positive" && c.Status is "No Reply" or "Alternative Procedures").ToList();

        if (positiveNotAnswered.Count > 0)
        {
            body.Add(Ui.Text(
                $"{positiveNotAnswered.Count} positive request(s) were not answered. Where a response to a " +
                "positive request was NECESSARY to obtain sufficient appropriate audit evidence, SA 505.13 says alternative procedures will not provide it — determine the implications for the opinion under SA 705.", 12.5, false, "muted"));
        }

        var negativeFlagged = Eng.Confirmations.Where(c => c.RequestType == "Negative" && !c.NegativeConditionsMet).ToList();

        if (negativeFlagged.Count > 0)
        {
            body.Add(Ui.Text(
                $"{negativeFlagged.Count} negative request(s) do not record that all four SA 505.15 conditions " +
                "are present. A negative confirmation may not be the SOLE substantive procedure for an assessed risk unless every one of them is.", 12.5, false, "danger"));
        }

        // Always appended, so every summary ends with this reminder.
        body.Add(Ui.Text("SA 505.16 — record on the file whether the results of these procedures provide relevant and reliable audit evidence, or whether further audit procedures are necessary.", 12.5, false, "muted"));

        return Reg.Panel(Ui.VStack(6, body.ToArray()));
    }

    /// <summary>
    /// The new row takes Confirmation's own defaults; Touch rebuilds the grid so the row appears.
    /// </summary>
    private void Add()
    {
        Eng.Confirmations.Add(new Confirmation());
        Touch();
    }

    private void Delete(Confirmation c)
    {
        // Anything but Yes leaves the list untouched and skips the rebuild.
        if (MessageBox.Show("Delete this confirmation request?", "Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        Eng.Confirmations.Remove(c);
        Touch();
    }

    private void Print()
    {
        HtmlPrinter.Print("External Confirmations (SA 505) — " + _session.Doc.CompanyName, Eng.Label, Html(Eng), false);
    }

    /// <summary>
    /// Turns a stored date string into dd-MM-yyyy for print; empty or unparseable text prints as an
    /// empty cell.
    /// </summary>
    private static string D(string iso)
    {
        return DateTime.TryParse(iso, out var d) ? d.ToString("dd-MM-yyyy") : "";
    }

    /// <summary>
    /// Free-text fields go through HtmlPrinter.Esc; numbers are formatted here, and dates are
    /// either formatted by D or left empty, so they are not escaped.
    /// </summary>
    public static string Html(Engagement eng)
    {
        if (eng.Confirmations.Count == 0)
        {
            return "<p>No external confirmations were requested.</p>";
        }

        var sb = new StringBuilder();

        sb.Append("<table><tr><th>#</th><th style=\"width:20%\">Party</th><th>Category</th><th>Type</th><th class=\"num\">Per books</th><th class=\"num\">Confirmed</th><th class=\"num\">Difference</th><th>Status</th><th>Sent</th><th>Received</th><th style=\"width:24%\">Reconciliation / alternative procedures</th><th>Sign-off</th></tr>");

        // Index yields zero-based positions paired with rows; the printed number adds one.
        foreach (var (i, c) in eng.Confirmations.Index())
        {
            // Same difference and half-cent threshold as the grid's Diff, so the screen and the
            // printout agree.
            var diff = Reg.Parse(c.BookBalance) - Reg.Parse(c.ConfirmedBalance);

            sb.Append($"<tr><td class=\"num\">{i + 1}</td><td>{HtmlPrinter.Esc(c.Party)}</td><td>{HtmlPrinter.Esc(c.Category)}</td>" +
                      $"<td>{HtmlPrinter.Esc(c.RequestType)}</td>" +
                      $"<td class=\"num\">{Reg.Parse(c.BookBalance):N0}</td><td class=\"num\">{Reg.Parse(c.ConfirmedBalance):N0}</td>" +
                      $"<td class=\"num\">{(Math.Abs(diff) < 0.005 ? "—" : diff.ToString("N0"))}</td>" +
                      $"<td>{HtmlPrinter.Esc(c.Status)}</td><td>{D(c.SentOn)}</td><td>{D(c.ReceivedOn)}</td>" +
                      $"<td class=\"obs\">{HtmlPrinter.Esc(c.Remarks)}</td><td>{HtmlPrinter.SignOffLine(c.Sign)}</td></tr>");

            // Collects the refusal and negative-confirmation notes; unlike the on-screen band, a
            // row can show both.
            var doc = new List<string>();

            if (c.Status == Refused)
            {
                doc.Add("<b>Management refused the request (SA 505.8-.9).</b>");

                if (c.RefusalReasons.Trim().Length > 0)
                {
                    doc.Add($"<b>Reasons given:</b> {HtmlPrinter.Esc(c.RefusalReasons)}");
                }

                if (c.RefusalAssessment.Trim().Length > 0)
                {
                    doc.Add($"<b>Validity, and effect on the assessed risks:</b> {HtmlPrinter.Esc(c.RefusalAssessment)}");
                }

                doc.Add(c.CommunicatedToTcwg ? "<b>Communicated to those charged with governance (SA 505.9, SA 260).</b>" : "<b>Not recorded as communicated to those charged with governance.</b>");
            }

            if (c.RequestType == "Negative")
            {
                doc.Add(c.NegativeConditionsMet
                    ? "<b>SA 505.15:</b> all four conditions for a negative confirmation as the sole substantive procedure are present."
                    : "<b>SA 505.15:</b> the four conditions are NOT recorded as present — this request may not be the sole substantive procedure for an assessed risk.");
            }

            if (doc.Count > 0)
            {
                // The empty first cell sits under the number column and colspan 11 covers the
                // other eleven headers, keeping the note aligned with the twelve-column table.
                sb.Append($"<tr><td></td><td colspan=\"11\" class=\"obs\">{string.Join("<br>", doc)}</td></tr>");
            }
        }

        sb.Append("</table>");

        return sb.ToString();
    }
}
