/*
 * Manages the service catalogue kept in the SQLite table SM_SERVICES_TB: it lists services,
 * inserts or updates them, and deletes them. Listing and saving first create the table if it is
 * missing. Public methods do not throw; they report failure through a false or empty result plus
 * the out errorMessage. Every statement goes through the m_objDatabaseUtils helper inherited from
 * BLLBase. SQL is built as text, with strings passed through SqlQuote and numbers through Num, and
 * single values are fetched with ReadScalar. Deletion checks dependents first: any transaction
 * using the service blocks it, and tax-setting rows are removed before the service row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using MiveZo.DS.Entities;

namespace MiveZo.BLL.Services;

public sealed class ServicesBLL : BLLBase
{
    public IReadOnlyList<ServiceItem> ListServices(out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // Creating the table before the SELECT lets a fresh database return an empty list
            // instead of a missing-table error.
            EnsureServicesTable();
            var ds = m_objDatabaseUtils.GetRecords("Result",
                "SELECT ServiceTypeId, ServiceType, Description, Rate, TaxPercentage\r\n" +
                "FROM SM_SERVICES_TB\r\n" +
                "ORDER BY ServiceType COLLATE NOCASE");
            // An empty catalogue and a failure both return an empty list, so callers can tell them
            // apart only because errorMessage stays null here.
            if (ds.Tables.Count == 0) return Array.Empty<ServiceItem>();
            var rows = new List<ServiceItem>();
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // ReadString and ReadDouble turn NULL or absent columns into "" and 0, so no item
                // carries nulls.
                rows.Add(new ServiceItem
                {
                    ServiceTypeId = ReadString(row, "ServiceTypeId") ?? "",
                    ServiceType = ReadString(row, "ServiceType") ?? "",
                    Description = ReadString(row, "Description") ?? "",
                    Rate = ReadDouble(row, "Rate"),
                    TaxPercentage = ReadDouble(row, "TaxPercentage")
                });
            }
            return rows;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return Array.Empty<ServiceItem>();
        }
    }

    public bool SaveService(ServiceItem service, bool isNew, out string? errorMessage)
    {
        errorMessage = null;
        // The trimmed name is what gets stored, and a name made only of whitespace is rejected.
        var name = (service.ServiceType ?? "").Trim();
        if (string.IsNullOrEmpty(name))
        {
            errorMessage = "Service name is required.";
            return false;
        }
        try
        {
            EnsureServicesTable();
            // Empty ServiceTypeId → auto-generate the next numeric ID. The user
            // doesn't need to make one up, and the underlying schema is just a string PK.
            var id = string.IsNullOrWhiteSpace(service.ServiceTypeId)
                ? GenerateNextServiceId()
                : service.ServiceTypeId.Trim();
            // The update keeps ServiceTypeId as the key and rewrites only the other four columns.
            var sql = isNew
                ? $"INSERT INTO SM_SERVICES_TB (ServiceTypeId, ServiceType, Description, Rate, TaxPercentage)\r\n" +
                  $"VALUES ({SqlQuote(id)}, {SqlQuote(name)}, {SqlQuote(service.Description)},\r\n" +
                  $"        {Num(service.Rate)}, {Num(service.TaxPercentage)})"
                : $"UPDATE SM_SERVICES_TB SET\r\n" +
                  $"  ServiceType = {SqlQuote(name)},\r\n" +
                  $"  Description = {SqlQuote(service.Description)},\r\n" +
                  $"  Rate = {Num(service.Rate)},\r\n" +
                  $"  TaxPercentage = {Num(service.TaxPercentage)}\r\n" +
                  $"WHERE ServiceTypeId = {SqlQuote(id)}";
            if (isNew && IdExists(id))
            {
                errorMessage = "Service ID already exists.";
                return false;
            }
            if (!m_objDatabaseUtils.ExceuteQuery(sql))
            {
                // The helper's own message is preferred, with a fixed text as the fallback.
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to save service.";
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

    public bool DeleteService(string serviceTypeId, out string? errorMessage)
    {
        errorMessage = null;
        // Trimming matches how ids are stored on save, so " 5 " finds row "5".
        serviceTypeId = (serviceTypeId ?? "").Trim();
        if (string.IsNullOrEmpty(serviceTypeId))
        {
            errorMessage = "Select a service to delete.";
            return false;
        }
        try
        {
            // This check runs before any delete, so a service that is in use keeps its tax
            // settings as well.
            if (ServiceHasTransactions(serviceTypeId))
            {
                errorMessage = "Cannot delete a service that is used in transactions.";
                return false;
            }
            // The tax table is optional. If removing its rows fails, the method stops and the
            // service row is left in place.
            if (TableExists("SM_POS_SERVICE_TAX_TB"))
            {
                const string taxSql = "DELETE FROM SM_POS_SERVICE_TAX_TB WHERE ServiceTypeId = ";
                if (!m_objDatabaseUtils.ExceuteQuery(taxSql + SqlQuote(serviceTypeId)))
                {
                    errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to delete service tax settings.";
                    return false;
                }
            }
            const string sql = "DELETE FROM SM_SERVICES_TB WHERE ServiceTypeId = ";
            if (!m_objDatabaseUtils.ExceuteQuery(sql + SqlQuote(serviceTypeId)))
            {
                errorMessage = m_objDatabaseUtils.GetErrorMessage() ?? "Failed to delete service.";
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
    /// Returns the next available numeric ServiceTypeId for SM_SERVICES_TB, starting after
    /// the current row count and skipping ids that are already taken.
    /// </summary>
    public string GenerateNextServiceId()
    {
        EnsureServicesTable();
        // Example: with ids "1", "2" and "5", the count is 3, so it tries "4" and returns it. With
        // ids "2" and "3", it tries "3" (taken) and then returns "4". An unparsable count starts
        // from 0.
        var next = int.TryParse(ReadScalar("SELECT COUNT(*) FROM SM_SERVICES_TB"), out var count) ? count : 0;
        string candidate;
        do
        {
            next += 1;
            candidate = next.ToString(CultureInfo.InvariantCulture);
        } while (IdExists(candidate));
        return candidate;
    }

    private bool IdExists(string id)
    {
        // ReadScalar gives null when no row matches, so any non-blank value means the id is taken.
        return !string.IsNullOrWhiteSpace(ReadScalar($"SELECT ServiceTypeId FROM SM_SERVICES_TB WHERE ServiceTypeId = {SqlQuote(id)} LIMIT 1"));
    }

    private bool ServiceHasTransactions(string serviceTypeId)
    {
        // If the transactions table is missing, nothing can reference the service.
        if (!TableExists("SM_TRANSACTION_SERVICE_TB")) return false;
        return !string.IsNullOrWhiteSpace(ReadScalar(
            $"SELECT TransactionID FROM SM_TRANSACTION_SERVICE_TB WHERE ServiceTypeID = {SqlQuote(serviceTypeId)} LIMIT 1"));
    }

    /// <summary>
    /// Creates SM_SERVICES_TB if it is missing, before the first SELECT/INSERT.
    /// </summary>
    private void EnsureServicesTable()
    {
        if (TableExists("SM_SERVICES_TB")) return;
        const string sql = "CREATE TABLE SM_SERVICES_TB (\r\n" +
                           "  ServiceTypeId TEXT PRIMARY KEY,\r\n" +
                           "  ServiceType TEXT,\r\n" +
                           "  Description TEXT,\r\n" +
                           "  Rate REAL,\r\n" +
                           "  TaxPercentage REAL,\r\n" +
                           "  Reserved1 TEXT,\r\n" +
                           "  Reserved2 TEXT\r\n" +
                           ")";
        // The result is ignored. A failed CREATE shows up when the next query against the table
        // fails.
        m_objDatabaseUtils.ExceuteQuery(sql);
    }

    private bool TableExists(string tableName)
    {
        try
        {
            // The count is "1" exactly when the table exists. Any exception counts as absent,
            // which makes EnsureServicesTable attempt the CREATE.
            return ReadScalar($"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = {SqlQuote(tableName)}") == "1";
        }
        catch
        {
            return false;
        }
    }

    private string? ReadScalar(string sql)
    {
        var ds = m_objDatabaseUtils.GetRecords("Result", sql);
        if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0) return null;
        var value = ds.Tables[0].Rows[0][0];
        // DBNull and null both become null. Other values are converted and trimmed, so COUNT(*)
        // comes back as text such as "0".
        return value == DBNull.Value || value is null ? null : Convert.ToString(value)?.Trim();
    }

    private static string? ReadString(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return null;
        return Convert.ToString(row[column])?.Trim();
    }

    private static double ReadDouble(DataRow row, string column)
    {
        if (!row.Table.Columns.Contains(column) || row[column] == DBNull.Value) return 0;
        // Example: "12.5" parses to 12.5 under the invariant culture. Text that fails to parse
        // gives 0, the same as a missing column.
        return double.TryParse(Convert.ToString(row[column]), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>
    /// The invariant culture keeps the dot as the decimal separator. 12.5 is written as "12.5",
    /// where a comma culture would write "12,5" and split the value list.
    /// </summary>
    private static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Embedded quotes are doubled, so it's becomes 'it''s', and null becomes ''.
    /// </summary>
    private static string SqlQuote(string? value) => "'" + (value ?? "").Replace("'", "''") + "'";
}
