/*
 * Builds the transaction report view and passes its desktop and mobile filter panels to
 * ReportFilterLayout.
 */
using System.Runtime.CompilerServices;
using MiveZo.Views;
using MiveZo.BLL;
using MiveZo.Services;
namespace MiveZo.Controls.Reports
{
    public partial class TransactionReportView : ContentView
    {
        public TransactionReportView()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which assigns the named DesktopFilters and
            // MobileFilters elements.
            ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
        }
    }
}
