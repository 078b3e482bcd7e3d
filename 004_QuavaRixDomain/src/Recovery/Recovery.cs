using System;
using QuavaRix.Data;
namespace QuavaRix.Domain.Recovery;

/// <summary>
/// Printable slip for one recovery; the due figures are kept separately, so the slip can show how
/// much was collected and how much was waived against the previous due.
/// </summary>
public sealed record RecoverySlip(string PartyName, string PartyDetail, decimal PreviousDue, decimal PaidNow, decimal WrittenOff, string Note, string Reference, string ReceivedBy);
/// <summary>Outcome of a combined recovery: up to two ledger entries plus the printable slip.</summary>
public sealed record CollectResult(RecoveryRecorded Recovery, WriteOffRecorded WriteOff, RecoverySlip Slip);

/// <summary>A new lend (Baki). <see cref="AccountId"/> is optional and may be left null.</summary>
public sealed record LoanInput(long CustomerId, decimal Amount, string Note, string PaymentMode = "Cash", long? AccountId = null, DateTime? LentOn = null);
/// <summary>A promise to pay by a date.</summary>
public sealed record PromiseInput(long CustomerId, DateOnly DueDate, decimal Amount = 0m, string? Note = null);

/// <summary>
/// A payment taken from a customer. <see cref="PreviousDue"/> is the balance the screen showed,
/// when it sent one; <see cref="AtDate"/> the day it was received (the screen's date field).
/// </summary>
public sealed record CollectInput(long CustomerId, decimal Amount, string? Description, string PaymentMode = "Cash",
    long? AccountId = null, bool WriteOffRest = false, decimal? PreviousDue = null, DateTime? AtDate = null)
{
    /// <summary>The day the money was received; null for now.</summary>
    public DateTime? ReceivedOn => AtDate;
}

/// <summary>One customer's recovery figures: credit given, money recovered, how often and when last.</summary>
public sealed record CustomerRecoveryStats(decimal TotalCredit, decimal TotalRecovered, int RecoveryCount, string? LastRecovery);
