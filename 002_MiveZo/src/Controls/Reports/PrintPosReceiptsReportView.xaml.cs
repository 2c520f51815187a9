/*
 * Builds the receipts report view from its XAML, then passes the view and its desktop and mobile
 * filter containers to ReportFilterLayout.Attach.
 */
using Microsoft.Maui.Controls;
using Label = Microsoft.Maui.Controls.Label;
using Button = Microsoft.Maui.Controls.Button;
using Entry = Microsoft.Maui.Controls.Entry;
using DatePicker = Microsoft.Maui.Controls.DatePicker;
using Grid = Microsoft.Maui.Controls.Grid;
using Frame = Microsoft.Maui.Controls.Frame;
using RadioButton = Microsoft.Maui.Controls.RadioButton;
using HorizontalStackLayout = Microsoft.Maui.Controls.HorizontalStackLayout;
using VerticalStackLayout = Microsoft.Maui.Controls.VerticalStackLayout;
using ContentView = Microsoft.Maui.Controls.ContentView;
using ReportFilterLayout = MiveZo.Controls.Reports.ReportFilterLayout;

namespace MiveZo.Controls.Reports;

public partial class PrintPosReceiptsReportView : ContentView
{
    public PrintPosReceiptsReportView()
    {
        // Must run first, because it assigns the XAML-named DesktopFilters and MobileFilters
        // fields; before it they are null, so Attach would receive null containers.
        InitializeComponent();
        ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
    }
}
