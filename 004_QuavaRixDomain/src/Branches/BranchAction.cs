using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Audit;

namespace QuavaRix.Domain.Branches;

/// <summary>
/// What a user may do with stock transfers between branches: send them from
/// this register's branch, receive them, or see every branch.
/// </summary>
public enum BranchAction
{
    /// <summary>
    /// Stock-transfer permissions, checked separately from AppAction.
    /// </summary>
    SendTransfers,

    ReceiveTransfers,

    AllBranches,
}
