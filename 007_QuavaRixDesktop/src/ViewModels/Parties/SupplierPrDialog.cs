/*
 * Edits the receipt number a supplier gave for a payment. The dialog opens with the current
 * number, or blank when there is none, and the title says "Add" or "Edit" to match. Confirm hands
 * the entered text to the caller's save callback through Save and closes with true only when Save
 * returns true.
 */
using System;
using QuavaRix.Core;
using QuavaRix.Desktop.ViewModels.Printing;
using QuavaRix.Domain.Ledger;
using QuavaRix.Domain.Parties;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Parties;

/// <summary>Adds or clears the number on the receipt the supplier gave for a payment.</summary>
public sealed partial class SupplierPrDialog : KhataFormDialog<bool>
{
    private readonly string supplier;
    private readonly string details;
    private readonly string? current;
    private readonly Action<string?> save;

    public SupplierPrDialog(string supplier, string details, string? current, Action<string?> save)
    {
        this.supplier = supplier;
        this.details = details;
        this.current = current;
        this.save = save;
        // Starts from the current number so that editing keeps it; when there is none the box
        // starts as an empty string.
        number = current ?? string.Empty;
    }

    public override string Title => current is null ? "Add the supplier's receipt number" : "Edit the supplier's receipt number";
    public override string Subtitle => $"{supplier} · {details}";
    public override string Icon => "receipt-text";
    public override double Width => 440;
    public override System.Windows.Input.ICommand Primary => ConfirmCommand;

    public static string Explanation => "The number printed on the receipt the supplier gave for this payment. Leave it empty to remove it.";

    [ObservableProperty] private string number;

    [RelayCommand]
    private void Confirm()
    {
        // When Save returns false, Complete is never called and the dialog stays open with the
        // entered number.
        if (Save(() => save(Number)))
        {
            Complete(true);
        }
    }
}
