using System.Text.RegularExpressions;

namespace JalriVex.Core.Fjt;

/// <summary>
/// Indian identifiers, and what they can and cannot do.
///
/// A PAN has a shape, it is ten characters, five letters four digits and one letter, and the
/// fourth letter says what the holder *is*. A pattern that only counts characters matches
/// cheque numbers and bank accounts as readily as PANs.
///
/// Validating a PAN's shape is not the same as finding one the Income Tax Department issued, a
/// checksum cannot tell a PAN from any other ten letters, but a shape is what separates a PAN
/// from a cheque number that happens to have a dot in it.
/// </summary>
public static class PartyIds
{
    const string Base36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>Letters and digits, uppercase. GSTIN, PAN and TAN have no other characters, Tally and spreadsheets put in plenty.</summary>
    public static string Alnum(string? s) => new((s ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A PAN as the key for the dedup engines. The view shows the value as Tally printed it,
    /// "ABCPE1234F", "abcpe1234f" and "ABCPE 1234F " are one party, and one row in the table.
    /// </summary>
    public static string Pan(string? s) => Alnum(s);

    /// <summary>Digits, leading zeros struck. Fewer than six digits is no account number.</summary>
    public static string Account(string? s)
    {
        string d = new(Alnum(s).Where(char.IsDigit).ToArray());
        // The length test runs after the zeros are struck, so "0000012345" has only five
        // significant digits and yields "".
        d = d.TrimStart('0');
        return d.Length >= 6 ? d : "";
    }

    /// <summary>Letters and digits, uppercase.</summary>
    public static string Ifsc(string? s) => Alnum(s);

    /// <summary>The last ten digits, and nothing when there are fewer than ten.</summary>
    public static string Phone(string? s)
    {
        // Taking the last ten drops a country prefix. "+91 98765 43210" has twelve digits and
        // keeps "9876543210".
        string d = new(Alnum(s).Where(char.IsDigit).ToArray()); d = d.Length >= 10 ? d[^10..] : "";
        return d;
    }

    /// <summary>
    /// Not passed through Alnum, because '@' and '.' are part of the address.
    /// </summary>
    public static string Email(string? s) => (s ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// This only ever sees input that Pan has already uppercased and stripped, so case and spaces
    /// cannot fail it.
    /// </summary>
    static readonly Regex PanShape = new("^[A-Z]{5}[0-9]{4}[A-Z]$", RegexOptions.Compiled);

    /// <summary>Who a PAN's fourth letter says it belongs to. Income-tax.gov.in, the PAN format.</summary>
    public static readonly IReadOnlyDictionary<char, string> Holders = new Dictionary<char, string>
    {
        ['C'] = "Company", ['P'] = "Individual", ['H'] = "HUF", ['F'] = "Firm or LLP",
        ['A'] = "Association of persons", ['T'] = "Trust", ['B'] = "Body of individuals",
        ['L'] = "Local authority", ['J'] = "Artificial juridical person", ['G'] = "Government",
    };

    /// <summary>
    /// Whether this is the shape of a PAN, and the holder it names. The view marks a PAN ✓ only
    /// when it is a real shape; the PAN checksum is not public, so shape is the limit of what
    /// can be checked here.
    /// </summary>
    public static (bool Valid, string Meaning) CheckPan(string? s)
    {
        string p = Pan(s);
        if (p.Length == 0) return (false, "not on record");
        if (p.Length != 10) return (false, $"{p.Length} characters — a PAN is 10");
        if (!PanShape.IsMatch(p)) return (false, "wrong structure — a PAN is AAAAA9999A, five letters, four digits, one letter");
        // PanShape has already passed, so p[3] is an uppercase letter and only its holder meaning
        // is in question.
        if (!Holders.ContainsKey(p[3])) return (false, $"the fourth character '{p[3]}' is not a holder type " +
            $"(one of {string.Join("/", Holders.Keys.Order())})");
        return (true, Holders[p[3]]);
    }

    public static bool PanLooksReal(string? s) => CheckPan(s).Valid;

    /// <summary>
    /// The fifteenth character of a GSTIN, the Luhn mod-N over the first fourteen (CGST rules,
    /// Rule 10). Weights alternate 1, 2; the digit contributes floor sum plus remainder; the
    /// check character is base36 at (36 - s mod 36) mod 36.
    /// </summary>
    public static char? CheckDigit(string first14)
    {
        if (first14.Length != 14) return null;
        int sum = 0;
        for (int i = 0; i < 14; i++)
        {
            int v = Base36.IndexOf(first14[i]);
            if (v < 0) return null;
            // Odd positions (the 2nd, 4th and so on) carry weight 2. The largest product is 35 × 2
            // = 70, which folds to 70/36 + 70%36 = 1 + 34 = 35.
            int p = v * (i % 2 == 1 ? 2 : 1);
            sum += p / 36 + p % 36;
        }
        // The outer mod maps a sum divisible by 36 to '0' rather than to index 36, which is past
        // the end of Base36.
        return Base36[(36 - sum % 36) % 36];
    }

    /// <summary>
    /// Whether a GSTIN is a well-formed one: its length, state code, the PAN inside it, the
    /// fixed 'Z', its check character, and, when given, the PAN on record.
    /// </summary>
    public static (bool Valid, string Why) CheckGstin(string? s, string? againstPan = null)
    {
        string g = Alnum(s);
        if (g.Length == 0) return (false, "not on record");
        if (g.Length != 15) return (false, $"{g.Length} characters — a GSTIN is 15");
        if (!StateCodes.Contains(g[..2])) return (false, $"'{g[..2]}' is not a state code");
        // g[2..12] is characters 3 to 12, so a GSTIN passes only if its embedded PAN passes the
        // full PAN check.
        var pan = CheckPan(g[2..12]);
        if (!pan.Valid) return (false, $"characters 3 to 12 are not a PAN ({pan.Meaning})");
        if (g[13] != 'Z') return (false, $"the fourteenth character is '{g[13]}', and it is always 'Z'");
        // The CGST Rule 10 checksum over the first fourteen. This fires only on a wrong
        // check letter, not the ordinary valid case.
        if (CheckDigit(g[..14]) is char expectedCd && g[14] != expectedCd)
            return (false, $"the check character is '{g[14]}' and computes to '{expectedCd}'");
        // A GSTIN whose PAN is not the PAN on the same vendor's master has the books against
        // them. Said here, where the GSTIN is being checked. Says nothing when either number
        // is not on record.
        string pp = Pan(againstPan);
        // Only a ten-character PAN on record is compared, so a missing or shorter one raises no
        // mismatch.
        if (pp.Length == 10 && pp != g[2..12]) return (false, $"the PAN inside it ({g[2..12]}) is not the PAN on record ({pp})");
        // g[5] is the fourth character of the embedded PAN (2 + 3), which is the holder-type
        // letter.
        return (true, $"state {g[..2]}, PAN {g[2..12]}, {Holders.GetValueOrDefault(g[5], "")}".TrimEnd(',', ' '));
    }

    /// <summary>The PAN a GSTIN is built on, characters 3 to 12. Says nothing for a PAN that is not a PAN.</summary>
    public static string PanInside(string? gstin) { string g = Alnum(gstin); return g.Length == 15 && CheckPan(g[2..12]).Valid ? g[2..12] : ""; }

    /// <summary>The first two digits a GSTIN may start with: the states 01 to 38, and 97 and 99.</summary>
    public static readonly IReadOnlySet<string> StateCodes =
        Enumerable.Range(1, 38).Select(i => i.ToString("00")).Append("97").Append("99").ToHashSet();
}
