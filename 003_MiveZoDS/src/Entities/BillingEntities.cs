/*
 * Holds the data carriers for a billing program's sales, quotation, dashboard, report, tax and
 * e-filing views, plus result types for saving and loading a bill. Most classes are plain
 * init-only property bags that a builder fills in. The logic lives in computed display strings.
 * These join fields with "  ·  " separators, leave out parts that are blank, and format money
 * through CurrencyFormatter. SalesBillLineDetail differs from the rest: it raises PropertyChanged
 * when IsSelected changes, and it keeps RemainingQuantity and AvailableStock settable after
 * construction. Nested summaries and lists default to empty instances, so readers need no null
 * checks on them unless a builder sets null explicitly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
namespace MiveZo.DS.Entities
{
    /// <summary>
    /// One sales bill as shown in bill lists and search results; its string properties default to
    /// empty, so the display lines below print blanks rather than null text.
    /// </summary>
    public sealed class SalesBillSummary
    {
        public string SalesId { get; init; } = "";

        public string SalesDate { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public string CustomerState { get; init; } = "";

        public string PayType { get; init; } = "";

        public double GrandTotal { get; init; }

        public int LineCount { get; init; }

        public bool IsCancelled { get; init; }

        /// <summary>
        /// For a cancelled bill the word "cancelled" takes the place of the amount, so a list row
        /// never shows a total for it.
        /// </summary>
        public string ListLine
        {
            get
            {
                if (IsCancelled)
                {
                    return $"{SalesId}  ·  {SalesDate}  ·  cancelled";
                }

                return $"{SalesId}  ·  {SalesDate}  ·  {CurrencyFormatter.Format(GrandTotal)}";
            }
        }

        /// <summary>
        /// The customer label falls back in steps: the name if it is not blank, otherwise "Customer
        /// " plus the id if that is not blank, otherwise "Walk-in". For example, a blank name with
        /// id C7 gives "Customer C7".
        /// </summary>
        public string FindDisplayLine
        {
            get
            {
                var customer = string.IsNullOrWhiteSpace(CustomerName)
                    ? string.IsNullOrWhiteSpace(CustomerId) ? "Walk-in" : "Customer " + CustomerId
                    : CustomerName;

                // State and pay type each carry their own leading separator, so a blank one drops
                // out without leaving a doubled "  ·  " in the line.
                var state = string.IsNullOrWhiteSpace(CustomerState) ? "" : "  ·  " + CustomerState;
                var pay = string.IsNullOrWhiteSpace(PayType) ? "" : "  ·  " + PayType;
                // Here the cancelled marker is appended after the total, unlike ListLine, which
                // replaces the total.
                var cancelled = IsCancelled ? "  ·  Cancelled" : "";
                return $"{SalesId}  ·  {SalesDate}  ·  {customer}{state}{pay}  ·  {CurrencyFormatter.Format(GrandTotal)}{cancelled}";
            }
        }

        /// <summary>
        /// A blank customer id shows as an em dash, so the detail line never starts with an empty
        /// value.
        /// </summary>
        public string FindDetailLine =>
            $"Customer ID: {(string.IsNullOrWhiteSpace(CustomerId) ? "—" : CustomerId)}  ·  Lines: {LineCount}";
    }

    /// <summary>
    /// A quotation row for search results; its display lines follow SalesBillSummary's, but there
    /// is no cancelled state.
    /// </summary>
    public sealed class QuotationSummary
    {
        public string QuotationId { get; init; } = "";

        public string SalesDate { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public string CustomerState { get; init; } = "";

        public string PayType { get; init; } = "";

        public double GrandTotal { get; init; }

        public int LineCount { get; init; }

        /// <summary>
        /// Uses the same name, then "Customer " plus id, then "Walk-in" fallback as the sales bill
        /// search line.
        /// </summary>
        public string FindDisplayLine
        {
            get
            {
                var customer = string.IsNullOrWhiteSpace(CustomerName)
                    ? string.IsNullOrWhiteSpace(CustomerId) ? "Walk-in" : "Customer " + CustomerId
                    : CustomerName;
                var state = string.IsNullOrWhiteSpace(CustomerState) ? "" : "  ·  " + CustomerState;
                var pay = string.IsNullOrWhiteSpace(PayType) ? "" : "  ·  " + PayType;
                return $"{QuotationId}  ·  {SalesDate}  ·  {customer}{state}{pay}  ·  {CurrencyFormatter.Format(GrandTotal)}";
            }
        }

        public string FindDetailLine =>
            $"Customer ID: {(string.IsNullOrWhiteSpace(CustomerId) ? "—" : CustomerId)}  ·  Lines: {LineCount}";
    }

    /// <summary>
    /// One line of an existing bill, shown in a list bound to a view where lines can be ticked.
    /// Only IsSelected raises PropertyChanged, so later changes to RemainingQuantity or
    /// AvailableStock do not refresh a bound view by themselves.
    /// </summary>
    public sealed class SalesBillLineDetail : INotifyPropertyChanged
    {
        private bool isSelected;

        public string ItemId { get; init; } = "";

        public string ItemName { get; init; } = "";

        public double Quantity { get; init; }

        /// <summary>
        /// Settable after load, unlike Quantity; DisplayLine prints it as "remain x/y" against the
        /// original Quantity.
        /// </summary>
        public double RemainingQuantity { get; set; }

        public string Unit { get; init; } = "";

        public double UnitPrice { get; init; }

        public double TaxRate { get; init; }

        public double TotalTax { get; init; }

        public double TotalPrice { get; init; }

        public bool TrackQuantity { get; init; }

        /// <summary>
        /// Settable after construction, while StockAvailable is init-only, so the two can disagree
        /// once this value is changed.
        /// </summary>
        public double AvailableStock { get; set; }

        public bool StockAvailable { get; init; }

        /// <summary>
        /// The setter returns early when the value is unchanged, so setting the same value again
        /// raises no PropertyChanged event.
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
        /// Quantities use the "0.##" format: at most two decimals, with trailing zeros dropped. For
        /// example, 2.50 prints as 2.5 and 3.0 prints as 3.
        /// </summary>
        public string DisplayLine =>
            $"{ItemName} ({ItemId})  ·  remain {RemainingQuantity:0.##}/{Quantity:0.##} {Unit}  ·  {CurrencyFormatter.Format(UnitPrice)}  ·  tax {TaxRate:0.##}%";

        /// <summary>
        /// Average paid per unit including tax, e.g. TotalPrice 90 + TotalTax 10 over Quantity 4
        /// gives 25; a fully discounted line gives 0. Falls back to UnitPrice only when Quantity is
        /// at or below 0.0001, which also avoids dividing by zero.
        /// </summary>
        public double GetUnitAmountPaid()
        {
            if (Quantity > 0.0001)
            {
                return (TotalPrice + TotalTax) / Quantity;
            }

            return UnitPrice;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, "IsSelected" from that setter,
        /// and the null-conditional invoke does nothing when no handler is attached.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Counts and totals for one sales date, grouping sales, service, miscellaneous, stock and
    /// customer figures into one object.
    /// </summary>
    public sealed class WindowsDailySummary
    {
        public string SalesDate { get; init; } = "";

        public int SalesCount { get; init; }

        public double SalesTransactionsGrandTotal { get; init; }

        public int CanceledSalesCount { get; init; }

        public int DiscountSalesCount { get; init; }

        public int ServiceTransactionsCount { get; init; }

        public int CancelledServiceTransactionsCount { get; init; }

        public double ServiceTransactionsGrandTotal { get; init; }

        public int MiscTransactionsCount { get; init; }

        public double MiscIncomeTotal { get; init; }

        public double MiscExpenseTotal { get; init; }

        public int NewStockItemsCount { get; init; }

        public int NewCustomersCount { get; init; }

        public int HandlingChargesCount { get; init; }

        public int PurchaseCount { get; init; }

        /// <summary>
        /// Nullable, so a builder can leave the balance unset, which stays distinct from a real
        /// zero balance.
        /// </summary>
        public double? CurrentShopBalance { get; init; }

        public double TotalSalesProfit { get; init; }

        public double StockValue { get; init; }

        public int LowStockCount { get; init; }
    }


    /// <summary>
    /// Totals of the sales for one date, from gross through discount, net and tax to the grand
    /// total.
    /// </summary>
    public sealed class DailySalesSummary
    {
        public string SalesDate { get; init; } = "";

        public int BillCount { get; init; }

        public double GrossAmount { get; init; }

        public double DiscountAmount { get; init; }

        public double NetAmount { get; init; }

        public double TaxAmount { get; init; }

        public double GrandTotal { get; init; }

        public double HandlingCharges { get; init; }

        /// <summary>
        /// Defaults to a fresh breakdown with every component zero, so HasDetail is false until a
        /// builder supplies one.
        /// </summary>
        public SalesTaxBreakdown TaxBreakdown { get; init; } = new();
    }

    /// <summary>
    /// Service transaction totals for a reporting period.
    /// </summary>
    public sealed class ServicePeriodTotals
    {
        public int TransactionCount { get; init; }

        public double GrossAmount { get; init; }

        public double TaxAmount { get; init; }

        public double GrandTotal { get; init; }
    }

    /// <summary>
    /// Purchase bill totals for a reporting period.
    /// </summary>
    public sealed class PurchasePeriodTotals
    {
        public int BillCount { get; init; }

        public double PurchaseAmount { get; init; }

        public double TaxAmount { get; init; }

        public double GrandTotal { get; init; }
    }

    /// <summary>
    /// Count and amount of miscellaneous transactions; AccountsPeriodSummary uses this same type
    /// for both income and expense.
    /// </summary>
    public sealed class MiscPeriodTotals
    {
        public int TransactionCount { get; init; }

        public double TotalAmount { get; init; }
    }

    /// <summary>
    /// Gathers one period's sales, service, purchase and miscellaneous totals under a label. Each
    /// part defaults to an empty instance, so a partly built summary still reads as zeros.
    /// </summary>
    public sealed class AccountsPeriodSummary
    {
        public string PeriodLabel { get; init; } = "";

        /// <summary>
        /// Reuses DailySalesSummary for a whole period, so its SalesDate property is left at the
        /// empty default unless a builder sets it.
        /// </summary>
        public DailySalesSummary Sales { get; init; } = new();

        public ServicePeriodTotals Service { get; init; } = new();

        public PurchasePeriodTotals Purchases { get; init; } = new();

        public MiscPeriodTotals MiscIncome { get; init; } = new();

        public MiscPeriodTotals MiscExpense { get; init; } = new();
    }

    /// <summary>
    /// Tax split by component. Its properties are settable, unlike most classes here, so a caller
    /// can add amounts into one instance step by step.
    /// </summary>
    public sealed class SalesTaxBreakdown
    {
        public double Cgst { get; set; }

        public double Sgst { get; set; }

        public double Igst { get; set; }

        public double Vat { get; set; }

        public double GeneralTax { get; set; }

        public double Cess { get; set; }

        /// <summary>
        /// Only positive amounts count. For example, Cgst 0, Sgst 0 and Igst 5 give true, while all
        /// three at zero or below give false.
        /// </summary>
        public bool HasGstSplit => Cgst > 0 || Sgst > 0 || Igst > 0;

        /// <summary>
        /// True when any component, GST or other, is positive. A breakdown of all zeros reports no
        /// detail.
        /// </summary>
        public bool HasDetail => HasGstSplit || Vat > 0 || GeneralTax > 0 || Cess > 0;
    }

    /// <summary>
    /// Everything the dashboard shows at once. Its list properties default to shared empty arrays,
    /// so views can bind to them without null checks.
    /// </summary>
    public sealed class DashboardSnapshot
    {
        public int LowStockCount { get; init; }

        public int TotalBillCount { get; init; }

        public double TotalStockValue { get; init; }

        public int TrackedStockCount { get; init; }

        public int SupplierCount { get; init; }

        public int CustomerCount { get; init; }

        public double TodayPurchaseTotal { get; init; }

        public int TodayPurchaseCount { get; init; }

        public int TodayServiceTransactionCount { get; init; }

        public double TodayServiceTransactionTotal { get; init; }

        public int TodayMiscTransactionCount { get; init; }

        public int TodayCanceledSalesCount { get; init; }

        /// <summary>
        /// Nullable like CurrentShopBalance, so "no balance available" stays distinct from zero.
        /// </summary>
        public double? ShopBalance { get; init; }

        public double TotalReceivables { get; init; }

        public int ReceivableCustomerCount { get; init; }

        public DailySalesSummary TodaySales { get; init; } = new();

        public IReadOnlyList<DashboardSalesDay> SevenDaySales { get; init; } =
            Array.Empty<DashboardSalesDay>();

        public IReadOnlyList<DashboardTopItem> TopItemsToday { get; init; } =
            Array.Empty<DashboardTopItem>();

        public IReadOnlyList<DashboardTopItem> TopItemsPeriod { get; init; } =
            Array.Empty<DashboardTopItem>();

        public IReadOnlyList<DashboardReceivable> CustomerReceivables { get; init; } =
            Array.Empty<DashboardReceivable>();
    }

    /// <summary>
    /// One day's bar in the seven-day sales chart; RelativeValue is stored as the builder gives it
    /// and is not worked out in this class.
    /// </summary>
    public sealed class DashboardSalesDay
    {
        public string DayLabel { get; init; } = "";

        public double SalesTotal { get; init; }

        public int BillCount { get; init; }

        public double RelativeValue { get; init; }
    }

    /// <summary>
    /// One ranked item in the dashboard's top item lists, with quantity, sales total and relative
    /// size.
    /// </summary>
    public sealed class DashboardTopItem
    {
        public string ItemId { get; init; } = "";

        public string ItemName { get; init; } = "";

        public double Quantity { get; init; }

        public double SalesTotal { get; init; }

        public double RelativeValue { get; init; }
    }

    /// <summary>
    /// One customer's outstanding balance for the dashboard receivables list.
    /// </summary>
    public sealed class DashboardReceivable
    {
        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public double Balance { get; init; }

        public double RelativeValue { get; init; }
    }

    /// <summary>
    /// A printable report: shop header fields, then label/value Lines, then titled tables. All of
    /// them are empty by default.
    /// </summary>
    public sealed class ReportDocument
    {
        public string ShopName { get; init; } = "";

        public string ShopAddress { get; init; } = "";

        public string ShopPhone { get; init; } = "";

        /// <summary>
        /// Holds the logo as a string, not as binary data; this class does not read or check its
        /// format.
        /// </summary>
        public string ShopLogoData { get; init; } = "";

        public string ShopTaxLine { get; init; } = "";

        public string ShopRegLine { get; init; } = "";

        public string ReportTitle { get; init; } = "";

        public string Subtitle { get; init; } = "";

        public IReadOnlyList<ReportLine> Lines { get; init; } = Array.Empty<ReportLine>();

        public IReadOnlyList<ReportTableSection> Tables { get; init; } =
            Array.Empty<ReportTableSection>();
    }

    public sealed class ReportLine
    {
        public string Label { get; init; } = "";

        public string Value { get; init; } = "";
    }

    /// <summary>
    /// A titled table. Each entry in Rows is a list of cell strings under Headers, and RowDetails
    /// is a separate list. Nothing in this class checks that row widths match Headers or that
    /// RowDetails matches Rows in length.
    /// </summary>
    public sealed class ReportTableSection
    {
        public string Title { get; init; } = "";

        public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();

        public IReadOnlyList<IReadOnlyList<string>> Rows { get; init; } =
            Array.Empty<IReadOnlyList<string>>();

        public IReadOnlyList<string> RowDetails { get; init; } = Array.Empty<string>();
    }

    public sealed class CustomerReportRow
    {
        public string CustomerId { get; init; } = "";

        public string DisplayName { get; init; } = "";

        public string PhoneNo { get; init; } = "";

        public string Email { get; init; } = "";

        public string CategoryName { get; init; } = "";

        public double Balance { get; init; }

        /// <summary>
        /// Uses the "N2" format rather than CurrencyFormatter, so the balance shows two decimals
        /// with the current culture's group separators. For example, 1234.5 prints as 1,234.50
        /// under an en-US culture.
        /// </summary>
        public string ListLine =>
            $"{CustomerId}  ·  {DisplayName}  ·  {PhoneNo}  ·  Balance {Balance:N2}";
    }

    /// <summary>
    /// A cancelled sale for the cancellation report, keyed by bill number and roll-back date.
    /// </summary>
    public sealed class CancelledSaleReportRow
    {
        public string BillNo { get; init; } = "";

        public string RollBackDate { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public double GrandTotal { get; init; }

        public string CancelReason { get; init; } = "";

        /// <summary>
        /// The cancel reason is kept but left out of the list line.
        /// </summary>
        public string ListLine =>
            $"{BillNo}  ·  {RollBackDate}  ·  {CustomerId}  ·  {CurrencyFormatter.Format(GrandTotal)}";
    }

    /// <summary>
    /// A cancelled purchase for the cancellation report, with the amount returned and the user who
    /// recorded it.
    /// </summary>
    public sealed class CancelledPurchaseReportRow
    {
        public string PurchaseId { get; init; } = "";

        public string PurchaseDate { get; init; } = "";

        public string RollBackDate { get; init; } = "";

        public string SupplierName { get; init; } = "";

        public double AmountReturned { get; init; }

        public string CancelReason { get; init; } = "";

        public string UserName { get; init; } = "";

        /// <summary>
        /// A blank supplier name shows as an em dash, so the column is never empty.
        /// </summary>
        public string ListLine =>
            $"{PurchaseId}  ·  {RollBackDate}  ·  {(string.IsNullOrWhiteSpace(SupplierName) ? "—" : SupplierName)}  ·  {CurrencyFormatter.Format(AmountReturned)}";
    }

    /// <summary>
    /// A discounted sale, with the discount split into header and line parts.
    /// </summary>
    public sealed class DiscountSaleReportRow
    {
        public string SalesId { get; init; } = "";

        public string SalesDate { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public double HeaderDiscount { get; init; }

        public double LineDiscount { get; init; }

        public double TotalDiscount { get; init; }

        public double GrandTotal { get; init; }

        public string ListLine =>
            $"{SalesId}  ·  {SalesDate}  ·  Discount {CurrencyFormatter.Format(TotalDiscount)}  ·  Total {CurrencyFormatter.Format(GrandTotal)}";

        /// <summary>
        /// When the header and line discounts differ by no more than 0.011, they count as equal and
        /// one combined discount is shown; otherwise both are listed. For example, 10 and 10.005
        /// differ by 0.005 and give the single form, while 10 and 0 list both. A NaN difference
        /// fails the comparison and also lists both.
        /// </summary>
        public string DiscountDetailLine => !(Math.Abs(HeaderDiscount - LineDiscount) <= 0.011)
            ? $"Customer: {CustomerName}  ·  Header disc {CurrencyFormatter.Format(HeaderDiscount)}  ·  Line disc {CurrencyFormatter.Format(LineDiscount)}"
            : $"Customer: {CustomerName}  ·  Discount {CurrencyFormatter.Format(TotalDiscount)}";
    }

    /// <summary>
    /// One bill or bill line in the tax payable report: bill amount, tax collected, purchase tax,
    /// the payable figure and an optional GST split.
    /// </summary>
    public sealed class TaxPayableLine
    {
        public string BillNo { get; init; } = "";

        public string BillDate { get; init; } = "";

        public string LineDescription { get; init; } = "";

        public double BillAmount { get; init; }

        public double TaxAmount { get; init; }

        public double PurchaseTax { get; init; }

        public double TaxPayable { get; init; }

        public double Cgst { get; init; }

        public double Sgst { get; init; }

        public double Igst { get; init; }

        public bool HasGstSplit => Cgst > 0 || Sgst > 0 || Igst > 0;

        /// <summary>
        /// Adds the line description after the bill number only when the description is not blank.
        /// </summary>
        public string DisplayTitle => !string.IsNullOrWhiteSpace(LineDescription)
            ? BillNo + "  ·  " + LineDescription
            : BillNo;

        /// <summary>
        /// Empty when no GST component is positive, so a view can hide the line by checking for an
        /// empty string.
        /// </summary>
        public string GstDetailLine => !HasGstSplit
            ? ""
            : $"CGST {CurrencyFormatter.Format(Cgst)}  ·  SGST {CurrencyFormatter.Format(Sgst)}  ·  IGST {CurrencyFormatter.Format(Igst)}";

        public string ListLine =>
            $"{DisplayTitle}  ·  {BillDate}  ·  Bill {CurrencyFormatter.Format(BillAmount)}  ·  Tax {CurrencyFormatter.Format(TaxAmount)}  ·  Payable {CurrencyFormatter.Format(TaxPayable)}";

        public string BillDateAmountLine =>
            "Date " + BillDate + "  ·  Bill " + CurrencyFormatter.Format(BillAmount);
    }

    public sealed class TaxPayableTotals
    {
        public string Label { get; init; } = "";

        public double BillAmount { get; init; }

        public double TaxAmount { get; init; }

        public double PurchaseTax { get; init; }

        public double TaxPayable { get; init; }
    }

    /// <summary>
    /// Item sales lines and service lines are kept apart, each with its own totals, plus grand and
    /// overall totals and a flag for whether to show section totals.
    /// </summary>
    public sealed class TaxPayableReport
    {
        public IReadOnlyList<TaxPayableLine> ItemSalesLines { get; init; } = Array.Empty<TaxPayableLine>();

        public IReadOnlyList<TaxPayableLine> ServiceLines { get; init; } = Array.Empty<TaxPayableLine>();

        /// <summary>
        /// Counts both sections together. For example, 3 item lines and 2 service lines give 5.
        /// </summary>
        public int TotalLineCount => ItemSalesLines.Count + ServiceLines.Count;

        public TaxPayableTotals ItemSalesTotals { get; init; } = new();

        public TaxPayableTotals ServiceTotals { get; init; } = new();

        public TaxPayableTotals GrandTotals { get; init; } = new();

        public TaxPayableTotals OverallTotals { get; init; } = new();

        public bool ShowSectionTotals { get; init; }
    }

    /// <summary>
    /// Counts of purchases, service transactions and miscellaneous entries for one period.
    /// </summary>
    public sealed class PosStatisticsSummary
    {
        public string PeriodLabel { get; init; } = "";

        public int PurchaseCount { get; init; }

        public int CancelledPurchaseCount { get; init; }

        public int DiscountPurchaseCount { get; init; }

        public int ServiceTransactionCount { get; init; }

        public int CancelledServiceTransactionCount { get; init; }

        public int MiscTransactionCount { get; init; }

        public int MiscIncomeCount { get; init; }

        public int MiscExpenseCount { get; init; }
    }

    /// <summary>
    /// One refund paid to a customer, tied to an account and an event.
    /// </summary>
    public sealed class CustomerRefundRow
    {
        public string AccountId { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public string EventDate { get; init; } = "";

        public string EventId { get; init; } = "";

        public string Description { get; init; } = "";

        public double AmountPaid { get; init; }

        /// <summary>
        /// Begins with the event date rather than an id, so a list sorted by this text groups
        /// entries by date.
        /// </summary>
        public string ListLine =>
            $"{EventDate}  ·  {CustomerName}  ·  {EventId}  ·  {CurrencyFormatter.Format(AmountPaid)}";
    }

    /// <summary>
    /// One sales bill as prepared for tax e-filing: buyer identity, state, supply type, section and
    /// amounts.
    /// </summary>
    public sealed class EFilingSalesLine
    {
        public string BillNo { get; init; } = "";

        public string BillDate { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public string BuyerGstin { get; init; } = "";

        public string BuyerState { get; init; } = "";

        public string SupplyType { get; init; } = "";

        public string Section { get; init; } = "";

        public double TaxableValue { get; init; }

        public double TaxAmount { get; init; }

        public double GrandTotal { get; init; }

        /// <summary>
        /// Builds the buyer line from whichever parts exist. A GSTIN of exactly "---" prints as
        /// "GSTIN —", and a blank GSTIN adds nothing. For example, "---" with state KA and a blank
        /// supply type gives "GSTIN —  ·  KA".
        /// </summary>
        public string BuyerDetailLine
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(BuyerGstin) && BuyerGstin != "---")
                {
                    parts.Add("GSTIN " + BuyerGstin);
                }
                else if (BuyerGstin == "---")
                {
                    parts.Add("GSTIN —");
                }

                if (!string.IsNullOrWhiteSpace(BuyerState))
                {
                    parts.Add(BuyerState);
                }

                if (!string.IsNullOrWhiteSpace(SupplyType))
                {
                    parts.Add(SupplyType);
                }

                return parts.Count > 0 ? string.Join("  ·  ", parts) : "";
            }
        }

        /// <summary>
        /// True when at least one buyer part exists, including the "---" GSTIN marker.
        /// </summary>
        public bool HasBuyerDetail => !string.IsNullOrWhiteSpace(BuyerDetailLine);

        /// <summary>
        /// Section, date and customer are added only when not blank, but the three money parts are
        /// always added, so this line is never empty.
        /// </summary>
        public string ListLine
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(Section))
                {
                    parts.Add(Section);
                }

                if (!string.IsNullOrWhiteSpace(BillDate))
                {
                    parts.Add(BillDate);
                }

                if (!string.IsNullOrWhiteSpace(CustomerName))
                {
                    parts.Add(CustomerName);
                }

                parts.Add("Taxable " + CurrencyFormatter.Format(TaxableValue));
                parts.Add("Tax " + CurrencyFormatter.Format(TaxAmount));
                parts.Add("Total " + CurrencyFormatter.Format(GrandTotal));
                return string.Join("  ·  ", parts);
            }
        }
    }

    /// <summary>
    /// One row of GST outward-supply data. ReverseCharge defaults to "N" and InvoiceType to
    /// "Regular" when a builder does not set them.
    /// </summary>
    public sealed class Gstr1Line
    {
        public string Section { get; init; } = "";

        public string BuyerGstin { get; init; } = "";

        public string BuyerName { get; init; } = "";

        public string InvoiceNo { get; init; } = "";

        public string InvoiceDate { get; init; } = "";

        public string PlaceOfSupply { get; init; } = "";

        public string ReverseCharge { get; init; } = "N";

        public string InvoiceType { get; init; } = "Regular";

        public string ShopGstin { get; init; } = "";

        public string HsnOrSac { get; init; } = "";

        public double InvoiceValue { get; init; }

        public double TaxRate { get; init; }

        public double TaxableValue { get; init; }

        public double CessAmount { get; init; }

        public double CgstAmount { get; init; }

        public double SgstAmount { get; init; }

        public double IgstAmount { get; init; }

        public string ListLine =>
            $"{Section}  ·  {InvoiceNo}  ·  {InvoiceDate}  ·  {BuyerName}  ·  Taxable {CurrencyFormatter.Format(TaxableValue)}";
    }

    /// <summary>
    /// Bill counts, taxable values, tax and totals for sales, services and purchases over one
    /// filing period.
    /// </summary>
    public sealed class EFilingSummaryReport
    {
        public string PeriodLabel { get; init; } = "";

        public int SalesBillCount { get; init; }

        public double SalesTaxableValue { get; init; }

        public double SalesTaxAmount { get; init; }

        public double SalesGrandTotal { get; init; }

        public int ServiceBillCount { get; init; }

        public double ServiceTaxableValue { get; init; }

        public double ServiceTaxAmount { get; init; }

        public double ServiceGrandTotal { get; init; }

        public int PurchaseBillCount { get; init; }

        public double PurchaseTaxableValue { get; init; }

        public double PurchaseTaxAmount { get; init; }

        public double PurchaseGrandTotal { get; init; }
    }

    /// <summary>
    /// One service transaction for reports. Status is a raw integer, turned into text by
    /// ServiceTransactionStatus.ToText.
    /// </summary>
    public sealed class ServiceTransactionReportRow
    {
        public string TransactionId { get; init; } = "";

        public string TransactionDate { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public int Status { get; init; }

        public double GrossAmount { get; init; }

        public double DiscountAmount { get; init; }

        public double NetAmount { get; init; }

        public double TaxAmount { get; init; }

        public double GrandTotal { get; init; }

        public double Advance { get; init; }

        public double Balance { get; init; }

        public string StatusText => ServiceTransactionStatus.ToText(Status);

        /// <summary>
        /// Shows the customer id when the name is blank.
        /// </summary>
        public string ListLine =>
            $"{TransactionId}  ·  {(string.IsNullOrWhiteSpace(CustomerName) ? CustomerId : CustomerName)}  ·  {TransactionDate}  ·  {StatusText}";

        public string DetailLine =>
            $"Gross {CurrencyFormatter.Format(GrossAmount)}  ·  Disc {CurrencyFormatter.Format(DiscountAmount)}  ·  Tax {CurrencyFormatter.Format(TaxAmount)}  ·  Total {CurrencyFormatter.Format(GrandTotal)}  ·  Balance {CurrencyFormatter.Format(Balance)}";
    }

    /// <summary>
    /// One taxed service line, with optional function date, time and venue details.
    /// </summary>
    public sealed class ServiceTransactionTaxReportRow
    {
        public string ServiceName { get; init; } = "";

        public string TransactionId { get; init; } = "";

        public string TransactionDate { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public int Quantity { get; init; }

        public double Amount { get; init; }

        public double TaxRate { get; init; }

        public double TotalTax { get; init; }

        public double Cgst { get; init; }

        public double Sgst { get; init; }

        public double Igst { get; init; }

        public string FunctionDate { get; init; } = "";

        public string FunctionTime { get; init; } = "";

        public string Venue { get; init; } = "";

        /// <summary>
        /// Amount is the taxable value (TaxDetailLine labels it "Taxable"), so the total adds the
        /// tax on top. For example, 1000 plus 180 tax gives 1180.
        /// </summary>
        public double LineTotal => Amount + TotalTax;

        public string ListLine =>
            $"{ServiceName}  ·  {TransactionId}  ·  Qty {Quantity}  ·  {CurrencyFormatter.Format(LineTotal)}";

        public string TaxDetailLine =>
            $"Tax {TaxRate:0.##}%  ·  Taxable {CurrencyFormatter.Format(Amount)}  ·  Tax {CurrencyFormatter.Format(TotalTax)}";

        /// <summary>
        /// Unlike TaxPayableLine, this has no empty case: all three GST amounts are printed even
        /// when they are zero.
        /// </summary>
        public string GstDetailLine =>
            $"CGST {CurrencyFormatter.Format(Cgst)}  ·  SGST {CurrencyFormatter.Format(Sgst)}  ·  IGST {CurrencyFormatter.Format(Igst)}";

        /// <summary>
        /// Trims each present part and joins them; it returns an empty string when date, time and
        /// venue are all blank.
        /// </summary>
        public string FunctionDetailLine
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(FunctionDate))
                {
                    parts.Add(FunctionDate.Trim());
                }

                if (!string.IsNullOrWhiteSpace(FunctionTime))
                {
                    parts.Add(FunctionTime.Trim());
                }

                if (!string.IsNullOrWhiteSpace(Venue))
                {
                    parts.Add(Venue.Trim());
                }

                return parts.Count > 0 ? string.Join("  ·  ", parts) : "";
            }
        }

        public bool HasFunctionDetail => !string.IsNullOrWhiteSpace(FunctionDetailLine);
    }

    /// <summary>
    /// One service due for delivery, with its delivery date and optional function details.
    /// </summary>
    public sealed class ServiceDeliveryReportRow
    {
        public string TransactionId { get; init; } = "";

        public string DateDelivery { get; init; } = "";

        public string ServiceName { get; init; } = "";

        public string CustomerId { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public int Quantity { get; init; }

        public double Amount { get; init; }

        public string FunctionDate { get; init; } = "";

        public string FunctionTime { get; init; } = "";

        public string Venue { get; init; } = "";

        public string ListLine =>
            $"{ServiceName}  ·  {TransactionId}  ·  Delivery {DateDelivery}";

        /// <summary>
        /// Trim removes the trailing space left by a blank FunctionTime. For example, date D with a
        /// blank time gives "Fn D" instead of "Fn D ".
        /// </summary>
        public string DetailLine =>
            $"{(string.IsNullOrWhiteSpace(CustomerName) ? CustomerId : CustomerName)}  ·  Qty {Quantity}  ·  {CurrencyFormatter.Format(Amount)}  ·  Fn {FunctionDate} {FunctionTime}".Trim();
    }

    /// <summary>
    /// Result of saving a bill. Ok sets Success and SalesId, Fail sets ErrorMessage, and the field
    /// left unset stays null.
    /// </summary>
    public sealed class SaveBillResult
    {
        public bool Success { get; init; }

        public string? SalesId { get; init; }

        public string? ErrorMessage { get; init; }

        public static SaveBillResult Ok(string salesId) =>
            new() { Success = true, SalesId = salesId };

        public static SaveBillResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }

    /// <summary>
    /// Result of loading a bill for editing. On Fail, Header is null and Lines stays the empty
    /// array, so callers should check Success before using Header.
    /// </summary>
    public sealed class LoadSalesBillResult
    {
        public bool Success { get; init; }

        public SalesHeaderDraft? Header { get; init; }

        public IReadOnlyList<SalesLineDraft> Lines { get; init; } = Array.Empty<SalesLineDraft>();

        public string? ErrorMessage { get; init; }

        public static LoadSalesBillResult Ok(
            SalesHeaderDraft header,
            IReadOnlyList<SalesLineDraft> lines) =>
            new() { Success = true, Header = header, Lines = lines };

        public static LoadSalesBillResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }
}
