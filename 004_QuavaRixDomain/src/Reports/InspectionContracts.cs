/*
 * Immutable positional records with value equality, describing an item inspection: search rows,
 * labelled stats, batch and movement lists. Quantity and Balance are held as strings, not numbers.
 */
using System.Collections.Generic;

namespace QuavaRix.Domain.Reports;

public sealed record InspectionMovementRow(long MovementId, string Title, string Icon, bool IsIn, string Line, string Notes, string Quantity, string Balance);

public sealed record InspectionStat(string Label, string Value, string Tone);

/// <summary>
/// Each list has its own separate string field, BatchesEmpty or MovementsEmpty.
/// </summary>
public sealed record ItemInspectionView(string ChipTitle, string ChipSubtitle, IReadOnlyList<InspectionStat> Stats, string BatchesEmpty, IReadOnlyList<InspectionBatchRow> Batches, string MovementsEmpty, IReadOnlyList<InspectionMovementRow> Movements);

public sealed record InspectionSearchRow(long ProductId, string Initial, string Name, string Subtitle);
