/*
 * Holds one client's reminder record: its contacts, registration flags and settings. Three derived
 * members read it: Sendable filters the contacts who can be mailed, Salutation picks the first
 * name for a greeting, and HasRegistration maps a matter code to the matching flag.
 */
namespace JalriVex.Core.Reminders;

/// <summary>One person named on a client's reminders.</summary>
public sealed class ReminderContact
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public bool Primary { get; set; }

    /// <summary>Reason this contact declined; non-empty means skipped.</summary>
    public string Refused { get; set; } = "";
}

/// <summary>One client, as the register stores it.</summary>
public sealed class ReminderClient
{
    /// <summary>
    /// A new instance gets a fresh GUID in "N" form (32 hex digits, no hyphens), unless a stored
    /// value overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool Tds { get; set; }
    public bool Pf { get; set; }
    public bool Esi { get; set; }
    public bool Pt { get; set; }
    public bool Gst { get; set; }
    public bool TaxAudit { get; set; }
    public bool NoAdvanceTax { get; set; }
    public string EntityType { get; set; } = "";
    public string State { get; set; } = "";
    public List<ReminderContact> Contacts { get; set; } = new();
    public string Staff { get; set; } = "";
    public string YearEnd { get; set; } = "31-03";
    public bool On { get; set; } = true;
    public string OffReason { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>The <see cref="Contacts"/> whose email holds an '@' and who have
    /// not refused.</summary>
    public IEnumerable<ReminderContact> Sendable =>
        Contacts.Where(c => c.Email.Contains('@') && c.Refused.Length == 0);

    public string Salutation
    {
        get
        {
            // A contact marked Primary wins; with none marked, the first contact is used; an empty
            // list gives null.
            var c = Contacts.FirstOrDefault(x => x.Primary) ?? Contacts.FirstOrDefault();
            var name = (c?.Name ?? "").Trim();
            // Only the first space-separated word is kept, so "first last" gives "first"; a
            // missing or blank name falls back to "Sir".
            return name.Length > 0 ? name.Split(' ')[0] : "Sir";
        }
    }

    /// <summary>
    /// Matching is case-sensitive. ADVTAX reads the inverse flag, and any code not listed,
    /// including "gst" in lower case, counts as registered.
    /// </summary>
    public bool HasRegistration(string code) => code switch
    {
        "TDS" => Tds,
        "PF" => Pf,
        "ESI" => Esi,
        "PT" => Pt,
        "GST" => Gst,
        "TAXAUDIT" => TaxAudit,
        "ADVTAX" => !NoAdvanceTax,
        _ => true,
    };
}
