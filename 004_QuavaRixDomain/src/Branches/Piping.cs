namespace QuavaRix.Domain.Branches;

/// <summary>
/// Lets a value flow into a function inline, as value.Let(f) instead of f(value).
/// </summary>
internal static class Piping
{
    /// <summary>Passes a value on to the next step.</summary>
    public static TResult Let<T, TResult>(this T value, Func<T, TResult> next) => next(value);
}
