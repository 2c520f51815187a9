/*
 * Loads the view's markup, then passes both filter elements to a layout helper.
 */
namespace MiveZo.Controls.Reports;

public partial class AccountsSummaryReportView : ContentView
{
    public AccountsSummaryReportView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which sets the filter fields passed here.
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
