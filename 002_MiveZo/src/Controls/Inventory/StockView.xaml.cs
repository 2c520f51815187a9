/*
 * Code-behind for a MAUI view whose constructor builds its XAML-declared layout.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Inventory;

public partial class StockView : ContentView
{
    public StockView()
    {
        // Named XAML elements are unset until this call runs.
        InitializeComponent();
    }
}
