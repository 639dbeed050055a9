using System.Security.Cryptography;
using JalriVex.Core.Crypto;
using JalriVex.Core.Db;
using JalriVex.Core.Storage;
using Xunit;

namespace JalriVex.Core.Tests;

public sealed class ClientFileTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("clientfile_").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_client_file_saved_in_the_box_opens_again_with_its_attachment()
    {
        var path = Path.Combine(_dir, "Acme.telvonor");
        var pdf = "%PDF-1.4 bank confirmation"u8.ToArray();
        var doc = Client(pdf);

        TelvonorStore.Save(path, doc, Secrets.DefaultPassphrase);
        var opened = TelvonorStore.Open(path, Secrets.DefaultPassphrase);

        Assert.Equal(TelvonorStore.FileKind.TelvonorBox1, TelvonorStore.Detect(path));
        Assert.Equal("Acme Traders Pvt Ltd", opened.CompanyName);
        var eng = Assert.Single(opened.Engagements);
        Assert.Equal(("eng_1", "2024-25", "Tax Audit", "Stock verified on 31 March"),
            (eng.Id, eng.FinancialYear, eng.AuditType, eng.EngagementNotes));
        Assert.Equal("Done", eng.FinChecklist["fin_bank"].Status);
        var att = Assert.Single(opened.Attachments);
        Assert.False(att.IsLoaded);

        // An edit is saved in the background as the session does it; the attachment, never loaded, is carried across sealed.
        eng.EngagementNotes = "Stock verified again";
        using (var pending = TelvonorStore.BeginBoxSave(path, opened, Secrets.DefaultPassphrase))
        {
            pending.WriteContainer();
            pending.Commit(opened);
        }
        Assert.Equal(pdf, att.Data);
        opened.CloseSource();

        var again = TelvonorStore.Open(path, Secrets.DefaultPassphrase);
        Assert.Equal("Stock verified again", again.Engagements[0].EngagementNotes);
        Assert.Equal(pdf, Assert.Single(again.Attachments).Data);
        again.CloseSource();
        Assert.Empty(Directory.GetFiles(_dir, "*.bak-*"));
    }

    [Theory]
    [InlineData(TelvonorStore.FileKind.TelvonorBox1)]
    [InlineData(TelvonorStore.FileKind.TelvonorDb2)]
    [InlineData(TelvonorStore.FileKind.TelvonorDb1)]
    [InlineData(TelvonorStore.FileKind.EncryptedJson)]
    [InlineData(TelvonorStore.FileKind.PlainJson)]
    public void Each_format_is_named_by_its_first_bytes_and_opens_then_saves_as_a_box(TelvonorStore.FileKind kind)
    {
        var path = Path.Combine(_dir, "Acme.telvonor");
        var json = """{"company_name":"Acme Traders Pvt Ltd","engagements":[{"id":"eng_1","financial_year":"2024-25"}]}""";
        switch (kind)
        {
            case TelvonorStore.FileKind.TelvonorBox1: TelvonorStore.Save(path, Client(), Secrets.DefaultPassphrase); break;
            case TelvonorStore.FileKind.TelvonorDb2: TelvonorStore.Save(path, Client(), Secrets.DefaultPassphrase, box: false); break;
            case TelvonorStore.FileKind.TelvonorDb1: Db1(path, LegacyCrypto.Encrypt(json)); break;
            case TelvonorStore.FileKind.EncryptedJson: File.WriteAllBytes(path, LegacyCrypto.Encrypt(json)); break;
            default: File.WriteAllText(path, json); break;
        }

        Assert.Equal(kind, TelvonorStore.Detect(path));
        var doc = TelvonorStore.Open(path, Secrets.DefaultPassphrase);
        Assert.Equal("Acme Traders Pvt Ltd", doc.CompanyName);
        Assert.Equal("eng_1", Assert.Single(doc.Engagements).Id);

        // Opening upgrades the file: saved as a box, with the older form kept beside it once.
        TelvonorStore.Save(path, doc, Secrets.DefaultPassphrase);
        doc.CloseSource();
        Assert.Equal(TelvonorStore.FileKind.TelvonorBox1, TelvonorStore.Detect(path));
        Assert.Equal(kind == TelvonorStore.FileKind.TelvonorBox1 ? 0 : 1, Directory.GetFiles(_dir, "*.bak-*").Length);
    }

    [Fact]
    public void Engagement_letters_of_the_same_name_under_the_old_tabs_all_move_into_the_one_tab()
    {
        var path = Path.Combine(_dir, "Acme.telvonor");
        var doc = Client();
        foreach (var key in new[] { "pad_engagement_letter_general", "pad_engagement_letter_tax" })
            doc.Attachments.Add(new Attachment { EngId = "eng_1", Bucket = "pad", ItemKey = key, Filename = "letter.pdf", Data = "%PDF-1.4"u8.ToArray() });
        TelvonorStore.Save(path, doc, Secrets.DefaultPassphrase);

        var opened = TelvonorStore.Open(path, Secrets.DefaultPassphrase);
        TelvonorStore.Save(path, opened, Secrets.DefaultPassphrase);
        opened.CloseSource();
        var again = TelvonorStore.Open(path, Secrets.DefaultPassphrase);

        Assert.Equal(["letter.pdf", "letter_2.pdf"], again.Attachments.Where(a => a.ItemKey == "fin_rep_engletter").Select(a => a.Filename).Order(StringComparer.Ordinal));
        again.CloseSource();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_wrong_passphrase_fails_on_the_authentication_tag(bool box)
    {
        var path = Path.Combine(_dir, "Acme.telvonor");
        TelvonorStore.Save(path, Client(), Secrets.DefaultPassphrase, box);

        Assert.Throws<AuthenticationTagMismatchException>(() => TelvonorStore.Open(path, "not the passphrase"));
    }

    [Fact]
    public void A_commit_that_fails_is_rolled_back_when_its_transaction_is_disposed()
    {
        using var conn = new SqliteConnection("Data Source=" + Path.Combine(_dir, "tx.db"));
        conn.Open();
        using (var create = conn.CreateCommand())
        {
            create.CommandText = "PRAGMA foreign_keys = ON; CREATE TABLE eng (id TEXT PRIMARY KEY); " +
                "CREATE TABLE att (eng TEXT REFERENCES eng(id) DEFERRABLE INITIALLY DEFERRED)";
            create.ExecuteNonQuery();
        }
        using (var tx = conn.BeginTransaction())
        {
            using var insert = conn.CreateCommand();
            insert.CommandText = "INSERT INTO att VALUES ('eng_missing')";
            insert.ExecuteNonQuery();
            Assert.Throws<SqliteException>(tx.Commit);
        }

        conn.BeginTransaction().Commit();
    }

    private static ClientDocument Client(byte[]? attachment = null)
    {
        var doc = new ClientDocument { CompanyName = "Acme Traders Pvt Ltd" };
        var eng = new Engagement { Id = "eng_1", FinancialYear = "2024-25", AuditType = "Tax Audit", EngagementNotes = "Stock verified on 31 March" };
        eng.FinChecklist["fin_bank"] = new StatusText { Status = "Done", Text = "Confirmed" };
        doc.Engagements.Add(eng);
        doc.Attachments.Add(new Attachment
        {
            EngId = "eng_1", Bucket = "workpapers", ItemKey = "wp_bank", Filename = "confirmation.pdf",
            Data = attachment ?? "%PDF-1.4"u8.ToArray(), AddedAt = "2025-04-01T10:00:00",
        });
        return doc;
    }

    /// <summary>The first SQLite layout: the whole document, legacy-sealed, in one row.</summary>
    private static void Db1(string path, byte[] payload)
    {
        using var conn = new SqliteConnection("Data Source=" + path);
        conn.Open();
        using var create = conn.CreateCommand();
        create.CommandText = "CREATE TABLE document (id INTEGER PRIMARY KEY, payload BLOB)";
        create.ExecuteNonQuery();
        using var insert = conn.CreateCommand();
        insert.CommandText = "INSERT INTO document VALUES (1, $p)";
        insert.Parameters.AddWithValue("$p", payload);
        insert.ExecuteNonQuery();
    }
}
