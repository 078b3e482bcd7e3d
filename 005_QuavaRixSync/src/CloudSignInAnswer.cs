using System.Collections.Generic;

namespace QuavaRix.Sync;

/// <summary>
/// What a cloud sign-in answered with.  A license over more than one
/// branch can come back with <see cref="Branches"/> to choose from and
/// no seat yet; see <see cref="NeedsBranch"/>.
/// </summary>
/// <param name="Token">The session token of the account that signed in.</param>
/// <param name="ShopName">The license's shop name.</param>
/// <param name="ActorKind">What kind of account signed in.</param>
/// <param name="ActorName">That account's username.</param>
/// <param name="AdminUsername">The admin account's login username.</param>
/// <param name="Branches">The license's branches.</param>
/// <param name="HasSeat">Whether this device came back seated.</param>
/// <param name="SeatsLimit">The license's seat count.</param>
/// <param name="SeatsUsed">How many of those seats are taken.</param>
public sealed record CloudSignInAnswer(
    string Token,
    string ShopName,
    string ActorKind,
    string ActorName,
    string AdminUsername,
    IReadOnlyList<CloudBranch> Branches,
    bool HasSeat,
    int SeatsLimit,
    int SeatsUsed)
{
    /// <summary>More than one branch and no seat yet: the caller asks
    /// the operator which branch this PC writes for.</summary>
    public bool NeedsBranch => !HasSeat && Branches.Count > 1;

    /// <summary>Leaves the token and the account names out.</summary>
    public override string ToString() =>
        $"CloudSignInAnswer {{ ShopName = {ShopName}, ActorKind = {ActorKind}, Branches = {Branches.Count}, HasSeat = {HasSeat} }}";
}

/// <summary>
/// A sign-in that signed in but has nowhere to put this PC: every seat
/// on the license is taken.
/// </summary>
public sealed record SeatsFull(
    string Message,
    IReadOnlyList<SeatedPc> Seats,
    int Limit,
    int Used,
    string BuyUrl,
    string UpgradeUrl);
