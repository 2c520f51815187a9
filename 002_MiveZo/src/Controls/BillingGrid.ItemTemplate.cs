/*
 * Builds, in code, the card shown for each billing line: a framed grid with the item name, a
 * remove button, an HSN/SAC label and a row of quantity, discount and amount. Most bindings read
 * the line item that becomes each card's BindingContext. RemoveCommand and AllowDiscount are bound
 * with source: this, so they read this control instead. Styles, colors and the money converter
 * come from FindResource, which checks parents first and the application last.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls;

public partial class BillingGrid : ContentView
{
	private DataTemplate CreateItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var itemNameLabel = new Label();
			itemNameLabel.SetBinding(Label.TextProperty, new Binding("ItemName"));

			var removeIcon = new FontImageSource
			{
				Glyph = "🗑",
				Size = 16.0
			};
			SetSecondaryTextColor(removeIcon, FontImageSource.ColorProperty);

			var removeButton = new ImageButton
			{
				BackgroundColor = Colors.Transparent,
				Source = removeIcon
			};
			Grid.SetColumn(removeButton, 1);
			// The parameter binding "." passes the line item itself, so one command on the control
			// can remove any row.
			removeButton.SetBinding(ImageButton.CommandProperty, new Binding("RemoveCommand", source: this));
			removeButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));

			var hsnLabel = new Label
			{
				FontSize = 12.0
			};
			Grid.SetRow(hsnLabel, 1);
			hsnLabel.SetBinding(Label.TextProperty, new Binding("HsnOrSac", stringFormat: "HSN/SAC: {0}"));
			SetSecondaryTextColor(hsnLabel, Label.TextColorProperty);

			var qtyEntry = new Entry
			{
				Keyboard = Keyboard.Numeric
			};
			qtyEntry.SetBinding(Entry.TextProperty, new Binding("Qty", BindingMode.TwoWay));

			var discountEntry = new Entry
			{
				Keyboard = Keyboard.Numeric,
				Placeholder = "Disc"
			};
			Grid.SetColumn(discountEntry, 1);
			discountEntry.SetBinding(Entry.TextProperty, new Binding("Discount", BindingMode.TwoWay));
			// Visibility is one setting for every row, taken from the control rather than from the
			// item.
			discountEntry.SetBinding(VisualElement.IsVisibleProperty, new Binding("AllowDiscount", source: this));

			var amountLabel = new Label
			{
				HorizontalTextAlignment = TextAlignment.End,
				VerticalOptions = LayoutOptions.Center
			};
			Grid.SetColumn(amountLabel, 2);
			// If "Money" is missing or is not an IValueConverter, the cast gives null and the
			// amount is shown unconverted.
			amountLabel.SetBinding(Label.TextProperty, new Binding("Amount", converter: FindResource("Money") as IValueConverter));

			var amountsGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Star)),
				ColumnSpacing = 10.0,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0)
			};
			Grid.SetRow(amountsGrid, 2);
			amountsGrid.Children.Add(qtyEntry);
			amountsGrid.Children.Add(discountEntry);
			amountsGrid.Children.Add(amountLabel);

			var lineGrid = new Grid
			{
				RowDefinitions = new RowDefinitionCollection(
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto),
					new RowDefinition(GridLength.Auto)),
				ColumnDefinitions = new ColumnDefinitionCollection(
					new ColumnDefinition(GridLength.Star),
					new ColumnDefinition(GridLength.Auto))
			};
			// Children without Grid.SetRow or SetColumn stay at row 0, column 0, so the name sits
			// beside the button in the Auto column.
			lineGrid.Children.Add(itemNameLabel);
			lineGrid.Children.Add(removeButton);
			lineGrid.Children.Add(hsnLabel);
			lineGrid.Children.Add(amountsGrid);

			return new Frame
			{
				Style = FindResource("CardFrameStyle") as Style,
				Margin = new Thickness(0.0, 6.0),
				Content = lineGrid
			};
		});
	}

	private void SetSecondaryTextColor(BindableObject target, BindableProperty property)
	{
		// A key that is not found, or is not a Color, gives null for that theme.
		target.SetAppThemeColor(property,
			FindResource("TextSecondaryLight") as Color,
			FindResource("TextSecondaryDark") as Color);
	}

	private object FindResource(string key)
	{
		// Walks up from this control, so the nearest ancestor's dictionary wins over outer ones
		// and over application resources.
		for (Element element = this; element != null; element = element.Parent)
		{
			if (element is VisualElement visual && visual.Resources != null && visual.Resources.TryGetValue(key, out var value))
				return value;
		}

		if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
			return appValue;

		// Callers cast the result with as, so a missing key ends up as a null style, color or
		// converter.
		return null;
	}
}
