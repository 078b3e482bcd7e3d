namespace QuavaRix.Desktop.ViewModels.Cheques;

using global::System.Diagnostics.CodeAnalysis;
using global::CommunityToolkit.Mvvm.ComponentModel;
using global::QuavaRix.Desktop.ViewModels.BackOffice;

/// <summary>
/// A cheque that did not clear. Nothing is unwound, and the dialog is candid about that,
/// because that is the trap an operator falls into otherwise: the cheque was never added
/// to the khata, so there is nothing to remove.
/// </summary>
public sealed partial class BounceChequeDialog : FormDialog
{
    public ChequeCard Card { get; }
    /// <summary>
    /// Starts as an empty string rather than null, so Save can trim it without a check.
    /// </summary>
    [ObservableProperty] private string _reason = string.Empty;

    private readonly global::System.Action<string?> _bounce;

    public BounceChequeDialog(ChequeCard card, global::System.Action<string?> bounce)
    {
        Card = card;
        _bounce = bounce;
    }

    public override string Title => "Cheque bounced?";
    public override string Subtitle => $"{Card.Number} · {Card.Party} · {Card.Amount}";
    public override string Icon => "circle-x";
    public override string Tone => "danger";
    public override double Width => 440;
    public override string SubmitLabel => "Mark bounced";
    public override bool SubmitIsDanger => true;

    public string Explanation =>
        "Nothing has to be undone — the khata never moved, because you were holding paper rather than money. The cheque is marked and the reason kept.";

    /// <summary>
    /// A reason of only spaces is stored as no reason (null). Otherwise the trimmed text is sent,
    /// so "  NSF " arrives as "NSF".
    /// </summary>
    protected override void Save() => _bounce(Reason.Trim().Length == 0 ? null : Reason.Trim());
}
