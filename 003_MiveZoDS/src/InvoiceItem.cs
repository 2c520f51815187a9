/*
 * Models an editable checkout line that notifies bindings. Setters go through Set, which stores a
 * value and raises PropertyChanged only when it differs. Qty, Price, Discount, TaxPercent and
 * TaxType also notify the four computed amounts, which are recalculated from the fields on each
 * read.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS;

public sealed class InvoiceItem : INotifyPropertyChanged
{
    private string itemId = "";
    private string itemName = "";
    private string hsnOrSac = "";
    /// <summary>
    /// A new line starts at quantity 1 in "Pcs" with zero price, discount and tax. A taxType of 0
    /// equals ProductTaxTypes.Included.
    /// </summary>
    private decimal qty = 1m;
    private string unit = "Pcs";
    private decimal price;
    private decimal discount;
    private decimal taxPercent;
    private int taxType;
    private bool trackQuantity;
    public event PropertyChangedEventHandler? PropertyChanged;

    public string ItemId
    {
        get => itemId;
        set => Set(ref itemId, value);
    }

    public string ItemName
    {
        get => itemName;
        set => Set(ref itemName, value);
    }

    public string HsnOrSac
    {
        get => hsnOrSac;
        set => Set(ref hsnOrSac, value);
    }
    public decimal Qty
    {
        get => qty;
        set
        {
            // Skipping the notification when nothing changed avoids redundant events for the
            // derived amounts.
            if (!Set(ref qty, value))
                return;
            NotifyAmountProperties();
        }
    }

    public string Unit
    {
        get => unit;
        set => Set(ref unit, value);
    }

    public decimal Price
    {
        get => price;
        set
        {
            if (!Set(ref price, value))
                return;
            NotifyAmountProperties();
        }
    }

    public decimal Discount
    {
        get => discount;
        set
        {
            if (!Set(ref discount, value))
                return;
            NotifyAmountProperties();
        }
    }

    public decimal TaxPercent
    {
        get => taxPercent;
        set
        {
            if (!Set(ref taxPercent, value))
                return;
            NotifyAmountProperties();
        }
    }

    public int TaxType
    {
        get => taxType;
        set
        {
            if (!Set(ref taxType, value))
                return;
            NotifyAmountProperties();
        }
    }

    public bool TrackQuantity
    {
        get => trackQuantity;
        set => Set(ref trackQuantity, value);
    }

    /// <summary>
    /// Clamped at zero, so a discount larger than Qty times Price gives 0, not a negative gross.
    /// For 2 × 50 with discount 10, the gross is 90.
    /// </summary>
    public decimal LineGross => Math.Max(0, (Qty * Price) - Discount);

    public decimal TaxAmount
    {
        get
        {
            if (TaxPercent <= 0)
                return 0;

            // Inclusive tax is taken out of the gross: 118 at 18% gives 118 × 18 / 118 = 18.
            // Exclusive tax is added on top: 100 at 18% gives 18.
            return TaxType == ProductTaxTypes.Included
                ? LineGross * TaxPercent / (100m + TaxPercent)
                : LineGross * TaxPercent / 100m;
        }
    }

    /// <summary>
    /// Any TaxType other than Included counts as exclusive. Inclusive 118 gives Net 100 and Amount
    /// 118; exclusive 100 gives Net 100 and Amount 118.
    /// </summary>
    public decimal NetAmount => TaxType == ProductTaxTypes.Included ? LineGross - TaxAmount : LineGross;
    public decimal Amount => TaxType == ProductTaxTypes.Included ? LineGross : LineGross + TaxAmount;

    private void NotifyAmountProperties()
    {
        OnPropertyChanged(nameof(LineGross));
        OnPropertyChanged(nameof(TaxAmount));
        OnPropertyChanged(nameof(NetAmount));
        OnPropertyChanged(nameof(Amount));
    }

    /// <summary>
    /// Returns whether the value changed, so setters can add dependent notifications.
    /// CallerMemberName supplies the calling property's name.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
