/*
 * Builds the statistics report view, then gives its desktop and mobile filter areas to
 * ReportFilterLayout.
 */
using Microsoft.Maui.Layouts;
using MiveZo.Controls.Reports;

namespace MiveZo.Controls.Reports;

public partial class StatisticsReportView : ContentView
{
    public StatisticsReportView()
    {
        InitializeComponent();

        // Runs after InitializeComponent, which creates the named filter elements passed here.
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
