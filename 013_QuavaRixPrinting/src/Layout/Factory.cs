namespace QuavaRix.Printing.Layout;

/// <summary>Short forms of the widgets a document is built from, for <c>using static</c>.</summary>
public static class Factory
{
    /// <summary>A block of text.</summary>
    public static Text Text(string? text, TextStyle style, TextAlign align = TextAlign.Left, int maxLines = 0)
        => new(text, style, align, maxLines);

    /// <summary>Empty space: this high, and this wide when it sits in a row.</summary>
    public static Gap Gap(double height, double width = 0) => new(height, width);

    /// <summary>A child held in by padding.</summary>
    public static Pad Pad(EdgeInsets padding, Widget child) => new(padding, child);

    /// <summary>Children side by side, from the start, centred across.</summary>
    public static Row Row(params Widget[] children) => new(children);

    /// <summary>Two children side by side, spread and aligned as given.</summary>
    public static Row Row(Widget first, Widget second, MainAlign main, CrossAlign cross = CrossAlign.Center)
        => new([first, second], main, cross);
}
