/*
 * A MAUI content view with no logic beyond loading its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Inventory;

public partial class StockTypeView : ContentView
{
    public StockTypeView()
    {
        InitializeComponent();
    }
}
