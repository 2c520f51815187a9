using System.Runtime.CompilerServices;
using MiveZo.Views;
using MiveZo.BLL;
using MiveZo.Layout;
using MiveZo.Messaging;
using MiveZo.Models;
using MiveZo.Models.Reports;
using MiveZo.Resources.Strings;
using MiveZo.Services;
using MiveZo.ViewModels;
namespace MiveZo.Controls.Reports
{
    public partial class TransactionReportView : ContentView
    {
        public TransactionReportView()
        {
            InitializeComponent();

            // Runs after InitializeComponent so DesktopFilters and MobileFilters exist; earlier
            // they would still be null when passed to ReportFilterLayout.Attach.
            ReportFilterLayout.Attach(this, DesktopFilters, MobileFilters);
        }
    }
}
