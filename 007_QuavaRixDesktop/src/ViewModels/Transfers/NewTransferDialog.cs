using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using QuavaRix.Data.Branches;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Desktop.Support;
using QuavaRix.Domain.Catalog;
using QuavaRix.Domain.Stock;
using QuavaRix.Domain.Transfers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Transfers;

/// <summary>One product the search turned up.</summary>
public sealed record ProductPick(Product Product, string Text)
{
    public override string ToString() => Text;
}

/// <summary>One batch the user can take the stock from.</summary>
public sealed record BatchPick(long? BatchId, string Text)
{
    public override string ToString() => Text;
}

/// <summary>One line of the transfer being built.</summary>
/// <param name="ProductId">What is being sent.</param>
/// <param name="Product">What it shows on the line.</param>
/// <param name="BatchId">From which batch, or null to let FEFO choose.</param>
/// <param name="Batch">What the batch shows on the line.</param>
/// <param name="Quantity">How much of it.</param>
/// <param name="QuantityText">How much of it, in the unit it is sold in.</param>
public sealed record NewTransferLine(
    long ProductId,
    string Product,
    long? BatchId,
    string Batch,
    decimal Quantity,
    string QuantityText);

/// <summary>
/// A stock transfer being put together: what to send, to which branch, drawn
/// from which batches.
/// </summary>
/// <remarks>
/// <para>
/// Destinations arrive as data rather than as a dependency.
/// </para>
/// <para>
/// The quantity is held as the text it was typed (<see cref="QuantityText"/>)
/// and parsed when the line is added.
/// </para>
/// </remarks>
public sealed partial class NewTransferDialog : PageDialog<bool>
{
    private readonly Func<string, IReadOnlyList<Product>> _search;
    private readonly Func<long, IReadOnlyList<ProductBatch>> _batches;
    private readonly Func<long, IReadOnlyList<TransferLine>, string?, bool, Transfer> _save;

    /// <summary>Построить.</summary>
    /// <param name="destinations">Branches stock can go to — every branch but the one sending.</param>
    /// <param name="search">Typed characters to matching products in this branch's stock.</param>
    /// <param name="batches">A product's batches in this branch, in the order to use them.</param>
    /// <param name="save">(destination branch, lines, notes, send now?) to the saved transfer.</param>
    public NewTransferDialog(
        IReadOnlyList<BranchInfo> destinations,
        Func<string, IReadOnlyList<Product>> search,
        Func<long, IReadOnlyList<ProductBatch>> batches,
        Func<long, IReadOnlyList<TransferLine>, string?, bool, Transfer> save)
    {
        Destinations = destinations;
        // With only one possible branch it is preselected. Otherwise Destination starts null and
        // CanSubmit stays false until the user picks one.
        _destination = destinations.Count == 1 ? destinations[0] : null;
        _search = search;
        _batches = batches;
        _save = save;

        // Adding or removing a line refreshes HasLines, and Changed() runs on every edit.
        Lines.CollectionChanged += (_, _) =>
        {
            Changed();
            OnPropertyChanged(nameof(HasLines));
        };
    }

    /// <inheritdoc />
    public override string Title => "New Transfer";

    /// <inheritdoc />
    public override string Subtitle => "Stock from this branch to another one";

    /// <inheritdoc />
    public override string Icon => "arrow-right-left";

    /// <inheritdoc />
    public override string Tone => "info";

    /// <inheritdoc />
    public override double Width => 760;

    /// <inheritdoc />
    public override string SubmitLabel => SendNow ? "Save & Send" : "Save Draft";

    /// <inheritdoc />
    public override bool CanSubmit => Destination is not null && Lines.Count > 0;

    public IReadOnlyList<BranchInfo> Destinations { get; }

    /// <summary>The branch the stock goes to.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSubmit))]
    private BranchInfo? _destination;

    /// <summary>What the user has typed into the product search.</summary>
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>Products the search turned up.</summary>
    [ObservableProperty] private IReadOnlyList<ProductPick> _matches = [];

    /// <summary>The product the next line sends.</summary>
    [ObservableProperty] private ProductPick? _product;

    /// <summary>Its batches in this branch, earliest expiry first.</summary>
    [ObservableProperty] private IReadOnlyList<BatchPick> _batchChoices = [];

    /// <summary>The batch to take it from, or null to let FEFO choose.</summary>
    [ObservableProperty] private BatchPick? _batch;

    /// <summary>How much of it, in the unit it is sold in.</summary>
    [ObservableProperty] private string _quantityText = string.Empty;

    [ObservableProperty] private string _notes = string.Empty;

    /// <summary>False saves a draft that can still be changed.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SubmitLabel))]
    private bool _sendNow = true;

    /// <summary>What is on its way, in the order they were added.</summary>
    public ObservableCollection<NewTransferLine> Lines { get; } = [];

    public bool HasLines => Lines.Count > 0;

    /// <summary>The saved transfer, once <see cref="SubmitCommand"/> has completed.</summary>
    public Transfer? Result { get; private set; }

    partial void OnSearchTextChanged(string value)
    {
        Matches = _search(value).Select(p => new ProductPick(
            p, $"{p.Name}  ·  {TransferRules.Qty(p.Quantity)} {p.UnitType} here")).ToList();
        // A single match is picked at once, which goes on to load its batches through
        // OnProductChanged.
        if (Matches.Count == 1) Product = Matches[0];
    }

    partial void OnProductChanged(ProductPick? value)
    {
        if (value is null)
        {
            // With no product there is nothing to draw from, so any batch chosen for the previous
            // product is dropped too.
            BatchChoices = [];
            Batch = null;
            return;
        }

        var batches = _batches(value.Product.Id);
        BatchChoices =
        [
            new BatchPick(null, "Earliest expiry first (FEFO)"),
            ..batches.Select(b => new BatchPick(
                b.Id, $"{b.BatchNumber}  ·  {(
                    b.ExpiryDate is { Length: >= 10 } e
                        ? "exp " + e[..10]
                        : "no expiry")}  ·  {TransferRules.Qty(b.Quantity)} here")),
        ];
        // The first choice is always the FEFO entry with a null BatchId, so a new product defaults
        // to FEFO rather than a specific batch.
        Batch = BatchChoices[0];
    }

    /// <summary>Добавить строку.</summary>
    [RelayCommand]
    public void AddLine()
    {
        Errors.Clear();
        FormError = null;

        if (Product is null)
        {
            Errors.Set("product", "Pick a product.");
            return;
        }
        // An unparsable entry or one of zero or less is rejected, for example "abc", "0" or "-2".
        // No line is added and the typed text is kept.
        if (Num.Parse(QuantityText) is not { } q || q <= 0)
        {
            Errors.Set("quantity", "Enter a quantity above zero.");
            return;
        }

        Lines.Add(new NewTransferLine(
            Product.Product.Id, Product.Product.Name,
            Batch?.BatchId, Batch?.Text ?? "Earliest expiry first (FEFO)",
            q, TransferRules.Qty(q) + " " + Product.Product.UnitType));

        // Ready for the next product without clearing the destination.
        SearchText = string.Empty;
        // Product is cleared after SearchText, because the empty search can itself auto-pick a
        // product when it returns exactly one match. Swapping these lines could leave that product
        // selected.
        Product = null;
        QuantityText = string.Empty;
    }

    /// <summary>Удалить строку.</summary>
    [RelayCommand]
    public void RemoveLine(NewTransferLine line)
    {
        if (line is not null) Lines.Remove(line);
    }

    /// <inheritdoc />
    public override void Submit()
    {
        // This blocks a second submit while a save is running or after the dialog has completed.
        if (IsBusy || IsDone) return;
        Errors.Clear();
        FormError = null;
        // Lines are not re-checked here. An empty transfer is only held back by CanSubmit.
        if (Destination is not { } to)
        {
            Errors.Set("destination", "Choose the branch the stock goes to.");
            return;
        }

        IsBusy = true;
        try
        {
            // Notes that are blank or only whitespace are saved as null, and anything else is
            // trimmed.
            Result = _save(to.Id,
                Lines.Select(l => new TransferLine(l.ProductId, l.Quantity, l.BatchId)).ToList(),
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(),
                SendNow);
            // Complete runs only after _save has returned, so Result is set whenever the dialog
            // ends with true.
            Complete(true);
        }
        catch (QuavaRix.Core.DomainException ex)
        {
            // Only a DomainException is shown on the form, and the dialog stays open so the user
            // can retry. Any other exception propagates, and the finally block still clears
            // IsBusy.
            FormError = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
