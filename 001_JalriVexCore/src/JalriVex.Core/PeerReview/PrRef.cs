using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalriVex.Core.PeerReview
{
    // Handbook index (peer_review_ref.json): the Mandate cover block, the
    // chart of accounts with the reporting framework that follows from it,
    // the engagement types, and the PU's own document-checklist prompts.

#if PRREF_OWN_MANDATE
    /// <summary>The statute itself (SS 95-97, 81E).</summary>
    public sealed record PrMandate(
        List<PrKeyLabel> Phases, List<PrKeyLabel> RosterSeats,
        int MajorityThreshold, string Deadline, string DraftHandling,
        string Note);

    /// <summary>One row of the chart of accounts.</summary>
    public sealed record PrChartLevel(
        string Code, string Name, int MinDepth, List<string> Examples,
        string Basis, string Guidance);

    public sealed record PrCategories(
        string Src,
        List<PrChartLevel> Levels,
        string CodeRules,
        List<string> BaseAccountWording,
        string Framework,
        bool FrameworkDecided,
        string Note);
#endif

    public sealed record PrTypes(
        string Src, List<PrKeyLabel> Items, string Note);

    public sealed record PrDocItem(string Key, string Label, string Auto = "");

    public sealed record PrDocGroup(
        string Key, string Name, List<PrDocItem> Items);

    public sealed record PrDocs(
        string Src, bool Verified, string Note, List<PrDocGroup> Groups)
    {
        public IEnumerable<PrDocItem> All => Groups.SelectMany(g => g.Items);
    }

    public sealed record PrRef(
        PrMandate Mandate, PrCategories AnnexureACategories,
        PrTypes EngagementTypes, PrDocs PuDocuments);

    /// <summary>
    /// The catalogues the review works from, embedded in the assembly and
    /// replaceable one at a time through <see cref="Install"/>. Which
    /// catalogue applies to which engagement is a question for the
    /// reviewer; <see cref="AqmmDefaultFor"/> only suggests one.
    /// </summary>
    public static class PrCatalog
    {
        static readonly JsonSerializerOptions Opts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };

        static PrForm? _form;
        static AqmmModel? _v1;
        static AqmmModel? _v2;
        static PrRef? _ref;

        static T Embedded<T>(string name)
        {
            var asm = Assembly.GetExecutingAssembly();
            var res = asm.GetManifestResourceNames()
                .Single(n => n.EndsWith("." + name,
                    StringComparison.Ordinal));
            using var s = asm.GetManifestResourceStream(res)!;
            return JsonSerializer.Deserialize<T>(s, Opts)!;
        }

        /// <summary>The common review form.</summary>
        public static PrForm Form => _form ??= Embedded<PrForm>(
            "peer_review_form1.json");
        /// <summary>AQMM, first version.</summary>
        public static AqmmModel AqmmV1 => _v1 ??= Embedded<AqmmModel>(
            "aqmm_v1.json");
        /// <summary>AQMM, second version.</summary>
        public static AqmmModel AqmmV2 => _v2 ??= Embedded<AqmmModel>(
            "aqmm_v2.json");
        /// <summary>Mandate, chart of accounts, types, PU documents.</summary>
        public static PrRef Ref => _ref ??= Embedded<PrRef>(
            "peer_review_ref.json");

        public static IEnumerable<AqmmModel> AqmmVersions =>
            new[] { AqmmV2, AqmmV1 };

        public static AqmmModel? AqmmFor(string version) =>
            AqmmVersions.FirstOrDefault(m => m.Version == version);

        /// <summary>
        /// The version that applied to a report submitted on the given
        /// date, read from the second version's own applies_from: V2 from
        /// that date on, V1 before it or when the date cannot be read. A
        /// best guess for the reviewer to confirm, not a determination.
        /// </summary>
        public static AqmmModel AqmmDefaultFor(DateTime submittedOn)
        {
            return DateTime.TryParse(AqmmV2.AppliesFrom, out var from)
                && submittedOn.Date >= from.Date ? AqmmV2 : AqmmV1;
        }

        public static readonly string[] Names =
            { "peer_review_form1", "aqmm_v2", "aqmm_v1", "peer_review_ref" };

        public static bool Install(string catalog, string json)
        {
            try
            {
                switch (catalog)
                {
                    case "peer_review_form1":
                        var f = JsonSerializer.Deserialize<PrForm>(json, Opts);
                        if (f is null || f.Sections.Count == 0) return false;
                        _form = f; return true;
                    case "aqmm_v1":
                        var v1 = JsonSerializer.Deserialize<AqmmModel>(json, Opts);
                        if (v1 is null || v1.Sections.Count == 0) return false;
                        _v1 = v1; return true;
                    case "aqmm_v2":
                        var v2 = JsonSerializer.Deserialize<AqmmModel>(json, Opts);
                        if (v2 is null || v2.Sections.Count == 0) return false;
                        _v2 = v2; return true;
                    case "peer_review_ref":
                        var r = JsonSerializer.Deserialize<PrRef>(json, Opts);
                        if (r is null || r.Mandate?.Phases is null || r.Mandate.Phases.Count == 0) return false;
                        _ref = r; return true;
                    default:
                        return false;
                }
            }
            catch (JsonException) { return false; }
        }

        /// <summary>For the Review screen: which documents this review
        /// works from, said outright and in one place.</summary>
        public static string VersionLine =>
            Form.Version + " · " + AqmmV2.Version + " / " + AqmmV1.Version +
            " · issued " + Form.Issued +
            (Form.Verified ? ""
                           : " · not yet checked against the Board's own PDF");
    }

    /// <summary>
    /// One line of the Review screen's single view: which part it belongs
    /// to, what was asked, what the documents show, and the reviewer's own
    /// call on it.
    /// </summary>
    public sealed record PrFinding(
        string Key,
        string Group,    // "Part A · status", "Sensitive areas", ...
        string Title,
        PrState State,
        string Verdict,  // reviewer's note / found text / provenance tag
        string Detail = "",
        string Tab = "");  // "A" | "B" | "C" | "" -- which data pane it's in
}
