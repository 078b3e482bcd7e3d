namespace QuavaRix.Core.Numerics;

/// <summary>The units a product is sold in, in the catalogue's order (Dart <c>CatalogReference.unitTypes</c>).</summary>
public enum FormulationUnit
{
    ML,
    Liter,
    Gram,
    Kg,
    Bottle,
    Can,
    Box,
    Bag,
    Pkt,
    Nos,
    Bundle,
}

/// <summary>Turns a unit into the text the catalogue stores and shows.</summary>
public static class UnitOfMeasureCodec
{
    /// <summary>The unit's stored wording, e.g. <c>Nos</c>.</summary>
    public static string Display(FormulationUnit unit) => unit.ToString();
}
