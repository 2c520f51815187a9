/*
 * Defines the nine transaction report choices shown in the sub-menu, in the order All lists them,
 * and maps each to a one-line description and an implementation hint. Every constant appears once
 * in All and once in each switch. Adding a report therefore means updating all three places;
 * otherwise the new entry shows an empty description and the roadmap pointer.
 */
namespace MiveZo.Constants;

/// <summary>Transaction report sub-menu.</summary>
public static class TransactionSubTypes
{
    public const string SalesList = "Sales List";
    public const string ServiceTransactionList = "Service Transaction List";
    public const string CancelledServiceTransactions = "Cancelled Service Transactions";
    public const string ServiceTaxReport = "Service Tax Report";
    public const string ServicesToBeDelivered = "Services to be Delivered";
    public const string CancelledSales = "Cancelled Sales";
    public const string CancelledPurchases = "Cancelled Purchases";
    public const string DiscountSales = "Discount Sales";
    /// <summary>
    /// The pipe in this label is literal text and is matched as-is by both switches.
    /// </summary>
    public const string MiscIncomeExpense = "Misc Income | Expense";

    public static IReadOnlyList<string> All { get; } =
    [
        SalesList,
        ServiceTransactionList,
        CancelledServiceTransactions,
        ServiceTaxReport,
        ServicesToBeDelivered,
        CancelledSales,
        CancelledPurchases,
        DiscountSales,
        MiscIncomeExpense
    ];

    /// <summary>
    /// The match is exact and case-sensitive on the display string. For example, passing "sales
    /// list" in lower case falls to the default and returns an empty string.
    /// </summary>
    public static string GetDescription(string subType) => subType switch
    {
        SalesList => "Sales invoices for a selected date range.",
        ServiceTransactionList => "Service transaction headers (open and closed) for the selected transaction date range.",
        CancelledServiceTransactions => "Cancelled service transactions for the selected transaction date range.",
        ServiceTaxReport => "Line-level service tax breakdown with quantity, rate, and tax amounts.",
        ServicesToBeDelivered => "Service lines with delivery dates falling in the selected period.",
        CancelledSales => "Cancelled sales bills and rollback details.",
        CancelledPurchases => "Cancelled purchases and rollback details for the selected period.",
        DiscountSales => "Sales with header or line discounts in the selected period.",
        MiscIncomeExpense => "Miscellaneous income or expense transactions for the selected period.",
        _ => string.Empty
    };

    /// <summary>
    /// Most entries report a phase, but CancelledPurchases returns a plain label instead. Unknown
    /// values get the roadmap pointer, the same as in the other sub-type classes.
    /// </summary>
    public static string GetPhaseHint(string subType) => subType switch
    {
        SalesList => "Implemented: Phase 7c",
        ServiceTransactionList => "Implemented: Phase A",
        CancelledServiceTransactions => "Implemented: Phase A",
        ServiceTaxReport => "Implemented: Phase A",
        ServicesToBeDelivered => "Implemented: Phase A",
        CancelledSales => "Implemented: Phase 8c",
        CancelledPurchases => "Purchase rollback list",
        DiscountSales => "Implemented: Phase 8c",
        MiscIncomeExpense => "Implemented: Phase 9h",
        _ => "See ROADMAP.md"
    };
}
