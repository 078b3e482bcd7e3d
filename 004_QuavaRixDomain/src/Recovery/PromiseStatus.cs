namespace QuavaRix.Domain.Recovery;

/// <summary>
/// Where a promise to pay stands; stored as the codes in <see cref="PromiseStatuses"/>.
/// The desktop names the same states Open, Missed and Replaced; Paid is a kept promise.
/// </summary>
public enum PromiseStatus
{
    Pending,
    Open = Pending,
    Kept,
    Paid = Kept,
    Broken,
    Missed = Broken,
    Superseded,
    Replaced = Superseded,
}
