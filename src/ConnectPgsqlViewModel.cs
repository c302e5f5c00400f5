/*
 * View model for the PostgreSQL connection dialog. It edits one ConnectionFile held in _connection
 * and validates it for WPF in two places: IDataErrorInfo and the CanOk check on the Ok command. On
 * Ok it tests the server, checks the database with GISquirrelUtilities.CheckMetadataTable, writes
 * the connection file and saves settings. The view reports changes through ViewEvents, and a
 * Database change makes LoadDatabases refill the Databases list from the server. Every server
 * connection is built by GetNpgsqlConnection, which can put template1 in place for a moment so the
 * server can be reached before a database is chosen. The dialog is closed only through
 * CloseConnectPgsqlWindowEvent.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Data;
using Npgsql;
using Microsoft.Win32;
using System.IO;
using System.ComponentModel;
using Seldanix.GISquirrel.Properties;
using System.Linq;
using System.Text;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    class ConnectPgsqlViewModel : ViewModelBase, IDataErrorInfo
    {
        /// <summary>
        /// The connection being edited. Every bound property below reads and writes this object
        /// directly; the constructor always assigns it, and nothing later replaces it.
        /// </summary>
        private ConnectionFile _connection;

        #region Constructor

        /// <summary>
        /// Parameterless constructor to create a form with default connection settings
        /// </summary>
        public ConnectPgsqlViewModel()
        {
            // Does the ConnectionFile setting refer to an existing valid
            // PostGIS connection file --- if yes start with the settings
            // from that file but make sure the DatabaseType is set to PostGIS
            ConnectionFile cf = null;
            // The last connection file is reused only if the setting names a file that still
            // exists and that file describes a PostGIS database. Otherwise cf stays null and the
            // defaults below are used.
            if (!String.IsNullOrEmpty(Settings.Default.LastUsedConnectionFile) && System.IO.File.Exists(Settings.Default.LastUsedConnectionFile)) {
                cf = new ConnectionFile(Settings.Default.LastUsedConnectionFile);
                if (cf.DatabaseType != DatabaseType.PostGis)
                    cf = null;
            }
            if (cf != null) {
                _connection = cf;
            }
            else {
                // Create a "default" connection
                _connection = new ConnectionFile();
                // Defaults for a local server: the standard PostgreSQL port 5432, with SSL
                // preferred but not required.
                _connection.Server = "localhost";
                _connection.Port = 5432;
                _connection.SslMode = Npgsql.SslMode.Prefer;
                _connection.DatabaseType = DatabaseType.PostGis;
                _connection.AuthenticationType = AuthenticationType.DatabaseAuthentication;
            }
        }

        #endregion
        #region ViewModelBase implementation members (for WPF)

        string _displayName = "PostgreSQL connection";
        public override string DisplayName {
            get {
                return _displayName;
            }
            protected set {
                _displayName = value;
            }
        }

        public override string WindowTitle {
            get {
                return (this.DisplayName);
            }
        }

        #endregion

        #region Ok, Cancel buttons

        private RelayCommand _okCommand;

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    Action<object> act = new System.Action<object>(OkCommandClick);
                    // The Ok button is enabled only while CanOk holds. WPF checks it again each
                    // time the IDataErrorInfo indexer calls
                    // CommandManager.InvalidateRequerySuggested.
                    _okCommand = new RelayCommand(act, param => CanOk);
                }
                return _okCommand;
            }
        }
        private void OkCommandClick(object param)
        {
            try {
                // resetDatabase is false, so the test opens the database the user chose; CanOk has
                // already ensured it is not empty.
                using (NpgsqlConnection conn = GetNpgsqlConnection(_connection, false)) {
                    // Test the connection 
                    conn.Open();
                    conn.Close();

                    // Check if it is a PostGIS database
                    DbBaseClass db = DbFactory.CreateDb(_connection);
                    // DatabaseType() is read while the connection is open, and the finally block
                    // closes the connection even if that call throws.
                    db.OpenConnection();
                    try {
                        _connection.DatabaseType = db.DatabaseType();
                    }
                    finally {
                        db.CloseConnection();
                    }

                    // Check if Squirrel can work with the database
                    if (GISquirrelUtilities.CheckMetadataTable(db, true)) {
                        // Write connection file
                        _connection.WriteConnectionFile();

                        // Update and save settings 
                        Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), DatabaseType.PostGis);
                        // The setting is pointed at the file just written, so the Save that
                        // follows stores it.
                        Settings.Default.LastUsedConnectionFile = _connection.File;
                        Settings.Default.Save();

                        // Tell the dialog to close
                        if (CloseConnectPgsqlWindowEvent != null)
                            CloseConnectPgsqlWindowEvent(_connection);
                    }
                    else {
                        // Tell the dialog to close
                        if (CloseConnectPgsqlWindowEvent != null)
                            CloseConnectPgsqlWindowEvent(null);
                    }
                }
            }
            catch (NpgsqlException pgex) {
                // Only NpgsqlException is caught here. The server's message is shown and the
                // dialog still closes with null, so the caller gets no connection.
                MessageBox.Show("PostgreSQL Server responded with an error:\n" + pgex.Message, Resources.ApplicationName, 
                    MessageBoxButton.OK, MessageBoxImage.Stop);

                // Tell the dialog to close
                if (CloseConnectPgsqlWindowEvent != null)
                    CloseConnectPgsqlWindowEvent(null);
            }
        }
        private bool CanOk {
            get {
                // Requires a host, a port in 1–65535, a database, a user name and a connection
                // file path. The file path has no IDataErrorInfo message, so a missing file
                // disables Ok without any visible error.
                return !(String.IsNullOrEmpty(_connection.Server) || _connection.Port < 1 || _connection.Port > 65535 ||
                    String.IsNullOrEmpty(_connection.Database) || String.IsNullOrEmpty(_connection.Username) || String.IsNullOrEmpty(_connection.File));
            }
        }

        private RelayCommand _cancelCommand;

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    Action<object> act = new System.Action<object>(CancelCommandClick);
                    _cancelCommand = new RelayCommand(act);
                }
                return _cancelCommand;
            }
        }
        private void CancelCommandClick(object param)
        {
            // Tell the dialog to close
            if (CloseConnectPgsqlWindowEvent != null)
                CloseConnectPgsqlWindowEvent(null);
        }

        #endregion

        #region Properties for write-back dialog

        public string Host {
            get {
                return (_connection.Server);
            }
            set {
                // Empty or unchanged values are ignored, so the model keeps its last non-empty
                // host; no PropertyChanged is raised here.
                if (!String.IsNullOrEmpty(value) && value != _connection.Server) {
                    _connection.Server = value;
                }
            }
        }

        public int Port {
            get {
                return (_connection.Port);
            }
            set {
                // Out-of-range values are dropped. For example, 70000 leaves the previous port in
                // place, so validation still sees that earlier, valid port.
                if (value != _connection.Port && value > 0 && value <65536) {
                    _connection.Port = value;
                }
            }
        }

        public string SslMode {
            get {
                // The enum is exposed as its name so the view can bind it against the string list
                // from SslModes. The setter ignores any name that is not a member of SslMode.
                return (Enum.GetName(typeof(SslMode), _connection.SslMode));
            }
            set {
                if (Enum.IsDefined(typeof(SslMode), value)) {
                    _connection.SslMode = (SslMode)Enum.Parse(typeof(SslMode), value);
                }
            }
        }
        private string[] _sslModes;
        public string[] SslModes {
            get {
                if (_sslModes == null) {
                    // The names are fetched once and cached for the life of the view model.
                    _sslModes = Enum.GetNames(typeof(SslMode));
                }
                return (_sslModes);
            }
            set {
            }
        }
        
        private string[] _hosts = new string[] {};
        private string[] _databases = new string[] { };
        /// <summary>
        /// Filled only by LoadDatabases, which replaces the whole array and raises PropertyChanged
        /// for it.
        /// </summary>
        public string[] Databases {
            get {
                return (_databases);
            }
            set {
            }
        }
        public string Database {
            get {
                return (_connection.Database);
            }
            set {
                // Empty and unchanged values are ignored. The database list is reloaded
                // separately, when the view reports a Database change through ViewEvents.
                if (!String.IsNullOrEmpty(value) && value != _connection.Database) {
                    _connection.Database = value;
                }
            }
        }

        /// <summary>
        /// Lists the server's databases through Npgsql's GetSchema, drops names starting with
        /// "template" and sorts the rest. For example, postgres, template0 and template1 give just
        /// postgres. Any failure is shown in a message box and leaves the list empty.
        /// </summary>
        private void LoadDatabases() {
            String[] databases = new String[] {};

            NpgsqlConnection conn = null;
            try {
                if (_connection != null && !String.IsNullOrEmpty(_connection.Server)) {
                    // resetDatabase is true, so the connection targets template1 and works before
                    // a valid database has been entered.
                    conn = GetNpgsqlConnection(_connection, true);
                    if (conn != null) {
                        conn.Open();
                        DataTable all_databases = conn.GetSchema("Databases");
                        // ToLower makes the template filter ignore case, so a database named
                        // Template_x is hidden as well.
                        databases =
                            (from r in all_databases.AsEnumerable()
                             let dbName = r.Field<string>("database_name")
                             where !dbName.ToLower().StartsWith("template")
                             orderby dbName
                             select dbName).ToArray();
                    }
                }
            }
            catch (NpgsqlException ex) {
                MessageBox.Show(ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            catch (Exception ex) {
                MessageBox.Show(ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            finally {
                // Clean up 
                if (conn != null && conn.State != ConnectionState.Closed)
                    conn.Close();

                // Update GUI
                _databases = databases;
                // The list is published in finally, so the view always receives one: empty after a
                // failure or when no host is set.
                OnPropertyChanged("Databases");
            
                // Automatically set a database if only the default
                // database is available
                if (_databases.Length == 1)
                    _connection.Database = _databases[0];
                // With exactly one candidate, that name is written straight to the connection,
                // bypassing the Database setter. PropertyChanged for Database is raised in every
                // case so the view reads the value again.
                OnPropertyChanged("Database");
            }
        }

        /// <summary>
        /// Builds an unopened NpgsqlConnection from connFile, or returns null when connFile is
        /// null; the caller must open and close it.
        /// </summary>
        private NpgsqlConnection GetNpgsqlConnection(ConnectionFile connFile, bool resetDatabase) {
            // Create connection
            NpgsqlConnection conn;
            if (connFile != null) {
                string database = connFile.Database;
                // An empty database also forces template1, because the connection string needs a
                // database name. For example, an empty Database with resetDatabase false still
                // connects to template1.
                resetDatabase |= String.IsNullOrEmpty(connFile.Database);
                if (resetDatabase) {
                    connFile.Database = "template1";
                }
                try {
                    // Sslmode is written as the enum member's name, for example Prefer.
                    conn = new NpgsqlConnection(String.Format(
                        "Server={0};Port={1};Database={2};User Id={3};Password={4};Sslmode={5}",
                        connFile.Server, connFile.Port, connFile.Database, connFile.Username, connFile.Password, Enum.GetName(typeof(SslMode), connFile.SslMode)));
                }
                finally {
                    // Put back in finally so template1 never stays in the connection file, even if
                    // building the connection throws. When a reset was requested, a database
                    // already entered is kept.
                    if (resetDatabase) {
                        connFile.Database = database;
                    }
                }
            } 
            else {
                return null;
            }
            return (conn);
        }

        public string UserName {
            get {
                return (_connection.Username);
            }
            set {
                if (!String.IsNullOrEmpty(value) && value != _connection.Username) {
                    _connection.Username = value;
                }
            }
        }

        public string Password {
            get {
                return (_connection.Password);
            }
            set {
                // Unlike Host, Database and UserName, an empty value is accepted here, so the
                // password can be cleared.
                if (value != _connection.Password) {
                    _connection.Password = value;
                }
            }
        }

        public string ConnectionFile {
            get {
                return (_connection.File);
            }
            set {
                // _connection.File keeps the value exactly as given. The setting stores its
                // absolute form, resolved against the current directory, and is written to disk
                // only when Settings.Default.Save runs, as Ok does.
                _connection.File = value;
                OnPropertyChanged("ConnectionFile");
                Settings.Default.LastUsedConnectionFile = Path.GetFullPath(value);
            }
        }
        private ICommand _fileCommand;

        public ICommand FileCommand
        {
            get
            {
                if (_fileCommand == null)
                {
                    var fileCommand = new System.Action<object>(this.File);
                    _fileCommand = new RelayCommand(fileCommand);
                }
                return _fileCommand;
            }

        }
        /// <summary>
        /// Asks for the connection file path with a save dialog. A confirmed choice is assigned
        /// through the ConnectionFile property, so PropertyChanged fires and the setting updates
        /// too; cancelling changes nothing.
        /// </summary>
        private void File(object param)
        {
            bool result = false;

            // Configure save file dialog box
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = Resources.FileExtension; 
            // The same extension fills both the label and the pattern of the single filter entry.
            dlg.Filter = string.Format("Connection files (.{0})|*.{0}", dlg.DefaultExt); 
            
            // Set initial values
            if (String.IsNullOrEmpty(_connection.File)) {
                dlg.InitialDirectory = Path.GetDirectoryName(_connection.File); 
            } 
            else {
                dlg.InitialDirectory = Path.GetDirectoryName(_connection.File); 
                dlg.FileName = Path.GetFileName(_connection.File);
            }

            // Show save file dialog box
            result = (bool)dlg.ShowDialog();

            // Process save file dialog box results
            if (result) {
                // Save document
                ConnectionFile = dlg.FileName;
            }
        }

        #endregion

        #region Event handler for window closing 

        /// <summary>
        /// Receivers get the checked connection after a successful Ok, and null after Cancel, a
        /// failed metadata check or a server error.
        /// </summary>
        internal event CloseConnectPgsqlWindowEventHandler CloseConnectPgsqlWindowEvent;
        internal delegate void CloseConnectPgsqlWindowEventHandler(ConnectionFile connectionFile);

        #endregion

        #region IDataErrorInfo & CommandManger
        /// <summary>
        /// Appends each failing field after ", ", then swaps the leading comma for the prefix. For
        /// example, an empty Server and Port 0 build ", host name, port", which becomes "Please
        /// provide host name, port"; null means there is no error.
        /// </summary>
        string IDataErrorInfo.Error {
            get {
                StringBuilder sb = new StringBuilder();
                if (String.IsNullOrEmpty(_connection.Server))
                    sb.Append(", host name");
                if (_connection.Port < 1 || _connection.Port > 65535)
                    sb.Append(", port");
                if (String.IsNullOrEmpty(_connection.Database))
                    sb.Append(", database name");
                if (String.IsNullOrEmpty(_connection.Username))
                    sb.Append(", user name");
                return sb.Length <= 0 ? null : sb.Remove(0, 1).Insert(0, "Please provide").ToString(); 
            }
        }

        /// <summary>
        /// Returns the message for one property, keyed by the bound names Host, Port, Database and
        /// UserName; any other name yields null. Each call also asks WPF to re-query command state,
        /// which re-runs CanOk through RelayCommand.CanExecuteChanged.
        /// </summary>
        string IDataErrorInfo.this[string columnName] {
            get {
                string error = null;
                switch (columnName) {
                    case "Host":
                        if (String.IsNullOrEmpty(_connection.Server))
                            error = "Please provide a host name";
                        break;
                    case "Port":
                        if (_connection.Port < 1 || _connection.Port > 65535)
                            error = "Please provide a valid port";
                        break;
                    case "Database":
                        if (String.IsNullOrEmpty(_connection.Database))
                            error = "Please provide a database name";
                        break;
                    case "UserName":
                        if (String.IsNullOrEmpty(_connection.Username))
                            error = "Please provide a user name";
                        break;
                }
                // Fix the IsEnabled of the Ok button 
                CommandManager.InvalidateRequerySuggested();
                return error;
            }
        }
        #endregion

        /// <summary>
        /// Receives change notifications from the view. After the base handling, a Database
        /// notification reloads the database list, which takes a round trip to the server.
        /// </summary>
        public override void ViewEvents(Window window, System.IntPtr windowHandle, string propertyName, object propertyValue)
        {
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);
            switch (propertyName) {
                case "Database":
                    LoadDatabases();
                    break;
            }
        }
    }
}
