using System.Diagnostics.CodeAnalysis;

namespace QuavaRix.Domain.Sales;

/// <summary>
/// An issued invoice number: its text, its prefix, the sequence it used and the next sequence.
/// </summary>
public sealed record InvoiceNumber(string Number, string Prefix, long Sequence, long NextSequence);
