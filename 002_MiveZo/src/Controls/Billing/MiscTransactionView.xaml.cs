/*
 * A MAUI content view whose only code loads its XAML layout.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing
{
    public partial class MiscTransactionView : ContentView
    {
        public MiscTransactionView()
        {
            InitializeComponent();
        }
    }
}
