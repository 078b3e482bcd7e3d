using CommunityToolkit.Mvvm.ComponentModel;

namespace QuavaRix.Desktop.ViewModels.Payments;

/// <summary>One kind of party a payment can be made to or from, selectable on the
/// payments screen, with its label and icon.</summary>
public sealed partial class PartyChoice(PaymentParty party) : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsSelected with change notification, so the screen can bind the
    /// selection to it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>The kind of party this choice stands for.</summary>
    public PaymentParty Party { get; } = party;

    /// <summary>The text shown for the choice.</summary>
    public string Label => Party.ToString();

    /// <summary>The icon shown for the choice.</summary>
    public string Icon => Party switch
    {
        PaymentParty.Customer => "user",
        PaymentParty.Supplier => "truck",
        PaymentParty.Shop => "store",
        _ => "receipt",
    };
}

/// <summary>One party offered in the search list: the record behind it, what is
/// shown, what is searched and its id.</summary>
public sealed partial class PartyOption(object record, string display, string search, long id) : ObservableObject
{
    /// <summary>
    /// The toolkit generates IsHighlighted with change notification; it is separate from any
    /// selection, so the list can highlight one entry while it is being searched.
    /// </summary>
    [ObservableProperty]
    private bool _isHighlighted;

    /// <summary>The record this option stands for.</summary>
    public object Record { get; } = record;

    /// <summary>The text shown in the list.</summary>
    public string Display { get; } = display;

    /// <summary>The text the search matches against.</summary>
    public string Search { get; } = search;

    /// <summary>The record's id.</summary>
    public long Id { get; } = id;
}
