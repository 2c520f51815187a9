/*
 * Immutable snapshot of a sale's header: totals, payment, user and customer details. Nothing here
 * computes or checks one amount against another. Unset strings default to empty, except PayType,
 * which defaults to "Cash", and ReceiptType, which defaults to "Basic Receipt". SalesDate is kept
 * as a string.
 */
namespace MiveZo.DS.Entities
{
    public sealed class SalesHeaderDraft
    {
        public string SalesId { get; init; } = "";
        public string SalesDate { get; init; } = "";
        public string CustomerId { get; init; } = "";
        public double GrossAmount { get; init; }
        public double DiscountAmount { get; init; }
        public double DiscountPercent { get; init; }
        public double NetAmount { get; init; }
        public double TaxAmount { get; init; }
        public double GrandTotal { get; init; }
        public double CessAmount { get; init; }
        public double HandlingCharges { get; init; }
        public string PayType { get; init; } = "Cash";
        public double AmountPaid { get; init; }
        public string UserName { get; init; } = "";
        public string CustomerState { get; init; } = "";
        public string ReceiptType { get; init; } = "Basic Receipt";
        public double CustomerCurrentBalance { get; init; }
    }
}
