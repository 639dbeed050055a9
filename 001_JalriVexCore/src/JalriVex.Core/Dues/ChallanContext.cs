namespace JalriVex.Core.Dues;

/// <summary>Where a challan was read from: the file, the folder it sat in, and whose it is.</summary>
public sealed record ChallanContext(string Filename, string FolderPath = "", string ClientName = "")
{
    /// <summary>The month the file is named for ("TDS Aug-2024.pdf" → "2024-08"), or "".</summary>
    public string PeriodHint => Money.ParseMonth(Path.GetFileNameWithoutExtension(Filename));
}

/// <summary>The heads of statutory dues, in the order the register lists them.</summary>
public static class Heads
{
    public static readonly string[] All = ["PF", "ESI", "PT", "TDS", "TCS", "GST", "GSTR3B"];

    public static string Label(string head) => head switch
    {
        "PF" => "Provident Fund",
        "ESI" => "ESI",
        "PT" => "Professional tax",
        "TDS" => "TDS",
        "TCS" => "TCS",
        "GST" => "GST",
        "GSTR3B" => "GSTR-3B",
        "" or "UNKNOWN" => "Not identified",
        _ => head,
    };
}
