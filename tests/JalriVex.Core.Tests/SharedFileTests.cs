using JalriVex.Core.Storage;
using JalriVex.Core.Sync;
using Xunit;

namespace JalriVex.Core.Tests;

public sealed class SharedFileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sharedfile_").FullName;
    private readonly string _path;
    private const string Pass = Secrets.DefaultPassphrase;

    public SharedFileTests()
    {
        _path = Path.Combine(_dir, "Acme.telvonor");
        var doc = new ClientDocument { CompanyName = "Acme Traders Pvt Ltd" };
        doc.Engagements.Add(new Engagement { Id = "eng_1", FinancialYear = "2024-25" });
        TelvonorStore.Save(_path, doc, Pass);
        doc.CloseSource();
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Two_devices_edit_different_fields_and_both_edits_survive()
    {
        var a = SharedFile.Join(_path, Pass, "PC-A#1", "AK", out var docA);
        var b = SharedFile.Join(_path, Pass, "PC-B#2", "BR", out var docB);
        var engB = docB.Engagements[0];

        docA.Engagements[0].EngagementNotes = "Stock count attended";
        engB.FirmName = "R K & Co";
        docB.Attachments.Add(new Attachment { EngId = "eng_1", Bucket = "workpapers", ItemKey = "wp_bank", Filename = "bank.pdf", Data = "%PDF bank"u8.ToArray() });

        // A syncs first, so nothing from B is there yet and its edits go out without conflict.
        Assert.Empty(a.Sync(docA).Conflicts);
        var toB = b.Sync(docB);
        Assert.True(toB.Changed);
        Assert.Empty(toB.Conflicts);
        // Sync merges into the objects the caller already holds rather than swapping in new ones,
        // so a reference like engB stays current.
        Assert.Same(engB, docB.Engagements[0]);
        Assert.Equal(("Stock count attended", "R K & Co"), (engB.EngagementNotes, engB.FirmName));

        // B's edits reach A only on A's next sync.
        Assert.True(a.Sync(docA).Changed);
        Assert.Equal("R K & Co", docA.Engagements[0].FirmName);
        Assert.Equal("%PDF bank"u8.ToArray(), Assert.Single(docA.Attachments).Data);

        // The last to leave writes everyone's work back into the file.
        a.Leave(docA);
        b.Leave(docB);
        // The shared work folder is removed once the last device leaves.
        Assert.False(Directory.Exists(SharedFile.WorkFolder(_path)));
        var saved = TelvonorStore.Open(_path, Pass);
        Assert.Equal(("Stock count attended", "R K & Co"), (saved.Engagements[0].EngagementNotes, saved.Engagements[0].FirmName));
        Assert.Equal("%PDF bank"u8.ToArray(), Assert.Single(saved.Attachments).Data);
        saved.CloseSource();
    }

    [Fact]
    public void The_same_field_edited_on_both_devices_is_a_conflict()
    {
        var a = SharedFile.Join(_path, Pass, "PC-A#1", "AK", out var docA);
        var b = SharedFile.Join(_path, Pass, "PC-B#2", "BR", out var docB);

        docA.Engagements[0].AgmDate = "2025-09-27";
        docB.Engagements[0].AgmDate = "2025-09-30";
        a.Sync(docA);
        var r = b.Sync(docB);

        var c = Assert.Single(r.Conflicts);
        Assert.Equal(new SharedState.Cell("engagement", "eng_1", "agm_date"), c.Cell);
        // B synced second, so it sees the clash: Mine is B's own value, Theirs is A's, and Device
        // is the initials A joined with.
        Assert.Equal(("2025-09-30", "2025-09-27", "AK"), (c.Mine, c.Theirs, c.Device));
        a.Sync(docA);
        // B kept its own value and published it, so A's next sync takes B's date.
        Assert.Equal("2025-09-30", docA.Engagements[0].AgmDate);
        docA.CloseSource();
        docB.CloseSource();
    }

    [Fact]
    public void Items_added_to_one_list_on_both_devices_all_join()
    {
        var a = SharedFile.Join(_path, Pass, "PC-A#1", "AK", out var docA);
        var b = SharedFile.Join(_path, Pass, "PC-B#2", "BR", out var docB);

        docA.Engagements[0].Misstatements.Add(new Misstatement { Id = "ms_a", Amount = "1200" });
        docB.Engagements[0].Misstatements.Add(new Misstatement { Id = "ms_b", Amount = "800" });
        a.Sync(docA);
        var r = b.Sync(docB);

        Assert.Empty(r.Conflicts);
        // The merged list keeps this device's items first and appends the other side's additions
        // after them.
        Assert.Equal(new[] { "ms_b", "ms_a" }, docB.Engagements[0].Misstatements.Select(m => m.Id));
        docA.CloseSource();
        docB.CloseSource();
    }

    [Theory]
    // An item the other side deleted stays deleted; one edited on one side while deleted on the other is kept and named.
    [InlineData("""[{"Id":"x","V":1},{"Id":"y","V":1}]""", """[{"Id":"x","V":1},{"Id":"y","V":1}]""", """[{"Id":"y","V":1}]""", """[{"Id":"y","V":1}]""", "")]
    [InlineData("""[{"Id":"x","V":1}]""", """[{"Id":"x","V":2}]""", "[]", """[{"Id":"x","V":2}]""", "[x]")]
    [InlineData("""[{"Id":"x","V":1}]""", "[]", """[{"Id":"x","V":2}]""", """[{"Id":"x","V":2}]""", "[x]")]
    [InlineData("""{"a":1,"b":1}""", """{"a":1,"b":1}""", """{"a":1}""", """{"a":1}""", "")]
    // Different fields of one item merge; the same field changed both ways keeps mine and is named.
    [InlineData("""[{"Id":"x","V":1,"W":1}]""", """[{"Id":"x","V":2,"W":1}]""", """[{"Id":"x","V":1,"W":3}]""", """[{"Id":"x","V":2,"W":3}]""", "")]
    [InlineData("""{"a":{"b":1}}""", """{"a":{"b":2}}""", """{"a":{"b":3}}""", """{"a":{"b":2}}""", "a.b")]
    public void Json_cells_merge_node_by_node(string baseline, string mine, string theirs, string merged, string conflict)
    {
        // Conflicts are named by path: a list item by its Id in brackets, an object key by dotted
        // names.
        var conflicts = new List<string>();
        Assert.Equal(merged, JsonMerge.Merge(baseline, mine, theirs, conflicts));
        // No conflicts join to an empty string.
        Assert.Equal(conflict, string.Join(";", conflicts));
    }
}
