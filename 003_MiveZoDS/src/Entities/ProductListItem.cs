/*
 * A bindable product row whose catalog values are fixed at construction, while stock status and
 * profit are recomputed from them on every read. Only IsSelected can change later, and only
 * IsSelected raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities;

public sealed class ProductListItem : INotifyPropertyChanged
{
    public string ItemId { get; init; } = "";

    public string ItemName { get; init; } = "";

    public string StockTypeName { get; init; } = "";

    public double SellingPrice { get; init; }

    public double PurchasePrice { get; init; }

    public double Quantity { get; init; }

    public double ReorderLevel { get; init; }

    public double TaxPercentage { get; init; }

    public bool TrackQuantity { get; init; }

    /// <summary>
    /// Quantity equal to the reorder level counts as low: with a reorder level of 5 and a quantity
    /// of 5 this is true. A reorder level of 0, or an item with tracking off, is never low.
    /// </summary>
    public bool IsLowStock => TrackQuantity && ReorderLevel > 0 && Quantity <= ReorderLevel;

    public string SellingPriceDisplay => CurrencyFormatter.Format(SellingPrice);

    public double ProfitPerItem
    {
        get
        {
            if (SellingPrice <= 0)
                return 0;

            // The selling price is treated as tax-inclusive and the tax is stripped first. With a
            // price of 118 and 18% tax, net = 118 / 1.18 = 100, so a purchase price of 80 gives a
            // profit of 20.
            var net = TaxPercentage > 0 ? SellingPrice / (1 + TaxPercentage / 100) : SellingPrice;
            return Math.Round(net - PurchasePrice, 2);
        }
    }

    public bool IsNegativeProfit => ProfitPerItem < 0;

    public string ProfitPerItemDisplay => $"Profit: {CurrencyFormatter.Format(ProfitPerItem)}";

    private bool isSelected;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            // Assigning the current value again returns early and raises no change notification.
            if (isSelected == value)
                return;
            isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
