using System.Windows;
using System.Windows.Controls;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A <see cref="PasswordBox"/>'s text as a bindable value (the box keeps its own out of bindings): what is
/// typed goes to the bound property, and clearing the property clears the box.
/// </summary>
public static class PasswordBinding
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached("Text", typeof(string),
        typeof(PasswordBinding), new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged));

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(PasswordBinding), new PropertyMetadata(false));

    public static string GetText(DependencyObject o) => (string)o.GetValue(TextProperty);
    public static void SetText(DependencyObject o, string value) => o.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        if (!(bool)box.GetValue(HookedProperty))
        {
            box.SetValue(HookedProperty, true);
            box.PasswordChanged += (_, _) =>
            {
                if (GetText(box) != box.Password) SetText(box, box.Password);
            };
        }
        var text = e.NewValue as string ?? string.Empty;
        if (box.Password != text) box.Password = text;
    }
}
