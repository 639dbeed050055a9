namespace JalriVex.Core;

/// <summary>Values built into the app that are not secret in the cryptographic sense.</summary>
public static class Secrets
{
    /// <summary>The app's built-in passphrase: what client files, backups and the licence file are sealed with at
    /// rest when no other passphrase is given. It is not a licence key and plays no part in the licence check, which
    /// rests on the signature and the embedded public key.</summary>
    public const string DefaultPassphrase = "Just Audit | built-in seal | 1";
}
