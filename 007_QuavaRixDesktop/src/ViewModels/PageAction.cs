using System.Windows.Input;

namespace QuavaRix.Desktop.ViewModels;

/// A button a page offers to its host.
public sealed record PageAction(string Label, string Icon, ICommand Command, string Style = "BtnPrimary");
