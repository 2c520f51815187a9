using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace MiveZo.BLL.Utils
{
    public class DatabaseUtils
    {
        /// <summary>
        /// Holds the message of the most recent failure on this instance. A later successful call
        /// does not clear it.
        /// </summary>
        private string m_strErrorMessage;

        /// <summary>
        /// One connection shared by all instances, opened and closed around each ODBC call.
        /// </summary>
        private static OdbcConnection m_ProductConnectionODBC = new OdbcConnection();

        private static DatabaseType m_DatabaseType = DatabaseType.SQLite;

        /// <summary>
        /// Read by every SQLite open; an empty or whitespace value makes OpenSqliteConnection
        /// throw.
        /// </summary>
        public static string m_strConnectionString = string.Empty;

        public DatabaseUtils()
        {
            m_strErrorMessage = string.Empty;
        }

        public string GetErrorMessage()
        {
            return m_strErrorMessage;
        }

        /// <summary>Configures the connection string and provider used by subsequent queries.</summary>
        public static void SetConnectionString(string strConnectionString, DatabaseType databaseType = DatabaseType.SQLite)
        {
            m_strConnectionString = strConnectionString;
            m_DatabaseType = databaseType;

            // The ODBC connection string is assigned only here, while for SQLite the stored string
            // is read at each open.
            if (databaseType == DatabaseType.MySQL_ODBC)
            {
                m_ProductConnectionODBC.ConnectionString = strConnectionString;
            }
        }

        /// <summary>Executes a non-query SQL statement using the configured database provider.</summary>
        public bool ExceuteQuery(string strQuery)
        {
            switch (m_DatabaseType)
            {
                case DatabaseType.SQLite:
                    return ExecuteSQLiteQuery(strQuery);

                case DatabaseType.MySQL_ODBC:
                    return ExecuteODBCQuery(strQuery);

                default:
                    // An unknown provider value throws instead of being reported through the error
                    // message.
                    throw new NotSupportedException($"Database type {m_DatabaseType} is not supported.");
            }
        }

        /// <summary>Executes a batch of statements inside a single transaction.</summary>
        public bool ExecuteInTransaction(IReadOnlyList<string> queries)
        {
            // Under ODBC no statement runs, and the call fails with a fixed message.
            if (m_DatabaseType != DatabaseType.SQLite)
            {
                m_strErrorMessage = "Transactions are only supported for SQLite.";
                return false;
            }

            return ExecuteSQLiteTransaction(queries);
        }

        /// <summary>Fetches rows using the configured database provider.</summary>
        public DataSet GetRecords(string strTableName, string strQuery)
        {
            switch (m_DatabaseType)
            {
                case DatabaseType.SQLite:
                    return GetSQLiteRecords(strTableName, strQuery);

                case DatabaseType.MySQL_ODBC:
                    return GetODBCRecords(strTableName, strQuery);

                default:
                    throw new NotSupportedException($"Database type {m_DatabaseType} is not supported.");
            }
        }

        /// <summary>Gets the provider configured for this application run.</summary>
        public static DatabaseType GetCurrentDatabaseType() => m_DatabaseType;

        public bool CompactDatabase()
        {
            switch (m_DatabaseType)
            {
                case DatabaseType.SQLite:
                    return CompactSqliteDatabase();  

                case DatabaseType.MySQL_ODBC:
                    // For ODBC nothing is executed and success is reported.
                    return true;

                default:
                    m_strErrorMessage = $"Compact is not supported for {m_DatabaseType}.";
                    return false;
            }
        }

        public void Dispose()
        {
            // Closes the shared static connection, so it affects every instance, not just this
            // one.
            if (m_ProductConnectionODBC.State == ConnectionState.Open)
            {
                m_ProductConnectionODBC.Close();
            }
        }

        private bool CompactSqliteDatabase()
        {
            try
            {
                using var connection = OpenSqliteConnection();

                // The checkpoint first copies the write-ahead log into the main file and truncates
                // the log, so VACUUM then rebuilds a file that holds all committed data. ANALYZE
                // afterwards refreshes the statistics the query planner uses.
                using (var walCommand = connection.CreateCommand())
                {
                    walCommand.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    walCommand.ExecuteNonQuery();
                }

                using (var vacuumCommand = connection.CreateCommand())
                {
                    vacuumCommand.CommandText = "VACUUM;";
                    vacuumCommand.ExecuteNonQuery();
                }

                using (var analyzeCommand = connection.CreateCommand())
                {
                    analyzeCommand.CommandText = "ANALYZE;";
                    analyzeCommand.ExecuteNonQuery();
                }

                return true;
            }
            catch (Exception ex)
            {
                m_strErrorMessage = ex.Message;
                return false;
            }
        }

        private static SqliteConnection OpenSqliteConnection()
        {
            // Throws before any connection is made, and each private caller catches this and turns
            // it into an error message with a false or empty result.
            if (string.IsNullOrWhiteSpace(m_strConnectionString))
            {
                throw new InvalidOperationException("Database connection string is not configured.");
            }

            var connection = new SqliteConnection(m_strConnectionString);
            connection.Open();
            ApplySqlitePragmas(connection);
            return connection;
        }

        private static void ApplySqlitePragmas(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            // WAL lets readers proceed during a write. busy_timeout waits up to 30000 ms (30
            // seconds) for a lock before failing. synchronous=NORMAL syncs less often than FULL.
            command.CommandText = "PRAGMA journal_mode=WAL;\r\nPRAGMA busy_timeout=30000;\r\nPRAGMA synchronous=NORMAL;";
            command.ExecuteNonQuery();
        }

        private bool ExecuteSQLiteQuery(string strQuery)
        {
            try
            {
                using var connection = OpenSqliteConnection();
                // The connection is disposed when the method returns, so nothing stays open
                // between calls.
                using var command = new SqliteCommand(strQuery, connection);
                command.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                m_strErrorMessage = ex.Message;
                return false;
            }
        }

        private bool ExecuteSQLiteTransaction(IReadOnlyList<string> queries)
        {
            try
            {
                using var connection = OpenSqliteConnection();
                // If any statement throws, Commit is never reached and disposing the uncommitted
                // transaction rolls back the earlier statements, so the batch applies all or
                // nothing.
                using var transaction = connection.BeginTransaction();

                // An empty list commits an empty transaction and returns true.
                foreach (var query in queries)
                {
                    using var command = new SqliteCommand(query, connection, transaction);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
                return true;
            }
            catch (Exception ex)
            {
                m_strErrorMessage = ex.Message;
                return false;
            }
        }

        private DataSet GetSQLiteRecords(string strTableName, string strQuery)
        {
            var dataSet = new DataSet();

            try
            {
                using var connection = OpenSqliteConnection();
                using var command = new SqliteCommand(strQuery, connection);
                using var reader = command.ExecuteReader();
                // The table takes the caller's name, so callers can find it as
                // dataSet.Tables[strTableName].
                var table = new DataTable(strTableName);
                table.Load(reader);
                dataSet.Tables.Add(table);
            }
            catch (Exception ex)
            {
                // On failure the DataSet comes back with no tables, and only the error message
                // records why.
                m_strErrorMessage = ex.Message;
            }

            return dataSet;
        }

        private bool ExecuteODBCQuery(string strQuery)
        {
            try
            {
                // The state check reuses the shared connection if it is already open, and the
                // finally block closes it again whatever the outcome.
                if (m_ProductConnectionODBC.State != ConnectionState.Open)
                {
                    m_ProductConnectionODBC.Open();
                }

                using var odbcCommand = new OdbcCommand(strQuery, m_ProductConnectionODBC);
                odbcCommand.ExecuteNonQuery();
                return true;
            }
            catch (Exception ex)
            {
                m_strErrorMessage = ex.Message;
                return false;
            }
            finally
            {
                if (m_ProductConnectionODBC.State == ConnectionState.Open)
                {
                    m_ProductConnectionODBC.Close();
                }
            }
        }

        private DataSet GetODBCRecords(string strTableName, string strQuery)
        {
            var dataSet = new DataSet();

            try
            {
                if (m_ProductConnectionODBC.State != ConnectionState.Open)
                {
                    m_ProductConnectionODBC.Open();
                }

                using var odbcAdapter = new OdbcDataAdapter(strQuery, m_ProductConnectionODBC);
                // Fill creates the table under strTableName, with columns taken from the result
                // set.
                odbcAdapter.Fill(dataSet, strTableName);
            }
            catch (Exception ex)
            {
                // As with SQLite, a failed query returns an empty DataSet rather than throwing.
                m_strErrorMessage = ex.Message;
            }
            finally
            {
                if (m_ProductConnectionODBC.State == ConnectionState.Open)
                {
                    m_ProductConnectionODBC.Close();
                }
            }

            return dataSet;
        }
    }
}
