using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Inventory;

public partial class ServiceMasterView : ContentView
{
    /// <summary>
    /// The Inventory page sets the BindingContext to the ServiceMasterState.
    /// </summary>
    public ServiceMasterView()
    {
        InitializeComponent();
    }
}
