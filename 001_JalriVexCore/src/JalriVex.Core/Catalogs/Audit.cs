namespace JalriVex.Core.Catalogs;

/// <summary>One open-item entry: section, human tab label, item label and the
/// reason it is still open.</summary>
public sealed record OpenItem(string Section, string Tab, string Label, string Why);
