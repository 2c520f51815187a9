#pragma warning disable CS0105
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
#pragma warning restore CS0105
#pragma warning disable 1591

namespace MiveZo.Controls.Reports {
    public partial class InventoryReportView : global::Microsoft.Maui.Controls.ContentView {
        /// <summary>
        /// Each item gets a fresh frame and grid from this factory, so no view is shared between
        /// rows.
        /// </summary>
        private DataTemplate CreateReorderItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var frame = new Frame
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12),
                    HasShadow = false
                };
                // ThemeColor gives null when the app or the key is missing, so these borders and
                // backgrounds depend on the colour resources being loaded.
                frame.SetAppThemeColor(Microsoft.Maui.Controls.Frame.BorderColorProperty, ThemeColor("Gray200"), ThemeColor("Gray600"));
                frame.SetAppThemeColor(VisualElement.BackgroundColorProperty, ThemeColor("Gray50"), ThemeColor("Gray900"));

                // The star column takes the remaining width and the auto column sizes to the
                // price; the name uses row 0 and the stock uses row 1.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)),
                    RowDefinitions = new RowDefinitionCollection(
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)),
                    ColumnSpacing = 12
                };

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14
                };
                nameLabel.SetBinding(Label.TextProperty, "ItemName");
                grid.Children.Add(nameLabel);

                var stockLabel = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#B45309")
                };
                Grid.SetRow(stockLabel, 1);
                // "0.##" rounds to at most two decimals and drops trailing zeros: Quantity 3.5 and
                // ReorderLevel 10 show "Qty 3.5  ·  Reorder 10", and 2.456 shows 2.46.
                var stockBinding = new MultiBinding
                {
                    StringFormat = "Qty {0:0.##}  ·  Reorder {1:0.##}"
                };
                stockBinding.Bindings.Add(new Binding("Quantity"));
                stockBinding.Bindings.Add(new Binding("ReorderLevel"));
                stockLabel.SetBinding(Label.TextProperty, stockBinding);
                grid.Children.Add(stockLabel);

                var priceLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 13
                };
                Grid.SetColumn(priceLabel, 1);
                // Spanning both rows lets the price centre against the name and stock lines
                // together.
                Grid.SetRowSpan(priceLabel, 2);
                // When "Money" is not an IValueConverter, the cast gives null and the binding
                // shows the raw price.
                priceLabel.SetBinding(Label.TextProperty,
                    new Binding("SellingPrice", converter: FindResource("Money") as IValueConverter));
                grid.Children.Add(priceLabel);

                frame.Content = grid;
                return frame;
            });
        }

        /// <summary>
        /// Gives null when no application exists yet, the key is absent, or the value is not a
        /// Color.
        /// </summary>
        private static Color ThemeColor(string key)
        {
            if (Application.Current != null
                && Application.Current.Resources.TryGetValue(key, out var value)
                && value is Color color)
            {
                return color;
            }
            return null;
        }
    }
}
