/*
 * The plugins view only loads its layout.
 */
namespace MiveZo.Views;

public partial class PluginsPage : ContentView
{
    public PluginsPage()
    {
        InitializeComponent();
    }
}
