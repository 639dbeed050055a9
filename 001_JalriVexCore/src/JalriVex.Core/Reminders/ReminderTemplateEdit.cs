namespace JalriVex.Core.Reminders;

/// <summary>One template's firm edit; every unset member keeps the built-in.</summary>
public sealed class ReminderTemplateEdit
{
    public string Key { get; set; } = "";
    public string? Subject { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// Null keeps the built-in value. Any set value replaces it, including 0 and false.
    /// </summary>
    public int? LeadDays { get; set; }
    public bool? Off { get; set; }
}

/// <summary>One firm-defined reminder. <see cref="Rule"/> is the schedule
/// text, such as "monthly:8".</summary>
public sealed class FirmAsk
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int LeadDays { get; set; }
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string Rule { get; set; } = "monthly:8";
    public List<string> ClientIds { get; set; } = new();
    public bool On { get; set; } = true;
}
