namespace QuavaRix.Core;

/// <summary>
/// A business rule refused the request. <see cref="Code"/> is the stable machine code,
/// <see cref="Field"/> the input the refusal points at, when there is one.
/// </summary>
public class DomainException(string code, string message, string? field = null) : Exception(message)
{
    public string Code { get; } = code;

    public string? Field { get; } = field;
}
