namespace QuavaRix.Update.Signing;

/// <summary>What <see cref="ReleaseVerifier.Check"/> found.</summary>
public enum SignatureCheck
{
    Valid,
    Missing,
    Malformed,
    NoTrustedKey,
    UnknownKey,
    Invalid,
}
