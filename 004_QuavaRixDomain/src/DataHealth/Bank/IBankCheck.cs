/*
 * Defines a bank data check: identifying texts plus a Run against a caller-supplied database
 * session.
 */
using QuavaRix.Data;

namespace QuavaRix.Domain.DataHealth.Bank;

public interface IBankCheck
{
    string Code { get; }

    string BugId { get; }

    string Title { get; }

    string Explanation { get; }

    BankCheckResult Run(DbSession session);
}
