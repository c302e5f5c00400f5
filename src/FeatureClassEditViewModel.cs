using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Microsoft.Win32;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)] 
    internal class FeatureClassEditViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Cancel raises this with a null feature class, null names and layer, false and
        /// AllFeatures, so a null first argument is how subscribers tell cancel from OK.
        /// </summary>
        internal delegate void CloseFeatureClassWindowEventEventHandler(DbFeatureClass dbFClass, string originalFeatureClassName, IGeoFeatureLayer layer, bool addLayerToMap, ImportMethodEnum importMethod);
        internal event CloseFeatureClassWindowEventEventHandler CloseFeatureClassWindowEvent;
        private IApplication _app;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _browseSpatialReferenceCommand;
        private RelayCommand _openDatabaseCommand;
        private RelayCommand _newDatabaseCommand;
        private RelayCommand _createSQLCommand;

        private IGeoFeatureLayer _layer = null;
        private List<string> _layers = new List<string>();
        private ImportMethodEnum _importMethod = ImportMethodEnum.AllFeatures;
        private List<string> _importMethods = new List<string>();
        private WindowType _windowType = WindowType.NewFeatureClass;

        private System.Data.DataTable _dbSchemas = null;
        private System.Data.DataTable _dbTables = null;
        private System.Data.DataTable _dbColumns = null;
        private System.Data.DataView _idColumns = null;
        private System.Data.DataView _geomColumns = null;

        private List<esriGeometryType> _geometryTypes = new List<esriGeometryType>();
       
        private DbFeatureClass _dbFeatureClass = new DbFeatureClass();
        private DbBaseClass _db = null;
        private SqlScriptWindow _sqlScriptWindow = null;
        private SqlScriptViewModel _sqlScriptWindowViewModel = null;
        private bool _addLayerToMap = true;
        private string _originalFeatureClassName = string.Empty;
        private List<string> _existingFeatureClassNames = null;
    
        internal FeatureClassEditViewModel(IApplication application, WindowType windowType)
        {
            _app = application;
            _windowType = windowType;
            SetDefaults(windowType);
        }

        /// <summary>
        /// Edit mode keeps the name the class had on entry, so the duplicate-name check can let the
        /// class keep its own name.
        /// </summary>
        internal FeatureClassEditViewModel(IApplication application, DbFeatureClass featureClass)
        {
            _app = application;
            _windowType = WindowType.EditFeatureClass;
            _dbFeatureClass = featureClass;
            _originalFeatureClassName = featureClass.UnqualifiedName;
            // The connection must be set before RefreshTableColumns, which opens it straight away
            // and has no null check of its own.
            _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
            RefreshTableColumns();
        }

        private void SetDefaults(WindowType windowType)
        {
            try
            {
                // First try to create a DbConnection from the Settings, if a user has specified one.
                DbBaseClass db = null;
                // A stored connection file is used only if the setting is non-empty and the file
                // is still on disk; otherwise no database is preselected and _db stays null.
                if(!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile) && System.IO.File.Exists(Properties.Settings.Default.LastUsedConnectionFile))
                {
                    ConnectionFile connectionFile = new ConnectionFile(Properties.Settings.Default.LastUsedConnectionFile);
                    db = DbFactory.CreateDb(connectionFile);
                    try
                    {
                        // The stored connection is adopted only when the metadata check returns
                        // true, so a false result leaves _db null without any prompt.
                        if (GISquirrelUtilities.CheckMetadataTable(db, true))
                        {
                            _db = db;
                            _dbFeatureClass.ConnectionFile = connectionFile;
                        }
                    }
                    catch
                    {
                        // prompt user to select a database
                        NewDatabase();
                        if (_db != null)
                        {
                            try
                            {
                                _db.OpenConnection();
                                _db.CloseConnection();
                            }
                            catch (Exception e)
                            {
                                throw new Exception(string.Format("Failed to open database connection. Server returned the following error:\n\n{0}\n\nPlease use Feature Class Admin to check the connection information.", e.Message));
                            }
                        }
                        else
                        {
                            throw new Exception("Failed to open database connection. Please use Feature Class Admin to check the connection information.");
                        }
                    }
                }

                if (windowType == WindowType.ImportLayer)
                {
                    // Id and geometry column defaults need a database, so with no connection they
                    // stay as they were.
                    if (_db != null)
                    {
                        _dbFeatureClass.IdColumn = this.FindIdColumnName();
                        _dbFeatureClass.GeometryColumn = _db.GeometryColumnName;
                    }

                    // when importing features, set default to unknown coordinate system
                    _dbFeatureClass.SpatialReference = new UnknownCoordinateSystemClass();
                }
                else
                {
                    // get the spatial reference of the app
                    _dbFeatureClass.SpatialReference = GetSpatialReferenceOfMap();
                    OnPropertyChanged("SpatialReference");
                }

                // The user's default schema is preselected when the database reports one.
                if (_dbFeatureClass.UserDefaultSchema != null)
                {
                    _dbFeatureClass.DataSourceSchema = _dbFeatureClass.UserDefaultSchema;
                    OnPropertyChanged("DbTables");
                }
            }
            catch
            {
                throw;
            }
        }

        public override string WindowTitle
        {
            get
            {
                switch (_windowType)
                {
                    case WindowType.EditFeatureClass:
                        return "Edit Feature Class";
                    case WindowType.ImportLayer:
                        return "Import Feature Class";
                    case WindowType.NewFeatureClass:
                        return "New Feature Class";
                    default:
                        return "Feature Class";
                }
            }
        }

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                    _okCommand = new RelayCommand(param => this.OkCommandClick(param), param => this.CanOk);
                return _okCommand;
            }
        }

        private void OkCommandClick(object param)
        {
            // Now that the Ok button was clicked, or whatever, save the connection file name to settings for later retrieval
            try
            {
                // A separate connection is used here to record the data source type before saving
                // settings; a failure is shown to the user, and the dialog stays open.
                DbBaseClass db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                db.OpenConnection();
                try
                {
                    _dbFeatureClass.DataSourceType = db.GetDataSourceType(_dbFeatureClass);
                }
                finally
                {
                    db.CloseConnection();
                }

                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(string.Format("Server responded with an error: {0}", ex.Message), Properties.Resources.ApplicationName, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                return;
            }

            if (CloseFeatureClassWindowEvent != null)
            {
                CloseFeatureClassWindowEvent(_dbFeatureClass, _originalFeatureClassName, _layer, _addLayerToMap, _importMethod);
            }
        }

        private bool CanOk
        {
            get
            {
                return string.IsNullOrEmpty(Error);
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                    _cancelCommand = new RelayCommand(param => this.CancelCommandClick(param));
                return _cancelCommand;
            }
        }

        private void CancelCommandClick(object param)
        {
            // user clicked cancel or close button
            if (CloseFeatureClassWindowEvent != null)
            {
                CloseFeatureClassWindowEvent(null, null, null, false, ImportMethodEnum.AllFeatures);
            }
        }

        public string FeatureClassName
        {
            // The getter returns the unqualified name and the setter writes Name, so a qualified
            // value that is set comes back without its qualifier.
            get { return _dbFeatureClass.UnqualifiedName; }   // it is the caller's responsibility to add a prefix if the database demands it
            set { _dbFeatureClass.Name = value; }
        }

        public string EditingGroup
        {
            get { return _dbFeatureClass.EditingGroup; }
            set { _dbFeatureClass.EditingGroup = value; }
        }

        public esriGeometryType GeometryType
        {
            get { return _dbFeatureClass.GeometryType; }
            set { _dbFeatureClass.GeometryType = value; }
        }

        public List<esriGeometryType> GeometryTypes
        {
            get
            {
                // Filled once on first read; later reads return the same list instance.
                if (_geometryTypes.Count == 0)
                {
                    // populate
                    _geometryTypes.Add(esriGeometryType.esriGeometryPoint);
                    _geometryTypes.Add(esriGeometryType.esriGeometryPolyline);
                    _geometryTypes.Add(esriGeometryType.esriGeometryPolygon);
                    _geometryTypes.Add(esriGeometryType.esriGeometryMultipoint);
                }
                return _geometryTypes;
            }
        }

        public IGeoFeatureLayer Layer
        {
            get
            {
                return _layer;
            }
            set
            {
                // A null from the binding is ignored, so the last selected layer stays in place.
                if (value == null)
                {
                    return;
                }

                _layer = value;
                // The layer's own spatial reference replaces the default; a custom one with
                // factory code 0 becomes Unknown.
                _dbFeatureClass.SpatialReference = GetSpatialReferenceOfLayer(_layer);

                // try to set the features names in the import layer window
                if (_db != null)
                {
                    // replace the DataSource of the dbFeaturClass with the datasource of the selected layer
                    if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                    {
                        DbFeatureClass dbFClass = new DbFeatureClass(_layer);
                        // With a connection, the table name is formatted for that database;
                        // without one it is kept raw and is formatted later when a database gets
                        // picked.
                        _dbFeatureClass.DataSource = _db.FormatTableName(dbFClass.DataSource, true);
                        _dbFeatureClass.Name = dbFClass.UnqualifiedName;
                    }
                    else
                    {
                        _dbFeatureClass.DataSource = _db.FormatTableName(_layer.Name, true);
                        _dbFeatureClass.Name = _layer.Name;
                    }

                    _dbFeatureClass.IdColumn = this.FindIdColumnName();
                }
                else
                {
                    if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                    {
                        DbFeatureClass dbFClass = new DbFeatureClass(_layer);
                        _dbFeatureClass.DataSource = dbFClass.DataSource;
                        _dbFeatureClass.Name = dbFClass.UnqualifiedName;
                    }
                    else
                    {
                        _dbFeatureClass.DataSource = _layer.Name;
                        _dbFeatureClass.Name = _layer.Name;
                    }
                }

                _dbFeatureClass.GeometryType = _layer.FeatureClass.ShapeType;

                OnPropertyChanged("SpatialReferences");
                OnPropertyChanged("SpatialReference");
                OnPropertyChanged("ImportMethods");
                OnPropertyChanged("Database");
                OnPropertyChanged("DataSource");
                OnPropertyChanged("FeatureClassName");
                OnPropertyChanged("IdColumn");
                OnPropertyChanged("GeometryColumn");
            }
        }

        public List<IGeoFeatureLayer> Layers
        {
            get
            {
                List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
                // A new list is built on every read, so the layer list follows the map as it is
                // now, not as it was when the dialog opened.
                IEnumLayer enumLayers = ArcObjectsUtilitiesClass.GetAllMapLayers(_app, null);
                ILayer layer = null;
                if (enumLayers != null)
                {
                    while ((layer = enumLayers.Next()) != null)
                    {
                        if (layer.Valid && (layer is IGeoFeatureLayer))
                        {
                            layers.Add((IGeoFeatureLayer)layer);
                        }
                    }
                }
                return layers;
            }
        }

        public string ImportMethod
        {
            get
            {
                switch (_importMethod)
                {
                    case ImportMethodEnum.SelectedFeatures:
                        return "Selected features";
                    case ImportMethodEnum.AllFeatures:
                    default:
                        return "All features";
                }
            }
            set
            {
                // Any text other than "Selected features", null included, means all features.
                if (value == "Selected features")
                {
                    _importMethod = ImportMethodEnum.SelectedFeatures;
                }
                else
                {
                    _importMethod = ImportMethodEnum.AllFeatures;
                }
            }
        }

        public List<string> ImportMethods
        {
            get
            {
                List<string> methods = new List<string>();
                methods.Add("All features");

                // With no layer yet, both choices are offered because there is no selection to
                // check.
                if (_layer == null)
                {
                    methods.Add("Selected features");
                    return methods;
                }


                // Reading this list has a side effect: a layer with selected features switches the
                // import method to selected features and raises a change notice.
                if (((IFeatureSelection)_layer).SelectionSet.Count > 0)
                {
                    methods.Add("Selected features");
                    _importMethod = ImportMethodEnum.SelectedFeatures;
                    OnPropertyChanged("ImportMethod");
                }

                return methods;
            }
        }

        /// <summary>
        /// Gets the current spatial reference
        /// </summary>
        public ISpatialReference SpatialReference
        {
            get { return _dbFeatureClass.SpatialReference; }
            set { _dbFeatureClass.SpatialReference = value; }
        }

        /// <summary>
        /// Gets the list of available spatial references
        /// </summary>
        public List<ISpatialReference> SpatialReferences
        {
            get
            {
                return ASSpatialReferences.SpatialReferences;
            }
        }

        public ICommand BrowseSpatialReferenceCommand
        {
            get
            {
                if (_browseSpatialReferenceCommand == null)
                    _browseSpatialReferenceCommand = new RelayCommand(param => this.BrowseSpatialReferenceCommandClick(param), param => this.CanBrowseSpatialReference);
                return _browseSpatialReferenceCommand;
            }
        }

        private void BrowseSpatialReferenceCommandClick(object param)
        {
            try
            {
                SpatialReferenceDialog spatialRefDlg = new SpatialReferenceDialogClass();
                ISpatialReference3 spatialRef = ((ISpatialReferenceDialog)spatialRefDlg).DoModalCreate(true, false, false, _app.hWnd) as ISpatialReference3;
                if (spatialRef != null)
                {
                    // Factory code 0 means the chosen system is not built in; it is replaced by
                    // Unknown and the user is warned.
                    if (spatialRef.FactoryCode == 0)
                    {
                        MessageBox.Show(string.Format("'{0}' is not a built-in ArcGIS coordinate system.", spatialRef.Name), Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        this.SpatialReference = new UnknownCoordinateSystemClass();
                        OnPropertyChanged("SpatialReference");
                    }
                    else
                    {
                        this.SpatialReference = spatialRef;
                        OnPropertyChanged("SpatialReference");
                    }
                }
            }
            catch
            {
                // ignore this error by doing nothing
            }
        }

        private bool CanBrowseSpatialReference
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a PCS or GCS Spatial Reference object from the FeatureClass of the input layer.
        /// Will return an Unknown Coordinate system when a Custom or
        /// none-geo projection was found.
        /// </summary>
        /// <param name="geoFeatureLayer">The IGeofeatureLayer object</param>
        private ISpatialReference GetSpatialReferenceOfLayer(IGeoFeatureLayer geoFeatureLayer)
        {
            ISpatialReference spatialReference = null;

            // first try to get the spatial reference from the layer's featureclass
            spatialReference = ((IGeoDataset)geoFeatureLayer.FeatureClass).SpatialReference;
            // Both null and custom references (factory code 0) come back as an Unknown coordinate
            // system, never as null.
            if (spatialReference != null && spatialReference.FactoryCode != 0)
            {
                return spatialReference;
            }

            // return an unknown coordinate system.
            return new UnknownCoordinateSystemClass();
        }

        /// <summary>
        /// Gets a PCS or GCS Spatial Reference object from the current map.
        /// Will return an Unknown Coordinate system when a Custom or
        /// none-geo projection was found.
        /// </summary>
        private ISpatialReference GetSpatialReferenceOfMap()
        {
            ISpatialReference spatialReference = null;

            // first try to get the spatial reference from the current map
            spatialReference = ArcObjectsUtilitiesClass.Map(_app).SpatialReference;
            if (spatialReference != null && spatialReference.FactoryCode != 0)
            {
                return spatialReference;
            }

            // return an unknown coordinate system.
            return new UnknownCoordinateSystemClass();
        }

        public string Database
        {
            // This throws if no connection file has been set, since ConnectionFile itself is
            // dereferenced.
            get { return _dbFeatureClass.ConnectionFile.File; }
        }

        public ICommand OpenDatabaseCommand
        {
            get
            {
                if (_openDatabaseCommand == null)
                    _openDatabaseCommand = new RelayCommand(param => this.OpenDatabaseCommandClick(param));
                return _openDatabaseCommand;
            }
        }

        private void OpenDatabaseCommandClick(object param)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.FileName = "Document";
            openFileDialog.DefaultExt = "." + Properties.Resources.FileExtension;
            openFileDialog.Filter = "Connection files (." + Properties.Resources.FileExtension + ")|*." + Properties.Resources.FileExtension;
            if (!string.IsNullOrEmpty(Properties.Settings.Default.LastUsedConnectionFile))
            {
                openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(Properties.Settings.Default.LastUsedConnectionFile);
            }


            // ShowDialog returns a nullable bool; cancelling returns false and nothing changes.
            if (openFileDialog.ShowDialog().Value)
            {
                ConnectionFile connectionFile = new ConnectionFile(openFileDialog.FileName);
                // _db and the connection file are replaced only when the metadata check passes, so
                // a failed check leaves the dialog on its database.
                DbBaseClass db = DbFactory.CreateDb(connectionFile);
                // check for the metadata table
                if (GISquirrelUtilities.CheckMetadataTable(db, true))
                {
                    _dbFeatureClass.ConnectionFile = connectionFile;
                    _db = db;
                    _dbFeatureClass.DataSourceSchema = _dbFeatureClass.UserDefaultSchema;
                    Properties.Settings.Default.LastUsedConnectionFile = _dbFeatureClass.ConnectionFile.File;
                    // Cached schemas and names belong to the previous database; clearing them
                    // makes the next read reload from the new one.
                    _dbSchemas = null;
                    _existingFeatureClassNames = null;
                    OnPropertyChanged("Database");
                    OnPropertyChanged("DbSchemas");
                    OnPropertyChanged("DataSourceSchema");
                    // An import table name is reformatted for the new database's naming rules
                    // before the tables are refreshed.
                    if (_windowType == WindowType.ImportLayer && !string.IsNullOrEmpty(this.DataSource))
                    {
                        this.DataSource = _db.FormatTableName(this.DataSource, true);
                    }
                    OnPropertyChanged("DataSource");
                    OnPropertyChanged("DbTables");
                    this.RefreshTableColumns();
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        public ICommand NewDatabaseCommand
        {
            get
            {
                if (_newDatabaseCommand == null)
                    _newDatabaseCommand = new RelayCommand(param => this.NewDatabaseCommandClick(param));
                return _newDatabaseCommand;
            }
        }

        private void NewDatabaseCommandClick(object param)
        {
            NewDatabase();
        }

        private void NewDatabase()
        {
            // The window and WindowHandle come from the base class.
            DatabaseType dbType = SelectDatabase.GetDatabaseType(_app, _window, WindowHandle);
            if (dbType != DatabaseType.Unknown)
            {
                ConnectionFile cf = SelectDatabase.GetDatabaseConnection(_app, dbType, _window, WindowHandle);
                if (cf != null)
                {
                    _dbFeatureClass.ConnectionFile = cf;
                    _db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                    _dbSchemas = null;
                    _existingFeatureClassNames = null;
                    OnPropertyChanged("Database");
                    OnPropertyChanged("DbSchemas");
                    OnPropertyChanged("DataSourceSchema");
                    if (_windowType == WindowType.ImportLayer && !string.IsNullOrEmpty(this.DataSource))
                    {
                        this.DataSource = _db.FormatTableName(this.DataSource, true);
                    }
                    OnPropertyChanged("DataSource");
                    OnPropertyChanged("DbTables");
                    this.RefreshTableColumns();
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        public WindowType FeatureClassWindowType
        {
            get { return _windowType; }
        }

        public System.Data.DataTable DbSchemas
        {
            get
            {
                if (_dbSchemas == null)
                {
                    try
                    {
                        _db.OpenConnection();
                        _dbSchemas = _db.GetSchemas();
                        _db.CloseConnection();

                        if (_dbSchemas != null)
                        {
                            // If the user's default schema is in the list, it is selected; the
                            // DataSourceSchema setter needs _dbSchemas, which is set by this
                            // point.
                            var drs = _dbSchemas.AsEnumerable().Where(r => !r.IsNull("SCHEMA_NAME") && string.Equals(r.Field<string>("SCHEMA_NAME"), _db.UserDefaultSchema));
                            if (drs.Any())
                            {
                                DataSourceSchema = _db.UserDefaultSchema;
                            }
                        }
                    }
                    catch { }
                }

                return _dbSchemas;
            }
        }

        public System.Data.DataTable DbTables
        {
            get
            {
                // Queried again on every read, not cached; a connection file with a null _db would
                // throw here.
                if (_dbFeatureClass.ConnectionFile != null)
                {
                    _db.OpenConnection();
                    _dbTables = _db.GetTables(_dbFeatureClass.DataSourceSchema);
                    _db.CloseConnection();
                    return _dbTables;
                }
                return null;
            }
        }

        public DataView GeometryColumns
        {
            get { return _geomColumns; }
        }

        public DataView IdColumns
        {
            get
            {
                return _idColumns;
            }
        }

        public string DataSourceSchema
        {
            get { return _dbFeatureClass.DataSourceSchema; }
            set
            {
                // Setting the same value does nothing, which prevents change-notice loops with the
                // bound combo box.
                if (string.Equals(_dbFeatureClass.DataSourceSchema, value))
                    return;

                // Rows.Find needs a primary key on the schema table and a loaded table, else it
                // throws; unknown names are ignored.
                DataRow drow = _dbSchemas.Rows.Find(value);
                if (drow != null)
                {
                    _dbFeatureClass.DataSourceSchema = drow.Field<string>("SCHEMA_NAME");
                    OnPropertyChanged("DbTables");
                    if (_windowType == WindowType.ImportLayer)
                    {
                        OnPropertyChanged("DataSource");
                    }
                }
            }
        }

        public string DataSource
        {
            get { return _dbFeatureClass.DataSource; }
            set
            {
                _dbFeatureClass.DataSource = value;
                OnPropertyChanged("DataSource");
                if (_windowType == WindowType.ImportLayer)
                {
                    OnPropertyChanged("DataSourceSchema");
                }

                // get id columns and geom columns
                RefreshTableColumns();

                // default layer name to table name if blank
                if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                {
                    // default the feature class name as well
                    _dbFeatureClass.Name = value;
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        public string IdColumn
        {
            get { return _dbFeatureClass.IdColumn; }
            set { _dbFeatureClass.IdColumn = value; }
        }

        public string GeometryColumn
        {
            get { return _dbFeatureClass.GeometryColumn; }
            set { _dbFeatureClass.GeometryColumn = value; }
        }

        public ICommand CreateSqlCommand
        {
            get
            {
                if (_createSQLCommand == null)
                    _createSQLCommand = new RelayCommand(param => this.CreateSqlCommandClick(param));
                return _createSQLCommand;
            }
        }

        void CreateSqlCommandClick(object param)
        {
            if (_app != null)
            {
                try
                {
                    ArcObjectsUtilitiesClass.ShowWaitCursor();
                    _sqlScriptWindow = new SqlScriptWindow();
                    // The feature class is passed by ref, so the SQL editor can replace the object
                    // this dialog edits.
                    _sqlScriptWindowViewModel = new SqlScriptViewModel(_app, ref _dbFeatureClass);
                    _sqlScriptWindowViewModel.CloseSQLScriptWindowEvent += new SqlScriptViewModel.CloseSQLScriptWindowEventEventHandler(CloseSqlScriptWindow);
                    _sqlScriptWindow.DataContext = _sqlScriptWindowViewModel;

                    // An existing view keeps its schema and name; only its SQL can be changed.
                    if (!_sqlScriptWindowViewModel.IsNewView)
                    {
                        _sqlScriptWindow.ComboBoxSchema.IsEnabled = false;
                        _sqlScriptWindow.TextBoxViewName.IsEnabled = false;
                    }

                    WindowInteropHelper helper = new WindowInteropHelper(_sqlScriptWindow);
                    // The owner is set twice: the native handle ties the window to the ArcMap main
                    // window, and Owner ties it to this dialog.
                    helper.Owner = new System.IntPtr(_app.hWnd);
                    _sqlScriptWindow.Owner = _window;
                    _sqlScriptWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Closes the sql script window
        /// </summary>
        private void CloseSqlScriptWindow(DbFeatureClass dbFClass)
        {
            // Unsubscribing first stops a repeated close from running this handler again.
            _sqlScriptWindowViewModel.CloseSQLScriptWindowEvent -= new SqlScriptViewModel.CloseSQLScriptWindowEventEventHandler(CloseSqlScriptWindow);
            _sqlScriptWindow.Close();
            // A null result means the SQL editor was cancelled, so nothing is refreshed.
            if (dbFClass != null)
            {
                if (_sqlScriptWindowViewModel.IsNewView)
                {
                    OnPropertyChanged("DbTables");
                }
                OnPropertyChanged("DataSourceSchema");
                OnPropertyChanged("DataSource");

                // get id columns and geom columns
                this.RefreshTableColumns();

                // default layer name to table name if blank
                if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                {
                    // default the feature class name as well
                    _dbFeatureClass.Name = dbFClass.DataSource;
                    OnPropertyChanged("FeatureClassName");
                }
            }
        }

        public bool AddLayerToMap
        {
            get { return _addLayerToMap; }
            set
            {
                _addLayerToMap = value;
                OnPropertyChanged("AddLayerToMap");
            }
        }

        private bool FeatureClassNameExists(string name)
        {
            if (_db != null)
            {
                // Names are cached per connection; switching databases clears the cache, but names
                // created elsewhere during the dialog are not seen.
                if(_existingFeatureClassNames == null)
                {
                    _db.OpenConnection();
                    _existingFeatureClassNames = _db.DatasetNames();
                    _db.CloseConnection();
                }

                if (_existingFeatureClassNames != null)
                {
                    foreach (string existingName in _existingFeatureClassNames)
                    {
                        // Culture-aware and case-insensitive, so "Roads" clashes with "ROADS".
                        if (existingName.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void RefreshTableColumns()
        {
            // This needs _db to be set; a null connection throws NullReferenceException.
            _db.OpenConnection();

            _dbColumns = _db.GetColumns(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
            // Id candidates are sorted by INDEX_TYPE, so the first row, the one taken as the
            // default, follows that order.
            _idColumns = new DataView(_dbColumns, "SPECIAL_COLUMN = 'Id'", "INDEX_TYPE", DataViewRowState.CurrentRows);
            _geomColumns = new DataView(_dbColumns, "SPECIAL_COLUMN = 'geometry'", "", DataViewRowState.CurrentRows);

            _db.CloseConnection();
            OnPropertyChanged("IdColumns");
            OnPropertyChanged("GeometryColumns");

            // A column found in the table wins; the generated default is used only when importing,
            // and only when the table shows none.
            if (_idColumns.Count > 0)
            {
                _dbFeatureClass.IdColumn = _idColumns[0]["COLUMN_NAME"].ToString();
            }
            else if (_windowType == WindowType.ImportLayer)
            {
                // set default 
                _dbFeatureClass.IdColumn = this.FindIdColumnName();
            }
            OnPropertyChanged("IdColumn");

            if (_geomColumns.Count > 0)
            {
                _dbFeatureClass.GeometryColumn = _geomColumns[0]["COLUMN_NAME"].ToString();
            }
            else if (_windowType == WindowType.ImportLayer)
            {
                // set default 
                _dbFeatureClass.GeometryColumn = _db.GeometryColumnName;
            }
            OnPropertyChanged("GeometryColumn");
        }

        /// <summary>
        /// Finds an id column name that does not yet exist in the layer's feature class.
        /// </summary>
        private string FindIdColumnName()
        {
            // By default the import keeps the layer's own OID field name, formatted for the
            // database; with the setting on, or with no layer, the database's id name is made
            // unique.
            if (!Properties.Settings.Default.IdColumnNameDefaultToDb && _layer != null)
            {
                // In this branch _db is dereferenced without a null check.
                return _db.FormatColumnName(_layer.FeatureClass.OIDFieldName, true);
            }
            else if(_db != null)
            {
                return MakeUnique(_db.IdColumnName);
            }

            return string.Empty;
        }

        private string MakeUnique(string columnName)
        {
            if (_layer != null)
            {
                int i = 1;
                string newName1 = columnName;
                // check for existing
                while (_layer.FeatureClass.Fields.FindField(newName1) != -1)
                {
                    newName1 = string.Format("{0}_{1}", columnName, i);
                    i++;
                }

                return newName1;
            }

            return columnName;
        }

        #region Implement IDataErrorInfo interface

        public string Error 
        {
            get 
            {
                // first check the fclass
                if (!string.IsNullOrEmpty(_dbFeatureClass.Error))
                {
                    return "Error in feature class.";
                }

                switch (_windowType)
                {
                    case WindowType.ImportLayer:
                        if (!string.IsNullOrEmpty(ValidateLayer()))
                        {
                            return "Error in layer.";
                        }
                        // The same check as above; the feature class error cannot have changed in
                        // between.
                        if (!string.IsNullOrEmpty(_dbFeatureClass.Error))
                        {
                            return "Error in feature class.";
                        }
                        if (FeatureClassNameExists(FeatureClassName))
                        {
                            return "Featureclass name already exists.";
                        }

                        // Each read of Error opens a connection to look for the table, and Error
                        // is read on every OK requery.
                        _db.OpenConnection();
                        bool tableExists = _db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
                        _db.CloseConnection();
                        if (tableExists)
                        {
                            return "Table already exists in the database";
                        }
                        break;
                    case WindowType.NewFeatureClass:
                        if (FeatureClassNameExists(FeatureClassName))
                        {
                            return "Featureclass name already exists.";
                        }
                        break;
                }
                return null; 
            }
        }

        public string this[string columnName]
        {
            get
            {
                string result = null;
                if (columnName == "Layer")
                {
                    result = ValidateLayer();
                }
                else
                {
                    result = _dbFeatureClass[columnName];
                }

                if (_windowType == WindowType.ImportLayer && string.IsNullOrEmpty(result) && null != _dbFeatureClass.ConnectionFile)
                {
                    if (columnName == "DataSourceSchema" || columnName == "DataSource")
                    {
                        if (_db != null)
                        {
                            // check the db for existing schema,geometry_columns
                            _db.OpenConnection();
                            if (_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource))
                            {
                                result = "Table already exists in the database";
                            }
                            _db.CloseConnection();
                        }
                    }
                }

                if (columnName.Equals("FeatureClassName"))
                {
                    if (FeatureClassNameExists(FeatureClassName))
                    {
                        // In edit mode, an existing name is an error only if it differs from the
                        // name the class started with.
                        if (_windowType != WindowType.EditFeatureClass || _dbFeatureClass.UnqualifiedName != _originalFeatureClassName)
                        {
                            result = "Featureclass name already exists";
                        }
                    }
                }

                // Validation results change whether OK is enabled, so WPF is asked to requery
                // commands after every check.
                CommandManager.InvalidateRequerySuggested();
                return result;
            }
        }

        private string ValidateLayer()
        {
            if (_layer == null)
            {
                return "Layer required";
            }
            return null;
        }
        #endregion

    }
}
