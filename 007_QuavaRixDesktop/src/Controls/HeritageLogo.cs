/*
 * Two Border controls that build their content in code: an image mark beside a column of
 * TrackedText lines. The gap and every font size are derived from Size. Build runs from the
 * constructor and again whenever a registered property changes, and each run replaces the whole
 * Child tree and loads a fresh bitmap. Frozen is the shared helper that makes a brush immutable,
 * and both controls use it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuavaRix.Desktop.Controls;

/// <summary>
/// The product lockup: the leaf mark and the wordmark, vertically centred on
/// the mark.
/// </summary>
public sealed class HeritageLogo : Border
{
    /// <summary>
    /// Defaults to 100, and every change rebuilds the lockup.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(HeritageLogo),
            new PropertyMetadata(100d, (d, _) => ((HeritageLogo)d).Build()));

    public static readonly DependencyProperty ShowTaglineProperty =
        DependencyProperty.Register(nameof(ShowTagline), typeof(bool), typeof(HeritageLogo),
            new PropertyMetadata(true, (d, _) => ((HeritageLogo)d).Build()));

    /// <summary>
    /// Property callbacks don't fire for default values, so this first Build is what creates the
    /// initial content.
    /// </summary>
    public HeritageLogo()
    {
        Build();
    }

    /// <summary>The leaf mark's edge; the wordmark is set in proportion to it.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public bool ShowTagline
    {
        get => (bool)GetValue(ShowTaglineProperty);
        set => SetValue(ShowTaglineProperty, value);
    }

    /// <summary>
    /// A frozen brush cannot change, so one instance can be shared by every logo and across
    /// threads. HeritageCompanyLogo reuses this helper.
    /// </summary>
    internal static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An alpha of 0x8A is 138 of 255, about 54% opacity.
    /// </summary>
    static readonly Brush White54 = Frozen(Color.FromArgb(0x8A, 0xFF, 0xFF, 0xFF));

    void Build()
    {
        // The lockup scales with the mark. For example, Size 100 gives an 18 gap, a 38 title, a 20
        // second line and a 17 tagline.
        var mark = Size;
        var lockup = new StackPanel { Orientation = Orientation.Horizontal };
        var leaf = new Image
        {
            Source = AppImages.Load("logo_white.png"),
            Width = mark,
            Height = mark,
            Stretch = Stretch.Uniform
        };
        // High-quality scaling is used because the bitmap is drawn at whatever edge Size sets.
        RenderOptions.SetBitmapScalingMode(leaf, BitmapScalingMode.HighQuality);
        lockup.Children.Add(leaf);

        var text = new StackPanel
        {
            Margin = new Thickness(mark * 0.18, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TrackedText
        {
            Text = "QuavaRix",
            FontFamily = AppFonts.Poppins,
            FontSize = mark * 0.38,
            FontWeight = AppFonts.HeritageExtraBold,
            Foreground = Brushes.White,
            LetterSpacing = -0.5,
            LineHeight = 1.1
        });
        text.Children.Add(new TrackedText
        {
            Text = "by Fenrelia",
            FontFamily = AppFonts.Poppins,
            FontSize = mark * 0.20,
            FontWeight = FontWeights.Medium,
            Foreground = White54,
            LetterSpacing = 0.6,
            LineHeight = 1.2
        });
        // The tagline is optional, and turning it on or off rebuilds the whole lockup rather than
        // adding or removing a single line.
        if (ShowTagline)
            text.Children.Add(new TrackedText
            {
                Text = "Complete Agriculture ERP Solution",
                FontFamily = AppFonts.Poppins,
                FontSize = mark * 0.17,
                FontWeight = FontWeights.Normal,
                Foreground = White54,
                LetterSpacing = 0.3,
                LineHeight = 1.43
            });

        lockup.Children.Add(text);
        Child = lockup;
        // Gives the whole lockup a single automation name.
        AutomationProperties.SetName(this, "QuavaRix by Fenrelia");
    }
}

/// <summary>
/// The small company lockup: the company mark and the two-line wordmark.
/// </summary>
public sealed class HeritageCompanyLogo : Border
{
    /// <summary>
    /// Defaults to 22, and every change rebuilds the lockup.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(HeritageCompanyLogo),
            new PropertyMetadata(22d, (d, _) => ((HeritageCompanyLogo)d).Build()));

    public HeritageCompanyLogo()
    {
        Build();
    }

    /// <summary>The mark's edge; the wordmark is set in proportion to it.</summary>
    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    /// <summary>
    /// An alpha of 0xB3 is 179 of 255, about 70% opacity.
    /// </summary>
    static readonly Brush White70 = HeritageLogo.Frozen(Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));

    void Build()
    {
        // For example, Size 22 gives a 4.4 gap, an 8.36 first line and a 5.28 second line.
        var mark = Size;
        var lockup = new StackPanel { Orientation = Orientation.Horizontal };
        var logo = new Image
        {
            Source = AppImages.Load("company_logo.png"),
            Width = mark,
            Height = mark,
            Stretch = Stretch.Uniform
        };
        RenderOptions.SetBitmapScalingMode(logo, BitmapScalingMode.HighQuality);
        lockup.Children.Add(logo);

        var text = new StackPanel
        {
            Margin = new Thickness(mark * 0.2, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TrackedText
        {
            Text = "Fenrelia",
            FontFamily = AppFonts.Poppins,
            FontSize = mark * 0.38,
            FontWeight = AppFonts.HeritageExtraBold,
            Foreground = Brushes.White,
            LetterSpacing = -0.3,
            LineHeight = 1.1
        });
        text.Children.Add(new TrackedText
        {
            Text = "Technologies",
            FontFamily = AppFonts.Poppins,
            FontSize = mark * 0.24,
            FontWeight = FontWeights.Medium,
            Foreground = White70,
            LetterSpacing = 0.5,
            LineHeight = 1.1
        });

        lockup.Children.Add(text);
        Child = lockup;
        AutomationProperties.SetName(this, "Fenrelia Technologies");
    }
}
