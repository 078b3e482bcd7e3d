using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Banking;

/// Named values for the replication channel. A typo'd event kind means
/// silently nothing; named constants let a typo fail to compile.
public static class BankEvents
{
    /// <summary>
    /// Event kind strings travel over replication. A changed value would no longer match events
    /// already queued or sent.
    /// </summary>
    public const string AccountUpserted = "bank_account.upserted";
    public const string TransactionRecorded = "bank_transaction.recorded";
    public const string TransactionDeleted = "bank_transaction.deleted";

    /// The aggregates of the banking kinds: the conflict rung phrases each;
    /// without the constant a typo is a silent fall-through to the generic
    /// phrase.
    public const string AccountAggregate = "bank_account";
    /// <summary>
    /// Aggregate names pick each kind's conflict phrase; a mismatch falls through to the generic
    /// phrase.
    /// </summary>
    public const string TransactionAggregate = "bank_transaction";
    public const string TransferAggregate = "bank_transfer";

    /// The tables each kind reads.
    internal const string AccountsTable = "bank_accounts";
    internal const string TransactionsTable = "bank_transactions";
}
