/*
 * Links the product table to its view model: a double click opens the selected row, and the
 * current view model's focus requests move focus to the table or search box.
 */
using System.Windows.Controls;
using QuavaRix.Desktop.ViewModels.Catalog;

namespace QuavaRix.Desktop.Views.Catalog;

public partial class ProductsView : UserControl
{
    private ProductsViewModel? _vm;

    public ProductsView()
    {
        InitializeComponent();

        // Double click opens the product's details.
        Table.MouseDoubleClick += (_, _) =>
        {
            if (_vm is { SelectedRow: { } row }) _vm.OpenCommand.Execute(row);
        };
        DataContextChanged += (_, e) =>
        {
            // Unhooking the old view model stops a replaced one moving focus here.
            if (_vm is not null) _vm.FocusRequested -= OnFocusRequested;
            _vm = e.NewValue as ProductsViewModel;
            if (_vm is not null) _vm.FocusRequested += OnFocusRequested;
        };
    }

    private void OnFocusRequested(object? sender, ProductsFocus target)
    {
        if (target == ProductsFocus.Table && Table.Items.Count > 0) Table.Focus();
        else Search.Focus();
    }
}
