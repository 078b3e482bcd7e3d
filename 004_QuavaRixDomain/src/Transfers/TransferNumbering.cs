using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Branches;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Settings;
using QuavaRix.Domain.Sync;

namespace QuavaRix.Domain.Transfers;

/// A sent transfer's number — `TR-<series>-<n>`.
///
/// The series is this branch's writer series when it has one; otherwise the `invoice_prefix`;
/// and when that is empty or the default one, the branch's own code, since one database can hold
/// transfers from several branches and a bare running number would be unreadable.
public static class TransferNumbering
{
    /// The transfer HEAD a branch numbers with — `TR-<series>`.
    public static string Head(DbSession session, long branch)
    {
        // A writer series wins over any prefix setting, so branches that have one never fall
        // through to the invoice prefix.
        if (WriterSeries.Of(session) is { } mine)
        {
            return "TR-" + mine.Head;
        }

        // A missing setting counts as empty, so it takes the same branch-code path as a blank or
        // "INV" prefix.
        string raw = DartText.Trim(SettingsRepository.Get(session, "invoice_prefix") ?? string.Empty);
        // Example: prefix "INV" on a branch whose code is "NRT" gives "TR-NRT"; a prefix "ABC"
        // gives "TR-ABC".
        string head = raw.Length == 0 || raw == "INV"
            ? BranchStore.Find(session, branch)?.Code ?? BranchStore.DefaultCode(branch)
            : raw;
        return "TR-" + head;
    }

    /// The next transfer number to write on a SENT transfer — `<head>-<n>`.
    public static string Next(DbSession session, long branch) =>
        DocumentSeries.Next(session, TransferRepository.Table, "transfer_no", Head(session, branch) + "-", 5);
}
