/*
 * Defines the main report menu: eight report names in display order, each paired with a
 * user-facing description and a phase hint by two switch lookups. The constant strings serve both
 * as menu labels and as switch keys, so renaming one changes the displayed text and the match
 * together. Several descriptions tell the user to choose an option below, and those options are
 * held in the sub-type classes such as TaxSubTypes and TransactionSubTypes.
 */
namespace MiveZo.Constants;

/// <summary>Main report menu.</summary>
public static class ReportTypes
{
    public const string DailySummary = "Daily Summary";
    public const string PrintPosReceipts = "Print POS Receipts";
    public const string AccountsSummary = "Accounts Summary";
    public const string Tax = "Tax";
    public const string Statistics = "Statistics";
    /// <summary>
    /// The pipe character in this value is literal label text, and the switches match it as-is; it
    /// is not a separator.
    /// </summary>
    public const string Customer = "Customer | Supplier";
    public const string Inventory = "Inventory";
    public const string Transaction = "Transaction";

    public static IReadOnlyList<string> All { get; } =
    [
        DailySummary,
        PrintPosReceipts,
        AccountsSummary,
        Tax,
        Statistics,
        Customer,
        Inventory,
        Transaction
    ];

    /// <summary>
    /// Matching is exact and case-sensitive, as with any string switch. An unrecognised type
    /// returns a placeholder message instead of empty text, unlike the sub-type classes, which
    /// return an empty string.
    /// </summary>
    public static string GetDescription(string type) => type switch
    {
        DailySummary => "Daily counts and totals: sales, service, misc, stock, purchases, and profit.",
        PrintPosReceipts => "Reprint or share POS receipts. Choose Sales, Quotation, or Service Transaction below.",
        AccountsSummary => "Account summary report. Choose Daily, Monthly, Annual, or Specific Period below.",
        Tax => "Tax and e-filing reports. Choose Tax Payable, E-filing Sales, or E-filing Summary below.",
        Statistics => "POS statistics. Choose Monthly or Annual below.",
        Customer => "Customer and supplier reports. Choose Customer List, Customer Receivables, Refund Details, or Supplier List below.",
        Inventory => "Inventory reports. Choose Stock List or Reorder List below.",
        Transaction => "Transaction reports — sales, service transactions, misc income/expense, and deliveries.",
        _ => "Report placeholder — implementation pending."
    };

    /// <summary>
    /// Returns a short implementation-status note for each report. Unknown types get the roadmap
    /// pointer, the same fallback the sub-type classes use.
    /// </summary>
    public static string GetPhaseHint(string type) => type switch
    {
        DailySummary => "Implemented: Phase 6b; service/misc amounts: Phase C",
        PrintPosReceipts => "Sales/Quotation: Phase 7c; Service Transaction: Phase B",
        AccountsSummary => "Sales: Phase 6b–8f; service/purchase/misc: Phase C",
        Tax => "Tax Payable: Phase 8b; service GST lines + e-filing: Phase C",
        Statistics => "Purchases: Phase 8f; service/misc stats: Phase C",
        Customer => "Customer / Supplier List & Receivables: Phase 8a–9b; Refund Details: Phase 8f",
        Inventory => "Stock List: Phase 7d; Reorder List: Phase 6a",
        Transaction => "Sales List: Phase 7c; Service reports: Phase A; Cancelled/Discount: Phase 8c; Misc summary: Phase C",
        _ => "See ROADMAP.md"
    };
}
