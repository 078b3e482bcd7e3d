namespace QuavaRix.Desktop.ViewModels.Cheques;

using global::System.Diagnostics.CodeAnalysis;
using global::CommunityToolkit.Mvvm.ComponentModel;
using global::QuavaRix.Domain.Parties;
using global::QuavaRix.Desktop.ViewModels.BackOffice;
using global::System.Linq;
using global::System.Collections.Generic;
using global::QuavaRix.Domain.Cheques;

/// <summary>
/// One supplier, as it appears both in the picker and in endorsements already made. A
/// record rather than the supplier itself, because the option's text needs the contact
/// totals and the exchange that will receive it both need the supplier — keeping them
/// apart would mean carrying an id back out of a ComboBox.
/// </summary>
public sealed record SupplierChoice(Supplier Supplier, string Label);

/// <summary>
/// Pass a received cheque to a supplier instead of keeping it — so the shop's own draft
/// meets part of the bill rather than sitting in a cupboard or being deposited on the
/// supplier's behalf.
///
/// Endorsing records the hand-over; it does not adjust either ledger. The customer's
/// khata and the supplier's pay down when the cheque actually clears, which reuses the
/// same path as clearing into the bank and means a cheque that comes to nothing settles
/// neither side.
/// </summary>
public sealed partial class EndorseChequeDialog : FormDialog
{
    public ChequeCard Card { get; }
    public IReadOnlyList<SupplierChoice> Suppliers { get; }
    /// <summary>
    /// Picking or clearing a supplier re-evaluates CanSubmit.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanSubmit))] [ObservableProperty] private SupplierChoice? _picked;

    private readonly global::System.Action<Supplier> _endorse;

    public EndorseChequeDialog(ChequeCard card, IReadOnlyList<Supplier> suppliers, global::System.Action<Supplier> endorse)
    {
        Card = card;
        // Labels are built once here. ToList keeps the picker from re-running SupplierOption each
        // time the list is walked.
        Suppliers = suppliers
            .Select(s => new SupplierChoice(s, ChequeRegisterRules.SupplierOption(s)))
            .ToList();
        _endorse = endorse;
    }

    public override string Title => "Give this cheque to a supplier";
    public override string Subtitle => $"{Card.Number} · {Card.Party} · {Card.Amount}";
    public override string Icon => "truck";
    public override double Width => 460;
    public override string SubmitLabel => "Give it";
    /// <summary>
    /// Submit stays off until a supplier is picked, which is what lets Save read Picked with the
    /// null-forgiving operator.
    /// </summary>
    public override bool CanSubmit => Picked is not null;

    public string Explanation =>
        "Nothing moves yet. When the cheque clears, both khatas settle at once — the "
        + "customer has paid you, and you have paid the supplier. Not a rupee passes "
        + "through your drawer.";

    /// <summary>
    /// Only the supplier leaves the dialog. The label exists for the picker alone.
    /// </summary>
    protected override void Save() => _endorse(Picked!.Supplier);
}
