using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JalriVex.Core.Reminders;

/// <summary>One message, written exactly as it is to leave.</summary>
public sealed class OutboxItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public List<string> To { get; set; } = [];
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>The obligations this message is about.</summary>
    public List<string> Covers { get; set; } = [];
    public string CoveredLabel { get; set; } = "";
    public string ComposedAtUtc { get; set; } = "";
    /// <summary>Held until this moment, so changing your mind on the wording before then costs nothing.</summary>
    public string SendAtUtc { get; set; } = "";
    public DateTime SendAt => DateTime.TryParse(SendAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
        ? t.ToUniversalTime() : DateTime.UtcNow;
    public int Attempts { get; set; }
    public string LastError { get; set; } = "";
}

/// <summary>One line of what was done, and why each decision was made.</summary>
public sealed class ReminderLogEntry
{
    public string AtUtc { get; set; } = "";
    public DateTime At => DateTime.TryParse(AtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t)
        ? t.ToLocalTime() : DateTime.MinValue;
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string To { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>What it was about — "PF · Establishment Payment (Form 10)", or several obligations in one email.</summary>
    public string Covered { get; set; } = "";
    public string Family { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Account { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Staff { get; set; } = "";
}

/// <summary>The firm the messages are sent in the name of, whose name is at the bottom of the email.</summary>
public sealed class FirmBlock
{
    public string Name { get; set; } = "";
    public string Frn { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool Complete => Name.Trim().Length > 0;
    /// <summary>The firm's name, then its FRN, address and phone together on one line.</summary>
    public string Render()
    {
        var lines = new List<string> { Name };
        var rest = new[] { Frn.Length > 0 ? $"FRN {Frn}" : "", Address, Phone }.Where(s => s.Length > 0);
        var bits = string.Join("  ·  ", rest);
        if (bits.Length > 0) lines.Add(bits);
        return string.Join("\n", lines);
    }
}

/// <summary>Everything there is to know about the reminders, in one file: which client wants a note and at what
/// addresses, the firm's own wording on any due date its staff choose to watch, what has been sent, what is being
/// worked on right now, and the log.</summary>
public sealed class ReminderBook
{
    public int Version { get; set; } = 1;
    public FirmBlock Firm { get; set; } = new();
    public List<ReminderClient> Clients { get; set; } = [];
    public List<ReminderTemplateEdit> Edits { get; set; } = [];
    public List<FirmAsk> Asks { get; set; } = [];
    public List<OutboxItem> Outbox { get; set; } = [];
    public List<ReminderLogEntry> Log { get; set; } = [];
    /// <summary>The reminders already claimed; a due item whose key is here is not planned again.</summary>
    public List<string> Claimed { get; set; } = [];
    public string LastScanUtc { get; set; } = "";
    public int CapUsed { get; set; }
    public string CapDay { get; set; } = "";
    public ReminderClient? Client(string id) => Clients.FirstOrDefault(c => c.Id == id);
}

/// <summary>One thing that is due for one client: which of their dates it is about, and when the note for it may go.</summary>
public sealed record DueItem(ReminderClient Client, string TemplateKey, string Family, string Title,
                             Occurrence When, int LeadDays)
{
    public DateTime RemindOn => When.Due.Date.AddDays(-LeadDays);
    /// <summary>The same client, the same date and the same item is the same obligation whichever machine looks at it,
    /// so this is what the claim and the outbox and the count are keyed on.</summary>
    public string Key => $"{Client.Id}|{TemplateKey}|{When.Stamp}";
    public string Line => $"{Title} — {When.Period} — due {When.Due:dd MMMM yyyy}";
}

public sealed record ReminderPlan(List<DueItem> Now, List<DueItem> Skipped, List<DueItem> Coming,
                                  List<DueItem> NoAddress);

/// <summary>Works out what is owed by whom and when, and composes the messages about it.</summary>
public static class ReminderRun
{
    public const int LookBackDays = 120;
    public const int LookAheadDays = 400;

    public static IEnumerable<DueItem> ItemsFor(ReminderClient client, ReminderBook book, DateTime from, DateTime to)
    {
        foreach (var t in ReminderTemplates.All)
        {
            if (ReminderTemplates.IsOff(t.Key, book) || !t.AppliesTo(client)) continue;
            var tpl = ReminderTemplates.Effective(t, book);
            foreach (var occ in tpl.Dates(client, from, to))
                yield return new DueItem(client, tpl.Key, tpl.Family, tpl.Title, occ, tpl.LeadDays);
        }
        foreach (var ask in book.Asks)
        {
            if (!ask.On || (ask.ClientIds.Count > 0 && !ask.ClientIds.Contains(client.Id))) continue;
            foreach (var occ in AskDates(ask, from, to))
                yield return new DueItem(client, "ask:" + ask.Id, "The firm's own asks", ask.Title, occ, ask.LeadDays);
        }
    }

    public static IEnumerable<Occurrence> AskDates(FirmAsk ask, DateTime from, DateTime to)
    {
        var parts = (ask.Rule ?? "").Split(':', 2);
        var shape = parts[0].Trim().ToLowerInvariant();
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        switch (shape)
        {
            case "monthly":
                if (!int.TryParse(arg, out var day)) yield break;
                foreach (var (y, m) in ReminderDates.Months(from.AddMonths(-1), to))
                {
                    var d = new DateTime(y, m, Math.Min(Math.Max(day, 1), DateTime.DaysInMonth(y, m)));
                    if (d >= from && d <= to) yield return new Occurrence(d, ReminderDates.MonthLabel(y, m));
                }
                break;
            case "quarterly":
                if (!int.TryParse(arg, out var qday)) yield break;
                foreach (var (y, m) in ReminderDates.Months(from.AddMonths(-1), to))
                    if (m is 1 or 4 or 7 or 10)
                    {
                        var d = new DateTime(y, m, Math.Min(Math.Max(qday, 1), DateTime.DaysInMonth(y, m)));
                        if (d >= from && d <= to) yield return new Occurrence(d, ReminderDates.MonthLabel(y, m));
                    }
                break;
            case "annual":
                var (ad, am) = ReminderDates.ParseYearEnd(arg);
                for (int y = from.Year - 1; y <= to.Year + 1; y++)
                {
                    var d = new DateTime(y, am, Math.Min(ad, DateTime.DaysInMonth(y, am)));
                    if (d >= from && d <= to) yield return new Occurrence(d, y.ToString());
                }
                break;
            case "once":
                if (DateTime.TryParse(arg, out var once) && once >= from && once <= to)
                    yield return new Occurrence(once, once.ToString("MMMM yyyy"));
                break;
        }
    }

    /// <summary>What to send now, what is already overdue, what is still to come, and what has no address to go to.
    /// With <paramref name="respectHolding"/> (the first run), dates that are already overdue are left out altogether.</summary>
    public static ReminderPlan Plan(ReminderBook book, DateTime today, bool respectHolding)
    {
        var claimed = book.Claimed.ToHashSet(StringComparer.Ordinal);
        var from = today.Date.AddDays(-LookBackDays);
        var to = today.Date.AddDays(LookAheadDays);
        var now = new List<DueItem>();
        var skipped = new List<DueItem>();
        var coming = new List<DueItem>();
        var noAddress = new List<DueItem>();
        foreach (var client in book.Clients.Where(c => c.On))
        {
            bool hasAddress = client.Sendable.Any();
            foreach (var item in ItemsFor(client, book, from, to))
            {
                if (claimed.Contains(item.Key)) continue;
                if (item.RemindOn > today.Date) coming.Add(item);
                else if (item.When.Due.Date < today.Date)
                {
                    if (!respectHolding) skipped.Add(item);
                }
                else if (!hasAddress) noAddress.Add(item);
                else now.Add(item);
            }
        }
        return new ReminderPlan(
            now.OrderBy(i => i.When.Due).ToList(),
            skipped.OrderBy(i => i.When.Due).ToList(),
            coming.OrderBy(i => i.RemindOn).ThenBy(i => i.When.Due).ToList(),
            noAddress.OrderBy(i => i.When.Due).ToList());
    }

    /// <summary>{CLIENT} {CONTACT} {FIRM} {ITEMS} {MONTH}.</summary>
    public static readonly string[] Placeholders = ["{CLIENT}", "{CONTACT}", "{FIRM}", "{ITEMS}", "{MONTH}"];

    public static string Fill(string text, ReminderClient client, string items, DueItem lead, ReminderBook book) => text
        .Replace("{CLIENT}", client.Name)
        .Replace("{CONTACT}", client.Salutation)
        .Replace("{FIRM}", book.Firm.Name)
        .Replace("{MONTH}", lead.When.Due.ToString("MMMM yyyy"))
        .Replace("{ITEMS}", items);

    /// <summary>One message for everything given for one client, listed in order of due date.</summary>
    public static OutboxItem Compose(ReminderClient client, IReadOnlyList<DueItem> items, ReminderBook book,
                                     DateTime now, int holdMinutes)
    {
        var list = items.OrderBy(i => i.When.Due).ToList();
        var lead = list[0];
        var mixed = list.Any(i => i.Family != "The firm's own asks");
        var (subject, body) = WordingFor(lead, book);
        var lines = new StringBuilder();
        foreach (var i in list) lines.Append("  ·  ").Append(i.Line).Append('\n');
        var text = new StringBuilder();
        text.Append(Fill(body, client, lines.ToString().TrimEnd('\n'), lead, book));
        text.Append("\n\n");
        if (mixed)
            text.Append("These are the ordinary due dates. Extensions notified by the CBDT, the MCA or the GST Council are not reflected here, and a date falling on a Sunday or a holiday is shown as it stands.\n\n");
        text.Append(book.Firm.Render()).Append("\n\n");
        text.Append($"Sent by {book.Firm.Name} to a client of the firm. To stop receiving these, reply and we will switch them off.");
        return new OutboxItem
        {
            ClientId = client.Id,
            ClientName = client.Name,
            To = client.Sendable.Select(c => c.Email.Trim()).ToList(),
            Subject = Fill(subject, client, "", lead, book),
            Body = text.ToString(),
            Covers = list.Select(i => i.Key).ToList(),
            CoveredLabel = string.Join(" · ", list.Select(i => i.Title)),
            ComposedAtUtc = now.ToUniversalTime().ToString("o"),
            SendAtUtc = now.ToUniversalTime().AddMinutes(holdMinutes).ToString("o"),
        };
    }

    static (string Subject, string Body) WordingFor(DueItem lead, ReminderBook book)
    {
        if (lead.TemplateKey.StartsWith("ask:", StringComparison.Ordinal))
        {
            var ask = book.Asks.FirstOrDefault(a => "ask:" + a.Id == lead.TemplateKey);
            return (ask?.Title ?? lead.Title,
                    ask?.Body ?? "Dear {CONTACT},\n\n{ITEMS}");
        }
        var t = ReminderTemplates.For(lead.TemplateKey);
        if (t is null) return ("{CLIENT}", "Dear {CONTACT},\n\n{ITEMS}");
        var e = ReminderTemplates.Effective(t, book);
        return (e.Subject, e.Body);
    }
}
