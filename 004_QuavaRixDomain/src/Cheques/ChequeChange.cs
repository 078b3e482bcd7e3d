using QuavaRix.Domain.Purchases;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Domain.Cheques;

/// <summary>Everything one lifecycle change wrote, for replication and reporting.</summary>
/// <remarks>
/// The part a cheque settles into is itself a write of its own kind — a customer cheque marks a
/// sale settled, a shop cheque is a payment against its account — and the lifecycle hands that
/// write back in whole, because each of those already returns and replicates its own.
/// </remarks>
public sealed record ChequeChange(
    long ChequeId,
    string ChequeUuid,
    string PreviousStatus,
    string Status,
    RecoveryRecorded? CustomerRecovery = null,
    ShopRecoveryWrite? ShopRecovery = null,
    /// <summary>Set when clearing an endorsed cheque: the supplier's payment and ledger row it raised.</summary>
    SupplierPaymentWrite? SupplierPayment = null,
    /// <summary>
    /// Set when the cheque settled — or was endorsed on — a booking's advance: the booking whose
    /// advance rose, so the caller can re-read it and the change replicates.
    /// </summary>
    long? BookingAdvanceRaised = null);
