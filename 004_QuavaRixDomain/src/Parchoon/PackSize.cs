namespace QuavaRix.Domain.Parchoon;

/// <summary>
/// A batch's pack size as a number — "50kg" ⇒ 50 kg; a <c>null</c> value means
/// not kg-denominated, so loose selling is unavailable for the batch. Read by
/// <see cref="ParchoonMath.ParsePackSize"/>.
/// </summary>
/// <param name="KgPerBag">The kg a full bag holds, or <c>null</c>.</param>
public sealed record PackSize(decimal? KgPerBag)
{
    /// <summary>A pack size carrying no kg meaning — sell bags only.</summary>
    public static readonly PackSize NotSplittable = new((decimal?)null);

    /// <summary>Loose selling is offered only when kg per bag is known.</summary>
    public bool IsSplittable => KgPerBag is not null;
}
