/*
 * Drives a WPF dialog that gathers map feature layers into a list of import rows, each row
 * describing the database table and feature class one layer should become. Each nested row wraps a
 * DbFeatureClass and reads the shared connection, database object, default column names, schema
 * list and existing-name cache through the static Instance, so the outer view model must exist
 * before any row is built. Commands add rows from all map layers, from the table-of-contents
 * selection or from a catalog browse, and they keep a trailing empty placeholder row last.
 * Validation runs through IDataErrorInfo: each row's Error is combined into the outer Error, which
 * enables OK. OK raises CloseBulkImportWindowEvent with the rows that have a layer, and Cancel
 * raises it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Editor;
using ESRI.ArcGIS.esriSystem;
using System.Windows.Controls;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
   /// <summary>
   /// Not exposed to COM even though it sits in an ArcObjects add-in. The dialog binds to it
   /// through ViewModelBase, and the outer Error decides whether OK is enabled.
   /// </summary>
   [ComVisible(false)]
   internal class BulkImportViewModel : ViewModelBase, IDataErrorInfo
   {
      /// <summary>
      /// One grid row: a source layer plus the target DbFeatureClass settings. Its getters and
      /// setters read and write straight through to _dbFeatureClass. Many setters raise no change
      /// notification, so outside code that changes a value must call OnPropertyChanged itself.
      /// </summary>
      public class ImportDataset : INotifyPropertyChanged, IDataErrorInfo
      {
         /// <summary>
         /// Builds an empty row, which is what the trailing placeholder row is; its Layer stays
         /// null until the user picks one.
         /// </summary>
         public ImportDataset()
         {
            Initialize();
         }

         /// <summary>
         /// Defaults are applied first, then the Layer setter fills in table name, feature class
         /// name, geometry type, spatial reference and import method from the layer.
         /// </summary>
         public ImportDataset(IGeoFeatureLayer fl)
         {
            Initialize();
            Layer = fl;
         }

         /// <summary>
         /// Reads the shared connection and defaults through Instance, so it depends on the outer
         /// constructor having assigned Instance before any row is created. The unknown coordinate
         /// system acts as the "not set yet" marker that CanBrowseSpatialReference checks. Clone
         /// calls this again to reset a row before rebinding it.
         /// </summary>
         private void Initialize()
         {
            _dbFeatureClass = new DbFeatureClass();
            _dbFeatureClass.ConnectionFile = BulkImportViewModel.Instance._connectionFile;
            _dbFeatureClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table;
            _dbFeatureClass.SpatialReference = new UnknownCoordinateSystemClass();
            _dbFeatureClass.DataSourceSchema = BulkImportViewModel.Instance._defaultDataSourceSchema;
            _dbFeatureClass.IdColumn = BulkImportViewModel.Instance._defaultIdColumnName;
            _dbFeatureClass.GeometryColumn = BulkImportViewModel.Instance._defaultGeometryColumnName;
            _addLayerToMap = true;
         }

         private IGeoFeatureLayer _layer;
         private ImportMethodEnum _importMethod;
         private DbFeatureClass _dbFeatureClass;
         private IEnumerable<string> _dbTables;
         private IEnumerable<string> _idColumns;
         private IEnumerable<string> _geomColumns;
         private bool _addLayerToMap;

         /// <summary>
         /// The getter returns the unqualified name, while the setter writes the full Name. What is
         /// read back can therefore differ from what was assigned when DbFeatureClass splits off a
         /// qualifier.
         /// </summary>
         public string FeatureClassName
         {
            get
            {
               return _dbFeatureClass.UnqualifiedName;
            }
            set
            {
               _dbFeatureClass.Name = value;
            }
         }

         public string EditingGroup
         {
            get
            {
               return _dbFeatureClass.EditingGroup;
            }
            set
            {
               _dbFeatureClass.EditingGroup = value;
            }
         }

         /// <summary>
         /// A null value is ignored. Changing the connection can change how names and schema are
         /// qualified, so the three dependent bindings are refreshed.
         /// </summary>
         public ConnectionFile Database
         {
            get
            {
               if (_dbFeatureClass == null)
                  return null;

               return _dbFeatureClass.ConnectionFile;
            }
            set
            {
               if (value != null && _dbFeatureClass != null)
               {
                  _dbFeatureClass.ConnectionFile = value;

                  OnPropertyChanged("FeatureClassName");
                  OnPropertyChanged("DataSourceSchema");
                  OnPropertyChanged("DataSource");
               }
            }
         }

         /// <summary>
         /// Every row offers the same layer choices: the outer list of map layers plus any layers
         /// added by browsing.
         /// </summary>
         public List<IGeoFeatureLayer> Layers
         {
            get
            {
               return BulkImportViewModel.Instance.Layers;
            }
         }

         /// <summary>
         /// Only a non-null, different layer is applied, so reassigning the same layer keeps the
         /// user's edits. Names that are already filled are never overwritten; only empty ones take
         /// the layer's name.
         /// </summary>
         public IGeoFeatureLayer Layer
         {
            get
            {
               return _layer;
            }
            set
            {
               if (value != null && !value.Equals(_layer))
               {
                  _layer = value;

                  // With an open database, the table name is passed through FormatTableName so it
                  // suits that database. Without one, the raw name is kept. A SwitchDatabase later
                  // reformats it.
                  if (BulkImportViewModel.Instance._db != null)
                  {
                     // For a layer that already comes from this add-in, the table and feature
                     // class names come from its existing DbFeatureClass. Any other layer uses its
                     // feature class alias.
                     if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                     {
                        DbFeatureClass dbFc = new DbFeatureClass(_layer);

                        _dbFeatureClass.DataSource = BulkImportViewModel.Instance._db.FormatTableName(dbFc.DataSource, true);

                        if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                           _dbFeatureClass.Name = dbFc.UnqualifiedName;
                     }
                     else
                     {
                        _dbFeatureClass.DataSource = BulkImportViewModel.Instance._db.FormatTableName(_layer.FeatureClass.AliasName, true);

                        if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                           _dbFeatureClass.Name = _layer.FeatureClass.AliasName;
                     }

                     // The ID column is filled only when the defaults left it empty.
                     if (string.IsNullOrEmpty(_dbFeatureClass.IdColumn))
                        _dbFeatureClass.IdColumn = BulkImportViewModel.Instance._db.IdColumnName;
                  }
                  else
                  {
                     if (GISquirrelUtilities.IsGISquirrelLayer(_layer))
                     {
                        DbFeatureClass dbFc = new DbFeatureClass(_layer);
                        _dbFeatureClass.DataSource = dbFc.DataSource;

                        if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                           _dbFeatureClass.Name = dbFc.UnqualifiedName;
                     }
                     else
                     {
                        _dbFeatureClass.DataSource = _layer.FeatureClass.AliasName;

                        if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                           _dbFeatureClass.Name = _layer.Name;
                     }
                  }

                  // Geometry type and spatial reference always follow the new layer and replace
                  // whatever the row had before.
                  _dbFeatureClass.GeometryType = _layer.FeatureClass.ShapeType;
                  _dbFeatureClass.SpatialReference = ((IGeoDataset)_layer.FeatureClass).SpatialReference;

                  // A layer with a feature selection defaults to importing only the selection.
                  // Example: 3 selected features give SelectedFeatures, and 0 give AllFeatures.
                  if (((IFeatureSelection)_layer).SelectionSet.Count > 0)
                     _importMethod = ImportMethodEnum.SelectedFeatures;
                  else
                     _importMethod = ImportMethodEnum.AllFeatures;

                  // Many displayed values depend on the layer, so each binding is told to re-read
                  // it. Remove a name here and that column shows stale data after a layer change.
                  OnPropertyChanged("Layer");
                  OnPropertyChanged("SpatialReference");
                  OnPropertyChanged("DataSourceSchema");
                  OnPropertyChanged("DataSource");
                  OnPropertyChanged("FeatureClassName");
                  OnPropertyChanged("IdColumn");
                  OnPropertyChanged("GeometryColumn");
                  OnPropertyChanged("ImportMethods");
                  OnPropertyChanged("ImportMethod");
                  OnPropertyChanged("CanEditFeatureClass");
                  OnPropertyChanged("CanBrowseSpatialReference");
               }
            }
         }

         public bool CanEditFeatureClass
         {
            get
            {
               return Layer != null;
            }
         }

         /// <summary>
         /// When the chosen layer has no selection, only AllFeatures is offered, which matches the
         /// default the Layer setter picks. Otherwise, and while no layer is chosen, all enum
         /// values from the outer list are offered.
         /// </summary>
         public ImportMethodEnum[] ImportMethods
         {
            get
            {
               if (_layer != null && ((IFeatureSelection)_layer).SelectionSet.Count == 0)
                  return new[] { ImportMethodEnum.AllFeatures };

               return BulkImportViewModel.Instance.ImportMethods;
            }
         }

         /// <summary>
         /// The setter raises no notification. The Layer setter announces ImportMethod itself after
         /// assigning the backing field.
         /// </summary>
         public ImportMethodEnum ImportMethod
         {
            get
            {
               return _importMethod;
            }
            set
            {
               _importMethod = value;
            }
         }

         public DbFeatureClass FeatureClass
         {
            get
            {
               return _dbFeatureClass;
            }
         }

         public ISpatialReference SpatialReference
         {
            get
            {
               return _dbFeatureClass.SpatialReference;
            }
            set
            {
               _dbFeatureClass.SpatialReference = value;
            }
         }

         /// <summary>
         /// Lets the user pick a coordinate system when the row still holds the unknown coordinate
         /// system that Initialize puts in, or when an editable row has none at all.
         /// </summary>
         public bool CanBrowseSpatialReference
         {
            get
            {
               return (CanEditFeatureClass && _dbFeatureClass != null &&
                   (_dbFeatureClass.SpatialReference == null)) ||
                     (_dbFeatureClass.SpatialReference is IUnknownCoordinateSystem);
            }
         }

         /// <summary>
         /// Equal values return early. Otherwise the value is accepted only when it appears in the
         /// shared schema list, which is loaded on first need. Example: with schemas
         /// {"sales","gis"}, setting "gis" is applied, while "temp" is silently ignored and the old
         /// schema stays.
         /// </summary>
         public string DataSourceSchema
         {
            get
            {
               return _dbFeatureClass.DataSourceSchema;
            }
            set
            {
               if (string.Equals(_dbFeatureClass.DataSourceSchema, value))
                  return;

               if (BulkImportViewModel.Instance._dbSchemas != null || BulkImportViewModel.Instance.RefreshSchemas())
               {
                  string s = BulkImportViewModel.Instance._dbSchemas.FirstOrDefault(c => string.Equals(c, value));

                  if (!string.IsNullOrEmpty(s))
                     _dbFeatureClass.DataSourceSchema = s;
               }
            }
         }

         /// <summary>
         /// Assigning a table name reloads that table's column lists, and that reload replaces
         /// IdColumn and GeometryColumn. The feature class name follows the table name only while
         /// it is still empty.
         /// </summary>
         public string DataSource
         {
            get
            {
               return _dbFeatureClass.DataSource;
            }
            set
            {
               _dbFeatureClass.DataSource = value;
               RefreshTableColumns();

               if (string.IsNullOrEmpty(_dbFeatureClass.Name))
                  _dbFeatureClass.Name = value;
            }
         }

         public DbFeatureClass.DataSourceTypeEnum DataSourceType
         {
            get
            {
               return _dbFeatureClass.DataSourceType;
            }
            set
            {
               _dbFeatureClass.DataSourceType = value;
            }
         }

         public string IdColumn
         {
            get
            {
               return _dbFeatureClass.IdColumn;
            }
            set
            {
               _dbFeatureClass.IdColumn = value;
            }
         }

         public string GeometryColumn
         {
            get
            {
               return _dbFeatureClass.GeometryColumn;
            }
            set
            {
               _dbFeatureClass.GeometryColumn = value;
            }
         }

         /// <summary>
         /// On first access the shared schema list is loaded, and the row is moved to the database
         /// user's default schema when that schema is in the list. Later calls return the cached
         /// list.
         /// </summary>
         public IEnumerable<string> DbSchemas
         {
            get
            {
               if (BulkImportViewModel.Instance._dbSchemas == null)
               {
                  try
                  {
                     if (BulkImportViewModel.Instance.RefreshSchemas())
                     {
                        if (BulkImportViewModel.Instance._dbSchemas.Any(s => string.Equals(s, BulkImportViewModel.Instance._db.UserDefaultSchema)))
                           DataSourceSchema = BulkImportViewModel.Instance._db.UserDefaultSchema;
                     }
                  }
                  catch
                  {
                  }
               }

               return BulkImportViewModel.Instance._dbSchemas;
            }
         }

         /// <summary>
         /// Each read queries the database again, which also reloads the column lists and resets
         /// the ID and geometry columns of the current table.
         /// </summary>
         public IEnumerable<string> DbTables
         {
            get
            {
               RefreshTables();
               return _dbTables;
            }
         }

         /// <summary>
         /// Filled only by RefreshTableColumns; null until a table list or table name has been
         /// loaded.
         /// </summary>
         public IEnumerable<string> GeometryColumns
         {
            get
            {
               return _geomColumns;
            }
         }

         public IEnumerable<string> IdColumns
         {
            get
            {
               return _idColumns;
            }
         }

         public bool AddToMap
         {
            get
            {
               return _addLayerToMap;
            }
            set
            {
               _addLayerToMap = value;
            }
         }

         /// <summary>
         /// Resets this row and rebinds it to other's layer. This row's own feature class name,
         /// editing group and add-to-map flag are kept.
         /// </summary>
         internal void Clone(ImportDataset other)
         {
            if (other != null)
            {
               string featureClassName = FeatureClassName;
               string group = EditingGroup;
               bool addToMap = AddToMap;

               Initialize();

               Layer = other.Layer;

               if (!string.IsNullOrEmpty(featureClassName))
                  FeatureClassName = featureClassName;

               if (!string.IsNullOrEmpty(group))
                  EditingGroup = group;

               AddToMap = addToMap;
            }
         }

         /// <summary>
         /// Does nothing to the database without a connection file and clears the table list. The
         /// connection is opened around the metadata call only. The table list is a deferred query
         /// that skips rows with an empty TABLE_NAME.
         /// </summary>
         internal void RefreshTables()
         {
            if (BulkImportViewModel.Instance._connectionFile != null)
            {
               BulkImportViewModel.Instance._db.OpenConnection();

               // Lists the tables of this row's schema, so the result changes when
               // DataSourceSchema changes.
               _dbTables = from r in BulkImportViewModel.Instance._db.GetTables(_dbFeatureClass.DataSourceSchema).AsEnumerable()
                           select new { r, TABLE_NAME = r.Field<string>("TABLE_NAME") } into a
                           where !string.IsNullOrEmpty(a.TABLE_NAME)
                           select a.TABLE_NAME;

               BulkImportViewModel.Instance._db.CloseConnection();

               RefreshTableColumns();
            }
            else
            {
               _dbTables = null;
            }
         }

         /// <summary>
         /// Reads the column metadata of the current schema and table. It relies on _db being set
         /// whenever _connectionFile is set, which both Initialize and SwitchDatabase keep by
         /// assigning them together.
         /// </summary>
         private void RefreshTableColumns()
         {
            if (BulkImportViewModel.Instance._connectionFile != null)
            {
               BulkImportViewModel.Instance._db.OpenConnection();

               IEnumerable<DataRow> cols = BulkImportViewModel.Instance._db.GetColumns(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource).AsEnumerable();

               // ID candidates are columns marked "Id", ordered by INDEX_TYPE so the first one
               // becomes the default choice. Geometry candidates are columns marked "geometry",
               // kept in the order the database returned them.
               _idColumns = from r in cols.OrderBy(r => r["INDEX_TYPE"])
                            where string.Equals(r.Field<string>("SPECIAL_COLUMN"), "Id")
                            select r.Field<string>("COLUMN_NAME");

               _geomColumns = from r in cols
                              where string.Equals(r.Field<string>("SPECIAL_COLUMN"), "geometry")
                              select r.Field<string>("COLUMN_NAME");

               BulkImportViewModel.Instance._db.CloseConnection();

               // Falls back to the database's default column names when the table has no marked
               // columns, for example a table that does not exist yet. Example: no "Id" rows gives
               // _db.IdColumnName.
               _dbFeatureClass.IdColumn = _idColumns.Any() ? _idColumns.First() : BulkImportViewModel.Instance._db.IdColumnName;
               _dbFeatureClass.GeometryColumn = _geomColumns.Any() ? _geomColumns.First() : BulkImportViewModel.Instance._db.GeometryColumnName;
            }
         }

         /// <summary>
         /// The dataset names are loaded once and cached on the shared instance, and SwitchDatabase
         /// clears that cache. The match ignores case under the current culture. Example: "Roads"
         /// matches an existing "ROADS" and makes the name invalid.
         /// </summary>
         private bool FeatureClassNameExists(string name)
         {
            if (BulkImportViewModel.Instance != null && BulkImportViewModel.Instance._db != null)
            {
               if (BulkImportViewModel.Instance._existingFeatureClassNames == null)
               {
                  BulkImportViewModel.Instance._db.OpenConnection();
                  BulkImportViewModel.Instance._existingFeatureClassNames = BulkImportViewModel.Instance._db.DatasetNames();
                  BulkImportViewModel.Instance._db.CloseConnection();
               }

               if (BulkImportViewModel.Instance._existingFeatureClassNames != null)
               {
                  foreach (string n in BulkImportViewModel.Instance._existingFeatureClassNames)
                  {
                     if (n.Equals(name, StringComparison.CurrentCultureIgnoreCase))
                        return true;
                  }
               }
            }

            return false;
         }

         private bool TableExists(string schemaName, string tableName)
         {
            if (!string.IsNullOrEmpty(tableName) && BulkImportViewModel.Instance._db != null)
            {
               BulkImportViewModel.Instance._db.OpenConnection();
               bool result = BulkImportViewModel.Instance._db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
               BulkImportViewModel.Instance._db.CloseConnection();
               return result;
            }

            return false;
         }

         /// <summary>
         /// Raised by the Layer and Database setters and by outer commands that change values
         /// without a notifying setter.
         /// </summary>
         public event PropertyChangedEventHandler PropertyChanged;

         internal virtual void OnPropertyChanged(string propertyName)
         {
            PropertyChangedEventHandler handler = PropertyChanged;

            if (handler != null)
            {
               PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
               handler(this, e);
            }
         }

         /// <summary>
         /// Collects every problem of the row, one per line. The check order is missing layer,
         /// feature class name, table name, then the DbFeatureClass's own error, which is skipped
         /// if it repeats an earlier message. An empty string means the row is valid.
         /// </summary>
         public string Error
         {
            get
            {
               int index = BulkImportViewModel.Instance._importDatasets.IndexOf(this);
               string error;
               List<string> errors = new List<string>();

               if (Layer == null)
                  errors.Add("Please select a dataset.");

               if (_dbFeatureClass == null)
                  errors.Add("No feature class selected.");

               error = ValidateFeatureClassName();

               if (!string.IsNullOrEmpty(error))
                  errors.Add(error);

               error = ValidateDataSource();

               if (!string.IsNullOrEmpty(error))
                  errors.Add(error);

               error = _dbFeatureClass.Error;

               if (!string.IsNullOrEmpty(error) && !errors.Contains(error))
                  errors.Add(error);

               return string.Join("\n", errors.ToArray());
            }
         }

         /// <summary>
         /// Per-column errors are never reported; the grid shows only the row-level Error.
         /// </summary>
         public string this[string columnName]
         {
            get
            {
               return string.Empty;
            }
         }

         /// <summary>
         /// Checks run in order and the first failure wins: empty name, name already in the
         /// database, then the same name on another row. The database check uses the full Name. The
         /// row check compares FeatureClassName exactly, so "Roads" and "roads" on two rows do not
         /// clash with each other.
         /// </summary>
         private string ValidateFeatureClassName()
         {
            if (string.IsNullOrEmpty(_dbFeatureClass.Name))
               return "Please enter a feature class name";

            if (FeatureClassNameExists(_dbFeatureClass.Name))
               return "Featureclass name already exists.";

            // Reference comparison excludes this row itself. A row not yet in the collection is
            // compared against all existing rows, which is how newly added layers are checked for
            // duplicates.
            if (BulkImportViewModel.Instance._importDatasets.Any(il =>
                 !ReferenceEquals(this, il) &&
                 string.Equals(FeatureClassName, il.FeatureClassName)))
               return "Duplicate feature class name.";

            return string.Empty;
         }

         /// <summary>
         /// Checks table name, then schema, then whether the table already exists in the database,
         /// then the same schema and table on another row. The first failure is returned.
         /// </summary>
         private string ValidateDataSource()
         {
            if (string.IsNullOrEmpty(DataSource))
               return "Please enter a table name";

            if (string.IsNullOrEmpty(DataSourceSchema))
               return "Please select a schema";

            if (TableExists(DataSourceSchema, DataSource))
               return "Table already exists in the database";

            // Two rows clash only when both schema and table name match exactly. Example:
            // "gis.roads" and "sales.roads" are both allowed.
            if (BulkImportViewModel.Instance._importDatasets.Any(il =>
                 !object.ReferenceEquals(this, il) &&
                 string.Equals(DataSourceSchema, il.DataSourceSchema) &&
                 string.Equals(DataSource, il.DataSource)))
               return "Duplicate table name.";

            return string.Empty;
         }
      }

      /// <summary>
      /// The handler receives the rows to import on OK and null on Cancel, and the null tells the
      /// caller the dialog was cancelled.
      /// </summary>
      internal delegate void CloseBulkImportWindowEventEventHandler(List<ImportDataset> importLayers);
      internal event CloseBulkImportWindowEventEventHandler CloseBulkImportWindowEvent;
      public override string WindowTitle { get { return "Import feature classes"; } }

      /// <summary>
      /// Instance is assigned before Initialize because rows created during initialization read
      /// their defaults through it. A newer dialog replaces the shared instance for every row.
      /// </summary>
      public BulkImportViewModel(IApplication app)
      {
         _app = app;
         Instance = this;

         Initialize();
      }

      /// <summary>
      /// Tries to reopen the last used connection file. It is adopted only when the metadata table
      /// check passes; a thrown error shows a warning and leaves the dialog with no database.
      /// Without a database no placeholder row is added, so Error reports that no target database
      /// is selected.
      /// </summary>
      private void Initialize()
      {
         try
         {
            _contentsView = ((IMxDocument)_app.Document).CurrentContentsView;
            _layerListBrowse = new List<IGeoFeatureLayer>();
            _importDatasets = new ObservableCollection<ImportDataset>();

            DbBaseClass db = null;

            if (!string.IsNullOrEmpty(Settings.Default.LastUsedConnectionFile) &&
                 System.IO.File.Exists(Settings.Default.LastUsedConnectionFile))
            {
               ConnectionFile connFile = new ConnectionFile(Settings.Default.LastUsedConnectionFile);

               db = DbFactory.CreateDb(connFile);

               try
               {
                  if (GISquirrelUtilities.CheckMetadataTable(db, true))
                  {
                     _db = db;
                     _connectionFile = connFile;
                     OnPropertyChanged("Database");
                  }
               }
               catch (Exception ex)
               {
                  MessageBox.Show(string.Format("Failed to connect to last used database ({0} on server {1}):\n\n{2}",
                                                connFile.Database, connFile.Server, ex.Message),
                                  Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
               }
            }

            // The defaults are copied before InitializeImportDatasets because the new placeholder
            // row's Initialize reads them.
            if (_db != null)
            {
               _defaultDataSourceSchema = _db.UserDefaultSchema;
               _defaultIdColumnName = _db.IdColumnName;
               _defaultGeometryColumnName = _db.GeometryColumnName;

               InitializeImportDatasets();
            }
         }
         catch
         {
            throw;
         }
      }

      /// <summary>
      /// Adds the empty placeholder row and turns on placeholder-aware validation. The handler is
      /// attached after the add, so that first add does not raise a notification.
      /// </summary>
      private void InitializeImportDatasets()
      {
         _importDatasets.Add(new ImportDataset());
         _lastRowMayBeEmpty = _importDatasets.Count > 0;
         _importDatasets.CollectionChanged += new NotifyCollectionChangedEventHandler(_importDatasets_CollectionChanged);
      }

      private IApplication _app;
      private IContentsView _contentsView;
      /// <summary>
      /// When set, validation ignores a trailing row that has no layer and requires at least one
      /// row with a layer.
      /// </summary>
      private bool _lastRowMayBeEmpty;
      private static BulkImportViewModel Instance;

      private List<IGeoFeatureLayer> _layerList;
      private List<IGeoFeatureLayer> _layerListBrowse;
      /// <summary>
      /// Set only briefly by CanAddMapLayers so that Layers leaves out browsed layers.
      /// </summary>
      private bool _mapLayersOnly;

      /// <summary>
      /// The map layers are read once, on first access, and kept. Layers added to the map later do
      /// not appear while this view model lives. Only valid geo feature layers are kept. Normally
      /// browsed layers are appended, and Union removes duplicates.
      /// </summary>
      public List<IGeoFeatureLayer> Layers
      {
         get
         {
            if (_layerList == null)
            {
               _layerList = new List<IGeoFeatureLayer>();
               IEnumLayer layers = _app.GetAllMapLayers(null);

               if (layers != null)
               {
                  ILayer layer;
                  while ((layer = layers.Next()) != null)
                  {
                     if (layer.Valid && layer is IGeoFeatureLayer)
                        _layerList.Add((IGeoFeatureLayer)layer);
                  }
               }
            }

            if (_mapLayersOnly)
               return _layerList;
            else
               return _layerList.Union(_layerListBrowse).ToList();
         }
      }

      /// <summary>
      /// Every value of ImportMethodEnum, cached on first use; rows narrow this list when their
      /// layer has no selection.
      /// </summary>
      private ImportMethodEnum[] _importMethods;
      public ImportMethodEnum[] ImportMethods
      {
         get
         {
            if (_importMethods == null)
               _importMethods = (ImportMethodEnum[])Enum.GetValues(typeof(ImportMethodEnum));

            return _importMethods;
         }
      }

      /// <summary>
      /// Both fields are assigned together, so this checks that a usable database has been opened.
      /// </summary>
      public bool CanSelectLayers
      {
         get
         {
            return _connectionFile != null && _db != null;
         }
      }

      // Import dataset list

      private ObservableCollection<ImportDataset> _importDatasets;
      public ObservableCollection<ImportDataset> ImportDatasets
      {
         get
         {
            return _importDatasets;
         }
         set
         {
            _importDatasets = value;
         }
      }

      /// <summary>
      /// Any add, insert or replace can change the duplicate checks of other rows, so the overall
      /// Error is re-read.
      /// </summary>
      private void _importDatasets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         OnPropertyChanged("Error");
      }

      // Add all map layers command

      private ICommand _addAllMapLayersCommand;
      public ICommand AddAllMapLayersCommand
      {
         get
         {
            if (_addAllMapLayersCommand == null)
            {
               Action<object> action = new Action<object>(AddAllMapLayersCommandClick);
               _addAllMapLayersCommand = new RelayCommand(action, param => this.CanAddMapLayers);
            }

            return _addAllMapLayersCommand;
         }
      }

      /// <summary>
      /// Counts only layers from the map by switching the flag off and on around the Layers call.
      /// The flag must be reset right after, or every row's layer list would stop showing browsed
      /// layers.
      /// </summary>
      private bool CanAddMapLayers
      {
         get
         {
            _mapLayersOnly = true;

            int count = Layers.Count;

            _mapLayersOnly = false;

            return count > 0;
         }
      }

      /// <summary>
      /// Adds a row for every layer Layers returns, which with the flag cleared includes browsed
      /// layers. Each row is validated before it is added, so a layer whose name clashes with the
      /// database or an earlier row is reported rather than added. Example: two layers with alias
      /// "Roads" add the first, and the second is listed with "Duplicate feature class name.".
      /// </summary>
      private void AddAllMapLayersCommandClick(object param)
      {
         List<KeyValuePair<string, string>> errorList = new List<KeyValuePair<string, string>>();

         // A trailing row without a layer is the placeholder. Inserting at Count - 1 keeps it
         // last: with 2 rows, the new row goes to index 1 and the placeholder moves to 2.
         if (_importDatasets.Any() && _importDatasets.Last().Layer == null)
         {
            // Last row (i.e. with no layer assigned) of list may not have been edited by the user; treat it as a not-used placeholder:
            Layers.ForEach(fl =>
            {
               ImportDataset ids = new ImportDataset(fl);

               if (string.IsNullOrEmpty(ids.Error))
                  _importDatasets.Insert(_importDatasets.Count() - 1, ids);
               else
                  errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
            });
         }
         else
         {
            // Last row of list has been edited by the user; don't overwrite it:
            Layers.ForEach(fl =>
            {
               ImportDataset ids = new ImportDataset(fl);

               if (string.IsNullOrEmpty(ids.Error))
                  _importDatasets.Add(ids);
               else
                  errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
            });
         }

         // All rejected layers are reported together in one message, listed as the layer name
         // followed by its error.
         if (errorList.Count > 0)
         {
            MessageBox.Show(errorList.Aggregate(
                                 new StringBuilder(string.Format("Could not add {0} layers because of errors; please add them one by one and correct the errors:", 
                                                                 errorList.Count)),
                                 (sb, e) => sb.Append(string.Format("\n'{0}': {1}", e.Key, e.Value)))
                                 .ToString(),
                            Resources.ApplicationName,
                            MessageBoxButton.OK, MessageBoxImage.Information);
         }
      }

      // Add selected map layers command

      private ICommand _addSelectedMapLayersCommand;
      public ICommand AddSelectedMapLayersCommand
      {
         get
         {
            if (_addSelectedMapLayersCommand == null)
            {
               Action<object> action = new Action<object>(AddSelectedMapLayersCommandClick);
               _addSelectedMapLayersCommand = new RelayCommand(action, param => this.CanAddSelectedMapLayers);
            }

            return _addSelectedMapLayersCommand;
         }
      }

      /// <summary>
      /// The selection in the table of contents can be a single feature layer, a group layer, or a
      /// set of items. The command is enabled when any of these yields at least one feature layer.
      /// </summary>
      private bool CanAddSelectedMapLayers
      {
         get
         {
            // Simple case: selection is a well-defined feature layer:
            if (_contentsView.SelectedItem is IGeoFeatureLayer)
               return true;

            // Check if item is a group layer with at least one associated feature layer:
            IGroupLayer layerGroup = _contentsView.SelectedItem as IGroupLayer;
            if (layerGroup != null)
            {
               List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
               layerGroup.GetChildLayers(ref layers);

               if (layers.Any())
                  return true;
            }
            else
            {
               ISet selSet = _contentsView.SelectedItem as ISet;
               if (selSet != null)
               {
                  object o;

                  selSet.Reset();
                  while ((o = selSet.Next()) != null)
                  {
                     // In a multiple selection, one direct feature layer or one group with feature
                     // layers is enough, so the loop stops at the first one found.
                     if (o as IGeoFeatureLayer != null)
                        return true;

                     layerGroup = o as IGroupLayer;
                     if (layerGroup != null)
                     {
                        List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
                        layerGroup.GetChildLayers(ref layers);

                        if (layers.Any())
                           return true;
                     }
                  }
               }
            }

            return false;
         }
      }

      /// <summary>
      /// Handles the same three selection shapes as CanAddSelectedMapLayers. Every layer found is
      /// validated, valid rows go in before the placeholder, and rejected ones are reported
      /// together at the end.
      /// </summary>
      private void AddSelectedMapLayersCommandClick(object param)
      {
         var errorList = new List<KeyValuePair<string, string>>();
         ImportDataset ids;

         // Simple case: selection is a well-defined feature layer:
         if (_contentsView.SelectedItem is IGeoFeatureLayer)
         {
            ids = new ImportDataset((IGeoFeatureLayer)_contentsView.SelectedItem);

            if (string.IsNullOrEmpty(ids.Error))
            {
               // Keeps the placeholder last when it exists. If the last row already has a layer,
               // the new row is appended.
               if (_importDatasets.Any() && _importDatasets.Last().Layer == null)
                  _importDatasets.Insert(_importDatasets.Count() - 1, ids);
               else
                  _importDatasets.Add(ids);
            }
            else
            {
               errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
            }
         }
         else
         {
            // Or selection may not be a feature layer
            // Check if it is a group layer with at least one feature layer:
            IGroupLayer layerGroup = _contentsView.SelectedItem as IGroupLayer;
            if (layerGroup != null)
            {
               List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
               // GetChildLayers fills the list with the group's feature layers, and each one is
               // handled like a single selected layer.
               layerGroup.GetChildLayers(ref layers);

               layers.ForEach(gfl =>
               {
                  ids = new ImportDataset(gfl);

                  if (string.IsNullOrEmpty(ids.Error))
                  {
                     if (_importDatasets.Any() && _importDatasets.Last().Layer == null)
                        _importDatasets.Insert(_importDatasets.Count() - 1, ids);
                     else
                        _importDatasets.Add(ids);
                  }
                  else
                  {
                     errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
                  }
               });
            }
            else
            {
               ISet selSet = _contentsView.SelectedItem as ISet;
               if (selSet != null)
               {
                  object o;

                  // The set must be reset before Next is called, so that enumeration starts at the
                  // first selected item.
                  selSet.Reset();
                  while ((o = selSet.Next()) != null)
                  {
                     IGeoFeatureLayer il = o as IGeoFeatureLayer;
                     if (il != null)
                     {
                        ids = new ImportDataset(il);

                        if (string.IsNullOrEmpty(ids.Error))
                        {
                           if (_importDatasets.Any() && _importDatasets.Last().Layer == null)
                              _importDatasets.Insert(_importDatasets.Count() - 1, ids);
                           else
                              _importDatasets.Add(ids);
                        }
                        else
                        {
                           errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
                        }
                     }
                     else
                     {
                        layerGroup = o as IGroupLayer;
                        if (layerGroup != null)
                        {
                           List<IGeoFeatureLayer> layers = new List<IGeoFeatureLayer>();
                           layerGroup.GetChildLayers(ref layers);

                           layers.ForEach(gfl =>
                           {
                              ids = new ImportDataset(gfl);

                              if (string.IsNullOrEmpty(ids.Error))
                              {
                                 if (_importDatasets.Any() && _importDatasets.Last().Layer == null)
                                    _importDatasets.Insert(_importDatasets.Count() - 1, ids);
                                 else
                                    _importDatasets.Add(ids);
                              }
                              else
                              {
                                 errorList.Add(new KeyValuePair<string, string>(ids.Layer.Name, ids.Error));
                              }
                           });
                        }
                     }
                  }
               }
            }
         }

         if (errorList.Count > 0)
         {
            MessageBox.Show(errorList.Aggregate(
                                 new StringBuilder(string.Format("Could not add {0} layers because of errors; please add them one by one and correct the errors:", 
                                                                 errorList.Count)),
                                 (sb, e) => sb.Append(string.Format("\n'{0}': {1}", e.Key, e.Value)))
                                 .ToString(),
                            Resources.ApplicationName,
                            MessageBoxButton.OK, MessageBoxImage.Information);
         }
      }

      // Toggle add-to-map-switches command

      private ICommand _toggleAddToMapSwitchesCommand;
      public ICommand ToggleAddToMapSwitchesCommand
      {
         get
         {
            if (_toggleAddToMapSwitchesCommand == null)
            {
               Action<object> action = new Action<object>(ToggleAddToMapSwitchesCommandClick);
               _toggleAddToMapSwitchesCommand = new RelayCommand(action, param => this.CanToggleAddToMapSwitches);
            }

            return _toggleAddToMapSwitchesCommand;
         }
      }

      /// <summary>
      /// Enabled only when at least one row has a layer; the placeholder row is never toggled.
      /// </summary>
      private bool CanToggleAddToMapSwitches
      {
         get
         {
            return ImportDatasets.Any(ids => ids.Layer != null);
         }
      }

      private void ToggleAddToMapSwitchesCommandClick(object param)
      {
         foreach (ImportDataset ids in ImportDatasets.Where(ids => ids.Layer != null))
         {
            // AddToMap does not notify when set, so the checkbox is refreshed explicitly.
            ids.AddToMap = !ids.AddToMap;
            ids.OnPropertyChanged("AddToMap");
         }
      }

      // Browse dataset command

      private ICommand _browseDatasetCommand;
      public ICommand BrowseDatasetCommand
      {
         get
         {
            if (_browseDatasetCommand == null)
            {
               Action<object> action = new Action<object>(BrowseDatasetCommandClick);
               _browseDatasetCommand = new RelayCommand(action);
            }

            return _browseDatasetCommand;
         }
      }

      /// <summary>
      /// The row to replace arrives as the command parameter. Any error while browsing or opening
      /// the data is shown as a message and leaves the list unchanged.
      /// </summary>
      private void BrowseDatasetCommandClick(object param)
      {
         ImportDataset ids = param as ImportDataset;

         if (ids != null)
         {
            try
            {
               // Opens a catalog dialog for one feature class or one layer file. Feature classes
               // are the default filter.
               IGxDialog dlg = new GxDialogClass();
               IGxObjectFilterCollection filterCol = dlg as IGxObjectFilterCollection;
               filterCol.AddFilter(new GxFilterFeatureClassesClass(), true);
               filterCol.AddFilter(new ESRI.ArcGIS.Catalog.GxFilterLayersClass(), false);

               dlg.Title = Resources.ApplicationName + " import feature class";
               dlg.AllowMultiSelect = false;
               dlg.RememberLocation = true;

               IEnumGxObject gxObjects;
               if (dlg.DoModalOpen(_app.hWnd, out gxObjects))
               {
                  IGxObject obj = gxObjects.Next();

                  if (obj == null || !obj.IsValid)
                     throw new Exception("Invalid object.");

                  // A layer file is opened only long enough to take its feature layer. If the file
                  // does not hold a feature layer, nothing happens.
                  if (obj.Category == "Layer")
                  {
                     ILayerFile layerFile = new LayerFileClass();
                     layerFile.Open(obj.FullName);

                     IGeoFeatureLayer fLayer = layerFile.Layer as IGeoFeatureLayer;
                     layerFile.Close();

                     if (fLayer != null)
                     {
                        // When a known layer already uses the same feature class, that layer is
                        // reused so the row's combo box shows it and no duplicate entry is
                        // created.
                        IGeoFeatureLayer layer = Layers.FirstOrDefault(fl => fl.FeatureClass.Equals(fLayer.FeatureClass));

                        if (layer != null)
                        {
                           ReplaceDataset(ids, layer);
                        }
                        else
                        {
                           // An unknown layer is added to the browse list, and Layers is
                           // re-announced so every row's combo box can offer it.
                           _layerListBrowse.Add(fLayer);

                           OnPropertyChanged("Layers");

                           ReplaceDataset(ids, fLayer);
                        }
                     }
                  }
                  else
                  {
                     // Any other catalog item is opened through its name object. Only a feature
                     // class is used, wrapped in a new feature layer named after its alias; other
                     // objects are ignored.
                     object o = obj.InternalObjectName.Open();

                     if (o is IFeatureClass)
                     {
                        IFeatureClass fClass = (IFeatureClass)o;
                        IGeoFeatureLayer layer = Layers.FirstOrDefault(fl => fl.FeatureClass.Equals(fClass));

                        if (layer != null)
                        {
                           ReplaceDataset(ids, layer);
                        }
                        else
                        {
                           IGeoFeatureLayer l = new FeatureLayerClass();
                           l.FeatureClass = fClass;
                           l.Name = fClass.AliasName;

                           _layerListBrowse.Add(l);

                           OnPropertyChanged("Layers");

                           ReplaceDataset(ids, l);
                        }
                     }
                  }
               }
            }
            catch (Exception ex)
            {
               MessageBox.Show(ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
            }
         }
      }

      /// <summary>
      /// The row's layer is not changed in place. A new row is built from the layer so all derived
      /// values start fresh, then the old row's name, group and add-to-map flag are carried over.
      /// </summary>
      private void ReplaceDataset(ImportDataset oldDataset, IGeoFeatureLayer fLayer)
      {
         int idx = _importDatasets.IndexOf(oldDataset);
         ImportDataset ids = new ImportDataset(fLayer);

         if (!string.IsNullOrEmpty(oldDataset.FeatureClassName))
            ids.FeatureClassName = oldDataset.FeatureClassName;

         if (!string.IsNullOrEmpty(oldDataset.EditingGroup))
            ids.EditingGroup = oldDataset.EditingGroup;

         ids.AddToMap = oldDataset.AddToMap;

         // A row that had a layer is replaced at its index. The placeholder is kept instead, with
         // the new row inserted before it. Example: placeholder at index 2 puts the new row at 2
         // and the placeholder at 3.
         if (oldDataset != null && oldDataset.Layer != null)
            _importDatasets[idx] = ids;
         else
            _importDatasets.Insert(idx, ids);
      }

      // Spatial references

      private List<ISpatialReference> _spatialReferences;

      /// <summary>
      /// Loaded once from ASSpatialReferences on first access and cached.
      /// </summary>
      public List<ISpatialReference> SpatialReferences
      {
         get
         {
            if (_spatialReferences == null)
               _spatialReferences = ASSpatialReferences.SpatialReferences;

            return _spatialReferences;
         }
      }

      // Browse spatial reference command

      private ICommand _browseSpatialReference;
      public ICommand BrowseSpatialReferenceCommand
      {
         get
         {
            if (_browseSpatialReference == null)
            {
               Action<object> action = new Action<object>(BrowseSpatialReferenceCommandClick);
               _browseSpatialReference = new RelayCommand(action);
            }

            return _browseSpatialReference;
         }
      }

      /// <summary>
      /// Shows the coordinate system picker for the row passed as parameter. A cancelled dialog
      /// returns null and changes nothing.
      /// </summary>
      private void BrowseSpatialReferenceCommandClick(object param)
      {
         ImportDataset ids = param as ImportDataset;

         if (ids != null)
         {
            try
            {
               SpatialReferenceDialog dlg = new SpatialReferenceDialogClass();
               ISpatialReference3 pSpatialReference = dlg.DoModalCreate(true, false, false, _app.hWnd) as ISpatialReference3;

               if (pSpatialReference != null)
               {
                  // A factory code of 0 means the system has no built-in ArcGIS code. The user is
                  // warned and the row is reset to the unknown coordinate system, which keeps it
                  // browsable.
                  if (pSpatialReference.FactoryCode == 0)
                  {
                     MessageBox.Show(string.Format("'{0}' is not a built-in ArcGIS coordinate system.", pSpatialReference.Name), Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);

                     ids.SpatialReference = new UnknownCoordinateSystemClass();
                  }
                  else
                  {
                     ids.SpatialReference = pSpatialReference;
                  }

                  // SpatialReference does not notify when set, so its binding is refreshed here.
                  ids.OnPropertyChanged("SpatialReference");
               }
            }
            catch
            {
            }
         }
      }

      // Database handling

      public string Database
      {
         // Returns the connection file path, or an empty string while no database is open; the
         // outer validation checks this first.
         get
         {
            if (_connectionFile == null)
               return string.Empty;

            return _connectionFile.File;
         }
      }

      private ICommand _openDatabaseCommand;
      public ICommand OpenDatabaseCommand
      {
         get
         {
            if (_openDatabaseCommand == null)
            {
               Action<object> action = new Action<object>(OpenDatabaseCommandClick);
               _openDatabaseCommand = new RelayCommand(action);
            }

            return _openDatabaseCommand;
         }
      }

      /// <summary>
      /// Starts in the folder of the last used connection file when one is remembered, and lists
      /// only files with the add-in's extension. A chosen file goes through SwitchDatabase, which
      /// rejects an unusable one.
      /// </summary>
      private void OpenDatabaseCommandClick(object param)
      {
         Microsoft.Win32.OpenFileDialog openFileDialog1 = new Microsoft.Win32.OpenFileDialog();

         openFileDialog1.FileName = "Document"; // Default file name
         openFileDialog1.DefaultExt = "." + Resources.FileExtension; // Default file extension
         openFileDialog1.Filter = "Connection files (." + Resources.FileExtension + ")|*." + Resources.FileExtension; // Filter files by extension

         if (!string.IsNullOrEmpty(Settings.Default.LastUsedConnectionFile))
            openFileDialog1.InitialDirectory = System.IO.Path.GetDirectoryName(Settings.Default.LastUsedConnectionFile);

         bool result = (bool)openFileDialog1.ShowDialog();
         if (result)
         {
            ConnectionFile connFile = new ConnectionFile(openFileDialog1.FileName);

            SwitchDatabase(connFile);
         }
      }

      private ICommand _newDatabaseCommand;
      public ICommand NewDatabaseCommand
      {
         get
         {
            if (_newDatabaseCommand == null)
            {
               Action<object> action = new Action<object>(NewDatabaseCommandClick);
               _newDatabaseCommand = new RelayCommand(action);
            }

            return _newDatabaseCommand;
         }
      }

      private void NewDatabaseCommandClick(object param)
      {
         NewDatabase();
      }

      /// <summary>
      /// Asks for a database type first and stops if Unknown comes back; otherwise it asks for a
      /// connection, and SwitchDatabase ignores a null result.
      /// </summary>
      private void NewDatabase()
      {
         DatabaseType dbt = SelectDatabase.GetDatabaseType(_app, _window, _hWnd);

         if (dbt != DatabaseType.Unknown)
         {
            ConnectionFile connFile = SelectDatabase.GetDatabaseConnection(_app, dbt, _window, _hWnd);

            SwitchDatabase(connFile);
         }
      }

      /// <summary>
      /// A null connection or the current one does nothing. The dialog switches to the new
      /// connection, and remembers it in the settings, only when its metadata check passes; a
      /// failed check leaves the dialog on its database, and an error it throws is shown.
      /// </summary>
      private void SwitchDatabase(ConnectionFile connFile)
      {
         if (connFile != null && !connFile.Equals(_connectionFile))
         {
            ArcObjectsUtilitiesClass.ShowWaitCursor();

            try
            {
               DbBaseClass db = DbFactory.CreateDb(connFile);

               if (GISquirrelUtilities.CheckMetadataTable(db, true))
               {
                  // Connection and database object are assigned together, which
                  // RefreshTableColumns and CanSelectLayers rely on. The choice is persisted so
                  // the next dialog reopens it.
                  _connectionFile = connFile;
                  _db = db;
                  Settings.Default.LastUsedConnectionFile = _connectionFile.File;
                  Settings.Default.LastUsedDatabaseType = Enum.GetName(typeof(DatabaseType), _connectionFile.DatabaseType);
                  Settings.Default.Save();

                  // Clearing the cache makes the next name check reload dataset names from the new
                  // database. The defaults are read from the new database so rows created later
                  // use them.
                  _existingFeatureClassNames = null;
                  _defaultDataSourceSchema = _db.UserDefaultSchema;
                  _defaultIdColumnName = _db.IdColumnName;
                  _defaultGeometryColumnName = _db.GeometryColumnName;

                  OnPropertyChanged("Database");
                  OnPropertyChanged("CanSelectLayers");

                  // The schema list must be reloaded before the rows are rebound, because each
                  // row's DataSourceSchema setter accepts only schemas in that list.
                  RefreshSchemas();

                  if (_importDatasets.Any())
                  {
                     // Each row is moved to the new connection, its table and column lists
                     // reloaded, its schema set to the user's default when that schema exists, and
                     // its table name reformatted for the new database.
                     foreach (ImportDataset ids in _importDatasets)
                     {
                        ids.Database = _connectionFile;
                        ids.RefreshTables();
                        ids.DataSourceSchema = _db.UserDefaultSchema;

                        if (!string.IsNullOrEmpty(ids.DataSource))
                           ids.DataSource = _db.FormatTableName(ids.DataSource, true);
                     }
                  }
                  else
                  {
                     // With no rows yet, for example when the dialog opened without a database,
                     // the placeholder row is created now.
                     InitializeImportDatasets();
                  }
               }
            }
            catch (Exception ex)
            {
               MessageBox.Show(string.Format("Failed to connect to database ({0} on server {1}):\n\n{2}",
                                             connFile.Database, connFile.Server, ex.Message),
                               Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
               ArcObjectsUtilitiesClass.ShowDefaultCursor();
            }
         }
      }

      /// <summary>
      /// The database the rows target. _db is the open database object for _connectionFile, and the
      /// two change only together.
      /// </summary>
      private ConnectionFile _connectionFile;
      private DbBaseClass _db;
      /// <summary>
      /// Dataset names in the target database, loaded on the first name check and cleared when the
      /// database changes.
      /// </summary>
      private List<string> _existingFeatureClassNames;
      private string _defaultDataSourceSchema;
      private string _defaultIdColumnName;
      private string _defaultGeometryColumnName;

      // Database schemas

      private IEnumerable<string> _dbSchemas;
      internal IEnumerable<string> DbSchemas
      {
         get
         {
            if (_dbSchemas == null)
               RefreshSchemas();

            return _dbSchemas;
         }
      }

      /// <summary>
      /// Returns true when a schema list was built. Without a connection file the list is cleared
      /// and false is returned. Schema rows with an empty name are left out.
      /// </summary>
      private bool RefreshSchemas()
      {
         if (_connectionFile != null)
         {
            _db.OpenConnection();

            _dbSchemas = from r in _db.GetSchemas().AsEnumerable()
                         select new { r, SCHEMA_NAME = r.Field<string>("SCHEMA_NAME") } into a
                         where !string.IsNullOrEmpty(a.SCHEMA_NAME)
                         select a.SCHEMA_NAME;

            _db.CloseConnection();
         }
         else
         {
            _dbSchemas = null;
         }

         return _dbSchemas != null;
      }

      // Ok command

      private ICommand _okCommand;
      public ICommand OkCommand
      {
         get
         {
            if (_okCommand == null)
            {
               Action<object> action = new Action<object>(OkCommandClick);
               _okCommand = new RelayCommand(action, param => this.CanOk);
            }

            return _okCommand;
         }
      }

      /// <summary>
      /// Makes a test connection and saves the settings; when that fails, the error is shown and the
      /// dialog stays open. Only rows with a layer are handed over, so the placeholder row is never
      /// passed on.
      /// </summary>
      private void OkCommandClick(object param)
      {
         try
         {
            DbBaseClass db = DbFactory.CreateDb(_connectionFile);

            db.OpenConnection();
            db.CloseConnection();

            Settings.Default.Save();
         }
         catch (Exception ex)
         {
            MessageBox.Show("Server responded with an error: " + ex.Message, Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Stop);
            return;
         }

         if (CloseBulkImportWindowEvent != null)
            CloseBulkImportWindowEvent(ImportDatasets.Where(ids => ids.Layer != null).ToList());
      }

      private bool CanOk
      {
         get
         {
            // OK is enabled only while the combined validation text is empty.
            return string.IsNullOrEmpty(Error);
         }
      }

      // Cancel command

      private ICommand _cancelCommand;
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

      private void CancelCommandClick(object param)
      {
         // Passes null so the owner knows the dialog was cancelled and nothing should be imported.
         if (CloseBulkImportWindowEvent != null)
            CloseBulkImportWindowEvent(null);
      }

      // Validation

      public string Error
      {
         // A missing database is reported before any row is checked, so rows are never validated
         // against a missing connection.
         get
         {
            if (string.IsNullOrEmpty(Database))
               return "No target database selected";

            return ValidateImportFeatureClasses();
         }
      }

      public string this[string columnName]
      {
         get
         {
            // Only the "Database" column has a per-column message; every other column name returns
            // an empty string.
            switch (columnName)
            {
               case "Database":
                  if (string.IsNullOrEmpty(Database))
                     return "No target database selected";
                  break;

               case "ImportFeatureClasses":
                  return string.Empty;

               default:
                  break;
            }

            return string.Empty;
         }
      }

      /// <summary>
      /// Builds the combined error text of all rows, one line per row, with trailing line breaks
      /// removed. An empty result enables OK. While the placeholder row may exist, the last row is
      /// left out when it has no layer, and at least one row must have a layer.
      /// </summary>
      private string ValidateImportFeatureClasses()
      {
         if (_importDatasets == null || _importDatasets.Count == 0)
            return "No datasets selected";

         if (_lastRowMayBeEmpty)
         {
            if (!_importDatasets.Any(ids => ids.Layer != null))
               return "No datasets selected";

            // The last row is left out only when it has no layer. Example: 3 rows with the third
            // empty take the first 2. Errors are joined with line breaks and only trailing breaks
            // are trimmed, so row errors "", "X", "" give a non-empty text starting with a line
            // break, which still blocks OK.
            return _importDatasets.Take(_importDatasets.Count() - (_importDatasets.Last().Layer == null ? 1 : 0)).Aggregate(new StringBuilder(), (sb, il) => sb.AppendLine(il.Error)).ToString().TrimEnd('\r', '\n');
         }

         return _importDatasets.Aggregate(new StringBuilder(), (sb, il) => sb.AppendLine(il.Error)).ToString().TrimEnd('\r', '\n');
      }
   }
}
