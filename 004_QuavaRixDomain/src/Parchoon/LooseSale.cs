namespace QuavaRix.Domain.Parchoon;

/// <summary>
/// What selling some kg loose would do to one batch.
/// </summary>
/// <param name="NewQuantityBags">The batch's quantity once the sale is saved.</param>
/// <param name="BagsToOpen">Whole bags broken open, for the screen to say so.</param>
/// <param name="LooseAvailableKg">Loose kg in hand before the sale.</param>
/// <param name="IsPossible">False when the kg are not on the shelf at all.</param>
public sealed record LooseSale(
    decimal NewQuantityBags, long BagsToOpen, decimal LooseAvailableKg, bool IsPossible);
