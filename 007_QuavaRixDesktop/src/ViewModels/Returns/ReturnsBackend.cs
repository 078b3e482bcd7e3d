using QuavaRix.Data;
using QuavaRix.Desktop.Services;
using QuavaRix.Desktop.ViewModels.Sales;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Adjustments;
using QuavaRix.Domain.OpenReturns;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Desktop.ViewModels.Returns;

/// <summary>
/// The desktop's adapter onto the returns domain (<see cref="ReturnService"/>): opens the
/// return dialog for the signed-in cashier and records the result. The business rules
/// live in the domain tier.
/// </summary>
public sealed class ReturnsBackend
{
    private readonly Func<AgroDatabase> _database;

    /// <param name="database">The open shop database, or <c>null</c> when it isn't open
    /// yet (the login screen). Resolved per call, so opening the shop's data later works.</param>
    public ReturnsBackend(Func<AgroDatabase> database) => _database = database;

    /// <summary>The message thrown when the shop's database is not open.</summary>
    public const string NotOpenMessage =
        "The shop's data is not open yet, so returns cannot be recorded. Close QuavaRix and open it again.";

    /// <summary>A backend over one database — tests and tools.</summary>
    public static ReturnsBackend Over(AgroDatabase database) => new(() => database);

    /// <summary>
    /// Evaluated on every use, never cached, so a database opened after construction is picked up
    /// and one that is not open yet fails with NotOpenMessage rather than a null reference.
    /// </summary>
    private AgroDatabase Db => _database() ?? throw new InvalidOperationException(NotOpenMessage);
    /// <summary>
    /// A fresh ReturnService per call, bound to whichever database is open at that moment; nothing
    /// is held between calls.
    /// </summary>
    private ReturnService Service => new(Db);

    /// <summary>
    /// Opens the return dialog on a sale (retail) or purchase (wholesale) bill, or a new
    /// one when <paramref name="billId"/> is 0, for the signed-in cashier. Throws
    /// <see cref="AuthorizationException"/> when that entry point is not open to them in
    /// that book.
    /// </summary>
    public ReturnDialog Open(SignedInUser user, ReturnEntryPoint entry, bool wholesale, long billId)
    {
        // The signed-in user is converted into the domain's account and permissions on every call,
        // so rights are checked by the domain against the current user, not a stored copy.
        var (account, permissions) = DomainUser.From(user);
        // A billId of 0 opens a new dialog rather than an existing bill; the wholesale flag picks
        // the purchase book, otherwise the sale book.
        return Service.OpenDialog(account, permissions, entry, ReturnBook.For(wholesale), billId);
    }

    /// <summary>
    /// Records a return the dialog built; throws when the entry point is not open to the
    /// user in that book.
    /// </summary>
    public SaleReturn Record(SignedInUser user, ReturnEntryPoint entry, ReturnDialog dialog)
    {
        var (account, permissions) = DomainUser.From(user);
        // The extra arguments passed to the domain are fixed here, so every return recorded from
        // the desktop goes through with the same settings.
        return Service.Record(account, permissions, entry, dialog, null, true);
    }

    /// <summary>
    /// Opens a bill on the post-print rectification surface (correct/pay/cancel, a
    /// distinct surface from the return-items surface). Throws
    /// <see cref="AuthorizationException"/> when the signed-in user may not price-correct.
    /// </summary>
    public AdjustableBill OpenAdjustment(SignedInUser user, long billId, bool wholesale = false)
    {
        var (account, permissions) = DomainUser.From(user);
        // The adjustment surface defaults to the retail book when wholesale is not given.
        return new BillAdjustmentService(Db).Open(account, permissions, billId, wholesale);
    }

    /// <summary>
    /// Cancels a price adjustment through the door, restoring its captured prior totals.
    /// Throws <see cref="AuthorizationException"/> when the user may not price-correct.
    /// </summary>
    public BillAdjustment CancelAdjustment(SignedInUser user, string uuid, string reason)
    {
        var (account, permissions) = DomainUser.From(user);
        return new BillAdjustmentService(Db).Cancel(account, permissions, uuid, reason);
    }

    /// <summary>
    /// Records a post-print rectification (correction/change/payment/cancellation); throws
    /// <see cref="AuthorizationException"/> when the user may not price-correct.
    /// </summary>
    public BillAdjustment RecordAdjustment(SignedInUser user, BillAdjustmentDraft draft)
    {
        var (account, permissions) = DomainUser.From(user);
        return new BillAdjustmentService(Db).Record(account, permissions, draft);
    }

    /// <summary>
    /// The open-return surface — recording a return on voucher-less goods into the chosen
    /// party's open balance — wired to <see cref="OpenReturnService"/> on the signed-in
    /// cashier's door for <paramref name="book"/>. The surface carries it as delegates, so
    /// the presentation layer takes domain values back and forth.
    /// </summary>
    public OpenReturnCalls OpenReturnCalls(SignedInUser user, OpenReturnBook? book = null)
    {
        // A missing book means retail; the resolved book is captured once so every delegate below
        // and the returned calls agree on it.
        var book_ = book ?? OpenReturnBook.Retail;
        var (account, permissions) = DomainUser.From(user);
        // The local function builds a new service on each delegate call, so each lookup or record
        // reads the database open at that time, not at wiring time.
        OpenReturnService Service() => new(Db, book_);
        // The delegates close over the account and permissions taken now, so a later change of
        // signed-in user needs a new OpenReturnCalls.
        return new OpenReturnCalls(
            Parties: q => book_.IsWholesale
                ? Service().Shops(account, permissions, q).Select(OpenReturnParty.From).ToList()
                : Service().Customers(account, permissions, q).Select(OpenReturnParty.From).ToList(),
            Products: q => Service().Products(account, permissions, q),
            Product: (p, product) => Service().Product(account, permissions, p, product),
            RateFor: (p, product) => Service().RateFor(p, product),
            Record: draft => Service().Record(account, permissions, draft),
            book_);
    }

    /// <summary>The open returns, at most 200.</summary>
    public IReadOnlyList<OpenReturn> OpenReturns(SignedInUser user, OpenReturnBook? book = null)
    {
        var (account, permissions) = DomainUser.From(user);
        // The book goes to the domain as given, possibly null, unlike the Shows and May checks
        // below which default it to retail; the list is capped at 200 rows.
        return new OpenReturnService(Db, book).List(account, permissions, 200);
    }

    /// <summary>Cancels an open return. Returns <c>true</c> when one was cancelled.</summary>
    public bool CancelOpenReturn(SignedInUser user, string uuid, OpenReturnBook? book = null)
    {
        var (account, permissions) = DomainUser.From(user);
        // The domain returns the cancelled record or null; null, meaning nothing was cancelled,
        // becomes false.
        return new OpenReturnService(Db, book).Cancel(account, permissions, uuid) is not null;
    }

    /// <summary>Whether the signed-in user may record on the open-return surface
    /// on <paramref name="book"/> — the per-kind door. Shown only for a real cashier.</summary>
    public static bool ShowsOpenReturn(SignedInUser? user, OpenReturnBook? book = null)
    {
        // No signed-in user means the surface is hidden; it never throws here.
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return OpenReturnService.MayRecord(account, permissions, book ?? OpenReturnBook.Retail);
    }

    /// <summary>Whether the signed-in user may see the list of open returns on
    /// <paramref name="book"/>. Shown only for a real cashier.</summary>
    public static bool ShowsOpenReturnsList(SignedInUser? user, OpenReturnBook? book = null)
    {
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return OpenReturnService.MayList(account, permissions, book ?? OpenReturnBook.Retail);
    }

    /// <summary>Whether the signed-in user may cancel open returns on <paramref name="book"/>.</summary>
    public static bool MayCancelOpenReturn(SignedInUser? user, OpenReturnBook? book = null)
    {
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return OpenReturnService.MayCancel(account, permissions, book ?? OpenReturnBook.Retail);
    }

    /// <summary>Whether the signed-in user may use the post-print rectification surface —
    /// the <see cref="AdjustmentModule"/> launcher is shown only to them.</summary>
    public static bool ShowsAdjust(SignedInUser? user)
    {
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return BillAdjustmentService.MayAdjust(account, permissions);
    }

    /// <summary>Whether the signed-in user may use this surface — the launcher is shown
    /// only to users who can, and the entry is refused again through the door.</summary>
    public static bool ShowsReturn(SignedInUser? user)
    {
        // Hiding the launcher is only the first gate: Open and Record check the same rights again
        // in the domain and throw AuthorizationException.
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return ReturnService.ShowsReturn(account, permissions);
    }

    /// <summary>Whether the signed-in user may see the returns of a bill and cancel one.</summary>
    public static bool ShowsReturnsList(SignedInUser? user)
    {
        if (user is null) return false;
        var (account, permissions) = DomainUser.From(user);
        return ReturnService.ShowsReturnsList(account, permissions);
    }

    /// <summary>The returns made against a bill.</summary>
    public IReadOnlyList<ReturnsListRow> List(
        SignedInUser user, ReturnEntryPoint entry, bool wholesale, long billId)
    {
        var (account, permissions) = DomainUser.From(user);
        return Service.ListReturns(account, permissions, entry, ReturnBook.For(wholesale), billId);
    }

    /// <summary>Cancels a return; throws when the entry point is not open to the user in
    /// that book. Returns <c>true</c> when one was cancelled.</summary>
    public bool Cancel(
        SignedInUser user, ReturnEntryPoint entry, bool wholesale, long returnId)
    {
        var (account, permissions) = DomainUser.From(user);
        return Service.Cancel(account, permissions, entry, ReturnBook.For(wholesale), returnId);
    }

    /// <summary>The plain reason the cashier's code does not carry the action — the sentence
    /// printed on a refused cancellation — kept with the door's decision.</summary>
    internal static string DeleteSaleDenial =>
        Permissions.DenialReason(AppAction.DeleteSale);
}
