using System;
using System.Collections.ObjectModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MiveZo.DS.Entities;

namespace MiveZo.Controls.Billing
{
    public partial class PurchaseCheckoutView : ContentView
    {
        public ObservableCollection<PurchaseLineItem> LineItems { get; } = new();

        public DataTemplate LineItemTemplate { get; }

        public PurchaseCheckoutView()
        {
            // The template must exist before InitializeComponent, because the XAML can bind to
            // LineItemTemplate and this property has no setter or change notification to pick up a
            // later value.
            LineItemTemplate = CreateLineItemTemplate();
            InitializeComponent();
        }

        private DataTemplate CreateLineItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var nameEntry = new Entry();
                nameEntry.SetBinding(Entry.TextProperty, nameof(PurchaseLineItem.ItemName), BindingMode.TwoWay);

                var qtyEntry = new Entry { Keyboard = Keyboard.Numeric };
                qtyEntry.SetBinding(Entry.TextProperty, nameof(PurchaseLineItem.Qty), BindingMode.TwoWay);

                var unitPriceEntry = new Entry { Keyboard = Keyboard.Numeric };
                unitPriceEntry.SetBinding(Entry.TextProperty, nameof(PurchaseLineItem.UnitPrice), BindingMode.TwoWay);

                var taxLabel = new Label();
                taxLabel.SetBinding(Label.TextProperty, nameof(PurchaseLineItem.TaxAmount));

                var totalLabel = new Label();
                totalLabel.SetBinding(Label.TextProperty, nameof(PurchaseLineItem.TotalPrice));

                var removeButton = new Button { Text = "Remove" };
                // Binding "." puts the row's own PurchaseLineItem into CommandParameter, which is
                // how the click handler knows which line to remove.
                removeButton.SetBinding(Button.CommandParameterProperty, ".");
                removeButton.Clicked += OnRemoveItemClicked;

                return new HorizontalStackLayout
                {
                    Children =
                    {
                        nameEntry,
                        qtyEntry,
                        unitPriceEntry,
                        taxLabel,
                        totalLabel,
                        removeButton
                    }
                };
            });
        }

        /// <summary>
        /// Runs with an empty body, so a detected barcode adds nothing.
        /// </summary>
        private void OnBarcodeDetected(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// Removing the item from LineItems drops its row from any view bound to the collection; a
        /// sender that is not a Button or carries no item is ignored.
        /// </summary>
        private void OnRemoveItemClicked(object sender, EventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is PurchaseLineItem item)
                LineItems.Remove(item);
        }
    }
}
