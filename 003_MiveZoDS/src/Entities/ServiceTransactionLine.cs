/*
 * Models a service transaction as bindable line items plus plain data holders. Each
 * ServiceTransactionLine raises PropertyChanged through a shared Set helper. Changes to quantity,
 * rate or tax rate also re-announce every derived amount and text property, so bound views refresh
 * together. ServiceTransactionStatus maps integer status codes to and from display text, which
 * ServiceTransactionSummary uses for its status text and list line. The remaining classes hold
 * draft, summary, upload payload, web response, settings and profile values, with no behaviour
 * beyond a case-insensitive success check on the response.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MiveZo.DS.Entities;

/// <summary>Line item on a service transaction.</summary>
public sealed class ServiceTransactionLine : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string serviceTypeId = "";
    private string serviceName = "";
    private int quantity = 1;
    private double rate;
    private double taxRate;
    private string dateDelivery = "";
    private string functionDate = "";
    private string functionTime = "";
    private string venue = "";
    private string description = "";
    private string categoryName = "";
    private bool isSelected;

    public string ServiceTypeId
    {
        get => serviceTypeId;
        set => Set(ref serviceTypeId, value);
    }

    public string ServiceName
    {
        get => serviceName;
        set => Set(ref serviceName, value);
    }

    public int Quantity
    {
        get => quantity;
        set
        {
            // Values below 1, including zero and negatives, are stored as 1. If the clamped value
            // equals the current one, Set returns false and nothing else fires, so QtyText and the
            // amounts are only re-announced on a real change.
            if (!Set(ref quantity, value < 1 ? 1 : value))
                return;
            // QtyText reads the quantity field directly, so Set does not raise it and it must be
            // announced here.
            OnPropertyChanged(nameof(QtyText));
            NotifyAmountProperties();
        }
    }

    public string QtyText
    {
        get => quantity.ToString();
        set
        {
            // Non-numeric, empty or below-1 text becomes 1; for example "abc" or "0" sets Quantity
            // to 1, and the change then flows through the Quantity setter's notifications.
            if (!int.TryParse(value, out var q) || q < 1)
                q = 1;
            Quantity = q;
        }
    }

    public double Rate
    {
        get => rate;
        set
        {
            // Rate and TaxRate accept any double, including negatives; only an actual change
            // triggers the derived-amount notifications.
            if (!Set(ref rate, value))
                return;
            NotifyAmountProperties();
        }
    }

    public double TaxRate
    {
        get => taxRate;
        set
        {
            if (!Set(ref taxRate, value))
                return;
            NotifyAmountProperties();
        }
    }

    public string DateDelivery
    {
        get => dateDelivery;
        set => Set(ref dateDelivery, value);
    }

    public string FunctionDate
    {
        get => functionDate;
        set => Set(ref functionDate, value);
    }

    public string FunctionTime
    {
        get => functionTime;
        set => Set(ref functionTime, value);
    }

    public string Venue
    {
        get => venue;
        set => Set(ref venue, value);
    }

    public string Description
    {
        get => description;
        set => Set(ref description, value);
    }

    public string CategoryName
    {
        get => categoryName;
        set => Set(ref categoryName, value);
    }

    public bool IsSelected
    {
        get => isSelected;
        set => Set(ref isSelected, value);
    }

    /// <summary>
    /// TaxRate is a percentage, not a fraction: Rate 250, Quantity 4 and TaxRate 18 give Amount
    /// 1000, TotalTax 180 and LineTotal 1180.
    /// </summary>
    public double Amount => Rate * Quantity;
    public double TotalTax => Amount * TaxRate / 100.0;
    public double LineTotal => Amount + TotalTax;

    public string AmountText => CurrencyFormatter.Format(Amount);
    public string TotalTaxText => CurrencyFormatter.Format(TotalTax);
    public string RateText => CurrencyFormatter.Format(Rate);
    /// <summary>
    /// Shows up to two decimals and drops trailing zeros, so 18 shows as "18%" and 18.5 as "18.5%".
    /// </summary>
    public string TaxRateText => $"{TaxRate:0.##}%";

    public string DisplayLine =>
        $"{ServiceName}  ·  Qty {Quantity} × {CurrencyFormatter.Format(Rate)}  ·  Tax {TaxRate:0.##}%  =  {CurrencyFormatter.Format(LineTotal)}";

    /// <summary>
    /// Raises every property derived from rate, quantity or tax rate. A derived property added
    /// later must be listed here, or bound views will show stale values.
    /// </summary>
    private void NotifyAmountProperties()
    {
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(TotalTax));
        OnPropertyChanged(nameof(LineTotal));
        OnPropertyChanged(nameof(AmountText));
        OnPropertyChanged(nameof(TotalTaxText));
        OnPropertyChanged(nameof(RateText));
        OnPropertyChanged(nameof(TaxRateText));
        OnPropertyChanged(nameof(DisplayLine));
    }

    /// <summary>
    /// Uses the type's default equality comparer and returns false without raising the event when
    /// the value is unchanged, which lets callers skip dependent notifications. CallerMemberName
    /// supplies the calling property's name.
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

/// <summary>Transaction status values (0 Open, 1 Closed, 2 Cancelled).</summary>
public static class ServiceTransactionStatus
{
    public const int Open = 0;
    public const int Closed = 1;
    public const int Cancelled = 2;

    /// <summary>
    /// Excludes Cancelled, so cancellation cannot be picked from these options.
    /// </summary>
    public static readonly IReadOnlyList<string> EditableOptions =
    [
        "Open",
        "Closed"
    ];

    /// <summary>
    /// Any code other than 1 or 2, including unknown values, reads as "Open".
    /// </summary>
    public static string ToText(int status) => status switch
    {
        Closed => "Closed",
        Cancelled => "Cancelled",
        _ => "Open"
    };

    /// <summary>
    /// Matching is case-sensitive after trimming, so null, empty or unrecognised text such as
    /// "closed" yields Open (0).
    /// </summary>
    public static int FromText(string? text) => text?.Trim() switch
    {
        "Closed" => Closed,
        "Cancelled" => Cancelled,
        _ => Open
    };
}

/// <summary>Editable fields when updating an event/service transaction.</summary>
public sealed class ServiceTransactionDraft
{
    public string TransactionId { get; set; } = "";
    public string TransactionDate { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public int Status { get; set; }
    public double GrossAmount { get; set; }
    public double DiscountAmount { get; set; }
    public double TaxAmount { get; set; }
    public double NetAmount { get; set; }
    public double GrandTotal { get; set; }
    public double Advance { get; set; }
    public double Balance { get; set; }
    public double PreviousOutstanding { get; set; }
    public double PreviousAdvance { get; set; }
    public string DiscountDescription { get; set; } = "";
    public string UserName { get; set; } = "";
    public string ReceiptType { get; set; } = "Basic Receipt";
    public string PaymentType { get; set; } = "";
    public List<ServiceTransactionLine> Lines { get; set; } = new();
}

/// <summary>Saved event/service transaction.</summary>
public sealed class ServiceTransactionSummary
{
    public string TransactionId { get; init; } = "";
    public string TransactionDate { get; init; } = "";
    public string CustomerId { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public int Status { get; init; }
    public double GrandTotal { get; init; }
    public double Advance { get; init; }
    public double Balance { get; init; }
    public int LineCount { get; init; }

    public bool IsCancelled => Status == ServiceTransactionStatus.Cancelled;

    public string StatusText => ServiceTransactionStatus.ToText(Status);

    /// <summary>
    /// Falls back to CustomerId when CustomerName is null, empty or whitespace.
    /// </summary>
    public string ListLine =>
        $"{TransactionId}  ·  {(string.IsNullOrWhiteSpace(CustomerName) ? CustomerId : CustomerName)}  ·  {TransactionDate}  ·  {StatusText}  ·  {CurrencyFormatter.Format(GrandTotal)}";
}

public sealed class DailySummaryUploadPayload
{
    public string NoOfSales { get; init; } = "0";
    public string CanceledSales { get; init; } = "0";
    public string NoOfTransactions { get; init; } = "0";
    public string MiscTransactions { get; init; } = "0";
    public string NewStockItems { get; init; } = "0";
    public string NoOfNewCustomers { get; init; } = "0";
    public string HandlingCharges { get; init; } = "0.00";
    public string PurchaseTotal { get; init; } = "0.00";
    public string TotalSalesProfit { get; init; } = "0.00";
    public string DiscountSales { get; init; } = "0.00";
    public string CurrentShopBalance { get; init; } = "0.00";
}

public sealed class SellevexWebResponse
{
    public string ResponseStatus { get; init; } = "";
    public string ResponseMessage { get; init; } = "";
    public string LocationList { get; init; } = "";

    /// <summary>
    /// Compares ignoring case, so "success" also counts; any other status, including empty, is a
    /// failure.
    /// </summary>
    public bool IsSuccess =>
        string.Equals(ResponseStatus, "Success", StringComparison.OrdinalIgnoreCase);
}

public sealed class UploadDailySummarySettings
{
    public string UserId { get; set; } = "";
    public string AuthToken { get; set; } = "";
    public string LocationList { get; set; } = "";
    public string SelectedLocation { get; set; } = "";
    public bool UploadPeriodically { get; set; }
    public int IntervalHours { get; set; } = 12;
    public DateTime? LastPeriodicUploadUtc { get; set; }
}

public sealed class UserProfile
{
    public string UserId { get; init; } = "";

    public string FullName { get; init; } = "";
}
