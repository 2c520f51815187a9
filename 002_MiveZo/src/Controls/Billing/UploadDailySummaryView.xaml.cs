/*
 * Code-behind for a MAUI content view whose layout comes from its XAML.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Billing;

public partial class UploadDailySummaryView : ContentView
{
    public UploadDailySummaryView()
    {
        // Builds the XAML-declared child elements.
        InitializeComponent();
    }
}
