/*
 * Maps a boolean binding to Visible or Collapsed and back, with the "invert" parameter flipping
 * the mapping both ways.
 */
using System.Windows;
using System.Windows.Data;

namespace QuavaRix.Desktop.Support;

/// <summary>True -> Visible, False -> Collapsed; the parameter "invert" swaps the two.</summary>
public sealed class BoolToVisibility : IValueConverter
{
    public object Convert(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Only a boxed true counts, so null or a non-bool value collapses.
        bool visible = value is true;
        if (parameter is string flag && flag == "invert")
        {
            visible = !visible;
        }
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Hidden reads back as not visible, the same as Collapsed.
        bool isVisible = value is Visibility visibility && visibility == Visibility.Visible;
        bool invert = parameter is string flag && flag == "invert";
        // XOR applies the inversion, so Visible with "invert" gives true ^ true = false.
        return isVisible ^ invert;
    }
}
