namespace QuavaRix.Core;

/// <summary>Time-ordered ids (UUID version 7 text), so ids minted later sort later.</summary>
public static class Ids
{
    public static string New() => New(DateTimeOffset.UtcNow);

    public static string New(DateTimeOffset at) => Guid.CreateVersion7(at).ToString("D");
}
