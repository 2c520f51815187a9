using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Contacts;

public partial class CustomersView : ContentView
{
    /// <summary>
    /// Sets no BindingContext; the host page supplies the customers state.
    /// </summary>
    public CustomersView()
    {
        InitializeComponent();
    }
}
