using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Ledger;

namespace QuavaRix.Domain.Parties;

public sealed class CustomerRepository(AgroDatabase database)
{
    public IReadOnlyList<Customer> GetAll(bool activeOnly = true, string? village = null)
    {
        // Substring match, same as the v1 filter (`WHERE village LIKE ?1`): a picker seeded with "Nawabshah" shows every village that contains
        // it — Nawabshah, Nawabshah Gul Muhammad, and any future Nawabshah-somewhere.
        return database.Read(s =>
        {
            // Passing "1=1" keeps the WHERE clause valid, so the village condition can be appended
            // with AND either way.
            string where = activeOnly ? "is_active = 1" : "1=1";
            if (!string.IsNullOrEmpty(village))
            {
                where += " AND " + s.Dialect.Like("village", "@village");
            }

            return s.Query(
                    "SELECT * FROM customers WHERE " + where + " ORDER BY name, id",
                    new { village = "%" + village + "%" })
                .Select(Customer.FromRow).ToList();
        });
    }

    public Customer? GetById(long id) => database.Read(s => GetById(s, id));

    public static Customer? GetById(DbSession session, long id)
    {
        DbRow? row = session.QuerySingleOrDefault("SELECT * FROM customers WHERE id = @id", new { id });
        return row is null ? null : Customer.FromRow(row);
    }

    public IReadOnlyList<Customer> Search(string query)
    {
        // The query goes in unescaped, so % and _ typed by the user act as wildcards. Results are
        // capped at 50.
        string pattern = "%" + query + "%";
        return database.Read(s =>
            s.Query($@"SELECT * FROM customers
WHERE is_active = 1
  AND ({s.Dialect.Like("name", "@q")} OR {s.Dialect.Like("phone", "@q")} OR {s.Dialect.Like("village", "@q")} OR {s.Dialect.Like("father_name", "@q")})
ORDER BY name, id LIMIT 50", new { q = pattern })
                .Select(Customer.FromRow).ToList());
    }

    /// <summary>Customers ordered by most recent sale, for initial display.</summary>
    /// <remarks>
    /// <c>MAX(sale_date)</c> compares the stored text, so the order is right only because every writer stores
    /// <c>yyyy-MM-dd</c> — which is not a property of this SQL.
    /// </remarks>
    public IReadOnlyList<Customer> GetRecent(int limit = 12)
    {
        return database.Read(s =>
            s.Query(@"SELECT c.*, MAX(s.sale_date) AS last_sale
FROM customers c
LEFT JOIN sales s ON s.customer_id = c.id
WHERE c.is_active = 1
GROUP BY c.id
ORDER BY last_sale DESC NULLS LAST, c.id DESC
LIMIT @limit", new { limit })
                .Select(Customer.FromRow).ToList());
    }

    public IReadOnlyList<Customer> GetPendingCustomers()
    {
        return database.Read(s =>
            s.Query("SELECT * FROM customers WHERE is_active = 1 AND balance > 0 ORDER BY balance DESC NULLS LAST, id")
                .Select(Customer.FromRow).ToList());
    }

    public decimal GetTotalPendingBalance()
    {
        return database.Read(s => Dec.FromDbOrZero(
            s.Scalar("SELECT COALESCE(SUM(balance), 0) AS total FROM customers WHERE balance > 0 AND is_active = 1")));
    }

    /// <summary>Customers who are also registered as a supplier (dual-account), as shown on the Parties hub.</summary>
    public long CountLinked()
    {
        // The cast is to a nullable long, so a non-long scalar type would come back as null and be
        // reported as 0.
        return database.Read(s => (long?)s.Scalar("SELECT COUNT(*) AS n FROM customers WHERE is_active = 1 AND linked_supplier_id IS NOT NULL") ?? 0);
    }

    public IReadOnlyList<string> GetVillages()
    {
        return database.Read(s =>
            s.Query("SELECT DISTINCT village FROM customers WHERE village IS NOT NULL AND village != '' ORDER BY village NULLS FIRST")
                .Select(r => r.TextOrEmpty("village")).ToList());
    }

    public long Insert(PartyActor actor, CustomerForm form, CustomerEntryPoint via = CustomerEntryPoint.CustomersScreen)
    {
        // Two lawful creating doors: the POS, which needs only CreatePosCustomer, and the Customers screen, which needs ManageCustomers.
        actor.Require(via == CustomerEntryPoint.Pos ? AppAction.CreatePosCustomer : AppAction.ManageCustomers);
        return database.Write(s =>
        {
            string now = LedgerPosting.Now(s);
            long id = s.Insert(
                @"INSERT INTO customers (name, father_name, phone, phone2, cnic, address, village, city, opening_balance, balance,
  credit_limit, linked_supplier_id, notes, is_active, created_at, updated_at)
VALUES (@Name, @FatherName, @Phone, @Phone2, @Cnic, @Address, @Village, @City, @opening, @balance,
  @creditLimit, NULL, @Notes, 1, @now, @now)",
                new
                {
                    form.Name, form.FatherName, form.Phone, form.Phone2, form.Cnic, form.Address, form.Village, form.City,
                    form.Notes,
                    opening = Dec.ToReal(form.OpeningBalance),
                    balance = Dec.ToReal(form.Balance ?? form.OpeningBalance),
                    creditLimit = Dec.ToReal(form.CreditLimit), now,
                });
            // This is called right after the insert and before any ledger row or event, inside the
            // same write.
            RowIdentity.For(s, "customers", id);
            var ledgerIds = new List<long>();
            // A zero opening balance writes no ledger row, and the event then carries an empty id
            // list.
            if (form.OpeningBalance != 0)
            {
                ledgerIds.Add(LedgerPosting.Insert(s, new LedgerRow(
                    EntityType: "customer",
                    EntityId: id,
                    TransactionType: "OpeningBalance",
                    Amount: form.OpeningBalance,
                    BalanceAfter: form.OpeningBalance,
                    Description: "Opening balance",
                    TransactionDate: now,
                    CreatedAt: now)).Id);
            }

            PartyEvents.AppendUpserted(s, "customer", id, "created", ledgerIds);
            return id;
        });
    }

    public void Update(PartyActor actor, long id, CustomerForm form, decimal? openingWhenOpened = null)
    {
        actor.Require(AppAction.ManageCustomers);
        database.Write(s =>
        {
            DbRow? existing = s.QuerySingleOrDefault("SELECT balance, opening_balance FROM customers WHERE id = @id", new { id });
            if (existing is null)
            {
                // A missing customer is a silent no-op, with no exception and no event.
                return;
            }

            string now = LedgerPosting.Now(s);
            // Change from the full opening that the screen loaded, not from the current ledger sum. A later sale
            // may already have increased the sum-derived opening; subtracting that from ordinary profile edits would
            // wrongly reverse that sale.
            decimal openingChange = form.OpeningBalance - (openingWhenOpened ?? existing.Dec("opening_balance"));
            decimal liveBalance = existing.Dec("balance") + openingChange;

            s.Execute(@"UPDATE customers SET name = @Name, father_name = @FatherName, phone = @Phone, phone2 = @Phone2, cnic = @Cnic,
  address = @Address, village = @Village, city = @City, opening_balance = @opening,
  credit_limit = @creditLimit, notes = COALESCE(@Notes, notes), updated_at = @now
WHERE id = @id", new
            {
                form.Name, form.FatherName, form.Phone, form.Phone2, form.Cnic, form.Address, form.Village, form.City,
                form.Notes, opening = Dec.ToReal(form.OpeningBalance),
                creditLimit = Dec.ToReal(form.CreditLimit), now, id,
            });

            // The balance is written through PartyBalance, separately from the profile UPDATE
            // above.
            PartyBalance.WriteBalance(s, "customer", id, liveBalance, now);

            var ledgerIds = new List<long>();
            if (openingChange != 0)
            {
                ledgerIds.Add(LedgerPosting.Insert(s, new LedgerRow(
                    EntityType: "customer",
                    EntityId: id,
                    TransactionType: "OpeningBalance",
                    Amount: openingChange,
                    BalanceAfter: liveBalance,
                    Description: "Opening balance adjusted",
                    TransactionDate: now,
                    CreatedAt: now)).Id);
            }

            PartyEvents.AppendUpserted(s, "customer", id, "updated", ledgerIds);
        });
    }
    
    /// <summary>
    /// The Customers screen's merged reader: <paramref name="customer"/> plus its profile row — the photo and the cheque
    /// receipt details. The operator's own framing: "Customer ka picture aur uska cheque bhi library main hona chaahiy" — they should live
    /// TOGETHER, so the page loads one object instead of three queries the screen stitches.
    /// </summary>
    public Customer WithProfile(Customer customer)
    {
        return database.Read(s =>
        {
            // If the profile table does not exist yet, the customer is returned unchanged, since
            // the table is only created on the first save.
            if (!s.TableExists("v2_customer_profiles"))
            {
                return customer;
            }

            DbRow? row = s.QuerySingleOrDefault("SELECT * FROM v2_customer_profiles WHERE id = @id", new { id = customer.Id });
            return row is null ? customer : customer with
            {
                Photo = row.Text("photo"), 
                Cheque = SecurityCheque.FromRow(row)
            };
        });
    }

    /// <summary>The library's write.</summary>
    /// <remarks>
    /// Gated at ManageCustomers. Clearing both the photo and the cheque removes the profile row.
    /// </remarks>
    public void SaveProfile(PartyActor actor, long id, string? photo, SecurityCheque? cheque)
    {
        actor.Require(AppAction.ManageCustomers);
        database.Write(s =>
        {
            // A missing customer throws an error here, while Update returns silently.
            if (s.Scalar("SELECT COUNT(*) FROM customers WHERE id = @id", new { id }) is not long count || count <= 0)
            {
                throw new DomainException("customer_not_found", "This customer no longer exists.");
            }

            // The profile table is created on demand before the delete or upsert below.
            V2Schema.EnsureCustomerProfiles(s);
            if (photo is null && cheque is null)
            {
                // Deleting when no row exists is harmless, so clearing twice is fine.
                s.Execute("DELETE FROM v2_customer_profiles WHERE id = @id", new { id });
                return;
            }

            s.Execute(@"INSERT INTO v2_customer_profiles (id, photo, cheque_number, cheque_bank, cheque_amount, cheque_date, cheque_status, cheque_photo, cheque_note, updated_at)
VALUES (@id, @photo, @number, @bank, @amount, @date, @status, @chequePhoto, @note, @now)
ON CONFLICT (id) DO UPDATE SET photo = excluded.photo, cheque_number = excluded.cheque_number, cheque_bank = excluded.cheque_bank,
  cheque_amount = excluded.cheque_amount, cheque_date = excluded.cheque_date, cheque_status = excluded.cheque_status,
  cheque_photo = excluded.cheque_photo, cheque_note = excluded.cheque_note, updated_at = excluded.updated_at", new
            {
                id, photo,
                number = cheque?.Number, bank = cheque?.Bank,
                amount = cheque?.Amount is decimal chequeAmount ? Dec.ToReal(chequeAmount) : (double?)null,
                date = cheque?.Date, status = cheque?.Status, chequePhoto = cheque?.Photo, note = cheque?.Note,
                now = LedgerPosting.Now(s),
            });
        });
    }

    public int UpdateImportedFields(PartyActor actor, long id, CustomerForm form)
    {
        // Same gate as Update: the state-import confirmation — the one lawful caller — holds ManageCustomers.
        actor.Require(AppAction.ManageCustomers);
        return database.Write(s =>
        {
            // This leaves opening_balance and balance untouched, so an import never posts a ledger
            // row.
            const string sql = @"UPDATE customers SET name = @Name, father_name = @FatherName, phone = @Phone, phone2 = @Phone2, cnic = @Cnic,
  address = @Address, village = @Village, city = @City, credit_limit = @creditLimit, notes = @Notes, updated_at = @now
WHERE id = @id";
            var parameters = new
            {
                form.Name, form.FatherName, form.Phone, form.Phone2, form.Cnic, form.Address, form.Village,
                form.City, form.Notes,
                creditLimit = Dec.ToReal(form.CreditLimit), now = LedgerPosting.Now(s), id,
            };
            int updated = s.Execute(sql, parameters);
            if (updated > 0)
            {
                PartyEvents.AppendUpserted(s, "customer", id, "imported", []);
            }
    
            return updated;
        });
    }

    /// <summary>Soft-delete — refuses while the account holds money.</summary>
    /// <remarks>
    /// Also refuses while the customer is linked to a supplier. The customer row is soft-deleted, never dropped, so every past sale
    /// and ledger row stays intact.
    /// </remarks>
    public int Deactivate(PartyActor actor, long id)
    {
        actor.Require(AppAction.ManageCustomers);
        return database.Write(s =>
        {
            DbRow? current = s.QuerySingleOrDefault("SELECT balance, name, linked_supplier_id FROM customers WHERE id = @id", new { id });
            // An unknown id skips both checks. The UPDATE then matches nothing and returns 0.
            if (current is not null)
            {
                string who = current.Text("name");
                // LINKED FIRST. A customer-supplier can be paid off on EITHER column, and the block below only sees this one —
                // so a fully-paid dual account would soft-delete with its supplier half still live.
                if (current.NullableLong("linked_supplier_id") is not null)
                {
                    throw new DomainException("party_linked",
                        who + " is also a supplier. Unlink the two first, then delete.");
                }

                decimal balance = current.Dec("balance");
                // Anything within 0.001 counts as settled. A positive balance means the customer
                // owes money, and a negative one means an advance is held.
                if (Math.Abs(balance) > 0.001m)
                {
                    throw new DomainException("party_balance", balance > 0
                        ? who + " ka Rs. " + DartText.ToStringAsFixed(balance, 0) + " still owed — take the recovery first, then delete."
                        : who + " ke paas Rs. " + DartText.ToStringAsFixed(-balance, 0) + " in advance credit — settle it first, then delete.");
                }
            }
            // There is no is_active filter, so deactivating an already-inactive customer still
            // counts as updated and appends another event.
            int updated = s.Execute("UPDATE customers SET is_active = 0 WHERE id = @id", new { id });
            if (updated > 0)
            {
                PartyEvents.AppendUpserted(s, "customer", id, "deactivated", []);
            }
    
            return updated;
        });
    }
}
