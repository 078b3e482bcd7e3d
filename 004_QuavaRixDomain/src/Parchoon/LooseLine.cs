namespace QuavaRix.Domain.Parchoon
{
    /// <summary>
    /// One line of a sale, and the quantity side of a parchoon product (plan 15).
    ///
    /// <para><c>quantity</c> is in bags (what stock decrements). <c>loose_kg_per_bag</c>
    /// is set only when the line is a loose sale; then Kg is the display unit and
    /// quantity × kg-per-bag is the kg sold. An empty value is null, never zero.</para>
    /// </summary>
    public static class LooseLine
    {
        /// <summary>The unit every loose line is sold in.</summary>
        public const string LooseUnit = "Kg";

        /// <summary>Whether the line is a loose sale at all.</summary>
        /// <param name="looseKgPerBag">The line's loose kg per bag, or <c>null</c> when the line is not loose.</param>
        public static bool IsLoose(decimal? looseKgPerBag) => looseKgPerBag is > 0;

        /// <summary>The loose kg sold — quantity × kg per bag; zero off a loose line.</summary>
        public static decimal LooseKg(decimal quantityInBags, decimal? looseKgPerBag) =>
            IsLoose(looseKgPerBag) ? quantityInBags * looseKgPerBag!.Value : 0m;

        /// <summary>What a screen, a bill and a print say the quantity is — kg on a
        /// loose line, the sale quantity otherwise.</summary>
        public static decimal DisplayQuantity(decimal quantity, decimal? looseKgPerBag) =>
            IsLoose(looseKgPerBag) ? quantity * looseKgPerBag!.Value : quantity;

        /// <summary>The line total. A loose line is (sale − discount) × kg; the legacy
        /// shape (sale − discount) × bags otherwise.</summary>
        public static decimal Total(decimal quantity, decimal salePrice, decimal discount, decimal? looseKgPerBag) =>
            IsLoose(looseKgPerBag) ? (salePrice * LooseKg(quantity, looseKgPerBag)) - (discount * LooseKg(quantity, looseKgPerBag))
                : (salePrice * quantity) - (discount * quantity);

        /// <summary>The line profit — per-kg arithmetic on a loose line, per-unit otherwise.</summary>
        public static decimal Profit(decimal quantity, decimal salePrice, decimal discount, decimal purchasePrice, decimal? looseKgPerBag) =>
            IsLoose(looseKgPerBag)
                ? ((salePrice - discount) * DisplayQuantity(quantity, looseKgPerBag)) - (purchasePrice * quantity)
                : (salePrice - discount - purchasePrice) * quantity;
    }
}
