using System.Text.Json;
namespace JalriVex.Core.PeerReview;

/// <summary>
/// The AQMM maturity model, scored.  Read this before trying to understand the
/// numbers, because the AQMM's scoring is not a plain percentage.
///
/// <para>
/// <b>Not everything sums.</b> Most points come from Yes/No answers which add
/// up, but some come from a band graded by a table, some are capped, one kind
/// gives points only when the answer is <i>No</i>, and counts of negative
/// events take points away.
/// </para>
/// <para>
/// <b>Not everything is answered.</b> A count of how many competencies were
/// answered is carried with the result — see <see cref="AqmmScore.Answered"/>
/// and <see cref="AqmmScore.Answerable"/> — because a percentage over eleven
/// answered competencies is not the same claim as one over all of them.
/// </para>
/// </summary>
public static class Aqmm
{
    /// <summary>The number of years a year-graded competency covers.</summary>
    public const int PeriodYears = 3;

    // ---- Answer keys -------------------------------------------------------
    //
    // Three families of key, and keeping them straight is the difference
    // between a multi-part item scoring and not.

    /// <summary>One part of a multi-part item.</summary>
    public static string PartKey(AqmmItem item, string part) => item.Key + "." + part;

    /// <summary>An annex row, a competency's own presence or implementation.</summary>
    public static string RowKey(AqmmItem item, string row, bool implementation)
        => item.Key + "." + row + (implementation ? ".i" : ".p");

    /// <summary>A year-graded competency's one answer for a given year.</summary>
    public static string YearKey(AqmmItem item, int year) => item.Key + ".y" + year;

    private static string Get(IReadOnlyDictionary<string, string> a, string k)
        => a.TryGetValue(k, out var v) ? v : "";

    private static bool Yes(IReadOnlyDictionary<string, string> a, string k)
        => string.Equals(Get(a, k), "yes", StringComparison.OrdinalIgnoreCase);

    private static int Num(IReadOnlyDictionary<string, string> a, string k)
        => int.TryParse(Get(a, k), out var n) && n > 0 ? n : 0;

    // ---- Per-item scoring --------------------------------------------------

    /// <summary>
    /// Score one item from the firm's answers, returning its points (before
    /// the negative caps are applied) and whether it was answered at all.
    /// </summary>
    public static (int Points, bool Answered) Score(
        AqmmItem item, IReadOnlyDictionary<string, string> a, int years = PeriodYears)
    {
        // Year-graded bands first: they are their own question.
        if (item.PerYear && item.Kind == "band")
        {
            var pts = 0;
            var any = false;
            for (var y = 0; y < years; y++)
            {
                var v = Get(a, YearKey(item, y));
                if (v.Length == 0) continue;
                any = true;
                if (int.TryParse(v, out var b) && item.Bands != null && b >= 0 && b < item.Bands.Count)
                    pts += item.Bands[b].Points;
            }
            return (Math.Min(pts, item.Max), any);
        }

        switch (item.Kind)
        {
            case "yesno":
                return (Yes(a, item.Key) ? item.Yes : 0, Get(a, item.Key).Length > 0);

            case "negative_yesno":
                var v31 = Get(a, item.Key);
                return (string.Equals(v31, "no", StringComparison.OrdinalIgnoreCase) ? item.NoPoints : 0,
                        v31.Length > 0);

            case "negative_yes":
                var v6 = Get(a, item.Key);
                return (string.Equals(v6, "yes", StringComparison.OrdinalIgnoreCase) ? item.YesPoints : 0,
                        v6.Length > 0);

            case "band":
                if (!int.TryParse(Get(a, item.Key), out var b) || item.Bands == null
                    || b < 0 || b >= item.Bands.Count)
                    return (0, false);
                return (item.Bands[b].Points, true);

            case "parts":
                if (item.Parts == null) return (0, false);
                var p = item.Parts.Where(x => Yes(a, PartKey(item, x.Key)))
                                  .Sum(x => x.Points);
                var any = item.Parts.Any(x => Get(a, PartKey(item, x.Key)).Length > 0);
                return (p, any);

            case "negative":                // points per event, floored at the cap
                var n = Num(a, item.Key) * item.Per;
                return (Math.Max(item.Cap, n), Get(a, item.Key).Length > 0);

            case "per":                     // points per event, capped at the max
                var c = Num(a, item.Key) * item.Per;
                return (Math.Min(item.Max, c), Get(a, item.Key).Length > 0);

            case "annex":
                return Annex(item, a);
        }
        return (0, false);
    }

    private static (int, bool) Annex(AqmmItem item, IReadOnlyDictionary<string, string> a)
    {
        var pts = 0;
        var any = false;

        // A yes/no cell for each of presence and implementation.
        foreach (var r in item.Rows ?? [])
        {
            if (Yes(a, RowKey(item, r.Key, false)))  pts += r.Presence;
            if (Yes(a, RowKey(item, r.Key, true)))   pts += r.Implementation;
            any |= Get(a, RowKey(item, r.Key, false)).Length > 0
                || Get(a, RowKey(item, r.Key, true)).Length > 0;
        }

        // The other row: a count, graded per its own cap.
        if (item.Other is { } o)
        {
            var pr = Math.Min(o.PresenceCap, Num(a, RowKey(item, o.Key, false)));
            var im = Math.Min(o.ImplementationCap, Num(a, RowKey(item, o.Key, true)) * 2);
            pts += pr + im;
            any |= pr > 0 || im > 0;
        }

        // The review row.
        if (item.Review is { } rv)
        {
            if (Yes(a, item.Key + "." + rv.Key)) pts += rv.Points;
            any |= Get(a, item.Key + "." + rv.Key).Length > 0;
        }

        return (Math.Min(pts, item.Max), any);
    }

    // ---- Running the model -------------------------------------------------

    /// <summary>
    /// <para>
    /// Score the whole model.  <paramref name="answers"/> keys are the item's
    /// own key or the keys <see cref="PartKey"/>, <see cref="RowKey"/> and
    /// <see cref="YearKey"/> build.
    /// </para>
    /// <para>
    /// The denominator is the model's maximum score.  The result carries
    /// <see cref="AqmmScore.Answered"/> and <see cref="AqmmScore.Answerable"/>
    /// so the screen can say how many competencies were answered.
    /// </para>
    /// </summary>
    public static AqmmScore Run(AqmmModel model, IReadOnlyDictionary<string, string> answers,
        int years = PeriodYears)
    {
        // ---- per item ------------------------------------------------------
        var scored = new Dictionary<string, (int Points, bool Answered)>();
        var answered = 0;
        var answerable = 0;
        foreach (var item in model.Items)
        {
            var s = Score(item, answers, years);
            scored[item.Key] = s;
            answerable++;
            if (s.Answered) answered++;
        }

        // ---- per-group caps ------------------------------------------------
        //
        // The negative items of a group are summed first, so they cannot be
        // cancelled against each other, and the sum may go no lower than the
        // group's share of the model's positive points.  Where it does, the
        // floor is spread over the negative items in proportion, the last one
        // taking what rounding leaves.
        var positive = model.Sections
            .SelectMany(s => s.Groups)
            .SelectMany(g => g.Items)
            .Sum(i => Math.Max(0, scored[i.Key].Points));

        // The displayed points for each item: the raw engine output except that
        // a negative item under a capped group is shown at its own share of
        // the cap.
        var capAdjust = new Dictionary<string, int>();
        var cappedRaw = 0;
        var displayed = 0;
        foreach (var group in model.Sections.SelectMany(s => s.Groups))
        {
            var negatives = group.Items
                .Where(i => scored[i.Key].Points < 0).ToList();
            if (negatives.Count == 0) continue;
            var total = negatives.Sum(i => scored[i.Key].Points);
            cappedRaw += total;
            if (group.CapNegativePct <= 0) { displayed += total; continue; }

            var floor = -(int)Math.Round(positive * (group.CapNegativePct / 100.0),
                MidpointRounding.AwayFromZero);
            if (total >= floor) { displayed += total; continue; }

            var ratio = total == 0 ? 0.0 : (double)floor / total;
            var given = 0;
            for (var i = 0; i < negatives.Count; i++)
            {
                var share = i == negatives.Count - 1
                    ? floor - given
                    : (int)Math.Round(scored[negatives[i].Key].Points * ratio,
                        MidpointRounding.AwayFromZero);
                capAdjust[negatives[i].Key] = share;
                given += share;
            }
            displayed += floor;
        }

        // ---- final per-item scores, sections, groups -----------------------
        var sections = new List<AqmmSectionScore>();
        foreach (var section in model.Sections)
        {
            var groups = new List<AqmmGroupScore>();
            foreach (var group in section.Groups)
            {
                var items = group.Items.Select(i => new AqmmItemScore(i.Key, i.Label,
                    capAdjust.TryGetValue(i.Key, out var adjusted) ? adjusted : scored[i.Key].Points,
                    i.Max, scored[i.Key].Answered)).ToList();
                groups.Add(new AqmmGroupScore(group.Key, group.Name,
                    items.Sum(i => i.Points), group.Max, items));
            }
            var sp = groups.Sum(g => g.Points);
            sections.Add(new AqmmSectionScore(section.Key, section.Name, sp, section.Max,
                section.Max == 0 ? 0 : Math.Round(sp * 100.0 / section.Max, 1),
                groups));
        }

        var score = sections.Sum(s => s.Points);
        var max = model.MaxScore;
        var pct = max == 0 ? 0.0 : Math.Round(score * 100.0 / max, 1);

        var eligible = model.EligibilityPct <= 0
            || sections.All(s => s.Pct >= model.EligibilityPct);

        int? level = model.LevelBasis == "section"
            ? (sections.Count == 0 || sections.Any(s => LevelOf(model, s.Pct) is null)
                ? null : sections.Min(s => LevelOf(model, s.Pct)))
            : (eligible ? LevelOf(model, pct) : null);

        return new AqmmScore(model.Version, model.Name, score, max, pct, level, eligible,
            Verdict(model, score, max, pct, level, eligible, sections, answered, answerable),
            sections, answered, answerable, displayed, cappedRaw);
    }

    /// <summary>
    /// The level a percentage reaches under this version's banding, or
    /// <c>null</c> when it reaches none.
    /// </summary>
    public static int? LevelOf(AqmmModel model, double pct)
    {
        foreach (var l in model.Levels.OrderBy(l => l.From))
        {
            // Under to_inclusive the bands share their endpoints: "From" is
            // exclusive of the previous band for every band after the first.
            var aboveFrom = model.BandRule == "to_inclusive"
                ? pct > l.From || l.From == 0
                : pct >= l.From;
            var belowTo = model.BandRule == "to_inclusive"
                ? pct <= l.To : pct < l.To || l.To >= 100;
            if (aboveFrom && belowTo) return l.Level;
        }
        return null;
    }

    private static string Verdict(AqmmModel model, int pts, int max, double pct, int? level,
        bool eligible, List<AqmmSectionScore> sections, int answered, int answerable)
    {
        if (answered == 0)
            return $"Nothing has been answered yet. {model.Name} has {answerable} competencies "
                + $"worth {max} marks.";

        // Say plainly when the sum is of what has been put in, not of all of it.
        var scopeNote = answered < answerable
            ? $" {answered} of {answerable} competencies have been answered, so this is a partial "
              + "self-evaluation and not the firm's score." : "";

        if (!eligible)
        {
            var below = sections.Where(s => s.Pct < model.EligibilityPct)
                                .Select(s => $"{s.Name} ({s.Pct:0.#}%)");
            return $"{pts} of {max} marks — {pct:0.#}%. No level can be assigned: {model.Name} "
                + $"requires at least {model.EligibilityPct}% in every section, and the firm is "
                + $"below that in {string.Join(", ", below)}.{scopeNote}";
        }
        var lvl = level is null ? "no level" : $"Level {level}";
        var basis = model.LevelBasis == "section"
            ? " The level is the lowest level any one section reaches, which is how this version assigns it."
            : "";
        return $"{pts} of {max} marks — {pct:0.#}% — which is {lvl} under {model.Name}.{basis}{scopeNote}";
    }
}
