using System.Collections.Concurrent;
using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Counters.Host;

/// <summary>An open host-hosted till transaction: one
/// <c>BeginWrite</c> transaction on a dedicated thread, held across its statements, ended by commit.
/// Single-flight is enforced by the hub (one per till), so there is no transaction queue to age.</summary>
internal sealed class HostTransaction
{
    private readonly BlockingCollection<Work> _queue = new();
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<DateTimeOffset> _now;

    /// <summary>Sync-origin coverage the counter declared it holds, recorded with the
    /// commit into <c>tillsync</c> so the reconnect refed-backfill is exact.</summary>
    public List<(string Origin, long Counter)> Origins { get; } = [];
    /// <summary>Idempotency results keyed for reuse: a duplicate CommitPayment's second
    /// apply and the CompleteSale-then-CommitPayment combo replay the first result without
    /// re-running. Key = the caller's key.</summary>
    public ConcurrentDictionary<string, object?> KeyedResults { get; } = new(StringComparer.Ordinal);

    public string Id { get; }
    public object Owner { get; }
    public string CounterId { get; }
    private long _lastActivityTicks;
    public DateTimeOffset LastActivity => new(Interlocked.Read(ref _lastActivityTicks), TimeSpan.Zero);
    /// <summary>True while a statement is executing or marshalling a reply — never snatch.</summary>
    public bool IsBusy => Volatile.Read(ref _busy) > 0 || _queue.Count > 0;
    public bool IsFinished => _finished.Task.IsCompleted;
    /// <summary>Completed when the transaction thread has fully ended (committed, rolled back, or
    /// snatched). <see cref="CommitAsync"/>'s reply can arrive before the thread finishes the rest
    /// of its holds and its <c>Pop</c>; anything gating on the till's monitor being free again —
    /// <c>ExportToBackupAsync</c> — must wait on this, not on the reply.</summary>
    public Task Finished => _finished.Task;
    private int _busy;
    private volatile bool _abandoned;

    private HostTransaction(string id, object owner, string counterId, Func<DateTimeOffset> now)
    {
        Id = id; Owner = owner; CounterId = counterId; _now = now;
        Touch();
    }

    /// <summary>Starts the transaction thread, begins the write transaction on it, and returns once the
    /// session is published — the caller may run statements immediately (queue-order is the liveness guard).</summary>
    public static async Task<HostTransaction> BeginAsync(AgroDatabase database, string id, object owner,
        string counterId, Func<DateTimeOffset> now, Action<DbSession>? prepare = null)
    {
        var txn = new HostTransaction(id, owner, counterId, now);
        // The thread is held for the transaction's whole life, because the Write callback blocks
        // on the queue until a commit or rollback arrives. IsBackground stops an open transaction
        // from keeping the process alive.
        var thread = new Thread(() => txn.Run(database, prepare))
        {
            IsBackground = true,
            Name = "QuavaRix till transaction " + id,
        };
        thread.Start();
        // Awaiting _ready means the caller gets the transaction only once the write transaction is
        // open. It throws if opening fails.
        await txn._ready.Task.ConfigureAwait(false);
        return txn;
    }

    /// <summary>Runs one statement in the transaction on its thread.</summary>
    public Task<object?> RunAsync(Func<DbSession, object?> statement)
        => Enqueue(new Statement(statement));

    public Task<object?> CommitAsync(bool appendedOutbox = false, string? key = null, Action<DbSession>? beforeCommit = null)
        => Enqueue(new Commit(appendedOutbox, key, beforeCommit));
    public Task<object?> RollbackAsync() => Enqueue(new Rollback());

    /// <summary>Snatch or shutdown: stop accepting work, roll back whatever is queued, and
    /// let the thread end with the transaction never committed.</summary>
    public void Abandon()
    {
        _abandoned = true;
        try
        {
            _queue.Add(new Rollback());
            // After CompleteAdding, later Enqueue calls fail at once with Gone. The catch covers a
            // repeated Abandon or a queue the thread has already closed.
            _queue.CompleteAdding();
        }
        catch (InvalidOperationException) { }
    }

    private Task<object?> Enqueue(Work work)
    {
        // Touching at submit time restarts the idle clock when work arrives, not only when it
        // starts running.
        Touch();
        try { _queue.Add(work); }
        catch (InvalidOperationException) { work.Done.TrySetException(Gone()); }
        return work.Done.Task;
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivityTicks, _now().UtcTicks);

    private void Run(AgroDatabase database, Action<DbSession>? prepare)
    {
        Commit? commit = null;
        try
        {
            database.Write(session =>
            {
                // Staged into tillsync by the shared commit path once the env exists.
                session.CommitOrigin = CounterId;
                session.ChangedTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                prepare?.Invoke(session);
                // _ready completes only inside the Write callback, after the transaction is open
                // and prepare has run. Statements the caller enqueues therefore always run within
                // it.
                _ready.TrySetResult();
                // An Abandon that raced BeginAsync is honoured before any queued work runs. The
                // caller already holds the transaction, and the finally block below fails its
                // queued work with Gone.
                if (_abandoned) throw new RollbackSignal();

                foreach (var work in _queue.GetConsumingEnumerable())
                {
                    // _busy feeds IsBusy while an item runs. The finally decrements it even when
                    // the item ends the transaction.
                    Interlocked.Increment(ref _busy);
                    try
                    {
                        Touch();
                        switch (work)
                        {
                            case Statement s:
                                try { s.Done.TrySetResult(s.Run(session)); }
                                catch (Exception ex) when (ex is not RollbackSignal) { s.Done.TrySetException(ex); }
                                break;
                            case Commit commit1:
                                commit = commit1;
                                // The JS envelope turns a recoverable sqlite failure into a thrown
                                // DomainException, which the shared path surfaces as {refused} with the
                                // staging undone. Here an abort is the
                                // host's narrow counterpart: the dedup rehearsal raced a peer commit — the
                                // counter retries under a fresh transaction and sees that peer's dedup row.
                                if (session.IsAborted) return;
                                if (commit1.AppendedOutbox) session.MarkOutboxAppended();
                                // One sync-log position per committed write statement — same rule as the
                                // main counter, and why these writes now exist on the host at all.
                                CounterRegistry.RecordOrigins(session, Origins, CounterId);
                                if (commit1.Key != null)
                                    // Same counter env as COMPLETEBILL/PAYSALES (CounterRegistry.RecordCommit).
                                    CounterRegistry.RecordCommit(session, commit1.Key, CounterId, _now());
                                commit1.BeforeCommit?.Invoke(session);
                                // Returning from the callback lets database.Write commit. The
                                // commit's reply is set only after Write returns, so the reply
                                // follows the commit. Work queued behind the commit is never run;
                                // the finally block fails it with Gone.
                                return;
                            case Rollback r:
                                r.Done.TrySetResult(null);
                                // Done is set before the throw because the throw skips any later
                                // reply. The signal unwinds Write without committing and is caught
                                // below as a quiet end.
                                throw new RollbackSignal();
                        }
                    }
                    finally
                    {
                        Interlocked.Decrement(ref _busy);
                        Touch();
                    }
                }
                throw new RollbackSignal(); // queue completed without a terminator: treat as rollback
            });
            // Reached for both the success path AND a pre-commit abort (the dedup-rehearsal race-loser
            // above): `return`ing out of the `switch` exits the whole `foreach`, so this always runs —
            // a failed rehearsal always reports {dedupHit:false} here, never a Gone reply.
            commit?.Done.TrySetResult(null);
        }
        catch (RollbackSignal) { /* ended without committing: nothing was written */ }
        catch (Exception ex)
        {
            // If this fails before _ready is set, BeginAsync throws this exception. After that
            // point the TrySet is a no-op, and only a pending commit sees the error.
            _ready.TrySetException(ex);
            commit?.Done.TrySetException(ex);
        }
        finally
        {
            // CompleteAdding comes first so that an Enqueue racing this block fails with Gone
            // rather than landing in a queue nobody reads.
            _queue.CompleteAdding();
            foreach (var leftover in _queue)
                leftover.Done.TrySetException(Gone());
            // This guarantees BeginAsync never waits forever. If _ready is already set, the call
            // does nothing.
            _ready.TrySetException(Gone());
            _finished.TrySetResult();
        }
    }

    /// <summary>Recoverable by retrying fresh. Errors.html maps the kind — never render
    /// either sentence; it names actions a till can do.</summary>
    internal static DomainException Gone() => new(
        "txn_gone",
        "This sale took too long and was cancelled by the main counter. Nothing was saved — please enter it again.");

    private abstract class Work
    {
        public TaskCompletionSource<object?> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Statement(Func<DbSession, object?> run) : Work
    {
        public object? Run(DbSession session) => run(session);
    }

    private sealed class Commit(bool appendedOutbox, string? key, Action<DbSession>? beforeCommit) : Work
    {
        public bool AppendedOutbox { get; } = appendedOutbox;
        public string? Key { get; } = key;
        public Action<DbSession>? BeforeCommit { get; } = beforeCommit;
    }

    private sealed class Rollback : Work;

    private sealed class RollbackSignal : Exception;
}
