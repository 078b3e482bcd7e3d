using System.Windows.Input;
using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>
/// The pop-up with one customer's whole khata and cheque.
/// </summary>
public sealed partial class KhataPopupDialog : KhataDialog<bool>
{
    private readonly Func<Task> _printPdf;

    public KhataPopupDialog(
        Customer customer, IReadOnlyList<LedgerEntry> entries, Func<Task> printPdf)
    {
        // The PDF is produced by the caller; this dialog only forwards the command.
        _printPdf = printPdf;
        Customer = customer;

        // Chained with the running balance, newest first.
        Rows = LedgerBalance.ChainDescending(entries)
            .Select(c => new KhataRow(c))
            .ToList();
    }

    /// <summary>The customer whose khata this is.</summary>
    public Customer Customer { get; }

    public IReadOnlyList<KhataRow> Rows { get; }

    public override string Title => Customer.Name;

    /// <summary>
    /// Phone here is the first number only; PhonesText carries both.
    /// </summary>
    public override string Subtitle => $"{Customer.Village} | {Customer.Phone}";

    public override string Icon => "book-open";

    public override double Width => 720;

    // ------------------------------------------------------------------
    // The customer's details:
    // ------------------------------------------------------------------

    /// <summary>The photo, or <c>null</c> when there is none.</summary>
    public string? Photo => Customer.Photo;

    public bool HasPhoto => Customer.Photo != null;

    /// <summary>The first letter of the name, in the circle a photo goes into.</summary>
    public string Initial => KhataText.Initial(Customer.Name);

    /// <summary>Who the customer is: the father's name and the CNIC,
    /// or <c>null</c> when neither was ever given.</summary>
    public string? IdentityLine => Joined(
        string.IsNullOrWhiteSpace(Customer.FatherName) ? null : $"S/o {Customer.FatherName.Trim()}",
        string.IsNullOrWhiteSpace(Customer.Cnic) ? null : $"CNIC {Customer.Cnic!.Trim()}");

    /// <summary>Both phone numbers on one line,
    /// or <c>No phone number</c> when neither was ever given.</summary>
    public string PhonesText => Joined(Customer.Phone, Customer.Phone2) ?? "No phone number";

    /// <summary>The full address in one line, or <c>No address</c> when none was given.</summary>
    public string AddressText => Customer.FullAddress is { Length: > 0 } address
        ? address
        : "No address";

    public bool HasCheque => Customer.Cheque is not null;

    /// <summary>
    /// False both when there is no cheque and when it was returned, so the status and tone read
    /// "returned" in either case.
    /// </summary>
    public bool ChequeHeld => Customer.Cheque?.IsHeld == true;

    public string ChequeStatusText => ChequeHeld ? "Held by the shop" : "Returned to customer";

    public string ChequeTone => ChequeHeld ? "success" : "neutral";

    /// <summary>The cheque's details on one wrapping line.</summary>
    public string ChequeDetails
    {
        get
        {
            // With no cheque there are no details; the view is expected to hide this via
            // HasCheque.
            if (Customer.Cheque is not { } cheque)
            {
                return string.Empty;
            }

            // Blank number and missing date are dropped, but a missing amount is still shown as
            // text so the gap is visible.
            return Joined(
                string.IsNullOrWhiteSpace(cheque.Number) ? null : $"No. {cheque.Number}",
                cheque.Bank,
                cheque.Amount is { } amount ? Fmt.Money(amount) : "amount not written",
                LegacyDates.TryParse(cheque.Date) is { } date ? $"dated {Fmt.Date(date)}" : null)
                ?? string.Empty;
        }
    }

    public string? ChequeNote => Customer.Cheque?.Note;

    /// <summary>The photo of the cheque, or <c>null</c> when there is none.</summary>
    public string? ChequePhoto => Customer.Cheque?.Photo;

    public bool HasChequePhoto => ChequePhoto != null;

    /// <summary>The reminder that the shop requires this cheque without
    /// stopping a credit sale.</summary>
    public string ChequeMessage =>
        "Credit sales need a security cheque from the customer. This is a reminder: " +
        "QuavaRix does not stop a sale without one.";

    /// <summary>The non-blank parts, trimmed and joined with two-space-dot-two-space.</summary>
    private static string? Joined(params string?[] parts)
    {
        // Blank parts are removed before joining, so no separator is ever doubled or left
        // dangling; e.g. ("Ali", null, " 0300 ") gives "Ali  ·  0300".
        var kept = parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .ToList();
        // Null rather than an empty string when nothing remains, so callers can fall back with ??.
        return kept.Count > 0 ? string.Join("  ·  ", kept) : null;
    }

    public bool IsEmpty => Rows.Count == 0;

    public string BalanceText => Fmt.Money(Customer.Balance);

    /// <summary>
    /// Zero counts as clear and shows as success; only a positive balance, owed to the shop, is
    /// danger.
    /// </summary>
    public string BalanceTone => Customer.Balance > 0 ? "danger" : "success";

    /// <summary>
    /// Enter closes the pop-up; printing is never the default action.
    /// </summary>
    public override ICommand? Primary => CloseCommand;

    [RelayCommand]
    private void Close() => Complete(true);

    [RelayCommand]
    public Task PrintPdf() => _printPdf();
}
