using Microsoft.Maui.Controls;
using MiveZo.BLL;
using MiveZo.Data;

namespace MiveZo.Controls.Reports
{
    public partial class TaxReportView : ContentView
    {
        private sealed partial class ReportState
        {
            /// <summary>
            /// Constructor sets nothing, so any fields start at their default values.
            /// </summary>
            public ReportState()
            {
            }
        }
    }
}
