using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using WinRT;
#endif
namespace MiveZo.Controls.Reports {
    /// <summary>
    /// TaxReportView
    /// </summary>
    public partial class TaxReportView : global::Microsoft.Maui.Controls.ContentView {
        public TaxReportView() {
            this.InitializeComponent();
            global::MiveZo.Controls.Reports.ReportFilterLayout.Attach(this, this.DesktopFilters, this.MobileFilters);
        }

        private sealed partial class ReportState
        {
            /// <summary>
            /// Constructor sets nothing, so any fields start at their default values.
            /// </summary>
            public ReportState()
            {
            }
        }

        private sealed partial class ReportContext
        {
            /// <summary>
            /// Empty parameterless constructor, so every field starts at its default value.
            /// </summary>
            public ReportContext()
            {
            }
        }

        private sealed partial class ReportData
        {
            public ReportData()
            {
            }
        }
    }
}
