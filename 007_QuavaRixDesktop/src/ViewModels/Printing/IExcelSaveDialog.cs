namespace QuavaRix.Desktop.ViewModels.Printing;

/// <summary>Where an Excel report is saved: the file the cashier picks, or null when the dialog is cancelled.</summary>
public interface IExcelSaveDialog
{
    string? Ask(string title, string suggestedFileName);
}
