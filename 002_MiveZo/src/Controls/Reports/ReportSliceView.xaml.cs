/*
 * Code-behind for a MAUI content view; its constructor builds the layout its markup declares.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Reports;

public partial class ReportSliceView : ContentView
{
    public ReportSliceView()
    {
        InitializeComponent();
    }
}
