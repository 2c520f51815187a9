/*
 * Code-behind for a content view whose constructor only calls InitializeComponent to load its XAML
 * layout.
 */
using System.Runtime.CompilerServices;
using MiveZo.Controls.Common;

namespace MiveZo.Controls.Reports;

public partial class ReportStatusBanner : ContentView
{
    public ReportStatusBanner() => InitializeComponent();
}
