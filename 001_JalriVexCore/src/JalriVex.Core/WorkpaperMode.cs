namespace JalriVex.Core;

/// <summary>
/// A workpaper mode: its prefix, label noun, tab title and short name.
/// A mode whose prefix is "note_" covers the notes to the financial statements.
/// </summary>
public sealed record WorkpaperMode(string Prefix, string Noun, string TabTitle, string ShortName)
{
    /// <summary>
    /// Ordinal, case-sensitive match, so "NOTE_" or "note" are not notes.
    /// </summary>
    public bool IsNotes => Prefix == "note_";
}
