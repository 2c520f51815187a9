using MiveZo.BLL;
using MiveZo.DS;

namespace MiveZo.Controls.Reports;

public partial class TaxReportView : ContentView
{
    /// <summary>
    /// Parameterless constructor lets XAML pages instantiate this view directly.
    /// </summary>
    public TaxReportView()
    {
        // Must run first so named XAML elements exist before use.
        InitializeComponent();
    }

    private sealed partial class ReportState
    {
        public ReportState()
        {
        }
    }
}
