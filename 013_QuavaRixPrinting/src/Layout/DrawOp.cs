namespace QuavaRix.Printing.Layout;

/// <summary>
/// One thing to draw on a print page, in the page's own coordinate space.
/// </summary>
public abstract record DrawOp;

/// <param name="X">Left point of the text run.</param>
/// <param name="Baseline">Baseline of the text run.</param>
/// <param name="Text">Final text: already wrapped, ellipsised and spaced. The renderer only draws it.</param>
/// <param name="Style">Text style of the run.</param>
/// <param name="Width">
/// The width the run was measured at. Recorded, not recomputed, so a record
/// round-trip cannot move glyphs off the column they were laid out on.
/// </param>
public sealed record TextOp(double X, double Baseline, string Text, TextStyle Style, double Width) : DrawOp;
