namespace MiveZo.Controls.Billing;

public partial class TransactionFunctionDetailsPanel : ContentView
{
	/// <summary>
	/// Builds the panel from its XAML; the markup declares no child views, so the panel starts
	/// empty.
	/// </summary>
	public TransactionFunctionDetailsPanel()
	{
		InitializeComponent();
	}
}
