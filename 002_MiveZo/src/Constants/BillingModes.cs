/*
 * Defines the billing screen modes as display labels and lists them for selection.
 */
namespace MiveZo.Constants;

public static class BillingModes
{
    /// <summary>
    /// Each value is both the text shown and the key compared elsewhere, so changing a label
    /// changes what matches it.
    /// </summary>
    public const string PosSalesCheckout = "POS Sales Checkout";
    public const string PosPurchaseCheckout = "POS Purchase Checkout";
    public const string MiscIncomeExpense = "Misc Income / Expense";
    public const string IssueQuotation = "Issue Quotation";
    public const string SalesCheckoutQuotation = "Sales Checkout (Quotation)";
    public const string CancelSales = "Cancel Sales";
    public const string CancelPurchase = "Cancel Purchase";
    public const string RetrieveHoldBill = "Retrieve Hold Bill";
    public const string AcceptPayment = "Accept Payment";
    public const string RefundToCustomer = "Refund to Customer";
    public const string SupplierPaymentSettlement = "Supplier Payment Settlements";
    public const string TransactionMaster = "POS Service Transaction | Checkout";
    public const string Gstr1Wizard = "GSTR | E-Filing Wizard";
    public const string UploadSummaryReports = "Upload Summary Reports to Server";

    /// <summary>
    /// All fourteen modes appear once, but not in declaration order: the service transaction
    /// checkout comes second, right after sales checkout. This list, not the field order, sets the
    /// order a consumer presents.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        PosSalesCheckout,
        TransactionMaster,
        PosPurchaseCheckout,
        MiscIncomeExpense,
        IssueQuotation,
        SalesCheckoutQuotation,
        CancelSales,
        CancelPurchase,
        RetrieveHoldBill,
        AcceptPayment,
        RefundToCustomer,
        SupplierPaymentSettlement,
        Gstr1Wizard,
        UploadSummaryReports
    ];
}
