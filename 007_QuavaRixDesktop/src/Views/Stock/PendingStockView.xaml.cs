using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QuavaRix.Desktop.Controls;

namespace QuavaRix.Desktop.Views.Stock;

/// <summary>
/// Item cards + group preview. The arrow keys move between the card buttons
/// from the moment the screen opens.
/// </summary>
public partial class PendingStockView : UserControl
{
    public PendingStockView()
    {
        InitializeComponent();

        // ContextIdle waits until the cards have been generated, otherwise there would be no
        // button to find.
        Loaded += (_, _) => Dispatcher.InvokeAsync(() =>
        {
            // The first card button starts focused so the arrow keys have a
            // starting point; with no cards nothing is focused.
            if (ArrowKeys.Buttons(Cards).FirstOrDefault() is { } first)
                first.Focus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
}
