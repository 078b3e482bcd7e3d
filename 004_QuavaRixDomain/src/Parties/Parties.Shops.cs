/*
 * Holds the shop records: lookups, search and balance totals run in a read session, and every
 * change runs in a write session after the actor is checked for SellWholesale. Each write ends by
 * appending a PartyEvents record that carries the ids of any ledger rows it posted. Changes to the
 * opening balance become ledger rows, so the stored balance and the ledger move together.
 * Deactivate refuses shops that are still linked to a supplier or still carry a balance.
 * ConvertCustomer builds a shop from a customer and moves the customer's balance, ledger rows and
 * supplier link onto it before retiring the customer.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties.Delete;

namespace QuavaRix.Domain.Parties;

/// <summary>
/// Shops — the retailers agency goods are sold to.
/// </summary>
public sealed class ShopRepository(AgroDatabase database)
{
    /// <summary>
    /// With activeOnly false, deactivated shops are listed too; unnamed shops sort first, and id
    /// breaks ties so the order stays stable between calls.
    /// </summary>
    public IReadOnlyList<Shop> GetAll(bool activeOnly = true) =>
        database.Read(session => session
            .Query("SELECT * FROM shops" + (activeOnly ? " WHERE is_active = 1" : string.Empty) + " ORDER BY shop_name NULLS FIRST, id", null)
            .Select(Shop.FromRow)
            .ToList());

    /// <summary>
    /// Opens its own read session; the static overload below lets code that is already inside a
    /// session reuse it. Both return null when no row has the id.
    /// </summary>
    public Shop? GetById(long id) => database.Read(session => GetById(session, id));

    public static Shop? GetById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM shops WHERE id = @id", new { id });
        return row is null ? null : Shop.FromRow(row);
    }

    /// <summary>
    /// The query is wrapped in % on both sides, so it matches anywhere inside any of the five
    /// columns; only active shops are searched and at most 50 come back.
    /// </summary>
    public IReadOnlyList<Shop> Search(string query) =>
        database.Read(session => session
            .Query(
                $"""
                SELECT * FROM shops
                WHERE is_active = 1
                  AND ({session.Dialect.Like("shop_name", "@q")} OR {session.Dialect.Like("proprietor_name", "@q")} OR {session.Dialect.Like("phone", "@q")}
                       OR {session.Dialect.Like("area", "@q")} OR {session.Dialect.Like("city", "@q")})
                ORDER BY shop_name NULLS FIRST, id LIMIT 50
                """, new { q = "%" + query + "%" })
            .Select(Shop.FromRow)
            .ToList());

    /// <summary>Active shops, the most recently sold to first.</summary>
    public IReadOnlyList<Shop> GetRecent(int limit = 12) =>
        database.Read(session => session
            .Query(
                """
                SELECT s.*, MAX(w.sale_date) AS last_sale
                FROM shops s
                LEFT JOIN wholesale_sales w
                       ON w.shop_id = s.id AND w.party_type = 'shop'
                WHERE s.is_active = 1
                GROUP BY s.id
                ORDER BY last_sale DESC NULLS LAST, s.id DESC
                LIMIT @limit
                """, new { limit })
            .Select(Shop.FromRow)
            .ToList());

    /// <summary>
    /// A positive balance is money the shop still owes (Deactivate words it that way), so the
    /// largest debts come first.
    /// </summary>
    public IReadOnlyList<Shop> GetPendingShops() =>
        database.Read(session => session
            .Query("SELECT * FROM shops WHERE is_active = 1 AND balance > 0 ORDER BY balance DESC NULLS LAST, id", null)
            .Select(Shop.FromRow)
            .ToList());

    /// <summary>
    /// Only positive balances of active shops are summed, so advance credits do not net against
    /// debts; COALESCE returns 0 when nothing is owed.
    /// </summary>
    public decimal GetTotalPendingBalance() =>
        database.Read(session => Dec.FromDbOrZero(
            session.Scalar("SELECT COALESCE(SUM(balance), 0) AS t FROM shops WHERE balance > 0 AND is_active = 1", null)));

    /// <summary>
    /// The stored balance is form.Balance when given, otherwise the opening figure; e.g. opening
    /// 5000 with Balance null stores 5000 in both columns.
    /// </summary>
    public long Insert(PartyActor actor, ShopForm form)
    {
        actor.Require(AppAction.SellWholesale);

        return database.Write(session =>
        {
            // One timestamp serves created_at, updated_at and the ledger dates, so the row and its
            // ledger entry carry the same time.
            var today = LedgerPosting.Now(session);
            var id = session.Insert(
                """
                INSERT INTO shops (shop_name, proprietor_name, phone, phone2, address, city, area, ntn, license_no, opening_balance,
                  balance, credit_limit, linked_supplier_id, converted_from_customer_id, notes, is_active, created_at, updated_at)
                VALUES (@ShopName, @ProprietorName, @Phone, @Phone2, @Address, @City, @Area, @Ntn, @LicenseNo, @opening,
                  @balance, @creditLimit, NULL, NULL, @Notes, 1, @now, @now)
                """, new
                {
                    form.ShopName, form.ProprietorName, form.Phone, form.Phone2, form.Address,
                    form.City, form.Area, form.Ntn, form.LicenseNo, form.Notes,
                    opening     = Dec.ToReal(form.OpeningBalance),
                    balance     = Dec.ToReal(form.Balance ?? form.OpeningBalance),
                    creditLimit = Dec.ToReal(form.CreditLimit),
                    now         = today,
                });
            _ = RowIdentity.For(session, "shops", id);

            var txnIds = new List<long>();
            // A zero opening posts no ledger row, and the event then carries an empty id list.
            if (form.OpeningBalance != 0m)
            {
                // Amount and BalanceAfter are both the opening figure, as the first row of a fresh
                // ledger.
                var entry = LedgerPosting.Insert(session, new LedgerRow(
                    EntityType: "shop", EntityId: id, TransactionType: "OpeningBalance",
                    Amount: form.OpeningBalance, BalanceAfter: form.OpeningBalance,
                    Description: "Opening balance", TransactionDate: today, CreatedAt: today,
                    CreatedBy: null, PaymentMode: null));
                txnIds.Add(entry.Id);
            }

            PartyEvents.AppendUpserted(session, PartyKinds.Shop, id, "created", txnIds);
            return id;
        });
    }

    public void Update(PartyActor actor, long id, ShopForm form, decimal? openingWhenOpened = null)
    {
        actor.Require(AppAction.SellWholesale);

        database.Write(session =>
        {
            var existing = session.QuerySingleOrDefault("SELECT balance, opening_balance FROM shops WHERE id = @id", new { id });
            // A shop that no longer exists is skipped without an error and without an event.
            if (existing is null) return;

            var today = LedgerPosting.Now(session);
            // The opening balance is editable, so an edit is a delta: the stored balance moves by
            // whatever was added or taken off the opening figure, and the change is a ledger row.
            // The delta is measured from the opening figure the form was opened with; a caller
            // that does not pass it falls back to the stored value.
            var delta      = form.OpeningBalance - (openingWhenOpened ?? existing.Dec("opening_balance"));
            // E.g. the form opened at 1000 and was saved at 1500 while the stored balance is 8000:
            // delta is 500 and newBalance is 8500.
            var newBalance = existing.Dec("balance") + delta;

            // Balance is left out of this UPDATE; it only moves through WriteBalance below, and
            // only when the opening figure changed.
            session.Execute(
                """
                UPDATE shops SET shop_name = @ShopName, proprietor_name = @ProprietorName, phone = @Phone, phone2 = @Phone2,
                  address = @Address, city = @City, area = @Area, ntn = @Ntn, license_no = @LicenseNo, opening_balance = @opening,
                  credit_limit = @creditLimit, notes = @Notes, updated_at = @now
                WHERE id = @id
                """, new
                {
                    form.ShopName, form.ProprietorName, form.Phone, form.Phone2, form.Address, form.City,
                    form.Area, form.Ntn, form.LicenseNo, form.Notes,
                    opening = Dec.ToReal(form.OpeningBalance),
                    creditLimit = Dec.ToReal(form.CreditLimit),
                    now = today, id,
                });

            var txnIds = new List<long>();
            // Zero delta means a plain field edit, so the balance stays as it is and no ledger row
            // is written.
            if (delta != 0m)
            {
                PartyBalance.WriteBalance(session, PartyKinds.Shop, id, newBalance, today);
                // Amount is the change alone and BalanceAfter the new total, so the ledger shows
                // the adjustment rather than the whole opening figure.
                var entry = LedgerPosting.Insert(session, new LedgerRow(
                    EntityType: "shop", EntityId: id, TransactionType: "OpeningBalance",
                    Amount: delta, BalanceAfter: newBalance, Description: "Opening balance adjusted",
                    TransactionDate: today, CreatedAt: today, CreatedBy: null, PaymentMode: null));
                txnIds.Add(entry.Id);
            }

            // Appended even when no ledger row was posted, so field-only edits are recorded too.
            PartyEvents.AppendUpserted(session, PartyKinds.Shop, id, "updated", txnIds);
        });
    }

    /// <summary>
    /// A soft delete that only clears is_active. If the id matches no shop, both checks are
    /// skipped, the UPDATE touches nothing and 0 is returned without an event.
    /// </summary>
    public int Deactivate(PartyActor actor, long id)
    {
        actor.Require(AppAction.SellWholesale);
        return database.Write(session =>
        {
            var shop = session.QuerySingleOrDefault("SELECT balance, shop_name, linked_supplier_id FROM shops WHERE id = @id", new { id });
            if (shop is not null)
            {
                var name = shop.Text("shop_name");
                if (shop.NullableLong("linked_supplier_id") is not null)
                {
                    // A shop linked to a supplier has to be unlinked first, whatever its balance.
                    throw new DomainException("party_linked", $"{name} is also a supplier. Unlink the two first, then delete.");
                }

                var owed = shop.Dec("balance");
                // The 0.001 tolerance lets rounding leftovers through: 0.0005 counts as zero,
                // while 0.01 is refused. The message rounds the amount to whole rupees.
                if (Math.Abs(owed) > 0.001m)
                {
                    throw new DomainException("party_balance",
                        owed > 0m
                            ? $"{name} ka Rs. {DartText.ToStringAsFixed(owed, 0)} still owed — take the recovery first, then delete."
                            : $"{name} ka Rs. {DartText.ToStringAsFixed(Math.Abs(owed), 0)} in advance credit — settle it first, then delete.");
                }
            }

            var retired = session.Execute("UPDATE shops SET is_active = 0 WHERE id = @id", new { id });
            // The event is written only when the UPDATE matched a row, so the return value and the
            // event agree.
            if (retired > 0)
            {
                PartyEvents.AppendUpserted(session, PartyKinds.Shop, id, "deactivated", Array.Empty<long>());
            }

            return retired;
        });
    }

    /// <summary>
    /// Turns a customer record into a shop — the shop takes over the customer's contact details,
    /// its signed balance and its whole ledger history — then retires the customer at balance 0
    /// (a balance carried to the shop would double-count). Throws
    /// <see cref="DomainException"/> if the customer is gone, removed or already converted.
    /// </summary>
    /// <param name="form">
    /// The new shop's record as the person typed it, when there is one; its contact fields,
    /// credit limit and notes are used instead of the customer's. Absent, the conversion carries
    /// the customer's own record over.
    /// </param>
    public long ConvertCustomer(PartyActor actor, long customerId, string shopName, string? ntn, string? licenseNo,
        ShopForm? form = null)
    {
        // The permission is checked before any session is opened.
        actor.Require(AppAction.SellWholesale);
        if (DartText.IsBlank(shopName))
        {
            // The converted name goes straight on the bill, so an empty one is refused rather
            // than becoming a shop with no trading name.
            throw new DomainException("shop_name_required", "A shop needs a trading name — it is what prints on the bill.", "shopName");
        }

        return database.Write(session =>
        {
            // A missing customer throws here, before anything is written.
            var customer = session.QuerySingleOrDefault("SELECT * FROM customers WHERE id = @customerId", new { customerId })
                ?? throw new DomainException("customer_missing", "That customer no longer exists.");

            var name = customer.Text("name");
            // Only an is_active value of 1 passes; any other value is treated as removed.
            if (customer.Long("is_active", 1) != 1)
            {
                throw new DomainException("customer_inactive", $"{name} has been removed. Restore them first if you want to convert them.");
            }

            // converted_from_customer_id is what marks a customer as already turned into a shop,
            // so this lookup stops a second conversion.
            var existing = session.QuerySingleOrDefault("SELECT id FROM shops WHERE converted_from_customer_id = @customerId", new { customerId });
            if (existing is not null)
            {
                throw new DomainException("customer_converted", $"{name} has already been converted to a shop.");
            }

            var today = LedgerPosting.Now(session);
            // Read now for the BalanceAfter of the closing ledger row, since the customer's
            // balance is set to zero further down.
            var balance = customer.Dec("balance");
            // null when this conversion carries the customer's own record over.
            ShopForm? newShop = form;

            // With no form, the contact fields come from the customer row, and the customer's
            // village becomes the area. ntn and licenseNo always come from the arguments. A null
            // opening balance or balance becomes 0. Notes fall back to the customer's when the
            // form's are null. The customer's created_at is kept, with today only as the fallback.
            var shopId = session.Insert(
                """
                INSERT INTO shops (shop_name, proprietor_name, phone, phone2, address, city, area, ntn, license_no, opening_balance,
                  balance, credit_limit, linked_supplier_id, converted_from_customer_id, notes, is_active, created_at, updated_at)
                VALUES (@shopName, @proprietor, @phone, @phone2, @address, @city, @area, @ntn, @licenseNo, @opening,
                  @balance, @creditLimit, @linkedSupplier, @customerId, @notes, 1, @createdAt, @now)
                """, new
                {
                    shopName = DartText.Trim(shopName),
                    proprietor = newShop is null ? (object)customer.Raw("name") : newShop.ProprietorName,
                    phone = newShop is null ? (object)customer.Raw("phone") : newShop.Phone,
                    phone2 = newShop is null ? (object)customer.Raw("phone2") : newShop.Phone2,
                    address = newShop is null ? (object)customer.Raw("address") : newShop.Address,
                    city = newShop is null ? (object)customer.Raw("city") : newShop.City,
                    area = newShop is null ? (object)customer.Raw("village") : newShop.Area,
                    ntn, licenseNo,
                    opening = customer.Raw("opening_balance") ?? 0L,
                    balance = customer.Raw("balance") ?? 0.0,
                    creditLimit = newShop is null ? (object)(customer.Raw("credit_limit") ?? 0L) : Dec.ToReal(newShop.CreditLimit),
                    linkedSupplier = customer.NullableLong("linked_supplier_id"),
                    customerId,
                    notes = (object?)(newShop?.Notes ?? customer.Raw("notes")),
                    createdAt = customer.Text("created_at") ?? today,
                    now = today,
                });
            _ = RowIdentity.For(session, "shops", shopId);

            // The customer's whole ledger history comes along to the shop.
            var ledgerIds = session.Query("SELECT id FROM ledgers WHERE entity_type = 'customer' AND entity_id = @customerId ORDER BY id", new { customerId })
                .Select(r => r.Long("id")).ToList();
            // Re-points every customer ledger row to the new shop, so the shop's history and
            // balance start where the customer's left off.
            session.Execute("UPDATE ledgers SET entity_type = 'shop', entity_id = @shopId WHERE entity_type = 'customer' AND entity_id = @customerId",
                new { shopId, customerId });

            // An already-linked supplier follows the customer to the shop.
            var linkedSupplier = customer.NullableLong("linked_supplier_id");
            if (linkedSupplier is { } supplierId)
            {
                // Clears the supplier's customer link and points it at the shop, so the supplier
                // stays linked to a single party.
                session.Execute("UPDATE suppliers SET linked_customer_id = NULL, linked_shop_id = @shopId WHERE id = @supplierId",
                    new { shopId, supplierId });
            }

            // The balance is set to 0 because the shop now holds it. A tag with the shop id is
            // added to the notes, and Trim leaves just the tag when the customer had no notes.
            session.Execute("UPDATE customers SET is_active = 0, balance = 0, linked_supplier_id = NULL, notes = @notes, updated_at = @now WHERE id = @customerId",
                new
                {
                    notes = DartText.Trim($"{customer.Text("notes")} [Converted to shop #{shopId}]"),
                    now = today,
                    customerId,
                });

            // The conversion's own closing mark — BalanceAfter carries the shop's balance.
            var summary = LedgerPosting.Insert(session, new LedgerRow(
                EntityType: "shop", EntityId: shopId, TransactionType: "Converted",
                Amount: 0m, BalanceAfter: balance, Description: LedgerDescriptions.ConvertedFromCustomer(customerId),
                TransactionDate: today, CreatedAt: today,
                CreatedBy: actor.UserId, PaymentMode: null));

            // One event ties the customer, the new shop, any supplier, the moved ledger ids and
            // the closing row together.
            PartyEvents.AppendConverted(session, customerId, shopId, linkedSupplier, ledgerIds, summary.Id);
            return shopId;
        });
    }
}
