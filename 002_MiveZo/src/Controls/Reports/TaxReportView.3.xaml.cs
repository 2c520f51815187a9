using MiveZo.BLL.Abstractions;
using MiveZo.BLL.Models;
using MiveZo.DS.DTO.Reports;

namespace MiveZo.Controls.Reports;

public partial class TaxReportView : ContentView
{
    private sealed partial class ReportContext
    {
        /// <summary>
        /// Empty parameterless constructor, so every field starts at its default value.
        /// </summary>
        public ReportContext()
        {
        }
    }
}
