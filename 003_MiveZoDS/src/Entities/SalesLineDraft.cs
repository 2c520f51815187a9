/*
 * Immutable sale line that carries a single TaxRate and TotalTax alongside a per-category
 * ItemTaxRate breakdown, with no code linking the two. Unit defaults to "Pcs". TaxRates defaults
 * to a shared empty array, so it is non-null unless explicitly set to null.
 */
using System;
using System.Collections.Generic;

namespace MiveZo.DS.Entities
{
    public sealed class SalesLineDraft
    {
        public string ItemId { get; init; } = "";
        public string ItemName { get; init; } = "";
        public string CategoryName { get; init; } = "";
        public string Unit { get; init; } = "Pcs";
        public double Price { get; init; }
        public double Quantity { get; init; }
        public double LineGross { get; init; }
        public double TotalPrice { get; init; }
        public double TaxRate { get; init; }
        public double TotalTax { get; init; }
        public double CessAmount { get; init; }
        public double Discount { get; init; }
        public bool TrackQuantity { get; init; }
        public IReadOnlyList<ItemTaxRate> TaxRates { get; init; } = Array.Empty<ItemTaxRate>();
    }
}
