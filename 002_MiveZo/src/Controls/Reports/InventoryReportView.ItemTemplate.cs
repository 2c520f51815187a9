/*
 * Builds the row template for an inventory report list, one bordered card per bound item, from a
 * name, a detail line and two right-aligned amounts. The template's factory runs once per realised
 * item, so each card gets its own controls and bindings against that item's binding context. The
 * "Money" converter is looked up through the view's resources first and then the application's.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls.Reports
{
    public partial class InventoryReportView
    {
        private DataTemplate CreateInventoryItemTemplate()
        {
            // The template stores the method as a factory rather than one built view.
            return new DataTemplate(LoadInventoryItem);
        }

        private object LoadInventoryItem()
        {
            // Returns null if no "Money" resource exists; the bindings then take a null converter
            // and show raw values.
            var money = FindResource("Money") as IValueConverter;

            var frame = new Frame
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12),
                HasShadow = false
            };
            SetThemeResource(frame, Microsoft.Maui.Controls.Frame.BorderColorProperty, "Gray200", "Gray600");
            SetThemeResource(frame, VisualElement.BackgroundColorProperty, "Gray50", "Gray900");

            // The star column gives the text the leftover width; the auto column holds the
            // amounts.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var nameLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 14
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("ItemName"));
            grid.Children.Add(nameLabel);

            var detailLabel = new Label
            {
                FontSize = 12
            };
            Grid.SetRow(detailLabel, 1);
            SetThemeResource(detailLabel, Label.TextColorProperty, "TextSecondaryLight", "TextSecondaryDark");
            var detailBinding = new MultiBinding
            {
                StringFormat = "{0}  ·  Qty {1:0.##}"
            };
            detailBinding.Bindings.Add(new Binding("StockTypeName"));
            detailBinding.Bindings.Add(new Binding("Quantity"));
            detailLabel.SetBinding(Label.TextProperty, detailBinding);
            grid.Children.Add(detailLabel);

            var amountStack = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 2
            };
            Grid.SetColumn(amountStack, 1);
            // Spanning both rows, the amounts sit beside the name and the detail line.
            Grid.SetRowSpan(amountStack, 2);

            var sellingPriceLabel = new Label
            {
                FontSize = 13,
                HorizontalTextAlignment = TextAlignment.End
            };
            // "Sell" and "Value" are passed as the converter parameter, so one converter serves
            // both amounts.
            sellingPriceLabel.SetBinding(Label.TextProperty, new Binding("SellingPrice", converter: money, converterParameter: "Sell"));
            amountStack.Children.Add(sellingPriceLabel);

            var stockValueLabel = new Label
            {
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.End
            };
            stockValueLabel.SetBinding(Label.TextProperty, new Binding("StockValue", converter: money, converterParameter: "Value"));
            // Unlike the other colours, this one is fixed and does not change with the theme.
            stockValueLabel.TextColor = Color.FromArgb("#2563EB");
            amountStack.Children.Add(stockValueLabel);

            grid.Children.Add(amountStack);

            frame.Content = grid;
            return frame;
        }

        /// <summary>
        /// Local resources win over application resources with the same key; null means neither has
        /// it.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var localValue))
                return localValue;

            var app = Application.Current;
            if (app != null && app.Resources != null && app.Resources.TryGetValue(key, out var appValue))
                return appValue;

            return null;
        }
    }
}
