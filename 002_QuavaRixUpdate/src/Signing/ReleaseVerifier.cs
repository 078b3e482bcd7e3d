namespace QuavaRix.Update.Signing;

/// <summary>Checks a signed release against the keys this build trusts.</summary>
public static class ReleaseVerifier
{
    /// <summary>Check a release; "unsigned", "unknown key" and "invalid" are different answers.</summary>
    public static SignatureCheck Check(SignedRelease? release, ReleaseKeys keys, string product = "quavarix")
    {
        // A whitespace-only signature counts as unsigned, not as a broken signature.
        if (release is null || string.IsNullOrWhiteSpace(release.Signature))
        {
            return SignatureCheck.Missing;
        }
        // Shape is checked before any key lookup, so a malformed statement is reported as
        // malformed even when its key is unknown.
        if (release.Format != "quavarix-release/1" || release.Statement.Problem(product) is not null)
        {
            return SignatureCheck.Malformed;
        }
        if (keys.IsEmpty)
        {
            // A signed release is still nothing to this build while it trusts no key
            // yet - it must never surface as "tampered", which alarms the admin.
            return SignatureCheck.NoTrustedKey;
        }
        // Key lookup goes by the id the file names; the signature is only tried against that one
        // key.
        var key = keys.Find(release.KeyId);
        if (key is null)
        {
            return SignatureCheck.UnknownKey;
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(release.Signature);
        }
        catch (FormatException)
        {
            return SignatureCheck.Invalid;
        }
        // The signature covers bytes rebuilt from the parsed fields, not the file text, so JSON
        // whitespace or field order does not affect the check.
        return Ed25519.Verify(key.PublicKey, release.Statement.ToSignedBytes(), signature)
            ? SignatureCheck.Valid
            : SignatureCheck.Invalid;
    }

    /// <summary>Text for the operator when deploy refuses a release.</summary>
    public static string Describe(SignatureCheck check) => check switch
    {
        SignatureCheck.Valid => "the signature is valid",
        SignatureCheck.Missing => "the release is not signed",
        SignatureCheck.Malformed => "the release description is malformed",
        SignatureCheck.NoTrustedKey => "this build has no release key yet",
        SignatureCheck.UnknownKey => "the release is signed with a key this PC does not trust",
        _ => "the release signature does not verify",
    };
}
