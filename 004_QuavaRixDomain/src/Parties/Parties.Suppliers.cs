/*
 * Holds the supplier records: reads run in a read session, and every change runs in a write
 * session after the actor is checked for ManageSuppliers, ending with a PartyEvents record. A
 * positive balance is money payable to the supplier. Opening-balance edits are posted as ledger
 * deltas through LedgerPosting.Post instead of writing the balance column here. The card-import
 * update overwrites contact fields only. Deactivate refuses suppliers that are linked to a
 * customer or still carry a balance.
 */
using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties.Delete;

namespace QuavaRix.Domain.Parties;

/// <summary>
/// Suppliers — the companies agency goods are bought from.
/// </summary>
public sealed class SupplierRepository(AgroDatabase database)
{
    /// <summary>
    /// With activeOnly false, deactivated suppliers are listed too; id breaks ties between equal
    /// company names.
    /// </summary>
    public IReadOnlyList<Supplier> GetAll(bool activeOnly = true) =>
        database.Read(session => session
            .Query("SELECT * FROM suppliers" + (activeOnly ? " WHERE is_active = 1" : string.Empty) + " ORDER BY company_name, id", null)
            .Select(Supplier.FromRow)
            .ToList());

    /// <summary>
    /// Opens its own read session; the static overload serves callers that are already inside one.
    /// Both return null for an unknown id.
    /// </summary>
    public Supplier? GetById(long id) => database.Read(session => GetById(session, id));

    public static Supplier? GetById(DbSession session, long id)
    {
        var row = session.QuerySingleOrDefault("SELECT * FROM suppliers WHERE id = @id", new { id });
        return row is null ? null : Supplier.FromRow(row);
    }

    /// <summary>
    /// Matches the query anywhere inside company name, contact person or phone, for active
    /// suppliers only, capped at 50 rows.
    /// </summary>
    public IReadOnlyList<Supplier> Search(string query) =>
        database.Read(session => session
            .Query(
                $"""
                SELECT * FROM suppliers WHERE is_active = 1
                AND ({session.Dialect.Like("company_name", "@q")} OR {session.Dialect.Like("contact_person", "@q")} OR {session.Dialect.Like("phone", "@q")})
                ORDER BY company_name, id LIMIT 50
                """, new { q = "%" + query + "%" })
            .Select(Supplier.FromRow)
            .ToList());

    /// <summary>
    /// Sums only positive balances of active suppliers, so credits due back to the agency are not
    /// netted off.
    /// </summary>
    public decimal GetTotalPayable() =>
        database.Read(session => Dec.FromDbOrZero(
            session.Scalar("SELECT COALESCE(SUM(balance), 0) as total FROM suppliers WHERE balance > 0 AND is_active = 1", null)));

    /// <summary>
    /// A new supplier starts with no customer link; the balance is form.Balance when given,
    /// otherwise the opening figure.
    /// </summary>
    public long Insert(PartyActor actor, SupplierForm form)
    {
        actor.Require(AppAction.ManageSuppliers);

        return database.Write(session =>
        {
            var today = LedgerPosting.Now(session);
            var id = session.Insert(
                """
                INSERT INTO suppliers (company_name, contact_person, phone, phone2, email, address, city, bank_name, bank_account, ntn,
                  linked_customer_id, opening_balance, balance, notes, is_active, created_at, updated_at)
                VALUES (@CompanyName, @ContactPerson, @Phone, @Phone2, @Email, @Address, @City, @BankName, @BankAccount, @Ntn,
                  NULL, @opening, @balance, @Notes, 1, @now, @now)
                """, new
                {
                    form.CompanyName, form.ContactPerson, form.Phone, form.Phone2, form.Email, form.Address,
                    form.City, form.BankName, form.BankAccount, form.Ntn, form.Notes,
                    opening = Dec.ToReal(form.OpeningBalance),
                    balance = Dec.ToReal(form.Balance ?? form.OpeningBalance),
                    now = today,
                });
            _ = RowIdentity.For(session, "suppliers", id);

            var txnIds = new List<long>();
            // A zero opening posts no ledger row, and the event then carries an empty list.
            if (form.OpeningBalance != 0m)
            {
                var entry = LedgerPosting.Insert(session, new LedgerRow(
                    EntityType: "supplier", EntityId: id, TransactionType: "OpeningBalance",
                    Amount: form.OpeningBalance, BalanceAfter: form.OpeningBalance,
                    Description: "Opening balance", TransactionDate: today, CreatedAt: today,
                    CreatedBy: null, PaymentMode: null));
                txnIds.Add(entry.Id);
            }

            PartyEvents.AppendUpserted(session, PartyKinds.Supplier, id, "created", txnIds);
            return id;
        });
    }

    public void Update(PartyActor actor, long id, SupplierForm form, decimal? openingWhenOpened = null)
    {
        actor.Require(AppAction.ManageSuppliers);

        database.Write(session =>
        {
            var existing = session.QuerySingleOrDefault("SELECT balance, opening_balance FROM suppliers WHERE id = @id", new { id });
            // An unknown id returns quietly, with no update and no event.
            if (existing is null) return;

            var today = LedgerPosting.Now(session);
            // COALESCE keeps the stored email/notes when the form leaves them blank, so an edit
            // never wipes them. A change to the opening figure is posted to the ledger as the
            // difference, so balance − opening (the purchases) is never disturbed by a field edit.
            var delta      = form.OpeningBalance - (openingWhenOpened ?? existing.Dec("opening_balance"));

            // Every column except email and notes is overwritten as given, so a null phone or
            // address clears the stored one.
            session.Execute(
                """
                UPDATE suppliers SET company_name = @CompanyName, contact_person = @ContactPerson, phone = @Phone, phone2 = @Phone2,
                  email = COALESCE(@Email, email), address = @Address, city = @City, bank_name = @BankName, bank_account = @BankAccount,
                  ntn = @Ntn, opening_balance = @opening, notes = COALESCE(@Notes, notes), updated_at = @now
                WHERE id = @id
                """, new
                {
                    form.CompanyName, form.ContactPerson, form.Phone, form.Phone2, form.Email, form.Address,
                    form.City, form.BankName, form.BankAccount, form.Ntn, form.Notes,
                    opening = Dec.ToReal(form.OpeningBalance), now = today, id,
                });

            var txnIds = new List<long>();
            if (delta != 0m)
            {
                // Balance is not in the UPDATE above; the delta is handed to LedgerPosting.Post,
                // and the returned LedgerId goes into the event.
                var ledgerId = LedgerPosting.Post(session, new PostingRequest(
                    SourceSide: "supplier", SourceId: id, Delta: delta,
                    TransactionType: "OpeningBalance", Description: "Opening balance adjusted")).LedgerId;
                txnIds.Add(ledgerId);
            }

            PartyEvents.AppendUpserted(session, PartyKinds.Supplier, id, "updated", txnIds);
        });
    }

    /// <summary>
    /// Business-card import's update: overwrites the card-visible fields of an existing supplier.
    /// Returns the rows affected, 0 when the supplier is gone.
    /// </summary>
    public int UpdateImportedFields(PartyActor actor, long id, SupplierForm form)
    {
        // It changes neither the opening balance nor the balance, so no ledger row is involved.
        actor.Require(AppAction.ManageSuppliers);

        return database.Write(session =>
        {
            // Unlike Update, email and notes are overwritten as given, so a blank value on the
            // card clears them.
            var updated = session.Execute(
                """
                UPDATE suppliers SET company_name = @CompanyName, contact_person = @ContactPerson, phone = @Phone, phone2 = @Phone2,
                  email = @Email, address = @Address, city = @City, bank_name = @BankName, bank_account = @BankAccount, ntn = @Ntn,
                  notes = @Notes, updated_at = @now
                WHERE id = @id
                """, new
                {
                    form.CompanyName, form.ContactPerson, form.Phone, form.Phone2, form.Email,
                    form.Address, form.City, form.BankName, form.BankAccount, form.Ntn, form.Notes,
                    now = LedgerPosting.Now(session), id,
                });
            // The event is written only when a row matched, so an unknown id returns 0 with
            // nothing recorded.
            if (updated > 0)
            {
                PartyEvents.AppendUpserted(session, PartyKinds.Supplier, id, "imported", Array.Empty<long>());
            }

            return updated;
        });
    }

    /// <summary>
    /// A soft delete through is_active. If the id matches no supplier, the checks are skipped and 0
    /// is returned without an event.
    /// </summary>
    public int Deactivate(PartyActor actor, long id)
    {
        actor.Require(AppAction.ManageSuppliers);
        return database.Write(session =>
        {
            var supplier = session.QuerySingleOrDefault("SELECT balance, company_name, linked_customer_id FROM suppliers WHERE id = @id", new { id });
            if (supplier is not null)
            {
                var name = supplier.Text("company_name");
                // A supplier linked to a customer has to be unlinked first, whatever its balance.
                if (supplier.NullableLong("linked_customer_id") is not null)
                {
                    throw new DomainException("party_linked", $"{name} is also a customer. Unlink the two first, then delete.");
                }

                var owed = supplier.Dec("balance");
                // Balances within 0.001 of zero count as settled; the message rounds the amount to
                // whole rupees.
                if (Math.Abs(owed) > 0.001m)
                {
                    // A credit (negative) balance is refused exactly like an outstanding one.
                    throw new DomainException("party_balance",
                        owed > 0m
                            ? $"{name} ka Rs. {DartText.ToStringAsFixed(owed, 0)} still payable — pay it first, then delete."
                            : $"{name} se Rs. {DartText.ToStringAsFixed(Math.Abs(owed), 0)} in credit due to you — settle it first, then delete.");
                }
            }

            var retired = session.Execute("UPDATE suppliers SET is_active = 0 WHERE id = @id", new { id });
            // The event is written only when the UPDATE matched a row.
            if (retired > 0)
            {
                PartyEvents.AppendUpserted(session, PartyKinds.Supplier, id, "deactivated", Array.Empty<long>());
            }

            return retired;
        });
    }
}
