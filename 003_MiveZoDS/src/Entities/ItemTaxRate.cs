/*
 * Immutable per-category tax entry recording a rate and its amount.
 */
namespace MiveZo.DS.Entities;
    public sealed record ItemTaxRate(string TaxCategoryId, string TaxCategoryName, double TaxRate, double TaxAmount);
