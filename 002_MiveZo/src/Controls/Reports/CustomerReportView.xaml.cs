/*
 * Customer report view that hands its desktop and mobile filter areas to ReportFilterLayout.
 */
using MiveZo.Services;

namespace MiveZo.Controls.Reports;

public partial class CustomerReportView : ContentView
{
    public CustomerReportView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates the named filter elements.
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
