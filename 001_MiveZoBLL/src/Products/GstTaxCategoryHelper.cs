using System;
using System.Collections.Generic;
using System.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Products;

/// <summary>
/// Maps item-wise GST rates and GST Cess to the correct category assignment rows.
/// </summary>
public static class GstTaxCategoryHelper
{
    /// <summary>Cess category id prefix (paired with the SGST, CGST, or IGST parent category).</summary>
    public const string CessPrefix = "Cess";

    private static readonly string[] SlotTokens = { "SGST", "CGST", "IGST" };

    /// <summary>
    /// Returns SGST, CGST, and IGST categories in a stable order for rate mapping.
    /// </summary>
    public static IReadOnlyList<TaxCategoryInfo> OrderGstCategories(IReadOnlyList<TaxCategoryInfo> categories)
        => ResolveGstSlots(categories, null);

    /// <summary>
    /// Resolves the SGST, CGST, and IGST category ids.
    /// </summary>
    public static (string? SgstId, string? CgstId, string? IgstId) ResolveSlotParentIds(
        IReadOnlyList<TaxCategoryInfo> categories,
        IReadOnlyList<ItemTaxRate>? itemTaxRates)
    {
        IReadOnlyList<TaxCategoryInfo> gstCategories = ResolveGstSlots(categories, itemTaxRates);
        return (
            gstCategories.ElementAtOrDefault(0)?.Id,
            gstCategories.ElementAtOrDefault(1)?.Id,
            gstCategories.ElementAtOrDefault(2)?.Id);
    }

    /// <summary>
    /// Resolves SGST, CGST, and IGST categories by matching names on each item-wise tax row.
    /// </summary>
    public static IReadOnlyList<TaxCategoryInfo> ResolveGstSlots(
        IReadOnlyList<TaxCategoryInfo> categories,
        IReadOnlyList<ItemTaxRate>? itemTaxRates)
    {
        if (categories.Count == 0 && (itemTaxRates == null || itemTaxRates.Count == 0))
            return Array.Empty<TaxCategoryInfo>();

        var slots = new List<TaxCategoryInfo>();
        foreach (string token in SlotTokens)
        {
            // Stored categories win over item rate rows; a rate row only fills a slot whose token
            // matched no category name.
            TaxCategoryInfo? slot = FindCategoryByToken(categories, token)
                ?? FindCategoryFromItemRates(itemTaxRates, token);

            // A category whose name holds two tokens could fill two slots; the id check keeps it
            // once, leaving the later slot empty.
            if (slot != null && slots.All(existing => !existing.Id.Equals(slot.Id, StringComparison.OrdinalIgnoreCase)))
                slots.Add(slot);
        }

        // Only a full set of three keeps the SGST, CGST, IGST order; every fallback below may
        // return categories in table order.
        if (slots.Count == 3)
            return slots;

        var gstOnly = categories.Where(category => string.Equals(category.TaxType, "GST", StringComparison.OrdinalIgnoreCase)).ToList();
        // Categories tagged GST are preferred only when there are at least three of them;
        // otherwise the whole table is used.
        IReadOnlyList<TaxCategoryInfo> source = gstOnly.Count >= 3 ? gstOnly : categories;
        if (source.Count >= 3)
            return source.Take(3).Where(category => !string.IsNullOrWhiteSpace(category.Id)).ToList();

        // With fewer than three candidates, any name-matched slots win; otherwise the short source
        // list is returned as is, possibly holding non-GST or cess rows.
        return slots.Count > 0 ? slots : source;
    }

    /// <summary>
    /// Builds the stored cess category id for a given parent category id.
    /// </summary>
    public static string BuildCessCategoryId(string parentCategoryId)
        => CessPrefix + parentCategoryId;

    /// <summary>
    /// Gets the GST slot parent id from a stored cess category id, or null when not a cess row.
    /// </summary>
    public static string? ParentIdFromCessCategoryId(string taxCategoryId)
    {
        if (!taxCategoryId.StartsWith(CessPrefix, StringComparison.OrdinalIgnoreCase))
            return null;

        // The match is case-insensitive but the prefix length is fixed, so "CESS12" and "Cess12"
        // both give "12".
        return taxCategoryId[CessPrefix.Length..];
    }

    /// <summary>
    /// Resolves whether a cess row belongs under SGST, CGST, or IGST.
    /// </summary>
    public static string? CessSlotTokenForParent(
        string parentId,
        IReadOnlyList<ItemTaxRate> itemTaxRates,
        IReadOnlyList<TaxCategoryInfo> categories)
    {
        // A blank parent cannot match any slot.
        if (string.IsNullOrWhiteSpace(parentId))
            return null;

        ItemTaxRate? taxRate = itemTaxRates.FirstOrDefault(rate =>
            !IsCessRate(rate)
            && rate.TaxCategoryId.Equals(parentId, StringComparison.OrdinalIgnoreCase));

        if (taxRate != null)
        {
            // The parent row's own name decides first, checked in SGST, CGST, IGST order.
            foreach (string token in SlotTokens)
            {
                if (taxRate.TaxCategoryName.Contains(token, StringComparison.OrdinalIgnoreCase))
                    return token;
            }

            // Only reached when the parent row's name holds no token, so these name matches point
            // at other rows and compare by id.
            ItemTaxRate? sgstRate = itemTaxRates.FirstOrDefault(rate => !IsCessRate(rate) && rate.TaxCategoryName.Contains("SGST", StringComparison.OrdinalIgnoreCase));
            ItemTaxRate? cgstRate = itemTaxRates.FirstOrDefault(rate => !IsCessRate(rate) && rate.TaxCategoryName.Contains("CGST", StringComparison.OrdinalIgnoreCase));
            ItemTaxRate? igstRate = itemTaxRates.FirstOrDefault(rate => !IsCessRate(rate) && rate.TaxCategoryName.Contains("IGST", StringComparison.OrdinalIgnoreCase));

            if (sgstRate != null && parentId.Equals(sgstRate.TaxCategoryId, StringComparison.OrdinalIgnoreCase))
                return "SGST";
            if (cgstRate != null && parentId.Equals(cgstRate.TaxCategoryId, StringComparison.OrdinalIgnoreCase))
                return "CGST";
            if (igstRate != null && parentId.Equals(igstRate.TaxCategoryId, StringComparison.OrdinalIgnoreCase))
                return "IGST";
        }

        (string? sgstId, string? cgstId, string? igstId) = ResolveSlotParentIds(categories, itemTaxRates);
        if (!string.IsNullOrEmpty(sgstId) && parentId.Equals(sgstId, StringComparison.OrdinalIgnoreCase))
            return "SGST";
        if (!string.IsNullOrEmpty(cgstId) && parentId.Equals(cgstId, StringComparison.OrdinalIgnoreCase))
            return "CGST";
        if (!string.IsNullOrEmpty(igstId) && parentId.Equals(igstId, StringComparison.OrdinalIgnoreCase))
            return "IGST";

        return null;
    }

    private static TaxCategoryInfo? FindCategoryByToken(IReadOnlyList<TaxCategoryInfo> categories, string token)
    {
        return categories.FirstOrDefault(category => ContainsToken(category.Name, token));
    }

    private static TaxCategoryInfo? FindCategoryFromItemRates(IReadOnlyList<ItemTaxRate>? itemTaxRates, string token)
    {
        if (itemTaxRates == null)
            return null;

        // Cess rows are skipped so a name such as "SGST Cess" cannot stand in for the SGST parent.
        ItemTaxRate? match = itemTaxRates.FirstOrDefault(rate =>
            !IsCessRate(rate)
            && rate.TaxCategoryName.Contains(token, StringComparison.OrdinalIgnoreCase));

        return match != null
            ? new TaxCategoryInfo(match.TaxCategoryId, match.TaxCategoryName, "GST")
            : null;
    }

    /// <summary>
    /// Returns true when the rate row is a cess line.
    /// </summary>
    public static bool IsCessRate(ItemTaxRate rate)
        => rate.TaxCategoryId.Contains(CessPrefix, StringComparison.OrdinalIgnoreCase)
            || rate.TaxCategoryName.Contains("CESS", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsToken(string name, string token)
        => name.Contains(token, StringComparison.OrdinalIgnoreCase)
            && !name.Contains("CESS", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// GST cess rates selected on the product editor modal.
/// </summary>
/// <param name="SgstCessRate">SGST cess percentage (stored under the SGST cess category).</param>
/// <param name="CgstCessRate">CGST cess percentage (stored under the CGST cess category).</param>
/// <param name="IgstCessRate">IGST cess percentage (stored under the IGST cess category).</param>
public sealed record GstCessSaveOptions(
    double SgstCessRate,
    double CgstCessRate,
    double IgstCessRate);
