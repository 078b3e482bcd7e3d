using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Parties;
using QuavaRix.Domain.Recovery;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>
/// One customer on the register. The customer itself is shared with the
/// rest of the page, so what the row holds is the presentation: the words
/// for the balance, and the score.
/// </summary>
public sealed class CustomerRow
{
    /// <summary>The name of the supplier the contact is paired with, or <c>null</c>.</summary>
    private readonly string? _linkedSupplier;

    public CustomerRow(
        Customer customer, int score, string? linkedSupplier, bool showsDelete)
    {
        _linkedSupplier = linkedSupplier;
        Customer = customer;
        Score = score;
        ShowsDelete = showsDelete;
    }

    public Customer Customer { get; }

    public string Name => Customer.Name;

    /// <summary>The first letter of the name.</summary>
    public string Initial => KhataText.Initial(Customer.Name);

    /// <summary>
    /// Empty or null shows a dash so the column never appears blank.
    /// </summary>
    public string FatherName => Customer.FatherName is { Length: > 0 } father ? father : "—";

    public string Village => Customer.Village is { Length: > 0 } village ? village : "—";

    public string Phone => Customer.Phone is { Length: > 0 } phone ? phone : "—";

    /// <summary>The CNIC line under the phone, or <c>null</c> when there is none.</summary>
    public string? CnicLine =>
        Customer.Cnic is { Length: > 0 } cnic ? $"CNIC: {cnic}" : null;

    /// <summary>Whether the customer is also a supplier.</summary>
    public bool IsTwoWay => Customer.IsTwoWay;

    /// <summary>
    /// Without a known supplier name the tip still states the pairing, just generically.
    /// </summary>
    public string LinkTip =>
        _linkedSupplier is { } supplier
            ? $"Also the supplier {supplier}: one khata, netted both ways"
            : "Also a supplier: one khata, netted both ways";

    /// <summary>
    /// Three cases: positive shows the amount owed, negative shows the absolute advance with "adv"
    /// (e.g. -500 shows as 500 adv), and exactly zero shows "Clear".
    /// </summary>
    public string BalanceText =>
        Customer.Balance <= 0 ? Customer.Balance < 0 ? Fmt.Money(Math.Abs(Customer.Balance)) + " adv" : "Clear" : Fmt.Money(Customer.Balance);

    /// <summary>
    /// Tones follow the same three cases: owed is danger, advance is info, clear is success.
    /// </summary>
    public string BalanceTone =>
        Customer.Balance <= 0 ? Customer.Balance < 0 ? "info" : "success" : "danger";

    /// <summary>
    /// Driven by the customer's own high-risk flag; the row does not compare balance to limit
    /// itself.
    /// </summary>
    public bool IsNearLimit => Customer.IsHighRisk;

    public string LimitTip =>
        $"Balance {Fmt.Money(Customer.Balance)} of a {Fmt.Money(Customer.CreditLimit)} credit limit";

    /// <summary>The customer's credit score. A good score is not shown.</summary>
    public int Score { get; }

    /// <summary>
    /// Scores of 8 and above are treated as good and hidden; only lower scores get a chip.
    /// </summary>
    public bool ShowsScore => Score < 8;

    public string ScoreText => "Score " + CreditScore.ChipText(Score);

    public string ScoreTone => KhataText.ScoreTone(Score);

    public string ScoreTip =>
        CreditScore.StandingLabel(CreditScore.StandingFor(Score));

    /// <summary>A party with a balance is paid against; otherwise an advance is taken.</summary>
    public string CollectTip =>
        Customer.Balance > 0 ? "Collect payment" : "Take advance";

    /// <summary>Whether the customer owes the shop.</summary>
    public bool Owes => Customer.Balance > 0;

    public bool ShowsDelete { get; }
}
