using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// A surface card: a header (title, a grayish subtitle, and an optional trailing "View all" link) above the card's
/// own content. Used to wrap the dashboard list cards, where each card carries a simple title and the full content
/// below it. <see cref="Padded"/> runs the content edge-to-edge for a list that should fill the card.
///
/// The header is optional. <see cref="HeaderContent"/> puts extra content on the right end of the header strip.
/// </summary>
public sealed class CardPanel : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CardPanel));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(CardPanel));

    /// <summary>
    /// The link text defaults to "View all"; whether the link shows depends on the template and
    /// LinkCommand.
    /// </summary>
    public static readonly DependencyProperty LinkLabelProperty =
        DependencyProperty.Register(nameof(LinkLabel), typeof(string), typeof(CardPanel), new PropertyMetadata("View all"));

    public static readonly DependencyProperty LinkCommandProperty =
        DependencyProperty.Register(nameof(LinkCommand), typeof(ICommand), typeof(CardPanel));

    public static readonly DependencyProperty PaddedProperty =
        DependencyProperty.Register(nameof(Padded), typeof(bool), typeof(CardPanel), new PropertyMetadata(true));

    /// <summary>
    /// Typed object so any content, not just text, can sit at the header's right end.
    /// </summary>
    public static readonly DependencyProperty HeaderContentProperty =
        DependencyProperty.Register(nameof(HeaderContent), typeof(object), typeof(CardPanel));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string LinkLabel
    {
        get => (string)GetValue(LinkLabelProperty);
        set => SetValue(LinkLabelProperty, value);
    }

    public ICommand? LinkCommand
    {
        get => (ICommand?)GetValue(LinkCommandProperty);
        set => SetValue(LinkCommandProperty, value);
    }

    public bool Padded
    {
        get => (bool)GetValue(PaddedProperty);
        set => SetValue(PaddedProperty, value);
    }

    /// <summary>Anything the top strip carries on its right end instead of a page's search and ┬╗View┬Ф-style actions.</summary>
    public object HeaderContent
    {
        get => GetValue(HeaderContentProperty);
        set => SetValue(HeaderContentProperty, value);
    }
}
