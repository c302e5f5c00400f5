/*
 * View model for a dialog that builds and tests a SQL Server connection file. It starts from the
 * last used connection file when that file is of a SQL Server type, with the database cleared. The
 * view edits server, authentication, credentials, database and file path through properties that
 * write into one ConnectionFile. Server and database lists are filled on demand, from network
 * enumeration and from the server's schema. OK tests the connection, checks the metadata table,
 * writes the file and saves settings. OK, cancel and handled SQL errors all finish by raising the
 * close event, which passes the connection only on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class ConnectMssqlViewModel : ViewModelBase, IDataErrorInfo
    {
        private IApplication _app;
        /// <summary>
        /// Event raised on close of dialog; null when user cancels
        /// </summary>
        /// <param name="connectionFile"></param>
        internal delegate void CloseConnectMssqlWindowEventHandler(ConnectionFile connectionFile);
        internal event CloseConnectMssqlWindowEventHandler CloseConnectMssqlWindowEvent;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _fileCommand;
        /// <summary>
        /// Database names from the last successful LoadDatabases, sorted by name; empty until then.
        /// </summary>
        private List<String> _databases = new List<String>();
        /// <summary>
        /// Null until Servers is first read, then cached for the life of the view model.
        /// </summary>
        private List<String> _servers;
        /// <summary>
        /// Every bound property reads and writes this object, and both validation and OK use it.
        /// </summary>
        private ConnectionFile _connection = new ConnectionFile();

        public ConnectMssqlViewModel(IApplication application)
        {
            _app = application;
            SetDefaults();
        }

		private void SetDefaults()
		{
			try
			{
                // Default type when no usable last connection exists; OK later replaces it with
                // the type the database reports.
                _connection.DatabaseType = DatabaseType.MssqlSpatial;
                if (!String.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile))
                {
                    ConnectionFile cf = new ConnectionFile(Properties.Settings.Default.LastUsedConnectionFile);
                    // A last file of any other type, such as PostGIS, is ignored and the fresh
                    // connection is kept.
                    if (cf.DatabaseType == DatabaseType.MssqlNonSpatial || 
                        cf.DatabaseType == DatabaseType.MssqlSpatial)
                    {
                        _connection = cf;
                    }
                }
                // The database is always cleared, so CanOk stays false until the user picks one
                // again.
                _connection.Database = String.Empty;
			}
			catch (Exception)
			{
			}
		}

        public override string WindowTitle { get { return "Microsoft SQL Server Connection"; } }

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    Action<object> action = new Action<object>(OkCommandClick);
                    // The button's enabled state follows CanOk, which WPF re-queries after each
                    // validation call in the indexer.
                    _okCommand = new RelayCommand(action, param => this.CanOk);
                }
                return _okCommand;
            }
        }
        // Event handler for OK button press
        private void OkCommandClick(object param)
        {
            try
            {
                // Opening and closing a plain SqlConnection first tests the connection string, so
                // a bad server or login surfaces as the SqlException handled below.
                using (SqlConnection mssqlConnection = new SqlConnection(_connection.ConnectionString))
                {
                    mssqlConnection.Open();
                    mssqlConnection.Close();
                }
                // The factory picks the class from the current DatabaseType. The type the database
                // then reports is stored, so a spatial or non-spatial server is recorded as it is.
                DbBaseClass db = DbFactory.CreateDb(_connection);
                db.OpenConnection();
                _connection.DatabaseType = db.DatabaseType();
                db.CloseConnection();

                // The file is written and the settings are saved only when the metadata check
                // passes; otherwise the window is closed with null.
                if (GISquirrelUtilities.CheckMetadataTable(db, true))
                {
                    _connection.WriteConnectionFile();
                    // Stored as the enum member's name, for example MssqlSpatial.
                    Properties.Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), db.DatabaseType());
                    Properties.Settings.Default.LastUsedConnectionFile = _connection.File;
                    Properties.Settings.Default.Save();

                    if (CloseConnectMssqlWindowEvent != null)
                    {
                        CloseConnectMssqlWindowEvent(_connection);
                    }
                }
                else if (CloseConnectMssqlWindowEvent != null)
                {
                    CloseConnectMssqlWindowEvent(null);
                }
            }
            catch (SqlException sqlException)
            {
                // Only SqlException is caught here; other exceptions leave this handler.
                MessageBox.Show("SQL Server responded with an error: " + sqlException.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                if (CloseConnectMssqlWindowEvent != null)
                {
                    CloseConnectMssqlWindowEvent(null);
                }
            }
        }
        // Can OK button be invoked?
        private Boolean CanOk
        {
            get
            {
                // Server, database and file must be set, and credentials are needed only for
                // database authentication. For example, Windows authentication with all three set
                // gives true, while database authentication with a username but an empty password
                // gives false.
                if (!String.IsNullOrEmpty(_connection.Server) &&
                    !String.IsNullOrEmpty(_connection.Database) &&
                    !String.IsNullOrEmpty(_connection.File) &&
                    (_connection.AuthenticationType != AuthenticationType.DatabaseAuthentication ||
                    (!String.IsNullOrEmpty(_connection.Password) &&
                    !String.IsNullOrEmpty(_connection.Username))))
                {

                    return true;
                }
                return false;
            }
        } // End if OK button can be invoked

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    Action<object> action = new Action<object>(CancelCommandClick);
                    _cancelCommand = new RelayCommand(action);
                }
                return _cancelCommand;
            }
        }
        // Event handler for cancel button click
        private void CancelCommandClick(object param)
        {
            if (CloseConnectMssqlWindowEvent != null)
            {
                CloseConnectMssqlWindowEvent(null);
            }
        } // End cancel button click

        // Server
        public String Server
        {
            get { return _connection.Server; }
            set
            {
                // Assigning the same value again changes nothing.
                if (value == _connection.Server)
                {
                    return;
                }
                _connection.Server = value;
            }
        }

        // Servers
        public String[] Servers
        {
	        get
	        {
		        // The first read enumerates the network. The result is cached, even an empty list
		        // after a failure, and each read returns a new array.
		        if (_servers == null)
		        {
			        _servers = LoadServers();
		        }
		        return _servers.ToArray();
	        }
            set
            {
                return;
            }
        }
        // Lists the SQL Server instances visible on the network.
        internal List<String> LoadServers()
        {
            try
            {
                SqlDataSourceEnumerator SQLEnumerator = SqlDataSourceEnumerator.Instance;
                System.Data.DataTable SrvTable = SQLEnumerator.GetDataSources();

                List<String> serverList = new List<String>();
                foreach (DataRow rw in SrvTable.Rows)
                {
                    String instanceName = rw["InstanceName"].ToString();
                    // A named instance is joined to its server, so ServerName DBHOST with
                    // InstanceName SQLEXPRESS lists DBHOST\SQLEXPRESS, and a default instance
                    // lists DBHOST alone.
                    serverList.Add(String.IsNullOrEmpty(instanceName) ?
                        rw["ServerName"].ToString() :
                        rw["ServerName"].ToString() + @"\" + instanceName);
                }
                return serverList;
            }
            catch (Exception e)
            {
                MessageBox.Show("SQL Server responded with an error: " + e.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                return new List<String>();
            }
        }

        // Windows Security
        public Boolean WindowsAuthentication
        {
	        get 
	        { 
                return _connection.AuthenticationType == AuthenticationType.WindowsAuthentication;
            }
	        set
	        {
                // True selects Windows authentication and false selects database authentication,
                // so these two properties always disagree.
                if (value)
                {
                    _connection.AuthenticationType = AuthenticationType.WindowsAuthentication;
                }
                else
                {
                    _connection.AuthenticationType = AuthenticationType.DatabaseAuthentication;
                }
                
                // Both names are raised because both properties read the same field.
                OnPropertyChanged("SQLServerAuthentication");
                OnPropertyChanged("WindowsAuthentication");
	        }
        }
        public Boolean SQLServerAuthentication
        {
            get
            {
                return (_connection.AuthenticationType) == AuthenticationType.DatabaseAuthentication;
            }
            set
            {
                 // Routes through WindowsAuthentication so both notifications are raised.
                 WindowsAuthentication = !value;
            }
        }

        // Username
        public String Username
        {
            get { return _connection.Username; }
            set
            {   

                _connection.Username = value;
            }
        }

        // Password
        public String Password
        {
            get { return _connection.Password; }
            set
            {  

                _connection.Password = value;
 

            }
        }

        // Database
        public String Database
        {
            get 
            { 
                return _connection.Database; 
            }
            set 
            {
                // A null or empty value is ignored, so clearing the selection keeps the previous
                // database.
                if (value == _connection.Database ||
                    String.IsNullOrEmpty(value))
                {
                    return;
                }

                _connection.Database = value;
            }
        }

        // Databases
        public String[] Databases
        {
            get { return _databases.ToArray(); }
            set { return; }
        }
        /// <summary>
        /// Reads the server's database names using the current server and credentials. No database
        /// is named in the connection string. On success the list is replaced and Databases is
        /// announced; on failure a message is shown and the old list is kept.
        /// </summary>
        internal void LoadDatabases()
        {
            SqlConnection connection = null;
            List<String> databases = null;

            if (_connection != null)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                // Nulls are turned into empty strings before they reach the builder.
                builder.DataSource = _connection.Server ?? String.Empty;
                if (_connection.AuthenticationType == AuthenticationType.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = true;
                }
                else
                {
                    builder.UserID = _connection.Username ?? String.Empty;
                    builder.Password = _connection.Password ?? String.Empty;
                }
                connection = new SqlConnection(builder.ConnectionString);
               
                databases = new List<String>();
                try
                {
                    connection.Open();
                    // The SqlClient Databases schema collection has a database_name column, which
                    // is sorted here through the table's default view.
                    System.Data.DataTable dbTable = connection.GetSchema("Databases");
                    DataView dbView = dbTable.DefaultView;
                    dbView.Sort = "database_name";
                    for (int i = 0; i < dbView.Count; i++)
                    {
                        DataRow dbRow = dbView[i].Row;
                        databases.Add(dbRow["database_name"].ToString());
                    }
                    _databases = databases;
                    OnPropertyChanged("Databases");
                }
                catch (Exception e)
                {
                    MessageBox.Show("SQL Server responded with an error: " + e.Message, Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs on success and failure alike; closing a connection that never opened is
                    // allowed.
                    connection.Close();
                }

            }
        }

        public String ConnectionFile
        {
            get { return _connection.File; }
            set
            {
                // The full path is put into the settings here, and Save is called by
                // OkCommandClick.
                _connection.File = value;
                OnPropertyChanged("ConnectionFile");
                Properties.Settings.Default.LastUsedConnectionFile = Path.GetFullPath(value);
            }
        }
        public ICommand FileCommand
        {
            get
            {
                if (_fileCommand == null)
                {
                    Action<object> action = new Action<object>(File);
                    _fileCommand = new RelayCommand(action);
                }
                return _fileCommand;
            }
        }
        /// <summary>
        /// Lets the user pick the connection file path in a save dialog filtered to the configured
        /// extension; the path is taken only when the dialog returns true.
        /// </summary>
        private void File(object param)
        {
           
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.DefaultExt = Properties.Resources.FileExtension;
            // With an extension of ext, the filter reads Connection files (.ext)|*.ext.
            dlg.Filter = String.Format("Connection files (.{0})|*.{0}", dlg.DefaultExt);
            if (String.IsNullOrEmpty(_connection.File))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_connection.File);
            }
            else
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_connection.File);
                dlg.FileName = Path.GetFileName(_connection.File);
            }

            Boolean result = dlg.ShowDialog().Value;

            if (result == true)
            {
                this.ConnectionFile = dlg.FileName;
            }
        }

        /// <summary>
        /// When the view reports a change of the Database property, the database list is reloaded;
        /// after the base handling, every other name is ignored.
        /// </summary>
        public override void ViewEvents(System.Windows.Window window, IntPtr windowHandle, string propertyName, Object propertyValue)
        {
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);
            switch (propertyName)
            {
                case "Database":
                    LoadDatabases();
                    break;
                default:
                    return;
            }
        }

        #region ViewModelValidation
        //These methods are for the validation of the UI fields
        public string Error { get { return _connection.Error; } }

        /// <summary>
        /// Validation for each bound field comes from the ConnectionFile.
        /// InvalidateRequerySuggested then makes WPF ask CanOk again, so the OK button tracks the
        /// fields as they change.
        /// </summary>
        public string this[string columnName]
        { 
            get
            {
                String result = null;

                result = _connection[columnName];

                CommandManager.InvalidateRequerySuggested();

                return result;
            }
        }
        #endregion

    } // End ConnectMssqlViewModel
}
