/*
 * Holds the settings for one database connection, saves and loads them as a single-row XML table,
 * and builds a provider connection string from them. Reading parses the authentication and the
 * database type, and reads port and SSL mode only for PostGIS. Legacy SQL Server type names are
 * mapped to the current enum names, and the file is rewritten at once with the new name. The
 * IDataErrorInfo members run one validator per field so bound forms can show errors. Static
 * dictionaries map database types to short and display names, and display names back to types.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class ConnectionFile : System.ComponentModel.IDataErrorInfo
    {
        private string _server;
        /// <summary>
        /// Port and SSL mode only matter for PostGis: they are saved for every type but read back
        /// and validated only for PostGis.
        /// </summary>
        private int _port;
        private SslMode _sslMode;
        private string _database;
        private AuthenticationType _authentication;
        private string _username;
        private string _password;
        private DatabaseType _databaseType;

        private string _file;
        private bool _upgradeConnectionFile = false; //set in ReadConnectionFile and indicates we need to overwrite the existing file immediately after we load it

        public ConnectionFile() { }

        /// <summary>
        /// Leaves port at 0 and SSL mode at the enum's zero value, which suits SQL Server style
        /// connections; port 0 fails ValidatePort only if the type is PostGis.
        /// </summary>
        public ConnectionFile(string server, string database, AuthenticationType authentication, string username, string password, DatabaseType databaseType)
        {
            _server = server;
            _database = database;
            _authentication = authentication;
            _username = username;
            _password = password;
            _databaseType = databaseType;
        }

        /// <summary>
        /// Authentication is fixed to database authentication because the PostGis connection string
        /// always embeds the user name and password.
        /// </summary>
        public ConnectionFile(string server, int port, SslMode sslm, string database, string username, string password, DatabaseType databaseType = DatabaseType.PostGis)
        {
            _server = server;
            _port = port;
            _sslMode = sslm;
            _database = database;
            _authentication = AuthenticationType.DatabaseAuthentication;
            _username = username;
            _password = password;
            _databaseType = databaseType;
        }

        /// <summary>
        /// A read failure is rethrown with the message prefixed; the new exception carries the
        /// original's inner exception, not the original exception itself.
        /// </summary>
        public ConnectionFile(string file)
        {
            try
            {
                _file = file;
                ReadConnectionFile();
            }
            catch (Exception ex)
            {
                throw new Exception("Error reading conection file\n" + ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Overwrites the file at _file with a one-row table, so _file must be set first. Port and
        /// enums are stored as their ToString text, which ReadConnectionFile parses back.
        /// </summary>
        internal void WriteConnectionFile()
        {
            ConnectionFileDataSet.ConnectionFileDataTable connectionFileDataTable = new ConnectionFileDataSet.ConnectionFileDataTable();
            // Rows.Add with no values appends an empty row of the typed row class, and each column
            // is then filled in.
            ConnectionFileDataSet.ConnectionFileRow connectionFileRow = (ConnectionFileDataSet.ConnectionFileRow)connectionFileDataTable.Rows.Add();
            connectionFileRow.Server = _server;
            connectionFileRow.Port = _port.ToString();
            connectionFileRow.SSLMode = _sslMode.ToString();
            connectionFileRow.Database = _database;
            connectionFileRow.Authentication = _authentication.ToString();
            //Clear username and password if not required - when saving an 'other' type connection file we need to remember the possibly hidden credentials
            if (_authentication == AuthenticationType.WindowsAuthentication)
            {
                // This clears the instance's own fields, not only the saved row, so the object
                // holds no credentials after saving.
                _username = string.Empty;
                _password = string.Empty;
            }
            else
            {
                //for setter incase this ever does something other than storing
                if (_username == null) { Username = string.Empty; }
                // Null values are turned into empty strings before being stored in the row.
                if (_password == null) { _password = string.Empty; }
            }
            connectionFileRow.Username = _username;
            connectionFileRow.Password = _password;
            connectionFileRow.DatabaseType = _databaseType.ToString();

            connectionFileDataTable.WriteXml(_file);
        }

        /// <summary>
        /// The legacy text SQLServerAuthentication reads as database authentication; any other
        /// unrecognised text, or null, becomes Other.
        /// </summary>
        internal static AuthenticationType ConvertStringToAuthenticationType(string authenticationType)
        {
            switch (authenticationType)
            {
                case "WindowsAuthentication":
                    return AuthenticationType.WindowsAuthentication;
                case "SQLServerAuthentication":
                case "DatabaseAuthentication":
                    return AuthenticationType.DatabaseAuthentication;
                default:
                    return AuthenticationType.Other;
            }
        }

        /// <summary>
        /// Applies the legacy renames first, then parses case-insensitively. For example,
        /// "SqlServerSpatial" becomes MssqlSpatial with upgrade set to true. Text that cannot be
        /// parsed yields Unknown with upgrade false, so an unknown type never triggers a rewrite.
        /// </summary>
        internal static DatabaseType ConvertStringToDatabaseType(string dbType, out bool upgrade)
        {
            try
            {
                upgrade = Upgrade(ref dbType);
                return (DatabaseType)Enum.Parse(typeof(DatabaseType), dbType, true);
            }
            catch
            {
                upgrade = false;
                return DatabaseType.Unknown;
            }
        }

        /// <summary>
        /// Loads only a table with exactly one row; zero rows or several rows leave every field as
        /// it was without raising an error. Errors from ReadXml or the parsing are rethrown
        /// unchanged, and the constructor then wraps them.
        /// </summary>
        private void ReadConnectionFile()
        {
            try
            {
                System.Data.DataTable connectionFileDataTable = new ConnectionFileDataSet.ConnectionFileDataTable();
                connectionFileDataTable.ReadXml(_file);
                if (connectionFileDataTable.Rows.Count == 1)
                {
                    ConnectionFileDataSet.ConnectionFileRow dataRow = (ConnectionFileDataSet.ConnectionFileRow)connectionFileDataTable.Rows[0];
                    _server = dataRow.Server;
                    _database = dataRow.Database;
                    _authentication = ConvertStringToAuthenticationType(dataRow.Authentication);
                    _username = dataRow.Username;
                    _password = dataRow.Password;
                    _databaseType = ConvertStringToDatabaseType(dataRow.DatabaseType, out _upgradeConnectionFile);
                    switch (_databaseType)
                    {
                        case DatabaseType.PostGis:
                            // A missing or non-numeric port throws here, which fails the whole
                            // load; for non-PostGis types the port stays 0.
                            _port = Int32.Parse(dataRow.Port);
                            _sslMode = ConvertStringToSslMode(dataRow.SSLMode);
                            break;
                        case DatabaseType.MssqlNonSpatial:
                        case DatabaseType.MssqlSpatial:
                            //Do nothing
                            break;
                        case DatabaseType.Oracle:
                        case DatabaseType.DB2:
                        case DatabaseType.Informix:
                        default:
                            break;
                    }
                    //existing connection files, even if they load ok, might need their database type abbreviation upgrading to new format
                    if (_upgradeConnectionFile) { WriteConnectionFile(); }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Rewrites legacy SQL Server type names, in either capitalisation, to the current enum
        /// names and reports whether a rename happened; any other text is left unchanged.
        /// </summary>
        private static bool Upgrade(ref string dbType)
        {
            switch (dbType)
            {
                case "SQLServerSpatial":
                case "SqlServerSpatial":
                    dbType = "MssqlSpatial";
                    return true;
                case "SQLServerNonSpatial":
                case "SqlServerNonSpatial":
                    dbType = "MssqlNonSpatial";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Unlike the database type, this parse is case-sensitive, so "prefer" in lower case also
        /// falls back to Prefer instead of failing the load.
        /// </summary>
        private SslMode ConvertStringToSslMode(string sslModeString)
        {
            try
            {
                return (SslMode)Enum.Parse(typeof(SslMode), sslModeString);
            }
            catch
            {
                return SslMode.Prefer; //return default off failure
            }
        }

        internal string Server
        {
            get { return _server; }
            set { _server = value; }
        }

        internal int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        internal SslMode SslMode
        {
            get { return _sslMode; }
            set { _sslMode = value; }
        }

        internal string Database
        {
            get { return _database; }
            set { _database = value; }
        }

        internal AuthenticationType AuthenticationType
        {
            get { return _authentication; }
            set { _authentication = value; }
        }

        internal string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        internal string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        internal DatabaseType DatabaseType
        {
            get { return _databaseType; }
            set { _databaseType = value; }
        }

        internal string File
        {
            get { return _file; }
            set { _file = value; }
        }

        /// <summary>
        /// Built from the current fields each time it is read. SQL Server with database
        /// authentication embeds user and password, and any other authentication uses integrated
        /// security. PostGis always embeds credentials, port and the SSL mode name, for example
        /// Server=h;Port=5432;Database=d;User Id=u;Password=p;Sslmode=Prefer. Every other type,
        /// including Unknown, throws.
        /// </summary>
        internal string ConnectionString
        {
            get
            {
                switch (this.DatabaseType)
                {
                    case DatabaseType.MssqlSpatial:
                    case DatabaseType.MssqlNonSpatial:
                        if (this.AuthenticationType == AuthenticationType.DatabaseAuthentication)
                        {
                            return string.Format("Data Source={0};Initial Catalog={1};User Id={2};Password={3};", Server, Database, Username, Password);
                        }
                        else
                        {
                            return "Server=" + Server + ";Integrated Security=True;Initial Catalog=" + Database;
                        }
                    case DatabaseType.PostGis:
                        return string.Format("Server={0};Port={1};Database={2};User Id={3};Password={4};Sslmode={5}", Server, Port, Database, Username, Password, Enum.GetName(typeof(SslMode), this.SslMode));
                    case DatabaseType.Oracle:
                    default:
                        throw new Exception(string.Format("Database type ({0}) not handled.", this.DatabaseType));
                }
            }
        }

        #region Error and column error properties

        /// <summary>
        /// Returns null only when every validator passes, and otherwise one generic message; the
        /// field-specific text comes from the indexer.
        /// </summary>
        public string Error
        {
            get
            {
                if (ValidateServer() == null && ValidatePort() == null && ValidateUsername() == null && ValidatePassword() == null && ValidateDatabase() == null && ValidateConnectionFile() == null)
                {
                    return null;
                }
                else
                {
                    return "Error in connection file";
                }
            }
        }

        /// <summary>
        /// Returns an error message that indicates the status of the named column. This
        /// message must be "" (the default string value) if the named column is valid.
        /// </summary>
        /// <param name="columnName">The name of the column that is being validated.</param>
        /// <returns>
        /// An error message indicating the column's status, or "" if the column is valid.
        /// </returns>
        public string this[string columnName]
        {
            // Column names not listed here give null, which WPF binding treats as no error.
            get
            {
                String result = null;
                switch (columnName)
                {
                    case "Server":
                        result = ValidateServer();
                        break;
                    case "Port":
                        result = ValidatePort();
                        break;
                    case "Username":
                        result = ValidateUsername();
                        break;
                    case "Password":
                        result = ValidatePassword();
                        break;
                    case "Database":
                        result = ValidateDatabase();
                        break;
                    case "ConnectionFile":
                        result = ValidateConnectionFile();
                        break;
                    default:
                        break;
                }
                return result;
            }
        }
        #endregion

        #region Validation

        private string ValidateServer()
        {
            if (string.IsNullOrEmpty(_server))
            {
                return "Server required";
            }
            return null;
        }

        /// <summary>
        /// The port is checked only for PostGis, where it must lie between 1 and 65535. The default
        /// 0 from the SQL Server constructor passes for SQL Server but fails if the type is later
        /// switched to PostGis.
        /// </summary>
        private string ValidatePort()
        {
            if (this.DatabaseType == Seldanix.GISquirrel.DatabaseType.PostGis)
            {
                if ((Port < 1) || (Port > 65535))
                {
                    return "Invalid port";
                }
            }
            return null;
        }
        
        /// <summary>
        /// A user name is required only under database authentication; Windows and Other
        /// authentication accept an empty one.
        /// </summary>
        private string ValidateUsername()
        {
            if ((_authentication == AuthenticationType.DatabaseAuthentication) && string.IsNullOrEmpty(_username))
            {
                return "User name required";
            }
            return null;
        }

        /// <summary>
        /// Always passes, so an empty password is accepted for every authentication type.
        /// </summary>
        private string ValidatePassword()
        {
            return null;
        }

        private string ValidateDatabase()
        {
            if (string.IsNullOrEmpty(_database))
            {
                return "Database required";
            }
            return null;
        }

        /// <summary>
        /// Fails while no file path is set, so Error also reports a problem for any instance that
        /// has not yet been given a path.
        /// </summary>
        private string ValidateConnectionFile()
        {
            if (string.IsNullOrEmpty(_file))
            {
                return "File required";
            }
            return null;
        }
        #endregion

        #region Database type abbreviations and full names

        /// <summary>
        /// Both SQL Server types share the abbreviation "Mssql", so this map cannot be inverted
        /// without a duplicate key; Unknown maps to null.
        /// </summary>
        internal static Dictionary<DatabaseType, string> DatabaseTypeAbbreviations = new Dictionary<DatabaseType, string>()
        {
            { DatabaseType.Unknown, null},
            { DatabaseType.MssqlSpatial, "Mssql" },
            { DatabaseType.MssqlNonSpatial, "Mssql" },
            { DatabaseType.PostGis, "Pgsql" },
            { DatabaseType.Oracle, "Oracle" },
            { DatabaseType.DB2, "DB2" },
            { DatabaseType.Informix, "Ifx" }
        };

        internal static Dictionary<DatabaseType, string> DatabaseTypeFullnames = new Dictionary<DatabaseType, string>()
        {
            { DatabaseType.Unknown, null},
            { DatabaseType.MssqlSpatial, "Microsoft SQL Server Spatial" },
            { DatabaseType.MssqlNonSpatial, "Microsoft SQL Server" },
            { DatabaseType.PostGis, "PostGIS" },
            { DatabaseType.Oracle, "Oracle" },
            { DatabaseType.DB2, "DB2" },
            { DatabaseType.Informix, "Informix" },
        };

        /// <summary>
        /// Static initialisers run in the order they are written, so this must stay below
        /// DatabaseTypeFullnames. Unknown's null name becomes the empty-string key, because
        /// dictionary keys cannot be null.
        /// </summary>
        internal static Dictionary<string, DatabaseType> DatabaseTypeFullnamesReverseLookup = DatabaseTypeFullnames.Select(kv => new KeyValuePair<string, DatabaseType>(kv.Value == null ? string.Empty : kv.Value, kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
        #endregion
    }
}
