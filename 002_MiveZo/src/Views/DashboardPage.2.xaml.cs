using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;

namespace MiveZo.Views;

public partial class DashboardPage : ContentView
{
}
