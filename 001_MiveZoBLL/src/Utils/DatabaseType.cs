using System.Data.Common;
using System.Data.Odbc;
using Microsoft.Data.Sqlite;

namespace MiveZo.BLL.Utils
{
    /// <summary>
    /// Database type to support
    /// </summary>
    public enum DatabaseType
    {
        /// <summary>
        /// Member order sets the underlying values: SQLite is 0 and MySQL_ODBC is 1.
        /// </summary>
        SQLite,
        MySQL_ODBC
    }
}
