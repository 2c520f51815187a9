/*
 * Defines a MAUI content view whose constructor only loads its layout declared in XAML.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using MiveZo.BLL;
using MiveZo.DS;

namespace MiveZo.Controls.Contacts;

public partial class SuppliersView : ContentView
{
    public SuppliersView()
    {
        // Controls named in the XAML are unset until this generated call runs.
        InitializeComponent();
    }
}
