/*
 * Stores features in SQL Server without a spatial type. The geometry is kept as WKB bytes in an
 * image column, and each row also gets four plain FLOAT columns holding its bounding box. Table
 * creation adds the id, geometry, edit-tracking, shape length/area and bounding-box columns.
 * Feature writes fill the box columns from each feature's envelope. Bounding queries test box
 * overlap against those columns, and the layer extent is the MIN/MAX over them. Every method works
 * through the connection and transaction fields shared with the base class, and joins an open
 * transaction when one exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Seldanix.GISquirrel.Properties;
using System.Windows;


namespace Seldanix.GISquirrel {

    internal class DbMssqlNonSpatial: DbMssql {

        internal DbMssqlNonSpatial(ConnectionFile connectionFile): base(connectionFile) {
        }

        /// <summary>
        /// This is the column type reported for geometry. Image is a binary type, which matches the
        /// WKB bytes bound in AddParametersToFeatureCommand.
        /// </summary>
        protected override string GeometryFieldType {
            get {
                return "image";
            }
        }

        /// <summary>
        /// The extent is the MIN of the min columns and the MAX of the max columns over all rows.
        /// For example, boxes (0,0,10,5) and (3,-2,4,1) give XMin 0, YMin -2, XMax 10, YMax 5. If
        /// the connection is not open, a new envelope is returned with no coordinates assigned.
        /// </summary>
        internal override IEnvelope Envelope(DbFeatureClass dbFClass) {
            IEnvelope envelope = new EnvelopeClass();
            
            try {
                if (this._dbConnection.State == System.Data.ConnectionState.Open) {
                    try {
                        using (SqlCommand cmd = this._dbConnection.CreateCommand()) {

                            // SqlClient requires every command on a connection with a pending
                            // local transaction to carry that transaction. Without this, the query
                            // fails while an edit is in progress.
                            if (this._dbTransaction != null) {
                                cmd.Transaction = this._dbTransaction;
                            }
                            cmd.CommandTimeout = Settings.Default.CommandTimeout;
                            cmd.CommandText = "SELECT MIN(" + QuoteIdentifier(Resources.XMinColumn) + "), MIN(" + QuoteIdentifier(Resources.YMinColumn) + "), MAX(" + QuoteIdentifier(Resources.XMaxColumn) + "), MAX(" + QuoteIdentifier(Resources.YMaxColumn) + ") FROM " + QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource);

                            using (SqlDataReader rdr = cmd.ExecuteReader()) {
                                // An aggregate query without GROUP BY returns exactly one row, so
                                // the loop runs once. An empty table yields NULLs, and GetDouble
                                // throws on them, which leads to the fallback below.
                                while (rdr.Read()) {
                                    envelope.XMin = rdr.GetDouble(0);
                                    envelope.YMin = rdr.GetDouble(1);
                                    envelope.XMax = rdr.GetDouble(2);
                                    envelope.YMax = rdr.GetDouble(3);
                                }
                            }
                        }

                        // A zero-width or zero-height extent is rejected. For example, a table
                        // holding a single point has XMin equal to XMax. Throwing here routes that
                        // case to the domain fallback.
                        if (envelope.XMin >= envelope.XMax || envelope.YMin >= envelope.YMax) {
                            throw new Exception("Invalid extent");
                        }
                    } catch {
                        double xMin = 0, xMax = 0, yMin = 0, yMax = 0;
                        dbFClass.SpatialReference.GetDomain(out xMin, out xMax, out yMin, out yMax);
                        envelope.XMin = xMin;
                        envelope.YMin = yMin;
                        envelope.XMax = xMax;
                        envelope.YMax = yMax;
                    }
                }

                return envelope;

            } catch {
                throw;
            }
        }

        /// <summary>
        /// Nothing is done if the connection is missing or closed. Otherwise this runs CREATE
        /// TABLE, adds the primary key, applies the collected column defaults and, optionally,
        /// creates the four box indexes. All of these statements run inside a single transaction.
        /// </summary>
        internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true) {
            if (this._dbConnection == null || this._dbConnection.State != ConnectionState.Open) {
                return;
            }

            try {

                IFields fields = ((ITable)geoFeatureLayer).Fields;
                List<String> defaultCmds = new List<string>();
                List<String> fieldList = this.GetListOfDbCreateTableFields(this._connectionFile, dbFClass, fields, ref defaultCmds);

                // If the caller already holds a transaction, the statements join it and the caller
                // decides whether to commit. Otherwise a serializable transaction is started and
                // is owned by this call.
                bool autonomousTransaction = (this._dbTransaction == null);
                if (autonomousTransaction) {
                    this._dbTransaction = this._dbConnection.BeginTransaction(IsolationLevel.Serializable);
                }

                using (SqlCommand cmd = this._dbConnection.CreateCommand()) {

                    cmd.Transaction = this._dbTransaction;
                    cmd.CommandTimeout = Settings.Default.CommandTimeout;
                    try {
                        cmd.CommandText = "CREATE TABLE " + QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource) + "(" + string.Join(",", fieldList.ToArray()) + ")";
                        cmd.Connection = this._dbConnection;
                        cmd.ExecuteNonQuery();

                        // The primary key can only be added once CREATE TABLE has succeeded,
                        // because it alters the new table.
                        cmd.CommandText = "ALTER TABLE " + QuoteIdentifier(dbFClass.DataSourceSchema) + "." + QuoteIdentifier(dbFClass.DataSource) + " ADD PRIMARY KEY (" + dbFClass.IdColumn + ")";
                        cmd.Connection = this._dbConnection;
                        cmd.ExecuteNonQuery();

                        // These are the default-value statements gathered by
                        // GetListOfDbCreateTableFields. They run after the table exists because
                        // each one refers to it.
                        defaultCmds.ForEach(delegate(String dc) {
                            cmd.CommandText = dc;
                            cmd.ExecuteNonQuery();
                        });


                        if (createSpatialIndex) {
                            // Each index name joins the unquoted schema, table and column with
                            // underscores and then quotes the result as one identifier. For
                            // example, schema s, table t and column c give the name s_t_c. This
                            // uses the same naming as CreateSpatialIndex.
                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                 QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.XMinColumn)),
                                 QuoteIdentifier(dbFClass.DataSourceSchema),
                                 QuoteIdentifier(dbFClass.DataSource),
                                 QuoteIdentifier(Resources.XMinColumn)
                            );
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                 QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.YMinColumn)),
                                 QuoteIdentifier(dbFClass.DataSourceSchema),
                                 QuoteIdentifier(dbFClass.DataSource),
                                 QuoteIdentifier(Resources.YMinColumn));
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                 QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.XMaxColumn)),
                                 QuoteIdentifier(dbFClass.DataSourceSchema),
                                 QuoteIdentifier(dbFClass.DataSource),
                                 QuoteIdentifier(Resources.XMaxColumn));
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                 QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.YMaxColumn)),
                                 QuoteIdentifier(dbFClass.DataSourceSchema),
                                 QuoteIdentifier(dbFClass.DataSource),
                                 QuoteIdentifier(Resources.YMaxColumn));
                            cmd.ExecuteNonQuery();
                        }


                        // The field is cleared after commit so that later calls start their own
                        // transaction instead of reusing a finished one.
                        if (autonomousTransaction) {
                            this._dbTransaction.Commit();
                            this._dbTransaction = null;
                        }

                    } catch {
                        // Only a transaction owned by this call is rolled back, which leaves no
                        // half-created table. A caller's transaction is left for the caller to
                        // roll back. The exception is always rethrown.
                        if (autonomousTransaction) {
                            this._dbTransaction.Rollback();
                            this._dbTransaction = null;
                        }
                        throw;
                    }
                }
            } catch {
                throw;
            }
        }

        /// <summary>
        /// Creates the same four single-column indexes as CreateNewSpatialTable, joining any open
        /// transaction. There is no catch, so an existing index with the same name or a closed
        /// connection surfaces as an exception. True is returned only after all four statements
        /// succeed.
        /// </summary>
        internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true) {
            using (SqlCommand cmd = this._dbConnection.CreateCommand()) {
                if (this._dbTransaction != null) {
                    cmd.Transaction = this._dbTransaction;
                }

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.XMinColumn)),
                                                QuoteIdentifier(dbFClass.DataSourceSchema),
                                                QuoteIdentifier(dbFClass.DataSource),
                                                QuoteIdentifier(Resources.XMinColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.YMinColumn)),
                                                QuoteIdentifier(dbFClass.DataSourceSchema),
                                                QuoteIdentifier(dbFClass.DataSource),
                                                QuoteIdentifier(Resources.YMinColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.XMaxColumn)),
                                                QuoteIdentifier(dbFClass.DataSourceSchema),
                                                QuoteIdentifier(dbFClass.DataSource),
                                                QuoteIdentifier(Resources.XMaxColumn));
                cmd.ExecuteNonQuery();

                cmd.CommandText = string.Format("CREATE INDEX {0} ON {1}.{2} ({3})",
                                                QuoteIdentifier(string.Format("{0}_{1}_{2}", UnquoteIdentifier(dbFClass.DataSourceSchema), UnquoteIdentifier(dbFClass.DataSource), Resources.YMaxColumn)),
                                                QuoteIdentifier(dbFClass.DataSourceSchema),
                                                QuoteIdentifier(dbFClass.DataSource),
                                                QuoteIdentifier(Resources.YMaxColumn));
                cmd.ExecuteNonQuery();

                return true;
            }
        }

        /// <summary>
        /// Delegates to the base implementation without changes.
        /// </summary>
        internal override List<String> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, String esriShapeLengthField, String esriShapeAreaField) {
            return base.BuildSelectList(fieldMap, fields, dbFClass, idColumnOrdinal, geomColumnOrdinal, esriShapeLengthField, esriShapeAreaField);
        }

        /// <summary>
        /// Box columns are written with each row, and ordinary indexes are maintained by SQL Server
        /// as rows change, so there is nothing to rebuild. It always reports success.
        /// </summary>
        internal override bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope oldBounds, IEnvelope newBounds, bool showMsg = true) {
            return true;
        }

        /// <summary>
        /// Always returns null, so callers must handle a null reader. The same applies to
        /// FeatureCountBySrid below.
        /// </summary>
        internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass) {
            return null;
        }

        internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass) {
            return null;
        }

        /// <summary>
        /// Column order is: id NOT NULL, geometry, the mappable editable source fields, shape
        /// length/area by geometry type, edit-tracking columns, then the four box columns.
        /// Generated columns are added only when the source fields lack a field of that name, which
        /// avoids duplicate columns in CREATE TABLE. Default statements are appended to
        /// defaultCmds.
        /// </summary>
        protected override List<String> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<String> defaultCmds) {
            List<String> dbFields = new List<string>();
            string dbFieldType = null;
            dbFields.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
            dbFields.Add(string.Format("{0} {1} NULL", QuoteIdentifier(dbFClass.GeometryColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeGeometry, 0)));



            for (int i = 0; i < fields.FieldCount; i++) {
                IField f = fields.get_Field(i);

                dbFieldType = this.ConvertEsriToDbFieldType(f.Type, f.Length);
                // Source fields are skipped when they have no database type mapping, are geometry
                // (already added above) or are not editable.
                if (!string.IsNullOrEmpty(dbFieldType) && f.Type != esriFieldType.esriFieldTypeGeometry && f.Editable) {
                    dbFields.Add(QuoteIdentifier(f.Name) + " " + dbFieldType + " NULL");
                    string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, f);
                    if (!string.IsNullOrEmpty(defaultCmd)) {
                        defaultCmds.Add(defaultCmd);
                    }
                }
            }

            // Polylines get a length column. Polygons and multipatches get length and area
            // columns. Any other geometry type, such as points, gets neither.
            switch (dbFClass.GeometryType) {
                case esriGeometryType.esriGeometryPolyline:
                    if (fields.FindField(Resources.ShapeLengthColumn) == -1) {
                        dbFields.Add(QuoteIdentifier(Resources.ShapeLengthColumn) + " " + this.ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    }
                    break;
                case esriGeometryType.esriGeometryPolygon:
                case esriGeometryType.esriGeometryMultiPatch:
                    if (fields.FindField(Resources.ShapeLengthColumn) == -1) {
                        dbFields.Add(QuoteIdentifier(Resources.ShapeLengthColumn) + " " + this.ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    }
                    if (fields.FindField(Resources.ShapeAreaColumn) == -1) {
                        dbFields.Add(QuoteIdentifier(Resources.ShapeAreaColumn) + " " + this.ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0));
                    }
                    break;
            }

            // The edit-tracking columns use the class's default text and date types and are
            // nullable.
            if (fields.FindField(Resources.LastEditedByColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.LastEditedByColumn) + " " + this.DefaultTextFieldType + " NULL");
            }

            if (fields.FindField(Resources.LastEditedDateColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.LastEditedDateColumn) + " " + this.DefaultDateFieldType + " NULL");
            }

            if (fields.FindField(Resources.LockedByColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.LockedByColumn) + " " + this.DefaultTextFieldType + " NULL");
            }



            // The box columns are FLOAT so that Envelope can read them with GetDouble and
            // GetBoundingQuery can compare them numerically.
            if (fields.FindField(Resources.XMinColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.XMinColumn) + " FLOAT NULL");
            }
            if (fields.FindField(Resources.YMinColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.YMinColumn) + " FLOAT NULL");
            }
            if (fields.FindField(Resources.XMaxColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.XMaxColumn) + " FLOAT NULL");
            }
            if (fields.FindField(Resources.YMaxColumn) == -1) {
                dbFields.Add(QuoteIdentifier(Resources.YMaxColumn) + " FLOAT NULL");
            }

            return dbFields;
        }

        /// <summary>
        /// Parameters are collected into dbParameters in this order: geometry, edit-tracking,
        /// length/area, id, box values, then the remaining attributes. They are all attached to the
        /// command at the end. The dbParameters field list prevents an attribute loop entry from
        /// re-adding a column that is already set.
        /// </summary>
        protected override void AddParametersToFeatureCommand(
            ref SqlCommand cmd,
            DbParametersMssql dbParameters,
            DbFeatureClass dbFClass,
            IFeature feature,
            bool insertPK,
            object pkVal,
            string esriLengthField,
            string esriAreaField,
            bool insertLastEditedBy,
            bool insertLastEditedDate) {

            try {

                // The shape is converted to WKB using the feature class's spatial reference before
                // it is bound to the geometry column.
                dbParameters.AddParameter(QuoteIdentifier(dbFClass.GeometryColumn), CreateParameter(dbFClass.GeometryColumn, ShapeConversions.ConvertEsriGeometryToWkb(feature.Shape, dbFClass.SpatialReference), ""));

                if (insertLastEditedBy) {
                    dbParameters.AddParameter(QuoteIdentifier(Resources.LastEditedByColumn), CreateParameter(Resources.LastEditedByColumn, UserName, ""));
                }

                if (insertLastEditedDate) {
                    // DateTime.Now records local machine time, not UTC.
                    dbParameters.AddParameter(QuoteIdentifier(Resources.LastEditedDateColumn), CreateParameter(Resources.LastEditedDateColumn, DateTime.Now, ""));
                }

                // Length is written for polylines and polygons, and area for polygons only. Each
                // is written only when the caller passes the matching ESRI field name. Other shape
                // types add neither value.
                switch (feature.Shape.GeometryType) {
                    case esriGeometryType.esriGeometryPolyline:
                        if (esriLengthField != null) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.ShapeLengthColumn), CreateParameter(Resources.ShapeLengthColumn, ((IPolyline)feature.Shape).Length, ""));
                        }
                        break;
                    case esriGeometryType.esriGeometryPolygon:
                        if (esriLengthField != null) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.ShapeLengthColumn), CreateParameter(Resources.ShapeLengthColumn, ((IPolygon)feature.Shape).Length, ""));
                        }
                        if (esriAreaField != null) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.ShapeAreaColumn), CreateParameter(Resources.ShapeAreaColumn, ((IArea)feature.Shape).Area, ""));
                        }
                        break;
                }

                IFields fields = feature.Fields;
                // When a key must be inserted but none was supplied, the feature's OID is used if
                // it has one. A supplied pkVal is used as given. If neither case applies, no id
                // parameter is added.
                bool obtainPK = insertPK && pkVal == null;
                if (obtainPK && feature.HasOID) {
                    dbParameters.AddParameter(QuoteIdentifier(dbFClass.IdColumn), CreateParameter(dbFClass.IdColumn, feature.OID, ""));
                } else if (pkVal != null) {
                    dbParameters.AddParameter(QuoteIdentifier(dbFClass.IdColumn), CreateParameter(dbFClass.IdColumn, pkVal, ""));
                }

                // Box values come from the feature's envelope when the feature has no field of
                // that name. For example, a line from (1,2) to (4,6) gives XMin 1, YMin 2, XMax 4
                // and YMax 6. A feature that does have such a field is handled by the name match
                // inside the loop below.
                if (fields.FindField(Resources.XMinColumn) == -1) {
                    dbParameters.AddParameter(QuoteIdentifier(Resources.XMinColumn), CreateParameter(Resources.XMinColumn, feature.Shape.Envelope.XMin, ""));
                }
                if (fields.FindField(Resources.YMinColumn) == -1) {
                    dbParameters.AddParameter(QuoteIdentifier(Resources.YMinColumn), CreateParameter(Resources.YMinColumn, feature.Shape.Envelope.YMin, ""));
                }
                if (fields.FindField(Resources.XMaxColumn) == -1) {
                    dbParameters.AddParameter(QuoteIdentifier(Resources.XMaxColumn), CreateParameter(Resources.XMaxColumn, feature.Shape.Envelope.XMax, ""));
                }
                if (fields.FindField(Resources.YMaxColumn) == -1) {
                    dbParameters.AddParameter(QuoteIdentifier(Resources.YMaxColumn), CreateParameter(Resources.YMaxColumn, feature.Shape.Envelope.YMax, ""));
                }

                string fieldName = null;
                for (int i = 0; i < fields.FieldCount; i++) {
                    IField f = fields.get_Field(i);

                    // When the key is being obtained from the feature (insertPK true, pkVal null),
                    // field names are used as column names. In every other case, alias names are
                    // used.
                    fieldName = 
                        obtainPK ? 
                            f.Name 
                        : 
                            f.AliasName;

                    // An attribute is written only if it maps to a database type and is editable.
                    // It must also not be geometry or blob, not one of the ESRI length/area
                    // fields, and not already among the collected parameters.
                    if (!string.IsNullOrEmpty(this.ConvertEsriToDbFieldType(f.Type, f.Length))
                        && f.Editable
                        && f.Type != esriFieldType.esriFieldTypeGeometry
                        && f.Type != esriFieldType.esriFieldTypeBlob
                        && f.Name != esriLengthField
                        && f.Name != esriAreaField
                        && !dbParameters.FieldList.Contains(QuoteIdentifier(fieldName))
                    ) {

                        // A case-insensitive name match sends box columns to the envelope values
                        // rather than to the stored attribute, so the box always reflects the
                        // current shape.
                        if (fieldName.Equals(Resources.XMinColumn, StringComparison.CurrentCultureIgnoreCase)) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.XMinColumn), CreateParameter(Resources.XMinColumn, feature.Shape.Envelope.XMin, ""));
                        } else if (fieldName.Equals(Resources.YMinColumn, StringComparison.CurrentCultureIgnoreCase)) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.YMinColumn), CreateParameter(Resources.YMinColumn, feature.Shape.Envelope.YMin, ""));
                        } else if (fieldName.Equals(Resources.XMaxColumn, StringComparison.CurrentCultureIgnoreCase)) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.XMaxColumn), CreateParameter(Resources.XMaxColumn, feature.Shape.Envelope.XMax, ""));
                        } else if (fieldName.Equals(Resources.YMaxColumn, StringComparison.CurrentCultureIgnoreCase)) {
                            dbParameters.AddParameter(QuoteIdentifier(Resources.YMaxColumn), CreateParameter(Resources.YMaxColumn, feature.Shape.Envelope.YMax, ""));
                        } else {
                            // All other attributes take the feature's current value at field index
                            // i.
                            dbParameters.AddParameter(fieldName, CreateParameter(UnquoteIdentifier(fieldName), feature.get_Value(i), ""));
                        }
                    }
                }

                // The command arrives by ref, and all collected parameters are added to it at
                // once.
                cmd.Parameters.AddRange(dbParameters.Parameters);

            } catch {
                throw;
            }
        }

        /// <summary>
        /// A row's box overlaps the envelope unless it lies wholly left, right, below or above it.
        /// Placeholders {0} to {3} are the columns and {4} to {7} the envelope values. For example,
        /// with envelope (0,0)-(10,10), a row with XMin 12 fails the first test, while box
        /// (5,5,15,15) passes all four. Touching edges count as overlapping because the comparisons
        /// are strict. The invariant culture writes decimal points, not commas, into the inlined
        /// numbers.
        /// </summary>
        protected override string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass) {
            return string.Format(
                CultureInfo.InvariantCulture,
                "NOT {0} > {5} AND NOT {1} > {7} AND NOT {2} < {4} AND NOT {3} < {6}",
                QuoteIdentifier(Resources.XMinColumn),
                QuoteIdentifier(Resources.YMinColumn),
                QuoteIdentifier(Resources.XMaxColumn),
                QuoteIdentifier(Resources.YMaxColumn),
                envelope.XMin,
                envelope.XMax,
                envelope.YMin,
                envelope.YMax
            );
        }
    }
}
