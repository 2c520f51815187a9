/*
 * Turns per-category tax totals from SM_POS_TAX_DESCRIPTION_TB into a SalesTaxBreakdown for one
 * sale, a set of sale IDs or a set of sale dates. Each query method builds SQL with quoted
 * literals and groups amounts by category. It runs the SQL through DatabaseUtils.GetRecords and
 * hands the first table to ReadAggregate. ReadAggregate passes each row to Classify, which adds
 * the amount to exactly one bucket of the shared breakdown.
 */
using System.Data;
using MiveZo.BLL.Utils;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Reports;

/// <summary>Reads SM_POS_TAX_DESCRIPTION rows into SGST/CGST/other buckets.</summary>
public static class SalesTaxBreakdownReader
{
    public static SalesTaxBreakdown ReadAggregate(DataTable? table)
    {
        var breakdown = new SalesTaxBreakdown();
        // A null or empty table gives a breakdown with every bucket left at its default.
        if (table is null || table.Rows.Count == 0)
            return breakdown;

        foreach (DataRow row in table.Rows)
        {
            var categoryId = Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "";
            var categoryName = Convert.ToString(row["TaxCategoryName"])?.Trim() ?? categoryId;
            // A missing, null or unparseable Amount reads as 0, which Classify then skips.
            var amount = ReadDouble(row, "Amount");

            Classify(categoryId, categoryName, amount, breakdown);
        }

        return breakdown;
    }

    public static SalesTaxBreakdown QueryForSales(DatabaseUtils db, string salesId)
    {
        // The ID is trimmed before the blank check and before quoting, so "  " returns an empty
        // breakdown without querying.
        salesId = salesId?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(salesId))
            return new SalesTaxBreakdown();

        var sql = $"""
            SELECT
              td.TaxCategoryId,
              COALESCE(c.TaxCategoryName, td.TaxCategoryId) AS TaxCategoryName,
              SUM(td.TotalTaxAmount) AS Amount
            FROM SM_POS_TAX_DESCRIPTION_TB td
            LEFT JOIN SM_POS_TAX_CATEGORY_TB c ON c.TaxCategoryId = td.TaxCategoryId
            WHERE td.SalesId = {SqlQuote(salesId)}
            GROUP BY td.TaxCategoryId, c.TaxCategoryName
            """;

        var ds = db.GetRecords("Result", sql);
        // If the result set has no tables, the method returns an empty breakdown instead of
        // throwing.
        return ds.Tables.Count > 0
            ? ReadAggregate(ds.Tables[0])
            : new SalesTaxBreakdown();
    }

    public static SalesTaxBreakdown QueryForSalesDates(
        DatabaseUtils db,
        IEnumerable<string> salesDateCandidates)
    {
        // The sequence is materialised once, so it is not enumerated again for the count check and
        // the IN list.
        var candidates = salesDateCandidates as IReadOnlyList<string>
            ?? salesDateCandidates.ToList();
        // Returning early avoids building an empty IN () clause, which is not valid SQL.
        if (candidates.Count == 0)
            return new SalesTaxBreakdown();

        var inList = string.Join(", ", candidates.Select(SqlQuote));
        // Unlike the ID queries, this one drops sales with Status 0 (a null Status counts as 1)
        // and any sale that has a row in SM_ROLLBACK_TB. SalesDate is trimmed on the database
        // side, but the candidates are used as given.
        var sql = $"""
            SELECT
              td.TaxCategoryId,
              COALESCE(c.TaxCategoryName, td.TaxCategoryId) AS TaxCategoryName,
              SUM(td.TotalTaxAmount) AS Amount
            FROM SM_POS_TAX_DESCRIPTION_TB td
            INNER JOIN SM_SALES_TB s ON s.SalesId = td.SalesId
            LEFT JOIN SM_POS_TAX_CATEGORY_TB c ON c.TaxCategoryId = td.TaxCategoryId
            WHERE TRIM(s.SalesDate) IN ({inList})
              AND COALESCE(s.Status, 1) <> 0
              AND NOT EXISTS (
                SELECT 1 FROM SM_ROLLBACK_TB r
                WHERE r.BillNo = s.SalesId
              )
            GROUP BY td.TaxCategoryId, c.TaxCategoryName
            """;

        var ds = db.GetRecords("Result", sql);
        return ds.Tables.Count > 0
            ? ReadAggregate(ds.Tables[0])
            : new SalesTaxBreakdown();
    }

    public static SalesTaxBreakdown QueryForSalesIds(
        DatabaseUtils db,
        IReadOnlyCollection<string> salesIds)
    {
        // An empty set returns before the SQL is built, for the same IN () reason as the date
        // query. Status and rollback rows are not filtered here.
        if (salesIds.Count == 0)
            return new SalesTaxBreakdown();

        var inList = string.Join(", ", salesIds.Select(id => SqlQuote(id)));
        var sql = $"""
            SELECT
              td.TaxCategoryId,
              COALESCE(c.TaxCategoryName, td.TaxCategoryId) AS TaxCategoryName,
              SUM(td.TotalTaxAmount) AS Amount
            FROM SM_POS_TAX_DESCRIPTION_TB td
            LEFT JOIN SM_POS_TAX_CATEGORY_TB c ON c.TaxCategoryId = td.TaxCategoryId
            WHERE td.SalesId IN ({inList})
            GROUP BY td.TaxCategoryId, c.TaxCategoryName
            """;

        var ds = db.GetRecords("Result", sql);
        return ds.Tables.Count > 0
            ? ReadAggregate(ds.Tables[0])
            : new SalesTaxBreakdown();
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles any embedded quote, so O'Neil becomes
    /// 'O''Neil'. A null value becomes ''.
    /// </summary>
    private static string SqlQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

    private static void Classify(
        string categoryId,
        string categoryName,
        double amount,
        SalesTaxBreakdown breakdown)
    {
        // Zero and negative amounts are ignored, so refund-like rows never reduce a bucket.
        if (amount <= 0)
            return;

        var upperName = categoryName.ToUpperInvariant();

        // The checks run in a fixed order and the first match wins. Cess is tested first, by ID
        // prefix or by name, so "CESS ON CGST" goes to Cess and not to Cgst. Anything that matches
        // none of the names falls into GeneralTax.
        if (categoryId.ToUpperInvariant().StartsWith("CESS", StringComparison.Ordinal)
            || upperName.Contains("CESS", StringComparison.Ordinal))
        {
            breakdown.Cess += amount;
            return;
        }

        if (upperName.Contains("SGST", StringComparison.Ordinal))
        {
            breakdown.Sgst += amount;
            return;
        }

        if (upperName.Contains("CGST", StringComparison.Ordinal))
        {
            breakdown.Cgst += amount;
            return;
        }

        if (upperName.Contains("IGST", StringComparison.Ordinal))
        {
            breakdown.Igst += amount;
            return;
        }

        if (upperName.Contains("VAT", StringComparison.Ordinal))
        {
            breakdown.Vat += amount;
            return;
        }

        breakdown.GeneralTax += amount;
    }

    private static double ReadDouble(DataRow row, string column)
    {
        // A missing column and a DBNull value both yield 0 rather than an exception.
        if (!row.Table.Columns.Contains(column) || row[column] is DBNull)
            return 0;

        // The parse uses the current culture, and text that fails to parse counts as 0.
        return double.TryParse(Convert.ToString(row[column]), out var value) ? value : 0;
    }
}
