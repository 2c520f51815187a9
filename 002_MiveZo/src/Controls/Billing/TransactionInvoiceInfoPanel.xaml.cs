/*
 * Code-behind for a content view whose layout comes from its XAML.
 */
namespace MiveZo.Controls.Billing;

public partial class TransactionInvoiceInfoPanel : ContentView
{
	public TransactionInvoiceInfoPanel()
	{
		// Creates the XAML-declared child elements; the constructor does nothing else.
		InitializeComponent();
	}
}
