namespace QuavaRix.Sync;

/// <summary>
/// What one move did, and — when a person has to decide — what they are looking at.
/// </summary>
/// <param name="Done">The move went all the way through and the cloud confirmed it.</param>
/// <param name="Refused">The move was stopped rather than failing: a precondition, or the shop
/// was not where we believed it was.</param>
/// <param name="Message">A plain sentence describing the outcome.</param>
/// <param name="Verdict">Present whenever the cloud answered with an opinion.</param>
/// <param name="Differences">Filled in only when the cloud refused with a list.</param>
/// <param name="Error">The cloud said something other than a usable answer.</param>
/// <param name="Step">What was being attempted when something other than the cloud went wrong.</param>
public sealed record MoveOutcome(bool Done, bool Refused, string Message, MoveVerdict? Verdict,
    IReadOnlyList<string> Differences, ApiError? Error, string Step)
{
    /// <summary>
    /// Builds an outcome that is neither done nor refused, with no verdict and an empty difference
    /// list, so callers can read Differences without a null check; the step names what was being
    /// attempted when it stopped.
    /// </summary>
    public static MoveOutcome Stopped(string step, ApiError? error, string message) =>
        new(false, false, message, null, Array.Empty<string>(), error, step);
}
