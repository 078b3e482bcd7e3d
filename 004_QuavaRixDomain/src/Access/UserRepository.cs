using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Audit;

namespace QuavaRix.Domain.Access;

/// <summary>
/// The signed-in account, as held for the rest of the session.
/// </summary>
public sealed record UserAccount(
    long Id,
    string Name,
    string Username,
    string Role,
    bool IsActive,
    string? LastLogin,
    string CreatedAt)
{
    /// <summary>
    /// Stored role text; rows are compared against it case-insensitively through IsAdminRole, so
    /// "admin" or "ADMIN" also count as Admin.
    /// </summary>
    public const string AdminRole = "Admin";

    public const string StoreManagerRole = "Store Manager";

    public const string CashierRole = "Cashier";

    /// <summary>
    /// SQL twin of IsAdminRole, so queries recognise the same rows as the C# check does.
    /// </summary>
    public const string AdminRoleSql = "LOWER(role) = 'admin'";

    public bool IsAdmin => IsAdminRole(Role);

    public static bool IsAdminRole(string? role) =>
        string.Equals(role, AdminRole, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Heads the business: the widest role within the shop after Admin.
    /// </summary>
    public bool IsStoreManager => Role == StoreManagerRole;

    /// <summary>
    /// Admin or the manager: both carry authority — approve a transfer that
    /// leaves the shop, close the day, review money.
    /// </summary>
    public bool IsManager => IsStoreManager || IsAdmin;

    /// <summary>
    /// Everyone who is neither Admin nor the manager: the role Cashier and any
    /// other role a row may carry.
    /// </summary>
    public bool IsCashier => !IsAdmin && !IsStoreManager;

    /// <summary>
    /// A null role reads as Cashier, so a row missing its role gets the narrowest rights rather
    /// than manager ones; a missing is_active counts as active.
    /// </summary>
    internal static UserAccount FromRow(DbRow r) => new(r.Long("id"), r.TextOrEmpty("name"),
        r.TextOrEmpty("username"),
        r.Text("role") ?? CashierRole, r.Bool("is_active", true), r.Text("last_login"),
        r.TextOrEmpty("created_at"));
}

/// <summary>
/// Users — an extract of build 7's UserRepository.cs. Every LINQ-to-SQL Users
/// row became the users table.
/// </summary>
public sealed class UserRepository
{
    private readonly AgroDatabase _db;

    public UserRepository(AgroDatabase database) => _db = database;

    /// <summary>
    /// PBKDF2 work factor for new and changed passwords. Existing credentials
    /// keep the iteration count stored with their salt, so this can be raised
    /// for future users without invalidating anyone's login.
    /// </summary>
    internal int Pbkdf2Iterations { get; init; } = 600000;

    /// <summary>
    /// The refusal shown when a cloud shop asks for the local admin password reset.
    /// </summary>
    public const string CloudResetMessage =
        "This shop is on QuavaRix Cloud: a forgotten password is set again by the " +
        "owner or an Admin on the web (shop-cloud.example, Users), not with the daily code.";

    /// <summary>
    /// A user's verified sign-in, the stored default-password check, and the
    /// refusal from the caller's test (null when sign-in is allowed).
    /// </summary>
    public sealed record VerifyResult(
        UserAccount User,
        bool UsesDefaultPassword,
        string? Refusal = null);

    /// <summary>
    /// Ordering by id after name keeps two users with the same name in a stable order.
    /// </summary>
    public IReadOnlyList<UserAccount> GetAll() => _db.Read(s => s.Query(
            "SELECT * FROM users ORDER BY name, id")
        .Select(UserAccount.FromRow).ToList());

    public UserAccount? Find(long id) => _db.Read(s => Find(s, id));

    /// <summary>
    /// Static so a caller already inside a write can look a user up on its own session without
    /// opening another.
    /// </summary>
    public static UserAccount? Find(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM users WHERE id = @id", new { id });
        return row is null ? null : UserAccount.FromRow(row);
    }

    /// <summary>Null for a wrong username or password.</summary>
    public VerifyResult? VerifyAndStamp(string username, string password) =>
        VerifyAndStamp(username, password, null);

    /// <summary>
    /// Check a username and password the way <see cref="VerifyAndStamp(string, string)"/> does,
    /// but write nothing: no last_login stamp. Null for a wrong username or password.
    /// </summary>
    public UserAccount? Verify(string username, string password) => _db.Read(s =>
    {
        // Inactive users are filtered here, so a deactivated account fails exactly like a wrong
        // username.
        var row = s.QuerySingleOrDefault(
            "SELECT * FROM users WHERE username = @username AND is_active = 1", new { username });
        if (row is null)
        {
            return null;
        }

        var userId = row.Long("id");
        var stored = row.TextOrEmpty("password");
        // Unlike VerifyAndStamp this checks the table exists first, because a read must not fail
        // on a database that has not yet gained the credentials table.
        var credential = s.TableExists("v2_user_credentials")
            ? s.QuerySingleOrDefault(
                "SELECT * FROM v2_user_credentials WHERE user_id = @userId", new { userId })
            : null;
        return Matches(s, password, stored, credential) ? UserAccount.FromRow(row) : null;
    });

    /// <summary>
    /// Session refusal test, run inside the same session write that stamps
    /// last_login — auth must never stamp before the refusal decision.
    /// </summary>
    public VerifyResult? VerifyAndStamp(string username, string password, Func<DbSession, UserAccount, string?>? refuse) =>
        _db.Write(s =>
        {
            var row = s.QuerySingleOrDefault(
                "SELECT * FROM users WHERE username = @username AND is_active = 1", new { username });
            if (row is null)
            {
                return null;
            }

            var userId = row.Long("id");
            var stored = row.TextOrEmpty("password");
            var credential = s.QuerySingleOrDefault(
                "SELECT * FROM v2_user_credentials WHERE user_id = @userId", new { userId });
            if (!Matches(s, password, stored, credential))
            {
                return null;
            }

            // Called inside the write transaction so last_login is never
            // stamped on refusal.
            var refusal = refuse?.Invoke(s, UserAccount.FromRow(row));
            if (refusal is not null)
            {
                return new VerifyResult(UserAccount.FromRow(row), false, refusal);
            }

            // The stamp is written only after the password matched and the refusal test passed;
            // both earlier returns leave last_login untouched.
            s.Execute("UPDATE users SET last_login = @now WHERE id = @userId",
                new { now = Now(s), userId });
            // Outside cloud mode, a missing credential or one whose legacy_hash no longer matches
            // the users column is rebuilt from the plaintext just proven correct. This carries
            // legacy-only accounts onto PBKDF2 at their next sign-in.
            if (!CredentialChannel.CloudCredentials(s)
                && (credential is null || credential.TextOrEmpty("legacy_hash") != stored))
            {
                SaveCredential(s, userId, password, stored);
            }

            // The returned account carries the fresh stamp without a second read. The
            // default-password flag is never raised in cloud mode, because there the legacy column
            // is not the credential.
            return new VerifyResult(UserAccount.FromRow(row) with { LastLogin = Now(s) },
                !CredentialChannel.CloudCredentials(s) && stored == PasswordHashing.LegacySha256("admin123"));
        });

    public long Insert(string name, string username, string passwordOrDigest, string role, bool isActive = true,
        long? actorId = null) =>
        _db.Write(s =>
        {
            // On a master the users.password column is left empty, and the credential lives only
            // in the credentials channel.
            var onMaster = CredentialChannel.IsMaster(s);
            var userId = s.Insert(
                """
                INSERT INTO users (name, username, password, role, is_active, created_at)
                VALUES (@name, @username, @password, @role, @active, @now)
                """,
                new
                {
                    name,
                    username,
                    // On a master the legacy column stays empty.
                    password = onMaster
                        ? string.Empty
                        : PasswordHashing.EnsureLegacyHashed(passwordOrDigest),
                    role,
                    active = isActive ? 1 : 0,
                    now = Now(s)
                });
            // An already-hashed value cannot be turned into a PBKDF2 credential, so only plaintext
            // input gets a cloud credential here.
            if (CredentialChannel.CloudCredentials(s))
            {
                // Cloud mode really stores a PBKDF2 credential. Duplicate
                // usernames still fail through the users table unique index.
                if (!PasswordHashing.LooksHashed(passwordOrDigest))
                {
                    SaveCloudCredential(s, userId, passwordOrDigest, actorId);
                }
            }

            return userId;
        });

    /// <summary>
    /// Build 7 <c>UserRepository.Update</c>: a null password argument leaves
    /// the stored value alone (null here is "do not change").
    /// </summary>
    public void Update(long id, string name, string username, string role, string? newPassword, long? actorId) =>
        _db.Write(s =>
        {
            // Old role, name and password are read before the update, because the last-admin guard
            // and the audit entry both need the previous values.
            var row = s.QuerySingleOrDefault("SELECT role, name, password FROM users WHERE id = @id", new { id })
                ?? throw new DomainException("user_missing", "This user no longer exists.");
            // The last ACTIVE admin must not be able to hand off its own
            // authority (an inactive admin is already locked out, so it never
            // counted) — that would leave nobody able to manage users.
            if (!UserAccount.IsAdminRole(role) && UserAccount.IsAdminRole(row.Text("role"))
                && ActiveAdminCount(s, id) == 0)
            {
                throw new DomainException("last_admin",
                    "This is the last Admin — giving them another role would leave " +
                    "nobody able to manage users.",
                    "role");
            }

            var onMaster = CredentialChannel.IsMaster(s);
            // On a master the legacy column is never overwritten, matching Insert, which leaves it
            // empty there.
            var password = newPassword is null || onMaster
                ? row.TextOrEmpty("password")
                : PasswordHashing.EnsureLegacyHashed(newPassword);

            s.Execute(
                "UPDATE users SET name = @name, username = @username, role = @role, password = @password WHERE id = @id",
                new { name, username, role, password, id });

            if (newPassword is not null && CredentialChannel.CloudCredentials(s))
            {
                // A supplied password is always plaintext; null input already
                // means "leave the stored password unchanged".
                if (!PasswordHashing.LooksHashed(newPassword))
                {
                    SaveCloudCredential(s, id, newPassword, actorId);
                }
            }

            // The audit entry records only the role change, never the password.
            if (actorId is { } actor)
            {
                AuditLog.Record(s, "user", id, name,
                    new Dictionary<string, object?> { ["role"] = row.Text("role") },
                    new Dictionary<string, object?> { ["role"] = role }, actor);
            }
        });

    /// <summary>
    /// The username of the user who signed in most recently on this PC, for
    /// the sign-in page to pre-fill — it is never the secret itself. Null on
    /// an install whose users have never signed in.
    /// </summary>
    public string? LastSignedInUsername() => _db.Read(s =>
        s.QuerySingleOrDefault(
            """
            SELECT username FROM users
            WHERE last_login IS NOT NULL AND last_login != ''
            ORDER BY last_login DESC NULLS LAST, id DESC
            LIMIT 1
            """)?.Text("username"));

    /// <summary>
    /// Does the primary admin account (id 1, else the first admin) still sign
    /// in with the factory password -- the on-register login welcome's
    /// staleness check. False when there is no admin, or the primary admin's
    /// stored digest was changed.
    /// </summary>
    public bool PrimaryAdminUsesDefaultPassword() => _db.Read(s =>
        // Admins compare case-insensitively -- matching IsAdminRole, which is
        // the contract for every other place that recognises an admin row.
        s.QuerySingleOrDefault(
            """
            SELECT password FROM users
            WHERE LOWER(role) = 'admin'
            ORDER BY CASE WHEN id = 1 THEN 0 ELSE 1 END NULLS FIRST, id ASC
            LIMIT 1
            """)?.TextOrEmpty("password") == PasswordHashing.LegacySha256("admin123"));

    /// <summary>
    /// Whether any active user exists. False means the users table was
    /// cleared: there would be no way to sign in again.
    /// </summary>
    public bool HasActiveUser() => _db.Read(s =>
        s.Scalar("SELECT 1 FROM users WHERE is_active = 1 LIMIT 1") is not null);

    /// <summary>
    /// How many accounts could still manage users — role admin AND active.
    /// The last-admin guards count exactly these: an inactive "admin" account
    /// signs in to nothing, so it must not satisfy them.
    /// <paramref name="excludingUserId"/> ignores one user being demoted or
    /// deactivated.
    /// </summary>
    public int ActiveAdminCount(long? excludingUserId = null) => _db.Read(s =>
        ActiveAdminCount(s, excludingUserId));

    /// <see cref="ActiveAdminCount(long?)"/> on the caller's own session.
    private static int ActiveAdminCount(DbSession s, long? excludingUserId) =>
        // LOWER(role): hand-seeded DBs and restored backups may store lowercase.
        (int)(long)s.Scalar(
            "SELECT COUNT(*) FROM users WHERE LOWER(role) = 'admin' AND is_active = 1"
            + (excludingUserId is null ? string.Empty : " AND id != @excludingUserId"),
            new { excludingUserId })!;

    /// <summary>
    /// Set a user's password. In cloud mode the new credential goes through
    /// the credential channel.
    /// </summary>
    public void ChangePassword(long userId, string newPassword, long? actorId)
    {
        _db.Write(s =>
        {
            // Cloud mode checks the user exists first, because the credential channel write would
            // otherwise create a credential for a missing id.
            if (CredentialChannel.CloudCredentials(s))
            {
            if (s.Scalar("SELECT 1 FROM users WHERE id = @userId", new { userId }) is null)
            {
                throw new DomainException("user_missing", "This user no longer exists.");
            }

            // A shop also keeps the legacy digest current, which a master leaves empty.
            if (!CredentialChannel.IsMaster(s))
            {
                s.Execute("UPDATE users SET password = @digest WHERE id = @userId",
                    new { digest = PasswordHashing.LegacySha256(newPassword), userId });
            }

            // On a shop the change is a QUEUED proposal — the master makes it final.
            SaveCloudCredential(s, userId, newPassword, actorId);
        }
        else
        {
            var digest = PasswordHashing.LegacySha256(newPassword);
            // The legacy column keeps the build-7 digest contract, with a
            // PBKDF2 credential pointing back at it.
            s.Execute("UPDATE users SET password = @digest WHERE id = @userId", new { digest, userId });
            // The local credential is tied to the digest just written, so Matches uses PBKDF2
            // instead of falling back to the legacy digest.
            SaveCredential(s, userId, newPassword, digest);
        }

        if (actorId is { } actor)
        {
            // A password has no loggable value: the note is a fixed word, not a
            // before/after pair, so the digest — let alone the password — is
            // never written anywhere.
            var name = s.QuerySingleOrDefault("SELECT name FROM users WHERE id = @userId", new { userId })?.Text("name");
            AuditLog.RecordOne(s, "user", userId, name, "password", null, "changed", actor);
        }
        });
    }

    /// <summary>
    /// Activate or deactivate an account — kept apart from setting a password,
    /// because resetting a password isn't deactivating an account.
    /// </summary>
    public void SetActive(long userId, bool isActive, long? actorId)
    {
        _db.Write(s =>
        {
            // Only deactivation is guarded; activating an account can never reduce the number of
            // active admins.
            if (!isActive)
            {
                var role = s.QuerySingleOrDefault("SELECT role FROM users WHERE id = @userId", new { userId })?.Text("role");
                // Excluding this user, a count of zero means they are the last active admin.
                if (UserAccount.IsAdminRole(role) && ActiveAdminCount(s, userId) == 0)
                {
                    throw new DomainException("last_admin",
                        "This is the last active Admin — deactivating them would leave " +
                        "nobody able to manage users.");
                }
            }

            s.Execute("UPDATE users SET is_active = @active WHERE id = @userId",
                new { active = isActive ? 1 : 0, userId });

            if (actorId is { } actor)
            {
                var name = s.QuerySingleOrDefault("SELECT name FROM users WHERE id = @userId", new { userId })?.Text("name");
                AuditLog.Record(s, "user", userId, name,
                    new Dictionary<string, object?> { ["is_active"] = isActive ? 0 : 1 },
                    new Dictionary<string, object?> { ["is_active"] = isActive ? 1 : 0 }, actor);
            }
        });
    }

    /// <summary>
    /// The sign-in page's rescue for a shop that lost its admin password:
    /// sets the factory password on the first Admin account (and activates
    /// it), creating <c>admin</c> only when none exists. Refused in cloud mode
    /// (<see cref="CloudResetMessage"/>) — the owner's web app is the recovery
    /// path there.
    /// </summary>
    public void ResetAdminPassword()
    {
        _db.Write(s =>
        {
            // Refused before any write, so a cloud shop's credentials are never touched by the
            // local rescue.
            if (CredentialChannel.CloudCredentials(s))
            {
                throw new DomainException("cloud_reset", CloudResetMessage);
            }

            var digest = PasswordHashing.LegacySha256("admin123");
            // Work on admin-role rows — case-insensitively, like every other
            // place that recognises an admin (IsAdminRole) — preferring id 1
            // then the lowest id.
            var admin = s.QuerySingleOrDefault(
                """
                SELECT id FROM users WHERE LOWER(role) = 'admin'
                ORDER BY CASE WHEN id = 1 THEN 0 ELSE 1 END NULLS FIRST, id ASC
                LIMIT 1
                """);
            if (admin is null)
            {
                // Fresh installs or wiped tables get a new active admin with the factory password,
                // and nothing else is done.
                s.Insert("INSERT INTO users (name, username, password, role, is_active, created_at) VALUES ('Admin', 'admin', @digest, 'Admin', 1, @now)", new { digest, now = Now(s) });
                return;
            }

            var adminId = admin.Long("id");
            s.Execute("UPDATE users SET password = @digest, is_active = 1 WHERE id = @id",
                new { digest, id = adminId });
            // The old PBKDF2 credential is dropped, so Matches falls back to the reset legacy
            // digest. If it were left, its stale legacy_hash would no longer match, but dropping
            // it keeps the path explicit.
            s.Execute("DELETE FROM v2_user_credentials WHERE user_id = @id", new { id = adminId });
        });
    }

    private static bool Matches(DbSession s, string password, string stored, DbRow? credential)
    {
        if (CredentialChannel.CloudCredentials(s))
        {
            // In cloud mode there is no legacy digest to fall back to.
            return credential is not null
                   && credential.TextOrEmpty("algorithm") == "pbkdf2-sha256"
                   && PasswordHashing.VerifyPbkdf2(password, credential.TextOrEmpty("salt"),
                       credential.TextOrEmpty("hash"), credential.Int("iterations"));
        }

        // PBKDF2 is trusted only while its legacy_hash still equals the users column. If that
        // column changed elsewhere, the legacy digest decides instead.
        return credential is not null && credential.TextOrEmpty("legacy_hash") == stored
            ? PasswordHashing.VerifyPbkdf2(password, credential.TextOrEmpty("salt"), credential.TextOrEmpty("hash"), credential.Int("iterations"))
            : PasswordHashing.VerifyLegacy(password, stored);
    }

    private void SaveCloudCredential(DbSession s, long userId, string password, long? actorId)
    {
        // New credentials use the current Pbkdf2Iterations; verification reads the iteration count
        // stored with each row.
        var digest = PasswordHashing.CreatePbkdf2(password, Pbkdf2Iterations);
        CredentialChannel.Write(s, userId, new Dictionary<string, object?>
        {
            ["algorithm"] = "pbkdf2-sha256",
            ["iterations"] = (long)digest.Iterations,
            ["salt"] = digest.Salt,
            ["hash"] = digest.Hash,
            ["updated_at"] = Now(s)
        });

        // A shop queues the change for the master to make final.
        if (!CredentialChannel.IsMaster(s))
        {
            CredentialChannel.Queue(s, userId, actorId);
        }
    }

    /// <summary>
    /// Upserts on user_id so each user keeps one credential row; must_change is set only on first
    /// insert and left as is on conflict.
    /// </summary>
    private void SaveCredential(DbSession s, long userId, string password, string legacyDigest)
    {
        var digest = PasswordHashing.CreatePbkdf2(password, Pbkdf2Iterations);
        s.Execute("""
            INSERT INTO v2_user_credentials (user_id, algorithm, iterations, salt, hash, legacy_hash, must_change, updated_at)
            VALUES (@userId, @algorithm, @iterations, @salt, @hash, @legacyDigest, 0, @now)
            ON CONFLICT(user_id) DO UPDATE SET algorithm = excluded.algorithm, iterations = excluded.iterations,
              salt = excluded.salt, hash = excluded.hash, legacy_hash = excluded.legacy_hash, updated_at = excluded.updated_at
            """,
            new
            {
                userId,
                algorithm = "pbkdf2-sha256",
                iterations = digest.Iterations,
                salt = digest.Salt,
                hash = digest.Hash,
                legacyDigest,
                now = Now(s)
            });
    }

    /// <summary>
    /// Times come from the database clock in the legacy ISO form, so last_login strings sort by
    /// time in LastSignedInUsername.
    /// </summary>
    private static string Now(DbSession s) => LegacyDates.ToIso(s.Database.Clock.LocalNow);
}
