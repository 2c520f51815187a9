/*
 * Shapes for saving and loading quotations and hold bills. A header and its lines are held as
 * drafts. A save result carries the new quotation id or an error, and a load result carries the
 * header and lines or an error. The drafts hold fixed double amounts, with defaults for the pay
 * type, receipt type and unit.
 */
using System;
using System.Collections.Generic;

namespace MiveZo.DS.Entities
{
    /// <summary>
    /// A quotation (or hold bill) header; the same fields as SalesHeaderDraft keyed by
    /// QuotationId, with a title and without the amount paid or the customer balance.
    /// </summary>
    public sealed class QuotationHeaderDraft
    {
        public string QuotationId { get; init; } = "";
        public string QuotationTitle { get; init; } = "";
        public string SalesDate { get; init; } = "";
        public string CustomerId { get; init; } = "";
        /// <summary>
        /// Header amounts are stored values; nothing here derives GrandTotal from the other
        /// amounts.
        /// </summary>
        public double GrossAmount { get; init; }
        public double DiscountAmount { get; init; }
        public double DiscountPercent { get; init; }
        public double NetAmount { get; init; }
        public double TaxAmount { get; init; }
        public double GrandTotal { get; init; }
        public double CessAmount { get; init; }
        public double HandlingCharges { get; init; }
        public string PayType { get; init; } = "Cash";
        public string UserName { get; init; } = "";
        public string CustomerState { get; init; } = "";
        public string ReceiptType { get; init; } = "Basic Receipt";
    }

    public sealed class QuotationLineDraft
    {
        public string ItemId { get; init; } = "";
        public string ItemName { get; init; } = "";
        public string CategoryName { get; init; } = "";
        public string Unit { get; init; } = "Pcs";
        public double Price { get; init; }
        public double Quantity { get; init; }
        public double TotalPrice { get; init; }
        public double TaxRate { get; init; }
        public double TotalTax { get; init; }
        public double Discount { get; init; }
        public double CessAmount { get; init; }
    }

    public sealed class SaveQuotationResult
    {
        public bool Success { get; init; }

        public string? QuotationId { get; init; }

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Only the field for its own outcome is set: QuotationId on Ok and ErrorMessage on Fail.
        /// </summary>
        public static SaveQuotationResult Ok(string quotationId) =>
            new() { Success = true, QuotationId = quotationId };

        public static SaveQuotationResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }

    /// <summary>On failure Header is null and Lines is empty, never null.</summary>
    public sealed class LoadQuotationResult
    {
        public bool Success { get; init; }

        public QuotationHeaderDraft? Header { get; init; }

        public IReadOnlyList<QuotationLineDraft> Lines { get; init; } = Array.Empty<QuotationLineDraft>();

        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Ok leaves ErrorMessage null and stores the header and lines as given.
        /// </summary>
        public static LoadQuotationResult Ok(QuotationHeaderDraft header, IReadOnlyList<QuotationLineDraft> lines) =>
            new() { Success = true, Header = header, Lines = lines };

        public static LoadQuotationResult Fail(string message) =>
            new() { Success = false, ErrorMessage = message };
    }
}
