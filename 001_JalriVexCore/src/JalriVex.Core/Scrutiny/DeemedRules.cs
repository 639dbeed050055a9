namespace JalriVex.Core.Scrutiny;

/// <summary>What the rules take a ledger to be, from its mapped head, its note line or its own name.</summary>
public static class DeemedRules
{
    /// <summary>The words that mark a fixed asset, on the note line or in the ledger's name.</summary>
    public static readonly string[] FixedAssetMarkers =
        { "Property, Plant", "Fixed Asset", "Tangible", "Intangible", "Land", "Buildings", "Plant and Equipment",
          "Plant and Machinery", "Furniture and Fixtures", "Vehicles", "Office Equipment", "Computers" };

    /// <summary>The head an asset still under construction sits under.</summary>
    public const string CapitalWorkInProgress = "Capital Work";

    /// <summary>A term loan: a ledger under long-term borrowings, or one its line or name calls a term loan.</summary>
    public static bool TermHead(ScrutinyContext c, string ledger)
        => c.HeadIs(ledger, "Long-term Borrowings", "Non-current Borrowings") || c.Tagged(ledger, "Term Loan");
}
