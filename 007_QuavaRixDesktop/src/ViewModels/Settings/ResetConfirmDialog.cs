using QuavaRix.Desktop.ViewModels.Admin;
using QuavaRix.Domain.Maintenance;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.Settings;

/// <summary>
/// The last chance to stop. It names the scope, names the shop, and refuses to move until
/// the shop's name is typed — <see cref="DataReset.ShopNameMatches"/>.
///
/// A factory reset also shows the stored licence key.
/// </summary>
public sealed partial class ResetConfirmDialog : SystemDialog<string>
{
    private readonly ResetScope _scope;
    private readonly string _shopName;
    private readonly string? _licenceKey;

    public ResetConfirmDialog(ResetScope scope, string shopName, string? licenceKey)
    {
        _scope = scope;
        _shopName = shopName;
        _licenceKey = licenceKey;
        // The generated Typed property wraps this field, so it starts empty and Clear starts
        // disabled.
        _typed = string.Empty;
    }

    public override string Title => "This cannot be undone";
    public override string Icon => "triangle-alert";
    public override string Tone => "danger";
    public override double Width => 480;

    /// <summary>
    /// As with the code dialog, only Clear or Keep closes it.
    /// </summary>
    public override bool CanDismiss => false;

    /// <summary>What the chosen scope clears.</summary>
    public string Warning => DataResetMessages.CannotBeUndone(_scope);

    public bool IsFactory => _scope == ResetScope.FactoryReset;

    /// <summary>The stored key, or a note that none is stored.</summary>
    public string KeyText => _licenceKey ?? "No licence key is stored on this computer.";

    public bool HasKey => _licenceKey is not null;

    /// <summary>What to type to go on.</summary>
    public string Prompt => DataResetMessages.TypeShopName(_shopName);

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ClearCommand))]
    private string _typed;

    private bool Matches() => DataReset.ShopNameMatches(Typed, _shopName);

    [RelayCommand(CanExecute = nameof(Matches))]
    private void Clear() => Complete(Typed);

    [RelayCommand]
    private void Keep() => Cancel();
}
