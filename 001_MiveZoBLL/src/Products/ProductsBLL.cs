/*
 * Maintains product rows in SM_STOCK_TB and answers lookups against them and SM_STOCK_TYPE_TB.
 * Queries are built as SQL text, with strings escaped by SqlQuote, and run through the inherited
 * m_objDatabaseUtils. Rows come back through ReadString, ReadDouble and ReadInt, which turn
 * missing or NULL columns into null or 0. SaveProduct validates an item and checks its id and name
 * with ItemIdExists and ItemNameExists before choosing INSERT or UPDATE. DeleteProduct removes
 * dependent tax and stock-detail rows before the product itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Products;

/// <summary>Business rules for product (SM_STOCK_TB) maintenance.</summary>
public sealed class ProductsBLL : BLLBase
{
    /// <summary>
    /// Builds an optional WHERE clause from a stock type id and a prefix search, joined by AND, and
    /// pages the sorted results. For example, searchText "Ap" matches an ItemId or ItemName
    /// starting with Ap. A maxResults of 0 and an offset of -5 become LIMIT 1 OFFSET 0.
    /// </summary>
    public IReadOnlyList<ProductListItem> SearchProducts(string searchText, string stockTypeId, int maxResults, out string errorMessage, int offset = 0)
    {
        errorMessage = null;
        try
        {
            var conditions = new List<string>();
            if (!string.IsNullOrWhiteSpace(stockTypeId))
                conditions.Add($"s.StockTypeId = {SqlQuote(stockTypeId.Trim())}");
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Quotes are doubled by hand here because the term sits inside the LIKE literal
                // with % appended, and SqlQuote's own wrapping quotes would not allow that.
                string term = searchText.Trim().Replace("'", "''");
                conditions.Add($"(s.ItemId LIKE '{term}%' OR s.ItemName LIKE '{term}%')");
            }

            string where = conditions.Count > 0 ? $"WHERE {string.Join(" AND ", conditions)}" : "";
            // The LEFT JOIN keeps products whose type row is missing, and their StockTypeName
            // falls back to an empty string.
            string sql = $@"SELECT s.ItemId, s.ItemName, s.SellingPrice, s.PurchasePrice, s.Quantity, s.ReorderLevel, s.SetQuantity,
       s.TaxPercentage, COALESCE(t.StockType, '') AS StockTypeName
FROM SM_STOCK_TB s
LEFT JOIN SM_STOCK_TYPE_TB t ON s.StockTypeId = t.StockTypeId
{where}
ORDER BY s.ItemName COLLATE NOCASE
LIMIT {Math.Max(1, maxResults)}
OFFSET {Math.Max(0, offset)}";
            return ReadProductList(sql);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<ProductListItem>();
        }
    }

    /// <summary>
    /// Returns null when no row matches. A null itemId makes Trim throw inside the try, so the
    /// error is reported through errorMessage. s.* lets MapStockItem fill every column it reads.
    /// </summary>
    public StockItem GetProduct(string itemId, out string errorMessage)
    {
        errorMessage = null;
        try
        {
            string sql = $@"SELECT s.*, COALESCE(t.StockType, '') AS StockTypeName
FROM SM_STOCK_TB s
LEFT JOIN SM_STOCK_TYPE_TB t ON s.StockTypeId = t.StockTypeId
WHERE s.ItemId = {SqlQuote(itemId.Trim())}
LIMIT 1";
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return null;
            return MapStockItem(ds.Tables[0].Rows[0]);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Begins at the row count plus one and steps upward until no row uses the id. With 10 rows and
    /// "11" already taken, it returns "12". An unreadable count starts the search at "1".
    /// </summary>
    public string GenerateNextItemId()
    {
        int offset = 0;
        if (int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_STOCK_TB"), out int count))
            offset = count;

        string candidate;
        do
        {
            offset++;
            candidate = offset.ToString();
        }
        while (!string.IsNullOrWhiteSpace(ReadSingleString($"SELECT ItemId FROM SM_STOCK_TB WHERE ItemId = {SqlQuote(candidate)}")));

        return candidate;
    }

    /// <summary>
    /// itemId must be non-null. There is no try block, so Trim and query exceptions reach the
    /// caller.
    /// </summary>
    public bool ItemIdExists(string itemId)
    {
        return !string.IsNullOrWhiteSpace(ReadSingleString($"SELECT ItemId FROM SM_STOCK_TB WHERE ItemId = {SqlQuote(itemId.Trim())}"));
    }

    /// <summary>
    /// Compares trimmed, lower-cased names in SQL, so a stored " Apple" clashes with "apple".
    /// excludeItemId leaves the product being updated out of the check.
    /// </summary>
    public bool ItemNameExists(string itemName, string excludeItemId = null)
    {
        string sql = excludeItemId == null
            ? $"SELECT ItemId FROM SM_STOCK_TB WHERE LOWER(TRIM(ItemName)) = LOWER({SqlQuote(itemName.Trim())})"
            : $"SELECT ItemId FROM SM_STOCK_TB WHERE LOWER(TRIM(ItemName)) = LOWER({SqlQuote(itemName.Trim())}) AND ItemId <> {SqlQuote(excludeItemId.Trim())}";
        return !string.IsNullOrWhiteSpace(ReadSingleString(sql));
    }

    /// <summary>
    /// Returns the id of the type whose trimmed name matches case-insensitively. It returns null
    /// for a blank name or no match. If several types match, the first row returned wins.
    /// </summary>
    public string ResolveStockTypeId(string stockTypeName)
    {
        if (string.IsNullOrWhiteSpace(stockTypeName))
            return null;
        return ReadSingleString($"SELECT StockTypeId FROM SM_STOCK_TYPE_TB WHERE LOWER(TRIM(StockType)) = LOWER({SqlQuote(stockTypeName.Trim())})");
    }

    /// <summary>
    /// Returns distinct non-empty company names from <c>SM_STOCK_TB.Company</c>, sorted case-insensitively.
    /// </summary>
    public IReadOnlyList<string> LoadDistinctCompanies(out string errorMessage)
    {
        errorMessage = null;
        try
        {
            const string sql = @"SELECT DISTINCT Company
FROM SM_STOCK_TB
WHERE Company IS NOT NULL AND TRIM(Company) <> ''
ORDER BY Company COLLATE NOCASE";
            return ReadStringList(sql);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Collects the first column of each row, skipping NULL values and values that are blank after
    /// trimming.
    /// </summary>
    private List<string> ReadStringList(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0)
            return new List<string>();

        var result = new List<string>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            if (row[0] == DBNull.Value)
                continue;
            string value = Convert.ToString(row[0])?.Trim();
            if (!string.IsNullOrEmpty(value))
                result.Add(value);
        }

        return result;
    }

    /// <summary>
    /// item.ItemName must be non-null, because it is trimmed before any check. Validation stops at
    /// the first failure, in this order: name, stock type, selling price above zero, id clash for
    /// new items, then a name clash that excludes the item itself on update.
    /// </summary>
    public bool SaveProduct(StockItem item, bool isNew, out string errorMessage)
    {
        errorMessage = null;
        item.ItemName = item.ItemName.Trim();
        if (string.IsNullOrEmpty(item.ItemName))
        {
            errorMessage = "Item name is required.";
            return false;
        }
        if (string.IsNullOrWhiteSpace(item.StockTypeId))
        {
            errorMessage = "Stock type is required.";
            return false;
        }
        if (item.SellingPrice <= 0)
        {
            errorMessage = "Selling price must be greater than zero.";
            return false;
        }
        if (isNew && ItemIdExists(item.ItemId))
        {
            errorMessage = "Item ID already exists.";
            return false;
        }
        if (ItemNameExists(item.ItemName, isNew ? null : item.ItemId))
        {
            errorMessage = "Item name already exists.";
            return false;
        }

        // A blank Unit becomes "Nil". When TrackQuantity is false, SetQuantity, Quantity and
        // ReorderLevel are all stored as 0, whatever the item holds.
        string unit = string.IsNullOrWhiteSpace(item.Unit) ? "Nil" : item.Unit.Trim();
        int setQuantity = item.TrackQuantity ? 1 : 0;
        double quantity = item.TrackQuantity ? item.Quantity : 0;
        double reorderLevel = item.TrackQuantity ? item.ReorderLevel : 0;
        // A blank StockDate becomes today's date in day/month/year order. In a custom format
        // string, "/" is the current culture's date separator.
        string stockDate = string.IsNullOrWhiteSpace(item.StockDate) ? DateTime.Now.ToString("dd/MM/yyyy") : item.StockDate.Trim();

        try
        {
            string sql;
            if (isNew)
            {
                // FormattableString.Invariant keeps numbers culture-independent, so 12.5 is
                // written as 12.5 even where the culture uses a comma, which would otherwise split
                // into two SQL values.
                sql = FormattableString.Invariant($@"INSERT INTO SM_STOCK_TB
  (ItemId, ItemName, StockTypeId, Company, PurchasePrice, ProfitPercentage,
   SellingPrice, SetQuantity, Quantity, ReorderLevel, Unit, Tax, TaxPercentage,
   TaxType, StockDate, Description, ImagePath, Location, MRP)
VALUES (
  {SqlQuote(item.ItemId)}, {SqlQuote(item.ItemName)}, {SqlQuote(item.StockTypeId)},
  {SqlQuote(item.Company)}, {item.PurchasePrice}, {item.ProfitPercentage},
  {item.SellingPrice}, {setQuantity}, {quantity}, {reorderLevel},
  {SqlQuote(unit)}, {item.Tax}, {item.TaxPercentage}, {item.TaxType},
  {SqlQuote(stockDate)}, {SqlQuote(item.Description)}, {SqlQuote(item.ImageData)}, {SqlQuote(item.Location)},
  {item.Mrp}
)");
            }
            else
            {
                // Writes the same columns as the INSERT except ItemId, which selects the row.
                // ImageData goes to the ImagePath column, as in the INSERT.
                sql = FormattableString.Invariant($@"UPDATE SM_STOCK_TB SET
  ItemName = {SqlQuote(item.ItemName)},
  StockTypeId = {SqlQuote(item.StockTypeId)},
  Company = {SqlQuote(item.Company)},
  PurchasePrice = {item.PurchasePrice},
  ProfitPercentage = {item.ProfitPercentage},
  SellingPrice = {item.SellingPrice},
  SetQuantity = {setQuantity},
  Quantity = {quantity},
  ReorderLevel = {reorderLevel},
  Unit = {SqlQuote(unit)},
  Tax = {item.Tax},
  TaxPercentage = {item.TaxPercentage},
  TaxType = {item.TaxType},
  StockDate = {SqlQuote(stockDate)},
  Description = {SqlQuote(item.Description)},
  ImagePath = {SqlQuote(item.ImageData)},
  Location = {SqlQuote(item.Location)},
  MRP = {item.Mrp}
WHERE ItemId = {SqlQuote(item.ItemId)}");
            }

            // A blank message from the utility is replaced with a generic one, so a failed save
            // returns text.
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = "Failed to save product.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// itemId must be non-null, since it is trimmed before the try block. A blank id is refused
    /// with a message.
    /// </summary>
    public bool DeleteProduct(string itemId, out string errorMessage)
    {
        errorMessage = null;
        itemId = itemId.Trim();
        if (string.IsNullOrEmpty(itemId))
        {
            errorMessage = "Select a product to delete.";
            return false;
        }

        try
        {
            // Rows in SM_POS_TAX_TB, then rows in SM_POS_STOCK_DETAILS_TB, that carry this ItemId
            // are deleted before the product itself. A failed step returns at once, and only the
            // last step substitutes a generic message for a blank one.
            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_POS_TAX_TB WHERE ItemId = {SqlQuote(itemId)}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_POS_STOCK_DETAILS_TB WHERE ItemId = {SqlQuote(itemId)}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                return false;
            }

            if (!m_objDatabaseUtils.ExceuteQuery($"DELETE FROM SM_STOCK_TB WHERE ItemId = {SqlQuote(itemId)}"))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage();
                if (string.IsNullOrWhiteSpace(errorMessage))
                    errorMessage = "Failed to delete product.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Maps each row to a list item. TrackQuantity is true only when SetQuantity reads exactly 1.
    /// </summary>
    private List<ProductListItem> ReadProductList(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0)
            return new List<ProductListItem>();

        var result = new List<ProductListItem>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            result.Add(new ProductListItem
            {
                ItemId = ReadString(row, "ItemId") ?? "",
                ItemName = ReadString(row, "ItemName") ?? "",
                StockTypeName = ReadString(row, "StockTypeName") ?? "",
                SellingPrice = ReadDouble(row, "SellingPrice"),
                PurchasePrice = ReadDouble(row, "PurchasePrice"),
                Quantity = ReadDouble(row, "Quantity"),
                ReorderLevel = ReadDouble(row, "ReorderLevel"),
                TaxPercentage = ReadDouble(row, "TaxPercentage"),
                TrackQuantity = ReadInt(row, "SetQuantity") == 1
            });
        }
        return result;
    }

    /// <summary>
    /// A NULL Unit reads back as "Nil", matching the default SaveProduct writes. The ImagePath
    /// column fills ImageData.
    /// </summary>
    private static StockItem MapStockItem(DataRow row)
    {
        return new StockItem
        {
            ItemId = ReadString(row, "ItemId") ?? "",
            ItemName = ReadString(row, "ItemName") ?? "",
            StockTypeId = ReadString(row, "StockTypeId") ?? "",
            StockTypeName = ReadString(row, "StockTypeName") ?? "",
            Company = ReadString(row, "Company") ?? "",
            PurchasePrice = ReadDouble(row, "PurchasePrice"),
            ProfitPercentage = ReadDouble(row, "ProfitPercentage"),
            SellingPrice = ReadDouble(row, "SellingPrice"),
            TrackQuantity = ReadInt(row, "SetQuantity") == 1,
            Quantity = ReadDouble(row, "Quantity"),
            ReorderLevel = ReadDouble(row, "ReorderLevel"),
            Unit = ReadString(row, "Unit") ?? "Nil",
            Tax = ReadDouble(row, "Tax"),
            TaxPercentage = ReadDouble(row, "TaxPercentage"),
            TaxType = ReadInt(row, "TaxType"),
            StockDate = ReadString(row, "StockDate") ?? "",
            Description = ReadString(row, "Description") ?? "",
            ImageData = ReadString(row, "ImagePath") ?? "",
            Location = ReadString(row, "Location") ?? "",
            Mrp = ReadDouble(row, "MRP")
        };
    }

    /// <summary>
    /// Returns the first column of the first row, trimmed, or null for no row, a NULL value or
    /// blank text. The existence checks treat null as no match.
    /// </summary>
    private string ReadSingleString(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
            return null;

        object value = ds.Tables[0].Rows[0][0];
        if (value == DBNull.Value || value == null)
            return null;
        string text = Convert.ToString(value)?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Returns null for a missing column or a NULL value, and otherwise the trimmed text.
    /// </summary>
    private static string ReadString(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return null;
        return Convert.ToString(row[column])?.Trim();
    }

    /// <summary>
    /// Missing, NULL or unparsable values read as 0. Parsing goes through text using the current
    /// culture's number format.
    /// </summary>
    private static double ReadDouble(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return 0;
        return double.TryParse(Convert.ToString(row[column]), out double value) ? value : 0;
    }

    /// <summary>
    /// Missing, NULL or non-integer text reads as 0. A stored "1.0" therefore gives 0, and the
    /// product shows TrackQuantity false.
    /// </summary>
    private static int ReadInt(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return 0;
        return int.TryParse(Convert.ToString(row[column]), out int value) ? value : 0;
    }

    /// <summary>
    /// Doubles embedded single quotes inside the surrounding quotes. Null becomes '' rather than
    /// SQL NULL.
    /// </summary>
    private static string SqlQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";
}
