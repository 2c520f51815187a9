/*
 * Purchase entry data. An editable line recomputes its tax and amounts as quantity, price, tax
 * rate or tax type change. Plain draft, save-request and result shapes cover saving and cancelling
 * a purchase, and summary and line-detail rows list saved bills. PurchaseLineItem works in
 * decimal, while the drafts and the save request hold double.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities
{
    /// <summary>
    /// One editable purchase line. TaxType 0 means the unit price includes tax, 1 that tax is added.
    /// ItemPrice is the taxable amount, TotalPrice = ItemPrice + TaxAmount.
    /// </summary>
    public sealed class PurchaseLineItem : INotifyPropertyChanged
    {
        private string itemId = "";
        private string itemName = "";
        /// <summary>
        /// A new line starts at quantity 1, so its amounts stay zero until a price is set.
        /// </summary>
        private decimal qty = 1m;
        private decimal unitPrice;
        private decimal taxPercent;
        /// <summary>
        /// The tax type is only compared with ProductTaxTypes.Included; any other value is treated
        /// as tax added on top.
        /// </summary>
        private int taxType;
        private bool trackQuantity;
        private string batchNo = "";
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

        public decimal Qty
        {
            get => qty;
            set
            {
                // Set returns false on an unchanged value, so no notices fire; on a change, the
                // dependent amounts are announced as well.
                if (!Set(ref qty, value))
                    return;
                NotifyAmountProperties();
            }
        }

        public decimal UnitPrice
        {
            get => unitPrice;
            set
            {
                if (!Set(ref unitPrice, value))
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

        public string BatchNo
        {
            get => batchNo;
            set => Set(ref batchNo, value);
        }

        private decimal LineGross => Qty * UnitPrice;

        public decimal TaxAmount
        {
            get
            {
                // Zero or negative tax rates give no tax, so a negative rate never yields a
                // negative tax amount.
                if (TaxPercent <= 0)
                    return 0;

                // Included tax is taken out of the gross: 118 at 18% gives 118 x 18 / 118 = 18.
                // Added tax is put on top: a gross of 100 at 18% gives 18.
                return TaxType == ProductTaxTypes.Included
                    ? LineGross * TaxPercent / (100m + TaxPercent)
                    : LineGross * TaxPercent / 100m;
            }
        }

        /// <summary>
        /// Included lines subtract the tax, so a gross of 118 at 18% gives an ItemPrice of 100;
        /// added lines keep the whole gross as ItemPrice.
        /// </summary>
        public decimal ItemPrice => TaxType == ProductTaxTypes.Included ? LineGross - TaxAmount : LineGross;

        /// <summary>
        /// With included tax this equals the gross (100 + 18 = 118 from a gross of 118); with added
        /// tax it is the gross plus tax (100 + 18 = 118 from a gross of 100).
        /// </summary>
        public decimal TotalPrice => ItemPrice + TaxAmount;

        /// <summary>
        /// Only the Qty, UnitPrice, TaxPercent and TaxType setters call this, since only those feed
        /// the amounts; ItemId, ItemName, BatchNo and TrackQuantity do not.
        /// </summary>
        private void NotifyAmountProperties()
        {
            OnPropertyChanged(nameof(ItemPrice));
            OnPropertyChanged(nameof(TaxAmount));
            OnPropertyChanged(nameof(TotalPrice));
        }

        /// <summary>
        /// EqualityComparer handles strings, including null, as well as value types, and the
        /// property name comes from the calling setter.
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

    /// <summary>
    /// This is the fixed-value form of a purchase line: unlike PurchaseLineItem, its amounts are
    /// stored values and are not recomputed.
    /// </summary>
    public sealed class PurchaseLineDraft
    {
        public int SlNo { get; init; }
        public string ItemId { get; init; } = "";
        public string ItemName { get; init; } = "";
        public double Qty { get; init; }
        public double UnitPrice { get; init; }
        public double TaxRate { get; init; }
        public double TaxAmount { get; init; }
        public double TotalPrice { get; init; }
        public string BatchNo { get; init; } = "";
        public double ItemPrice { get; init; }
        public bool TrackQuantity { get; init; }
    }

    /// <summary>
    /// Holds the header totals and supplier balance for one purchase together with its lines; Lines
    /// defaults to an empty array.
    /// </summary>
    public sealed class PurchaseSaveRequest
    {
        public string PurchaseId { get; init; } = "";
        public string PurchaseDate { get; init; } = "";
        public string SupplierId { get; init; } = "";
        public string SupplierName { get; init; } = "";
        public string SupplierAddress { get; init; } = "";
        public string SupplierGstin { get; init; } = "";
        public double PurchaseAmount { get; init; }
        public double PurchaseTaxAmount { get; init; }
        public double DiscountAmount { get; init; }
        public double HandlingCharge { get; init; }
        public double TotalPrice { get; init; }
        public string UserName { get; init; } = "";
        public double CessAmount { get; init; }
        public double AmountPaid { get; init; }
        public double SupplierCurrentBalance { get; init; }
        public IReadOnlyList<PurchaseLineDraft> Lines { get; init; } = Array.Empty<PurchaseLineDraft>();
    }

    public sealed class SavePurchaseResult
    {
        public bool Success { get; init; }

        public string? PurchaseId { get; init; }

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Ok and Fail each set only their own field, so the id or the message is null on the other
        /// path.
        /// </summary>
        public static SavePurchaseResult Ok(string purchaseId) =>
            new() { Success = true, PurchaseId = purchaseId };

        public static SavePurchaseResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }

    public sealed class CancelPurchaseResult
    {
        public bool Success { get; init; }

        public string? PurchaseId { get; init; }

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// This has the same shape as SavePurchaseResult, used for a cancel.
        /// </summary>
        public static CancelPurchaseResult Ok(string purchaseId) =>
            new() { Success = true, PurchaseId = purchaseId };

        public static CancelPurchaseResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }

    public sealed class PurchaseBillSummary
    {
        public string PurchaseId { get; init; } = "";

        public string PurchaseDate { get; init; } = "";

        public string SupplierId { get; init; } = "";

        public string SupplierName { get; init; } = "";

        public double GrandTotal { get; init; }

        public int LineCount { get; init; }

        public bool IsCancelled { get; init; }

        /// <summary>
        /// A cancelled bill shows "cancelled" in place of its total, for example "P1  ·  date  ·
        /// cancelled".
        /// </summary>
        public string ListLine =>
            IsCancelled
                ? $"{PurchaseId}  ·  {PurchaseDate}  ·  cancelled"
                : $"{PurchaseId}  ·  {PurchaseDate}  ·  {CurrencyFormatter.Format(GrandTotal)}";

        public string FindDisplayLine
        {
            get
            {
                // The supplier text falls back from the name to "Supplier " plus the id, and then
                // to "No supplier" when both are blank or whitespace.
                var supplier = string.IsNullOrWhiteSpace(SupplierName)
                    ? string.IsNullOrWhiteSpace(SupplierId) ? "No supplier" : "Supplier " + SupplierId
                    : SupplierName;
                var cancelled = IsCancelled ? "  ·  Cancelled" : "";
                return $"{PurchaseId}  ·  {PurchaseDate}  ·  {supplier}  ·  {CurrencyFormatter.Format(GrandTotal)}{cancelled}";
            }
        }

        /// <summary>
        /// A blank supplier id shows as a dash.
        /// </summary>
        public string FindDetailLine =>
            $"Supplier ID: {(string.IsNullOrWhiteSpace(SupplierId) ? "—" : SupplierId)}  ·  Lines: {LineCount}";
    }

    /// <summary>One line of a saved purchase, selectable in a list.</summary>
    public sealed class PurchaseBillLineDetail : INotifyPropertyChanged
    {
        private bool isSelected;

        public int SlNo { get; init; }

        public string ItemId { get; init; } = "";

        public string ItemName { get; init; } = "";

        public double Qty { get; init; }

        public double UnitPrice { get; init; }

        public double TotalPrice { get; init; }

        /// <summary>
        /// Status is matched to "Cancel" ignoring case. A quantity at or below 0.0001 also counts
        /// as cancelled, so Qty 0.00005 is cancelled even with an empty Status.
        /// </summary>
        public string Status { get; init; } = "";

        /// <summary>Cancelled lines, or lines with no quantity left, are skipped by a cancel.</summary>
        public bool IsCancelled =>
            string.Equals(Status, "Cancel", StringComparison.OrdinalIgnoreCase) || Qty <= 0.0001;

        /// <summary>
        /// Only IsSelected notifies; DisplayLine and IsCancelled depend on init-only values and
        /// never change.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected == value)
                {
                    return;
                }

                isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Qty prints with up to two decimals, so 2.5 shows as "2.5" and 3 as "3", and cancelled
        /// lines get a suffix.
        /// </summary>
        public string DisplayLine =>
            $"{SlNo}. {ItemName} ({ItemId})  ·  {Qty:0.##} x {CurrencyFormatter.Format(UnitPrice)}  ·  {CurrencyFormatter.Format(TotalPrice)}{(IsCancelled ? "  ·  Cancelled" : "")}";

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
