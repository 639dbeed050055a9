namespace JalriVex.Core.Fjt;

/// <summary>What a master is OF. A vendor master and an employee master are the same columns and the same questions.</summary>
public static class MasterKind
{
    public const string Vendor = "vendor", Customer = "customer", Employee = "employee";

    /// <summary>What the kind is called on the screen. An employee master does not have vendors or customers.</summary>
    public static string Noun(string kind) => kind switch { Vendor => Vendor, Customer => Customer, Employee => Employee, _ => "party" };

    /// <summary>
    /// A kind outside All gets the generic title instead of throwing, matching Noun's fallback to
    /// "party".
    /// </summary>
    public static string Title(string kind) => kind switch { Vendor => "Vendor master", Customer => "Customer master", Employee => "Employee master", _ => "Master" };

    public static readonly string[] All = { Vendor, Customer, Employee };
}
