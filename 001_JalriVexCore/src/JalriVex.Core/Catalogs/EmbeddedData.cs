/*
 * Immutable record types for bundled catalog data: sections of keyed questions, schedule tables
 * grouped with notes, and link sections holding titled, tagged links.
 */
using System.Collections.Generic;

namespace JalriVex.Core.Catalogs;

/// <summary>Raw letter source row.</summary>
public sealed record LetterItem(string Key, string Label, string Kind, string Ref = "", string When = "", int Lvl = 0, string Src = "", bool Verified = true);

/// <summary>
/// Record equality compares the Questions list by reference, so two sections holding equal
/// questions in separate lists are unequal.
/// </summary>
public sealed record IfcSection(string Key, string Name, List<KeyLabel> Questions);

public sealed record ScheduleTable(string Caption, List<string> Columns, List<string> Rows);

public sealed record ClauseSchedule(List<ScheduleTable> Tables, List<string> Notes);

public sealed record LinkItem(string Title, string Url, string Tag);

/// <summary>
/// Items holds the section's links.
/// </summary>
public sealed record LinkSection(string Section, string Icon, string SourceUrl, List<LinkItem> Items);

/// <summary>Bundled template-pad source document (embedded base64).</summary>
public sealed record PadTemplate(string Ext, string B64);
