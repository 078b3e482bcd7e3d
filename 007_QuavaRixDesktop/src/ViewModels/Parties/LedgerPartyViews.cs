using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using QuavaRix.Core;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.Printing;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>One sale, purchase or good return as it appears under a party's tabs, with its running balance
/// already worked out.</summary>
public sealed class KhataRow
{
    private readonly ChainedEntry chained;
    private readonly bool supplier;

    public KhataRow(ChainedEntry chained, bool supplier = false)
    {
        this.chained = chained;
        this.supplier = supplier;
        Entry = chained.Entry;
    }

    public LedgerEntry Entry { get; }

    /// <summary>For a supplier the entry is a debit when it is a purchase; for a customer when its amount is positive.</summary>
    public bool IsDebit => supplier
        ? Entry.TransactionType == "Purchase"
        : Entry.Amount > 0;

    public string Type => Entry.TransactionType;
    public string Details => $"{Entry.Description} | {DateText}";
    /// <summary>
    /// Falls back to the stored text when the date did not parse, so an odd stored date still
    /// shows.
    /// </summary>
    public string DateText => Entry.TransactionDateValue is { } when ? Fmt.Date(when) : Entry.TransactionDate;

    /// <summary>
    /// Direction is shown through IsDebit, so the amount is always positive here.
    /// </summary>
    public string AmountText => Fmt.Money(Math.Abs(Entry.Amount));

    public string BalanceText => "Bal: " + Fmt.Money(chained.Balance);
}

/// <summary>Small presentation helpers shared by the khata's views.</summary>
public static class KhataText
{
    /// <summary>
    /// Blank or missing names show "?"; otherwise the first character after trimming, upper-cased
    /// in the current culture.
    /// </summary>
    public static string Initial(string? name) => string.IsNullOrWhiteSpace(name)
        ? "?"
        : name.Trim()[..1].ToUpper(CultureInfo.CurrentCulture);

    /// <summary>Joins the non-empty parts with a separator, trimming each one.</summary>
    public static string Join(string separator, params string?[] parts)
        => string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Trim()));

    /// <summary>A parsed date formatted in the shop's display format.</summary>
    public static string DateTime(string? stored) => LegacyDates.TryParse(stored) is not { } when ? stored! : Fmt.DateTime12(when);

    public static string? Tone(TagTone tone) => tone switch
    {
        TagTone.Danger => "danger",
        TagTone.Success => "success",
        TagTone.Warning => "warning",
        TagTone.Info => "info",
        _ => "neutral",
    };

    /// <summary>The tone behind a payer's credit score.</summary>
    public static string? ScoreTone(int score) => Domain.Recovery.CreditScore.StandingFor(score) switch
    {
        Domain.Recovery.CreditStanding.Good => "success",
        Domain.Recovery.CreditStanding.Watch => "warning",
        _ => "danger",
    };

    /// <summary>The methods a party can be paid with, in the order they are offered.</summary>
    public static IReadOnlyList<MethodChoice> Methods(bool chequeModule)
        => Domain.Payments.PaymentMethods.Offered(chequeModule).Select((m, i) => new MethodChoice(m, i)).ToList();
}
