using QuavaRix.Core;
using QuavaRix.Data;

namespace QuavaRix.Domain.Recovery;

/// <summary>The promise codes stored in <c>payment_promises.status</c>.</summary>
public static class PromiseStatuses
{
    public const string Pending = "pending";
    public const string Kept = "kept";
    public const string Broken = "broken";
    public const string Superseded = "superseded";

    /// <summary>The code stored for <paramref name="status"/>.</summary>
    public static string Code(PromiseStatus status) => status switch
    {
        PromiseStatus.Pending => Pending,
        PromiseStatus.Kept => Kept,
        PromiseStatus.Broken => Broken,
        PromiseStatus.Superseded => Superseded,
        _ => throw new ArgumentOutOfRangeException(nameof(status), status, null),
    };

    /// <summary>The status a stored code names; anything unrecognised reads as pending.</summary>
    public static PromiseStatus Parse(string? code) => code switch
    {
        Kept => PromiseStatus.Kept,
        Broken => PromiseStatus.Broken,
        Superseded => PromiseStatus.Superseded,
        _ => PromiseStatus.Pending,
    };
}
