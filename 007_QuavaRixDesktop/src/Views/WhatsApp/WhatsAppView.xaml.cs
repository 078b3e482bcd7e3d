/*
 * Code-behind for the WhatsApp screen that only loads its markup.
 */
using System.Windows.Controls;

namespace QuavaRix.Desktop.Views.WhatsApp;

public partial class WhatsAppView : UserControl
{
    public WhatsAppView()
    {
        InitializeComponent();
    }
}
