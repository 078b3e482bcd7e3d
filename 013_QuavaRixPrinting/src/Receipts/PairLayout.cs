namespace QuavaRix.Printing.Receipts;

/// <summary>
/// How a printed receipt places a label and its value.
/// </summary>
public enum PairLayout
{
    /// <summary>
    /// Adjacent label/value pairs share one row.
    /// </summary>
    Spread,

    /// <summary>
    /// Every pair takes its own block, the value beside the label where both fit, else below it.
    /// </summary>
    ExpandLabel,

    /// <summary>
    /// Every pair takes one line with its label in a fixed column and its value beside it.
    /// </summary>
    LabelColumn
}
