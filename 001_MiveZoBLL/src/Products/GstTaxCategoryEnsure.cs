/*
 * Adds any of the SGST, CGST and IGST tax categories that are missing from SM_POS_TAX_CATEGORY_TB.
 * It first checks through sqlite_master that the table exists, then loads every category row and
 * asks GstTaxCategoryHelper.ResolveGstSlots whether three slots resolve. Even with three slots it
 * still inserts any token not found by name. Each insert gets an id one above the largest numeric
 * id already stored. All values reach the SQL text through Quote.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using Microsoft.Data.Sqlite;
using MiveZo.BLL.Utils;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Products;

/// <summary>
/// Ensures SGST, CGST, and IGST tax categories exist so product save can apply GST correctly.
/// </summary>
public sealed class GstTaxCategoryEnsure : BLLBase
{
    /// <summary>
    /// Each token is stored as the new row's TaxCategoryName and matched by FindByToken, and its
    /// description goes into the Description column.
    /// </summary>
    private static readonly (string Token, string Description)[] RequiredGstCategories =
    {
        ("SGST", "State GST"),
        ("CGST", "Central GST"),
        ("IGST", "Integrated GST")
    };

    /// <summary>
    /// Creates missing GST tax categories in SM_POS_TAX_CATEGORY_TB.
    /// </summary>
    public void EnsureGstTaxCategories()
    {
        // When the table is absent, or the check query throws, nothing is inserted.
        if (!TableExists("SM_POS_TAX_CATEGORY_TB"))
            return;

        List<TaxCategoryInfo> categories = LoadAllCategories();
        System.Collections.Generic.IReadOnlyList<TaxCategoryInfo> gstCategories = GstTaxCategoryHelper.ResolveGstSlots(categories, null);
        // Three resolved slots count as complete only when each GST category is also found by name,
        // since the fallback in ResolveGstSlots may pick them by TaxType or table order.
        if (gstCategories.Count >= 3
            && RequiredGstCategories.All(required => FindByToken(categories, required.Token) != null))
            return;

        foreach ((string token, string description) in RequiredGstCategories)
        {
            if (FindByToken(categories, token) != null)
                continue;

            // The id is re-read from the database for each insert, so a second new row sees the
            // first; ids "1", "2" and "X" give "3".
            string newId = AllocateCategoryId();
            string sql =
                $"INSERT INTO SM_POS_TAX_CATEGORY_TB (TaxCategoryId, TaxCategoryName, Description, Reserved1)\r\n" +
                $"VALUES ({Quote(newId)}, {Quote(token)}, {Quote(description)}, 'GST')";
            m_objDatabaseUtils.ExceuteQuery(sql);
            categories.Add(new TaxCategoryInfo(newId, token, "GST"));
        }
    }

    private static TaxCategoryInfo? FindByToken(System.Collections.Generic.IReadOnlyList<TaxCategoryInfo> categories, string token)
    {
        // Matching is a case-insensitive substring test, and any name containing CESS is skipped,
        // so "SGST Cess" does not count as SGST.
        return categories.FirstOrDefault(category =>
            category.Name.Contains(token, StringComparison.OrdinalIgnoreCase)
            && !category.Name.Contains("CESS", StringComparison.OrdinalIgnoreCase));
    }

    private List<TaxCategoryInfo> LoadAllCategories()
    {
        DataSet dataSet = m_objDatabaseUtils.GetRecords(
            "Result",
            "SELECT TaxCategoryId, TaxCategoryName, Reserved1\r\nFROM SM_POS_TAX_CATEGORY_TB");

        var categories = new List<TaxCategoryInfo>();
        if (dataSet.Tables.Count == 0)
            return categories;

        foreach (DataRow row in dataSet.Tables[0].Rows)
        {
            string id = Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "";
            string name = Convert.ToString(row["TaxCategoryName"])?.Trim() ?? id;
            string? taxType = Convert.ToString(row["Reserved1"])?.Trim();
            // Rows with a blank id are dropped, so they never reach slot resolution.
            if (string.IsNullOrEmpty(id))
                continue;

            categories.Add(new TaxCategoryInfo(id, name, taxType));
        }

        return categories;
    }

    private string AllocateCategoryId()
    {
        DataSet dataSet = m_objDatabaseUtils.GetRecords(
            "Result",
            "SELECT TaxCategoryId FROM SM_POS_TAX_CATEGORY_TB");

        int nextId = 0;
        if (dataSet.Tables.Count > 0)
        {
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                string id = Convert.ToString(row["TaxCategoryId"])?.Trim() ?? "";
                // Non-numeric ids are ignored, and an empty table yields "1".
                if (int.TryParse(id, out int numeric) && numeric > nextId)
                    nextId = numeric;
            }
        }

        return (nextId + 1).ToString();
    }

    private bool TableExists(string tableName)
    {
        try
        {
            DataSet dataSet = m_objDatabaseUtils.GetRecords(
                "Result",
                "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = " + Quote(tableName));
            // The count is compared as the string "1", so any other value counts as missing.
            return dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0
                && Convert.ToString(dataSet.Tables[0].Rows[0][0]) == "1";
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A null value becomes an empty quoted string, and embedded single quotes are doubled.
    /// </summary>
    private static string Quote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";
}
