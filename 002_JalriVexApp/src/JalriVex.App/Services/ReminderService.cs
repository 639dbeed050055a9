using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Threading;
using JalriVex.Core.Reminders;

namespace JalriVex.App.Services;

/// <summary>
/// The despatch schedule, end to end.
///
/// Reminders that fall due are composed into an outbox and sent, once their
/// send time has come, through the user's own SMTP account, within a daily cap.
/// Every outcome is written to the log.
/// </summary>
public static class ReminderService
{
    /// <summary>
    /// The timer ticks every minute, but a full scan runs at most once in this many minutes;
    /// despatch runs on every tick.
    /// </summary>
    private const int ScanEveryMinutes = 30;

    // ----- The one shared file ------------------------------------------

    /// <summary>
    /// Where the reminders live: the firm's library when it is configured,
    /// otherwise the app's own folder.
    /// </summary>
    public static string Folder => FirmLibrary.IsConfigured ? FirmLibrary.Folder : Prefs.Dir;

    /// <summary>Is the file in the firm's library?</summary>
    public static bool Shared => FirmLibrary.IsConfigured;

    public static bool Exists => File.Exists(ReminderStore.PathIn(Folder));

    /// <summary>Raised after every update, on the UI thread.</summary>
    public static event Action? Changed;

    /// <summary>
    /// The file, decrypted. A file that cannot be read comes back empty; the error is logged.
    /// </summary>
    public static ReminderBook Load()
    {
        // The passphrase is assumed set by the time reminders are touched. A read failure yields
        // an empty book, not an exception.
        try { return ReminderStore.Read(Folder, App.Passphrase!); }
        catch (Exception ex) { App.LogError(ex); return new ReminderBook(); }
    }

    /// <summary>Read, change, write; then tells watchers.</summary>
    public static ReminderBook Update(Action<ReminderBook> change)
    {
        var book = ReminderStore.Update(Folder, App.Passphrase!, change);
        RaiseChanged();
        return book;
    }

    /// <summary>Updates can run off the UI thread; Changed is raised on it either way.</summary>
    private static void RaiseChanged()
    {
        var d = Application.Current?.Dispatcher;
        // With no WPF application, or when already on the UI thread, watchers are called inline.
        if (d is null || d.CheckAccess()) Changed?.Invoke();
        else d.BeginInvoke(() => Changed?.Invoke());
    }

    // ----- Configuration -------------------------------------------------

    public static bool AccountConfigured =>
        App.Prefs.MailHost.Trim().Length > 0
        && App.Prefs.MailFrom.Contains('@')
        && (App.Prefs.GetMailPassword() ?? "").Length > 0;

    public static string Machine => Environment.MachineName;

    // ----- Lifecycle ----------------------------------------------------

    private static DispatcherTimer? _timer;
    /// <summary>
    /// The flag is cleared in finally, so a pass that throws does not block later ticks.
    /// </summary>
    private static volatile bool _busy;

    public static void Start()
    {
        // Calling Start twice does nothing, and a read-only session never schedules despatch.
        if (_timer is not null || App.ReadOnly) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _timer.Tick += (_, _) => Tick(force: false);
        _timer.Start();
        // The first pass scans at once, ignoring LastScanUtc.
        Tick(force: true);
    }

    /// <summary>
    /// One pass of the background work. Runs on a pool thread:
    ///   — the scan, at most once every thirty minutes;
    ///   — despatch, for anything in the outbox whose time has come.
    ///
    /// Returns straight away.
    /// </summary>
    public static void Tick(bool force)
    {
        // A tick that arrives while a pass is still running is dropped, not queued.
        if (_busy || App.ReadOnly || !Exists) return;
        _busy = true;
        Task.Run(() =>
        {
            try { Scan(force); Flush(); }
            catch (Exception ex) { App.LogError(ex); }
            finally { _busy = false; }
        });
    }

    /// <summary>Compose the reminders that are due. Returns how many were composed.</summary>
    public static int Scan(bool force)
    {
        var composed = 0;
        // Skips, claims, new outbox items and the scan stamp are all written in one update.
        Update(book =>
        {
        // An empty register returns before LastScanUtc is stamped, so priming waits for the first
        // scan that has clients.
        if (book.Clients.Count == 0) return;
        // A missing or unparsable stamp lets the scan go ahead.
        if (!force && ParseUtc(book.LastScanUtc) is { } last && (DateTime.UtcNow - last).TotalMinutes < ScanEveryMinutes)
            return;

        var primed = book.LastScanUtc.Length == 0;
        var now = DateTime.Now;

        var plan = ReminderRun.Plan(book, now, primed);

        // Due-date elapsed before the app ran: nothing to send, nothing to park.
        foreach (var s in plan.Skipped)
        {
            book.Claimed.Add(s.Key);
            book.Log.Add(Entry(s, "Skipped",
                $"The app was not open on {s.RemindOn:dd MMMM yyyy}, and the due date " +
                $"({s.When.Due:dd MMMM yyyy}) had passed by the time it was."));
        }

        // Primed: mark everything overdue as already 'reminded' so that the first
        // scan does not email half the register at once.
        if (primed)
            foreach (var s in ReminderRun.Plan(book, now, false).Skipped)
                book.Claimed.Add(s.Key);

        // What did come out, grouped per client.
        foreach (var group in plan.Now.GroupBy(i => i.Client.Id))
        {
            var client = book.Client(group.Key);
            // A group whose client cannot be found is neither composed nor claimed.
            if (client is null) continue;
            var due = group.ToList();
            var item = ReminderRun.Compose(client, due, book, now, ReminderStore.HoldMinutes);
            book.Outbox.Add(item);
            foreach (var d in due) book.Claimed.Add(d.Key);
            composed++;
        }

        // The round-trip "o" format matches ParseUtc's RoundtripKind, so the next throttle check
        // reads it back as UTC.
        book.LastScanUtc = DateTime.UtcNow.ToString("o");
        });
        return composed;
    }

    /// <summary>Send everything that has waited out its window.</summary>
    public static void Flush()
    {
        if (!AccountConfigured) return;
        // Items at three attempts are excluded, matching the limit at which a failure leaves the
        // outbox.
        var due = Load().Outbox
            .Where(o => o.SendAt <= DateTime.UtcNow && o.Attempts < 3).ToList();
        if (due.Count == 0) return;

        foreach (var item in due)
        {
            // The file is re-read per item, because another machine or a cancel may have removed
            // it since the list was taken.
            if (!Load().Outbox.Any(x => x.Id == item.Id)) continue;   // cancelled or sent meanwhile
            // The cap is taken before sending. Once it is exhausted, the rest of this pass is
            // abandoned and the items stay queued.
            if (!TakeFromCap()) return;                       // the daily cap; try again tomorrow
            string? error = null;
            var badAddress = false;
            try { Send(item); }
            catch (SmtpFailedRecipientException ex)
            {
                error = ex.Message;
                badAddress = true;
            }
            catch (Exception ex)
            {
                // A temporary failure. Try again on a later pass,
                // and do not count it against the cap.
                error = ex.Message;
                // Only a temporary failure hands its slot back; a refused address keeps its count.
                GiveBackCap();
            }

            Update(b =>
            {
                var o = b.Outbox.FirstOrDefault(x => x.Id == item.Id);
                // An item removed while it was being sent, for example by a cancel, gets no log
                // entry from this pass.
                if (o is null) return;

                var client = b.Client(item.ClientId);
                if (error is null)
                {
                    b.Outbox.Remove(o);
                    b.Log.Add(Sent(item, "Sent", "", client));
                    return;
                }

                o.Attempts++;
                o.LastError = error;
                // The third failed attempt logs the item as Failed and drops it from the outbox.
                if (badAddress || o.Attempts >= 3)
                {
                    // Out of the queue, into the log — and, where the address
                    // was refused, the contacts it went to are marked with
                    // the refusal.
                    b.Outbox.Remove(o);
                    b.Log.Add(Sent(item, badAddress ? "Parked" : "Failed", error, client));
                    // Contact addresses are trimmed before matching, but the To entries are
                    // compared exactly as stored.
                    if (badAddress && client is not null)
                        foreach (var c in client.Contacts.Where(c => item.To.Contains(c.Email.Trim())))
                            c.Refused = error;
                }
            });
        }
    }

    // ----- The send itself ----------------------------------------------

    private static void Send(OutboxItem item)
    {
        var p = App.Prefs;
        using var msg = new MailMessage
        {
            From = new MailAddress(p.MailFrom, p.MailDisplayName.Length > 0 ? p.MailDisplayName : p.MailFrom),
            Subject = item.Subject,
            Body = item.Body,          // plain text
            IsBodyHtml = false,
        };
        foreach (var to in item.To) msg.To.Add(to);

        using var smtp = new SmtpClient(p.MailHost, p.MailPort)
        {
            EnableSsl = p.MailTls != "none",
            DeliveryMethod = SmtpDeliveryMethod.Network,
            UseDefaultCredentials = false,
            Credentials = new NetworkCredential(p.MailFrom, p.GetMailPassword() ?? ""),
            Timeout = 30_000,
        };
        smtp.Send(msg);
    }

    /// <summary>
    /// Send one straight away, without waiting for its send time.
    /// </summary>
    public static void SendNow(OutboxItem item, ReminderClient? client)
    {
        // The message goes first. If Send throws, the outbox, log and cap are left untouched.
        Send(item);
        Update(b =>
        {
            b.Outbox.RemoveAll(o => o.Id == item.Id);
            b.Log.Add(Sent(item, "Sent", "", client ?? b.Client(item.ClientId)));
            // The cap is counted but not enforced here: its result is ignored, so a manual send
            // goes out even past the daily limit.
            TakeFromCapIn(b);
        });
    }

    /// <summary>Cancel one that has not gone yet.</summary>
    public static void Cancel(OutboxItem item, string who, string why)
    {
        Update(b =>
        {
            var o = b.Outbox.FirstOrDefault(x => x.Id == item.Id);
            if (o is null) return;            // already sent, or already cancelled
            b.Outbox.Remove(o);
            var e = Sent(item, "Cancelled", why, b.Client(item.ClientId));
            e.Staff = who;
            b.Log.Add(e);
        });
    }

    // ----- The daily cap ------------------------------------------------

    private static bool TakeFromCap()
    {
        var ok = false;
        Update(b => ok = TakeFromCapIn(b));
        return ok;
    }

    /// <summary>The counter is in the file, not in this machine: it is what makes "at most N a day" a fact across everyone's apps.</summary>
    private static bool TakeFromCapIn(ReminderBook b)
    {
        // The day is the local date, so the counter resets at this machine's midnight.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (b.CapDay != today) { b.CapDay = today; b.CapUsed = 0; }
        // A configured cap of zero or below acts as one a day.
        if (b.CapUsed >= Math.Max(1, App.Prefs.MailDailyCap)) return false;
        b.CapUsed++;
        return true;
    }

    /// <summary>
    /// The counter is never taken below zero.
    /// </summary>
    private static void GiveBackCap() => Update(b => { if (b.CapUsed > 0) b.CapUsed--; });

    // ----- The log ------------------------------------------------------

    private static ReminderLogEntry Entry(DueItem item, string outcome, string detail) =>
        new()
        {
            AtUtc = DateTime.UtcNow.ToString("o"),
            ClientId = item.Client.Id,
            ClientName = item.Client.Name,
            Covered = item.Line,
            Family = item.Family,
            Outcome = outcome,
            Detail = detail,
            Machine = Machine,
            Staff = item.Client.Staff,
        };

    private static ReminderLogEntry Sent(OutboxItem item, string outcome, string detail,
        ReminderClient? client) =>
        new()
        {
            AtUtc = DateTime.UtcNow.ToString("o"),
            ClientId = item.ClientId,
            ClientName = item.ClientName,
            To = string.Join(", ", item.To),
            Subject = item.Subject,
            Body = item.Body,          // kept, so the log shows exactly what went to whom
            Covered = item.CoveredLabel,
            Outcome = outcome,
            Detail = detail,
            Account = App.Prefs.MailFrom,
            Machine = Machine,
            Staff = client?.Staff ?? "",
        };

    // ----- Summary --------------------------------------------------------

    /// <summary>
    /// What is held, stuck, or skipped today; all zero when there is nothing.
    /// </summary>
    public static DespatchSummary Summary()
    {
        if (!Exists) return new DespatchSummary(0, null, 0, 0);
        var book = Load();
        if (book.Clients.Count == 0) return new DespatchSummary(0, null, 0, 0);
        var plan = ReminderRun.Plan(book, DateTime.Now, false);
        var today = DateTime.Now.Date;
        var unsent = book.Outbox.Count;
        var skipped = book.Log.Count(l => l.Outcome == "Skipped" && l.At.Date == today);
        // Stuck counts each client with no address once, plus every Parked or Failed entry logged
        // today.
        var stuck = plan.NoAddress.Select(i => i.Client.Id).Distinct().Count()
                  + book.Log.Count(l => l.Outcome is "Parked" or "Failed" && l.At.Date == today);
        // SendAt is compared with UtcNow in Flush; it is converted to local time only for display.
        return new DespatchSummary(unsent, unsent > 0 ? book.Outbox.Min(o => o.SendAt).ToLocalTime() : null, stuck, skipped);
    }

    private static DateTime? ParseUtc(string s) =>
        DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToUniversalTime() : null;
}

/// <summary>
/// What there is to say about despatch. Plain data; Summary() fills it in.
/// </summary>
public sealed record DespatchSummary(int Held, DateTime? GoesAt, int Stuck, int SkippedToday)
{
    /// <summary>
    /// GoesAt alone never makes the summary worth showing, because Held covers it.
    /// </summary>
    public bool Anything => Held > 0 || Stuck > 0 || SkippedToday > 0;
}
