/*
 * Exposes one database table, described by a DbFeatureClass, as an ArcGIS plug-in feature class.
 * The dataset reports a single class whose OID field is at index 0 and whose Shape field is at
 * index 1. get_Fields builds the field list from the required feature class fields plus one field
 * per database column. The fetch methods return a GISquirrelCursor built from those fields, and
 * extent and row count are read through a connection that is opened for the call and closed in
 * finally. EnumBSTR is a small forward-only string enumerator for ArcObjects calls that take
 * IEnumBSTR.
 */
namespace Seldanix.GISquirrel {
   
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Framework;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.DataSourcesGDB;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.Editor;
    using System.Text.RegularExpressions;

    class GISquirrelDataset : IPlugInDatasetHelper, IPlugInDatasetInfo, IPlugInFastRowCount {
        /// <summary>
        /// Holds the extent after its first successful read; callers only ever receive clones of
        /// it.
        /// </summary>
        private	IEnvelope				_bounds;
        private DbFeatureClass          _dbFeatureClass;
        /// <summary>
        /// Replaced on every get_Fields call; it holds the most recently built field list.
        /// </summary>
        private IFields           _fields;

        public GISquirrelDataset(ConnectionFile connectionFile, string dbFeatureClassName) {
            try {
                // Any failure while building the DbFeatureClass reaches the caller unchanged.
                _dbFeatureClass = new DbFeatureClass(connectionFile, dbFeatureClassName);
            }
            catch {
                throw;
            }
        }
        
        #region IPlugInDatasetHelper Members

        public string LocalDatasetName {
            get { return _dbFeatureClass.Name; }
        }

        public string ShapeFieldName {
            // This name must match the required geometry field that get_Fields looks up with
            // FindField("Shape").
            get { return "Shape"; }
        }

        public esriDatasetType DatasetType {
            get { return esriDatasetType.esriDTFeatureClass; }
        }

        public esriGeometryType GeometryType {
            get { return _dbFeatureClass.GeometryType; }
        }

        public int get_ClassIndex(string Name) {
            // Returns 0 for every name, in line with ClassCount being 1.
            return 0;
        }

        public string get_ClassName(int Index) {
            return _dbFeatureClass.Name;
        }

        public int get_OIDFieldIndex(int ClassIndex) {
            return 0;
        }

        public int get_ShapeFieldIndex(int ClassIndex) {
            // The OID and Shape indexes assume the two required fields come first, the same
            // assumption ValidateFields makes with its offset of 2.
            return 1;
        }

        public IEnvelope Bounds {
            get {
                DbBaseClass db = null;
                try {
                    if (_bounds == null) {
                        _bounds = new EnvelopeClass();
                        _bounds.SpatialReference = _dbFeatureClass.SpatialReference;
                        db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                        db.OpenConnection();
                        var env = db.Envelope(_dbFeatureClass);
                        _bounds.PutCoords(env.XMin, env.YMin, env.XMax, env.YMax);
                    }
                    // A clone is returned because FetchByEnvelope projects the envelope it gets;
                    // returning the cached object would let that projection change the cache.
                    return (IEnvelope)((IClone)_bounds).Clone();
                }
                catch {
                    // An extent that failed to read is not kept; the next access reads it again.
                    _bounds = null;
                    throw;
                }
                finally {
                    if (db != null)
                        db.CloseConnection();
                }
            }
        }

        public int ClassCount {
            get { return 1; }
        }

        public IPlugInCursorHelper FetchAll(int ClassIndex, string WhereClause, object FieldMap) {
            try {
                // Passes -1 as the ID and no envelope, together with the where clause. FetchByID
                // passes a real ID instead. Any error gives a null cursor.
                return new GISquirrelCursor(get_Fields(ClassIndex), -1, (Array)FieldMap, null, _dbFeatureClass, WhereClause);
            }
            catch (Exception) {
                return null;
            }
        }

        public IPlugInCursorHelper FetchByEnvelope(int ClassIndex, IEnvelope env, bool strictSearch, string WhereClause, object FieldMap) {
            try {
                var bounds = Bounds;
                // The cloned extent is projected into the query envelope's spatial reference. If
                // the projected extent is empty, no cursor is created and null is returned.
                bounds.Project(env.SpatialReference);
                if (bounds.IsEmpty) {
                    return null;
                }
                return new GISquirrelCursor(get_Fields(ClassIndex), -1, (Array)FieldMap, env, _dbFeatureClass, WhereClause);
            }
            catch (Exception) {
                return null;
            }
        }

        public IPlugInCursorHelper FetchByID(int ClassIndex, int ID, object FieldMap) {
            try {
                return new GISquirrelCursor(get_Fields(ClassIndex), ID, (Array)FieldMap, null, _dbFeatureClass, null);
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Starts from the required feature class fields and renames the OID field to the table's
        /// id column. It adds one field for each other database column and validates the result. It
        /// then sets up the Shape field's geometry type, M and Z flags and spatial reference. Any
        /// error returns null, and the connection opened here is closed in finally.
        /// </summary>
        public IFields get_Fields(int ClassIndex) {
            DbBaseClass db = null;
            try {
                IObjectClassDescription objectClassDescription = new FeatureClassDescriptionClass();
                _fields = objectClassDescription.RequiredFields;
                IFieldsEdit fieldsEdit = (IFieldsEdit)_fields;
                db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                db.OpenConnection();
                var columns = db.TableColumns(_dbFeatureClass);

                // задаём имя идентификационного поля
                for (int i = 0; i < fieldsEdit.FieldCount; i++) {
                    var field = (IFieldEdit2)fieldsEdit.get_Field(i);
                    if (field.Type == esriFieldType.esriFieldTypeOID) {
                        field.Name = _dbFeatureClass.IdColumn;     // присваивание имени идентификационному полю
                        break;
                    }
                }

                // создаём модель полей
                var columnNames = new List<string>();
                for (int i = 0; i < columns.Count; i++) {
                    var dataRow = columns[i].Row;
                    var columnName = dataRow.Field<string>("COLUMN_NAME");
                    // The id and geometry columns are already represented by the required OID and
                    // Shape fields, so adding them again would duplicate those fields.
                    if (columnName.Equals(_dbFeatureClass.IdColumn, StringComparison.CurrentCultureIgnoreCase) ||
                        columnName.Equals(_dbFeatureClass.GeometryColumn, StringComparison.CurrentCultureIgnoreCase))
                        continue;      // пропускаем повторный проход по запросу

                    var field = db.GetField(dataRow);   // сравнительно дорогая операция
                    // When the column name clashes with an existing field, the original name is
                    // kept as the alias and the field gets a suffixed unique name.
                    if (field != null && fieldsEdit.FindField(columnName) != -1) {   // если в fieldsEdit уже есть поле  
                        var field2 = (IFieldEdit2)field;
                        field2.AliasName = field2.Name;
                        field2.Name = GetUniqueFieldName(field2.Name, _fields);
                    }
                    if (field != null) {
                        fieldsEdit.AddField(field);
                        columnNames.Add(columnName);
                    }
                }
                _fields = ValidateFields(_fields, columnNames);

                // создаём геометрическое поле “Shape”
                if (DatasetType != esriDatasetType.esriDTTable) {
                    var field = _fields.get_Field(_fields.FindField("Shape"));
                    var fieldEdit = (IFieldEdit)field;

                    // геометрический тип данных  
                    var geometryDefEdit = (IGeometryDefEdit)field.GeometryDef;
                    geometryDefEdit.GeometryType = _dbFeatureClass.GeometryType;

                    // определяем m & z домены
                    var spatialRef = _dbFeatureClass.SpatialReference;
                    // M is enabled for ClassIndex 3 to 5 and for 9 or more, and Z for 6 or more.
                    // For example, index 0 gives neither, 4 gives M only, 7 gives Z only and 10
                    // gives both. Each enabled dimension sets a 0 to 1000 domain on the spatial
                    // reference.
                    if (ClassIndex >= 3 && ClassIndex <= 5 || ClassIndex >= 9) {
                        geometryDefEdit.HasM = true;
                        spatialRef.SetMDomain(0, 1000);
                    }
                    else {
                        geometryDefEdit.HasM = false;
                    }
                    if(ClassIndex >= 6) {
                        geometryDefEdit.HasZ = true;
                        spatialRef.SetZDomain(0, 1000);
                    }
                    else {
                        geometryDefEdit.HasZ = false;
                    }

                    // важно определить систему координат для геометрического типа данных!
                    geometryDefEdit.SpatialReference = spatialRef;  // системы координат должны совпасть!
                }
                return _fields;
            }
            catch (Exception) {
                return null;
            }
            finally {
                if (db != null)
                    db.CloseConnection();
            }
        }
        #endregion

        /// <summary>
        /// Validates only when the list holds exactly the two required fields plus one field per
        /// added column; for example, three columns must give five fields. Otherwise, or when
        /// validation throws, the input fields are returned unchanged. The checker runs against a
        /// throwaway in-memory workspace, and because it may rename fields, each field from index 2
        /// on gets its original column name back as its alias.
        /// </summary>
        private IFields ValidateFields(IFields fields, List<string> columnNames) {
            try {
                if (fields.FieldCount != columnNames.Count + 2) {
                    return fields;
                }
                FieldChecker fieldChecker = new FieldCheckerClass();
                InMemoryWorkspaceFactory wsFactory = new InMemoryWorkspaceFactoryClass();
                IWorkspaceName wsName = wsFactory.Create("", "FieldTestWS", null, 0);
                IName name = (IName)wsName;
                IWorkspace ws = (IWorkspace)name.Open();
                fieldChecker.ValidateWorkspace = ws;
                ESRI.ArcGIS.Geodatabase.IEnumFieldError fieldError = null;
                ESRI.ArcGIS.Geodatabase.IFields validatedFields = null;
                fieldChecker.Validate(fields, out fieldError, out validatedFields);
                for (int i = 2; i < validatedFields.FieldCount; i++) {
                    var field = (ESRI.ArcGIS.Geodatabase.IFieldEdit)validatedFields.get_Field(i);
                    field.AliasName = columnNames[i - 2];
                }
                return validatedFields;
            }
            catch {
                return fields;
            }
        }

        /// <summary>
        /// Strips any trailing underscore-and-digits suffix and appends _1, _2 and so on until the
        /// name is free. For example, NAME becomes NAME_1, or NAME_2 if NAME_1 is taken, and AREA_5
        /// becomes AREA_1 because its own suffix is removed first.
        /// </summary>
        private string GetUniqueFieldName(string fieldName, IFields fields) {
            int i = 1;
            Regex reDuplicateIndex = new Regex(@"_[0-9]+\z");
            while (true) {
                if (fields.FindField(fieldName) == -1) {
                    break;
                }
                fieldName = reDuplicateIndex.Replace(fieldName, "") + "_" + i;
                i++;
            }
            return fieldName;
        }

        #region IPlugInFastRowCount Members

        /// <summary>
        /// Opens a fresh connection for each read and returns -1 when the count cannot be obtained.
        /// </summary>
        public int RowCount {
            get {
                DbBaseClass db = null;
                try {
                    db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                    db.OpenConnection();
                    return db.FeatureCount(_dbFeatureClass);
                }
                catch (Exception) {
                    return -1;
                }
                finally {
                    if (db != null)
                        db.CloseConnection();
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Copies the strings into an array when constructed, so later changes to the source sequence
    /// are not seen. A null source throws ArgumentException.
    /// </summary>
    public class EnumBSTR : ESRI.ArcGIS.esriSystem.IEnumBSTR {
        private string[] _stringList;
        private int _ix = 0;

        public EnumBSTR(IEnumerable<string> stringList) {
            if (stringList == null)
                throw (new System.ArgumentException("stringList is null", "stringList"));
            _stringList = stringList.ToArray<string>();
        }

        public string Next() {
            // Past the last string, Next keeps returning null until Reset moves the position back
            // to the start.
            if (_ix > -1 && _ix < _stringList.Length) {
                return _stringList[_ix++];
            }
            return null;
        }

        public void Reset() {
            _ix = 0;
        }
    }
}
