using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Inventory;

public partial class MiscTransactionTypeView : ContentView
{
    /// <summary>
    /// Sets no BindingContext; the Inventory page gives it the MiscTransactionTypeState.
    /// </summary>
    public MiscTransactionTypeView()
    {
        InitializeComponent();
    }
}
