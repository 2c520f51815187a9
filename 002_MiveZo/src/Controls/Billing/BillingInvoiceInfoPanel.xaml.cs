/*
 * Code-behind for a content view whose XAML is compiled at build time and loaded by its
 * constructor.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BillingInvoiceInfoPanel : ContentView
{
    public BillingInvoiceInfoPanel()
    {
        InitializeComponent();
    }
}
