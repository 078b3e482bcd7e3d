using System;

namespace QuavaRix.Domain.Catalog
{
    /// <summary>
    /// Canonical editable view of a product, shared by every product entry surface.
    /// </summary>
    /// <param name="Name">Required trade name.</param>
    /// <param name="CategoryId">null = uncategorised.</param>
    /// <param name="RegistrationNo">Product registration number.</param>
    /// <param name="TechnicalName">Technical / active-ingredient name.</param>
    /// <param name="UnitType">Unit of sale; defaults to "Nos".</param>
    /// <param name="BagWeightKg">Kg per bag.</param>
    /// <param name="MinQuantity">Low-stock threshold.</param>
    public sealed record ProductDraft
    {
        /// <summary>
        /// Required, so an object initializer that omits it fails to compile; no other member is
        /// required.
        /// </summary>
        public required string Name { get; init; }
        public bool ConfirmSwitchOff { get; init; }
        public string? Company { get; init; }
        public long? CategoryId { get; init; }
        public string? ProductType { get; init; }
        public string? RegistrationNo { get; init; }
        public string? TechnicalName { get; init; }
        public string? FormulationType { get; init; }
        public string? Barcode { get; init; }
        /// <summary>
        /// Initializers apply only when the member is not set, so an explicit null still overrides
        /// this default.
        /// </summary>
        public string UnitType { get; init; } = "Nos";
        public decimal SalePrice { get; init; }
        public decimal PurchasePrice { get; init; }
        public decimal CreditPrice { get; init; }
        public decimal WholesalePrice { get; init; }
        public decimal ParchoonPrice { get; init; }
        /// <summary>
        /// Zero when the product is not sold by the bag.
        /// </summary>
        public decimal BagWeightKg { get; init; }
        /// <summary>
        /// Zero means no opening batch; the batch number and expiry go with a positive quantity.
        /// </summary>
        public decimal OpeningQuantity { get; init; }
        public string? OpeningBatchNumber { get; init; }
        public DateOnly? OpeningExpiry { get; init; }
        /// <summary>
        /// Defaults to 10 when not set, so zero must be given explicitly to disable the threshold.
        /// </summary>
        public decimal MinQuantity { get; init; } = 10;
        public string? Description { get; init; }
        public bool IsActive { get; init; } = true;
    }
}
