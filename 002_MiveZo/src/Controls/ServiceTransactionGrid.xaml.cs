using Microsoft.Maui.Controls;
using MiveZo.Controls.StateTriggers;
using MiveZo.DS.Entities;

namespace MiveZo.Controls;

public partial class ServiceTransactionGrid : ContentView
{
    public ServiceTransactionGrid()
    {
        InitializeComponent();
        TableList.ItemTemplate = CreateLineTemplate();
    }
}
