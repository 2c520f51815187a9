/*
 * Reads and updates stock items in SM_STOCK_TB through the inherited m_objDatabaseUtils, building
 * the SQL text directly. Public methods wrap their work in try/catch and report failure through
 * the errorMessage out parameter, returning an empty list, zero, (0, 0) or false instead of
 * throwing. Queries go through ReadProductList, ReadStockList or ReadSingleString, which turn the
 * first DataTable of the result into entities or a single trimmed value. The static Read helpers
 * map a missing or NULL column to null or zero. Only items whose SetQuantity is 1 count as
 * quantity-tracked in the low-stock, valuation and quantity-update paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Stock
{
    public sealed class StockBLL : BLLBase
    {
        /// <summary>
        /// Lists tracked items whose Quantity is strictly below ReorderLevel, ordered by name
        /// without regard to case. For example, Quantity 4 with ReorderLevel 5 is listed, while
        /// Quantity 5 with ReorderLevel 5 is not. The LEFT JOIN keeps items that have no stock
        /// type, and COALESCE turns their type name into an empty string.
        /// </summary>
        public IReadOnlyList<ProductListItem> GetLowStockItems(out string? errorMessage)
        {
            // Cleared first so that a null message means success, even when the returned list is
            // empty.
            errorMessage = null;
            try
            {
                string sql = @"
SELECT s.ItemId, s.ItemName, s.SellingPrice, s.Quantity, s.ReorderLevel, s.SetQuantity,
       COALESCE(t.StockType, '') AS StockTypeName
FROM SM_STOCK_TB s
LEFT JOIN SM_STOCK_TYPE_TB t ON s.StockTypeId = t.StockTypeId
WHERE s.SetQuantity = 1 AND s.Quantity < s.ReorderLevel
ORDER BY s.ItemName COLLATE NOCASE
";
                return ReadProductList(sql);
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return Array.Empty<ProductListItem>();
            }
        }

        /// <summary>
        /// Returns every stock item, tracked or not, with PurchasePrice in place of ReorderLevel.
        /// ReadStockList reads the selected columns by name, so this column list must match the
        /// names that method reads.
        /// </summary>
        public IReadOnlyList<StockListItem> GetStockListItems(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string sql = @"
SELECT s.ItemId, s.ItemName, s.SellingPrice, s.Quantity, s.PurchasePrice, s.SetQuantity,
       COALESCE(t.StockType, '') AS StockTypeName
FROM SM_STOCK_TB s
LEFT JOIN SM_STOCK_TYPE_TB t ON s.StockTypeId = t.StockTypeId
ORDER BY s.ItemName COLLATE NOCASE
";
                return ReadStockList(sql);
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return Array.Empty<StockListItem>();
            }
        }

        /// <summary>
        /// Sums PurchasePrice times Quantity over tracked items and counts them, all in one row.
        /// For tracked items 10 × 3 and 2.5 × 4 the result is (40, 2). COALESCE makes the sum 0
        /// rather than NULL when no item is tracked, and untracked items add nothing to either
        /// figure.
        /// </summary>
        public (double TotalValue, int TrackedCount) GetStockValuation(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string sql = @"
SELECT COALESCE(SUM(PurchasePrice * Quantity), 0) AS TotalValue,
       COUNT(*) AS TrackedCount
FROM SM_STOCK_TB
WHERE SetQuantity = 1
";
                DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
                // A result with no table or no row is read as no stock rather than as an error, so
                // errorMessage stays null.
                if(objDataSet.Tables.Count == 0 || objDataSet.Tables[0].Rows.Count == 0)
                {
                    return (0, 0);
                }

                DataRow row = objDataSet.Tables[0].Rows[0];
                return (ReadDouble(row, "TotalValue"), ReadInt(row, "TrackedCount"));
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return (0, 0);
            }
        }

        /// <summary>
        /// Counts the same rows that GetLowStockItems lists, so the two agree only while their
        /// WHERE clauses match. A missing or non-numeric scalar from ReadSingleString parses to 0.
        /// </summary>
        public int GetLowStockCount(out string? errorMessage)
        {
            errorMessage = null;
            try
            {
                string sql = @"
SELECT COUNT(*)
FROM SM_STOCK_TB
WHERE SetQuantity = 1 AND Quantity < ReorderLevel
";
                string? value = ReadSingleString(sql);
                return int.TryParse(value, out int count) ? count : 0;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return 0;
            }
        }

        /// <summary>
        /// Sets an absolute quantity for one tracked item, not a change to the current one. Input
        /// is checked before any database access: a blank ID or a negative quantity returns false
        /// with a message, while zero is allowed.
        /// </summary>
        public bool UpdateQuantity(string itemId, double newQuantity, out string? errorMessage)
        {
            errorMessage = null;
            itemId = itemId.Trim();
            if(string.IsNullOrWhiteSpace(itemId))
            {
                errorMessage = "Item ID is required.";
                return false;
            }

            if(newQuantity < 0)
            {
                errorMessage = "Quantity cannot be negative.";
                return false;
            }

            try
            {
                // The item must report SetQuantity as exactly the text "1". An unknown ID yields
                // null here, so it gets the same tracking message as an untracked item.
                string? tracked = ReadSingleString($"\r\nSELECT SetQuantity FROM SM_STOCK_TB WHERE ItemId = {SqlQuote(itemId)} LIMIT 1\r\n");
                if(tracked != "1")
                {
                    errorMessage = "Quantity tracking is not enabled for this item.";
                    return false;
                }

                // The quantity is formatted with the invariant culture so the SQL always gets a
                // dot as the decimal separator. For example, 2.5 stays 2.5 rather than becoming
                // 2,5 under a comma culture, which would break the statement.
                if(!m_objDatabaseUtils.ExceuteQuery(
                    $"\r\nUPDATE SM_STOCK_TB SET Quantity = {newQuantity.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\nWHERE ItemId = {SqlQuote(itemId)}\r\n"))
                {
                    // GetErrorMessage may return null, so the fixed text keeps errorMessage filled
                    // on every false result.
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to update quantity.";
                    return false;
                }

                return true;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Works like UpdateQuantity but only requires the item row to exist, so untracked items
        /// can be repriced. A price of zero passes the check.
        /// </summary>
        public bool UpdateSellingPrice(string itemId, double newPrice, out string? errorMessage)
        {
            errorMessage = null;
            itemId = itemId.Trim();
            if(string.IsNullOrWhiteSpace(itemId))
            {
                errorMessage = "Item ID is required.";
                return false;
            }

            if(newPrice < 0)
            {
                errorMessage = "Selling price cannot be negative.";
                return false;
            }

            try
            {
                string? exists = ReadSingleString($"\r\nSELECT ItemId FROM SM_STOCK_TB WHERE ItemId = {SqlQuote(itemId)} LIMIT 1\r\n");
                if(string.IsNullOrWhiteSpace(exists))
                {
                    errorMessage = "Item not found.";
                    return false;
                }

                if(!m_objDatabaseUtils.ExceuteQuery(
                    $"\r\nUPDATE SM_STOCK_TB SET SellingPrice = {newPrice.ToString(System.Globalization.CultureInfo.InvariantCulture)}\r\nWHERE ItemId = {SqlQuote(itemId)}\r\n"))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to update selling price.";
                    return false;
                }

                return true;
            }
            catch(Exception objEx)
            {
                errorMessage = objEx.Message;
                return false;
            }
        }

        /// <summary>
        /// Maps each row of the first result table to a ProductListItem. A missing or NULL column
        /// becomes an empty string or 0, and TrackQuantity is true only when SetQuantity parses to
        /// exactly 1.
        /// </summary>
        private List<ProductListItem> ReadProductList(string sql)
        {
            DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if(objDataSet.Tables.Count == 0)
            {
                return new List<ProductListItem>();
            }

            var list = new List<ProductListItem>();
            foreach(DataRow row in objDataSet.Tables[0].Rows)
            {
                list.Add(new ProductListItem
                {
                    ItemId = ReadString(row, "ItemId") ?? "",
                    ItemName = ReadString(row, "ItemName") ?? "",
                    StockTypeName = ReadString(row, "StockTypeName") ?? "",
                    SellingPrice = ReadDouble(row, "SellingPrice"),
                    Quantity = ReadDouble(row, "Quantity"),
                    ReorderLevel = ReadDouble(row, "ReorderLevel"),
                    TrackQuantity = ReadInt(row, "SetQuantity") == 1
                });
            }

            return list;
        }

        /// <summary>
        /// Uses the same mapping as ReadProductList but fills PurchasePrice for StockListItem
        /// instead of ReorderLevel.
        /// </summary>
        private List<StockListItem> ReadStockList(string sql)
        {
            DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if(objDataSet.Tables.Count == 0)
            {
                return new List<StockListItem>();
            }

            var list = new List<StockListItem>();
            foreach(DataRow row in objDataSet.Tables[0].Rows)
            {
                list.Add(new StockListItem
                {
                    ItemId = ReadString(row, "ItemId") ?? "",
                    ItemName = ReadString(row, "ItemName") ?? "",
                    StockTypeName = ReadString(row, "StockTypeName") ?? "",
                    SellingPrice = ReadDouble(row, "SellingPrice"),
                    Quantity = ReadDouble(row, "Quantity"),
                    PurchasePrice = ReadDouble(row, "PurchasePrice"),
                    TrackQuantity = ReadInt(row, "SetQuantity") == 1
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the first column of the first row, trimmed. No table, no row, NULL, or text that
        /// trims to empty all give null, so callers cannot tell an absent row from a blank value.
        /// </summary>
        private string? ReadSingleString(string sql)
        {
            DataSet objDataSet = m_objDatabaseUtils.GetRecords("Result", sql);
            if(objDataSet.Tables.Count == 0 || objDataSet.Tables[0].Rows.Count == 0)
            {
                return null;
            }

            object value = objDataSet.Tables[0].Rows[0][0];
            if(value == DBNull.Value || value == null)
            {
                return null;
            }

            string? result = Convert.ToString(value)?.Trim();
            return string.IsNullOrEmpty(result) ? null : result;
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any quote inside it, so it's becomes 'it''s'.
        /// Null is treated as an empty string and gives ''.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        private static string? ReadString(DataRow row, string column)
        {
            if(!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return null;
            }

            return Convert.ToString(row[column])?.Trim();
        }

        /// <summary>
        /// Parses the column text with double.TryParse under the current culture. Text that does
        /// not parse gives 0, the same as a missing column or NULL.
        /// </summary>
        private static double ReadDouble(DataRow row, string column)
        {
            if(!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return double.TryParse(Convert.ToString(row[column]), out double value) ? value : 0;
        }

        /// <summary>
        /// Accepts whole numbers only, so a stored 1.0 or the text "yes" reads as 0, which makes
        /// TrackQuantity false.
        /// </summary>
        private static int ReadInt(DataRow row, string column)
        {
            if(!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0;
            }

            return int.TryParse(Convert.ToString(row[column]), out int value) ? value : 0;
        }
    }
}
