/*
 * Backs the feature class administration window. It lists the feature classes stored in the
 * database named by the current connection file, and it exposes commands to create, edit, delete,
 * report on, integrity-check and add those classes to the host application's map, and to open or
 * create a connection. Child dialogs get their own view models and report back through close
 * events. The close handlers write to the database, unsubscribe, close the dialog and raise a
 * FeatureClasses change so the bound list reloads. The view forwards grid selection through
 * ViewEvents, and _gisqlMapLayers caches which classes of the current connection are already map
 * layers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using Microsoft.Win32;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Prepares and validates data for the FeatureClassAdminWindow. It also triggers the event for
    /// closing that window after valid informations are supplied.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public class FeatureClassAdminViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Host application; its hWnd seeds _hWnd and it is passed to every child view model, so
        /// the show methods do nothing while it is null.
        /// </summary>
        private IApplication _app = null;
        private RelayCommand _okCommand;
        private RelayCommand _openDatabaseCommand;
        private RelayCommand _newDatabaseCommand;
        private RelayCommand _newCommand;
        private FeatureClassEditWindow _featureClassNewWindow = null;
        private FeatureClassEditViewModel _featureClassNewWindowViewModel = null;
        private FeatureClassEditWindow _featureClassEditWindow = null;
        private FeatureClassEditViewModel _featureClassEditWindowViewModel = null;
        private FeatureClassReportWindow _featureClassReportWindow = null;
        private FeatureClassReportViewModel _featureClassReportWindowViewModel = null;
        private RelayCommand _editCommand;
        private RelayCommand _deleteCommand;
        private RelayCommand _reportCommand;
        private RelayCommand _addToMapCommand;
        private RelayCommand _integrityCheckCommand;
        /// <summary>
        /// Current database connection; a null value disables New, AddToMap and IntegrityCheck and
        /// makes Error report a missing file.
        /// </summary>
        private ConnectionFile _connectionFile = null;
        /// <summary>
        /// Holds the last table read by the FeatureClasses getter; IntegrityCheck reads its Table,
        /// so the list must have been loaded at least once before that command runs.
        /// </summary>
        private DataView _featureClasses;
        /// <summary>
        /// All rows selected in the grid; drives AddToMap, which works on several rows at once.
        /// </summary>
        private List<DataRowView> _selectedFeatureClasses = null;
        /// <summary>
        /// Set only when exactly one row is selected, so Edit, Delete and Report stay disabled for
        /// multi-selection.
        /// </summary>
        private DataRowView _selectedFeatureClass = null;
        /// <summary>
        /// Maps an unqualified feature class name to the workspace path of a map layer built on it,
        /// restricted to layers of the current connection file.
        /// </summary>
        private Dictionary<string, string> _gisqlMapLayers = null;
        internal delegate void OkFeatureClassesAdminWindowEventEventHandler();
        /// <summary>
        /// Raised by the OK command so the window can close itself.
        /// </summary>
        internal event OkFeatureClassesAdminWindowEventEventHandler OkFeatureClassesAdminWindowEvent;

        #region Constructors
        public FeatureClassAdminViewModel(IApplication application, ConnectionFile connectionFile)
        {
            _app = application;
            _connectionFile = connectionFile;
            
            // Runs after _connectionFile is assigned because the layer filter compares against its
            // path.
            PopulateMapLayerList();
        }
        #endregion

        #region Public Properties
        public override string WindowTitle { get { return "Feature Class Admin"; } }

        public double MaxHeight
        {
            get
            {
                // Read by reflection as a static property, so no instance is passed.
                var dpi = (int)_dpiProp.GetValue(null, null);// system DPI value
                // Scale from 96-DPI units; for example at 144 DPI the factor is 1.5, so 2 * 55 *
                // 1.5 = 165 is taken off the screen height.
                double dLowDpiToHighBackFactor = dpi / 96.0;

                //Add some padding
                const int padding = 55;
                return System.Windows.SystemParameters.PrimaryScreenHeight - (2 * padding * dLowDpiToHighBackFactor);
            }
        }
        public System.Windows.Input.ICommand NewCommand
        {
            get
            {
                // Commands are created on first read and cached, so the view always binds to the
                // same instance.
                if (_newCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.NewCommandClick);
                    _newCommand = new RelayCommand(executeAction, param => this.CanNew);
                }
                return _newCommand;
            }
        }

        private void NewCommandClick(object param)
        {
            this.ShowFeatureClassNewWindow();
        }

        private bool CanNew
        {
            get
            {
                return _connectionFile != null;
            }
        }

        private void ShowFeatureClassNewWindow()
        {
            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    _featureClassNewWindow = new FeatureClassEditWindow();
                    // The view model is built in new-class mode, unlike the edit path, which
                    // passes an existing DbFeatureClass.
                    _featureClassNewWindowViewModel = new FeatureClassEditViewModel(_app, WindowType.NewFeatureClass);

                    // New classes show the dropdowns for data source, ID and geometry column and
                    // hide the read-only text boxes, and the spatial reference browse button is
                    // enabled.
                    _featureClassNewWindow.ButtonBrowseSpatialReference.IsEnabled = true;
                    _featureClassNewWindow.GridDataSourceDropdown.Visibility = System.Windows.Visibility.Visible;
                    _featureClassNewWindow.GridDataSourceTextBox.Visibility = System.Windows.Visibility.Collapsed;
                    _featureClassNewWindow.ComboBoxIdColumn.Visibility = System.Windows.Visibility.Visible;
                    _featureClassNewWindow.TextBoxIdColumn.Visibility = System.Windows.Visibility.Collapsed;
                    _featureClassNewWindow.ComboBoxGeometryColumn.Visibility = System.Windows.Visibility.Visible;
                    _featureClassNewWindow.TextBoxGeometryColumn.Visibility = System.Windows.Visibility.Collapsed;
                    _featureClassNewWindow.ExpanderTableDetails.IsExpanded = true;

                    // The child view model calls this handler when the dialog finishes; the
                    // handler detaches itself before closing the window.
                    _featureClassNewWindowViewModel.CloseFeatureClassWindowEvent += CloseFeatureClassNewWindow;

                    _featureClassNewWindow.DataContext = _featureClassNewWindowViewModel;

                    //Set owner of FeatureClass window
                    System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(_featureClassNewWindow);
                    // Parents the dialog to the host application's native window as well as to the
                    // WPF owner window.
                    wih.Owner = _hWnd;
                    //Set owner of FeatureClassNewWindow window
                    _featureClassNewWindow.Owner = _window;
                    // Blocks until CloseFeatureClassNewWindow closes the dialog.
                    _featureClassNewWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// A null dbFClass means the dialog ended without a class to save, so the window only
        /// closes. A duplicate name shows a notice but still closes the window without inserting. A
        /// database error skips the close, so the dialog stays open. Any other exception is
        /// rethrown after the connection is closed.
        /// </summary>
        private void CloseFeatureClassNewWindow(DbFeatureClass dbFClass, string originalFeatureClassName,
            IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importmethod)
        {
            DbBaseClass db = null;
            try
            {
                if (dbFClass != null)
                {
                    //Add new FeatureClass to connection file and FeatureClassTable
                    db = DbFactory.CreateDb(dbFClass.ConnectionFile);
                    db.OpenConnection();

                    //Check whether a FeatureClass with the supplied name already exists
                    if (db.CountFeatureClass(dbFClass) > 0)
                    {
                        System.Windows.MessageBox.Show(string.Format("Feature class '{0}' already exists.", dbFClass.Name),
                                                       Properties.Resources.ApplicationName,
                                                       System.Windows.MessageBoxButton.OK,
                                                       System.Windows.MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        db.InsertFeatureClass(dbFClass);
                    }
                }
                // Unsubscribe before closing so the handler does not stay attached to this view
                // model instance.
                _featureClassNewWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassNewWindow;
                _featureClassNewWindow.Close();
            }
            catch (System.Data.Common.DbException ex)
            {
                System.Windows.MessageBox.Show(ex.Message,
                                               Properties.Resources.ApplicationName,
                                               System.Windows.MessageBoxButton.OK,
                                               System.Windows.MessageBoxImage.Error);
            }
            catch
            {
                // Rethrown exceptions skip the list refresh below, but the finally block still
                // closes the connection.
                throw;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            // Clearing the cache and raising the change makes the bound grid read FeatureClasses
            // again, which reloads from the database.
            _featureClasses = null;
            OnPropertyChanged("FeatureClasses");
        }
        #endregion

        #region Command "Edit"
        public System.Windows.Input.ICommand EditCommand
        {
            get
            {
                if (_editCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.EditCommandClick);
                    _editCommand = new RelayCommand(executeAction, param => this.CanEdit);
                }
                return _editCommand;
            }
        }

        private void EditCommandClick(object param)
        {
            this.ShowFeatureClassEditWindow();
        }

        private bool CanEdit
        {
            get
            {
                return _selectedFeatureClass != null;
            }
        }

        private void ShowFeatureClassEditWindow()
        {
            // The warning looks up the row's Name as stored, and it only fires when a map layer of
            // the same connection file uses that name.
            string fClassName = _selectedFeatureClass.Row.Field<string>("Name");
            if (IsInMap(fClassName) && System.Windows.MessageBox.Show(
                    string.Format("Feature class '{0}' is the data source of one or more layers in the current map.\n" +
                    "Modifying a feature class while it is referenced by the current map may lead to unexpected behaviour.\n" +
                        "Are you sure you want to continue?" , fClassName),
                    Properties.Resources.ApplicationName, 
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.No)
            {
                return;
            }

            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    _featureClassEditWindow = new FeatureClassEditWindow();
                    // The edit view model works on a DbFeatureClass rebuilt from the connection
                    // and the selected row's name, not on the row itself.
                    _featureClassEditWindowViewModel = new FeatureClassEditViewModel(_app, new DbFeatureClass(_connectionFile, _selectedFeatureClass["Name"].ToString()));

                    // Spatial reference and geometry type are locked when editing, while the other
                    // controls match the new-class layout.
                    _featureClassEditWindow.ComboBoxSpatialReference.IsEnabled = false;
                    _featureClassEditWindow.ButtonBrowseSpatialReference.IsEnabled = false;
                    _featureClassEditWindow.ComboBoxGeometryType.IsEnabled = false;

                    _featureClassEditWindow.GridDataSourceDropdown.Visibility = System.Windows.Visibility.Visible;
                    _featureClassEditWindow.GridDataSourceTextBox.Visibility = System.Windows.Visibility.Collapsed;

                    _featureClassEditWindow.ComboBoxIdColumn.Visibility = System.Windows.Visibility.Visible;
                    _featureClassEditWindow.TextBoxIdColumn.Visibility = System.Windows.Visibility.Collapsed;
                    _featureClassEditWindow.ComboBoxGeometryColumn.Visibility = System.Windows.Visibility.Visible;
                    _featureClassEditWindow.TextBoxGeometryColumn.Visibility = System.Windows.Visibility.Collapsed;

                    _featureClassEditWindow.ExpanderTableDetails.IsExpanded = true;

                    _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent += CloseFeatureClassEditWindow;

                    _featureClassEditWindow.DataContext = _featureClassEditWindowViewModel;

                    //Set owner of FeatureClass window
                    System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(_featureClassEditWindow);
                    wih.Owner = _hWnd;
                    //Set owner of FeatureClassEditWindow window
                    _featureClassEditWindow.Owner = _window;
                    _featureClassEditWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Unlike the new-class path, a name conflict leaves the dialog open so the user can
        /// correct the name, and no database exception is caught here.
        /// </summary>
        private void CloseFeatureClassEditWindow(DbFeatureClass dbFClass, string originalFeatureClassName,
            IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importMethod)
        {
            DbBaseClass db = null;
            try
            {
                if (dbFClass != null)
                {
                    //Update FeatureClass in FeatureClassTable
                    db = DbFactory.CreateDb(dbFClass.ConnectionFile);
                    db.OpenConnection();

                    //Check whether a FeatureClass with the supplied name already exists
                    if (db.CountFeatureClass(dbFClass) > 0 && dbFClass.UnqualifiedName != originalFeatureClassName)
                    {
                        System.Windows.MessageBox.Show(string.Format("A feature class named '{0}' already exists.", dbFClass.Name),
                                                       Properties.Resources.ApplicationName,
                                                       System.Windows.MessageBoxButton.OK,
                                                       System.Windows.MessageBoxImage.Asterisk);
                    }
                    else
                    {
                        // The original name is passed so the stored row can be found even when the
                        // class is renamed.
                        db.UpdateFeatureClass(dbFClass, originalFeatureClassName);
                        _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassEditWindow;
                        _featureClassEditWindow.Close();
                    }
                }
                else
                {
                    _featureClassEditWindowViewModel.CloseFeatureClassWindowEvent -= CloseFeatureClassEditWindow;
                    _featureClassEditWindow.Close();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
            }
            _featureClasses = null;
            OnPropertyChanged("FeatureClasses");
        }

        /// <summary>
        /// Returns false whenever the cache is missing, the name is unknown, or the layer belongs
        /// to another connection file.
        /// </summary>
        private bool IsInMap(string dbFClassName)
        {
            string connFile;
            // For example, a class named in the cache with a path equal to _connectionFile.File
            // yields true; the same name under a different path yields false.
            return _gisqlMapLayers != null && _gisqlMapLayers.TryGetValue(dbFClassName, out connFile) && connFile.Equals(_connectionFile.File);
        }
        #endregion

        #region Command "Delete"
        public System.Windows.Input.ICommand DeleteCommand
        {
            get
            {
                if (_deleteCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.DeleteCommandClick);
                    _deleteCommand = new RelayCommand(executeAction, param => this.CanDelete);
                }
                return _deleteCommand;
            }
        }

        private void DeleteCommandClick(object param)
        {
            DbBaseClass db = null;
            try
            {
                // The dialog defaults to No, and per its text only the stored description row is
                // removed, not the underlying data.
                if (System.Windows.MessageBox.Show("Do you really want to delete feature class '" + _selectedFeatureClass["Name"] + "'?\n\n" +
                                    "Only details of the feature class will be deleted and not the data",
                                    "GISquirrel",
                                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes)
                {
                    db = DbFactory.CreateDb(_connectionFile);
                    db.OpenConnection();
                    db.DeleteFeatureClass(_selectedFeatureClass["Name"].ToString());
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
            finally
            {
                // The list refresh sits in finally, so it runs whether the user confirmed,
                // cancelled or hit an error.
                if (db != null)
                    db.CloseConnection();
                _featureClasses = null;
                OnPropertyChanged("FeatureClasses");
            }
        }

        private bool CanDelete
        {
            get
            {
                return _selectedFeatureClass != null;
            }
        }
        #endregion

        #region Command "Report"
        public System.Windows.Input.ICommand ReportCommand
        {
            get
            {
                if (_reportCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.ReportCommandClick);
                    _reportCommand = new RelayCommand(executeAction, param => this.CanReport);
                }
                return _reportCommand;
            }
        }

        private void ReportCommandClick(object param)
        {
            this.ShowFeatureClassReportWindow();
        }

        private bool CanReport
        {
            get
            {
                return _selectedFeatureClass != null;
            }
        }

        private void ShowFeatureClassReportWindow()
        {
            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    _featureClassReportWindow = new FeatureClassReportWindow();
                    _featureClassReportWindowViewModel = new FeatureClassReportViewModel(_app, new DbFeatureClass(_connectionFile, _selectedFeatureClass["Name"].ToString()));

                    _featureClassReportWindowViewModel.CloseFeatureClassReportWindowEvent += CloseFeatureClassReportWindow;

                    _featureClassReportWindow.DataContext = _featureClassReportWindowViewModel;

                    //Set owner of FeatureClassReport window
                    System.Windows.Interop.WindowInteropHelper wih = new System.Windows.Interop.WindowInteropHelper(_featureClassReportWindow);
                    wih.Owner = _hWnd;
                    //Set owner of FeatureClassReport window
                    _featureClassReportWindow.Owner = _window;
                    _featureClassReportWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }

        private void CloseFeatureClassReportWindow()
        {
            _featureClassReportWindowViewModel.CloseFeatureClassReportWindowEvent -= CloseFeatureClassReportWindow;
            _featureClassReportWindow.Close();
        }
        #endregion

        #region Command "AddToMap"
        public System.Windows.Input.ICommand AddToMapCommand
        {
            get
            {
                Action<object> executeAction = new Action<object>(this.AddToMapCommandClick);
                _addToMapCommand = new RelayCommand(executeAction, param => this.CanAddToMap);
                return _addToMapCommand;
            }
        }

        /// <summary>
        /// Wraps the loop so the default cursor comes back even if adding a layer throws.
        /// </summary>
        private void AddToMapCommandClick(object param)
        {
            try
            {
                ArcObjectsUtilitiesClass.ShowWaitCursor();
                var last = _selectedFeatureClasses.Count - 1;
                // Only the final iteration passes true as the last argument; with three rows
                // selected, last is 2, so only i == 2 gets true.
                for (var i = 0; i <= last; i++)
                {
                    var drv = _selectedFeatureClasses[i];
                    var fClass = new DbFeatureClass(_connectionFile, drv.Row.Field<string>("Name"));

                    // Add to map
                    string fClassConn;
                    // Records the class in the cache so later Edit warnings see it as being in the
                    // map.
                    if (!_gisqlMapLayers.TryGetValue(fClass.UnqualifiedName, out fClassConn) || !fClassConn.Equals(_connectionFile.File))
                    {
                        _gisqlMapLayers.Add(fClass.UnqualifiedName, _connectionFile.File);
                    }
                    GISquirrelUtilities.AddPlugInLayerToMap(_app, fClass, null, i == last);
                }
            }
            finally
            {
                ArcObjectsUtilitiesClass.ShowDefaultCursor();
            }
        }

        private bool CanAddToMap
        {
            get
            {
                return (_selectedFeatureClasses != null &&
                        _selectedFeatureClasses.Count > 0 && _connectionFile != null);
            }
        }
        #endregion

        #region Command "IntegrityCheck"
        public System.Windows.Input.ICommand IntegrityCheckCommand
        {
            get
            {
                if (_integrityCheckCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.IntegrityCheckCommandClick);
                    _integrityCheckCommand = new RelayCommand(executeAction, param => this.CanIntegrityCheck);
                }
                return _integrityCheckCommand;
            }
        }

        private void IntegrityCheckCommandClick(object param)
        {
            // Checks the feature class table currently held in _featureClasses against the
            // connection.
            IntegrityCheck integrityCheck = new IntegrityCheck();
            integrityCheck.PerformIntegrityCheck(_connectionFile, (DbFeatureClassDataSet.DbFeatureClassDataTable)_featureClasses.Table, _app);
        }

        private bool CanIntegrityCheck
        {
            get
            {
                return (_connectionFile != null);
            }
        }
        #endregion

        #region Command "OpenDatabase"
        public string Database
        {
            get
            {
                return _connectionFile.File;
            }
        }

        public System.Windows.Input.ICommand OpenDatabaseCommand
        {
            get
            {
                if (_openDatabaseCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.OpenDatabaseCommandClick);
                    _openDatabaseCommand = new RelayCommand(executeAction);
                }
                return _openDatabaseCommand;
            }
        }

        private void OpenDatabaseCommandClick(object param)
        {
            // The dialog starts in the folder of the last used connection file when one is stored
            // in settings.
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Open GISquirrel Connection File";
            dlg.FileName = "Document"; // Default file name
            dlg.DefaultExt = "." + Properties.Resources.FileExtension; // Default file extension
            dlg.Filter = "Connection files (." + Properties.Resources.FileExtension + ")" + "|*." + Properties.Resources.FileExtension;
            if (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LastUsedConnectionFile);
            }

            if ((bool) dlg.ShowDialog())
            {
                // The selected file becomes the active connection only if the metadata table check
                // on its database returns true; otherwise the current connection is kept.
                ConnectionFile connectionFile = new ConnectionFile(dlg.FileName);
                DbBaseClass db = DbFactory.CreateDb(connectionFile);

                if (GISquirrelUtilities.CheckMetadataTable(db, true))
                {
                    _connectionFile = connectionFile;
                    // Rebuilds the cache for the new connection before the property changes
                    // trigger the grid reload.
                    PopulateMapLayerList();
                    Properties.Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                    OnPropertyChanged("FeatureClasses");
                    OnPropertyChanged("Database");
                }
            }
        }
        #endregion Command "OpenDatabase"

        #region Command "NewDatabase"

        public System.Windows.Input.ICommand NewDatabaseCommand
        {
            get
            {
                if (_newDatabaseCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.NewDatabaseCommandClick);
                    _newDatabaseCommand = new RelayCommand(executeAction);
                }
                return _newDatabaseCommand;
            }
        }

        private void NewDatabaseCommandClick(object param)
        {
            // The database type picker comes first; cancelling it yields Unknown, and a null
            // connection from the second dialog also leaves the current connection unchanged.
            DatabaseType dbType = SelectDatabase.GetDatabaseType(_app, _window, _hWnd);
            if (dbType != DatabaseType.Unknown)
            {
                ConnectionFile connectionFile = SelectDatabase.GetDatabaseConnection(_app, dbType, _window, _hWnd);
                if (connectionFile != null)
                {
                    _connectionFile = connectionFile;
                    PopulateMapLayerList();
                    OnPropertyChanged("FeatureClasses");
                    OnPropertyChanged("Database");
                }
            }
        }
        #endregion Command "NewDatabase"

        private void PopulateMapLayerList()
        {
            // Initialize map layer list dictionary
            if (_connectionFile != null)
            {
                // Several map layers can reference the same feature class, which would give
                // identical key/value pairs. Distinct collapses them because ToDictionary throws
                // on duplicate keys, and the Where filter already keeps only layers whose
                // workspace path equals the connection file.
                _gisqlMapLayers = GISquirrelUtilities.GetGISquirrelLayers(null)
                    .Select(fl => new { fl, ds = (IDataset)fl.FeatureClass })
                    .Where(a => a.ds.Workspace.PathName.Equals(_connectionFile.File))
                    .Select(a => new KeyValuePair<string, string>(new DbFeatureClass(_connectionFile, a.ds.Name).UnqualifiedName, ((IDataset)a.fl.FeatureClass).Workspace.PathName))
                    .Distinct().ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            else
            {
                // An empty dictionary, not null, lets later lookups and adds run without a null
                // check.
                _gisqlMapLayers = new Dictionary<string, string>();
            }
        }

        #region Command "Ok"
        // OK
        //
        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    Action<object> executeAction = new Action<object>(this.OkCommandClick);
                    _okCommand = new RelayCommand(executeAction);
                }
                return _okCommand;
            }
        }

        private void OkCommandClick(object param)
        {
            // Does nothing if no listener is attached.
            if (OkFeatureClassesAdminWindowEvent != null)
            {
                OkFeatureClassesAdminWindowEvent();
            }
        }
        #endregion Command "OkCommand"

        public System.Collections.IList SelectedFeatureClasses
        {
            get
            {
                return _selectedFeatureClasses;
            }
            // The view passes the grid's SelectedItems list; its rows are copied into a new list
            // of DataRowView. For example, two selected rows give Count 2, so
            // _selectedFeatureClass becomes null and only AddToMap can run.
            set
            {
                if (value != null)
                {
                    _selectedFeatureClasses = value.Cast<DataRowView>().ToList();
                    if (_selectedFeatureClasses.Count == 1)
                    {
                        _selectedFeatureClass = _selectedFeatureClasses.First();
                    }
                    else
                    {
                        _selectedFeatureClass = null;
                    }
                }
                else
                {
                    _selectedFeatureClasses = null;
                    _selectedFeatureClass = null;
                }
            }
        }

        /// <summary>
        /// Each read reloads from the database, so raising a FeatureClasses change is what
        /// refreshes the grid.
        /// </summary>
        public DataView FeatureClasses
        {
            get 
            {
                _featureClasses = LoadFeatureClasses();
                return _featureClasses;
            }
        }

        /// <summary>
        /// Opens a fresh connection per call and closes it in finally, even when the table is
        /// returned or an exception propagates.
        /// </summary>
        internal DataView LoadFeatureClasses()
        {
            DbBaseClass db = null;
            try
            {
                var fClasses = new DbFeatureClassDataSet.DbFeatureClassDataTable();
                db = DbFactory.CreateDb(_connectionFile);
                db.OpenConnection();
                fClasses = db.GetFeatureClassTable();
                return fClasses.DefaultView;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (db != null)
                {
                    db.CloseConnection();
                }
            }
        }

        #region Methods
        /// <summary>
        /// The first event from the view fills _hWnd from the host application, which the child
        /// dialogs then use as their native owner. Grid selection reaches the view model here under
        /// the name SelectedFeatureClasses.
        /// </summary>
        public override void ViewEvents(System.Windows.Window window, System.IntPtr windowHandle, string propertyName, object propertyValue)
        {
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);
            if (_hWnd == IntPtr.Zero)
            {
                _hWnd = new IntPtr(_app.hWnd);
            }
            switch (propertyName)
            {
                case "SelectedFeatureClasses":
                    this.SelectedFeatureClasses = (System.Collections.IList)propertyValue;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Part of IDataErrorInfo; reports a window-level error only while no connection file is
        /// set.
        /// </summary>
        public string Error
        {
            get
            {
                if (_connectionFile == null)
                {
                    return "No connection file selected.";
                }
                return null;
            }
        }

        /// <summary>
        /// Validation for the bound Database property, which fails while no connection file is set.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case "Database":
                        if (_connectionFile == null)
                        {
                            result = "No connection file selected.";
                        }
                        break;
                }
                // Validation runs whenever the binding updates, so this also asks WPF to requery
                // CanExecute on all commands, for example enabling New once a connection is
                // chosen.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                return result;
            }
        }
   }
}
