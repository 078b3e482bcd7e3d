namespace QuavaRix.Printing.EscPos;

/// <summary>Escape bytes for a thermal receipt printer.</summary>
/// <param name="Columns">Characters per line.</param>
/// <param name="Cut">Whether to cut the paper at the end.</param>
/// <param name="FeedLines">Blank lines printed before the cut.</param>
public sealed record EscPosOptions(int Columns = 48, bool Cut = true,
    int FeedLines = 4)
{
    /// <summary>Defaults for a 48-column 80 mm printer.</summary>
    public static readonly EscPosOptions Default = new();
}
