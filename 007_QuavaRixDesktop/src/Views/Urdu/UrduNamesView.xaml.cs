/*
 * Code-behind for the Urdu names screen that adds nothing beyond loading its markup.
 */
using System.Windows;
using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels.Urdu;

namespace QuavaRix.Desktop.Views.Urdu;

public partial class UrduNamesView : UserControl
{
    public UrduNamesView()
    {
        InitializeComponent();
    }
}
