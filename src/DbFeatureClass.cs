/*
 * Describes one spatial dataset held in a database reached through a connection file: its catalog,
 * name, schema, source table, id and geometry columns, geometry type and spatial reference. The
 * details can come from the database by dataset name, or from an ArcGIS feature layer whose
 * workspace path yields the connection file. Database queries go through a lazily created helper
 * that is opened and closed around each call. The property setters keep a naming rule: Name
 * carries the catalog prefix, DataSource has its catalog and schema prefixes stripped, and
 * replacing the connection re-prefixes the name. Validation for WPF views comes through
 * IDataErrorInfo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class DbFeatureClass : IDataErrorInfo
    {
        /// <summary>
        /// Kind of object the dataset reads from; a new instance starts at Unknown, the enum's
        /// first value.
        /// </summary>
        public enum DataSourceTypeEnum
        {
            Unknown,
            Table,
            View,
            Script
        }

        private ConnectionFile _connectionFile = null;
        /// <summary>
        /// Database helper created on first need from _connectionFile and reused; it is cleared
        /// whenever the connection changes.
        /// </summary>
        private DbBaseClass _db = null;
        /// <summary>
        /// A null value means not yet fetched; the UserDefaultSchema and GlobalDefaultSchema
        /// getters fill both fields in one connection.
        /// </summary>
        private string _userDefaultSchema;
        private string _globalDefaultSchema;

        private string _catalog = string.Empty;
        private string _name = string.Empty;
        private string _editingGroup = string.Empty;
        private string _dataSourceSchema = string.Empty;
        private string _dataSource = string.Empty;
        private string _dataSourceSql;
        private DataSourceTypeEnum _dataSourceType;
        private string _idColumn = string.Empty;
        private string _geometryColumn = string.Empty;
        private esriGeometryType _geometryType;
        private string _spatialIndexName;
        private ISpatialReference _spatialReference;

        public DbFeatureClass() { }

        /// <summary>
        /// Takes the catalog from the connection's database, so later Name assignments get that
        /// catalog as their prefix.
        /// </summary>
        public DbFeatureClass(ConnectionFile connectionFile)
        {
            _connectionFile = connectionFile;
            _catalog = connectionFile.Database;
        }

        /// <summary>
        /// _name is first stored as given; ReadDatasetDetails replaces it with the database's name
        /// (catalog-prefixed), but leaves it unchanged if the database returns no details.
        /// </summary>
        public DbFeatureClass(ConnectionFile connectionFile, string datasetName)
        {
            _connectionFile = connectionFile;
            _catalog = connectionFile.Database;
            _name = datasetName;
            ReadDatasetDetails(connectionFile, datasetName);
        }

        public DbFeatureClass(IGeoFeatureLayer geoFeatureLayer)
        {
            try
            {
                var fc = (IDataset)geoFeatureLayer.FeatureClass;
                // Builds the connection from the feature class's workspace path, then reads the
                // catalog back through the property that now returns it.
                _connectionFile = new ConnectionFile(fc.Workspace.PathName);
                _catalog = ConnectionFile.Database;
                ReadDatasetDetails(_connectionFile, fc.Name);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Read dataset details
        /// </summary>
        /// <param name="connectionFile"></param>
        /// <param name="datasetName"></param>
        private void ReadDatasetDetails(ConnectionFile connectionFile, string datasetName)
        {
            try
            {
                var dbFClass = new DbFeatureClass(connectionFile);

                if (_db == null)
                    _db = DbFactory.CreateDb(_connectionFile);

                _db.OpenConnection();
                try
                {
                    dbFClass = _db.DatasetDetails(datasetName);
                }
                finally
                {
                    _db.CloseConnection();
                }

                // No details found: every field keeps its current value.
                if (dbFClass == null)
                    return;

                DataSourceSchema = dbFClass.DataSourceSchema;
                Name = dbFClass.Name;
                EditingGroup = dbFClass.EditingGroup;
                DataSource = dbFClass.DataSource;
                DataSourceType = dbFClass.DataSourceType;
                IdColumn = dbFClass.IdColumn;
                GeometryColumn = dbFClass.GeometryColumn;
                SpatialReference = dbFClass.SpatialReference;
                GeometryType = dbFClass.GeometryType;
                SpatialIndexName = dbFClass.SpatialIndexName;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Check if feature class exists (+ prompt to delete)
        /// </summary>
        /// <returns>Result</returns>
        internal bool CheckFeatureClass(bool showMsg = true)
        {
            bool proceed = false;
            bool success = false;

            DbBaseClass dbb = DbFactory.CreateDb(_connectionFile);
            try
            {
                dbb.OpenConnection();

                // The check and the delete take unquoted schema and table names, while the prompt
                // shows the table quoted.
                proceed = dbb.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Table,
                    dbb.UnquoteIdentifier(_dataSourceSchema),
                    dbb.UnquoteIdentifier(_dataSource));

                if (proceed)
                {
                    if (!showMsg || 
                        System.Windows.MessageBox.Show(string.Format("Table {0} already exists. If you import to this" +
                                                                     " table the original version will be deleted.\n\nDo you wish to continue?",
                            dbb.QuoteIdentifier(_dataSource)),
                            Properties.Resources.ApplicationName,
                            System.Windows.MessageBoxButton.YesNo, 
                            System.Windows.MessageBoxImage.Question) == 
                        System.Windows.MessageBoxResult.Yes)
                    {
                        dbb.DeleteTable(
                            dbb.UnquoteIdentifier(_dataSourceSchema), 
                            dbb.UnquoteIdentifier(_dataSource), true);
                        success = true;
                    }
                    else
                    {
                        success = false;
                    }
                }
                else
                {
                    success = true;
                }
                return success;
            }
            catch
            {
                throw;
            }
            finally
            {
                dbb.CloseConnection();
            }
        }

        /// <summary>
        /// Prefixes the unqualified name with the catalog and, if asked, the schema, each followed
        /// by ".". For example, with catalog "gis" and name "roads" it returns "gis.roads"; with
        /// addSchema and schema "dbo" it returns "gis.dbo.roads". A null or empty name is returned
        /// unchanged.
        /// </summary>
        private string QualifyName(string dbFeatureClassName, bool addSchema)
        {
            if (!string.IsNullOrEmpty(dbFeatureClassName))
            {
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrEmpty(_catalog))
                {
                    sb.Append(_catalog).Append(".");
                }
                if (addSchema && !string.IsNullOrEmpty(_dataSourceSchema))
                {
                    sb.Append(_dataSourceSchema).Append(".");
                }
                // Stripping first keeps an already prefixed name from getting the catalog twice.
                sb.Append(UnqualifyName(dbFeatureClassName));
                return sb.ToString();
            }
            return dbFeatureClassName;
        }

        /// <summary>
        /// Removes at most one leading catalog prefix and then at most one leading schema prefix.
        /// For each, the quoted form is tried first and the unquoted form second, each followed by
        /// the database's separator. Without a connection file, the name is returned unchanged.
        /// </summary>
        private string UnqualifyName(string dbFClassName)
        {
            if (!string.IsNullOrEmpty(dbFClassName) && _connectionFile != null)
            {
                if (_db == null)
                    _db = DbFactory.CreateDb(_connectionFile);

                if (!string.IsNullOrEmpty(_catalog))
                {
                    string quotedCatalog = _db.QuoteIdentifier(_catalog);
                    if (dbFClassName.StartsWith(quotedCatalog + _db.SchemaSeparator))
                    {
                        // The quoted name already holds its quotes, so a quoted catalog of 5
                        // characters and a separator of 1 character remove 6 characters.
                        dbFClassName = dbFClassName.
                            Remove(0, quotedCatalog.Length + _db.SchemaSeparator.Length);
                    }
                    else
                    {
                        // The unquoted form covers names that were prefixed by QualifyName, which
                        // appends the raw catalog.
                        string unquotedCatalog = _db.UnquoteIdentifier(_catalog);
                        if (dbFClassName.StartsWith(unquotedCatalog + _db.SchemaSeparator))
                        {
                            dbFClassName = dbFClassName.
                                Remove(0, unquotedCatalog.Length + _db.SchemaSeparator.Length);
                        }
                    }
                }

                // The schema is checked after the catalog, so "gis.dbo.roads" loses both prefixes,
                // while "dbo.gis.roads" loses only "dbo.".
                if (!string.IsNullOrEmpty(_dataSourceSchema))
                {
                    string quotedSchema = _db.QuoteIdentifier(_dataSourceSchema);
                    if (dbFClassName.StartsWith(quotedSchema + _db.SchemaSeparator))
                    {
                        dbFClassName = dbFClassName.
                            Remove(0, quotedSchema.Length + _db.SchemaSeparator.Length);
                    }
                    else
                    {
                        string unquotedSchema = _db.UnquoteIdentifier(_dataSourceSchema);
                        if (dbFClassName.StartsWith(unquotedSchema + _db.SchemaSeparator))
                        {
                            dbFClassName = dbFClassName.
                                Remove(0, unquotedSchema.Length + _db.SchemaSeparator.Length);
                        }
                    }
                }
            }
            return dbFClassName;
        }

        internal ConnectionFile ConnectionFile
        {
            get { return _connectionFile; }
            // The value must not be null, because its Database is read below. The order matters:
            // the old prefix is stripped using the old catalog and the old helper before they are
            // replaced; otherwise the name would keep the old catalog and gain the new one in
            // front of it.
            set
            {
                // if feature class has been named before connection is modified, remove schema..
                if (!string.IsNullOrEmpty(_catalog) && !string.IsNullOrEmpty(_name))
                {
                    _name = UnqualifyName(_name);
                }

                _connectionFile = value;
                // The database helper and the default schemas belong to the earlier connection.
                _db = null;
                _userDefaultSchema = null;
                _globalDefaultSchema = null;
                _catalog = _connectionFile.Database;
                // Re-prefixes the name with the new catalog; an empty name stays empty.
                _name = QualifyName(_name, false);
            }
        }

        internal DbBaseClass Db
        {
            get { return _db; }
        }

        internal string Name
        {
            get { return _name; }
            // Always stored with the catalog prefix, so "roads" becomes "gis.roads" when the
            // catalog is "gis".
            set { _name = QualifyName(value, false); }
        }

        internal string UnqualifiedName
        {
            get { return UnqualifyName(_name); }
        }

        internal string Catalog
        {
            get { return _catalog; }
        }

        /// <summary>
        /// Fetched on first read and then cached. The global default is fetched in the same
        /// connection if it is still missing. If the database returns null, the next read queries
        /// again.
        /// </summary>
        internal string UserDefaultSchema
        {
            get
            {
                if (_connectionFile != null && _userDefaultSchema == null)
                {
                    if (_db == null)
                        _db = DbFactory.CreateDb(_connectionFile);

                    _db.OpenConnection();
                    _userDefaultSchema = _db.UserDefaultSchema;
                    if (_globalDefaultSchema == null)
                    {
                        _globalDefaultSchema = _db.GlobalDefaultSchema;
                    }
                    _db.CloseConnection();
                }
                return _userDefaultSchema;
            }
        }

        /// <summary>
        /// Mirror of UserDefaultSchema: fills the global value and, if still missing, the user
        /// value in one opened connection.
        /// </summary>
        internal string GlobalDefaultSchema
        {
            get
            {
                if (_connectionFile != null && _globalDefaultSchema == null)
                {
                    if (_db == null)
                        _db = DbFactory.CreateDb(_connectionFile);

                    _db.OpenConnection();
                    _globalDefaultSchema = _db.GlobalDefaultSchema;
                    if (_userDefaultSchema == null)
                    {
                        _userDefaultSchema = _db.UserDefaultSchema;
                    }
                    _db.CloseConnection();
                }
                return _globalDefaultSchema;
            }
        }

        internal string EditingGroup
        {
            get { return _editingGroup; }
            set { _editingGroup = value; }
        }

        internal string DataSourceSchema
        {
            get { return _dataSourceSchema; }
            set { _dataSourceSchema = value; }
        }

        internal string DataSource
        {
            get { return _dataSource; }
            // Stored without catalog or schema prefixes, so a qualified table name assigned here
            // keeps only its last part.
            set { _dataSource = UnqualifyName(value); }
        }

        internal string DataSourceSql
        {
            get { return _dataSourceSql; }
            set { _dataSourceSql = value; }
        }

        internal DataSourceTypeEnum DataSourceType
        {
            get { return _dataSourceType; }
            set { _dataSourceType = value; }
        }

        internal string IdColumn
        {
            get { return _idColumn; }
            set { _idColumn = value; }
        }

        internal string GeometryColumn
        {
            get { return _geometryColumn; }
            set { _geometryColumn = value; }
        }

        internal esriGeometryType GeometryType
        {
            get { return _geometryType; }
            set { _geometryType = value; }
        }

        /// <summary>
        /// Always 2, whatever the geometry type.
        /// </summary>
        internal int CoordDimension
        {
            get { return 2; }
        }

        internal string GeometryTypeString
        {
            get
            {
                // Uses the converter's WPF-style Convert with no parameter and the invariant
                // culture, so the text does not depend on the user's locale.
                GeometryTypeConverter gtc = new GeometryTypeConverter();
                return gtc.Convert(_geometryType, typeof(string), null, CultureInfo.InvariantCulture).ToString();
            }
        }

        internal string GeometryTypeStringOgc
        {
            get { return GeometryTypeConverter.esriGeometryTypeToStringOgc(_geometryType); }
        }

        internal string SpatialIndexName
        {
            get { return _spatialIndexName; }
            set { _spatialIndexName = value; }
        }

        internal ISpatialReference SpatialReference
        {
            get { return _spatialReference; }
            set { _spatialReference = value; }
        }

        #region implements IDataErrorInfo members to simplify validation checks for WPF views

        /// <summary>
        /// Joins the message of every failing check, one per line, and returns an empty string when
        /// all pass. The editing-group length is checked only through the indexer, not here.
        /// </summary>
        public string Error
        {
            get
            {
                string err;
                StringBuilder sb = new StringBuilder();

                err = ValidateFeatureClassName();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateGeometryType();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateSpatialReference();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateDatabase();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateTableSchema();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateTableName();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateIdColumn();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                err = ValidateGeometryColumn();
                if (!string.IsNullOrEmpty(err))
                    sb.AppendLine(err);

                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps the property names used by WPF bindings to their checks.
        /// TableSchema/DataSourceSchema and TableName/DataSource share a check. Any other name
        /// returns null, which IDataErrorInfo treats as valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case "SpatialReference":
                        result = ValidateSpatialReference();
                        break;
                    case "FeatureClassName":
                        result = ValidateFeatureClassName();
                        break;
                    case "EditingGroup":
                        result = ValidateEditingGroup();
                        break;
                    case "Database":
                        result = ValidateDatabase();
                        break;
                    case "GeometryType":
                        result = ValidateGeometryType();
                        break;
                    case "TableSchema":
                    case "DataSourceSchema":
                        result = ValidateTableSchema();
                        break;
                    case "TableName":
                    case "DataSource":
                        result = ValidateTableName();
                        break;
                    case "IdColumn":
                        result = ValidateIdColumn();
                        break;
                    case "GeometryColumn":
                        result = ValidateGeometryColumn();
                        break;
                }
                return result;
            }
        }

        private string ValidateFeatureClassName()
        {
            if (string.IsNullOrEmpty(_name))
                return "Feature class name required";
            return null;
        }

        private string ValidateEditingGroup()
        {
            // A 50-character group passes; a 51-character group fails.
            if (_editingGroup.Length > 50)
                return "Editing group cannot be more than 50 characters in length";
            return null;
        }

        private string ValidateSpatialReference()
        {
            if (_spatialReference == null)
                return "Spatial reference required";
            return null;
        }

        private string ValidateGeometryType()
        {
            // esriGeometryNull stands for a geometry type that has not been chosen.
            if (_geometryType == ESRI.ArcGIS.Geometry.esriGeometryType.esriGeometryNull)
                return "Geometry type required";
            return null;
        }

        private string ValidateDatabase()
        {
            if (_connectionFile == null)
                return "Database connection required";
            return null;
        }

        private string ValidateTableSchema()
        {
            if (string.IsNullOrEmpty(_dataSourceSchema))
                return "Table schema required";
            return null;
        }

        private string ValidateTableName()
        {
            if (string.IsNullOrEmpty(_dataSource))
                return "Table name required";
            return null;
        }

        private string ValidateIdColumn()
        {
            if (string.IsNullOrEmpty(_idColumn))
                return "Id column required";
            return null;
        }

        private string ValidateGeometryColumn()
        {
            if (string.IsNullOrEmpty(_geometryColumn))
                return "Geometry column required";
            return null;
        }

        #endregion
    }
}
