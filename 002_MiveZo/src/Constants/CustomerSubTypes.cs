/*
 * Defines the customer report subtypes as display strings, lists them in menu order, and maps each
 * to a description and a hint. Supplier List sits in this group alongside the customer reports.
 * Unknown values get an empty description and the default hint.
 */
namespace MiveZo.Constants;

public static class CustomerSubTypes
{
    public const string CustomerList = "Customer List";
    public const string CustomerReceivables = "Customer Receivables";
    public const string RefundDetails = "Refund Details";
    public const string SupplierList = "Supplier List";

    public static IReadOnlyList<string> All { get; } =
        [CustomerList, CustomerReceivables, RefundDetails, SupplierList];

    public static string GetDescription(string subType)
    {
        return subType switch
        {
            CustomerList => "Customer list with contact details and balances.",
            CustomerReceivables => "Customers with outstanding receivable balances (Balance > 0), highest first.",
            RefundDetails => "Customer refund transaction details.",
            SupplierList => "Supplier list with contact details and balances.",
            _ => ""
        };
    }

    /// <summary>
    /// The receivables entry returns a note about the dashboard full list instead of a phase label.
    /// </summary>
    public static string GetPhaseHint(string subType)
    {
        return subType switch
        {
            CustomerList => "Implemented: Phase 8a",
            CustomerReceivables => "Full receivables list (dashboard Show Full List)",
            RefundDetails => "Implemented: Phase 8f",
            SupplierList => "Implemented: Phase 9b",
            _ => "See ROADMAP.md"
        };
    }
}
