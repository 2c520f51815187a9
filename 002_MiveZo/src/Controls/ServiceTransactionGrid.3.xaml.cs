using System;
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace MiveZo.Controls
{
    public partial class ServiceTransactionGrid : global::Microsoft.Maui.Controls.ContentView
    {
        private sealed partial class dt
        {
            /// <summary>
            /// Builds one card per service line; every binding without an explicit source resolves
            /// against that line's item, which is the card's BindingContext.
            /// </summary>
            internal object LoadDataTemplate()
            {
                var frame = new Frame();
                frame.SetValue(VisualElement.StyleProperty, FindResource("CardFrameStyle"));
                frame.Margin = new Thickness(0, 6);

                // Matches the string "True" rather than a bool; a bound IsSelected bool converts
                // to match it, so the highlight applies only while the line is selected and
                // reverts when it is cleared.
                var selectedTrigger = new DataTrigger(typeof(Frame))
                {
                    Binding = new Binding("IsSelected"),
                    Value = "True"
                };
                var backgroundSetter = new Setter { Property = VisualElement.BackgroundColorProperty };
                // The Setter's Value is itself a theme binding, so the selected background follows
                // light or dark theme instead of staying fixed at one colour.
                backgroundSetter.Value = ThemeBinding(backgroundSetter, typeof(Setter).GetProperty(nameof(Setter.Value)), Color.FromArgb("#DBEAFE"), Color.FromArgb("#1E3A5F"));
                selectedTrigger.Setters.Add(backgroundSetter);
                selectedTrigger.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = FindResource("Primary") });
                frame.Triggers.Add(selectedTrigger);

                var tapGestureRecognizer = new TapGestureRecognizer();
                // Commands live on the control named "Root", not on the line item, so the source
                // is looked up by name; if no such name is found the source is null and the
                // binding has nothing to resolve against.
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("SelectLineCommand", source: FindByName("Root")));
                // "." passes the whole line item, so the command knows which line was tapped.
                tapGestureRecognizer.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
                frame.GestureRecognizers.Add(tapGestureRecognizer);

                var cardGrid = new Grid
                {
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    }
                };

                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(Label.TextProperty, new Binding("ServiceName"));
                cardGrid.Children.Add(nameLabel);

                // Only a column is set, so the button shares row 0 with the name and sits in the
                // Auto column at the right.
                var removeButton = new ImageButton { BackgroundColor = Colors.Transparent };
                Grid.SetColumn(removeButton, 1);
                removeButton.SetBinding(ImageButton.CommandProperty, new Binding("RemoveCommand", source: FindByName("Root")));
                removeButton.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
                var removeIcon = new FontImageSource
                {
                    Glyph = "\ud83d\uddd1",
                    Size = 16
                };
                // A theme binding on ColorProperty lets the icon colour follow the app theme,
                // reading the resource for the current theme.
                removeIcon.SetBinding(FontImageSource.ColorProperty, ThemeBinding(removeIcon, FontImageSource.ColorProperty, new DynamicResource("TextSecondaryLight"), new DynamicResource("TextSecondaryDark")));
                removeButton.Source = removeIcon;
                cardGrid.Children.Add(removeButton);

                var idLabel = new Label { FontSize = 12 };
                Grid.SetRow(idLabel, 1);
                idLabel.SetBinding(Label.TextProperty, new Binding("ServiceTypeId", stringFormat: "ID: {0}"));
                idLabel.SetBinding(Label.TextColorProperty, ThemeBinding(idLabel, Label.TextColorProperty, new DynamicResource("TextSecondaryLight"), new DynamicResource("TextSecondaryDark")));
                cardGrid.Children.Add(idLabel);

                var amountsGrid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Star)
                    },
                    ColumnSpacing = 10,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                Grid.SetRow(amountsGrid, 2);

                var qtyEntry = new Entry { Keyboard = Keyboard.Numeric };
                // TwoWay so edits to the quantity flow back to QtyText on the line item; the
                // Numeric keyboard only hints at input and does not stop non-numeric text.
                qtyEntry.SetBinding(Entry.TextProperty, new Binding("QtyText", BindingMode.TwoWay));
                amountsGrid.Children.Add(qtyEntry);

                var taxRateLabel = new Label
                {
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 12
                };
                Grid.SetColumn(taxRateLabel, 1);
                taxRateLabel.SetBinding(Label.TextProperty, new Binding("TaxRateText"));
                amountsGrid.Children.Add(taxRateLabel);

                var amountLabel = new Label
                {
                    HorizontalTextAlignment = TextAlignment.End,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(amountLabel, 2);
                amountLabel.SetBinding(Label.TextProperty, new Binding("AmountText"));
                amountsGrid.Children.Add(amountLabel);

                cardGrid.Children.Add(amountsGrid);
                frame.Content = cardGrid;

                return frame;
            }

            /// <summary>
            /// Walks the enclosing values first, so a resource defined closer to the card wins over
            /// one with the same key in the application; a key found nowhere throws instead of
            /// returning null.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var value in parentValues)
                {
                    // IsResourcesCreated is checked before Resources to skip providers that have
                    // no dictionary yet.
                    if (value is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out var resource))
                        return resource;
                }

                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appResource))
                    return appResource;

                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            /// <summary>
            /// Returns the first match along the enclosing values, or null when no name scope holds
            /// the name.
            /// </summary>
            private object FindByName(string name)
            {
                foreach (var value in parentValues)
                {
                    if (value is BindableObject bindable && NameScope.GetNameScope(bindable)?.FindByName(name) is object element)
                        return element;
                }

                return null;
            }

            /// <summary>
            /// Drives AppThemeBindingExtension from code; it needs a service provider that can
            /// report the target object and property.
            /// </summary>
            private static BindingBase ThemeBinding(object target, object property, object light, object dark)
            {
                var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
                return ((IMarkupExtension<BindingBase>)extension).ProvideValue(new ValueTarget(target, property));
            }

            private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
            {
                public ValueTarget(object targetObject, object targetProperty)
                {
                    TargetObject = targetObject;
                    TargetProperty = targetProperty;
                }

                public object TargetObject { get; }

                public object TargetProperty { get; }

                /// <summary>
                /// Only IProvideValueTarget is supplied; every other service request yields null.
                /// </summary>
                public object GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
            }
        }
    }
}
