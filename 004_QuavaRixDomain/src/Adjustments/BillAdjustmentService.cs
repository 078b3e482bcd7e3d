using QuavaRix.Core;
using QuavaRix.Data;
using QuavaRix.Data.Replication;
using QuavaRix.Domain.Access;
using QuavaRix.Domain.Payments;
using QuavaRix.Domain.Returns;
using QuavaRix.Domain.Sales;
using QuavaRix.Domain.Sync;

namespace QuavaRix.Domain.Adjustments;

/// <summary>
/// The post-print rectification surface (Adjust Bill): opens a posted bill with its figures and
/// earlier notes, records a Credit or Debit Note on it, and cancels a note. Each write is one
/// transaction; every call is gated on price-correcting (<see cref="AppAction.EditPrice"/>).
/// </summary>
public sealed class BillAdjustmentService(AgroDatabase database)
{
    /// <summary>The notes' number series: <c>ADJ-00001</c>, or the writer's own stem on a till with a head.</summary>
    public const string NumberPrefix = "ADJ";

    /// <summary>Whether the user may adjust bills — the Adjust launcher shows only to them.</summary>
    public static bool MayAdjust(UserAccount? user, Permissions permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return user is not null && permissions.Can(user, AppAction.EditPrice);
    }

    /// <summary>A bill with what it is worth now and the notes already on it; null when no such bill.</summary>
    public AdjustableBill? Open(UserAccount? user, Permissions permissions, long billId, bool wholesale = false)
    {
        Require(user, permissions);
        ReturnBook book = ReturnBook.For(wholesale);
        return database.Read(s =>
        {
            Sale? bill = wholesale ? SaleRepository.GetWholesaleById(s, billId) : SaleRepository.GetById(s, billId);
            if (bill is null) return null;
            decimal returned = Dec.FromDbOrZero(s.Scalar(
                $"SELECT COALESCE(SUM(total), 0) FROM {book.ReturnsTable} WHERE sale_id = @billId", new { billId }));
            var figures = new BillFigures(bill.Total, bill.PaidAmount, bill.Balance, bill.CustomerId,
                PaymentMethods.IsFromAdvance(bill.PaymentMode), returned,
                BillAdjustmentRepository.NetFor(s, billId, book.Name));
            return new AdjustableBill(bill, figures, BillAdjustmentRepository.ForBill(s, billId, book.Name));
        });
    }

    /// <summary>Records a note on the bill, numbered inside the same write.</summary>
    public BillAdjustment Record(UserAccount? user, Permissions permissions, BillAdjustmentDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        Require(user, permissions);
        return database.Write(s => BillAdjustmentRepository.InsertWithin(s, draft, NextNumber(s), user!.Id));
    }

    /// <summary>Cancels a note by a reverse note; returns the reverse.</summary>
    public BillAdjustment Cancel(UserAccount? user, Permissions permissions, string uuid, string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(uuid);
        Require(user, permissions);
        return database.Write(s => BillAdjustmentRepository.CancelWithin(s, uuid, reason, NextNumber(s), user!.Id));
    }

    private static string NextNumber(DbSession s)
    {
        V2Schema.EnsureBillAdjustments(s);
        string? head = WriterSeries.Of(s)?.Qualifier;
        string stem = head is null ? NumberPrefix + "-" : DocumentSeries.Stem(NumberPrefix, head);
        return DocumentSeries.Next(s, V2Schema.BillAdjustmentsTable, "adjustment_number", stem);
    }

    private static void Require(UserAccount? user, Permissions permissions)
    {
        if (!MayAdjust(user, permissions))
            throw new DomainException("permission_denied", Permissions.DenialReason(AppAction.EditPrice));
    }
}
