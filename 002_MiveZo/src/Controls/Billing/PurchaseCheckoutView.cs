#pragma warning disable
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Threading.Tasks;
using global::Microsoft.Maui;
using global::Microsoft.Maui.Controls;
using global::Microsoft.Maui.Controls.Xaml;
using global::Microsoft.Maui.Graphics;
using global::Microsoft.Maui.Devices;
using global::System.ComponentModel;
using global::MiveZo.Resources.Fonts;
using global::MiveZo.DS.Entities;
namespace MiveZo.Controls.Billing;

public partial class PurchaseCheckoutView : global::Microsoft.Maui.Controls.ContentView
{
    /// <summary>
    /// Builds the row template for one purchase line. The factory runs once per realized row, so
    /// each row gets its own Grid and controls; sharing instances across rows would not work.
    /// </summary>
    private static DataTemplate CreateLineItemTemplate()
    {
        return new DataTemplate(() =>
        {
            // Five equal star columns keep name, quantity, unit price, total and tax aligned
            // across rows, since every row gets the same definitions.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };

            var itemNameEntry = new Entry();
            // Bindings use no Source, so they resolve against the row's BindingContext, the
            // PurchaseLineItem.
            itemNameEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.ItemName), BindingMode.TwoWay));
            Grid.SetColumn(itemNameEntry, 0);
            grid.Children.Add(itemNameEntry);

            var qtyEntry = new Entry();
            // TwoWay writes edited text back to the item; text that cannot convert to the property
            // type is not written back.
            qtyEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.Qty), BindingMode.TwoWay));
            Grid.SetColumn(qtyEntry, 1);
            grid.Children.Add(qtyEntry);

            var unitPriceEntry = new Entry();
            unitPriceEntry.SetBinding(Entry.TextProperty, new Binding(nameof(PurchaseLineItem.UnitPrice), BindingMode.TwoWay));
            Grid.SetColumn(unitPriceEntry, 2);
            grid.Children.Add(unitPriceEntry);

            var totalPriceLabel = new Label();
            // Default mode for Label.Text is OneWay, so these columns display only and refresh
            // when the item raises change notification.
            totalPriceLabel.SetBinding(Label.TextProperty, new Binding(nameof(PurchaseLineItem.TotalPrice)));
            Grid.SetColumn(totalPriceLabel, 3);
            grid.Children.Add(totalPriceLabel);

            var taxAmountLabel = new Label();
            taxAmountLabel.SetBinding(Label.TextProperty, new Binding(nameof(PurchaseLineItem.TaxAmount)));
            Grid.SetColumn(taxAmountLabel, 4);
            grid.Children.Add(taxAmountLabel);

            return grid;
        });
    }
}
