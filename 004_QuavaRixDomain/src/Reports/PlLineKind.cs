namespace QuavaRix.Domain.Reports;

/// <summary>What a <see cref="PlLine"/> is: a figure row, a rule, or a gap.</summary>
public enum PlLineKind
{
    Row,
    Rule,
    Gap,
}
