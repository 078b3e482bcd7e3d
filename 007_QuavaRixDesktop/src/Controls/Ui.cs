using System.Windows;

namespace QuavaRix.Desktop.Controls;

/// <summary>Attached states the styles read: an item that is the selected one, a field that holds an error.</summary>
public static class Ui
{
    public static readonly DependencyProperty SelectedProperty =
        DependencyProperty.RegisterAttached("Selected", typeof(bool), typeof(Ui), new PropertyMetadata(false));

    public static readonly DependencyProperty HasErrorProperty =
        DependencyProperty.RegisterAttached("HasError", typeof(bool), typeof(Ui), new PropertyMetadata(false));

    public static bool GetSelected(DependencyObject o) => (bool)o.GetValue(SelectedProperty);
    public static void SetSelected(DependencyObject o, bool value) => o.SetValue(SelectedProperty, value);

    public static bool GetHasError(DependencyObject o) => (bool)o.GetValue(HasErrorProperty);
    public static void SetHasError(DependencyObject o, bool value) => o.SetValue(HasErrorProperty, value);
}
