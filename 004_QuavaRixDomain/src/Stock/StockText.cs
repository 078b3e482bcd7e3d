/*
 * Formats stock quantities as text, splitting bag units into whole bags plus loose Kg when a
 * kilos-per-bag figure is known. KgPerBag gates this: only bag or bora units qualify, and a bag
 * weight of at least 5 wins over the weight parsed from the pack size. Stock labels one quantity,
 * while StockTotal sums many batches into one label.
 */
using System;
using System.Collections.Generic;
using QuavaRix.Core;
using QuavaRix.Domain.Parchoon;

namespace QuavaRix.Domain.Stock;

/// <summary>
/// Quantity text for stock, with bags split into whole bags and loose Kg: "12 bora + 5 Kg".
/// </summary>
public static class StockText
{
    public static string Qty(decimal quantity) => Qty(Dec.ToReal(quantity));

    internal static string Qty(double q)
    {
        // Whole values print with no decimals. Other values use two decimals with trailing zeros
        // and the point trimmed, so 2.50 prints as 2.5.
        if (q == Math.Round(q, MidpointRounding.AwayFromZero)) return DartText.ToStringAsFixed(q, 0);
        string fixedText = DartText.ToStringAsFixed(q, 2);
        return fixedText.Contains('.') ? fixedText.TrimEnd('0').TrimEnd('.') : fixedText;
    }

    public static string Stock(
        decimal quantity,
        string unitType,
        string? packSize = null,
        decimal? bagWeightKg = null) =>
        KgPerBag(packSize, bagWeightKg.HasValue ? Dec.ToReal(bagWeightKg.Value) : null, unitType) is double kgPer
            ? ParchoonMath.Label(Dec.ToReal(quantity), kgPer, unitType)
            : Qty(quantity) + " " + unitType;

    public readonly record struct BatchQuantity(decimal Quantity, string? PackSize);

    /// <summary>
    /// One total over all the product's batches.
    /// </summary>
    public static string? StockTotal(
        IEnumerable<BatchQuantity> batches,
        string unitType,
        decimal? bagWeightKg = null)
    {
        double? bagWeight = bagWeightKg.HasValue ? Dec.ToReal(bagWeightKg.Value) : null;
        double sackUnits = 0;
        double looseKg = 0;
        double? kgPer = null;
        bool mixedBagWeights = false;

        foreach (BatchQuantity batch in batches)
        {
            double qty = Dec.ToReal(batch.Quantity);
            double? perBatch = KgPerBag(batch.PackSize, bagWeight, unitType);
            // Whole-number batches count directly as sacks without needing a bag weight.
            if (Math.Abs(qty - Math.Truncate(qty)) < 0.000001)
            {
                sackUnits += qty;
                continue;
            }

            // A fractional batch with no known kilos per bag makes the whole total unformattable,
            // so null is returned.
            if (perBatch is not double kg) return null;
            (long whole, double loose) = ParchoonMath.Split(qty, kg);
            sackUnits += whole;
            looseKg += loose;
            if (kgPer is null) kgPer = kg;
            else if (kgPer != kg) mixedBagWeights = true;
        }

        // Loose kilos roll up into full sacks only when every split batch shared one bag weight.
        // For example, 60 loose at 50 per bag adds 1 sack and leaves 10.
        if (!mixedBagWeights && kgPer is double keep && keep > 0)
        {
            double moreSacks = Math.Floor(looseKg / keep);
            if (moreSacks > 0)
            {
                sackUnits += moreSacks;
                looseKg -= moreSacks * keep;
            }
        }

        // The plural is formed by appending s unless the sack count is exactly 1. Loose weight
        // below 0.001 is dropped from the text.
        string noun = sackUnits == 1 ? unitType : unitType + "s";
        return looseKg < 0.001 ? $"{Qty(sackUnits)} {noun}" : $"{Qty(sackUnits)} {noun} + {Qty(looseKg)} Kg";
    }

    public static decimal? KgPerBag(string? packSize, decimal? bagWeightKg, string? unitType) =>
        KgPerBag(packSize, bagWeightKg.HasValue ? Dec.ToReal(bagWeightKg.Value) : null, unitType) is double kg
            ? Dec.FromReal(kg)
            : null;

    internal static double? KgPerBag(string? packSize, double? bagWeightKg, string? unitType)
    {
        if (!IsSplittableUnit(unitType)) return null;
        // Bag weights under 5 are ignored in favour of the pack size.
        if (bagWeightKg is double bag && bag >= 5) return bag;
        return ParchoonMath.ParseKgPerBag(packSize);
    }

    public static bool IsSplittableUnit(string? unitType)
    {
        // A null unit type is not splittable.
        string? u = unitType?.Trim().ToLowerInvariant();
        return u is "bag" or "bags" or "bora" or "boras";
    }
}
