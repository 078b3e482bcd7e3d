/*
 * Wraps one found main counter for a list, deriving its display text and allowing a join only for
 * V2 counters. Its Join command hands the counter back through the callback its creator supplied.
 */
using QuavaRix.Counters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels;

/// One main counter shown to a branch counter being joined.
public sealed partial class FoundMainChoice : ObservableObject
{
    private readonly Action<FoundMainCounter> _choose;

    public FoundMainChoice(FoundMainCounter main, Action<FoundMainCounter> choose)
    {
        _choose = choose;
        Main = main;
    }

    public FoundMainCounter Main { get; }
    public string Title => Main.ShopName;
    public string Detail => Main.IsV2
        ? "Main counter · " + Main.Address
        : "Main counter · " + Main.Address + " · older QuavaRix: update it to V2 first";
    public bool CanJoin => Main.IsV2;

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// The toolkit generates JoinCommand from this method, with no CanExecute, so it passes Main to
    /// the callback whenever it is invoked.
    /// </summary>
    [RelayCommand]
    private void Join() => _choose(Main);
}
