namespace QuavaRix.Printing.Layout;

/// <summary>Where a child stands inside its parent, one axis at a time, from -1 at a near edge to 1 at the far one.</summary>
public readonly record struct Alignment(double X, double Y)
{
    /// <summary>Against the near corner.</summary>
    public static readonly Alignment TopLeft = new(-1, -1);

    /// <summary>Against the top edge and the horizontal middle.</summary>
    public static readonly Alignment TopCenter = new(0, -1);

    /// <summary>Against the top edge and the far side.</summary>
    public static readonly Alignment TopRight = new(1, -1);

    /// <summary>Against the near edge and the vertical middle.</summary>
    public static readonly Alignment CenterLeft = new(-1, 0);

    /// <summary>In the middle of both.</summary>
    public static readonly Alignment Center = new(0, 0);

    /// <summary>Against the far edge and the vertical middle.</summary>
    public static readonly Alignment CenterRight = new(1, 0);
}
