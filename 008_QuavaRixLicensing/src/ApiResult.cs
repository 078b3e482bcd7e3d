using System.Diagnostics.CodeAnalysis;

namespace QuavaRix.Licensing;

/// <summary>
/// Either a value or an <see cref="ApiError"/>, so callers can tell
/// "server said no" apart from "couldn't reach the server".
/// </summary>
public sealed record ApiResult<T>
{
    private ApiResult(T? value, ApiError? error)
    {
        Value = value;
        Error = error;
    }

    public T? Value { get; }

    public ApiError? Error { get; }

    /// <summary>
    /// When IsOk is false, the compiler treats Error as non-null.
    /// </summary>
    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsOk => Error is null;

    public static ApiResult<T> Ok(T value) => new(value, null);

    /// <summary>
    /// A null error would make IsOk true with no value, so it throws instead.
    /// </summary>
    public static ApiResult<T> Fail(ApiError error) =>
        new(default, error ?? throw new ArgumentNullException(nameof(error)));
}
