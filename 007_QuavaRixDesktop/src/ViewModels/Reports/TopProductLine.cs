namespace QuavaRix.Desktop.ViewModels.Reports;

/// <summary>
/// HU35-003 / SCRUM-316: solo presentación para los productos más vendidos de Reporte General.
/// </summary>
public sealed record TopProductLine(
    int Rank,
    string Name,
    string Amount,
    string Units,
    double Progress,
    string Tone);
