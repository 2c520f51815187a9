using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Inventory;

public partial class ProductsView : ContentView
{
    /// <summary>
    /// Sets no BindingContext; the host page supplies the products state.
    /// </summary>
    public ProductsView()
    {
        InitializeComponent();
    }
}
