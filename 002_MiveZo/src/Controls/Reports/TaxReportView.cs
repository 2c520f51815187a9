using Microsoft.Maui.Controls;

namespace MiveZo.Controls.Reports
{
    /// <summary>
    /// Tax report view.
    /// </summary>
    public partial class TaxReportView : ContentView
    {
        private sealed partial class ReportData
        {
            public ReportData()
            {
            }
        }
    }
}
