/*
 * Defines a DataSet type whose table, named ConnectionFile, holds every connection setting as a
 * string column and hands out ConnectionFileRow objects with one typed property per column. The
 * table constructor adds the columns from the shared name list. The two table overrides make each
 * new row a ConnectionFileRow, and every row getter goes through GetString.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Typed table of a .gisq connection file: one ConnectionFile row of string columns, written
    /// and read with WriteXml/ReadXml in no XML namespace.
    /// </summary>
    [ComVisible(false)]
    internal class ConnectionFileDataSet : DataSet
    {
        /// <summary>
        /// Each name here must match the indexer key used by a row property, or that property fails
        /// when called.
        /// </summary>
        private static readonly string[] _columnNames = { "Server", "Port", "SSLMode", "Database", "Authentication", "Username", "Password", "DatabaseType" };

        internal class ConnectionFileDataTable : DataTable
        {
            public ConnectionFileDataTable() : base("ConnectionFile")
            {
                foreach (string columnName in _columnNames)
                    Columns.Add(columnName, typeof(string));
            }

            /// <summary>
            /// GetRowType and NewRowFromBuilder work as a pair: without them the table would create
            /// plain DataRow objects with no typed properties.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(ConnectionFileRow);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ConnectionFileRow(builder);
            }
        }

        /// <summary>
        /// A missing column value reads as null, since older files lack Port and SSLMode.
        /// </summary>
        internal class ConnectionFileRow : DataRow
        {
            internal ConnectionFileRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Server { get { return GetString("Server"); } set { this["Server"] = value; } }
            public string Port { get { return GetString("Port"); } set { this["Port"] = value; } }
            public string SSLMode { get { return GetString("SSLMode"); } set { this["SSLMode"] = value; } }
            public string Database { get { return GetString("Database"); } set { this["Database"] = value; } }
            public string Authentication { get { return GetString("Authentication"); } set { this["Authentication"] = value; } }
            public string Username { get { return GetString("Username"); } set { this["Username"] = value; } }
            public string Password { get { return GetString("Password"); } set { this["Password"] = value; } }
            public string DatabaseType { get { return GetString("DatabaseType"); } set { this["DatabaseType"] = value; } }

            private string GetString(string columnName)
            {
                // IsNull is true for a DBNull value, so an unset column reads as null instead of
                // failing the string cast; a file with no Port element gives Port == null.
                return IsNull(columnName) ? null : (string)this[columnName];
            }
        }
    }
}
