namespace QuavaRix.Sync;

/// <summary>Everything the move screen needs before it will let a button be used.</summary>
public sealed record MoveCheck(
    string ShopName,
    IReadOnlyList<string> UsersWithoutPassword,
    long Bills,
    long Products,
    long Customers,
    bool AlreadyOnCloud,
    string? Blocked);
