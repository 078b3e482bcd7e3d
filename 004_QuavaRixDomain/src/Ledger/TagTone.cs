namespace QuavaRix.Domain.Ledger;

/// <summary>The colour of a statement line's tag; the shop khata calls Success Credit and Warning Dues.</summary>
public enum TagTone
{
    Neutral,
    Success,
    Credit = Success,
    Warning,
    Dues = Warning,
    Danger,
    Info,
}
