using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A form field: label (with required marker and an aside slot for hints),
/// the control, and a help or error line.
/// </summary>
public sealed class Field : ContentControl
{
    /// <summary>
    /// The caption above the control; the template decides how a null label shows.
    /// </summary>
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(Field));

    /// <summary>
    /// Only marks the label; nothing here blocks an empty value.
    /// </summary>
    public static readonly DependencyProperty RequiredProperty =
        DependencyProperty.Register(nameof(Required), typeof(bool), typeof(Field));

    /// <summary>When non-empty it marks the field as having an error.</summary>
    public static readonly DependencyProperty ErrorProperty =
        DependencyProperty.Register(nameof(Error), typeof(string), typeof(Field), new PropertyMetadata(null,
            (d, e) => Ui.SetHasError(d, e.NewValue is string s && s.Length > 0)));

    /// <summary>
    /// Help text for the line under the control.
    /// </summary>
    public static readonly DependencyProperty HelpProperty =
        DependencyProperty.Register(nameof(Help), typeof(string), typeof(Field));

    /// <summary>Content shown beside the label (a shortcut hint).</summary>
    public static readonly DependencyProperty AsideProperty =
        DependencyProperty.Register(nameof(Aside), typeof(object), typeof(Field));

    public string? Label { get => (string?)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public bool Required { get => (bool)GetValue(RequiredProperty); set => SetValue(RequiredProperty, value); }
    /// <summary>
    /// Setting this also sets Ui's HasError on the field, true only for a string of one or more
    /// characters, so null and empty both clear it.
    /// </summary>
    public string? Error { get => (string?)GetValue(ErrorProperty); set => SetValue(ErrorProperty, value); }
    public string? Help { get => (string?)GetValue(HelpProperty); set => SetValue(HelpProperty, value); }
    public object? Aside { get => GetValue(AsideProperty); set => SetValue(AsideProperty, value); }
}
