namespace QuavaRix.Licensing;

#region Contract types

/// <summary>
///   How a call ended, before any value was read: a transport or protocol failure, or an
///   HTTP status (the connection itself succeeded). The caller's decisions diverge here.
/// </summary>
public enum ApiErrorKind
{
    /// <summary>Could not connect at all: DNS failure, refused connection, no route.</summary>
    Network,

    /// <summary>The request exceeded its deadline.</summary>
    Timeout,

    /// <summary>The TLS handshake failed, most often a certificate problem.</summary>
    Tls,

    /// <summary>The server answered with an HTTP status outside the 2xx range.</summary>
    Http,

    /// <summary>The body did not match the expected shape.</summary>
    InvalidResponse,
}

/// <summary>
///   The closed set of reasons a licence cannot be used.
/// </summary>
public enum LockReason
{
    /// <summary>The trial has run out.</summary>
    TrialExpired,

    /// <summary>The licence itself has expired.</summary>
    LicenceExpired,

    /// <summary>The licence has been suspended.</summary>
    LicenceSuspended,

    /// <summary>The key was moved to a different computer.</summary>
    MachineTransferred,
}

/// <summary>
///   Why no verdict was possible this time. Offline is a first-class outcome, never an error.
/// </summary>
public enum OfflineReason
{
    /// <summary>Could not connect at all: DNS failure, refused connection, no route.</summary>
    Network,

    /// <summary>The request exceeded its deadline.</summary>
    Timeout,

    /// <summary>The TLS handshake failed.</summary>
    Tls,

    /// <summary>
    ///   A 403 with no recognised lock code; surfaced honestly via <see cref="PingResult.StatusCode"/>.
    /// </summary>
    UnknownForbidden,

    /// <summary>The server failed to answer: a 5xx or an unreadable/invalid body.</summary>
    ServerError,

    /// <summary>Some other HTTP status the protocol does not describe.</summary>
    UnexpectedStatus,
}

/// <summary>
///   The result of an activation attempt, which is always one of a small closed set - never
///   an exception to be parsed.
/// </summary>
public enum ActivationOutcome
{
    /// <summary>The activation succeeded.</summary>
    Success,

    /// <summary>The key is not valid for this product.</summary>
    InvalidKey,

    /// <summary>The licence has been suspended.</summary>
    Suspended,

    /// <summary>The key has already been used for this product's trial.</summary>
    TrialAlreadyUsed,

    /// <summary>The trial was first used on a different machine.</summary>
    TrialMachineMismatch,

    /// <summary>The licence is already activated on the maximum number of machines.</summary>
    MachineLimitReached,

    /// <summary>The licence has been moved to another machine.</summary>
    MachineTransferred,

    /// <summary>No internet connection was available.</summary>
    NoInternet,

    /// <summary>The activation server returned an error.</summary>
    ServerError,
}

#endregion
