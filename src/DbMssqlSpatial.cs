/*
 * Reads and writes SQL Server tables whose spatial column uses the `geometry` type, adding spatial
 * behaviour on top of the DbMssql base. Envelope gets a feature class extent from spatial index
 * metadata. CreateNewSpatialTable builds a table with key, check constraints and, optionally, a
 * spatial index. CreateSpatialIndex and RebuildSpatialIndexAfterEditing create that index, and the
 * remaining members build select lists, command parameters and a bounding-box filter. Every
 * command runs on the inherited _dbConnection and joins _dbTransaction when one is set, so readers
 * must be closed before the next command runs. _errorMsg carries CreateSpatialIndex failures to
 * CreateNewSpatialTable, and _paramName must be set by GetParameterName before MatchDbParameter
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Text.RegularExpressions;
using System.Text;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.DataSourcesGDB;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.CatalogUI;
using ESRI.ArcGIS.Catalog;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Geometry-column variant of the SQL Server access class: it reports "geometry" as the spatial
    /// column type and builds its SQL around geometry methods such as STGeometryType, STSrid,
    /// STEnvelope, STAsBinary and STIntersects.
    /// </summary>
    internal class DbMssqlSpatial : DbMssql
    {
        #region Fields
        /// <summary>
        /// Holds the field name being looked up by GetParameterName. It is a field because
        /// MatchDbParameter, the predicate passed to Array.FindAll, takes only the parameter and
        /// has no other way to receive the name.
        /// </summary>
        protected string _paramName;
        /// <summary>
        /// Message of the most recent exception caught in CreateSpatialIndex. CreateNewSpatialTable
        /// throws it when index creation returns false, so the caller sees the database's own
        /// reason.
        /// </summary>
        private string _errorMsg;
        #endregion
        #region Constructor
        internal DbMssqlSpatial(ConnectionFile connectionFile)
            : base(connectionFile)
        {
        }
        #endregion
        #region Properties
        /// <summary>
        /// SQL type name used for the spatial column in this subclass.
        /// </summary>
        protected override string GeometryFieldType
        {
            get
            {
                return "geometry";
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// For a table, reads the bounding box stored with the column's spatial index, or builds an
        /// index when none is found. For a view, combines the index boxes of the tables behind it
        /// into one minimum/maximum box. If either path leaves the envelope empty or degenerate,
        /// the spatial reference domain is returned instead, so the result always has coordinates.
        /// </summary>
        internal override IEnvelope Envelope(DbFeatureClass dbFClass)
        {
            // A new EnvelopeClass starts empty, and the IsEmpty test at the end depends on that.
            // If the connection is not open, no query runs and the envelope falls through to the
            // domain fallback.
            IEnvelope esriEnvelope = new EnvelopeClass();
            try
            {
                if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        // The timeout comes from user settings so long catalog queries can be
                        // tuned without code changes.
                        cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout;
                        if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.Table)
                        {
                            // get bounding box from spatial index
                            cmd.CommandText =
                                string.Format(
                                    "SELECT sit.bounding_box_xmin, sit.bounding_box_ymin, sit.bounding_box_xmax, sit.bounding_box_ymax " +
                                    "FROM sys.spatial_index_tessellations sit " +
                                        "INNER JOIN sys.tables t ON t.object_id = sit.object_id " +
                                        "INNER JOIN sys.index_columns ic ON ic.index_id = sit.index_id AND ic.object_id=sit.object_id " +
                                        "INNER JOIN sys.all_columns c ON c.column_id = ic.column_id AND c.object_id = ic.object_id " +
                                    "WHERE OBJECT_SCHEMA_NAME(t.object_id) = {0} AND t.name = {1} AND c.name = {2}",
                                    ParameterName("tableSchema"), ParameterName("tableName"), ParameterName("geomColumn")
                                );
                            // Catalog views hold bare names, so any identifier quotes are stripped
                            // from schema and table. The geometry column name is passed as given.
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableSchema"), UnquoteIdentifier(dbFClass.DataSourceSchema)));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), UnquoteIdentifier(dbFClass.DataSource)));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("geomColumn"), dbFClass.GeometryColumn));
                            using (SqlDataReader dr = cmd.ExecuteReader())
                            {
                                // Only the first row is used. No row means the column has no
                                // spatial index yet.
                                if (dr.Read())
                                {
                                    esriEnvelope.XMin = dr.GetDouble(0);
                                    esriEnvelope.YMin = dr.GetDouble(1);
                                    esriEnvelope.XMax = dr.GetDouble(2);
                                    esriEnvelope.YMax = dr.GetDouble(3);
                                    // The reader is closed before anything else runs, because the
                                    // connection cannot run another command while a reader is open
                                    // on it.
                                    dr.Close();
                                }
                                else
                                {
                                    // CreateSpatialIndex is handed the still-empty envelope. It
                                    // replaces the envelope with the data extent only if a
                                    // clustered primary key exists and the user agrees; otherwise
                                    // the envelope stays empty and the domain fallback below
                                    // applies. Its true/false result is not checked here.
                                    dr.Close();
                                    CreateSpatialIndex(dbFClass, ref esriEnvelope);
                                }
                            }
                        }
                        else if (dbFClass.DataSourceType == DbFeatureClass.DataSourceTypeEnum.View)
                        {
                            // get bounding box from underlying spatial indices of tables used in view
                            RefreshView(dbFClass.DataSourceSchema, dbFClass.DataSource); // attempt to refresh the view in case the underlying tables were changed
                            // The first half of the UNION finds local tables the view reads that
                            // have a geometry column. The second half finds objects in other
                            // databases that the view references, provided the view itself exposes
                            // a geometry column. UNION also drops duplicate rows.
                            cmd.CommandText = string.Format(
                                "SELECT vtu.TABLE_CATALOG, vtu.TABLE_SCHEMA, vtu.TABLE_NAME, col.COLUMN_NAME " +
                                "FROM INFORMATION_SCHEMA.VIEW_TABLE_USAGE vtu " +
                                "INNER JOIN INFORMATION_SCHEMA.COLUMNS col ON vtu.TABLE_SCHEMA = col.TABLE_SCHEMA AND vtu.TABLE_NAME = col.TABLE_NAME " +
                                "WHERE col.DATA_TYPE = 'geometry' AND vtu.VIEW_SCHEMA = {0} AND vtu.VIEW_NAME = {1} " +
                                "UNION " +
                                "SELECT referenced_database_name AS TABLE_CATALOG,referenced_schema_name AS TABLE_SCHEMA, referenced_entity_name AS TABLE_NAME, col.COLUMN_NAME " +
                                "FROM sys.sql_expression_dependencies exd " +
                                "INNER JOIN sys.databases dbs ON exd.referenced_database_name COLLATE database_default = dbs.name COLLATE database_default AND exd.referenced_database_name <> DB_NAME() " +
                                "INNER JOIN INFORMATION_SCHEMA.COLUMNS col ON col.TABLE_SCHEMA = OBJECT_SCHEMA_NAME(referencing_id) AND col.TABLE_NAME = OBJECT_NAME(referencing_id) " +
                                "WHERE referenced_database_name IS NOT NULL AND col.DATA_TYPE = 'geometry' AND OBJECT_SCHEMA_NAME(referencing_id) = {0} AND OBJECT_NAME(referencing_id) = {1}",
                                ParameterName("tableSchema"),
                                ParameterName("tableName")
                            );
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableSchema"), dbFClass.DataSourceSchema));
                            cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), dbFClass.DataSource));
                            // Aggregate select list used twice: as the head of each per-table
                            // query and as the outer query that combines them.
                            string strSql = "SELECT MIN(bounding_box_xmin) AS bounding_box_xmin,MIN(bounding_box_ymin) " +
                                                 "AS bounding_box_ymin,MAX(bounding_box_xmax) AS bounding_box_xmax,MAX(bounding_box_ymax) AS bounding_box_ymax";
                            StringBuilder sb = new StringBuilder();
                            using (SqlDataReader dr = cmd.ExecuteReader())
                            {
                                // One fragment per referenced table. The database name has to be
                                // inlined because catalog names cannot be parameters, so brackets
                                // are doubled inside the [..] name and single quotes are doubled
                                // inside the string literals. Each fragment starts with "UNION "
                                // so fragments can simply be appended.
                                string _sql = "UNION " + strSql +
                                              " FROM {0}.sys.tables t " +
                                              "INNER JOIN {0}.sys.spatial_index_tessellations sit ON t.object_id = sit.object_id " +
                                              "WHERE OBJECT_SCHEMA_NAME(t.object_id) = '{1}' AND t.name = '{2}'";
                                // Two rows, for db1.dbo.a and db2.dbo.b, give "UNION SELECT
                                // MIN(...) FROM [db1].sys.tables ... UNION SELECT MIN(...) FROM
                                // [db2].sys.tables ...".
                                while (dr.Read())
                                    sb.Append(string.Format(_sql,
                                        "[" + Convert.ToString(dr["TABLE_CATALOG"]).Replace("]", "]]") + "]",
                                        Convert.ToString(dr["TABLE_SCHEMA"]).Replace("'", "''"),
                                        Convert.ToString(dr["TABLE_NAME"]).Replace("'", "''")));
                                dr.Close();
                            }
                            // If the view uses no geometry tables, nothing is queried and the
                            // domain fallback applies.
                            if (sb.Length > 0)
                            {
                                // Removes the leading "UNION " (6 characters) and wraps the rest
                                // as "SELECT MIN(..),MIN(..),MAX(..),MAX(..) FROM (q1 UNION q2)
                                // td". The outer aggregate then merges the per-table boxes into
                                // one box.
                                sb.Remove(0, 6);
                                sb.Insert(0, strSql + " FROM (").Append(") td");
                                cmd.CommandText = sb.ToString();
                                // All values are now inlined literals, so the view parameters must
                                // not be sent with this statement.
                                cmd.Parameters.Clear();
                                using (SqlDataReader dr = cmd.ExecuteReader())
                                {
                                    // MIN/MAX over no index rows gives a single row of NULLs. Only
                                    // the first column is tested, and in that case the envelope
                                    // stays empty.
                                    if (dr.Read() && !dr[0].Equals(System.DBNull.Value))
                                    {
                                        esriEnvelope.XMin = dr.GetDouble(0);
                                        esriEnvelope.YMin = dr.GetDouble(1);
                                        esriEnvelope.XMax = dr.GetDouble(2);
                                        esriEnvelope.YMax = dr.GetDouble(3);
                                    }
                                    dr.Close();
                                }
                            }
                        }
                    }
                }
                // Falls back when nothing was read or the box has no width or height. For example,
                // XMin 5 and XMax 5 fail the test, and the spatial reference domain is returned.
                if (esriEnvelope.IsEmpty || esriEnvelope.XMin >= esriEnvelope.XMax || esriEnvelope.YMin >= esriEnvelope.YMax)
                {
                    // feature class / view is empty, return spatial reference domain
                    double XMin = 0; double XMax = 0; double YMin = 0; double YMax = 0;
                    // GetDomain outputs in the order XMin, XMax, YMin, YMax, which differs from
                    // the order of the assignments below.
                    dbFClass.SpatialReference.GetDomain(out XMin, out XMax, out YMin, out YMax);
                    esriEnvelope.XMin = XMin;
                    esriEnvelope.YMin = YMin;
                    esriEnvelope.XMax = XMax;
                    esriEnvelope.YMax = YMax;
                }
                return esriEnvelope;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Creates the table for a layer in one transaction. The steps run in order: CREATE TABLE,
        /// primary key, column defaults, geometry-type, SRID and dimension check constraints, then
        /// the optional spatial index. It returns silently if the connection is not open. Any
        /// failure rolls back only a transaction this method started.
        /// </summary>
        internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true)
        {
            if (_dbConnection == null || _dbConnection.State != ConnectionState.Open)
                return;
            try
            {
                IFeatureClass esriFClass = geoFeatureLayer.FeatureClass;
                IFields esriFields = ((ITable)geoFeatureLayer).Fields;
                // The layer extent is projected into the target spatial reference so it can serve
                // directly as the spatial index bounding box. A non-empty envelope lets
                // CreateSpatialIndex skip its clustered-key check, prompt and table scan.
                IEnvelope esriEnvelope = ((IGeoDataset)geoFeatureLayer).Extent;
                esriEnvelope.Project(dbFClass.SpatialReference);
                List<string> createTableCommands = new List<string>();
                // Fills createTableCommands with default-value statements. They can only run once
                // the table exists, so they are executed after CREATE TABLE.
                List<string> fieldDefs = GetListOfDbCreateTableFields(_connectionFile, dbFClass, esriFields, ref createTableCommands); // MSSQL user defined default values are applied using assignments after table creation
                // True only when no outer transaction exists. Only then does this method commit or
                // roll back; an outer transaction is left to its owner.
                bool beginTransaction = _dbTransaction == null;
                if (beginTransaction)
                    // to create a DB table with a spatial column and a bounding box / spatial index constraints on that column we need to this using the same connection
                    // this supports external transactions performing the same work
                    _dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.Serializable);
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    cmd.Transaction = _dbTransaction;
                    cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout;
                    try
                    {
                        // main table
                        cmd.CommandText = string.Format("CREATE TABLE {0} ({1})", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), string.Join(",", fieldDefs.ToArray()));
                        // Column definitions come from GetListOfDbCreateTableFields in its order:
                        // id, geometry, layer fields, then bookkeeping columns.
                        cmd.ExecuteNonQuery();
                        // primary key id field (need to do this after table has been created so the database engine can generalize PK constraint with schema and table name sensibly)
                        cmd.CommandText = string.Format("ALTER TABLE {0} ADD PRIMARY KEY ({1})", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), dbFClass.IdColumn);
                        // Column defaults run only after the key exists; each statement is one
                        // ALTER produced by SetColumnDefault.
                        cmd.ExecuteNonQuery();
                        // columns with default values
                        foreach (string defaultCmd in createTableCommands)
                        {
                            cmd.CommandText = defaultCmd;
                            cmd.ExecuteNonQuery();
                        }
                        // spatial column constraints
                        string spatialConstraint = string.Format("ALTER TABLE {0} WITH CHECK ADD CONSTRAINT {1}CK_{2}_{3}_enforce_", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuotePrefix, UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource));
                        string constraintCmd = string.Empty;
                        // Only point, multipoint, polyline and polygon get a type constraint;
                        // other types leave constraintCmd empty and skip it. The LIKE patterns
                        // accept both single and multi forms, so '%Polygon' allows Polygon and
                        // MultiPolygon, while points must match exactly.
                        switch (dbFClass.GeometryType)
                        {
                            case esriGeometryType.esriGeometryPoint:
                                constraintCmd = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType()='Point'", dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case esriGeometryType.esriGeometryMultipoint:
                                constraintCmd = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType()='MultiPoint'", dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case esriGeometryType.esriGeometryPolyline:
                                constraintCmd = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType() LIKE '%LineString'", dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                            case esriGeometryType.esriGeometryPolygon:
                                constraintCmd = string.Format("geotype_{0}{1} CHECK ({2}.STGeometryType() LIKE '%Polygon'", dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                                break;
                        }
                        if (!string.IsNullOrEmpty(constraintCmd))
                        {
                            cmd.CommandText = spatialConstraint + constraintCmd + ")";
                            cmd.ExecuteNonQuery();
                        }
                        // Every row must use the spatial reference's factory code as its SRID,
                        // which matches the SRID used in GetBoundingQuery filters.
                        constraintCmd = string.Format("srid_{0}{1} CHECK ({2}.STSrid={3}", UnquoteIdentifier(dbFClass.GeometryColumn), QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn), dbFClass.SpatialReference.FactoryCode);
                        cmd.CommandText = spatialConstraint + constraintCmd + ")";
                        cmd.ExecuteNonQuery();
                        IGeometryDef esriGeometryDef = esriFields.Field[esriFields.FindField(esriFClass.ShapeFieldName)].GeometryDef;
                        // Rejects Z and M values, checking only the first point of the first part
                        // of each geometry.
                        constraintCmd = string.Format("dims_{0}{1} CHECK ({2}.STGeometryN(1).STPointN(1).Z IS ", dbFClass.GeometryColumn, QuoteSuffix, QuoteIdentifier(dbFClass.GeometryColumn));
                        constraintCmd += "NULL";
                        constraintCmd += string.Format(" AND {0}.STGeometryN(1).STPointN(1).M IS ", QuoteIdentifier(dbFClass.GeometryColumn));
                        constraintCmd += "NULL";
                        cmd.CommandText = spatialConstraint + constraintCmd + ")";
                        cmd.ExecuteNonQuery();
                        // create spatial index after the table has been created and populated and constraints put in place
                        if (createSpatialIndex && !CreateSpatialIndex(dbFClass, ref esriEnvelope, showMsg))
                        {
                            // CreateSpatialIndex reports failure by returning false rather than
                            // throwing. The failure is turned into an exception here so the catch
                            // below rolls back the table and constraints.
                            if (string.IsNullOrEmpty(_errorMsg))
                                throw new Exception("Failed to create spatial index.");
                            else
                                throw new Exception(_errorMsg);
                        }
                        // everything checks out, now commit the transaction and preform cleanup
                        if (beginTransaction)
                        {
                            // The field is cleared after commit so later commands do not join a
                            // finished transaction.
                            _dbTransaction.Commit();
                            _dbTransaction = null;
                        }
                    }
                    catch
                    {
                        // if we started this transaction, rollback any changes
                        if (beginTransaction)
                        {
                            // Rolls back the table, key, defaults and constraints together, then
                            // rethrows to the caller.
                            _dbTransaction.Rollback();
                            _dbTransaction = null;
                        }
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Creates geom_sidx on the geometry column and returns true. It returns false, without
        /// throwing, when the user declines, no clustered primary key exists, the extent query
        /// gives no row, or any exception occurs; in that last case the message is kept in
        /// _errorMsg. A box with area under 1 is widened by 1 unit on every side, so a lone point
        /// at (10,20) becomes 9..11 by 19..21 (area 4). This avoids a zero width or height in the
        /// index bounding box.
        /// </summary>
        internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
        {
            try
            {
                // There is no connection check here. A null or closed connection raises an
                // exception that the catch turns into false.
                using (SqlCommand cmd = _dbConnection.CreateCommand())
                {
                    if (_dbTransaction != null)
                        cmd.Transaction = _dbTransaction;
                    // determine the maximum extent of all features in the feature class if one isn't already provided
                    if (envelope.IsEmpty)
                    {
                        // SQL Server requires a clustered primary key on a table before it can
                        // have a spatial index, so the method gives up early without one.
                        if (!HasClusteredPrimaryKey(dbFClass))
                            return false;
                        if (showMsg)
                        {
                            // extra message to confirm the spatial index creation (can take a long time is there are a lot of rows and no index to speed querying the features)
                            if (System.Windows.MessageBox.Show(string.Format("Feature class {0} does not appear to have a spatial index.\n", dbFClass.Name) +
                                                "Would you like to create one now (this may take some time if there are a lot of features)?", Seldanix.GISquirrel.Properties.Resources.ApplicationName,
                                                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes) == System.Windows.MessageBoxResult.No)
                                return false;
                        }
                        // Shared prefix, so "{0}1).STX" expands to
                        // "[geom].STEnvelope().STPointN(1).STX". The query takes the minimum X and
                        // Y of envelope point 1 and the maximum X and Y of envelope point 2 across
                        // all rows.
                        string quotedGeomColumn = QuoteIdentifier(dbFClass.GeometryColumn) + ".STEnvelope().STPointN(";
                        cmd.CommandText = string.Format("SELECT MIN({0}1).STX),MIN({0}1).STY),MAX({0}2).STX),MAX({0}2).STY) FROM {1}", quotedGeomColumn, QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                        using (SqlDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.Read())
                            {
                                // initialise the extent of the data with this value, then loop expanding with the envelope of geometries
                                envelope = new EnvelopeClass { SpatialReference = dbFClass.SpatialReference };
                                envelope.PutCoords(rdr.GetDouble(0), rdr.GetDouble(1), rdr.GetDouble(2), rdr.GetDouble(3));
                                rdr.Close();
                            }
                            else
                            {
                                rdr.Close();
                                return false; // no features in feature class domain extent
                            }
                        }
                    }
                    // ensure the envelope area grater than zero
                    if (((IArea)envelope).Area < 1)
                        envelope.Expand(1, 1, false);
                    // create a spatial index using the extent of all features in the feature class
                    cmd.CommandText = string.Format("CREATE SPATIAL INDEX geom_sidx ON {0} ({1}) WITH (BOUNDING_BOX=(xmin={2},ymin={3},xmax={4},ymax={5}),GRIDS=(HIGH,HIGH,HIGH,HIGH),CELLS_PER_OBJECT=16)",
                        QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                        QuoteIdentifier(dbFClass.GeometryColumn),
                        envelope.XMin.ToString("G", _ciUS),
                        envelope.YMin.ToString("G", _ciUS),
                        envelope.XMax.ToString("G", _ciUS),
                        envelope.YMax.ToString("G", _ciUS)
                    );
                    cmd.Connection = _dbConnection;
                    // The index bounding box above is written with _ciUS formatting so the SQL
                    // numbers do not depend on the thread culture. This command's 1800-second
                    // (30-minute) timeout replaces the settings timeout, because building the
                    // index scans the whole table.
                    cmd.CommandTimeout = 1800; // creating an index on very large tables can take a long time
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                _errorMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Builds the select list for field-map entries. Entry j is included when the map has
        /// exactly two entries or its value is not -1. The id column is selected by its database
        /// name, and the geometry as WKB through STAsBinary, aliased back to the column name so
        /// readers can find it by that name. Other fields are selected by alias. For example, map
        /// {0,-1,2} with id ordinal 0 and geometry ordinal 2 gives [id] and [geom].STAsBinary() AS
        /// [geom].
        /// </summary>
        internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
        {
            List<string> flds = new List<string>();
            for (int j = 0; j < Convert.ToInt32(fieldMap.GetLongLength(0)); j++)
            {
                IField esriField = fields.Field[j];
                if (fieldMap.Length == 2 || !fieldMap.GetValue(j).Equals(-1))
                {
                    if (j == idColumnOrdinal)
                        flds.Add(QuoteIdentifier(dbFClass.IdColumn));
                    else if (j == geomColumnOrdinal)
                        flds.Add(QuoteIdentifier(dbFClass.GeometryColumn) + ".STAsBinary() AS " + QuoteIdentifier(dbFClass.GeometryColumn));
                    else
                        flds.Add(QuoteIdentifier(esriField.AliasName));
                }
            }
            return flds;
        }
        /// <summary>
        /// Recreates the spatial index when edited features reach beyond the old bounds, and
        /// returns true only in that case. newBounds is merged with oldBounds in place (the
        /// caller's object changes) so the new index covers both. It returns false when newBounds
        /// is null, extents did not grow, no clustered key exists, the user declines, or the
        /// connection is not open.
        /// </summary>
        internal override bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope oldBounds, IEnvelope newBounds, bool showMsg = true)
        {
            if (newBounds != null)
            {
                if (EditingUtilities.ExtentsIncreased(oldBounds, newBounds))
                {
                    if (!HasClusteredPrimaryKey(dbFClass))
                        return false;
                    if (showMsg)
                    {
                        // extra message to confirm the spatial index re-creation (can take a long time is there are a lot of rows and no index to speed querying the features)
                        if (System.Windows.MessageBox.Show(string.Format("The features being added to feature class {0} fall outside the current spatial index.", dbFClass.Name) +
                                                "\nWould you like to recreate the spatial index to include the new features (this may take some time if there are a lot of features)?", Seldanix.GISquirrel.Properties.Resources.ApplicationName,
                                                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == System.Windows.MessageBoxResult.No)
                            return false;
                    }
                    // extend the new extent so we don't recalc the spatial index unnecessarily
                    newBounds.Union(oldBounds);
                    // Errors raised while creating the new index propagate to the caller, unlike
                    // the drop below.
                    if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                    {
                        try
                        {
                            using (SqlCommand cmd = _dbConnection.CreateCommand())
                            {
                                if (_dbTransaction != null)
                                    cmd.Transaction = _dbTransaction;
                                // The old index must go first because the name geom_sidx is fixed.
                                // A failed drop, such as when no index exists yet, is ignored so
                                // creation still runs; the same area-under-1 widening as in
                                // CreateSpatialIndex then applies.
                                try
                                {
                                    // drop the old index
                                    cmd.CommandText = string.Format("DROP INDEX geom_sidx ON {0}", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                                    cmd.ExecuteNonQuery();
                                }
                                catch { }
                                // ensure the envelope area grater than zero
                                if (((IArea)newBounds).Area < 1)
                                    newBounds.Expand(1, 1, false);
                                // create a spatial index using the extent of all features in the feature class
                                cmd.CommandText = string.Format("CREATE SPATIAL INDEX geom_sidx ON {0} ({1}) WITH (BOUNDING_BOX=(xmin={2},ymin={3},xmax={4},ymax={5}),GRIDS=(HIGH,HIGH,HIGH,HIGH),CELLS_PER_OBJECT=16)",
                                            QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
                                            QuoteIdentifier(dbFClass.GeometryColumn),
                                            newBounds.XMin.ToString("G", _ciUS), newBounds.YMin.ToString("G", _ciUS), newBounds.XMax.ToString("G", _ciUS), newBounds.YMax.ToString("G", _ciUS));
                                // The 1800-second timeout covers rebuilding on large tables.
                                cmd.CommandTimeout = 1800; // recreating an index on very large tables can take a long time
                                cmd.ExecuteNonQuery();
                            }
                            return true;
                        }
                        catch
                        {
                            throw;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns an open reader with one row per geometry type and its count, for example
        /// ("Point", 120). Rows with a NULL geometry group under a NULL type. The result is null
        /// when the connection is not open, and the caller must close the reader.
        /// </summary>
        internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass)
        {
            IDataReader dr = null;
            try
            {
                if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout;
                        cmd.CommandText = string.Format("SELECT {0}.STGeometryType() AS STGeometryType,COUNT(*) AS count FROM {1} GROUP BY {0}.STGeometryType()", QuoteIdentifier(dbFClass.GeometryColumn), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                        // The reader stays open after the command is disposed. Further commands on
                        // this connection must wait until the caller closes it.
                        dr = cmd.ExecuteReader();
                    }
                }
                return dr;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Like the other queries, this command is enlisted in _dbTransaction when one is open on
        /// the connection. The caller must close the returned reader.
        /// </summary>
        internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass)
        {
            IDataReader dr = null;
            try
            {
                if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
                {
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        cmd.CommandTimeout = Seldanix.GISquirrel.Properties.Settings.Default.CommandTimeout;
                        // More than one row means the column holds geometries with different
                        // SRIDs; NULL geometries form their own row.
                        cmd.CommandText = string.Format("SELECT {0}.STSrid AS STSrid,COUNT(*) AS count FROM {1}  GROUP BY {0}.STSrid", QuoteIdentifier(dbFClass.GeometryColumn), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
                        dr = cmd.ExecuteReader();
                    }
                }
                return dr;
            }
            catch
            {
                throw;
            }
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Returns column definitions in a fixed order. The id (NOT NULL) and the geometry come
        /// first, then each editable, non-geometry field whose type converts to a database type.
        /// Shape length/area columns follow by geometry type, then the last-edited-by,
        /// last-edited-date and locked-by columns, each added only when the layer lacks a field of
        /// that name. Default-value statements for copied fields are appended to defaultCmds.
        /// </summary>
        protected override List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds)
        {
            List<string> defs = new List<string>();
            string spec = null;
            defs.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
            defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(dbFClass.GeometryColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry)));
            // build the rest of the DB table column definitions from the esri field list
            IField esriField;
            for (int i = 0; i < fields.FieldCount; i++)
            {
                esriField = fields.Field[i];
                // An empty spec means the field type has no database equivalent, and such fields
                // are left out entirely.
                spec = ConvertEsriToDbFieldType(esriField.Type, esriField.Length);
                if (!string.IsNullOrEmpty(spec) && esriField.Type != esriFieldType.esriFieldTypeGeometry && esriField.Editable)
                {
                    defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(esriField.Name), spec));
                    // default values
                    string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, esriField);
                    if (!string.IsNullOrEmpty(defaultCmd))
                        defaultCmds.Add(defaultCmd);
                }
            }
            // don't create the length and area fields if they're actually in the esri feature class fields list (i.e. they are auto-calculated)
            switch (dbFClass.GeometryType)
            {
                // Polylines get only a length column; polygons get both length and area.
                case esriGeometryType.esriGeometryPolyline:
                    if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn) == -1)
                        defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble)));
                    break;
                case esriGeometryType.esriGeometryPolygon:
                    if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn) == -1)
                        defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble)));
                    if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.ShapeAreaColumn) == -1)
                        defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeAreaColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble)));
                    break;
            }
            if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.LastEditedByColumn) == -1)
                defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.LastEditedByColumn), DefaultTextFieldType));
            if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.LastEditedDateColumn) == -1)
                defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.LastEditedDateColumn), DefaultDateFieldType));
            if (fields.FindField(Seldanix.GISquirrel.Properties.Resources.LockedByColumn) == -1)
                defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.LockedByColumn), DefaultTextFieldType));
            return defs;
        }
        /// <summary>
        /// Fills dbParameters and then copies them onto cmd. The order is geometry, id,
        /// last-edited-by, last-edited-date, computed length and area, then the remaining editable
        /// fields. Because dbParameters.FieldList is checked before each remaining field is added,
        /// a column already given a value earlier does not get a second parameter.
        /// </summary>
        protected override void AddParametersToFeatureCommand(ref SqlCommand cmd, DbParametersMssql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPK, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
        {
            try
            {
                // add geometry parameter first
                dbParameters.AddParameter(QuoteIdentifier(dbFClass.GeometryColumn), CreateParameter(dbFClass.GeometryColumn, ShapeConversions.ConvertEsriGeometryToSqlGeometry(feature.Shape, dbFClass.SpatialReference), "GEOMETRY"));
                // add other fields
                bool autoIncrementStart = insertPK && pkVal == null;
                // When a key must be inserted but no value was supplied, the feature's own OID is
                // used if it has one. If there is no OID and pkVal is null, no id parameter is
                // added.
                if (autoIncrementStart && feature.HasOID)
                    dbParameters.AddParameter(QuoteIdentifier(dbFClass.IdColumn), CreateParameter(dbFClass.IdColumn, feature.OID, string.Empty));
                else if (pkVal != null)
                    dbParameters.AddParameter(QuoteIdentifier(dbFClass.IdColumn), CreateParameter(dbFClass.IdColumn, pkVal, string.Empty));
                // last edited by field
                if (insertLastEditedBy)
                    dbParameters.AddParameter(QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.LastEditedByColumn), CreateParameter(Seldanix.GISquirrel.Properties.Resources.LastEditedByColumn, UserName, string.Empty));
                // last edited date field
                if (insertLastEditedDate)
                    dbParameters.AddParameter(QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.LastEditedDateColumn), CreateParameter(Seldanix.GISquirrel.Properties.Resources.LastEditedDateColumn, DateTime.Now, string.Empty));
                // calculate location / area values
                switch (feature.Shape.GeometryType)
                {
                    // The switch uses the shape's actual geometry type, and length and area are
                    // added only when the caller passed a non-null field name for them.
                    case esriGeometryType.esriGeometryPolyline:
                        if (esriLengthField != null)
                            dbParameters.AddParameter(QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn), CreateParameter(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn, (feature.Shape as IPolyline).Length, string.Empty));
                        break;
                    case esriGeometryType.esriGeometryPolygon:
                        if (esriLengthField != null)
                            dbParameters.AddParameter(QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn), CreateParameter(Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn, (feature.Shape as IPolygon).Length, string.Empty));
                        if (esriAreaField != null)
                            dbParameters.AddParameter(QuoteIdentifier(Seldanix.GISquirrel.Properties.Resources.ShapeAreaColumn), CreateParameter(Seldanix.GISquirrel.Properties.Resources.ShapeAreaColumn, (feature.Shape as IArea).Area, string.Empty));
                        break;
                }
                // add parameters for remainder of the fields
                string fieldName = null;
                IFields fields = feature.Fields;
                for (int currOrdinal = 0; currOrdinal < fields.FieldCount; currOrdinal++)
                {
                    IField currField = fields.Field[currOrdinal];
                    // Insert commands that take the key from the OID match columns by field name;
                    // all others match them by alias name.
                    fieldName = autoIncrementStart ? QuoteIdentifier(currField.Name) : QuoteIdentifier(currField.AliasName);
                    // Skips unconvertible, read-only, geometry and OID fields, the layer's own
                    // length/area fields (already computed above) and any column already present.
                    if (!string.IsNullOrEmpty(ConvertEsriToDbFieldType(currField.Type, currField.Length)) && currField.Editable && currField.Type != esriFieldType.esriFieldTypeGeometry &&
                        currField.Type != esriFieldType.esriFieldTypeOID && !currField.Name.Equals(esriLengthField) && !currField.Name.Equals(esriAreaField) && !dbParameters.FieldList.Contains(fieldName))
                        dbParameters.AddParameter(fieldName, CreateParameter(UnquoteIdentifier(fieldName), feature.Value[currOrdinal], string.Empty));
                }
                // add parameters to command
                cmd.Parameters.AddRange(dbParameters.Parameters);
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// Returns the field's name, with "_n" appended when n existing parameters already match
        /// that name with optional "_digits" suffixes. For example, if parameters for Name and
        /// Name_1 exist, it returns "Name_2". _paramName must be set before Array.FindAll runs,
        /// because MatchDbParameter reads it.
        /// </summary>
        protected string GetParameterName(int currOrdinal, IFields fields, DbParametersMssql dbParameters)
        {
            _paramName = fields.Field[currOrdinal].Name;
            IDataParameter[] similarParams = Array.FindAll(dbParameters.Parameters, MatchDbParameter);
            if (similarParams.Length > 0)
                return _paramName + "_" + similarParams.Length;
            else
                return _paramName;
        }
        protected override string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass)
        {
            // Builds a closed five-point ring in the order (xmin ymin, xmin ymax, xmax ymax, xmax
            // ymin, xmin ymin). For example, X 0..10 and Y 0..5 give POLYGON((0 0,0 5,10 5,10 0,0
            // 0)). STIntersects yields NULL, and so no match, when this SRID differs from a row's
            // SRID; the SRID check constraint keeps them equal.
            return string.Format("{0}.STIntersects(geometry::STGeomFromText('POLYGON(({2} {4},{2} {5},{3} {5},{3} {4},{2} {4}))',{1}))=1", QuoteIdentifier(dbFClass.GeometryColumn), dbFClass.SpatialReference.FactoryCode,
                envelope.XMin.ToString("G", _ciUS), envelope.XMax.ToString("G", _ciUS), envelope.YMin.ToString("G", _ciUS), envelope.YMax.ToString("G", _ciUS));
        }
        /// <summary>
        /// True when sys.indexes has a primary key with index_id 1, which is the clustered index. A
        /// closed connection, a missing row or any query error gives false.
        /// </summary>
        private bool HasClusteredPrimaryKey(DbFeatureClass dbFClass)
        {
            if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
            {
                try
                {
                    // check next if there's a clustered primary key
                    using (SqlCommand cmd = _dbConnection.CreateCommand())
                    {
                        if (_dbTransaction != null)
                            cmd.Transaction = _dbTransaction;
                        cmd.CommandText = string.Format("SELECT [name] FROM sys.indexes WHERE is_primary_key = 1 AND index_id = 1 AND OBJECT_SCHEMA_NAME(object_id) = {0} AND OBJECT_NAME(object_id) = {1}", ParameterName("schemaName"), ParameterName("tableName"));
                        cmd.Parameters.Add(new SqlParameter(ParameterName("schemaName"), dbFClass.DataSourceSchema));
                        cmd.Parameters.Add(new SqlParameter(ParameterName("tableName"), dbFClass.DataSource));
                        object result = cmd.ExecuteScalar();
                        if (!(result is DBNull) && result != null)
                            return true;
                    }
                }
                catch
                {
                    // do nothing, return false by default
                }
            }
            return false;
        }
        /// <summary>
        /// Case-insensitive predicate for Array.FindAll. It matches the formatted name of
        /// _paramName followed by any number of "_digits" groups up to the end of the string, so
        /// "Name", "Name_1" and "Name_1_2" all match "Name".
        /// </summary>
        private bool MatchDbParameter(IDataParameter param)
        {
            string escapedPattern = "^" + ParameterName(_paramName) + "(_[0-9]+)*\\z";
            return Regex.IsMatch(param.ParameterName, escapedPattern, RegexOptions.IgnoreCase);
        }
        #endregion
    }
}
