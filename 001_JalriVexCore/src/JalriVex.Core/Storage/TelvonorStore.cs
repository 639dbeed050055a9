using JalriVex.Core.Crypto;
using JalriVex.Core.Db;

namespace JalriVex.Core.Storage;

/// <summary>
/// .telvonor storage: the client's whole working state as a SQLite database (format tag
/// PNADB2), sealed under the passphrase. Save writes a PNABOX1 box (a zip holding the
/// sealed state, with attachments as their own blobs) or, when asked, the single
/// sealed envelope. Open routes by the file's first bytes, not by its extension, and
/// still reads the older SQLite-wrapped JSON and encrypted/plain JSON files.
///
///  • FAITHFUL: every domain value is typed and round-trips the model — status NULL ≠
///     empty ≠ "Not Checked", sign-offs ride the item's extra JSON (WorkpaperEntry.Sign,
///     the IFC answer's Sign, StatusText.Sign), and CY/PY labels, lock and archive
///     fields have their own columns.
///  • TOLERANT: columns and tables added after a file was first written are read by
///     name, so an older file opens with defaults and a newer one's extras are ignored.
/// </summary>
public static class TelvonorStore
{
    /// <summary>State format tag written to meta.format.</summary>
    public const string FormatTag = "PNADB2";

    /// <summary>
    /// The release actually running, stamped into meta.app_version for the record.
    /// It is the entry assembly's own version, which moves with the build and needs
    /// no second place to fall out of step. Nothing reads this stamp back.
    /// </summary>
    public static readonly string AppVersion =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";
    /// <summary>
    /// Sixteen bytes, trailing NUL included, matched against the first sixteen bytes of the file in
    /// Detect.
    /// </summary>
    private static readonly byte[] SqliteMagic = System.Text.Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// The INSERTs in WriteDb2 use positional VALUES, so any column added here must go where the
    /// matching parameter goes, and it needs a DEFAULT. The readers look columns up by name
    /// (OptStr/OptLong/HasColumn), so an older file without the column still opens.
    /// </summary>
    internal const string Schema = """
CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT);
CREATE TABLE company (
    id INTEGER PRIMARY KEY CHECK (id = 1),
    name TEXT NOT NULL, cin TEXT NOT NULL DEFAULT '',
    addr TEXT NOT NULL DEFAULT '', notes TEXT NOT NULL DEFAULT '',
    -- What the client is (EntityTypes key). Read back with OptStr, so a file from
    -- before the column existed reads as "" = not stated, and an older build
    -- reading a newer file ignores it (the read is SELECT *, by name).
    entity_type TEXT NOT NULL DEFAULT '',
    created_at TEXT, modified_at TEXT);
CREATE TABLE engagement (
    id TEXT PRIMARY KEY,
    position INTEGER NOT NULL,
    -- The value list used to live in this CHECK, but an older installed build opening
    -- a file with a newer audit_type would fail its own CHECK on save and lose the
    -- edit. Validation now happens once, at creation, in Catalog.MakeEngagement.
    audit_type TEXT NOT NULL,
    accounting_standard TEXT,
    financial_year TEXT NOT NULL,
    engagement_notes TEXT NOT NULL DEFAULT '',
    firm_name TEXT NOT NULL DEFAULT '',
    created_at TEXT NOT NULL,
    locked INTEGER NOT NULL DEFAULT 0,
    lock_password_hash TEXT,
    form3cd_version TEXT, caro_version TEXT,
    notes_as_version TEXT, notes_indas_version TEXT,
    sch3_version TEXT NOT NULL DEFAULT '', legal_sec_version TEXT NOT NULL DEFAULT '',
    ifc_version TEXT NOT NULL DEFAULT '',
    ifc_na INTEGER NOT NULL DEFAULT 0, ifc_na_reason TEXT NOT NULL DEFAULT '',
    caro_na INTEGER NOT NULL DEFAULT 0, caro_na_reason TEXT NOT NULL DEFAULT '',
    cf_na INTEGER NOT NULL DEFAULT 0, cf_na_reason TEXT NOT NULL DEFAULT '',
    cy_label TEXT NOT NULL DEFAULT 'CY', py_label TEXT NOT NULL DEFAULT 'PY',
    entity_form TEXT NOT NULL DEFAULT '', trust_form TEXT NOT NULL DEFAULT '',
    bank_name TEXT NOT NULL DEFAULT '', branch_name TEXT NOT NULL DEFAULT '',
    branch_code TEXT NOT NULL DEFAULT '', branch_category TEXT NOT NULL DEFAULT '',
    agm_date TEXT NOT NULL DEFAULT '', first_fy INTEGER NOT NULL DEFAULT 0,
    locked_at TEXT NOT NULL DEFAULT '', locked_by TEXT NOT NULL DEFAULT '',
    unlock_count INTEGER NOT NULL DEFAULT 0,
    archived INTEGER NOT NULL DEFAULT 0,
    archived_at TEXT NOT NULL DEFAULT '', archived_by TEXT NOT NULL DEFAULT '');
CREATE TABLE item_state (
    eng_id TEXT NOT NULL REFERENCES engagement(id) ON DELETE CASCADE,
    bucket TEXT NOT NULL,
    item_key TEXT NOT NULL,
    status TEXT,
    text1 TEXT NOT NULL DEFAULT '',
    text2 TEXT NOT NULL DEFAULT '',
    na INTEGER NOT NULL DEFAULT 0,
    extra TEXT NOT NULL DEFAULT '{}',
    PRIMARY KEY (eng_id, bucket, item_key));
CREATE TABLE variance_row (
    eng_id TEXT NOT NULL REFERENCES engagement(id) ON DELETE CASCADE,
    statement TEXT NOT NULL CHECK (statement IN ('bs','pl')),
    position INTEGER NOT NULL,
    row_id TEXT NOT NULL,
    row_type TEXT NOT NULL CHECK (row_type IN ('header','item','total')),
    label TEXT NOT NULL,
    cy TEXT NOT NULL DEFAULT '', py TEXT NOT NULL DEFAULT '',
    remarks TEXT NOT NULL DEFAULT '',
    formula TEXT,
    PRIMARY KEY (eng_id, statement, row_id));
CREATE TABLE attachment (
    eng_id TEXT NOT NULL, bucket TEXT NOT NULL, item_key TEXT NOT NULL,
    filename TEXT NOT NULL, data BLOB NOT NULL, added_at TEXT,
    annexure INTEGER NOT NULL DEFAULT 0,
    -- PNABOX1 keeps the bytes in their own container entry and leaves `data`
    -- empty, naming the blob here instead. A PNADB2 state (written by Save when
    -- the single-envelope format is asked for) still carries the bytes inline, so
    -- one reader serves both: a blob_id means "fetch it", no blob_id means "it is
    -- already here". Both columns are read with HasColumn, so a file written
    -- before they existed opens untouched.
    blob_id TEXT NOT NULL DEFAULT '', size INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (eng_id, bucket, item_key, filename));
CREATE TABLE open_point (
    eng_id TEXT NOT NULL REFERENCES engagement(id) ON DELETE CASCADE,
    position INTEGER NOT NULL,
    id TEXT NOT NULL,
    text TEXT NOT NULL DEFAULT '',
    response TEXT NOT NULL DEFAULT '',
    cleared INTEGER NOT NULL DEFAULT 0,
    raised_by TEXT NOT NULL DEFAULT '',
    created_at TEXT,
    source_key TEXT NOT NULL DEFAULT '',
    source TEXT NOT NULL DEFAULT '',
    PRIMARY KEY (eng_id, id));
CREATE TABLE eng_json (
    eng_id TEXT NOT NULL REFERENCES engagement(id) ON DELETE CASCADE,
    kind TEXT NOT NULL,
    payload TEXT NOT NULL,
    PRIMARY KEY (eng_id, kind));
-- Append-only, hash-chained: see JalriVex.Core.AuditTrail. Not keyed to engagement
-- with ON DELETE CASCADE on purpose — deleting an engagement must not delete the
-- record that it was deleted. `hash` is the primary key, which also makes the
-- three-way merge of two auditors' trails a plain union (SharedState.Shred walks
-- sqlite_master, so this table merges with no code of its own).
CREATE TABLE audit_event (
    hash TEXT PRIMARY KEY,
    at TEXT NOT NULL, who TEXT NOT NULL DEFAULT '',
    account TEXT NOT NULL DEFAULT '', eng_id TEXT NOT NULL DEFAULT '',
    what TEXT NOT NULL DEFAULT '', detail TEXT NOT NULL DEFAULT '',
    prev TEXT NOT NULL DEFAULT '');
""";

    /// <summary>
    /// These strings are the stored eng_json.kind values and must not repeat a JsonLists kind.
    /// Renaming one leaves rows in existing files under the old name, and the reader ignores those.
    /// </summary>
    private const string MrlKind       = "mrl";
    private const string ReportKind    = "report";
    private const string EngLetterKind = "eng_letter";
    private const string SchedulesKind = "schedules";
    private const string ScrutinyKind  = "scrutiny";
    private const string FjtKind      = "fjt";
    private const string QualityKind  = "quality";
    /// <summary>The keys the engagement letter used under the pre-audit documents.
    /// Attachments filed under them are moved to the one engagement-letter tab of the
    /// financial reporting section when a file is opened. Loaded or inline attachments
    /// are carried with their bytes; never-loaded box attachments stay deferred and are
    /// fetched from the document when first needed.</summary>
    private static readonly string[] OldEngLetterKeys =
        ["pad_engagement_letter_general", "pad_engagement_letter_icofar", "pad_engagement_letter_tax"];

    /// <summary>The state schema, for callers that build or inspect a state database.</summary>
    public static string StateSchema => Schema;

    // ────────────── open ──────────────

    /// <summary>
    /// Read the head of a .telvonor file and say what it is. Which parser runs next,
    /// and that the one passed in was the right guess, all hang off this.
    /// </summary>
    public static FileKind Detect(string path)
    {
        using var fs = File.OpenRead(path);
        var head = new byte[64];
        // A file shorter than 64 bytes gives n < 64. The span is cut to what was read, so the
        // length checks below see only real bytes.
        int n = fs.Read(head, 0, head.Length);
        var span = head.AsSpan(0, n);
        // A PNABOX1 file is a zip, so it must be told apart from other zips by what
        // it *says* inside (a manifest and a state entry), not by its first bytes.
        // Files already on disk are not re-written when opened; Save converts them
        // only on an explicit save.
        if (span.Length >= 2 && span[0] == 0x50 && span[1] == 0x4B && TelvonorBox.Is(path))
            return FileKind.TelvonorBox1;
        if (Envelope.HasMagic(span)) return FileKind.TelvonorDb2;
        if (span.Length >= 16 && span[..16].SequenceEqual(SqliteMagic)) return FileKind.TelvonorDb1;
        if (LegacyCrypto.HasMagic(head)) return FileKind.EncryptedJson;
        return FileKind.PlainJson;
    }

    /// <summary>The kinds of <c>.telvonor</c> file that exist, told apart by their first bytes.</summary>
    public enum FileKind
    {
        /// <summary>The current format: a zip the auditor can actually open (PNABOX1).</summary>
        TelvonorBox1,
        /// <summary>The earlier single encrypted SQLite database (PNADB2).</summary>
        TelvonorDb2,
        /// <summary>
        /// A SQLite file whose document table holds one legacy-encrypted JSON payload, plus
        /// attachment rows (see ReadDb1).
        /// </summary>
        TelvonorDb1,
        EncryptedJson,
        PlainJson,
    }

    /// <summary>
    /// Only the box and envelope formats use the passphrase; the legacy kinds ignore it. Whatever
    /// the kind, the engagement-letter migration and the annexure backfill run on the result.
    /// </summary>
    public static ClientDocument Open(string path, string passphrase)
    {
        ClientDocument doc;
        switch (Detect(path))
        {
            case FileKind.TelvonorBox1:
                if (passphrase is null) throw new InvalidOperationException("Passphrase required for this file.");
                var box = TelvonorBox.Open(path, passphrase);
                try
                {
                    doc = ReadDb2(box.State());
                    // The box stays open and is owned by the document from here on. Deferred
                    // attachments fetch their bytes through it when first read.
                    doc.Box = box;
                    // Empty string means the box's entry set raised no problem.
                    doc.IntegrityWarning = box.EntrySetProblem() ?? "";
                }
                catch
                {
                    // A state that does not parse into a document is corruption
                    // (InvalidDataException), and the box would otherwise sit
                    // here holding the file open for the rest of the process.
                    box.Dispose();
                    throw;
                }
                break;
            case FileKind.TelvonorDb2:
                if (passphrase is null) throw new InvalidOperationException("Passphrase required for this file.");
                doc = ReadDb2(Envelope.Decrypt(File.ReadAllBytes(path), passphrase));
                break;
            case FileKind.TelvonorDb1:
                doc = ReadDb1(path);
                break;
            case FileKind.EncryptedJson:
                // Real crypto dispatch on the container magic, not the extension.
                doc = LegacyJson.Parse(LegacyCrypto.Decrypt(File.ReadAllBytes(path)));
                ImportFilesFolder(path, doc);
                break;
            default:
                doc = LegacyJson.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
                ImportFilesFolder(path, doc);
                break;
        }
        // Runs after doc.Box is set, because deferred attachments moved here capture doc.FetchBlob
        // and read through that box later.
        MigrateEngagementLetterAttachments(doc);
        Annexures.Backfill(doc);
        return doc;
    }


    /// <summary>Move old engagement-letter copies into the one retained tab.</summary>
    private static void MigrateEngagementLetterAttachments(ClientDocument doc)
    {
        // Entries are replaced by index, so the list keeps its length and order.
        for (int i = 0; i < doc.Attachments.Count; i++)
        {
            var a = doc.Attachments[i];
            if (a.Bucket != "pad" || !OldEngLetterKeys.Contains(a.ItemKey)) continue;
            var name = a.Filename;
            // Renames until the name is free in the target tab. If "a.pdf" is taken it becomes
            // "a_2.pdf", and if that is taken too, "a_2_2.pdf". Entries migrated earlier in this
            // pass already count as taken.
            while (doc.Attachments.Any(o => o.EngId == a.EngId && o.Bucket == "fin"
                       && o.ItemKey == "fin_rep_engletter" && o.Filename == name))
                name = Path.GetFileNameWithoutExtension(name) + "_2" + Path.GetExtension(name);
            // Entries with bytes at hand are copied with their data and no blob id; the id is
            // worked out again on the next box save. Entries never loaded keep their blob id and
            // stay deferred.
            doc.Attachments[i] = a.IsLoaded || a.BlobId.Length == 0
                ? new Attachment {
                    EngId = a.EngId, Bucket = "fin", ItemKey = "fin_rep_engletter", Filename = name,
                    Data = a.Data, AddedAt = a.AddedAt, Annexure = a.Annexure }
                : Attachment.Deferred(a.EngId, "fin", "fin_rep_engletter", name,
                    a.BlobId, a.Size, a.AddedAt, a.Annexure, () => doc.FetchBlob(a.BlobId));
        }
    }

    // ────────────── save ──────────────

    public static void Save(string path, ClientDocument doc, string passphrase, bool box = true)
    {
        // Stamped first so that both the saved state and the box manifest (built from
        // doc.ModifiedAt in Begin) carry the same time.
        doc.ModifiedAt = DateTime.Now.ToString("s");
        if (box)
        {
            // Converting an old single-envelope or plain-JSON file makes that
            // file unreadable by anything but this product, so its last form
            // must still be there — once, at the moment of conversion. A file
            // already inside a box is written in place.
            if (NeedsConversionBackup(path)) BackUp(path);
            SaveBox(path, doc, passphrase);
            return;
        }
        // The envelope path backs up any existing file that is not already an envelope, a box
        // included.
        if (File.Exists(path) && Detect(path) != FileKind.TelvonorDb2) BackUp(path);
        // Serialize the whole state into a temp sqlite file, then seal it once.
        var dbPath = Path.Combine(Path.GetTempPath(), $"telvonor_{Guid.NewGuid():N}.db");
        try
        {
            WriteDb2(dbPath, doc);
            // The same iteration count is the only one a box seal is reused at in
            // PendingBoxSave.Begin.
            var blob = Envelope.Encrypt(File.ReadAllBytes(dbPath), passphrase, 200000);
            // Write the new file beside the old one under a temp name, then
            // swap it into place; where Replace is refused, fall back to an
            // overwriting move.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // File.Replace needs an existing destination, so a first save is a plain move.
            if (!File.Exists(path)) { File.Move(tmp, path); }
            else
            {
                try { File.Replace(tmp, path, null); }
                catch (IOException) { File.Move(tmp, path, overwrite: true); }
                catch (UnauthorizedAccessException) { File.Move(tmp, path, overwrite: true); }
            }
        }
        finally { try { File.Delete(dbPath); } catch { } }
    }

    /// <summary>Keep a timestamped copy of the file about to be replaced.</summary>
    private static void BackUp(string path)
        => File.Copy(path, path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"), true);

    /// <summary>
    /// True when an existing file is not already a zip, i.e. saving a box over it
    /// converts it from an older format.
    /// </summary>
    private static bool NeedsConversionBackup(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            using var fs = File.OpenRead(path);
            var head = new byte[2];
            // True only when at least two bytes were read and they are not the zip signature. An
            // empty or one-byte file needs no backup. Only IOException is absorbed; other errors
            // reach the caller.
            return fs.Read(head, 0, 2) == 2 && !(head[0] == 0x50 && head[1] == 0x4B);
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Seal the PNADB2 inner state under <paramref name="passphrase"/> into
    /// <paramref name="path"/> as a PNABOX1 (zip) box, replacing any file there.
    /// </summary>
    private static void SaveBox(string path, ClientDocument doc, string passphrase)
    {
        // ownSource is false, so carried blobs come from doc.Box. Disposing removes the temp
        // database and any staged container that was not committed.
        using var held = PendingBoxSave.Begin(path, doc, passphrase, ownSource: false);
        held.WriteContainer();
        held.Commit(doc);
    }

    /// <summary>
    /// Start a box save the caller drives step by step; the box already at
    /// <paramref name="path"/> is opened and owned by the pending save.
    /// </summary>
    public static PendingBoxSave BeginBoxSave(string path, ClientDocument doc, string passphrase)
        => PendingBoxSave.Begin(path, doc, passphrase, ownSource: true);

    /// <summary>Write the state database with attachments stored out of line.</summary>
    public static void WriteState(string dbPath, ClientDocument doc) => WriteDb2(dbPath, doc, blobsOutOfLine: true);

    /// <summary>Read a plain (unsealed) state database back into a document.</summary>
    public static ClientDocument ReadState(string dbPath) => ReadDb2(File.ReadAllBytes(dbPath));

    /// <summary>
    /// Side effect: the id is stored on the attachment the first time. Later calls return the same
    /// id without hashing the data again, and an empty BlobId means "not yet worked out".
    /// </summary>
    private static string BlobIdOf(Attachment a)
        => a.BlobId.Length == 0 ? a.BlobId = TelvonorBox.IdFor(a.Data) : a.BlobId;

    /// <summary>
    /// The box passes blobsOutOfLine true (bytes in their own entries). The single envelope keeps
    /// the bytes inline.
    /// </summary>
    private static void WriteDb2(string dbPath, ClientDocument doc, bool blobsOutOfLine = false)
    {
        using var conn = new JalriVex.Core.Db.SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        conn.Open();
        // Fast temp-DB writes: rollback journal in memory, no fsync (we re-seal once at the end).
        Exec(conn, "PRAGMA journal_mode = MEMORY");
        Exec(conn, "PRAGMA synchronous = OFF");
        Exec(conn, "PRAGMA temp_store = MEMORY");
        using var tx = conn.BeginTransaction();
        // The schema has no IF NOT EXISTS. It relies on dbPath being a new file, which the Guid
        // name guarantees.
        Exec(conn, Schema);
        Exec(conn, "INSERT INTO meta VALUES ('format', $a), ('app_version', $b)",
            ("$a", FormatTag), ("$b", AppVersion));
        Exec(conn,
            "INSERT INTO company (id, name, cin, addr, notes, entity_type, created_at, modified_at) " +
            "VALUES (1, $n, $ci, $ad, $o, $e, $c, $m)",
            ("$n", doc.CompanyName), ("$ci", doc.CompanyCin), ("$ad", doc.CompanyAddr),
            ("$o", doc.CompanyNotes), ("$e", doc.EntityType), ("$c", doc.CreatedAt), ("$m", doc.ModifiedAt));
        // The engagement id is the primary key: a duplicate id is suffixed with "_2"
        // until it is unique, so it no longer aborts the whole save.
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        // The change is made on the document's own engagements, so the in-memory ids match what is
        // saved. Three engagements with id "a" become "a", "a_2" and "a_2_2".
        foreach (var e in doc.Engagements)
            while (!usedIds.Add(e.Id)) e.Id += "_2";
        // position keeps the list order; ReadDb2 sorts engagements by it when the column exists.
        int engPos = 0;
        foreach (var e in doc.Engagements)
        {
            // The parameter order must follow the engagement columns in Schema exactly, because
            // the VALUES list is positional.
            Exec(conn,
                "INSERT INTO engagement VALUES ($id,$pos,$at,$std,$fy,$notes,$firm,$cr,$lk,$lph," +
                "$v3cd,$vcaro,$vas,$vindas,$vsch3,$vls,$vifc,$ifcna,$ifcr,$carona,$caror,$cfna,$cfr,$cyl,$pyl," +
                "$ef,$tf,$bn,$brn,$brc,$brcat,$agm,$ffy,$lat,$lby,$ucnt,$arc,$aat,$aby)",
                ("$id", e.Id), ("$pos", engPos++), ("$at", e.AuditType),
                ("$std", e.AccountingStandard ?? (object)DBNull.Value), ("$fy", e.FinancialYear),
                ("$notes", e.EngagementNotes), ("$firm", e.FirmName), ("$cr", e.CreatedAt),
                ("$lk", e.Locked ? 1 : 0), ("$lph", e.LockPasswordHash ?? (object)DBNull.Value),
                ("$v3cd", e.Form3cdVersion), ("$vcaro", e.CaroVersion),
                ("$vas", e.NotesAsVersion), ("$vindas", e.NotesIndasVersion), ("$vsch3", e.Sch3Version),
                ("$vls", e.LegalSecVersion), ("$vifc", e.IfcVersion), ("$ifcna", e.IfcNa ? 1 : 0), ("$ifcr", e.IfcNaReason),
                ("$carona", e.CaroNa ? 1 : 0), ("$caror", e.CaroNaReason), ("$cfna", e.CashFlowNa ? 1 : 0),
                ("$cfr", e.CashFlowNaReason), ("$cyl", e.Variance.CyLabel), ("$pyl", e.Variance.PyLabel),
                ("$ef", e.EntityForm), ("$tf", e.TrustForm), ("$bn", e.BankName), ("$brn", e.BranchName),
                ("$brc", e.BranchCode), ("$brcat", e.BranchCategory), ("$agm", e.AgmDate),
                ("$ffy", e.FirstFinancialYear ? 1 : 0), ("$lat", e.LockedAt), ("$lby", e.LockedBy),
                ("$ucnt", e.UnlockCount), ("$arc", e.Archived ? 1 : 0),
                ("$aat", e.ArchivedAt), ("$aby", e.ArchivedBy));
            // Workpapers carry their sign-off in the nested Sign map.
            foreach (var (key, wp) in e.Workpapers)
                InsertItem(conn, e.Id, "workpapers", key, wp.Status, wp.Observations, wp.ProcessNotes, false, SignJson(wp.Sign,
                    new Dictionary<string, object?> { ["hidden"] = wp.Hidden, ["display_num"] = wp.DisplayNum,
                        ["display_name"] = wp.DisplayName }));
            // Pre-audit items keep only their n/a flag. Status is NULL and both texts are empty.
            foreach (var (key, na) in e.PadNa)
                InsertItem(conn, e.Id, "pre_audit_docs", key, status: null, "", "", na, "{}");
            foreach (var (key, st) in e.FinChecklist)
                InsertItem(conn, e.Id, "fin_checklist", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            // The stored key is section + "_" + question key. ReadDb2 splits at the first "_q_":
            // "ent" and "q_3" are stored as "ent_q_3" and read back as "ent" and "q_3". A stored
            // key with no "_q_" in it is skipped on reading.
            foreach (var (section, qs) in e.Ifc)
                foreach (var (qk, ans) in qs)
                    InsertItem(conn, e.Id, "ifc", section + "_" + qk, ans.Response, ans.Comment, "", ans.Na, SignJson(ans.Sign));
            foreach (var (key, st) in e.Caro)
                InsertItem(conn, e.Id, "caro", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.LegalSec)
                InsertItem(conn, e.Id, "legal_sec", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.Sch3)
                InsertItem(conn, e.Id, "sch3", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.Consol)
                InsertItem(conn, e.Id, "consol", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.GoingConcern)
                InsertItem(conn, e.Id, "going_concern", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.Deed)
                InsertItem(conn, e.Id, "deed", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.Lfar)
                InsertItem(conn, e.Id, "lfar", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.BankCerts)
                InsertItem(conn, e.Id, "bank_certs", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.GhoshJilani)
                InsertItem(conn, e.Id, "ghosh_jilani", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            foreach (var (key, st) in e.TrustCompliance)
                InsertItem(conn, e.Id, "trust_compliance", key, st.Status, st.Text, "", false, SignJson(st.Sign));
            // The applicability buckets carry no sign-off, and the reader does not look for one.
            foreach (var (key, st) in e.IfcApplicability)
                InsertItem(conn, e.Id, "ifc_apl", key, st.Status, st.Text, "", false, "{}");
            foreach (var (key, st) in e.CaroApplicability)
                InsertItem(conn, e.Id, "caro_apl", key, st.Status, st.Text, "", false, "{}");
            foreach (var (key, text) in e.Materiality)
                InsertItem(conn, e.Id, "materiality", key, status: null, text, "", false, "{}");
            foreach (var (key, text) in e.FinMeta)
                InsertItem(conn, e.Id, "fin_meta", key, status: null, text, "", false, "{}");
            InsertVarianceRows(conn, e.Id, "bs", e.Variance.RowsBs);
            InsertVarianceRows(conn, e.Id, "pl", e.Variance.RowsPl);
            // Open points, in order, in their own typed columns.
            int opPos = 0;
            // INSERT OR REPLACE on (eng_id, id): if two open points share an id, only the last one
            // is kept, at its later position.
            foreach (var op in e.OpenPoints)
                Exec(conn,
                    "INSERT OR REPLACE INTO open_point VALUES ($e,$p,$id,$tx,$r,$c,$rb,$ca,$sk,$sl)",
                    ("$e", e.Id), ("$p", opPos++), ("$id", op.Id), ("$tx", op.Text), ("$r", op.Response),
                    ("$c", op.Cleared ? 1 : 0), ("$rb", op.RaisedBy), ("$ca", op.CreatedAt ?? (object)DBNull.Value),
                    ("$sk", op.SourceKey), ("$sl", op.Source));
            // Remaining tables still ride eng_json.
            foreach (var (kind, get, _) in JsonLists)
            {
                var list = get(e);
                if (list.Count > 0)
                    Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                        ("$e", e.Id), ("$k", kind), ("$p", System.Text.Json.JsonSerializer.Serialize(list, list.GetType())));
            }
            // A letter with every field empty writes no row and reads back as a new default
            // letter.
            if (e.Mrl.Paras.Count > 0 || e.Mrl.Date.Length > 0 || e.Mrl.SignedBy.Length > 0 || e.Mrl.Addressee.Length > 0 || e.Mrl.Intro.Length > 0)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", MrlKind), ("$p", System.Text.Json.JsonSerializer.Serialize(e.Mrl)));
            var el = e.EngLetter;
            if (el.Paras.Count > 0 || el.Date.Length > 0 || el.ApptDate.Length > 0 || el.Addressee.Length > 0 || el.Partner.Length > 0 || el.Place.Length > 0 || el.Intro.Length > 0)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", EngLetterKind), ("$p", System.Text.Json.JsonSerializer.Serialize(el)));
            if (e.Schedules.Count > 0)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", SchedulesKind), ("$p", System.Text.Json.JsonSerializer.Serialize(e.Schedules)));
            if (e.Scrutiny.Any)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", ScrutinyKind), ("$p", System.Text.Json.JsonSerializer.Serialize(e.Scrutiny)));
            if (e.Fjt.Any)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", FjtKind), ("$p", System.Text.Json.JsonSerializer.Serialize(e.Fjt)));
            if (e.Quality.Any)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", QualityKind), ("$p", System.Text.Json.JsonSerializer.Serialize(e.Quality)));
            // Audit report: stored only when anything in it is filled in.
            var rep = e.Report;
            if (rep.Paras.Count > 0 || rep.Deficiencies.Count > 0 || rep.Opinion.Length > 0 ||
                rep.Date.Length > 0 || rep.Place.Length > 0 || rep.Partner.Length > 0 ||
                rep.Frn.Length > 0 || rep.Mno.Length > 0 || rep.Udin.Length > 0 ||
                rep.Basis.Length > 0 || rep.GcNote.Length > 0 || rep.GcText.Length > 0 ||
                rep.Eom.Count > 0 || rep.Kam.Count > 0 || rep.OtherMatters.Length > 0 ||
                rep.CaroText.Count > 0 || rep.F26Impact.Count > 0 || rep.F26Qual.Count > 0 ||
                rep.IfcOpinion.Length > 0 || rep.IfcOpinionText.Length > 0 || rep.IfcWeaknesses.Length > 0)
                Exec(conn, "INSERT OR REPLACE INTO eng_json VALUES ($e,$k,$p)",
                    ("$e", e.Id), ("$k", ReportKind), ("$p", System.Text.Json.JsonSerializer.Serialize(rep)));
        }
        // hash is the primary key, so events with the same hash collapse into one row.
        foreach (var ev in doc.Trail)
            Exec(conn, "INSERT OR REPLACE INTO audit_event VALUES ($h,$at,$w,$ac,$e,$wh,$d,$p)",
                ("$h", ev.Hash), ("$at", ev.At), ("$w", ev.Who), ("$ac", ev.Account), ("$e", ev.EngId),
                ("$wh", ev.What), ("$d", ev.Detail), ("$p", ev.Prev));
        // The key is (eng_id, bucket, item_key, filename). Two attachments with the same name
        // under one item keep only the last one.
        foreach (var a in doc.Attachments)
            Exec(conn,
                "INSERT OR REPLACE INTO attachment VALUES ($e,$b,$k,$f,$d,$t,$an,$bi,$sz)",
                ("$e", a.EngId), ("$b", a.Bucket), ("$k", a.ItemKey), ("$f", a.Filename),
                // Out of line: the bytes live in the container's blob entries and
                // only the id is named here.
                ("$d", blobsOutOfLine ? Array.Empty<byte>() : a.Data),
                ("$t", a.AddedAt ?? (object)DBNull.Value), ("$an", a.Annexure),
                ("$bi", blobsOutOfLine ? BlobIdOf(a) : ""), ("$sz", a.Size));
        // Nothing is visible in the temp file until this single commit; an exception before it
        // rolls the whole state back.
        tx.Commit();
    }

    /// <summary>
    /// Returns "{}" only when there is no sign-off and no extra map. Given a map, the map is always
    /// serialized, so workpaper display fields are saved even when the sign-off is empty. The map
    /// is filled in place.
    /// </summary>
    private static string SignJson(SignOff s, Dictionary<string, object?>? into = null)
    {
        var d = into ?? new Dictionary<string, object?>();
        if (s.IsEmpty && into is null) return "{}";
        if (!s.IsEmpty)
        {
            d["prepared_by"] = s.PreparedBy; d["prepared_at"] = s.PreparedAt;
            d["reviewed_by"] = s.ReviewedBy; d["reviewed_at"] = s.ReviewedAt;
        }
        return System.Text.Json.JsonSerializer.Serialize(d);
    }

    private static SignOff ReadSign(System.Text.Json.JsonElement root)
    {
        // A missing or null property reads as an empty string, so "{}" gives an empty sign-off.
        string Get(string n) => root.TryGetProperty(n, out var v) ? v.GetString() ?? "" : "";
        return new SignOff { PreparedBy = Get("prepared_by"), PreparedAt = Get("prepared_at"),
            ReviewedBy = Get("reviewed_by"), ReviewedAt = Get("reviewed_at") };
    }

    private static void InsertItem(JalriVex.Core.Db.SqliteConnection conn, string engId, string bucket, string key,
        string? status, string text1, string text2, bool na, string extra)
    {
        Exec(conn, "INSERT OR REPLACE INTO item_state VALUES ($e,$b,$k,$s,$t1,$t2,$na,$x)",
            ("$e", engId), ("$b", bucket), ("$k", key), ("$s", status ?? (object)DBNull.Value),
            ("$t1", text1), ("$t2", text2), ("$na", na ? 1 : 0), ("$x", extra));
    }

    private static void InsertVarianceRows(JalriVex.Core.Db.SqliteConnection conn, string engId, string stmt, List<VarianceRow> rows)
    {
        int pos = 0;
        foreach (var r in rows)
            Exec(conn,
                "INSERT OR REPLACE INTO variance_row VALUES ($e,$s,$p,$id,$ty,$l,$cy,$py,$re,$f)",
                ("$e", engId), ("$s", stmt), ("$p", pos++), ("$id", r.Id), ("$ty", r.Type), ("$l", r.Label),
                ("$cy", r.Cy), ("$py", r.Py), ("$re", r.Remarks),
                ("$f", r.Formula is null ? DBNull.Value :
                    System.Text.Json.JsonSerializer.Serialize(r.Formula.Select(t =>
                        new Dictionary<string, object?> { ["sign"] = t.Sign, ["ref"] = t.Ref }))));
    }

    /// <summary>
    /// The bytes are already decrypted here. The temp copy is opened read-only and deleted in the
    /// finally, whether the read succeeds or fails.
    /// </summary>
    private static ClientDocument ReadDb2(byte[] dbBytes)
    {
        // The engine opens files, so the state is written to a temp file that is
        // deleted again once it has been read.
        var dbPath = Path.Combine(Path.GetTempPath(), $"telvonor_{Guid.NewGuid():N}.db");
        try
        {
            File.WriteAllBytes(dbPath, dbBytes);
            using var conn = new JalriVex.Core.Db.SqliteConnection(
                "Data Source=" + dbPath + ";Mode=ReadOnly;Pooling=False");
            conn.Open();
            var doc = new ClientDocument();
            // With no company row the document keeps its constructor defaults.
            using (var r = Query(conn, "SELECT * FROM company WHERE id=1"))
                if (r.Read())
                {
                    doc.CompanyName = OptStr(r, "name", doc.CompanyName);
                    doc.CompanyCin = OptStr(r, "cin");
                    doc.CompanyAddr = OptStr(r, "addr");
                    doc.CompanyNotes = OptStr(r, "notes");
                    doc.EntityType = OptStr(r, "entity_type");
                    doc.CreatedAt = OptStr(r, "created_at", doc.CreatedAt);
                    doc.ModifiedAt = OptStr(r, "modified_at", doc.ModifiedAt);
                }
            var engs = new Dictionary<string, Engagement>();
            // Files written before the position column existed come back in whatever order SQLite
            // returns.
            using (var r = Query(conn, HasColumn(conn, "engagement", "position")
                                       ? "SELECT * FROM engagement ORDER BY position" : "SELECT * FROM engagement"))
                while (r.Read())
                {
                    var e = new Engagement {
                        Id = OptStr(r, "id"),
                        AuditType = OptStr(r, "audit_type", "Statutory Audit"),
                        AccountingStandard = string.IsNullOrEmpty(OptStr(r, "accounting_standard")) ? null : OptStr(r, "accounting_standard"),
                        FinancialYear = OptStr(r, "financial_year"),
                        EngagementNotes = OptStr(r, "engagement_notes"),
                        FirmName = OptStr(r, "firm_name"),
                        CreatedAt = OptStr(r, "created_at", DateTime.Now.ToString("s")),
                        Locked = OptLong(r, "locked") != 0,
                        LockPasswordHash = string.IsNullOrEmpty(OptStr(r, "lock_password_hash")) ? null : OptStr(r, "lock_password_hash"),
                        Form3cdVersion = OptStr(r, "form3cd_version"),
                        CaroVersion = OptStr(r, "caro_version"),
                        NotesAsVersion = OptStr(r, "notes_as_version"), NotesIndasVersion = OptStr(r, "notes_indas_version"),
                        Sch3Version = OptStr(r, "sch3_version"), LegalSecVersion = OptStr(r, "legal_sec_version"),
                        IfcVersion = OptStr(r, "ifc_version"),
                        IfcNa = OptLong(r, "ifc_na") != 0, IfcNaReason = OptStr(r, "ifc_na_reason"),
                        CaroNa = OptLong(r, "caro_na") != 0, CaroNaReason = OptStr(r, "caro_na_reason"),
                        CashFlowNa = OptLong(r, "cf_na") != 0, CashFlowNaReason = OptStr(r, "cf_na_reason"),
                        EntityForm = OptStr(r, "entity_form"), TrustForm = OptStr(r, "trust_form"),
                        AgmDate = OptStr(r, "agm_date"), FirstFinancialYear = OptLong(r, "first_fy") != 0,
                        LockedAt = OptStr(r, "locked_at"), LockedBy = OptStr(r, "locked_by"),
                        UnlockCount = (int)OptLong(r, "unlock_count"),
                        Archived = OptLong(r, "archived") != 0,
                        ArchivedAt = OptStr(r, "archived_at"), ArchivedBy = OptStr(r, "archived_by"),
                        BankName = OptStr(r, "bank_name"), BranchName = OptStr(r, "branch_name"),
                        BranchCode = OptStr(r, "branch_code"), BranchCategory = OptStr(r, "branch_category"),
                    };
                    e.Variance.CyLabel = OptStr(r, "cy_label", "CY");
                    e.Variance.PyLabel = OptStr(r, "py_label", "PY");
                    // The list keeps every engagement. If two share an id, the lookup points at
                    // the later one, and child rows attach only to it.
                    doc.Engagements.Add(e); engs[e.Id] = e;
                }
            // Rows whose eng_id matches no engagement are ignored.
            using (var r = Query(conn, "SELECT eng_id, bucket, item_key, status, text1, text2, na, extra FROM item_state"))
                while (r.Read())
                    if (engs.TryGetValue(r.GetString(0), out var e))
                    {
                        var bucket = r.GetString(1); var key = r.GetString(2);
                        string? status = r.IsDBNull(3) ? null : r.GetString(3);
                        string text1 = r.GetString(4), text2 = r.GetString(5);
                        bool na = r.GetInt64(6) != 0;
                        // extra must be valid JSON; the writer stores "{}" when there is nothing
                        // to put in it.
                        using var ex = System.Text.Json.JsonDocument.Parse(r.GetString(7));
                        var exRoot = ex.RootElement;
                        // A NULL status falls back per bucket: "Not Checked" for checklists, "Not
                        // Started" for workpapers, and "" for IFC answers.
                        StatusText St() => new() { Status = status ?? "Not Checked", Text = text1, Sign = ReadSign(exRoot) };
                        switch (bucket)
                        {
                            case "workpapers":
                                var wp = new WorkpaperEntry { Status = status ?? "Not Started", Observations = text1, ProcessNotes = text2, Sign = ReadSign(exRoot) };
                                // Only a JSON true counts as hidden; any other value reads as not
                                // hidden.
                                if (exRoot.TryGetProperty("hidden", out var h)) wp.Hidden = h.ValueKind == System.Text.Json.JsonValueKind.True;
                                if (exRoot.TryGetProperty("display_num", out var dn)) wp.DisplayNum = dn.GetString() ?? "";
                                if (exRoot.TryGetProperty("display_name", out var dnm)) wp.DisplayName = dnm.GetString() ?? "";
                                e.Workpapers[key] = wp; break;
                            case "pre_audit_docs": e.PadNa[key] = na; break;
                            case "fin_checklist": e.FinChecklist[key] = St(); break;
                            case "ifc":
                                int cut = key.IndexOf("_q_", StringComparison.Ordinal);
                                if (cut < 0) break;
                                {
                                    string sect = key[..cut];
                                    string qk = "q_" + key[(cut + 3)..];
                                    if (!e.Ifc.TryGetValue(sect, out var qs)) e.Ifc[sect] = qs = new();
                                    qs[qk] = new IfcAnswer { Response = status ?? "", Comment = text1, Na = na, Sign = ReadSign(exRoot) };
                                }
                                break;
                            case "caro": e.Caro[key] = St(); break;
                            case "legal_sec": e.LegalSec[key] = St(); break;
                            case "sch3": e.Sch3[key] = St(); break;
                            case "consol": e.Consol[key] = St(); break;
                            case "going_concern": e.GoingConcern[key] = St(); break;
                            case "deed": e.Deed[key] = St(); break;
                            case "lfar": e.Lfar[key] = St(); break;
                            case "bank_certs": e.BankCerts[key] = St(); break;
                            case "ghosh_jilani": e.GhoshJilani[key] = St(); break;
                            case "trust_compliance": e.TrustCompliance[key] = St(); break;
                            case "ifc_apl": e.IfcApplicability[key] = new StatusText { Status = status ?? "Not Checked", Text = text1 }; break;
                            case "caro_apl": e.CaroApplicability[key] = new StatusText { Status = status ?? "Not Checked", Text = text1 }; break;
                            case "materiality": e.Materiality[key] = text1; break;
                            case "fin_meta": e.FinMeta[key] = text1; break;
                        }
                    }
            // Rows are ordered by position across all statements and engagements. Each is appended
            // to its own statement's list, so the order within that list is kept. Anything other
            // than "bs" goes to the P&L list.
            using (var r = Query(conn, "SELECT eng_id, statement, row_id, row_type, label, cy, py, remarks, formula FROM variance_row ORDER BY position"))
                while (r.Read())
                    if (engs.TryGetValue(r.GetString(0), out var e))
                    {
                        var vr = new VarianceRow { Id = r.GetString(2), Type = r.GetString(3), Label = r.GetString(4), Cy = r.GetString(5), Py = r.GetString(6), Remarks = r.GetString(7) };
                        if (!r.IsDBNull(8))
                        {
                            using var fd = System.Text.Json.JsonDocument.Parse(r.GetString(8));
                            vr.Formula = fd.RootElement.EnumerateArray().Select(t => new FormulaTerm
                                { Sign = t.GetProperty("sign").GetInt32(), Ref = t.GetProperty("ref").GetString() ?? "" }).ToList();
                        }
                        (r.GetString(1) == "bs" ? e.Variance.RowsBs : e.Variance.RowsPl).Add(vr);
                    }
            // Open points: typed columns, in order.
            ReadOpenPoints(conn, engs);
            // Append-only audit trail. Read verbatim — never rewritten on open.
            ReadTrail(conn, doc);
            // Remaining tables still ride eng_json.
            ReadJsonLists(conn, engs);
            // Attachments come last. Deferred ones call doc.FetchBlob, which only works once Open
            // has set doc.Box.
            ReadAttachments(conn, doc);
            return doc;
        }
        finally { JalriVex.Core.Db.SqliteConnection.ClearAllPools(); try { File.Delete(dbPath); } catch { } }
    }

    /// <summary>
    /// The legacy database is opened in place, read-only, with no temp copy. A file with no
    /// document row throws InvalidDataException.
    /// </summary>
    private static ClientDocument ReadDb1(string path)
    {
        using var conn = new JalriVex.Core.Db.SqliteConnection("Data Source=" + path + ";Mode=ReadOnly;Pooling=False");
        conn.Open();
        byte[]? blob = null;
        using (var r = Query(conn, "SELECT payload FROM document WHERE id = 1"))
            if (r.Read()) blob = (byte[])r.GetValue(0);
        if (blob is null) throw new InvalidDataException("No document found in .telvonor database.");
        var doc = LegacyJson.Parse(LegacyCrypto.Decrypt(blob));
        ReadAttachments(conn, doc);
        JalriVex.Core.Db.SqliteConnection.ClearAllPools();
        return doc;
    }

    /// <summary>
    /// Read the attachment rows. Columns added later (annexure, blob_id and size) are
    /// read only where the file has them: a row naming a blob is loaded lazily from the
    /// document's container, any other row carries its bytes inline.
    /// </summary>
    private static void ReadAttachments(JalriVex.Core.Db.SqliteConnection conn, ClientDocument doc)
    {
        // These flags decide the column list, and with it the ordinals below: with annexure,
        // blob_id is 7 and size is 8; without it, 6 and 7.
        bool withAnnex = HasColumn(conn, "attachment", "annexure");
        bool withBlobs = HasColumn(conn, "attachment", "blob_id");
        try
        {
            using var r = Query(conn, "SELECT eng_id, bucket, item_key, filename, data, added_at"
                + (withAnnex ? ", annexure" : "") + (withBlobs ? ", blob_id, size" : "") + " FROM attachment");
            while (r.Read())
            {
                int annex = withAnnex && !r.IsDBNull(6) ? (int)r.GetInt64(6) : 0;
                int idAt = withAnnex ? 7 : 6;
                var blobId = withBlobs && !r.IsDBNull(idAt) ? r.GetString(idAt) : "";
                var added = r.IsDBNull(5) ? null : r.GetString(5);
                // A row naming a blob carries no bytes here; size comes from its column, and the
                // bytes are fetched on first use.
                if (blobId.Length > 0)
                {
                    var doc_ = doc;
                    doc.Attachments.Add(Attachment.Deferred(r.GetString(0), r.GetString(1), r.GetString(2),
                        r.GetString(3), blobId, r.GetInt64(idAt + 1), added, annex, () => doc_.FetchBlob(blobId)));
                }
                else
                    doc.Attachments.Add(new Attachment {
                        EngId = r.GetString(0), Bucket = r.GetString(1), ItemKey = r.GetString(2),
                        Filename = r.GetString(3), Data = (byte[])r.GetValue(4), AddedAt = added,
                        Annexure = annex });
            }
        }
        catch (JalriVex.Core.Db.SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // A file from before the table existed has no attachments.
        }
    }

    /// <summary>Open points; a state without the table (older autosave) simply has none.</summary>
    private static void ReadOpenPoints(JalriVex.Core.Db.SqliteConnection conn, Dictionary<string, Engagement> engs)
    {
        try
        {
            // SELECT * read by name, so columns added later read as defaults in older files.
            using var r = Query(conn, "SELECT * FROM open_point ORDER BY position");
            while (r.Read())
                if (engs.TryGetValue(OptStr(r, "eng_id"), out var e))
                    e.OpenPoints.Add(new QueryNote {
                        Id = OptStr(r, "id"), Text = OptStr(r, "text"), Response = OptStr(r, "response"),
                        Cleared = OptLong(r, "cleared") != 0, RaisedBy = OptStr(r, "raised_by"),
                        CreatedAt = OptStr(r, "created_at"), SourceKey = OptStr(r, "source_key"),
                        Source = OptStr(r, "source") });
        }
        catch (JalriVex.Core.Db.SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
        }
    }

    /// <summary>
    /// Load the append-only audit trail verbatim. Rows are read in (at, hash) order
    /// so a re-opened engagement shows its real sign-off history; nothing is ever
    /// deleted here.
    /// </summary>
    private static void ReadTrail(JalriVex.Core.Db.SqliteConnection conn, ClientDocument doc)
    {
        try
        {
            // Sorted by the text of at, then by hash, so two events at the same instant always
            // come back in the same order.
            using var r = Query(conn, "SELECT * FROM audit_event ORDER BY at, hash");
            while (r.Read())
                doc.Trail.Add(new AuditEvent {
                    Hash = OptStr(r, "hash"), At = OptStr(r, "at"), Who = OptStr(r, "who"),
                    Account = OptStr(r, "account"), EngId = OptStr(r, "eng_id"),
                    What = OptStr(r, "what"), Detail = OptStr(r, "detail"), Prev = OptStr(r, "prev") });
        }
        catch (JalriVex.Core.Db.SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
        {
            // A file that predates the trail; there is nothing to restore.
        }
    }

    /// <summary>Load the remaining JSON lists and MRL from eng_json.</summary>
    private static void ReadJsonLists(JalriVex.Core.Db.SqliteConnection conn, Dictionary<string, Engagement> engs)
    {
        try
        {
            // A payload that fails to parse is skipped alone; the other rows still load.
            using var r = Query(conn, "SELECT eng_id, kind, payload FROM eng_json");
            while (r.Read())
                try { ReadJsonRow(r, engs); }
                catch (System.Text.Json.JsonException) { }
        }
        catch (JalriVex.Core.Db.SqliteException ex) when (ex.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)) { }
    }

    private static void ReadJsonRow(JalriVex.Core.Db.SqliteDataReader r, Dictionary<string, Engagement> engs)
    {
        if (!engs.TryGetValue(r.GetString(0), out var e)) return;
        var kind = r.GetString(1);
        // A payload that deserializes to null resets the item to a new default.
        if (kind == MrlKind) e.Mrl = System.Text.Json.JsonSerializer.Deserialize<MrlLetter>(r.GetString(2)) ?? new();
        else if (kind == EngLetterKind) e.EngLetter = System.Text.Json.JsonSerializer.Deserialize<EngLetterDoc>(r.GetString(2)) ?? new();
        else if (kind == ReportKind) e.Report = System.Text.Json.JsonSerializer.Deserialize<AuditReportDoc>(r.GetString(2)) ?? new();
        else if (kind == ScrutinyKind) e.Scrutiny = System.Text.Json.JsonSerializer.Deserialize<LedgerScrutiny>(r.GetString(2)) ?? new();
        else if (kind == FjtKind) e.Fjt = System.Text.Json.JsonSerializer.Deserialize<FjtRun>(r.GetString(2)) ?? new();
        else if (kind == QualityKind) e.Quality = System.Text.Json.JsonSerializer.Deserialize<QualityReview>(r.GetString(2)) ?? new();
        else if (kind == SchedulesKind)
        {
            var st = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, List<List<string>>>>(r.GetString(2));
            // Schedules are merged key by key into what the engagement already holds.
            if (st is not null) foreach (var kv in st) e.Schedules[kv.Key] = kv.Value;
        }
        else
        {
            // FirstOrDefault on this tuple array returns the default tuple, whose Kind is null. An
            // unknown kind, such as one from a newer build, is ignored.
            var spec = JsonLists.FirstOrDefault(l => l.Kind == kind);
            if (spec.Kind is null) return;
            if (System.Text.Json.JsonSerializer.Deserialize(r.GetString(2), typeof(List<>).MakeGenericType(spec.ItemType)) is not System.Collections.IList items) return;
            var dst = spec.Get(e);
            // Items are appended to the existing list, not swapped in.
            foreach (var it in items) dst.Add(it);
        }
    }

    /// <summary>
    /// The single table both the writer and the reader use; Kind is the stored eng_json.kind.
    /// </summary>
    private static readonly (string Kind, Func<Engagement, System.Collections.IList> Get, Type ItemType)[] JsonLists =
    [
        ("misstatements", e => e.Misstatements, typeof(Misstatement)),
        ("quality_matters", e => e.QualityMatters, typeof(QualityMatter)),
        ("risks", e => e.Risks, typeof(RiskRow)),
        ("confirmations", e => e.Confirmations, typeof(Confirmation)),
        ("components", e => e.Components, typeof(AuditComponent)),
        ("related_parties", e => e.RelatedParties, typeof(RelatedParty)),
        ("related_party_txns", e => e.RelatedPartyTxns, typeof(RelatedPartyTxn)),
        ("advances", e => e.Advances, typeof(AdvanceRow)),
        ("fin_ledgers", e => e.FinLedgers, typeof(FinLedger)),
        ("challans", e => e.Challans, typeof(ChallanRow)),
    ];

    /// <summary>
    /// Does <paramref name="conn"/>'s open database actually have this column? False when
    /// the column was added to the table after the file was first written, which is the
    /// normal case for any client that has been carried forward.
    /// </summary>
    private static bool HasColumn(JalriVex.Core.Db.SqliteConnection conn, string table, string col)
    {
        try
        {
            // PRAGMA cannot take a parameter, so only a plain identifier is put into it.
            if (table is null || !table.All(c => char.IsLetterOrDigit(c) || c == '_')) return false;
            using var r = Query(conn, $"PRAGMA table_info({table})");
            while (r.Read()) if (string.Equals(r.GetString(1), col, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch (JalriVex.Core.Db.SqliteException) { }
        return false;
    }

    /// <summary>Import attachments from the legacy <c>_files</c> folder next to the file (read-only).</summary>
    private static void ImportFilesFolder(string path, ClientDocument doc)
    {
        // "Client.telvonor" looks for a "Client_files" folder beside it.
        var folder = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_files");
        if (!Directory.Exists(folder)) return;
        foreach (var f in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(folder, f).Replace('\\', '/').Split('/');
            int ei = Array.IndexOf(rel, "engagements");
            // Only files exactly four levels under the first "engagements" segment are taken, as
            // engagements/E1/pad/k1/a.pdf. Deeper or shallower paths are skipped.
            if (ei >= 0 && rel.Length - (ei + 1) == 4)
                doc.Attachments.Add(new Attachment
                {
                    EngId = rel[ei + 1], Bucket = rel[ei + 2], ItemKey = rel[ei + 3], Filename = rel[ei + 4],
                    Data = File.ReadAllBytes(f), AddedAt = File.GetLastWriteTime(f).ToString("s"),
                });
        }
    }

    // ────────────── sqlite plumbing ──────────────

    private static void Exec(JalriVex.Core.Db.SqliteConnection conn, string sql, params (string, object?)[] args)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Missing/DBNull columns become empty, never throw.</summary>
    private static string OptStr(JalriVex.Core.Db.SqliteDataReader r, string col, string dflt = "")
    {
        // A column the row set lacks, or a NULL, yields dflt.
        try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? dflt : r.GetString(i); }
        catch (ArgumentOutOfRangeException) { return dflt; }
        catch (IndexOutOfRangeException) { return dflt; }
    }

    private static long OptLong(JalriVex.Core.Db.SqliteDataReader r, string col, long dflt = 0)
    {
        try { int i = r.GetOrdinal(col); return r.IsDBNull(i) ? dflt : r.GetInt64(i); }
        catch (ArgumentOutOfRangeException) { return dflt; }
        catch (IndexOutOfRangeException) { return dflt; }
    }

    private static JalriVex.Core.Db.SqliteDataReader Query(JalriVex.Core.Db.SqliteConnection conn, string sql)
    {
        // The command is not disposed here; callers dispose the returned reader.
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteReader();
    }

    /// <summary>
    /// A box save in steps: <see cref="Begin"/> writes and reads back the state and
    /// chooses the blobs to carry, <see cref="WriteContainer"/> stages the complete
    /// container beside the target, and <see cref="Commit"/> swaps it into place.
    /// When the save returns, the file is either fully replaced or untouched.
    /// </summary>
    public sealed class PendingBoxSave : IDisposable
    {
        readonly string _path, _tmpDb, _tmpOut, _passphrase;
        readonly byte[] _state;
        readonly TelvonorBox.Manifest _info;
        readonly List<TelvonorBox.BlobSource> _blobs;
        readonly (byte[] Stamp, int Iterations)? _seal;
        TelvonorBox? _owned;
        bool _written;

        PendingBoxSave(string path, string tmpDb, string tmpOut, string passphrase,
            byte[] state, TelvonorBox.Manifest info, List<TelvonorBox.BlobSource> blobs,
            (byte[] Stamp, int Iterations)? seal, TelvonorBox? owned)
        {
            _path = path; _tmpDb = tmpDb; _tmpOut = tmpOut; _passphrase = passphrase;
            _state = state; _info = info; _blobs = blobs; _seal = seal; _owned = owned;
        }

        /// <param name="ownSource">
        /// true: the box already at <paramref name="path"/> is opened here and held by this
        /// save; false: the document's own box is the source of carried blobs (a normal Save).
        /// </param>
        internal static PendingBoxSave Begin(string path, ClientDocument doc, string passphrase, bool ownSource)
        {
            var dbPath = Path.Combine(Path.GetTempPath(), $"telvonor_{Guid.NewGuid():N}.db");
            TelvonorBox? fresh = null;
            try
            {
                WriteDb2(dbPath, doc, blobsOutOfLine: true);
                var state = File.ReadAllBytes(dbPath);
                // The existing file is opened only when it is a box. If it cannot be read (IO or
                // bad data), nothing is carried and every blob goes in from its bytes.
                if (ownSource && File.Exists(path) && TelvonorBox.Is(path))
                    try { fresh = TelvonorBox.Open(path, passphrase); } catch (Exception ex) when (ex is IOException or InvalidDataException) { }
                var old = ownSource ? fresh : doc.Box;
                // Unloaded attachments still sealed in the old box under this passphrase are
                // streamed across as they are; everything else goes in from its bytes.
                var blobs = doc.Attachments.Select(att =>
                {
                    var id = BlobIdOf(att);
                    // A blob is streamed across only if it was never loaded, the old box was
                    // sealed under this same passphrase, and the box holds that id. Anything else
                    // is written from att.Data.
                    if (!att.IsLoaded && old is not null && old.SealedUnder(passphrase) && old.HasBlob(id))
                        return new TelvonorBox.BlobSource(id, att.Size, null, () => old.OpenSealedBlob(id));
                    return TelvonorBox.FromBytes(id, att.Data);
                }).ToList();
                // Reuse the old box's seal when it was sealed under the same passphrase.
                var seal = old is null || !old.SealedUnder(passphrase) ? (((byte[] Stamp, int Iterations)?)null) : old.Seal();
                // A seal made with a different iteration count is not carried over; the box
                // is then resealed with the build's own setting.
                if (seal is { Iterations: var r } && r != 200000) seal = null;
                var info = new TelvonorBox.Manifest {
                    App = AppVersion, Company = doc.CompanyName, ModifiedAt = doc.ModifiedAt,
                    Engagements = doc.Engagements.Select(e => e.Label).ToList() };
                // The estimate is the state plus each blob with 64 bytes' margin, plus 4 MiB. A 2
                // MiB state with blobs of 10 MiB and 5 MiB needs 22,020,224 bytes, reported as 21
                // MB.
                EnsureRoom(path, state.Length + blobs.Sum(b => b.Size + 64L) + 4 * 1024 * 1024);
                var pending = new PendingBoxSave(path: path, tmpDb: dbPath, tmpOut: path + ".tmp",
                    passphrase: passphrase, state: state, info: info, blobs: blobs, seal: seal, owned: fresh);
                // Ownership passes to the pending save, so the catch below never disposes a handle
                // it now holds.
                fresh = null;
                return pending;
            }
            catch
            {
                // The source handle must not stay open, and the temp database
                // would otherwise be orphaned.
                fresh?.Dispose();
                try { File.Delete(dbPath); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Stage the complete container where Commit will publish it.
        /// </summary>
        public void WriteContainer()
        {
            // Only the staging file is written here; the target stays as it was until Commit.
            TelvonorBox.Write(_tmpOut, _state, _info, _blobs, _passphrase, _seal);
            _written = true;
        }

        /// <summary>
        /// Swap the staged container into place and point doc.Box at the saved file.
        /// A failure to reopen it afterwards is not reported as a failed save.
        /// </summary>
        public void Commit(ClientDocument doc)
        {
            if (!_written) throw new InvalidOperationException("Commit before WriteContainer.");
            // Let go of the handles first: Replace cannot take the source file
            // while this process holds it.
            _owned?.Dispose(); _owned = null;
            // The document's own source handle is released as well. doc.Box is set again only
            // after the swap.
            doc.CloseSource();
            if (!File.Exists(_path))
            {
                File.Move(_tmpOut, _path);
            }
            else
            {
                try { File.Replace(_tmpOut, _path, null); }
                catch (IOException) { File.Move(_tmpOut, _path, overwrite: true); }
                catch (UnauthorizedAccessException) { File.Move(_tmpOut, _path, overwrite: true); }
            }
            // Only IOException is absorbed; the file on disk is already the new one at this point.
            try { doc.Box = TelvonorBox.Open(_path, _passphrase); }
            catch (IOException) { /* save succeeded; a later save will detect its own read failure */ }
        }

        /// <summary>
        /// Safe after Commit: the staged file has been moved, so only the temp database is left to
        /// delete. Calling it twice is harmless.
        /// </summary>
        public void Dispose()
        {
            _owned?.Dispose(); _owned = null;
            try { File.Delete(_tmpDb); } catch { }
            try { if (File.Exists(_tmpOut)) File.Delete(_tmpOut); } catch { }
        }

        /// <summary>
        /// Refuse to start writing when the target drive visibly lacks the room; a drive
        /// that cannot be asked (network share, unknown root) is not checked.
        /// </summary>
        private static void EnsureRoom(string path, long needed)
        {
            long free;
            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                // A UNC root or an empty root is not checked and the save goes ahead.
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return;
                free = new DriveInfo(root).AvailableFreeSpace;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                return;
            }
            // Equal room is enough. Otherwise the save stops before anything is staged.
            if (free >= needed) return;
            throw new IOException(
                $"There is not enough room to save this file: it needs about {needed / (1024 * 1024):N0} MB " +
                $"and {free / (1024 * 1024):N0} MB is free. Nothing has been written, so the file on disk is " +
                "unchanged — free some space and save again.");
        }
    }
}
