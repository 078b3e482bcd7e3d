/*
 * Defines the string constants the LAN protocol uses: one set of error codes carried in responses,
 * and one set of opcodes naming the requests. Other code refers to these names rather than
 * repeating the literal strings. For example, VersionCheck picks one of its two update codes for a
 * refusal, and LegacyTillsOnPostgreSql sends its refusal under ProtocolMismatch.
 */
namespace QuavaRix.Counters;

/// <summary>Error codes carried in LAN protocol responses.</summary>
public static class LanErrors
{
    public const string HandshakeRequired = "handshake_required";
    /// <summary>
    /// LegacyTillsOnPostgreSql.Code uses this code when it refuses old 1.x tills.
    /// </summary>
    public const string ProtocolMismatch = "protocol_mismatch";
    /// <summary>
    /// VersionCheck.Refusal returns this when the till is behind: its compatibility level is lower,
    /// or the levels are equal and its app version is lower (for example 2.3 against 2.4).
    /// </summary>
    public const string UpdateThisPc = "update_this_pc";
    /// <summary>
    /// VersionCheck.Refusal returns this in the opposite case, when the till is ahead of the main
    /// counter.
    /// </summary>
    public const string UpdateMainCounter = "update_main_counter";
    public const string NotPaired = "not_paired";
    public const string BadPairingCode = "bad_pairing_code";
    public const string SeatLimitReached = "seat_limit_reached";
    public const string SingleCounterLicence = "single_counter_licence";
    public const string LicenceLocked = "licence_locked";
    public const string TxnGone = "txn_gone";
    public const string RetryInFlight = "retry_in_flight";
    public const string MainCounterOnly = "main_counter_only";
    public const string Sqlite = "sqlite";
    public const string DatabaseError = "database_error";
    public const string UnknownOp = "unknown_op";
    public const string BadRequest = "bad_request";
    public const string NotConnected = "not_connected";
    public const string Timeout = "timeout";
    public const string CertificateChanged = "certificate_changed";

    public const string UpdateUnavailable = "update_unavailable";
    public const string ShopOnCloud = "shop_on_cloud";
    public const string ShopMoving = "shop.moving";
}

/// <summary>Opcodes of the LAN protocol.</summary>
public static class LanOps
{
    public const string Hello = "hello";
    public const string Pair = "pair";
    public const string Handshake = "handshake";
    public const string Ping = "ping";
    public const string Licence = "licence";
    public const string Query = "query";
    public const string Scalar = "scalar";
    public const string Execute = "execute";
    public const string Insert = "insert";
    public const string Begin = "begin";
    public const string Commit = "commit";
    public const string Rollback = "rollback";
    public const string Schema = "schema";
    public const string Changed = "changed";

    public const string UpdateRelease = "update_release";

    public const string UpdateChunk = "update_chunk";
}
