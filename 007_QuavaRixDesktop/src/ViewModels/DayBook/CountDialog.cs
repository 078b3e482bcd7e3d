using QuavaRix.Core;
using QuavaRix.Desktop.Support;
using QuavaRix.Desktop.ViewModels.BackOffice;
using QuavaRix.Domain.DayBook;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuavaRix.Desktop.ViewModels.DayBook;

/// <summary>
/// Count the drawer, which closes the day — counted cash, difference and note. The
/// expected figure stays hidden until revealed, so the count is taken blind.
/// </summary>
public sealed partial class CountDialog : FormDialog
{
    private readonly decimal _expected;
    private readonly string _symbol;
    private readonly Action<decimal, string> _close;

    /// <summary>
    /// Every figure derived from the typed text is re-raised when the text changes, so the verdict
    /// and the submit button follow each keystroke.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Counted), nameof(HasCounted),
        nameof(Verdict), nameof(VerdictTone), nameof(CanSubmit))]
    public partial string CountedText { set; get; } = string.Empty;

    [ObservableProperty] public partial string Note { set; get; } = string.Empty;
    [ObservableProperty] public partial bool Revealed { set; get; }

    public CountDialog(decimal expected, string symbol, Action<decimal, string> close)
    {
        _expected = expected;
        _symbol = symbol;
        _close = close;
    }

    public override string Title => "Count the Drawer";
    public override string Icon => "check-check";
    public override double Width => 460;

    /// <summary>Submitting closes the day, so the button says so.</summary>
    public override string SubmitLabel => "Close Day";

    public string Intro => "Count the notes and coins in the drawer, then enter the total.";
    public string CountedLabel => "Counted Cash (" + _symbol + ")";
    public decimal? Counted => DayBookRules.ParseCounted(CountedText);
    public bool HasCounted => Counted is not null;
    /// <summary>
    /// Submitting needs a parsable count; a count equal to zero still counts as entered.
    /// </summary>
    public override bool CanSubmit => HasCounted;

    public string ExpectedText => "Expected  " + _symbol + " " + Fmt.Number(_expected);

    /// <summary>The count against the expected figure; null until a figure is entered.</summary>
    public string? Verdict => Counted is { } counted
        ? DayBookRules.CountVerdict(counted, _expected, _symbol, Fmt.Number)
        : null;

    /// <summary>
    /// Any difference under one whole unit either way counts as balanced: 999.50 against 1000 is
    /// "success", 998.90 is "warning".
    /// </summary>
    public string VerdictTone =>
        Counted is { } counted && Math.Abs(counted - _expected) < 1 ? "success" : "warning";

    [RelayCommand]
    private void Reveal() => Revealed = true;

    /// <summary>
    /// CanSubmit requires a parsed count, so Counted has a value by the time Save runs.
    /// </summary>
    protected override void Save() => _close(Counted!.Value, DayBookRules.CloseNote(Note));
}
