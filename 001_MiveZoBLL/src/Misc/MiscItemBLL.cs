/*
 * Manages miscellaneous income and expense items in SM_MISC_ITEM_TB, each tagged with a Type of
 * exactly Income or Expense. Each public method builds SQL text, escapes values with SqlQuote, and
 * runs it through the inherited m_objDatabaseUtils, mapping the rows to list items or records. Add
 * and Update trim and validate the record, and reject a name already used within the same type,
 * before writing. Delete refuses an item that transactions still reference. Methods with an
 * errorMessage parameter report database errors there instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Misc;

/// <summary>Business rules for miscellaneous income and expense items (<c>SM_MISC_ITEM_TB</c>).</summary>
public sealed class MiscItemBLL : BLLBase
{
    /// <summary>
    /// IsValidType matches these exactly and case-sensitively, so "income" is rejected.
    /// </summary>
    public const string Income = "Income";
    public const string Expense = "Expense";

    /// <summary>
    /// An invalid type returns an empty list and a message without querying. Results are sorted by
    /// name, ignoring case.
    /// </summary>
    public IReadOnlyList<MiscItemListItem> ListByType(string type, out string errorMessage)
    {
        errorMessage = null;
        if (!IsValidType(type))
        {
            errorMessage = "Misc item type must be Income or Expense.";
            return Array.Empty<MiscItemListItem>();
        }

        try
        {
            string sql = $@"SELECT MiscItemId, Name, Type, Description
FROM SM_MISC_ITEM_TB
WHERE Type = {SqlQuote(type)}
ORDER BY Name COLLATE NOCASE";
            return ReadMiscItemList(sql);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<MiscItemListItem>();
        }
    }

    /// <summary>
    /// A blank id returns null with errorMessage still null, which is the same result as an id with
    /// no row.
    /// </summary>
    public MiscItemRecord GetById(string miscItemId, out string errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(miscItemId))
            return null;

        try
        {
            string sql = $@"SELECT MiscItemId, Name, Type, Description
FROM SM_MISC_ITEM_TB
WHERE MiscItemId = {SqlQuote(miscItemId.Trim())}
LIMIT 1";
            DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                return null;
            return MapRecord(ds.Tables[0].Rows[0]);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Starts at the row count plus one and steps upward until no row has that id. With five rows
    /// holding ids 2 to 6, "6" is taken, so "7" is returned. An unreadable count starts the search
    /// at "1".
    /// </summary>
    public string GenerateNextMiscItemId()
    {
        int offset = 0;
        if (int.TryParse(ReadSingleString("SELECT COUNT(*) FROM SM_MISC_ITEM_TB"), out int count))
            offset = count;

        string candidate;
        do
        {
            offset++;
            candidate = offset.ToString();
        }
        while (!string.IsNullOrWhiteSpace(ReadSingleString(
            $"SELECT MiscItemId FROM SM_MISC_ITEM_TB WHERE MiscItemId = {SqlQuote(candidate)}")));

        return candidate;
    }

    /// <summary>
    /// Compares trimmed names case-insensitively, in memory, against all items of the type.
    /// excludeMiscItemId lets an update keep its own name. A blank name or an invalid type counts
    /// as no clash.
    /// </summary>
    public bool NameExistsForType(string name, string type, string excludeMiscItemId = null)
    {
        if (string.IsNullOrWhiteSpace(name) || !IsValidType(type))
            return false;

        // ListByType's errorMessage is discarded here, so a failed read gives an empty list and
        // therefore false.
        return ListByType(type, out _).Any(item =>
            item.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)
            && (excludeMiscItemId == null || !item.MiscItemId.Equals(excludeMiscItemId, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// A blank id or an unreadable count gives 0. This method has no try block, so query exceptions
    /// reach the caller.
    /// </summary>
    public int CountTransactionsForItem(string miscItemId)
    {
        if (string.IsNullOrWhiteSpace(miscItemId))
            return 0;

        string sql = $"SELECT COUNT(*) FROM SM_MISC_TRANSACTION_TB WHERE MiscItemId = {SqlQuote(miscItemId.Trim())}";
        return int.TryParse(ReadSingleString(sql), out int count) ? count : 0;
    }

    /// <summary>
    /// Every string property of item must be non-null, since Normalize trims each one before the
    /// try block.
    /// </summary>
    public bool Add(MiscItemRecord item, out string errorMessage)
    {
        errorMessage = null;
        // Normalize returns a trimmed copy, and the caller's record is left unchanged.
        item = Normalize(item);
        if (!TryValidate(item, isNew: true, out errorMessage))
            return false;
        if (NameExistsForType(item.Name, item.Type))
        {
            errorMessage = $"A misc item named \"{item.Name}\" already exists for {item.Type}.";
            return false;
        }

        try
        {
            string sql = $@"INSERT INTO SM_MISC_ITEM_TB (MiscItemId, Name, Type, Description)
VALUES (
  {SqlQuote(item.MiscItemId)},
  {SqlQuote(item.Name)},
  {SqlQuote(item.Type)},
  {SqlQuote(item.Description)}
)";
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to add misc item.";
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
    /// Unlike Add, an empty id passes validation, and the name check skips the item's own id.
    /// Changing only the letter case of an item's name is therefore allowed.
    /// </summary>
    public bool Update(MiscItemRecord item, out string errorMessage)
    {
        errorMessage = null;
        item = Normalize(item);
        if (!TryValidate(item, isNew: false, out errorMessage))
            return false;
        if (NameExistsForType(item.Name, item.Type, item.MiscItemId))
        {
            errorMessage = $"A misc item named \"{item.Name}\" already exists for {item.Type}.";
            return false;
        }

        try
        {
            string sql = $@"UPDATE SM_MISC_ITEM_TB SET
  Name = {SqlQuote(item.Name)},
  Type = {SqlQuote(item.Type)},
  Description = {SqlQuote(item.Description)}
WHERE MiscItemId = {SqlQuote(item.MiscItemId)}";
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to update misc item.";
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
    /// A blank id returns false with no message. With 3 referencing transactions, the message
    /// reports 3 and nothing is deleted.
    /// </summary>
    public bool Delete(string miscItemId, out string errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(miscItemId))
            return false;

        try
        {
            // Runs inside the try, so its exceptions become errorMessage.
            int usage = CountTransactionsForItem(miscItemId);
            if (usage > 0)
            {
                errorMessage = $"Cannot delete this misc item because {usage} transaction(s) reference it.";
                return false;
            }

            string sql = $"DELETE FROM SM_MISC_ITEM_TB WHERE MiscItemId = {SqlQuote(miscItemId.Trim())}";
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to delete misc item.";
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
    /// There is no trimming here. Add and Update trim Type first, but ListByType checks its
    /// argument as given.
    /// </summary>
    private static bool IsValidType(string type) =>
        type == Income || type == Expense;

    private static MiscItemRecord Normalize(MiscItemRecord item) => item with
    {
        MiscItemId = item.MiscItemId.Trim(),
        Name = item.Name.Trim(),
        Type = item.Type.Trim(),
        Description = item.Description.Trim()
    };

    /// <summary>
    /// Checks the id (new items only), then the name, then the type, and stops at the first
    /// failure.
    /// </summary>
    private static bool TryValidate(MiscItemRecord item, bool isNew, out string errorMessage)
    {
        errorMessage = null;
        if (isNew && string.IsNullOrEmpty(item.MiscItemId))
        {
            errorMessage = "Misc item id is required.";
            return false;
        }
        if (string.IsNullOrEmpty(item.Name))
        {
            errorMessage = "Misc item name is required.";
            return false;
        }
        if (!IsValidType(item.Type))
        {
            errorMessage = "Misc item type must be Income or Expense.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// NULL or missing columns become empty strings, and no result table gives an empty list.
    /// </summary>
    private List<MiscItemListItem> ReadMiscItemList(string sql)
    {
        DataSet ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0)
            return new List<MiscItemListItem>();

        var result = new List<MiscItemListItem>();
        foreach (DataRow row in ds.Tables[0].Rows)
        {
            result.Add(new MiscItemListItem
            {
                MiscItemId = ReadString(row, "MiscItemId") ?? "",
                Name = ReadString(row, "Name") ?? "",
                Type = ReadString(row, "Type") ?? "",
                Description = ReadString(row, "Description") ?? ""
            });
        }

        return result;
    }

    private MiscItemRecord MapRecord(DataRow row) => new(
        ReadString(row, "MiscItemId") ?? "",
        ReadString(row, "Name") ?? "",
        ReadString(row, "Type") ?? "",
        ReadString(row, "Description") ?? "");

    /// <summary>
    /// Returns the trimmed first column of the first row. It returns null for no row, a NULL value
    /// or blank text, and callers treat null as no match.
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
    /// Doubles embedded single quotes, so it's becomes 'it''s'. Null is written as '' rather than
    /// SQL NULL.
    /// </summary>
    private static string SqlQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";

    private static string ReadString(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            return null;
        return Convert.ToString(row[column])?.Trim();
    }
}
