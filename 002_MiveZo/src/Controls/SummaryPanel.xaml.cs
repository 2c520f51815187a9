/*
 * Only loads its layout in the constructor and adds no behavior.
 */
using Microsoft.Maui.Controls;

namespace MiveZo.Controls;

public partial class SummaryPanel : ContentView
{
    public SummaryPanel() => InitializeComponent();
}
