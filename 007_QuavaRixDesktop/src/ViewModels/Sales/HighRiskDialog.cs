/*
 * Turns a HighRiskWarning into English and Urdu text for score, balance, missed payment dates and
 * the open promise. The only completion is GotIt, which returns true, so the result never cancels
 * the sale. Plain Enter confirms.
 */
using System.Windows.Input;
using QuavaRix.Domain.Recovery;
using QuavaRix.Desktop.Support;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>
/// Shown when the customer on a bill has a poor payment record.
/// Warning only — it never stops the sale.
/// </summary>
public sealed partial class HighRiskDialog : PosDialog<bool>
{
    public HighRiskDialog(HighRiskWarning warning) => Warning = warning;

    public HighRiskWarning Warning { get; }

    public override string Title => "High-risk customer";
    public override string Subtitle => "پرانی ادائیگیوں میں تاخیر";
    public override string Icon => "triangle-alert";
    public override string Tone => "danger";
    public override double Width => 480;

    /// <summary>
    /// A score of 7 shows as "7 / 10".
    /// </summary>
    public string ScoreText => $"{Warning.Score} / 10";

    public string BalanceText => Fmt.Money(Warning.Balance);

    /// <summary>
    /// Only exactly 1 uses the singular; 0 reads "0 payment dates have been missed".
    /// </summary>
    public string MissedText => Warning.BrokenPromises == 1
        ? "1 payment date has been missed"
        : $"{Warning.BrokenPromises} payment dates have been missed";

    /// <summary>
    /// The count is inserted as is, with no singular form.
    /// </summary>
    public string MissedUrdu => $"{Warning.BrokenPromises} مرتبہ ادائیگی کی تاریخ گزر گئی";

    public string PromiseText
    {
        get
        {
            // With no open promise, the days-late value is not consulted.
            if (Warning.OpenPromise is not { } date)
                return "No payment date promised";

            // A late value of 1 gives "1 day late" and 3 gives "3 days late"; a late value of 0
            // still shows "0 days late", though PromiseLate is false then.
            return Warning.PromiseDaysLate is { } late
                ? $"Promised {Fmt.Date(date)} — {late} day{(late == 1 ? "" : "s")} late"
                : "Has promised " + Fmt.Date(date);
        }
    }

    /// <summary>
    /// This is null whenever a promise exists, so there is only an Urdu line for the no-promise
    /// case.
    /// </summary>
    public string? PromiseUrdu =>
        Warning.OpenPromise is null ? "ادائیگی کی کوئی تاریخ طے نہیں" : null;

    /// <summary>Red only when the open promise is already late.</summary>
    public bool PromiseLate => Warning.PromiseDaysLate is > 0;

    public string Advice =>
        "You can still make this sale. Consider taking a payment date before handing over the goods.";

    public string AdviceUrdu => "آپ یہ سیل کر سکتے ہیں۔ مال دینے سے پہلے ادائیگی کی تاریخ لے لیں۔";

    [RelayCommand]
    public void GotIt() => Complete(true);

    public override bool HandleKey(Key key, ModifierKeys modifiers, bool inText)
    {
        // Enter with any modifier, and every other key, returns false so the caller can handle it.
        if (key == Key.Enter && modifiers == ModifierKeys.None)
        {
            GotIt();
            return true;
        }
        return false;
    }
}
