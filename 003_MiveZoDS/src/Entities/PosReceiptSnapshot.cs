using System;
using System.Collections.Generic;

namespace MiveZo.DS.Entities
{
    /// <summary>
    /// A saved (or unsaved) sale, quotation or purchase as the receipt builder reads it. Totals are
    /// the stored document totals; Lines is empty rather than null.
    /// </summary>
    public sealed class PosReceiptSnapshot
    {
        public string DocumentNo { get; init; } = "";
        public string DocumentDate { get; init; } = "";
        public string DocumentTitle { get; init; } = "";
        public string CustomerId { get; init; } = "";
        public string CustomerName { get; init; } = "";
        public string CustomerPhone { get; init; } = "";
        public string CustomerState { get; init; } = "";
        public string PaymentType { get; init; } = "";
        public string SalesPerson { get; init; } = "";
        /// <summary>Receipt type label, e.g. "Basic Receipt".</summary>
        public string ReceiptType { get; init; } = "";
        public string TaxTypeLabel { get; init; } = "";
        public double GrossAmount { get; init; }
        public double DiscountAmount { get; init; }
        public double NetAmount { get; init; }
        public double TaxAmount { get; init; }
        public double CessAmount { get; init; }
        public double HandlingCharges { get; init; }
        public double GrandTotal { get; init; }
        public double CgstAmount { get; init; }
        public double SgstAmount { get; init; }
        public double IgstAmount { get; init; }
        public double VatAmount { get; init; }
        public bool IsCancelled { get; init; }
        public int? SalesCategoryId { get; init; }
        public IReadOnlyList<PosReceiptLineSnapshot> Lines { get; init; } = Array.Empty<PosReceiptLineSnapshot>();
    }

    /// <summary>One receipt line; TotalPrice is the line's taxable (net) amount.</summary>
    public sealed class PosReceiptLineSnapshot
    {
        public string ItemId { get; init; } = "";
        public string ItemName { get; init; } = "";
        public string HsnOrSac { get; init; } = "";
        public string Unit { get; init; } = "";
        public double Price { get; init; }
        public double Quantity { get; init; }
        public double TotalPrice { get; init; }
        public double TaxRate { get; init; }
        public double TotalTax { get; init; }
        public double Discount { get; init; }
    }
}
