/*
 * Builds in code the row template for the advanced invoice list on the settings page. Each row is
 * a bordered four-column grid bound to the item's row number, invoice number, date and amount. A
 * data trigger on the item's IsSelected value restyles the border, and a tap hands the item to the
 * page's SelectAdvancedInvoiceCommand. Theme colours are looked up by key in the application
 * resources.
 */
namespace MiveZo.Views;

using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

public partial class SettingsPage : ContentView
{
    #region Advanced Invoice List
    DataTemplate CreateAdvancedInvoiceItemTemplate()
    {
        return new DataTemplate(() =>
        {
            var itemBorder = new Border
            {
                Padding = new Thickness(4D, 6D),
                StrokeThickness = 1D,
                BackgroundColor = Colors.Transparent,
            };
            // The stroke follows later light/dark theme changes, with Gray200 in light and Gray600
            // in dark.
            itemBorder.SetAppTheme(Border.StrokeProperty, GetAppResource("Gray200"), GetAppResource("Gray600"));

            // The theme is read once, when each row is built, so the selected background keeps the
            // colour chosen at that moment.
            var isDarkTheme = Application.Current?.RequestedTheme == AppTheme.Dark;
            var selectedTrigger = new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsSelected"),
                Value = true,
            };
            selectedTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromArgb(isDarkTheme ? "#1E3A5F" : "#DBEAFE") });
            selectedTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = GetAppResource("Primary") });
            selectedTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 2D });
            itemBorder.Triggers.Add(selectedTrigger);

            var tapGesture = new TapGestureRecognizer();
            // The row's binding context is the invoice item, so the command is taken from the
            // binding context of the page's Root element.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.SelectAdvancedInvoiceCommand", source: this.Root));
            // The "." path passes the whole item as the command parameter.
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
            itemBorder.GestureRecognizers.Add(tapGesture);

            // Star widths split the free width 0.5 : 1.4 : 1.2 : 1, so the row-number column gets
            // about 0.5 / 4.1, or roughly 12 percent.
            var itemGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(0.5D, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.4D, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1.2D, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1D, GridUnitType.Star)),
                },
                ColumnSpacing = 8D,
            };

            var rowNumberLabel = new Label { FontSize = 12D };
            rowNumberLabel.SetBinding(Label.TextProperty, "RowNumber");
            itemGrid.Children.Add(rowNumberLabel);

            var invoiceNoLabel = new Label { FontSize = 12D, LineBreakMode = LineBreakMode.TailTruncation };
            Grid.SetColumn(invoiceNoLabel, 1);
            invoiceNoLabel.SetBinding(Label.TextProperty, "InvoiceNo");
            itemGrid.Children.Add(invoiceNoLabel);

            var invoiceDateLabel = new Label { FontSize = 12D };
            Grid.SetColumn(invoiceDateLabel, 2);
            invoiceDateLabel.SetBinding(Label.TextProperty, "InvoiceDate");
            itemGrid.Children.Add(invoiceDateLabel);

            var invoiceAmountLabel = new Label { FontSize = 12D, HorizontalTextAlignment = TextAlignment.End };
            Grid.SetColumn(invoiceAmountLabel, 3);
            invoiceAmountLabel.SetBinding(Label.TextProperty, "InvoiceAmount");
            itemGrid.Children.Add(invoiceAmountLabel);

            itemBorder.Content = itemGrid;
            return itemBorder;
        });
    }

    /// <summary>
    /// Returns null when there is no current application or the key is missing, and that null is
    /// then passed to the setters.
    /// </summary>
    static object? GetAppResource(string resourceKey) =>
        Application.Current?.Resources.TryGetValue(resourceKey, out var resourceValue) == true ? resourceValue : null;
    #endregion
}
