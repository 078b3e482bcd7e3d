using System.Globalization;
using QuavaRix.Core;

namespace QuavaRix.Data.Replication;

/// <summary>
/// The way a login credential (a password, a pin, an owner credential, a recovery key, a
/// two-factor secret) changes in a branch.
///
/// This PC sends a DERIVED HASH, never the password, and the cloud hashes nothing. It keeps
/// its own small queue (<c>v2_credential_outbox</c>), with at most one waiting change per user.
/// </summary>
public static class CredentialChannel
{
    public const string Table = "v2_user_credentials";
    public const string OutboxTable = "v2_credential_outbox";

    /// <summary>The one way a hash here is made.</summary>
    public const string Algorithm = "pbkdf2-sha256";

    public const string Accepted = "accepted", Superseded = "superseded", Refused = "refused", Retry = "retry";

    private const string OutboxDdl = """
        CREATE TABLE IF NOT EXISTS v2_credential_outbox (
          user_id bigint NOT NULL PRIMARY KEY,
          algorithm text NOT NULL,
          iterations bigint NOT NULL,
          salt text NOT NULL,
          hash text NOT NULL,
          changed_at text NOT NULL,
          actor_user_id bigint,
          queued_at text NOT NULL,
          attempts bigint NOT NULL DEFAULT 0,
          last_error text
        )
        """;

    /// <summary>Whether this PC is the one the master writes through.</summary>
    public static bool IsMaster(DbSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return session.Database.MasterSink is not null;
    }

    /// <summary>Whether this PC works with the cloud's credentials at all — the master, or a branch on two-way.</summary>
    public static bool CloudCredentials(DbSession session) => IsMaster(session) || TwoWayState.IsOn(session);

    /// <summary>
    /// Hold a changed credential for the master. It reads the row it has just written, so the
    /// caller's own write is the only place a credential is made — this never touches one.
    /// </summary>
    public static void Queue(DbSession session, long userId, long? actorUserId)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The table is made here on first use, so a PC that never queued a change has no outbox at
        // all; the readers below check for it instead of failing.
        session.Execute(OutboxDdl);
        // The outbox copies the stored row rather than taking values from the caller, so what
        // waits for the cloud is always what this PC holds now.
        DbRow row = session.QuerySingleOrDefault("SELECT * FROM v2_user_credentials WHERE user_id = @userId", new { userId })
                 ?? throw new InvalidOperationException("The credential to queue is not there.");
        // A second change of the same user while one is waiting only renews the one that counts: the cloud is told the latest hash.
        session.Execute(
            """
            INSERT INTO v2_credential_outbox (user_id, algorithm, iterations, salt, hash, changed_at, actor_user_id, queued_at, attempts, last_error)
            VALUES (@userId, @algorithm, @iterations, @salt, @hash, @changedAt, @actorUserId, @now, 0, NULL)
            ON CONFLICT (user_id) DO UPDATE SET algorithm = excluded.algorithm, iterations = excluded.iterations, salt = excluded.salt,
              hash = excluded.hash, changed_at = excluded.changed_at, actor_user_id = excluded.actor_user_id, queued_at = excluded.queued_at,
              attempts = 0, last_error = NULL
            """,
            new { userId, algorithm = row.TextOrEmpty("algorithm"), iterations = row.Long("iterations", 0L), salt = row.TextOrEmpty("salt"),
                hash = row.TextOrEmpty("hash"), changedAt = row.TextOrEmpty("updated_at"), actorUserId, now = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
    }

    public static bool IsQueued(DbSession session, long userId)
        => session.TableExists(OutboxTable)
            && session.Scalar("SELECT 1 FROM v2_credential_outbox WHERE user_id = @userId", new { userId }) is not null;

    public static IReadOnlyList<Pending> Queued(AgroDatabase pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        // With no outbox table the result is an empty list, not an error.
        return pc.Read(session => session.TableExists(OutboxTable)
            ? session.Query("SELECT * FROM v2_credential_outbox ORDER BY queued_at, user_id")
                .Select(r => new Pending(r.Long("user_id", 0L), r.TextOrEmpty("algorithm"), r.Long("iterations", 0L), r.TextOrEmpty("salt"), r.TextOrEmpty("hash"),
                    r.TextOrEmpty("changed_at"), r.NullableLong("actor_user_id"), r.Long("attempts", 0L)))
                .ToList()
            : (IReadOnlyList<Pending>)Array.Empty<Pending>());
    }

    /// <summary>
    /// The cloud's answer about one credential, taken only for the change it was about: a change
    /// queued again while the answer was travelling belongs to the next answer, and must not be
    /// thrown away with this one.
    /// </summary>
    public static void Answer(AgroDatabase pc, long userId, string changedAt, string outcome, IReadOnlyDictionary<string, object?>? masterImage, string? reason = null)
    {
        ArgumentNullException.ThrowIfNull(pc);
        // The write is uncaptured: answering the cloud must not itself turn into a change sent
        // back out.
        pc.WriteUncaptured(session =>
        {
            // Returning false here means nothing was written, as for an answer to a change no
            // longer waiting.
            if (!session.TableExists(OutboxTable)) return false;
            DbRow? row = session.QuerySingleOrDefault("SELECT changed_at FROM v2_credential_outbox WHERE user_id = @userId", new { userId });
            // An answer whose changed_at differs is about an older change; the newer one stays
            // queued for its own answer.
            if (row is null || row.TextOrEmpty("changed_at") != changedAt) return false;
            // A retry keeps the row and only counts the attempt, with the reason kept as the last
            // error.
            if (outcome == Retry)
            {
                session.Execute("UPDATE v2_credential_outbox SET attempts = attempts + 1, last_error = @reason WHERE user_id = @userId", new { userId, reason });
                return true;
            }
            // Every other outcome ends the wait; accepted needs nothing more, as the local
            // credential already is the one sent.
            session.Execute("DELETE FROM v2_credential_outbox WHERE user_id = @userId", new { userId });
            // The one that counts is the master's: without an image, this PC's own credential goes.
            if (outcome is Superseded or Refused)
            {
                // Without a master image the user has no credential on this PC afterwards.
                if (masterImage is null) session.Execute("DELETE FROM v2_user_credentials WHERE user_id = @userId", new { userId });
                else Write(session, userId, masterImage);
            }
            return true;
        });
    }

    /// <summary>Write an image the cloud sent, as it is — never re-hash one that already is one.</summary>
    public static void Write(DbSession session, long userId, IReadOnlyDictionary<string, object?> image)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(image);
        // The image's hash is stored as given, and the legacy hash and must-change flag are
        // cleared in the same write.
        session.Execute(
            """
            INSERT INTO v2_user_credentials (user_id, algorithm, iterations, salt, hash, legacy_hash, must_change, updated_at)
            VALUES (@userId, @algorithm, @iterations, @salt, @hash, '', 0, @updatedAt)
            ON CONFLICT (user_id) DO UPDATE SET algorithm = excluded.algorithm, iterations = excluded.iterations, salt = excluded.salt,
              hash = excluded.hash, legacy_hash = '', must_change = 0, updated_at = excluded.updated_at
            """,
            new
            {
                userId,
                algorithm = Text(image, "algorithm"),
                iterations = Convert.ToInt64(image.GetValueOrDefault("iterations") ?? 0L, CultureInfo.InvariantCulture),
                salt = Text(image, "salt"),
                hash = Text(image, "hash"),
                updatedAt = Text(image, "updated_at"),
            });
    }

    /// <summary>
    /// A missing or non-text value throws, so a partial image never overwrites a credential.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, object?> image, string key)
        => image.GetValueOrDefault(key) as string ?? throw new ArgumentException($"The credential has no {key}.", nameof(image));

    /// <summary>One credential this PC holds for the cloud: a desired state, not a queue of events.</summary>
    public sealed record Pending(long UserId, string Algorithm, long Iterations, string Salt, string Hash, string ChangedAt, long? ActorUserId, long Attempts);
}
