/*
 * A reusable MAUI view whose content is defined in its paired XAML markup and built when an
 * instance is constructed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Runtime.CompilerServices;
#pragma warning disable CS0105
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
#pragma warning restore CS0105
namespace MiveZo.Controls.Reports;
public partial class ReportHeaderPanel : ContentView
{
    public ReportHeaderPanel()
    {
        // Loads the XAML-declared content into this view; without this call the panel would show
        // nothing.
        InitializeComponent();
    }
}
