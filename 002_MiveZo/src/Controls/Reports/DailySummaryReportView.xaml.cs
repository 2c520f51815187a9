/*
 * Loads the report view's markup, then passes its desktop and mobile filter panels to
 * ReportFilterLayout.
 */
using MiveZo.Services;

namespace MiveZo.Controls.Reports;

public partial class DailySummaryReportView : ContentView
{
    public DailySummaryReportView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates the DesktopFilters and MobileFilters
        // elements.
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
