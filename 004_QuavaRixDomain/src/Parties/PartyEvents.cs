namespace QuavaRix.Domain.Parties;

using QuavaRix.Data;
using QuavaRix.Domain.Ledger;

/// <summary>Taxonomy + emit helper for party (customer/supplier/shop) outbox events — one place for constants and the snapshot shape.</summary>
public static class PartyEvents
{
    /// <summary>Outbox aggregate type for events concerning parties (<c>customers</c>/<c>suppliers</c>/<c>shops</c>).</summary>
    public const string Aggregate = "party";

    /// <summary>A brand-new party or an edit to a party.</summary>
    public const string Upserted = "party.upserted";

    /// <summary>A supplier linked to an existing owner party.</summary>
    public const string Linked = "party.linked";

    /// <summary>A customer converted into a shop.</summary>
    public const string Converted = "party.converted";

    /// <summary>The <c>kind</c> discriminator for customers.</summary>
    public const string CustomerKind = "customer";

    /// <summary>See <see cref="CustomerKind"/>.</summary>
    public const string SupplierKind = "supplier";

    /// <summary>See <see cref="CustomerKind"/>.</summary>
    public const string ShopKind = "shop";

    /// <summary>
    /// Maps an event kind to its table. An unknown kind throws before any snapshot or outbox row is
    /// written.
    /// </summary>
    internal static string TableOf(string kind) => kind switch
    {
        CustomerKind => "customers",
        SupplierKind => "suppliers",
        ShopKind => "shops",
        _ => throw new ArgumentException("unknown party kind: " + kind, nameof(kind)),
    };

    /// <summary>
    /// A party's full row snapshot; throws if the row is missing inside the current transaction.
    /// </summary>
    internal static Dictionary<string, object?> Party(DbSession session, string kind, long id) =>
        RowSnapshots.Of(session, TableOf(kind), id)
        ?? throw new InvalidOperationException($"{kind} {id} vanished inside its own transaction");

    /// <summary>
    /// The post-write event for a party upsert: the full party row plus the ledger entries
    /// the step wrote, each carrying its full current row.
    /// </summary>
    internal static void AppendUpserted(DbSession session, string kind, long id, string operation, IEnumerable<long> ledgerIds)
    {
        // The snapshot is taken after the caller's writes, so the event carries post-write state.
        // It throws if the row is absent.
        var party = Party(session, kind, id);
        // The outbox entry is keyed by the party's uuid column, which must be non-null for the
        // cast to succeed.
        Outbox.Append(session, Upserted, Aggregate, (string)party["uuid"]!, new
        {
            kind,
            operation,
            party,
            ledger = RowSnapshots.Ledger(session, ledgerIds),
        });
    }

    /// <summary>
    /// The combined-op event for a supplier→owner link: post-write state of both parties,
    /// the relocated ledger entries, and the link ledger entry. The owner kind is encoded in
    /// the payload <c>type</c>.
    /// </summary>
    internal static void AppendLinked(DbSession session, string ownerKind, long ownerId, long supplierId,
                                      string created, IEnumerable<long> movedLedgerIds, long linkLedgerId)
    {
        // The event is keyed by the owner's uuid, not the supplier's, so consumers find the link
        // under the owner party.
        var party = Party(session, ownerKind, ownerId);
        Outbox.Append(session, Linked, Aggregate, (string)party["uuid"]!, new
        {
            type = ownerKind + "_supplier",
            ownerKind,
            party,
            supplier = Party(session, SupplierKind, supplierId),
            created,
            moved = RowSnapshots.Ledger(session, movedLedgerIds),
            link = RowSnapshots.Ledger(session, new[] { linkLedgerId }),
        });
    }

    /// <summary>
    /// The combined-op event for a customer→shop conversion: post-write state of the
    /// customer and the shop, the supplier row when one is given (else <c>null</c>), the
    /// relocated entries, and the conversion ledger entry.
    /// </summary>
    internal static void AppendConverted(DbSession session, long customerId, long shopId,
                                         long? supplierId, IEnumerable<long> movedLedgerIds, long convertedLedgerId)
    {
        // A conversion event is keyed by the new shop's uuid. The customer snapshot must still
        // exist at this point, or Party throws.
        var party = Party(session, ShopKind, shopId);
        Outbox.Append(session, Converted, Aggregate, (string)party["uuid"]!, new
        {
            customer = Party(session, CustomerKind, customerId),
            party,                                                          // the shop
            supplier = supplierId is long sid ? RowSnapshots.Of(session, "suppliers", sid) : null,
            moved = RowSnapshots.Ledger(session, movedLedgerIds),
            converted = RowSnapshots.Ledger(session, new[] { convertedLedgerId }),
        });
    }
}
