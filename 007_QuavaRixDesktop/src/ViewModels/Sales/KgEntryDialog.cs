/*
 * Collects a loose kilogram quantity for one product batch and completes with it once the entry is
 * valid. Everything shown derives from KgText: it is parsed to Kg and planned against the batch
 * quantity and kilograms per bag. The plan then decides validity, the note and the price lines.
 * Quick chips and Alt shortcuts only write KgText, so they pass through the same checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Parchoon;
using QuavaRix.Domain.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>Enters a loose (parchoon) kilogram quantity.</summary>
public sealed partial class KgEntryDialog : PosDialog<decimal?>
{
    public Product Product { get; }
    public ProductBatch Batch { get; }
    public decimal KgPerBag { get; }
    public IReadOnlyList<decimal> Chips { get; }

    public override string Title => Product.Name + " — Loose";
    public override string Subtitle => Fmt.Money(Product.ParchoonPrice) + " per Kg";
    public override string Icon => "scale";
    public override double Width => 400;

    /// <summary>
    /// Each edit re-raises change notices for every value derived from the text and re-evaluates
    /// whether Add can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Kg), nameof(IsValid), nameof(Note), nameof(NoteIsError), nameof(AmountText), nameof(AmountLine)),
     NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private string _kgText = string.Empty;

    public KgEntryDialog(Product product, ProductBatch batch, decimal kgPerBag)
    {
        Product = product;
        Batch = batch;
        KgPerBag = kgPerBag;
        Chips = ParchoonPolicy.QuickKgChips(kgPerBag);
    }

    /// <summary>
    /// Empty or unparsable text counts as 0 kg.
    /// </summary>
    public decimal Kg => Num.Parse(KgText) ?? 0m;

    /// <summary>
    /// Rebuilt on every read from the current Kg, so it always reflects the latest text.
    /// </summary>
    private LooseSale Plan => ParchoonMath.PlanLooseSale(Batch.Quantity, KgPerBag, Kg);

    public bool IsValid => ParchoonPolicy.IsValidLooseEntry(Kg, Plan);

    public string? Note =>
        Kg > 0 ? ParchoonPolicy.LooseEntryNote(Batch.Quantity, KgPerBag, Kg) : null;

    /// <summary>
    /// The note is flagged as an error only when a positive entry cannot be planned from this
    /// batch.
    /// </summary>
    public bool NoteIsError => Kg > 0 && !Plan.IsPossible;

    public string? AmountLine =>
        IsValid ? StockText.Qty(Kg) + " Kg × " + Fmt.Money(Product.ParchoonPrice) : null;

    /// <summary>
    /// For example, 2.5 Kg at a parchoon price of 40 gives 100 before formatting.
    /// </summary>
    public string? AmountText => IsValid ? Fmt.Money(Kg * Product.ParchoonPrice) : null;

    public string Hint => "Enter adds  ·  Alt+5 / Alt+1 / Alt+2: 5 / 10 / 25 Kg  ·  Esc to close";

    /// <summary>
    /// Accepts digits with at most one dot and up to three decimals, such as "12.345" or ".5", and
    /// rejects "1.2345"; the empty string also matches.
    /// </summary>
    public static readonly Regex KgPattern = new(@"^\d*\.?\d{0,3}$", RegexOptions.Compiled);

    [RelayCommand]
    private void Chip(decimal kg) => KgText = StockText.Qty(kg);

    [RelayCommand(CanExecute = nameof(IsValid))]
    private void Add() => Complete(Kg);

    public override bool HandleKey(System.Windows.Input.Key key, System.Windows.Input.ModifierKeys modifiers, bool inText)
    {
        if (key == System.Windows.Input.Key.Enter && modifiers == 0)
        {
            // Enter is always consumed, even when the entry is invalid and nothing is added.
            if (IsValid) Add();
            return true;
        }
        if (modifiers == System.Windows.Input.ModifierKeys.Alt)
        {
            decimal? kg = key switch
            {
                System.Windows.Input.Key.D5 or System.Windows.Input.Key.NumPad5 => 5m,
                System.Windows.Input.Key.D1 or System.Windows.Input.Key.NumPad1 => 10m,
                System.Windows.Input.Key.D2 or System.Windows.Input.Key.NumPad2 => 25m,
                _ => null,
            };
            // A shortcut applies only when its value is one of this product's chips; otherwise the
            // key falls through unhandled.
            if (kg.HasValue && Chips.Contains(kg.Value))
            {
                Chip(kg.Value);
                return true;
            }
        }
        return false;
    }
}
