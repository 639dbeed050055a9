using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalriVex.Core.IncomeTax
{
    /// <summary>Reads the Annual Information Statement downloaded from the income-tax portal as JSON, sealed or open.</summary>
    public static class AisFile
    {
        // A sealed download is a 32-character hex IV, a 32-character hex salt, then base64 of the ciphertext.
        // The AES key is PBKDF2-SHA256 over the PAN, the pepper and the date as ddMMyyyy.
        private const string Pepper = "GQ39%*g";
        private const int Iterations = 1000;

        /// <summary>The name given to the unlabelled amount column that follows the labelled ones in a details grid.</summary>
        public const string DerivedValue = "Derived value";

        /// <summary>The per-element reference a row of the AIS Details grid is traced back by — the <c>infoSrcId</c>, not the element's name.</summary>
        public const string SourceIdColumn = "Source ID";

        /// <summary>The source column on that grid.</summary>
        public const string SourceColumn = "Information source";

        /// <summary>The status column of a details grid; a row marked "Inactive" is not counted.</summary>
        public const string StatusColumn = "Status";

        /// <summary>The message reported when a PAN and date do not open a file.</summary>
        public const string WrongPassword = "That PAN and date did not open this file. The AIS password is the PAN followed by the date of birth — for a company, firm, LLP or trust, the date of incorporation or formation — exactly as the Income Tax Department holds it. A date one day out is the usual cause: take it from the PAN card, not from the client master.";

        /// <summary>True when the row's status column says "Inactive".</summary>
        public static bool IsInactive(AisGrid grid, object[] row)
        {
            int i = grid.Columns.FindIndex(c => c.Name.Equals(StatusColumn, StringComparison.OrdinalIgnoreCase));
            return i >= 0 && Show(row[i]).Trim().Equals("Inactive", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the text is a downloaded AIS sealed by the portal.</summary>
        public static bool IsLocked(string text)
        {
            var body = Unwrap(text);
            return body.Length > 96 && IsHex(body.AsSpan(0, 64));
        }

        /// <summary>Reads a downloaded AIS — an open file — or a sealed one once <paramref name="pan"/> and
        /// <paramref name="dateOfBirth"/> are given. The password is the PAN followed by the date of birth, and for a
        /// company, firm, LLP or trust it is the date of incorporation or formation;
        /// <see cref="NormalizeDate"/> accepts the forms that date is held in.</summary>
        public static AisDocument Read(string text, string pan = "", string dateOfBirth = "")
        {
            return Parse(IsLocked(text) ? Decrypt(text, pan, dateOfBirth) : Unwrap(text));
        }

        /// <inheritdoc cref="Read(string, string, string)"/>
        public static AisDocument ReadFile(string path, string pan = "", string dateOfBirth = "")
        {
            return Read(File.ReadAllText(path), pan, dateOfBirth);
        }

        /// <summary>Opens a downloaded AIS with the PAN and date the file is sealed with — the PAN followed by the date of birth.
        /// Nothing is sent anywhere.</summary>
        /// <exception cref="AisException">A clean front-line message, <see cref="AisException.UserCaused"/> where the fix is in the client master.</exception>
        public static string Decrypt(string text, string pan, string dateOfBirth)
        {
            var body = Unwrap(text);
            if (!IsLocked(body)) throw new AisException("This is not an encrypted AIS download — it does not start with the 64-character key header the portal writes.");
            var p = pan.Trim();
            if (!Regex.IsMatch(p, "^[A-Za-z]{5}[0-9]{4}[A-Za-z]$")) throw new AisException("Give the PAN — five letters, four digits and a letter.", userCaused: true);
            var dob = NormalizeDate(dateOfBirth) ?? throw new AisException("Give the date of birth (or of incorporation) — 15/01/1963, 15-01-1963, 15011963 or 15 Jan 1963.", userCaused: true);
            var iv = Convert.FromHexString(body.AsSpan(0, 32));
            var salt = Convert.FromHexString(body.AsSpan(32, 32));
            byte[] cipher;
            try { cipher = Convert.FromBase64String(body[64..]); }
            catch (FormatException) { throw new AisException("The file is cut short or damaged — the encrypted part is not whole. Download the AIS JSON from the portal again."); }
            if (cipher.Length == 0 || cipher.Length % 16 != 0) throw new AisException("The file is cut short or damaged — the encrypted part is not whole. Download the AIS JSON from the portal again.");

            // The PAN is tried in lower and upper case, each with and without the pepper. The true key decrypts every
            // byte, including the final padding block, so the padding test is what says so; JSON and UTF-8 only guard
            // against an accident.
            var lower = p.ToLowerInvariant();
            var upper = p.ToUpperInvariant();
            string[] clientIds =
            {
                lower + Pepper + dob, lower + dob, upper + dob, upper + Pepper + dob,
            };
            var utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
            foreach (var clientId in clientIds)
            {
                using var aes = Aes.Create();
                aes.Key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(clientId), salt, Iterations, HashAlgorithmName.SHA256, 32);
                if (!PaddingFits(aes, cipher, iv)) continue;
                byte[] raw;
                try { raw = aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7); }
                catch (CryptographicException) { continue; }

                string json;
                try { json = utf8.GetString(raw).TrimStart('\uFEFF'); }
                catch (DecoderFallbackException) { continue; }
                if (json.TrimStart().StartsWith('{')) return json;
            }

            throw new AisException(WrongPassword, userCaused: true);
        }

        private static bool PaddingFits(Aes aes, byte[] cipher, byte[] iv)
        {
            // In CBC the final block decrypts with only the block before it — the previous ciphertext block, or the IV
            // when there is only one.
            Span<byte> previous = cipher.Length >= 32 ? cipher.AsSpan(cipher.Length - 32, 16) : iv;
            var tail = aes.DecryptCbc(cipher.AsSpan(cipher.Length - 16), previous, PaddingMode.None);
            int n = tail[^1];
            if (n is < 1 or > 16) return false;
            for (int i = 16 - n; i < 16; i++) if (tail[i] != n) return false;
            return true;
        }

        // Surrounding whitespace and a byte-order mark mean nothing. If the text is itself a JSON string literal —
        // quoted and escaped — unwrap the literal, whether or not the document is also sealed by the portal.
        private static string Unwrap(string text)
        {
            var body = text.Trim().TrimStart('\uFEFF');
            if (body.Length > 1 && body[0] == '"' && body[^1] == '"')
            {
                try { body = JsonSerializer.Deserialize<string>(body)?.Trim() ?? body; }
                catch (JsonException) { /* not a literal after all */ }
            }
            return body;
        }

        private static bool IsHex(ReadOnlySpan<char> s)
        {
            foreach (var c in s)
                if (!char.IsAsciiHexDigit(c)) return false;
            return true;
        }

        private static readonly string[] DateForms =
        {
            "ddMMyyyy", "d/M/yyyy", "d-M-yyyy", "d.M.yyyy", "d M yyyy",
            "d MMM yyyy", "d-MMM-yyyy", "d MMMM yyyy", "d-MMMM-yyyy", "dMMMyyyy",
            "yyyy-MM-dd", "d/MMM/yyyy",
        };

        /// <summary>A date of birth or of incorporation, as <c>ddMMyyyy</c>, or null where it is not in one of the
        /// accepted forms or its year is outside 1800–2200.</summary>
        public static string? NormalizeDate(string? text)
        {
            var t = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
            if (t.Length == 0) return null;
            if (!DateTime.TryParseExact(t, DateForms, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var d)) return null;
            return d.Year is >= 1800 and <= 2200 ? d.ToString("ddMMyyyy", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>The PAN a downloaded file is named for — <c>ABCDE1234F_19102025112154</c> belongs to ABCDE1234F — or "" where the name carries none.</summary>
        public static string PanFromFileName(string fileName)
        {
            var m = Regex.Match(Path.GetFileName(fileName), @"^([A-Za-z]{5}[0-9]{4}[A-Za-z])(?![A-Za-z0-9])");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>The assessment year a financial year is assessed in — <c>2024-25</c> for <c>2023-24</c> —
        /// or "" for anything that does not start with a year.</summary>
        public static string AssessmentYearOf(string? financialYear)
        {
            var m = Regex.Match(financialYear ?? "", @"^\s*(\d{4})");
            if (!m.Success) return "";
            var start = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) + 1;
            return $"{start}-{(start + 1) % 100:00}";
        }

        public static AisDocument Parse(string json)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 128 }); }
            catch (JsonException) { throw new AisException("This file is not JSON. The AIS reader takes the JSON the portal gives under AIS → Download → JSON, not the PDF or the CSV."); }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("partB", out var partB) || partB.ValueKind != JsonValueKind.Object)
                    throw new AisException("This JSON is not an Annual Information Statement — it has no Part B. The reader opens the AIS for now; other income-tax JSON will follow.");

                var notRead = new List<string>();
                foreach (var p in root.EnumerateObject())
                    if (!TopLevel.Contains(p.Name) && !IsBlank(p.Value)) notRead.Add(p.Name);

                var partA = Pairs(Prop(root, "partA"));
                var about = Pairs(Prop(root, "header"));
                string Find(string[] labels) => partA.Concat(about).FirstOrDefault(kv => labels.Any(id => kv.Key.Contains(id, StringComparison.OrdinalIgnoreCase))).Value ?? "";
                about.AddRange(Pairs(Prop(root, "footer")));
                if (Prop(root, "metadata") is { ValueKind: JsonValueKind.Object } meta)
                    foreach (var p in meta.EnumerateObject())
                        if (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array) { if (!IsBlank(p.Value)) notRead.Add($"metadata › {p.Name}"); }
                        else if (Scalar(p.Value) is { Length: > 0 } v) about.Add(new KeyValuePair<string, string>(Humanize(p.Name), v));

                var sections = new List<AisSection>();
                foreach (var p in partB.EnumerateObject())
                    if (p.Name == "sections" && p.Value.ValueKind == JsonValueKind.Array)
                        foreach (var s in p.Value.EnumerateArray()) sections.Add(Section(s, "", notRead));
                    else if (p.Name is not ("title" or "lastFeedbackMap" or "sections") && !IsBlank(p.Value)) notRead.Add($"partB › {p.Name}");

                var categories = Categorise(sections);
                var feedback = FeedbackGrid(Prop(partB, "lastFeedbackMap"), categories, notRead, "feedback");
                var rejected = FeedbackGrid(Prop(root, "rejectedFeedbacks"), categories, notRead, "rejected feedback");
                return new AisDocument
                {
                    Title = Prop(root, "header") is { } h && Scalar(Prop(h, "title")) is { Length: > 0 } t ? t : "Annual Information Statement (AIS)",
                    PartA = partA,
                    About = about,
                    Pan = Find(["Permanent Account Number", "PAN"]),
                    Name = Find(["Name of Assessee", "Name"]),
                    FinancialYear = Find(["Financial Year"]),
                    Sections = sections,
                    Categories = categories,
                    Feedback = feedback,
                    RejectedFeedback = rejected,
                    NotRead = notRead,
                };
            }
        }

        private static AisSection Section(JsonElement s, string parentPart, List<string> notRead)
        {
            var title = Scalar(Prop(s, "title")) ?? "";
            var m = Regex.Match(title, @"Part\s*([A-Z]\d+[A-Z]?)", RegexOptions.IgnoreCase);
            var part = m.Success ? m.Groups[1].Value.ToUpperInvariant() : parentPart.Length > 0 ? parentPart : Scalar(Prop(s, "sectionKey")) ?? "";
            var sec = new AisSection
            {
                Key = Scalar(Prop(s, "sectionKey")) ?? "",
                Title = title,
                Heading = Scalar(Prop(s, "heading")) ?? "",
                Part = part,
            };
            var label = sec.Heading.Length > 0 ? sec.Heading : title;
            if (Prop(s, "elements") is { ValueKind: JsonValueKind.Array } els)
                foreach (var e in els.EnumerateArray())
                {
                    var el = Element(e);
                    if (el is not null) sec.Elements.Add(el);
                    else if (!IsBlank(e)) notRead.Add($"{part} {label} › {Scalar(Prop(e, "title")) ?? "an element"}");
                }
            if (Prop(s, "subSections") is { ValueKind: JsonValueKind.Array } subs)
                foreach (var sub in subs.EnumerateArray()) sec.Subsections.Add(Section(sub, part, notRead));
            return sec;
        }

        private static AisElement? Element(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            var title = Scalar(Prop(e, "title")) ?? "";
            // an element carries its summary under "l2" and its details under "l1"
            if (Prop(e, "l1") is { ValueKind: JsonValueKind.Object } || Prop(e, "l2") is { ValueKind: JsonValueKind.Object })
            {
                var summary = Grid(Prop(e, "l2"), false);
                var detail = Grid(Prop(e, "l1"), true);
                (string Source, string Id) SplitSource(string s)
                {
                    var m = Regex.Match(s, @"^(.*?)\s*\(([^()]*)\)\s*$");
                    return m.Success ? (m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()) : (s.Trim(), "");
                }
                var (source, sourceId) = SplitSource(Text(summary, "Information Source"));
                var elementId = Scalar(Prop(e, "infoSrcId")) ?? "";
                var code = Text(summary, "Information Code");
                if (code.Length == 0 && Prop(e, "l1") is { } l1) code = FirstInfoCode(l1);
                var count = Sum(summary, "Count") ?? detail?.Rows.Count;
                var amount = Sum(summary, "Amount");
                if (amount is null && detail is { } dg)
                {
                    var c = dg.Columns.FindIndex(c => c.Summed);
                    if (c >= 0) amount = dg.Rows.Where(r => !IsInactive(dg, r)).Sum(r => r[c] as double? ?? 0);
                }
                return new AisElement
                {
                    Title = title.Length > 0 ? title : Text(summary, "Information Category"),
                    Code = code,
                    Description = Text(summary, "Information Description"),
                    Source = source,
                    SourceId = elementId.Length > 0 ? elementId : sourceId,
                    CategoryCode = Text(summary, "Information Category Code"),
                    QualifiesFor = Text(summary, "Qualifies For"),
                    Summary = summary,
                    Detail = detail,
                    Count = count,
                    Amount = amount,
                    Derived = Sum(summary, "Derived Amount"),
                };
            }
            if (Prop(e, "columnLabel") is { ValueKind: JsonValueKind.Array })
                return new AisElement { Title = title, Detail = Grid(e, false), IsTable = true };
            return null;
        }

        // an element's own code, where a column label of its details table carries one
        private static string FirstInfoCode(JsonElement table)
        {
            if (Prop(table, "columnLabel") is not { ValueKind: JsonValueKind.Array } labels) return "";
            foreach (var l in labels.EnumerateArray())
                if (l.ValueKind == JsonValueKind.Object && Scalar(Prop(l, "infoCode")) is { Length: > 0 } v) return v;
            return "";
        }

        /// <summary>An <c>l1</c> or <c>l2</c> table — its column labels and types, then its rows of data — as a typed grid.</summary>
        private static AisGrid? Grid(JsonElement? table, bool detail)
        {
            if (table is not { ValueKind: JsonValueKind.Object } t) return null;
            var labels = t.TryGetProperty("columnLabel", out var l) && l.ValueKind == JsonValueKind.Array ? l.EnumerateArray().ToList() : [];
            var kinds = t.TryGetProperty("columnDataType", out var k) && k.ValueKind == JsonValueKind.Array ? k.EnumerateArray().Select(x => Scalar(x) ?? "").ToList() : [];
            var rows = new List<string?[]>();
            if (t.TryGetProperty("columnData", out var d) && d.ValueKind == JsonValueKind.Array)
            {
                var data = d.EnumerateArray().ToList();
                if (data.Count > 0 && data.All(x => x.ValueKind == JsonValueKind.Array))
                    rows.AddRange(data.Select(r => r.EnumerateArray().Select(Cell).ToArray()));
                else if (data.Count > 0)
                    rows.Add(data.Select(Cell).ToArray());
            }
            var n = Math.Max(labels.Count, rows.Count == 0 ? 0 : rows.Max(r => r.Length));
            var cols = new List<AisColumn>();
            for (int i = 0; i < n; i++)
            {
                if (i < labels.Count)
                {
                    var lab = labels[i];
                    var name = lab.ValueKind == JsonValueKind.Object ? Scalar(Prop(lab, "name")) ?? "" : Scalar(lab) ?? "";
                    var type = lab.ValueKind == JsonValueKind.Object ? Scalar(Prop(lab, "type")) : null;
                    var summed = lab.ValueKind == JsonValueKind.Object && string.Equals(Scalar(Prop(lab, "sumRequired")), "Y", StringComparison.OrdinalIgnoreCase);
                    cols.Add(new AisColumn(name.Length > 0 ? name : $"F{i + 1}", KindOf(type ?? (i < kinds.Count ? kinds[i] : "")), summed));
                }
                else
                {
                    var kind = KindOf(i < kinds.Count ? kinds[i] : "");
                    var column = detail
                        ? i == labels.Count && kind == AisKind.Amount ? DerivedValue : i == labels.Count + 1 ? SourceIdColumn : $"F{i + 1}"
                        : $"F{i + 1}";
                    cols.Add(new AisColumn(column, kind, Unlabelled: true));
                }
            }
            // a date column whose values are all a month and a year is that month with the day withheld —
            // kept a month, so it is not mistaken for a day
            for (int i = 0; i < cols.Count; i++)
                if (cols[i].Kind == AisKind.Date && rows.Any(r => i < r.Length && r[i] is { Length: > 0 }) && rows.All(r => i >= r.Length || Regex.IsMatch(r[i] ?? "", @"^[A-Za-z]{3}-?\d{4}$")))
                    cols[i] = cols[i] with { Kind = AisKind.Month };
            var grid = new AisGrid { Columns = cols };
            foreach (var r in rows)
            {
                var row = new object?[n];
                for (int i = 0; i < n; i++) row[i] = Typed(i < r.Length ? r[i] : null, cols[i].Kind);
                grid.Rows.Add(row);
            }
            return grid;
        }

        private static AisKind KindOf(string type) => (type ?? "").ToLowerInvariant() switch
        {
            "decimal" or "amount" or "double" => AisKind.Amount,
            "numeric" or "integer" or "number" or "int" or "long" => AisKind.Number,
            "date" => AisKind.Date,
            _ => AisKind.Text,
        };

        private static object? Typed(string? s, AisKind kind)
        {
            if (s is null || s.Trim().Length == 0) return null;
            var t = s.Trim();
            switch (kind)
            {
                case AisKind.Amount or AisKind.Number:
                    var neg = t.StartsWith('(') && t.EndsWith(')');
                    return double.TryParse(t.Trim('(', ')').Replace(",", "").Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (neg ? -v : v) : s;
                case AisKind.Date:
                    return ParseDate(t) is { } dt ? dt : s;
                case AisKind.Month:
                    return ParseMonth(t) is { } mt ? mt : s;
                default:
                    return s;
            }
        }

        private static readonly string[] DayForms = { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd-MMM-yyyy", "d-MMM-yyyy", "yyyy-MM-dd", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy, HH:mm:ss", "yyyy-MM-ddTHH:mm:ss" };

        private static DateTime? ParseDate(string s) => DateTime.TryParseExact(s, DayForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        private static DateTime? ParseMonth(string s) => DateTime.TryParseExact(s, new[] { "MMM-yyyy", "MMM yyyy", "MMMM-yyyy", "MM-yyyy", "MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

        private static string Text(AisGrid? g, string column)
        {
            if (g is null) return "";
            int i = g.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? "" : g.Rows.Select(r => Show(r[i])).FirstOrDefault(v => v.Length > 0) ?? "";
        }

        private static double? Sum(AisGrid? g, string column)
        {
            if (g is null) return null;
            int i = g.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return null;
            var vals = g.Rows.Select(r => r[i]).OfType<double>().ToList();
            return vals.Count == 0 ? null : vals.Sum();
        }

        public static string Show(object? v) => v switch
        {
            null => "",
            DateTime dt => dt.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            double d => d.ToString("0.##", CultureInfo.InvariantCulture),
            _ => v.ToString() ?? "",
        };

        /// <summary>
        /// The sections as categories: a table element is a category of its own, and the elements of one part that share
        /// code, title and labelled columns are one category, their details merged into one register.
        /// </summary>
        private static List<AisCategory> Categorise(List<AisSection> sections)
        {
            var slots = new List<object>();
            var groups = new Dictionary<string, (AisSection Top, string Title, List<AisElement> Els)>();
            foreach (var s in sections) Collect(s, s, "", slots, groups);

            var categories = new List<AisCategory>();
            foreach (var slot in slots)
            {
                if (slot is AisCategory table) { categories.Add(table); continue; }
                var (top, title, els) = groups[(string)slot];
                var first = els[0];
                var amounts = els.Select(e => e.Amount).OfType<double>().ToList();
                var derived = els.Select(e => e.Derived).OfType<double>().ToList();
                var grid = Merge(els);
                // inactive Details rows stay in the register but are not counted
                int rejected = grid.Rows.Count(r => IsInactive(grid, r));
                categories.Add(new AisCategory
                {
                    Part = top.Part,
                    PartHeading = top.Heading,
                    Title = title,
                    Code = first.Code,
                    Description = els.Select(e => e.Description).FirstOrDefault(d => d.Length > 0) ?? "",
                    Elements = els,
                    Grid = grid,
                    Count = els.All(e => e.Count is not null) ? els.Sum(e => e.Count!.Value) : grid.Rows.Count - rejected,
                    Inactive = rejected,
                    Amount = amounts.Count == 0 ? null : amounts.Sum(),
                    Derived = derived.Count == 0 ? null : derived.Sum(),
                });
            }
            return categories;
        }

        /// <summary>
        /// The elements of one category as one register: each row's <c>Information source</c> and <c>Source ID</c>,
        /// then the element columns by position. An element with no details table contributes no rows.
        /// </summary>
        private static AisGrid Merge(List<AisElement> els)
        {
            // columns are taken by position, each from the first element whose details grid is that wide
            var width = els.Max(e => e.Detail?.Columns.Count ?? 0);
            var cols = new List<AisColumn>();
            for (int i = 0; i < width; i++)
                cols.Add(els.Select(e => e.Detail).FirstOrDefault(d => d is not null && i < d.Columns.Count)!.Columns[i]);
            // an unlabelled column is kept only where some row holds a value in it other than the element's own source id
            var keep = new List<int>();
            for (int i = 0; i < width; i++)
            {
                var c = cols[i];
                if (!c.Unlabelled) keep.Add(i);
                else if (els.Any(e => e.Detail is { } d && d.Rows.Any(r => i < r.Length && r[i] is not null && !(c.Name == SourceIdColumn && Show(r[i]) == e.SourceId)))) keep.Add(i);
            }
            var grid = new AisGrid { Columns = new[] { new AisColumn(SourceColumn, AisKind.Text, false), new AisColumn(SourceIdColumn, AisKind.Text, false) }
                .Concat(keep.Select(q => cols[q].Name == SourceIdColumn ? cols[q] with { Name = $"F{q + 1}" } : cols[q])).ToList() };
            foreach (var e in els)
            {
                if (e.Detail is not { } d) continue;
                foreach (var r in d.Rows)
                {
                    var row = new object?[2 + keep.Count];
                    row[0] = string.IsNullOrEmpty(e.Source) ? null : e.Source;
                    row[1] = string.IsNullOrEmpty(e.SourceId) ? null : e.SourceId;
                    for (int k = 0; k < keep.Count; k++) row[2 + k] = keep[k] < r.Length ? r[keep[k]] : null;
                    grid.Rows.Add(row);
                }
            }
            return grid;
        }

        private static double? TableAmount(AisGrid g)
        {
            int i = g.Columns.FindIndex(c => c.Kind == AisKind.Amount && c.Name.StartsWith("Total", StringComparison.OrdinalIgnoreCase));
            if (i < 0 && g.Columns.Count(c => c.Kind == AisKind.Amount) == 1) i = g.Columns.FindIndex(c => c.Kind == AisKind.Amount);
            return i < 0 ? null : g.Rows.Sum(r => r[i] as double? ?? 0);
        }

        /// <summary>
        /// The <c>lastFeedbackMap</c> (feedback given against the AIS) and the <c>rejectedFeedbacks</c>, as a grid.
        /// Entries are keyed by their TSN, or carry it as <c>tsnId</c> or <c>tsn</c>; the category each one belongs to
        /// is recovered by that id from the Details rows, which carry it as well.
        /// </summary>
        private static AisGrid? FeedbackGrid(JsonElement? node, List<AisCategory> categories, List<string> notRead, string what)
        {
            // The same JSON can carry an empty list where there is no feedback and the entries where there are some.
            if (node is not { } nv || IsBlank(nv)) return null;
            var entries = new List<(string Tsn, JsonElement E)>();
            if (nv.ValueKind == JsonValueKind.Object)
                foreach (var p in nv.EnumerateObject()) entries.Add((p.Name, p.Value));
            else if (nv.ValueKind == JsonValueKind.Array)
            {
                foreach (var p in nv.EnumerateArray()) entries.Add((Scalar(Prop(p, "tsnId")) ?? Scalar(Prop(p, "tsn")) ?? "", p));
            }
            if (entries.Count == 0 || entries.Any(e => e.E.ValueKind != JsonValueKind.Object)) { notRead.Add(what); return null; }

            var of = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var c in categories.Where(c => !c.IsTable))
            {
                int i = c.Grid.Columns.FindIndex(col => col.Name == "TSN");
                if (i is < 0) continue;
                foreach (var r in c.Grid.Rows)
                    if (Show(r[i]) is { Length: > 0 } tsn) of.TryAdd(tsn, $"{c.Part} {c.Title}" + (c.Code.Length > 0 ? $" ({c.Code})" : ""));
            }

            var keys = new List<string>();
            foreach (var (_, e) in entries)
                foreach (var p in e.EnumerateObject())
                    if (!keys.Contains(p.Name) && entries.Any(e => Prop(e.E, p.Name) is { } v && !IsBlank(v))) keys.Add(p.Name);

            var grid = new AisGrid { Columns = new[] { new AisColumn("TSN", AisKind.Text, false), new AisColumn("Information category", AisKind.Text, false) }
                .Concat(keys.Select(k => new AisColumn(FeedbackNames.GetValueOrDefault(k) ?? Humanize(k), AisKind.Text, false))).ToList() };
            foreach (var (tsn, e) in entries)
            {
                var row = new object?[2 + keys.Count];
                row[0] = tsn.Length > 0 ? tsn : null;
                row[1] = of.GetValueOrDefault(tsn);
                for (int i = 0; i < keys.Count; i++)
                {
                    var v = Prop(e, keys[i]);
                    row[2 + i] = v is { } x && !IsBlank(x) ? x.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? x.GetRawText() : Scalar(x) : null;
                }
                grid.Rows.Add(row);
            }
            return grid;
        }

        private static JsonElement? Prop(JsonElement? e, string name) => e is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty(name, out var v) ? v : null;

        private static string? Scalar(JsonElement? e) => e?.ValueKind switch
        {
            JsonValueKind.String => e.Value.GetString(),
            JsonValueKind.Number => e.Value.GetRawText(),
            JsonValueKind.True => "Yes",
            JsonValueKind.False => "No",
            _ => null,
        };

        /// <summary>A single column cell: text or a number stay as they came, a nested table is printed as JSON, a blank as null.</summary>
        private static string? Cell(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object or JsonValueKind.Array => IsBlank(e) ? null : e.GetRawText(),
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            _ => Scalar(e),
        };

        private static bool IsBlank(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(e.GetString()),
            JsonValueKind.Array => !e.EnumerateArray().Any(x => !IsBlank(x)),
            JsonValueKind.Object => !e.EnumerateObject().Any(p => !IsBlank(p.Value)),
            JsonValueKind.Null or JsonValueKind.Undefined => true,
            _ => false,
        };

        private static List<KeyValuePair<string, string>> Pairs(JsonElement? table)
        {
            var rows = new List<KeyValuePair<string, string>>();
            var g = Grid(table, false);
            if (g is null || g.Rows.Count == 0) return rows;
            // the pair is column: value — header and footer tables are rows of columns
            for (int i = 0; i < g.Columns.Count; i++)
                rows.Add(new KeyValuePair<string, string>(g.Columns[i].Name, string.Join(" / ", g.Rows.Select(r => Show(r[i])).Where(v => v.Length > 0))));
            return rows;
        }

        // a camel-cased metadata key as a heading, with the few the portal uses spelled out
        private static string Humanize(string key) => key switch
        {
            "loggedInPan" => "Logged-in PAN",
            "jsonVersion" => "JSON version",
            "downloadDate" => "Downloaded on",
            "utilityVersion" => "AIS utility version",
            _ => Regex.Replace(key, "(?<=[a-z0-9])([A-Z])", " $1") is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant() : key,
        };

        // the top-level keys the reader handles itself; any other is reported as not read
        private static readonly HashSet<string> TopLevel = new(StringComparer.Ordinal) { "metadata", "header", "partA", "partB", "rejectedFeedbacks", "footer", "fileSize" };
        private static readonly Dictionary<string, string> FeedbackNames = new(StringComparer.Ordinal)
        {
            ["key"] = "Feedback", ["feedbackId"] = "Feedback ID", ["feedbackDate"] = "Feedback date", ["feedbackTime"] = "Feedback time",
            ["submittedByPanName"] = "Submitted by", ["submittedByPan"] = "Submitted by PAN", ["referenceId"] = "Reference ID",
            ["respOptionId"] = "Response option", ["ipAddress"] = "IP address", ["tag"] = "Tag",
        };

        private static void Collect(AisSection top, AisSection s, string subTitle, List<object> slots, Dictionary<string, (AisSection, string, List<AisElement>)> groups)
        {
            foreach (var e in s.Elements)
            {
                if (e.IsTable)
                {
                    var g = e.Detail ?? new AisGrid();
                    slots.Add(new AisCategory
                    {
                        Part = top.Part,
                        PartHeading = top.Heading,
                        Title = e.Title.Length > 0 ? e.Title : subTitle.Length > 0 ? subTitle : top.Heading,
                        Elements = { e },
                        Grid = g,
                        IsTable = true,
                        Amount = TableAmount(g),
                        Count = g.Rows.Count,
                    });
                    continue;
                }
                // elements of one part that share code, title and labelled columns are one category, merged in Merge
                var scheme = e.Detail is null ? "" : string.Join("\u0001", e.Detail.Columns.Where(c => !c.Unlabelled).Select(c => c.Name));
                var key = $"{top.Part}|{e.Code}|{e.Title}|{scheme}";
                if (!groups.TryGetValue(key, out var group))
                {
                    groups[key] = group = (top, e.Title, new List<AisElement>());
                    slots.Add(key);
                }
                group.Item3.Add(e);
            }
            foreach (var sub in s.Subsections) Collect(top, sub, sub.Title, slots, groups);
        }
    }
}
