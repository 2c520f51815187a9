namespace MiveZo.Controls.Billing;

public partial class TransactionFunctionDetailsPanel : ContentView
{
	/// <summary>
	/// Builds the panel from its XAML; its fields bind to the inherited BindingContext.
	/// </summary>
	public TransactionFunctionDetailsPanel()
	{
		InitializeComponent();
	}
}
