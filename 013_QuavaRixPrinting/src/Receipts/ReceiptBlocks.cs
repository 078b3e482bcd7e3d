/*
 * Defines immutable receipt block records, each overriding Describe to yield exactly one text line
 * summarizing the block; size and weight text comes from the inherited Pt and Weight helpers.
 */
using System.Collections.Generic;

namespace QuavaRix.Printing.Receipts;

public sealed record PairBlock(string Label, string Value, double LabelSize, double ValueSize) : ReceiptBlock
{
    public bool LabelBold { get; init; }

    public bool ValueBold { get; init; }

    public PairLayout Layout { get; init; }

    public double LabelWidth { get; init; }

    public int LabelMaxLines { get; init; }

    public int ValueMaxLines { get; init; }

    public double PadTop { get; init; }

    public double PadBottom { get; init; }

    public bool CenterVertically { get; init; }

    public override IEnumerable<string> Describe()
    {
        // The line holds the label and value text, each preceded by the Weight result for its bold
        // flag and size.
        yield return $"PAIR {Weight(LabelBold, LabelSize)} {Label} = {Weight(ValueBold, ValueSize)} {Value}";
    }
}

public sealed record RuleBlock(double Thickness, double Margin) : ReceiptBlock
{
    public override IEnumerable<string> Describe()
    {
        yield return "RULE " + Pt(Thickness);
    }
}

public sealed record BannerBlock(
    string Text,
    double Size,
    bool Outlined,
    double LetterSpacing = 0,
    bool Filled = false) : ReceiptBlock
{
    public override IEnumerable<string> Describe()
    {
        // Filled takes precedence over Outlined, so a block with both set prints " filled"; with
        // neither set, no tag appears.
        yield return $"BANNER{(Filled ? " filled" : Outlined ? " box" : string.Empty)} B{Pt(Size)} {Text}";
    }
}

public sealed record SpaceBlock(double Height) : ReceiptBlock
{
    public override IEnumerable<string> Describe()
    {
        yield return "GAP " + Pt(Height);
    }
}
