/*
 * Immutable tax category whose TaxType is kept as a free-form string.
 */
namespace MiveZo.DS.Entities;

public sealed record TaxCategoryInfo(string Id, string Name, string TaxType);
