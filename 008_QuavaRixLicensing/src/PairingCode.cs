namespace QuavaRix.Licensing;

/// <summary>
/// A one-time code the operator reads to the shop's owner so they can take over
/// the account. Single-use and short-lived — keep it on screen until the owner
/// has used it; once they have it, getting a fresh one is free.
/// </summary>
/// <param name="Code">The code itself.</param>
/// <param name="ExpiresAt">The instant, as the server wrote it (e.g. <c>2026-08-15 15:21:06 EAT</c>). Server time.</param>
/// <param name="ExpiresIn">Lifetime in seconds, as the server reported it.</param>
public sealed record PairingCode(string Code, string ExpiresAt, long? ExpiresIn)
{
    /// <summary>
    /// <see cref="ExpiresAt"/> as an absolute instant for display, falling back
    /// to <c>now</c> plus ten minutes when it does not parse — never
    /// <c>UtcNow</c>, so a clock-tampering device cannot make a code look
    /// live past its real life (NON-NEGOTIABLE #1).
    /// </summary>
    public DateTimeOffset ExpiresAtOr(DateTimeOffset now) =>
        LicenceDates.TryParseInstant(ExpiresAt) ?? now.AddMinutes(10);
}
