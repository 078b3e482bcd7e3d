using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuavaRix.Core;

namespace QuavaRix.Data
{
    /// <summary>
    /// Hears of each outbox event a change appended.
    /// </summary>
    public interface IOutboxObserver
    {
        /// <summary>
        /// Called once per appended outbox event, within the session that made the change;
        /// payloadJson may be null when the event carries no body.
        /// </summary>
        void Appended(DbSession session, string eventType, string aggregateType,
                      string aggregateUuid, string? payloadJson);
    }

    /// <summary>Which database engine a session is speaking.</summary>
    public enum DbEngineKind
    {
        Sqlite,
        PostgreSql,

        /// <summary>No engine named: a till that has not heard which engine the main counter runs.</summary>
        None
    }

}
namespace QuavaRix.Data.Legacy
{
#if SECOND_COPY // second copy of LegacyLineage, built from Legacy/LegacyLineages.cs
    /// <summary>
    /// Which kind of legacy database a file is.
    /// </summary>
    public enum LegacyLineage
    {
        /// <summary>A single-till branch.</summary>
        SingleCounter,

        /// <summary>A multi-counter branch.</summary>
        MultiCounter
    }
#endif

    /// <summary>How the legacy-schema upgrade turned out.</summary>
    public enum LegacySchemaOutcome
    {
        /// <summary>A legacy schema was created.</summary>
        Created,

        /// <summary>An older legacy file came up to date.</summary>
        Upgraded,

        /// <summary>Already current; nothing to do.</summary>
        AlreadyCurrent,

        /// <summary>Newer than this build knows; left alone.</summary>
        NewerThanLegacy,

        /// <summary>Not a legacy database.</summary>
        NotLegacy,

        /// <summary>Opened as legacy opens it: at the baseline, with legacy's open repairs to run.</summary>
        UndefeatedOpen,

        /// <summary>Written by a newer build: the same outcome as <see cref="NewerThanLegacy"/>.</summary>
        FutureDatabase = NewerThanLegacy
    }

}
namespace QuavaRix.Data.Mirror
{
    /// <summary>Event names the mirror uses on the outbox.</summary>
    public static class MirrorEvents
    {
        /// <summary>
        /// The mirror appends its changes under this event name, with Aggregate as the aggregate
        /// type.
        /// </summary>
        public const string RowsChangedEvent = "rows.changed";
        public const string Aggregate = "changeset";
    }

    /// <summary>
    /// One row the mirror reads, by ordinal or by name.
    /// </summary>
    internal interface IMirrorRow
    {
        /// <summary>
        /// Ordinals run from zero to FieldCount minus one, and GetOrdinal maps a column name back
        /// to one of them.
        /// </summary>
        int FieldCount { get; }
        string GetName(int ordinal);
        object? GetValue(int ordinal);
        int GetOrdinal(string name);
    }

}
namespace QuavaRix.Data.Remote
{
    /// <summary>
    /// The catalog an export or a compare reads from the remote database.
    /// </summary>
    public interface IRemoteCatalog
    {
        /// <summary>
        /// The tables, in creation order when asked for.
        /// </summary>
        IReadOnlyList<string> Tables(bool inCreationOrder);

        /// <summary>
        /// Columns, ForeignKeys and Indexes describe one table by name, so a caller can check
        /// TableExists first.
        /// </summary>
        bool TableExists(string table);
        IReadOnlyList<SchemaInfo.Column> Columns(string table);
        IReadOnlyList<SchemaInfo.ForeignKey> ForeignKeys(string table);
        IReadOnlyList<SchemaInfo.Index> Indexes(string table);

        /// <summary>Which tables or columns are autoincrement.</summary>
        IReadOnlyDictionary<string, bool> Autoincrement();

        /// <summary>
        /// The database's version stamp.
        /// </summary>
        long UserVersion();

        /// <summary>
        /// Pairs with UserVersion; it writes the same version stamp that UserVersion reads back.
        /// </summary>
        void SetUserVersion(long version);

        /// <summary>Defer foreign key checks in the current transaction.</summary>
        void DeferForeignKeys();
    }

    /// <summary>
    /// A write transaction on the remote database.
    /// </summary>
    public interface IRemoteWrite : IStatementExecutor, IDisposable
    {
        /// <summary>Commit the write.</summary>
        void Commit(bool appendedOutbox);

        /// <summary>Discard the write.</summary>
        void Rollback();
    }

    /// <summary>
    /// Executes prepared statements.
    /// </summary>
    public interface IStatementExecutor
    {
        /// <summary>A SELECT, its rows read whole.</summary>
        SqlRows Query(SqlStatement statement);

        /// <summary>A SELECT's first cell.</summary>
        object? Scalar(SqlStatement statement);

        /// <summary>
        /// A batch of statements, run in order; returns the rows they changed.
        /// </summary>
        int Execute(IReadOnlyList<SqlStatement> statements);

        /// <summary>A batch of inserts, returning a generated id.</summary>
        long Insert(IReadOnlyList<SqlStatement> statements);
    }

}
namespace QuavaRix.Data.Replication
{
    /// <summary>How one column merges when two devices have changed it.</summary>
    public enum ColumnClass
    {
        /// <summary>A fact recorded once.</summary>
        Field,

        /// <summary>A running total.</summary>
        Accumulator,

        /// <summary>Where something is in a sequence, such as a transfer's state.</summary>
        State,

        /// <summary>Whatever a device says last.</summary>
        LatestWins
    }

    /// <summary>The overall outcome of a feed.</summary>
    public static class FeedStatus
    {
        /// <summary>
        /// The last three values are stored and compared as plain strings, so renaming one changes
        /// what readers of stored feeds see.
        /// </summary>
        public const string Accepted = "accepted";
        public const string Partial = "partial";
        public const string Refused = "refused";
        public const string Master = "master";
    }

    /// <summary>The role a device takes when going back.</summary>
    public enum GoingBackRole
    {
        None, Main, Till, Stopped,

        /// <summary>A PC that only mirrors the shop and never writes to it.</summary>
        Mirror,

        /// <summary>A PC taken out of the shop.</summary>
        Removed
    }

    /// <summary>
    /// Receives the changes an import produced.
    /// </summary>
    public interface IChangeSink
    {
        /// <summary>The writer the session's changes belong to.</summary>
        long WriterOf(DbSession session);

        /// <summary>
        /// Takes every change an import produced in one call, within the same session WriterOf is
        /// asked about.
        /// </summary>
        void Accept(DbSession session, ChangeSet changes);
    }

    /// <summary>
    /// The half of a merge that looks at more than one table at once.
    /// </summary>
    public interface IMasterRules
    {
        /// <summary>Recompute what depends on the merged changes.</summary>
        void Recompute(DbSession session, IReadOnlyList<RowChange> merged);
    }

    /// <summary>The kind of write a row change is.</summary>
    public enum RowOp { Insert, Update, Delete }

    /// <summary>A seat's state.</summary>
    public enum SeatState
    {
        None, Seated, Freed, Moving,

        /// <summary>The seat is gone and no live seat of this device is there to switch to.</summary>
        NotSeated,

        /// <summary>The seat is gone; another live seat of this device can be switched to.</summary>
        Removed,

        /// <summary>The seat is sending its last changes before it is given up.</summary>
        Drain,

        /// <summary>The seat is frozen: nothing can be saved on this PC.</summary>
        Locked,

        /// <summary>The seat this PC holds: the same state as <see cref="Seated"/>.</summary>
        Held = Seated
    }

    /// <summary>
    /// A feed issue's state.
    /// </summary>
    public static class IssueStates
    {
        /// <summary>Not answered yet.</summary>
        public const string Open = "open";

        /// <summary>Settled.</summary>
        public const string Resolved = "resolved";

        /// <summary>Acknowledged by the operator.</summary>
        public const string Seen = "seen";
    }

    /// <summary>
    /// Stable codes a sync feed merge reports a refused change under.
    /// </summary>
    public static class SyncCodes
    {
        /// <summary>
        /// These codes are stable strings that leave this process with refused changes, so an
        /// existing value must not be renamed.
        /// </summary>
        public const string UnknownWriter  = "sync.writer_unknown";
        public const string RetiredWriter  = "sync.writer_retired";
        public const string NotOwner       = "sync.not_owner";
        public const string WrongBlock     = "sync.wrong_block";
        public const string CloudOnly      = "sync.cloud_only";
        public const string StateMoved     = "sync.state_moved";
        public const string FieldChanged   = "sync.field_changed";
        public const string DeletedChanged = "sync.deleted_changed";
        public const string RowGone        = "sync.row_gone";
        public const string IdTaken        = "sync.id_taken";
        public const string Spills         = "sync.spills";
        public const string CannotApply    = "sync.cannot_apply";
        public const string BadChange      = "sync.bad_change";
        public const string UnknownTable   = "sync.unknown_table";
        public const string Duplicate      = "sync.duplicate";
    }

}
namespace QuavaRix.Data.Server
{
    /// <summary>Runs the elevated repair.</summary>
    public interface IElevatedSetup
    {
        /// <summary>
        /// The int returned next to the result is extra detail from the run, reported beside how it
        /// ended.
        /// </summary>
        Task<(ElevatedRunResult, int)> RunRepairAsync(CancellationToken ct);
    }

    /// <summary>Checks whether a PostgreSQL server is present.</summary>
    public interface IServerProbe
    {
        /// <summary>
        /// The probe's result, plus detail on what happened.
        /// </summary>
        (ProbeResult Result, string Detail) Probe(string connectionString);
        /// <summary>
        /// Only tells whether something holds the port; Probe is what says whether it is
        /// PostgreSQL.
        /// </summary>
        bool IsListening(int port);
    }

    /// <summary>Asks and starts Windows services.</summary>
    public interface IServiceControl
    {
        /// <summary>
        /// Disabled and Missing appear both as a queried state and as a start result, so a caller
        /// may learn them either way.
        /// </summary>
        ServiceState Query(string service);

        /// <summary>Try to start the service.</summary>
        ServiceStartResult TryStart(string service);
    }

    /// <summary>
    /// Probe's result is read together with its detail string, which says what happened.
    /// </summary>
    public enum ProbeResult
    {
        /// <summary>A PostgreSQL server is there and we are let in.</summary>
        Ok,
        /// <summary>Nothing accepted the connection.</summary>
        Refused,
        /// <summary>What answered was not PostgreSQL.</summary>
        NotPostgres,
        /// <summary>The account or password was refused.</summary>
        SignInRefused,
        /// <summary>The server is there but the shop's database isn't on it.</summary>
        DatabaseMissing,
        /// <summary>The server is still starting up.</summary>
        Starting,
        /// <summary>Nothing answered in time.</summary>
        Timeout,
        /// <summary>Something else.</summary>
        Other
    }

    /// <summary>
    /// What keeps the app from reaching its database server.
    /// </summary>
    public enum ServerProblem
    {
        /// <summary>
        /// Nothing stands between the app and its server.
        /// </summary>
        None,

        /// <summary>The server was never installed.</summary>
        NotSetUp,

        /// <summary>Installing ran but the server never became usable.</summary>
        SetupFailed,

        /// <summary>The installed files are gone.</summary>
        ProgramMissing,

        /// <summary>The server's service is gone from Windows.</summary>
        ServiceMissing,

        /// <summary>The server's service is switched off.</summary>
        ServiceDisabled,

        /// <summary>The server's service is installed but not running.</summary>
        ServiceStopped,

        /// <summary>The service is starting and not letting anyone in yet.</summary>
        ServiceStarting,

        /// <summary>Something else owns the server's port.</summary>
        PortTaken,

        /// <summary>Nothing at those settings answered.</summary>
        NotAnswering,

        /// <summary>The server answered, but the sign-in was refused.</summary>
        SignInRefused,

        /// <summary>The server answered, but there is no database of the shop's there.</summary>
        DatabaseMissing,

        /// <summary>The server holds a different shop.</summary>
        OtherShop,

        /// <summary>None of the known situations.</summary>
        Unknown
    }

    /// <summary>
    /// StartPending and StopPending mark a service between states, neither running nor stopped.
    /// </summary>
    public enum ServiceState   { Missing, Stopped, StartPending, Running, StopPending, Disabled, Unknown }
    public enum ServiceStartResult { Started, AccessDenied, Disabled, Missing, Failed }

    /// <summary>How an elevated run ended.</summary>
    public enum ElevatedRunResult
    {
        Completed, Failed, Declined, ScriptMissing,

        /// <summary>The account lost its administrator rights; nothing was changed.</summary>
        AdminRightsRemoved,

        /// <summary>The same outcome as <see cref="Completed"/>.</summary>
        Succeeded = Completed,

        /// <summary>Windows asked and was told No; the same outcome as <see cref="Declined"/>.</summary>
        RejectedByUser = Declined,
        NoConsent = Declined,
        Cancelled = Declined,

        /// <summary>The repair step is not on this PC; the same outcome as <see cref="ScriptMissing"/>.</summary>
        NotInstalled = ScriptMissing,
        CouldNotStart = ScriptMissing
    }
}
