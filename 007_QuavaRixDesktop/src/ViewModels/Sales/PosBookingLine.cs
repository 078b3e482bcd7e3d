namespace QuavaRix.Desktop.ViewModels.Sales;

/// <summary>One line of a highlight block on the bill — a booking's name and a
/// short amount detail.</summary>
public sealed record PosBookingLine(string Name, string Detail);
