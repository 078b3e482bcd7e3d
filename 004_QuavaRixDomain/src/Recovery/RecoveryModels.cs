using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Recovery;

/// <summary>A dated promise to pay, as stored in <c>recovery_promises</c>.</summary>
/// <param name="Id"><c>recovery_promises.id</c>.</param>
/// <param name="CustomerId"><c>recovery_promises.customer_id</c>, the customer being chased.</param>
/// <param name="DueDate">The day the promise falls due.</param>
/// <param name="Amount">Promised amount.</param>
/// <param name="PaidAmount">Amount credited against the promise so far.</param>
/// <param name="Status"><c>recovery_promises.status</c>, parsed by <see cref="PromiseStatuses"/>.</param>
/// <param name="RawStatus">Exactly what the database holds, kept for diagnostics.</param>
/// <param name="Note">Free-text note captured with the promise.</param>
/// <param name="PreviousPromiseId">The promise this one was rescheduled from, if any.</param>
/// <param name="SettledAt">When the promise was settled; <c>null</c> when not set.</param>
/// <param name="CreatedAt">Creation time as text. An absent value reads as empty.</param>
/// <param name="CreatedBy">The user who recorded the promise, when that was known.</param>
public sealed record RecoveryPromise(
    long Id,
    long CustomerId,
    DateOnly DueDate,
    decimal Amount,
    decimal PaidAmount,
    PromiseStatus Status,
    string RawStatus,
    string Note,
    long? PreviousPromiseId,
    DateTime? SettledAt,
    string CreatedAt,
    long? CreatedBy)
{
    /// <summary>Whether this promise is still open, has nothing paid against it, and its due date has passed by <paramref name="today"/>.</summary>
    public bool IsOverdueOn(DateOnly today) =>
        Status == PromiseStatus.Open && PaidAmount <= 0m && DueDate < today;

    /// <summary>Whether this promise is still open and falls due on <paramref name="day"/>.</summary>
    public bool IsDueOn(DateOnly day) => Status == PromiseStatus.Open && DueDate == day;

    /// <summary>Whole calendar days from <see cref="DueDate"/> to <paramref name="today"/>; negative when the due date is still ahead.</summary>
    public int DaysLate(DateOnly today) => today.DayNumber - DueDate.DayNumber;

    /// <summary>Reads a <c>recovery_promises</c> row as it is selected everywhere in this module.</summary>
    public static RecoveryPromise FromRow(DbRow r) => new(
        r.Long("id"),
        r.Long("customer_id"),
        LegacyDates.TryParse(r.Text("due_date")) is { } due
            ? DateOnly.FromDateTime(due)
            : throw new FormatException($"recovery_promises.due_date '{r.Text("due_date")}' is not a date."),
        r.Dec("amount"),
        r.Dec("paid_amount"),
        PromiseStatuses.Parse(r.Text("status")),
        r.Text("status"),
        r.Text("note"),
        r.NullableLong("previous_promise_id"),
        r.Date("settled_at"),
        r.TextOrEmpty("created_at"),
        r.NullableLong("created_by"));
}

/// <summary>A promise joined to the customer it is owed by, as the recovery screens list them.</summary>
/// <param name="Promise">The promise itself.</param>
/// <param name="CustomerName">The customer's name.</param>
/// <param name="Phone">The customer's phone number.</param>
/// <param name="Village">The customer's village.</param>
/// <param name="Balance">The customer's outstanding balance.</param>
public sealed record PromiseRow(RecoveryPromise Promise, string CustomerName, string Phone, string Village, decimal Balance);

/// <summary>The home screen's recovery tiles: how many promises are due today, how many are
/// overdue, and their amount.</summary>
public sealed record PromiseCounts(int DueToday, int Overdue, decimal Amount);

/// <summary>The outcome of adding a promise.</summary>
/// <param name="PromiseId">The newly inserted <c>recovery_promises.id</c>.</param>
/// <param name="ClosedPromiseId">The promise that was closed along with it; <c>null</c> when nothing was closed.</param>
/// <param name="ClosedAs">How the closed promise ended; <c>null</c> when nothing was closed.</param>
public sealed record PromiseAdded(long PromiseId, long? ClosedPromiseId, PromiseStatus? ClosedAs);

/// <summary>What crediting a promise did: the promise, the amount paid against it before and
/// after, and the status it ended in.</summary>
public sealed record PromiseCredit(long PromiseId, decimal PaidBefore, decimal PaidAfter, PromiseStatus SettledAs);
