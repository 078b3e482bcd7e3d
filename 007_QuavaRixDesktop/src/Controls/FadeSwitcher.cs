using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using QuavaRix.Desktop.Animation;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// Swaps the view with a cross-fade. With a <see cref="TemplatePrefix"/> the
/// content is a key resolved to the prefix's DataTemplate; without one it is
/// the content itself.
/// </summary>
public sealed class FadeSwitcher : Grid
{
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(nameof(Content), typeof(object), typeof(FadeSwitcher),
            new PropertyMetadata(null, (d, e) => ((FadeSwitcher)d).Swap(e.NewValue)));

    /// <summary>
    /// Fade length in milliseconds, 280 unless set; Motion.Fade may shorten it.
    /// </summary>
    public static readonly DependencyProperty DurationProperty =
        DependencyProperty.Register(nameof(Duration), typeof(double), typeof(FadeSwitcher), new PropertyMetadata(280.0));

    public static readonly DependencyProperty TemplatePrefixProperty =
        DependencyProperty.Register(nameof(TemplatePrefix), typeof(string), typeof(FadeSwitcher));

    /// <summary>A name to prefix with the content when resolving a DataTemplate.</summary>
    public string? TemplatePrefix
    {
        get => (string?)GetValue(TemplatePrefixProperty);
        set => SetValue(TemplatePrefixProperty, value);
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    /// <summary>Fade length in milliseconds - zero replaces instead of fading.</summary>
    public double Duration { get => (double)GetValue(DurationProperty); set => SetValue(DurationProperty, value); }

    void Swap(object? content)
    {
        var ms = Motion.Fade(Duration);
        // Everything currently shown fades down and is taken out of the visual
        // tree when done.
        foreach (var old in Children.OfType<ContentPresenter>().ToList())
        {
            // Before load, or with no fade, old views are removed at once so two never stack.
            if (!IsLoaded || ms <= 0)
            {
                Children.Remove(old);
                continue;
            }
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(ms));
            // Removal waits for the fade end, so the old view stays visible while the new one
            // fades in.
            fade.Completed += (_, _) => Children.Remove(old);
            // A fading view no longer takes clicks meant for the new one.
            old.IsHitTestVisible = false;
            old.BeginAnimation(OpacityProperty, fade);
        }

        // Null only clears; the old views still fade out.
        if (content is null) return;
        var presenter = new ContentPresenter();
        if (TemplatePrefix is { } prefix)
        {
            // The template gets this control's DataContext, not the key, as its content.
            presenter.SetBinding(ContentPresenter.ContentProperty, new System.Windows.Data.Binding("DataContext") { Source = this });
            // Resource key is prefix plus the content's text, e.g. prefix "Page." and content
            // "Sales" give "Page.Sales".
            presenter.SetResourceReference(ContentPresenter.ContentTemplateProperty, prefix + content);
        }
        else
        {
            presenter.Content = content;
        }
        Children.Add(presenter);
        if (IsLoaded && ms > 0)
        {
            presenter.Opacity = 0;
            presenter.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(ms)));
        }
    }
}
