using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Parties;

/// <summary>Links an on-us shop to a supply-side supplier after the fact.</summary>
public sealed class PartyLinkService
{
    private readonly AgroDatabase database;

    public PartyLinkService(AgroDatabase database)
    {
        this.database = database;
    }

    /// <summary>The supplier a shop trades through, for buying. A shop is one company — the Buying tab
    /// and its own Sales are that same company, so the buy belongs on this person's khaata and stock
    /// bought from them becomes stock sold to them. If the shop isn't linked yet, a new supplier is made
    /// from the shop's details. The link is persisted.</summary>
    public long SupplierRowForShop(PartyActor actor, long shopId)
    {
        actor.Require(AppAction.ManagePurchases);
        return database.Write(s =>
        {
            DbRow? shop = s.QuerySingleOrDefault(
                """
                SELECT shop_name, proprietor_name, phone, phone2, address, city, ntn, balance, linked_supplier_id
                FROM shops WHERE id = @shopId
                """, new { shopId })
                ?? throw new DomainException("shop_missing", "That shop no longer exists.");
            // Returning the existing link makes repeat calls idempotent: no second supplier, no
            // second ledger row, no duplicate event.
            long? already = shop.NullableLong("linked_supplier_id");
            if (already is { } linked)
            {
                return linked;
            }

            // One timestamp shared by the supplier row, the shop update and the ledger row keeps
            // them in step.
            string when = LedgerPosting.Now(s);
            decimal balance = shop.Dec("balance");
            // The supplier's balance is the shop's balance negated, because the same money is seen
            // from the other side; a shop owing 1,200 gives a supplier balance of -1,200. Opening
            // balance stays 0 since this is a link, not a new account.
            long supplierId = s.Insert(
                """
                INSERT INTO suppliers (company_name, contact_person, phone, phone2, address, city, ntn, opening_balance, balance,
                  linked_shop_id, is_active, created_at, updated_at)
                VALUES (@name, @contact, @phone, @phone2, @address, @city, @ntn, 0, @balance, @shopId, 1, @now, @now)
                """,
                new
                {
                    name = shop.Raw("shop_name"),
                    contact = shop.Raw("proprietor_name"),
                    phone = shop.Raw("phone"),
                    phone2 = shop.Raw("phone2"),
                    address = shop.Raw("address"),
                    city = shop.Raw("city"),
                    ntn = shop.Raw("ntn"),
                    balance = Dec.ToReal(-balance),
                    shopId,
                    now = when,
                });
            // Must follow the insert, since it needs the new supplier id.
            RowIdentity.For(s, "suppliers", supplierId);
            // Setting the link inside the same write as the insert means a failure leaves neither
            // the supplier nor the link behind.
            s.Execute("UPDATE shops SET linked_supplier_id = @supplierId, updated_at = @now WHERE id = @shopId",
                new { supplierId, now = when, shopId });
            // The Link ledger row carries the shop's current balance with a zero amount, recording
            // where the linked khaata started.
            WrittenLedgerRow opening = LedgerPosting.Insert(s, new LedgerRow(
                "shop", shopId, "Link", 0m, balance, LedgerDescriptions.BuyingFromShop(shop.Text("shop_name")), when, when));
            PartyEvents.AppendLinked(s, "shop", shopId, supplierId, "supplier", [], opening.Id);
            return supplierId;
        });
    }
}
