using System.ComponentModel;
using System.Runtime.CompilerServices;
using MiveZo.BLL;
using MiveZo.DS.Entities;
using MiveZo.Services;
using MiveZo.Views;

namespace MiveZo.Controls.Billing;

public partial class PurchaseCheckoutView : ContentView, INotifyPropertyChanged
{
    private static DataTemplate CreateSupplierItemTemplate()
    {
        // The factory runs once per displayed row, so each supplier gets its own labels and tap
        // recognizer.
        return new DataTemplate(() =>
        {
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(SupplierListItem.Name));

            var balanceLabel = new Label();
            balanceLabel.SetBinding(Label.TextProperty, nameof(SupplierListItem.Balance));

            var tap = new TapGestureRecognizer();
            // Binding the parameter to "." passes the whole bound supplier item to the tap
            // command, not just a property of it.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var layout = new HorizontalStackLayout
            {
                Children = { nameLabel, balanceLabel }
            };
            layout.GestureRecognizers.Add(tap);
            return layout;
        });
    }
}
