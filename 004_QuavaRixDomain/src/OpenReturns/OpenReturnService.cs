using System;
using System.Collections.Generic;
using System.Linq;
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Returns;

namespace QuavaRix.Domain.OpenReturns;

/// <summary>
/// Everything the open-return page needs: looking up customers, shops and products, a product's default rate and
/// batches, recording a return, and listing or cancelling recorded ones — each gated on the caller's permissions.
/// Parameterised over one <see cref="OpenReturnBook"/>; the default is <see cref="OpenReturnBook.Retail"/>.
/// </summary>
public sealed class OpenReturnService
{
    private readonly AgroDatabase _database;
    private readonly OpenReturnBook _book;

    public OpenReturnService(AgroDatabase database, OpenReturnBook? book = null)
    {
        _database = database;
        // With no book given, the service records into the retail book, matching the parameterless
        // May overloads.
        _book = book ?? OpenReturnBook.Retail;
    }

    /// <summary>The return book this service records into; <see cref="OpenReturnBook.Retail"/> by default.</summary>
    public OpenReturnBook Book => _book;

    /// <summary>Whether <paramref name="user"/> may record open returns (route and return authority together).</summary>
    public static bool MayRecord(UserAccount? user, Permissions? permissions)
        => MayRecord(user, permissions, OpenReturnBook.Retail);

    /// <summary>Whether <paramref name="user"/> may record returns into <paramref name="book"/> (route and return authority together).</summary>
    public static bool MayRecord(UserAccount? user, Permissions? permissions, OpenReturnBook? book)
        => user is not null && permissions is not null && book is not null
           && permissions.Can(user, book.Route)
           && permissions.Can(user, AppAction.CreateSaleReturn);

    /// <summary>Whether <paramref name="user"/> may list and cancel open returns (route and cancel authority together).</summary>
    public static bool MayCancel(UserAccount? user, Permissions? permissions)
        => MayCancel(user, permissions, OpenReturnBook.Retail);

    /// <summary>Whether <paramref name="user"/> may list and cancel returns in <paramref name="book"/> (route and cancel authority together).</summary>
    public static bool MayCancel(UserAccount? user, Permissions? permissions, OpenReturnBook? book)
        => user is not null && permissions is not null && book is not null
           && permissions.Can(user, book.Route) && permissions.CanCancelReturn(user);

    /// <summary>Whether <paramref name="user"/> may reach the page at all — recording or taking one back down.</summary>
    public static bool MayList(UserAccount? user, Permissions? permissions) => MayRecord(user, permissions) || MayCancel(user, permissions);

    /// <summary>Whether <paramref name="user"/> may reach <paramref name="book"/> at all — recording or taking one back down.</summary>
    public static bool MayList(UserAccount? user, Permissions? permissions, OpenReturnBook? book)
        => MayRecord(user, permissions, book) || MayCancel(user, permissions, book);

    /// <summary>
    /// The customer pick's search — the twelve most recent customers for a blank query, a search otherwise.
    /// </summary>
    public IReadOnlyList<Customer> Customers(UserAccount? user, Permissions? permissions, string? text)
    {
        RequireRecord(user, permissions);
        string query = DartText.Trim(text);
        CustomerRepository repository = new(_database);
        return query.Length == 0 ? repository.GetRecent(12) : repository.Search(query);
    }

    /// <summary>
    /// The shop pick's search, active shops only — the twelve most recent for a blank query, a search otherwise.
    /// </summary>
    public IReadOnlyList<Shop> Shops(UserAccount? user, Permissions? permissions, string? text)
    {
        RequireRecord(user, permissions);
        string query = DartText.Trim(text);
        ShopRepository repository = new(_database);
        // The active filter runs after the repository's twelve-row cap, so a blank query can show
        // fewer than twelve shops when some of the recent ones are inactive.
        return (query.Length == 0 ? repository.GetRecent(12) : repository.Search(query)).Where(s => s.IsActive).ToList();
    }

    /// <summary>
    /// The product pick's search — except that a barcode matching a product returns that product alone, so a
    /// scanner typing into the field works. A blank query returns nothing.
    /// </summary>
    public IReadOnlyList<Product> Products(UserAccount? user, Permissions? permissions, string? text)
    {
        RequireRecord(user, permissions);
        string query = DartText.Trim(text);
        // A blank query returns an empty list without touching the database, unlike customers and
        // shops, which fall back to recent rows.
        if (query.Length == 0)
            return [];
        ProductRepository repository = new(_database);
        // An exact barcode hit wins over the text search and is returned alone, so a scanned code
        // yields one product rather than every product whose name or code merely contains the
        // digits.
        Product? scanned = repository.GetByBarcode(query);
        return scanned is not null ? [scanned] : repository.Search(query);
    }

    /// <summary>
    /// One product with its default rate (<see cref="OpenReturnRepository.DefaultRateFor"/>) and its batches
    /// (<see cref="OpenReturnRepository.Batches"/>). Null when the product is gone.
    /// </summary>
    public ReturnProduct? Product(UserAccount? user, Permissions? permissions, long? customerId, long productId)
    {
        RequireRecord(user, permissions);
        // The product, its rate and its batches are read in one session, so all three come from
        // the same view of the data.
        return _database.Read(session =>
        {
            Product? product = ProductRepository.Find(session, productId);
            return product is null ? null
                : new ReturnProduct(product, OpenReturnRepository.DefaultRateFor(session, _book, customerId, productId),
                    OpenReturnRepository.Batches(session, productId));
        });
    }

    /// <summary>
    /// The default rate to return a product for a customer, as <see cref="OpenReturnRepository.DefaultRateFor"/>
    /// gives it.
    /// </summary>
    public DefaultRate RateFor(long? customerId, long productId)
        => _database.Read(session => OpenReturnRepository.DefaultRateFor(session, _book, customerId, productId));

    /// <summary>
    /// Checks and records one open return in a single write, numbered from the book's prefix, and returns it.
    /// </summary>
    public OpenReturn Record(UserAccount? user, Permissions? permissions, OpenReturnDraft draft)
    {
        // The draft is checked for null before permissions, so a missing draft is an argument
        // error whatever the caller's rights.
        ArgumentNullException.ThrowIfNull(draft);
        RequireRecord(user, permissions);
        // Rules are checked against this service's book before the write opens, so an invalid
        // draft never starts a transaction.
        OpenReturnRules.Check(draft, _book);
        // The number is drawn inside the same write session as the insert, so allocating it and
        // saving the return succeed or fail together. The writer's series qualifier is passed only
        // when one exists; otherwise null goes through.
        return _database.Write(session => OpenReturnRepository.InsertWithin(session, _book, draft,
            ReturnNumbers.Short(session, _book.Table, _book.NumberPrefix, WriterSeries.Of(session)?.Qualifier), user!.Id));
    }

    /// <summary>
    /// Up to <paramref name="limit"/> of the open returns in this service's book. The caller must be allowed to
    /// reach the page at all.
    /// </summary>
    public IReadOnlyList<OpenReturn> List(UserAccount? user, Permissions? permissions, int limit = 200)
    {
        // Listing accepts either authority, because a user who may only cancel still needs to see
        // the returns before taking one down; Record and the lookups demand both.
        if (!MayList(user, permissions, _book))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.CreateSaleReturn));
        return _database.Read(session => OpenReturnRepository.List(session, _book, limit));
    }

    /// <summary>One open return by its UUID, or null.</summary>
    public OpenReturn? Get(string uuid) => _database.Read(session => OpenReturnRepository.Get(session, _book, uuid));

    /// <summary>
    /// Cancels an open return of this service's book in one write and returns it.
    /// </summary>
    public OpenReturn Cancel(UserAccount? user, Permissions? permissions, string uuid)
    {
        // A blank or whitespace UUID throws before the permission check and before any write.
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);
        if (!MayCancel(user, permissions, _book))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.DeleteSale));
        // The user is known to be non-null here because MayCancel returned true, which requires a
        // user.
        return _database.Write(session => OpenReturnRepository.CancelWithin(session, _book, uuid, user!.Id));
    }

    /// <summary>Every page action needs both authorities: the route and creating returns.</summary>
    private void RequireRecord(UserAccount? user, Permissions? permissions)
    {
        // A null permissions object throws an argument error, whereas the static May checks simply
        // answer false.
        ArgumentNullException.ThrowIfNull(permissions);
        // A null user is reported as a route denial, the same as a user who lacks the route.
        if (user is null || !permissions.Can(user, _book.Route))
            throw new DomainException("permission_denied", Permissions.DenialReason(_book.Route));
        if (!permissions.Can(user, AppAction.CreateSaleReturn))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.CreateSaleReturn));
    }
}
