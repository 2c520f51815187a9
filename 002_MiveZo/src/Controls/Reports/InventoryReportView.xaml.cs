/*
 * Builds the inventory report view and passes both filter panels to ReportFilterLayout.
 */
using MiveZo.Controls;

namespace MiveZo.Controls.Reports;

public partial class InventoryReportView : ContentView
{
    public InventoryReportView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which creates DesktopFilters and MobileFilters.
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
