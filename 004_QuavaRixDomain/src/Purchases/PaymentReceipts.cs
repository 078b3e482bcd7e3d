using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Purchases;

/// <summary><c>pr_number</c> on supplier payments — a manual receipt number
/// (v2_payment_receipts) with no series behind it: set or clear a print number
/// once a payment exists.</summary>
public static class PaymentReceipts
{
    /// <summary>Longer values are rejected up front.</summary>
    public const int MaxLength = 40;

    /// <summary>Read the override for one payment, or null.</summary>
    public static string? Of(DbSession session, long paymentId)
    {
        // The receipts table is created only on the first Set, so a database that has never stored
        // a number has no table and every payment reads as having no override.
        if (!session.TableExists("v2_payment_receipts"))
        {
            return null; // never written → nothing to override
        }

        return session.Scalar(
            "SELECT pr_number FROM v2_payment_receipts WHERE id = @paymentId",
            new { paymentId }) as string;
    }

    /// <summary>A supplier's payments with their print numbers.</summary>
    /// <remarks>Ordered by payment date, ties broken by id.</remarks>
    public static IReadOnlyList<SupplierPaymentReceipt> ForSupplier(DbSession session, long supplierId)
    {
        // The LEFT JOIN is added only when the receipts table exists; otherwise the column is
        // selected as a literal NULL, so the query works on either schema and payments without a
        // number still appear.
        string joinClause = session.TableExists("v2_payment_receipts")
            ? "LEFT JOIN v2_payment_receipts pr ON pr.id = sp.id" : string.Empty;
        string joined = joinClause.Length > 0 ? "pr.pr_number" : "NULL";
        // NULLS FIRST puts payments with no date ahead of dated ones, and sp.id keeps same-day
        // payments in a stable order.
        return session.Query(
                "SELECT sp.id, sp.payment_date, sp.amount, " + joined + " AS pr_number\r\n" +
                "FROM supplier_payments sp " + joinClause + "\r\n" +
                "WHERE sp.supplier_id = @supplierId\r\n" +
                "ORDER BY sp.payment_date NULLS FIRST, sp.id",
                new { supplierId })
            .Select(r => new SupplierPaymentReceipt(
                r.Long("id"), r.TextOrEmpty("payment_date"), r.Dec("amount"), r.Text("pr_number")))
            .ToList();
    }

    /// <summary>One payment's row in the per-supplier PR read (id + date + amount + current PR).</summary>
    public sealed record SupplierPaymentReceipt(long PaymentId, string PaymentDate, decimal Amount, string? PrNumber);

    /// <summary>Set a payment's number; empty clears it.</summary>
    /// <exception cref="DomainException">Unknown payment, or longer than <see cref="MaxLength"/>.</exception>
    public static void Set(DbSession session, long paymentId, string? prNumber)
    {
        object? exists = session.Scalar(
            "SELECT COUNT(*) FROM supplier_payments WHERE id = @paymentId", new { paymentId });
        // COUNT(*) must come back as a long greater than zero; any other type or value is treated
        // the same as a missing payment.
        if (exists is not long count || count <= 0)
        {
            throw new DomainException("payment_not_found", "This supplier payment no longer exists.", null);
        }

        // Only the trimmed text is checked against MaxLength and stored, so surrounding whitespace
        // neither counts toward the 40 characters nor gets saved.
        string trimmed = DartText.Trim(prNumber);
        if (trimmed.Length > MaxLength)
        {
            throw new DomainException(
                "pr_too_long",
                $"A receipt number is at most {MaxLength} characters.",
                "pr_number");
        }

        // The table is ensured before both branches, so the DELETE that clears a number cannot
        // fail on a database that has never held one.
        V2Schema.EnsurePaymentReceipts(session);
        if (trimmed.Length == 0)
        {
            session.Execute("DELETE FROM v2_payment_receipts WHERE id = @paymentId", new { paymentId });
            return;
        }

        // The upsert keys on the payment id, so each payment holds at most one number and setting
        // it again replaces the value and its timestamp.
        session.Execute(
            "INSERT INTO v2_payment_receipts (id, pr_number, updated_at) VALUES (@paymentId, @number, @now)\r\n" +
            "ON CONFLICT (id) DO UPDATE SET pr_number = excluded.pr_number, updated_at = excluded.updated_at",
            new { paymentId, number = trimmed, now = LegacyDates.ToIso(session.Database.Clock.LocalNow) });
    }
}

/// <summary>Write side for <see cref="PaymentReceipts"/>, behind the supplier-management permission.</summary>
public sealed class PaymentReceiptService
{
    private readonly Data.AgroDatabase _database;

    public PaymentReceiptService(Data.AgroDatabase database)
    {
        _database = database;
    }

    /// <summary>Set or clear a payment's print number.</summary>
    public void Set(Domain.Parties.PartyActor actor, long paymentId, string? prNumber)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The permission check runs before the write is opened, so a refused actor never touches
        // the database.
        actor.Require(Domain.Access.AppAction.ManageSuppliers);
        _database.Write(s => PaymentReceipts.Set(s, paymentId, prNumber));
    }
}
