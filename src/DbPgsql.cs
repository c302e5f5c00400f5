using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Npgsql;
using NpgsqlTypes;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This is the PostgreSQL back end. Geometry lives in PostGIS geometry columns typed with the
	/// feature class SRID, is written from WKB and read back as WKB. The metadata, domains and
	/// lookup tables have the same names and columns as on SQL Server, but for the case of the
	/// metadata extent columns (see ExtentColumn).
	/// </summary>
	internal class DbPgsql : DbBaseClass
	{
		#region Private constants and fields

		/// <summary>
		/// The system tables live in the schema every PostgreSQL database starts with.
		/// </summary>
		private const string _publicSchema = "public";

		/// <summary>
		/// This parses a view statement into its header and its SELECT. The header is optional, so
		/// a bare SELECT also matches, but text that starts like a header and cannot be read as
		/// one does not. Schema and name may be quoted, with doubled quotes inside.
		/// </summary>
		private static readonly Regex _viewDefinitionRegex = new Regex(
			@"^\s*(?:(?<Command>CREATE(?:\s+OR\s+REPLACE)?|ALTER)\s+VIEW\s+(?:(?<ViewSchema>""(?:[^""]|"""")+""|[^\s."";]+)\s*\.\s*)?(?<ViewName>""(?:[^""]|"""")+""|[^\s."";(]+)\s+AS\s+)?(?!(?:CREATE|ALTER)\b)(?<SelectStatement>\S.*?)\s*;?\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private ConnectionFile _connectionFile;
		private NpgsqlConnection _dbConnection;
		private NpgsqlTransaction _dbTransaction;
		private string _userDefaultSchema;

		#endregion

		#region Constructor

		internal DbPgsql(ConnectionFile connectionFile)
		{
			_connectionFile = connectionFile;
		}

		#endregion

		#region Protected properties

		/// <summary>
		/// A serial column takes its values from a sequence, so inserts without an id get the next
		/// one. DefaultTextFieldType reads back as a string field of length
		/// Resources.DefaultFieldLength, which is what the editing code looks for in LOCKED_BY and
		/// LAST_EDITED_BY.
		/// </summary>
		protected override string IdFieldType { get { return "serial"; } }
		protected override string DefaultTextFieldType { get { return TextFieldType + "(" + Resources.DefaultFieldLength + ")"; } }
		protected override string DefaultDateFieldType { get { return "timestamp"; } }
		protected override string GeometryFieldType { get { return "geometry"; } }
		protected override string TextFieldType { get { return "varchar"; } }
		protected override string XMLDataType { get { return "xml"; } }

		protected override string InvalidCharacters { get { return InvalidCharactersDictionary[GetType()].Value; } }
		protected override string InvalidStartingCharacters { get { return InvalidCharactersDictionary[GetType()].Key; } }

		#endregion

		#region Internal properties

		internal override string QuotePrefix { get { return "\""; } }

		internal override string QuoteSuffix { get { return "\""; } }

		internal override string SchemaSeparator { get { return "."; } }

		/// <summary>
		/// This is read once per instance and kept, so it also answers when the connection is
		/// closed; a closed connection gets a short-lived one of its own for the query.
		/// </summary>
		internal override string UserDefaultSchema
		{
			get
			{
				if (_userDefaultSchema == null)
				{
					if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
					{
						using (NpgsqlCommand cmd = CreateCommand("SELECT current_schema()"))
							_userDefaultSchema = Convert.ToString(cmd.ExecuteScalar());
					}
					else
					{
						using (NpgsqlConnection conn = new NpgsqlConnection(_connectionFile.ConnectionString))
						{
							conn.Open();
							using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT current_schema()", conn))
								_userDefaultSchema = Convert.ToString(cmd.ExecuteScalar());
						}
					}
				}
				return _userDefaultSchema;
			}
		}

		internal override string GlobalDefaultSchema { get { return _publicSchema; } }

		internal override string FeatureClassTableSchema { get { return _publicSchema; } }

		internal override string DomainsTableSchema { get { return _publicSchema; } }

		/// <summary>
		/// PostGIS keeps geometry_columns in the schema it is installed in, which is normally
		/// public.
		/// </summary>
		internal override string OgcMetadataTableSchema { get { return _publicSchema; } }

		internal override string IdColumnName { get { return "id"; } }

		internal override string GeometryColumnName { get { return "geom"; } }

		/// <summary>
		/// Locks and LAST_EDITED_BY carry the login of the connection file, which is also the
		/// PostgreSQL user the connection runs as.
		/// </summary>
		internal override string UserName { get { return _connectionFile.Username; } }

		internal override string FullUserName { get { return _connectionFile.Username; } }

		internal override bool CanBulkUpdate { get { return true; } }

		#endregion

		#region XML Metadata CRUD methods

		internal override string get_Metadata(string dbFeatureClassName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT {0} FROM {1} WHERE {2} = {3}",
				QuoteIdentifier(_featureClassMetadataColumn),
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				QuoteIdentifier(_featureClassNameColumn),
				ParameterName("name"))))
			{
				AddParameter(cmd, "name", dbFeatureClassName);
				object metadata = cmd.ExecuteScalar();
				return (metadata == null || metadata is DBNull) ? null : Convert.ToString(metadata);
			}
		}

		internal override void set_Metadata(string dbFeatureClassName, string metadata)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} = {2} WHERE {3} = {4}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				QuoteIdentifier(_featureClassMetadataColumn),
				ParameterName("metadata"),
				QuoteIdentifier(_featureClassNameColumn),
				ParameterName("name"))))
			{
				cmd.Parameters.AddWithValue(ParameterName("metadata"), NpgsqlDbType.Xml, (object)metadata ?? DBNull.Value);
				AddParameter(cmd, "name", dbFeatureClassName);
				cmd.ExecuteNonQuery();
			}
		}

		#endregion

		#region Connection- & Attachment CRUD

		/// <summary>
		/// Opening an open connection does nothing, and a closed one opens again, so one instance
		/// can be opened and closed as often as its callers like.
		/// </summary>
		internal override void OpenConnection()
		{
			if (_dbConnection == null)
				_dbConnection = new NpgsqlConnection(_connectionFile.ConnectionString);
			if (_dbConnection.State != ConnectionState.Open)
				_dbConnection.Open();
		}

		/// <summary>
		/// Closing rolls back a transaction still open on the connection, so the transaction field
		/// is cleared with it.
		/// </summary>
		internal override void CloseConnection()
		{
			if (_dbConnection != null && _dbConnection.State != ConnectionState.Closed)
				_dbConnection.Close();
			_dbTransaction = null;
		}

		#endregion

		#region Database CRUD

		/// <summary>
		/// This builds a field from one row of TableColumns and needs no connection. Column types
		/// that cannot be read and written back through the host's field types give null, and the
		/// caller skips the column; so does bytea, which the cursor never fills, lest a save write
		/// null over the data.
		/// </summary>
		internal override IField GetField(DataRow dr)
		{
			esriFieldType fieldType;
			switch (Convert.ToString(dr["DATA_TYPE"]))
			{
				case "int2":
					fieldType = esriFieldType.esriFieldTypeSmallInteger;
					break;
				case "int4":
					fieldType = esriFieldType.esriFieldTypeInteger;
					break;
				case "float4":
					fieldType = esriFieldType.esriFieldTypeSingle;
					break;
				// 64-bit integers have no host field type of their own, so they are read as doubles.
				case "int8":
				case "float8":
				case "numeric":
					fieldType = esriFieldType.esriFieldTypeDouble;
					break;
				case "varchar":
				case "bpchar":
				case "text":
					fieldType = esriFieldType.esriFieldTypeString;
					break;
				case "date":
				case "timestamp":
				case "timestamptz":
					fieldType = esriFieldType.esriFieldTypeDate;
					break;
				case "uuid":
					fieldType = esriFieldType.esriFieldTypeGUID;
					break;
				default:
					return null;
			}

			IFieldEdit2 field = new FieldClass();
			field.Name = Convert.ToString(dr["COLUMN_NAME"]);
			field.AliasName = field.Name;
			field.Type = fieldType;
			// A string column without a length limit (text, or varchar with no length) gets the
			// largest length the host allows.
			if (fieldType == esriFieldType.esriFieldTypeString)
				field.Length = dr["CHARACTER_MAXIMUM_LENGTH"] is DBNull ? int.MaxValue : Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]);
			field.IsNullable = Convert.ToString(dr["IS_NULLABLE"]) == "YES";
			string defaultValue = GetColumnDefault(dr["COLUMN_DEFAULT"] is DBNull ? null : Convert.ToString(dr["COLUMN_DEFAULT"]));
			if (defaultValue != null)
				field.DefaultValue = defaultValue;
			return field;
		}

		/// <summary>
		/// Strings with a length become varchar of that length, and without one unlimited varchar.
		/// Raster and XML fields have no column type here and give null, so callers skip them.
		/// </summary>
		internal override string ConvertEsriToDbFieldType(esriFieldType fieldType, int fieldLength)
		{
			switch (fieldType)
			{
				case esriFieldType.esriFieldTypeSmallInteger:
					return "smallint";
				case esriFieldType.esriFieldTypeInteger:
				case esriFieldType.esriFieldTypeOID:
					return "integer";
				case esriFieldType.esriFieldTypeSingle:
					return "real";
				case esriFieldType.esriFieldTypeDouble:
					return "double precision";
				case esriFieldType.esriFieldTypeString:
					return fieldLength > 0 ? string.Format("varchar({0})", fieldLength) : TextFieldType;
				case esriFieldType.esriFieldTypeDate:
					return DefaultDateFieldType;
				case esriFieldType.esriFieldTypeGeometry:
					return GeometryFieldType;
				case esriFieldType.esriFieldTypeBlob:
					return "bytea";
				case esriFieldType.esriFieldTypeGUID:
				case esriFieldType.esriFieldTypeGlobalID:
					return "uuid";
				default:
					return null;
			}
		}

		/// <summary>
		/// The extent comes from the geometries themselves. An empty table, or one whose extent
		/// has no area, gives the domain of the feature class spatial reference, as on SQL Server.
		/// </summary>
		internal override IEnvelope Envelope(DbFeatureClass dbFClass)
		{
			IEnvelope esriEnvelope = new EnvelopeClass();
			if (_dbConnection != null && _dbConnection.State == ConnectionState.Open)
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT ST_XMin(e), ST_YMin(e), ST_XMax(e), ST_YMax(e) FROM (SELECT ST_Extent({0}) AS e FROM {1}) x",
					QuoteIdentifier(dbFClass.GeometryColumn),
					QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true))))
				using (NpgsqlDataReader dr = cmd.ExecuteReader())
				{
					// ST_Extent over no rows gives one row of NULLs.
					if (dr.Read() && !dr.IsDBNull(0))
					{
						esriEnvelope.XMin = dr.GetDouble(0);
						esriEnvelope.YMin = dr.GetDouble(1);
						esriEnvelope.XMax = dr.GetDouble(2);
						esriEnvelope.YMax = dr.GetDouble(3);
					}
				}
			}
			if (esriEnvelope.IsEmpty || esriEnvelope.XMin >= esriEnvelope.XMax || esriEnvelope.YMin >= esriEnvelope.YMax)
			{
				double xMin = 0, xMax = 0, yMin = 0, yMax = 0;
				dbFClass.SpatialReference.GetDomain(out xMin, out xMax, out yMin, out yMax);
				esriEnvelope.XMin = xMin;
				esriEnvelope.YMin = yMin;
				esriEnvelope.XMax = xMax;
				esriEnvelope.YMax = yMax;
			}
			return esriEnvelope;
		}

		/// <summary>
		/// A GiST index grows with the data, so there is nothing to rebuild after editing.
		/// </summary>
		internal override bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope oldBounds, IEnvelope newBounds, bool showMsg = true)
		{
			return true;
		}

		/// <summary>
		/// The view holds one row per column of the table or view, in column order. DATA_TYPE is
		/// the PostgreSQL type name (int4, varchar, geometry...), which GetField reads.
		/// </summary>
		internal override DataView TableColumns(DbFeatureClass dbFClass)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format(
				"SELECT column_name AS \"COLUMN_NAME\", udt_name AS \"DATA_TYPE\", character_maximum_length AS \"CHARACTER_MAXIMUM_LENGTH\", " +
				"is_nullable AS \"IS_NULLABLE\", column_default AS \"COLUMN_DEFAULT\" " +
				"FROM information_schema.columns WHERE table_schema = {0} AND table_name = {1} ORDER BY ordinal_position",
				ParameterName("schemaName"), ParameterName("tableName"))))
			{
				AddParameter(cmd, "schemaName", CatalogName(dbFClass.DataSourceSchema));
				AddParameter(cmd, "tableName", CatalogName(dbFClass.DataSource));
				return FillTable(cmd).DefaultView;
			}
		}

		internal override int FeatureCount(DbFeatureClass dbFClass)
		{
			try
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT COUNT(*) FROM {0}", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true))))
					return Convert.ToInt32(cmd.ExecuteScalar());
			}
			catch
			{
				return -1;
			}
		}

		/// <summary>
		/// The type names lose PostGIS's "ST_" prefix, so they read like SQL Server's
		/// (MultiPolygon, Point...). The caller closes the reader.
		/// </summary>
		internal override IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass)
		{
			NpgsqlCommand cmd = CreateCommand(string.Format("SELECT substr(ST_GeometryType({0}), 4) AS \"STGeometryType\", COUNT(*) AS \"count\" FROM {1} GROUP BY 1",
				QuoteIdentifier(dbFClass.GeometryColumn), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)));
			return cmd.ExecuteReader();
		}

		internal override IDataReader FeatureCountBySrid(DbFeatureClass dbFClass)
		{
			NpgsqlCommand cmd = CreateCommand(string.Format("SELECT ST_SRID({0}) AS \"STSrid\", COUNT(*) AS \"count\" FROM {1} GROUP BY 1",
				QuoteIdentifier(dbFClass.GeometryColumn), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)));
			return cmd.ExecuteReader();
		}

		internal override List<string> DatasetNames()
		{
			List<string> names = new List<string>();
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT {0} FROM {1} ORDER BY {0}",
				QuoteIdentifier(_featureClassNameColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true))))
			using (NpgsqlDataReader dr = cmd.ExecuteReader())
			{
				while (dr.Read())
					names.Add(dr.GetString(0));
			}
			return names;
		}

		/// <summary>
		/// The name may come bare or as the host's dataset name, qualified with the database; a
		/// DbFeatureClass strips the qualification the way it added it. Null means no feature
		/// class of that name is registered.
		/// </summary>
		internal override DbFeatureClass DatasetDetails(string dbFeatureClassName)
		{
			DbFeatureClass dbFClass = new DbFeatureClass(_connectionFile);
			dbFClass.Name = dbFeatureClassName;
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT {0},{1},{2},{3},{4},{5},{6},{7},{8} FROM {9} WHERE {1} = {10}",
				QuoteIdentifier(_featureClassDataSourceSchemaColumn),
				QuoteIdentifier(_featureClassNameColumn),
				QuoteIdentifier(_featureClassEditingGroupColumn),
				QuoteIdentifier(_featureClassDataSourceColumn),
				QuoteIdentifier(_featureClassDataSourceTypeColumn),
				QuoteIdentifier(_featureClassIdColumnColumn),
				QuoteIdentifier(_featureClassGeometryColumnColumn),
				QuoteIdentifier(_featureClassSpatialReferenceColumn),
				QuoteIdentifier(_featureClassGeometryTypeColumn),
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				ParameterName("name"))))
			{
				AddParameter(cmd, "name", dbFClass.UnqualifiedName);
				using (NpgsqlDataReader dr = cmd.ExecuteReader())
				{
					if (!dr.Read())
						return null;

					// The schema goes first, as the Name and DataSource setters qualify against it.
					dbFClass.DataSourceSchema = Convert.ToString(dr[0]);
					dbFClass.Name = Convert.ToString(dr[1]);
					dbFClass.EditingGroup = Convert.ToString(dr[2]);
					dbFClass.DataSource = Convert.ToString(dr[3]);
					dbFClass.DataSourceType = ConvertDataSourceTypeToDataSourceEnum(Convert.ToString(dr[4]));
					dbFClass.IdColumn = Convert.ToString(dr[5]);
					dbFClass.GeometryColumn = Convert.ToString(dr[6]);
					dbFClass.SpatialReference = ConvertSridToSpatialReference(dr.IsDBNull(7) ? 0 : Convert.ToInt32(dr[7]));
					dbFClass.GeometryType = ConvertStringToEsriGeometryType(Convert.ToString(dr[8]));
					dbFClass.SpatialIndexName = SpatialIndexName(dbFClass);
				}
			}
			return dbFClass;
		}

		/// <summary>
		/// Any database that answers postgis_version() is a PostGIS database. Without PostGIS the
		/// query fails and its NpgsqlException reaches the caller as it is.
		/// </summary>
		internal override DatabaseType DatabaseType()
		{
			using (NpgsqlCommand cmd = CreateCommand("SELECT postgis_version()"))
				cmd.ExecuteScalar();
			return Seldanix.GISquirrel.DatabaseType.PostGis;
		}

		/// <summary>
		/// The select list comes from BuildSelectList. OID -1 means no id filter, a null envelope
		/// no spatial filter; the envelope is taken to be in the feature class SRID. The reader
		/// stays open on this connection until the caller closes it.
		/// </summary>
		internal override IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields, IEnvelope envelope, int OID, string whereClause)
		{
			SqlSelectStatement sql = new SqlSelectStatement();
			sql.AppendSelectString(string.Format("SELECT {0} FROM {1}", string.Join(",", dbSelectFields.ToArray()), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)));
			NpgsqlCommand cmd = CreateCommand(string.Empty);
			if (envelope != null)
			{
				sql.AppendWhereClause(string.Format("ST_Intersects({0}, ST_MakeEnvelope({1}, {2}, {3}, {4}, {5}))", QuoteIdentifier(dbFClass.GeometryColumn),
					ParameterName("xMin"), ParameterName("yMin"), ParameterName("xMax"), ParameterName("yMax"), ParameterName("srid")));
				AddParameter(cmd, "xMin", envelope.XMin);
				AddParameter(cmd, "yMin", envelope.YMin);
				AddParameter(cmd, "xMax", envelope.XMax);
				AddParameter(cmd, "yMax", envelope.YMax);
				AddParameter(cmd, "srid", dbFClass.SpatialReference.FactoryCode);
			}
			if (OID != -1)
			{
				sql.AppendWhereClause(string.Format("{0} = {1}", QuoteIdentifier(dbFClass.IdColumn), ParameterName("oid")));
				AddParameter(cmd, "oid", OID);
			}
			// The host's where clause is SQL in its own right; it is wrapped so an OR inside it
			// stays within its own parentheses.
			if (!string.IsNullOrEmpty(whereClause))
				sql.AppendWhereClause("(" + whereClause + ")");
			cmd.CommandText = sql.ToString();
			return cmd.ExecuteReader();
		}

		/// <summary>
		/// With cleanMetadata the feature class rows in the metadata and domains tables go too
		/// (and the geometry_columns row where that is a table this code keeps). Lookup tables
		/// stay, as other feature classes may share them.
		/// </summary>
		internal override void DeleteTable(string schemaName, string tableName, bool cleanMetadata)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("DROP TABLE {0}", QualifyTableName(schemaName, tableName, true))))
				cmd.ExecuteNonQuery();
			if (!cleanMetadata)
				return;

			string metadataTable = QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true);
			string whereDataSource = string.Format("{0} = {1} AND {2} = {3}",
				QuoteIdentifier(_featureClassDataSourceSchemaColumn), ParameterName("schemaName"),
				QuoteIdentifier(_featureClassDataSourceColumn), ParameterName("tableName"));
			if (ObjectExistsTransaction(ObjectTypes.Table, DomainsTableSchema, DomainsTableName))
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1} IN (SELECT {2} FROM {3} WHERE {4})",
					QualifyTableName(DomainsTableSchema, DomainsTableName, true), QuoteIdentifier(_domainFeatureClassNameColumn),
					QuoteIdentifier(_featureClassNameColumn), metadataTable, whereDataSource)))
				{
					AddParameter(cmd, "schemaName", schemaName);
					AddParameter(cmd, "tableName", tableName);
					cmd.ExecuteNonQuery();
				}
			}
			using (NpgsqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1}", metadataTable, whereDataSource)))
			{
				AddParameter(cmd, "schemaName", schemaName);
				AddParameter(cmd, "tableName", tableName);
				cmd.ExecuteNonQuery();
			}
			if (MaintainOgcTable())
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE f_table_schema = {1} AND f_table_name = {2}",
					QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true), ParameterName("schemaName"), ParameterName("tableName"))))
				{
					AddParameter(cmd, "schemaName", CatalogName(schemaName));
					AddParameter(cmd, "tableName", CatalogName(tableName));
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// One row per feature class, keyed by its name; the extent columns are named as ExtentColumn
		/// says.
		/// </summary>
		internal override void CreateMetadataTable()
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format(
				"CREATE TABLE {0} ({1} varchar({2}) NOT NULL PRIMARY KEY, {3} varchar({4}) NULL, {5} varchar({6}) NULL, {7} varchar({8}) NULL, {9} varchar({10}) NULL, " +
				"{11} varchar({12}) NULL, {13} varchar({14}) NULL, {15} varchar({16}) NULL, {17} integer NULL, " +
				"{18} double precision NULL, {19} double precision NULL, {20} double precision NULL, {21} double precision NULL, {22} {23} NULL)",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				QuoteIdentifier(_featureClassNameColumn), _featureClassNameColumnMaxLength,
				QuoteIdentifier(_featureClassEditingGroupColumn), _featureClassEditingGroupColumnMaxLength,
				QuoteIdentifier(_featureClassDataSourceSchemaColumn), _featureClassDataSourceSchemaColumnMaxLength,
				QuoteIdentifier(_featureClassDataSourceColumn), _featureClassDataSourceColumnMaxLength,
				QuoteIdentifier(_featureClassDataSourceTypeColumn), _featureClassDataSourceTypeColumnMaxLength,
				QuoteIdentifier(_featureClassIdColumnColumn), _featureClassIdColumnColumnMaxLength,
				QuoteIdentifier(_featureClassGeometryColumnColumn), _featureClassGeometryColumnColumnMaxLength,
				QuoteIdentifier(_featureClassGeometryTypeColumn), _featureClassGeometryTypeColumnMaxLength,
				QuoteIdentifier(_featureClassSpatialReferenceColumn),
				ExtentColumn(_featureClassXMinColumnColumn),
				ExtentColumn(_featureClassYMinColumnColumn),
				ExtentColumn(_featureClassXMaxColumnColumn),
				ExtentColumn(_featureClassYMaxColumnColumn),
				QuoteIdentifier(_featureClassMetadataColumn), XMLDataType)))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// One row per field with a domain. Type and policies are stored as enum names without
		/// their prefix and checked against the lists EsriEnumToList gives. The range bounds are
		/// numeric, which holds date ticks exactly as well as fractions.
		/// </summary>
		internal override void CreateDomainsTable()
		{
			string domainType = QuoteIdentifier(_domainTypeColumn);
			string splitPolicy = QuoteIdentifier(_domainSplitPolicyColumn);
			string mergePolicy = QuoteIdentifier(_domainMergePolicyColumn);
			using (NpgsqlCommand cmd = CreateCommand(string.Format(
				"CREATE TABLE {0} ({1} varchar({2}) NOT NULL, {3} varchar({4}) NOT NULL, {5} varchar({6}) NOT NULL CHECK ({5} IN ({7})), " +
				"{8} numeric NULL, {9} numeric NULL, {10} varchar({11}) NULL, " +
				"{12} varchar({13}) NULL CHECK ({12} IN ({14})), {15} varchar({16}) NULL CHECK ({15} IN ({17})), PRIMARY KEY ({1}, {3}))",
				QualifyTableName(DomainsTableSchema, DomainsTableName, true),
				QuoteIdentifier(_domainFeatureClassNameColumn), _featureClassNameColumnMaxLength,
				QuoteIdentifier(_domainColumnNameColumn), _domainColumnNameColumnMaxLength,
				domainType, _domainTypeColumnMaxLength, EsriEnumToList<esriDomainType>(),
				QuoteIdentifier(_rangeDomainMinValueColumn),
				QuoteIdentifier(_rangeDomainMaxValueColumn),
				QuoteIdentifier(_lutNameColumn), _lutNameColumnMaxLength,
				splitPolicy, _domainSplitPolicyColumnMaxLength, EsriEnumToList<esriSplitPolicyType>(),
				mergePolicy, _domainMergePolicyColumnMaxLength, EsriEnumToList<esriMergePolicyType>())))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// PostGIS supplies geometry_columns itself (a view since PostGIS 2), so there is never a
		/// table to create here.
		/// </summary>
		internal override void CreateMetadataTableOgc(bool silent = true)
		{
		}

		/// <summary>
		/// Creates the table, its primary key and column defaults, and optionally its spatial index,
		/// inside the caller's transaction or else one of its own.
		/// </summary>
		internal override void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true)
		{
			if (_dbConnection == null || _dbConnection.State != ConnectionState.Open)
				return;

			List<string> defaultCmds = new List<string>();
			List<string> fieldDefs = GetListOfDbCreateTableFields(_connectionFile, dbFClass, geoFeatureLayer.FeatureClass.Fields, ref defaultCmds);
			bool beginTransaction = _dbTransaction == null;
			if (beginTransaction)
				_dbTransaction = _dbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
			try
			{
				string tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
				using (NpgsqlCommand cmd = CreateCommand(string.Format("CREATE TABLE {0} ({1})", tableName, string.Join(",", fieldDefs.ToArray()))))
				{
					cmd.ExecuteNonQuery();
					cmd.CommandText = string.Format("ALTER TABLE {0} ADD PRIMARY KEY ({1})", tableName, QuoteIdentifier(dbFClass.IdColumn));
					cmd.ExecuteNonQuery();
					foreach (string defaultCmd in defaultCmds)
					{
						cmd.CommandText = defaultCmd;
						cmd.ExecuteNonQuery();
					}
				}
				IEnvelope envelope = new EnvelopeClass();
				if (createSpatialIndex && !CreateSpatialIndex(dbFClass, ref envelope, showMsg))
					throw new Exception("Failed to create spatial index.");
				if (beginTransaction)
				{
					_dbTransaction.Commit();
					_dbTransaction = null;
				}
			}
			catch
			{
				if (beginTransaction)
				{
					_dbTransaction.Rollback();
					_dbTransaction = null;
				}
				throw;
			}
		}

		/// <summary>
		/// A GiST index needs no extent, so the envelope is left as it is. Failure gives false, not
		/// an exception.
		/// </summary>
		internal override bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true)
		{
			try
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("CREATE INDEX {0} ON {1} USING GIST ({2})",
					QuoteIdentifier(SpatialIndexName(dbFClass)),
					QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
					QuoteIdentifier(dbFClass.GeometryColumn))))
				{
					// Indexing a large table can take far longer than an ordinary command.
					cmd.CommandTimeout = 1800;
					cmd.ExecuteNonQuery();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// A lookup table holds one coded value per row, with its name and its place in the list.
		/// </summary>
		internal override bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType)
		{
			try
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("CREATE TABLE {0} ({1} {2} NOT NULL PRIMARY KEY, {3} varchar({4}) NOT NULL, {5} integer NOT NULL)",
					QualifyTableName(schemaName, lutName, true),
					QuoteIdentifier(_codedDomainValueColumn), ConvertEsriToDbFieldType(fieldType, _codedDomainValueColumnMaxLength),
					QuoteIdentifier(_codedDomainNameColumn), _codedDomainNameColumnMaxLength,
					QuoteIdentifier(_codedDomainSortOrderColumn))))
				{
					cmd.ExecuteNonQuery();
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// This looks at lutName and then lutName_1, lutName_2... while such tables exist, and
		/// returns true with lutName set to the first one that holds exactly the codes and names of
		/// the new domain, in order. False means none matches.
		/// </summary>
		internal override bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string schemaName, ref string lutName, bool showMsg)
		{
			string candidate = lutName;
			for (int i = 1; ObjectExistsTransaction(ObjectTypes.Table, schemaName, candidate); i++)
			{
				List<KeyValuePair<string, string>> codes = new List<KeyValuePair<string, string>>();
				using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT {0}, {1} FROM {2} ORDER BY {3}",
					QuoteIdentifier(_codedDomainValueColumn), QuoteIdentifier(_codedDomainNameColumn),
					QualifyTableName(schemaName, candidate, true), QuoteIdentifier(_codedDomainSortOrderColumn))))
				using (NpgsqlDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
						codes.Add(new KeyValuePair<string, string>(Convert.ToString(dr[0], CultureInfo.InvariantCulture), Convert.ToString(dr[1])));
				}
				bool same = codes.Count == newCodedDomain.CodeCount;
				for (int j = 0; same && j < codes.Count; j++)
					same = codes[j].Key == Convert.ToString(newCodedDomain.get_Value(j), CultureInfo.InvariantCulture) && codes[j].Value == newCodedDomain.get_Name(j);
				if (same)
				{
					lutName = candidate;
					return true;
				}
				candidate = lutName + "_" + i;
			}
			return false;
		}

		/// <summary>
		/// Each field with a domain gets a row in the domains table. A coded domain's values go to
		/// a lookup table, an identical existing one being reused; a range domain keeps its bounds
		/// in the row, dates as UTC ticks. Any failure gives false.
		/// </summary>
		internal override bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true)
		{
			try
			{
				IFields fields = fLayer.FeatureClass.Fields;
				for (int i = 0; i < fields.FieldCount; i++)
				{
					IField field = fields.get_Field(i);
					IDomain domain = field.Domain;
					if (domain == null)
						continue;

					object minValue = DBNull.Value;
					object maxValue = DBNull.Value;
					string lutName = null;
					ICodedValueDomain codedDomain = domain as ICodedValueDomain;
					IRangeDomain rangeDomain = domain as IRangeDomain;
					if (codedDomain != null)
					{
						lutName = LutNameFromDomainName(domain.Name);
						if (!IsSameDomain(field, fLayer.FeatureClass, codedDomain, dbFClass.DataSourceSchema, ref lutName, showMsg))
						{
							lutName = GetUniqueTableName(dbFClass.DataSourceSchema, lutName);
							if (!CreateLookupTable(dbFClass.DataSourceSchema, lutName, field.Type))
								return false;
							for (int j = 0; j < codedDomain.CodeCount; j++)
							{
								using (NpgsqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}, {2}, {3}) VALUES ({4}, {5}, {6})",
									QualifyTableName(dbFClass.DataSourceSchema, lutName, true),
									QuoteIdentifier(_codedDomainValueColumn), QuoteIdentifier(_codedDomainNameColumn), QuoteIdentifier(_codedDomainSortOrderColumn),
									ParameterName("value"), ParameterName("name"), ParameterName("sortOrder"))))
								{
									AddParameter(cmd, "value", codedDomain.get_Value(j));
									AddParameter(cmd, "name", codedDomain.get_Name(j));
									AddParameter(cmd, "sortOrder", j);
									cmd.ExecuteNonQuery();
								}
							}
						}
					}
					else if (rangeDomain != null)
					{
						if (field.Type == esriFieldType.esriFieldTypeDate)
						{
							minValue = TimeZoneInfo.ConvertTimeToUtc(Convert.ToDateTime(rangeDomain.MinValue)).Ticks;
							maxValue = TimeZoneInfo.ConvertTimeToUtc(Convert.ToDateTime(rangeDomain.MaxValue)).Ticks;
						}
						else
						{
							minValue = rangeDomain.MinValue;
							maxValue = rangeDomain.MaxValue;
						}
					}
					else
						continue;

					using (NpgsqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}) VALUES ({9}, {10}, {11}, {12}, {13}, {14}, {15}, {16})",
						QualifyTableName(DomainsTableSchema, DomainsTableName, true),
						QuoteIdentifier(_domainFeatureClassNameColumn), QuoteIdentifier(_domainColumnNameColumn), QuoteIdentifier(_domainTypeColumn),
						QuoteIdentifier(_rangeDomainMinValueColumn), QuoteIdentifier(_rangeDomainMaxValueColumn), QuoteIdentifier(_lutNameColumn),
						QuoteIdentifier(_domainSplitPolicyColumn), QuoteIdentifier(_domainMergePolicyColumn),
						ParameterName("featureClassName"), ParameterName("columnName"), ParameterName("domainType"), ParameterName("minValue"),
						ParameterName("maxValue"), ParameterName("lutName"), ParameterName("splitPolicy"), ParameterName("mergePolicy"))))
					{
						AddParameter(cmd, "featureClassName", dbFClass.UnqualifiedName);
						AddParameter(cmd, "columnName", field.Name);
						AddParameter(cmd, "domainType", EsriEnumValueToName<esriDomainType>(codedDomain != null ? esriDomainType.esriDTCodedValue : esriDomainType.esriDTRange));
						cmd.Parameters.AddWithValue(ParameterName("minValue"), NpgsqlDbType.Numeric, minValue);
						cmd.Parameters.AddWithValue(ParameterName("maxValue"), NpgsqlDbType.Numeric, maxValue);
						AddParameter(cmd, "lutName", lutName);
						AddParameter(cmd, "splitPolicy", EsriEnumValueToName<esriSplitPolicyType>(domain.SplitPolicy));
						AddParameter(cmd, "mergePolicy", EsriEnumValueToName<esriMergePolicyType>(domain.MergePolicy));
						cmd.ExecuteNonQuery();
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The names are looked up as QuoteIdentifier would refer to them, so a name that is folded
		/// to lower case when the table is created is found again by its original spelling.
		/// </summary>
		internal override bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName)
		{
			string relationKinds;
			switch (objType)
			{
				case ObjectTypes.Table:
					relationKinds = "'r','p'";
					break;
				case ObjectTypes.View:
					relationKinds = "'v','m'";
					break;
				default:
					relationKinds = "'r','p','v','m'";
					break;
			}
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT COUNT(*) FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
				"WHERE n.nspname = {0} AND c.relname = {1} AND c.relkind IN ({2})", ParameterName("schemaName"), ParameterName("objectName"), relationKinds)))
			{
				AddParameter(cmd, "schemaName", CatalogName(objectSchema));
				AddParameter(cmd, "objectName", CatalogName(objectName));
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		internal override string LutNameFromDomainName(string domainName)
		{
			return FormatTableName(_lutNamePrefix + domainName, true);
		}

		/// <summary>
		/// The schemas a user can put tables in, system schemas left out; SCHEMA_NAME is the
		/// primary key.
		/// </summary>
		internal override DataTable GetSchemas()
		{
			using (NpgsqlCommand cmd = CreateCommand("SELECT nspname AS \"SCHEMA_NAME\" FROM pg_catalog.pg_namespace " +
				"WHERE nspname NOT LIKE 'pg\\_%' AND nspname <> 'information_schema' ORDER BY nspname"))
			{
				DataTable schemas = FillTable(cmd);
				schemas.PrimaryKey = new DataColumn[] { schemas.Columns["SCHEMA_NAME"] };
				return schemas;
			}
		}

		/// <summary>
		/// Tables and views both, as a feature class may be either.
		/// </summary>
		internal override DataTable GetTables(string schemaName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT c.relname AS \"TABLE_NAME\" FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
				"WHERE n.nspname = {0} AND c.relkind IN ('r','p','v','m') ORDER BY c.relname", ParameterName("schemaName"))))
			{
				AddParameter(cmd, "schemaName", CatalogName(schemaName));
				return FillTable(cmd);
			}
		}

		/// <summary>
		/// SPECIAL_COLUMN marks geometry columns "geometry" and 32-bit and smaller integer columns
		/// "Id". INDEX_TYPE orders the id candidates: 0 for the primary key, 1 for a unique index of
		/// its own, 2 for another index of its own, 3 for none. A missing table gives no rows.
		/// </summary>
		internal override DataTable GetColumns(string schemaName, string tableName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT a.attname AS \"COLUMN_NAME\", " +
				"CASE WHEN t.typname = 'geometry' THEN 'geometry' WHEN t.typname IN ('int2','int4') THEN 'Id' ELSE '' END AS \"SPECIAL_COLUMN\", " +
				"COALESCE((SELECT MIN(CASE WHEN i.indisprimary THEN 0 WHEN i.indisunique THEN 1 ELSE 2 END) FROM pg_catalog.pg_index i " +
				"WHERE i.indrelid = c.oid AND i.indnatts = 1 AND i.indkey[0] = a.attnum), 3) AS \"INDEX_TYPE\" " +
				"FROM pg_catalog.pg_attribute a JOIN pg_catalog.pg_class c ON c.oid = a.attrelid JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
				"JOIN pg_catalog.pg_type t ON t.oid = a.atttypid " +
				"WHERE n.nspname = {0} AND c.relname = {1} AND a.attnum > 0 AND NOT a.attisdropped ORDER BY a.attnum",
				ParameterName("schemaName"), ParameterName("tableName"))))
			{
				AddParameter(cmd, "schemaName", CatalogName(schemaName));
				AddParameter(cmd, "tableName", CatalogName(tableName));
				return FillTable(cmd);
			}
		}

		/// <summary>
		/// The name itself when free, else the first of name_1, name_2... that is.
		/// </summary>
		internal override string GetUniqueTableName(string schemaName, string tableName)
		{
			string uniqueName = tableName;
			for (int i = 1; ObjectExistsTransaction(ObjectTypes.Both, schemaName, uniqueName); i++)
				uniqueName = tableName + "_" + i;
			return uniqueName;
		}

		/// <summary>
		/// An identifier already in quotes, or none at all, comes back as it is. Any other is
		/// quoted, with quotes inside doubled; unless PreserveIdentifierCase is set it is
		/// lower-cased first, as PostgreSQL does with unquoted names.
		/// </summary>
		internal override string QuoteIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier) || identifier.Length > 1 && identifier.StartsWith(QuotePrefix) && identifier.EndsWith(QuoteSuffix))
				return identifier;
			if (!Settings.Default.PreserveIdentifierCase)
				identifier = identifier.ToLowerInvariant();
			return QuotePrefix + identifier.Replace(QuoteSuffix, QuoteSuffix + QuoteSuffix) + QuoteSuffix;
		}

		internal override string UnquoteIdentifier(string identifier)
		{
			if (identifier != null && identifier.Length > 1 && identifier.StartsWith(QuotePrefix) && identifier.EndsWith(QuoteSuffix))
				return identifier.Substring(QuotePrefix.Length, identifier.Length - QuotePrefix.Length - QuoteSuffix.Length).Replace(QuoteSuffix + QuoteSuffix, QuoteSuffix);
			return identifier;
		}

		/// <summary>
		/// The statement runs in a transaction that is always rolled back, so a valid CREATE VIEW
		/// leaves no view behind. The database's error text comes back, or null when it is valid.
		/// </summary>
		internal override string VerifySyntax(string sql)
		{
			using (NpgsqlTransaction transaction = _dbConnection.BeginTransaction())
			{
				try
				{
					using (NpgsqlCommand cmd = new NpgsqlCommand(ToPostgresViewStatement(sql), _dbConnection, transaction))
					{
						cmd.CommandTimeout = Settings.Default.CommandTimeout;
						cmd.ExecuteNonQuery();
					}
					return null;
				}
				catch (PostgresException ex)
				{
					return ex.Message;
				}
				finally
				{
					transaction.Rollback();
				}
			}
		}

		/// <summary>
		/// The SQL is a full view statement, or a bare SELECT that is given a CREATE VIEW header
		/// from viewSchema and viewName. The database's error text comes back, or null on success.
		/// </summary>
		internal override string CreateView(string sql, string viewSchema, string viewName)
		{
			List<SqlViewStatementElement> elements = AnalyzeViewDefinition(sql);
			if (elements != null && string.IsNullOrEmpty(GetViewDefinitionElement("Command", elements)))
				sql = string.Format("CREATE VIEW {0} AS {1}", QualifyTableName(viewSchema, viewName, true), sql);
			try
			{
				using (NpgsqlCommand cmd = CreateCommand(ToPostgresViewStatement(sql)))
					cmd.ExecuteNonQuery();
				return null;
			}
			catch (PostgresException ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// PostgreSQL keeps only a view's query, so the CREATE VIEW header is put back in front of
		/// it. Null means there is no such view.
		/// </summary>
		internal override string GetViewDefinition(string viewSchema, string viewName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT pg_catalog.pg_get_viewdef(c.oid, true) FROM pg_catalog.pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace " +
				"WHERE n.nspname = {0} AND c.relname = {1} AND c.relkind IN ('v','m')", ParameterName("schemaName"), ParameterName("viewName"))))
			{
				AddParameter(cmd, "schemaName", CatalogName(viewSchema));
				AddParameter(cmd, "viewName", CatalogName(viewName));
				object definition = cmd.ExecuteScalar();
				if (definition == null || definition is DBNull)
					return null;
				return string.Format("CREATE VIEW {0} AS\n{1}", QualifyTableName(viewSchema, viewName, true), Convert.ToString(definition).Trim().TrimEnd(';'));
			}
		}

		#region View Definition element handlers

		/// <summary>
		/// The elements are always Command, ViewSchema, ViewName and SelectStatement, in that
		/// order; the first three are empty for a bare SELECT. Schema and name are unquoted. Text
		/// that is neither a view statement nor a query gives null.
		/// </summary>
		internal override List<SqlViewStatementElement> AnalyzeViewDefinition(string sql)
		{
			if (sql == null)
				return null;
			Match match = _viewDefinitionRegex.Match(sql);
			if (!match.Success)
				return null;
			return new List<SqlViewStatementElement>
			{
				new SqlViewStatementElement("Command", Regex.Replace(match.Groups["Command"].Value, @"\s+", " ").ToUpperInvariant()),
				new SqlViewStatementElement("ViewSchema", UnquoteIdentifier(match.Groups["ViewSchema"].Value)),
				new SqlViewStatementElement("ViewName", UnquoteIdentifier(match.Groups["ViewName"].Value)),
				new SqlViewStatementElement("SelectStatement", match.Groups["SelectStatement"].Value)
			};
		}

		/// <summary>
		/// A null newSchema or newName keeps the element's value. Without a command or a view name
		/// the result is the SELECT alone.
		/// </summary>
		internal override string ComposeViewDefinition(ref List<SqlViewStatementElement> viewStatementElements, string newSchema, string newName)
		{
			if (viewStatementElements == null)
				return null;
			if (newSchema != null)
				SetViewDefinitionElement("ViewSchema", newSchema, ref viewStatementElements);
			if (newName != null)
				SetViewDefinitionElement("ViewName", newName, ref viewStatementElements);

			string command = GetViewDefinitionElement("Command", viewStatementElements);
			string viewName = GetViewDefinitionElement("ViewName", viewStatementElements);
			string selectStatement = GetViewDefinitionElement("SelectStatement", viewStatementElements);
			if (string.IsNullOrEmpty(command) || string.IsNullOrEmpty(viewName))
				return selectStatement;
			return string.Format("{0} VIEW {1} AS {2}", command, QualifyTableName(GetViewDefinitionElement("ViewSchema", viewStatementElements), viewName, true), selectStatement);
		}

		internal override string GetViewDefinitionElement(string name, List<SqlViewStatementElement> viewStatementElements)
		{
			if (viewStatementElements == null)
				return null;
			foreach (SqlViewStatementElement element in viewStatementElements)
			{
				if (element.Name == name)
					return element.Value;
			}
			return null;
		}

		internal override void SetViewDefinitionElement(string name, string newValue, ref List<SqlViewStatementElement> viewStatementElements)
		{
			if (viewStatementElements == null)
				return;
			int index = viewStatementElements.FindIndex(e => e.Name == name);
			if (index != -1)
				viewStatementElements[index] = new SqlViewStatementElement(name, newValue);
		}

		#endregion

		#endregion

		#region DB Update CRUD

		/// <summary>
		/// A serial column takes explicit ids without being switched; switching off moves its
		/// sequence past the highest id, so later inserts do not collide with imported ids.
		/// </summary>
		internal override void AutoIncrementPk(DbFeatureClass dbFClass, bool value)
		{
			if (value)
				return;
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT setval(pg_get_serial_sequence({0}, {1}), COALESCE(MAX({2}), 0) + 1, false) FROM {3}",
				ParameterName("tableName"), ParameterName("columnName"), QuoteIdentifier(dbFClass.IdColumn), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true))))
			{
				AddParameter(cmd, "tableName", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true));
				AddParameter(cmd, "columnName", CatalogName(dbFClass.IdColumn));
				cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// tableName null means the feature class table; otherwise it names one of the tables from
		/// CreateBulkUpdateTables.
		/// </summary>
		internal override void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Empty))
			{
				List<string> columns = new List<string>();
				List<string> values = new List<string>();
				AddParametersToFeatureCommand(cmd, columns, values, dbFClass, feature, insertPk, pkVal, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
				cmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
					tableName ?? QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
					string.Join(",", columns.ToArray()), string.Join(",", values.ToArray()));
				cmd.ExecuteNonQuery();
			}
		}

		internal override void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Empty))
			{
				List<string> columns = new List<string>();
				List<string> values = new List<string>();
				AddParametersToFeatureCommand(cmd, columns, values, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
				cmd.CommandText = string.Format("UPDATE {0} SET {1} WHERE {2} = {3}",
					tableName ?? QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true),
					string.Join(",", columns.Select((c, i) => c + "=" + values[i]).ToArray()),
					QuoteIdentifier(dbFClass.IdColumn), ParameterName("id"));
				AddParameter(cmd, "id", id);
				cmd.ExecuteNonQuery();
			}
		}

		internal override void DeleteFeature(DbFeatureClass dbFClass, int id)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1} = {2}",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(dbFClass.IdColumn), ParameterName("id"))))
			{
				AddParameter(cmd, "id", id);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The extent stored is the one Envelope gives, so a new empty table records its spatial
		/// reference domain.
		/// </summary>
		internal override void InsertFeatureClass(DbFeatureClass dbFClass)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				string.Join(",", FeatureClassColumns()),
				string.Join(",", FeatureClassColumns().Select((c, i) => ParameterName("p" + i)).ToArray()))))
			{
				AddFeatureClassParameters(cmd, dbFClass);
				cmd.ExecuteNonQuery();
			}
			if (MaintainOgcTable())
			{
				using (NpgsqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} (f_table_catalog, f_table_schema, f_table_name, f_geometry_column, coord_dimension, srid, type) VALUES ({1}, {2}, {3}, {4}, {5}, {6}, {7})",
					QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true), ParameterName("catalog"), ParameterName("schemaName"), ParameterName("tableName"),
					ParameterName("geometryColumn"), ParameterName("coordDimension"), ParameterName("srid"), ParameterName("geometryType"))))
				{
					AddParameter(cmd, "catalog", string.Empty);
					AddParameter(cmd, "schemaName", CatalogName(dbFClass.DataSourceSchema));
					AddParameter(cmd, "tableName", CatalogName(dbFClass.DataSource));
					AddParameter(cmd, "geometryColumn", CatalogName(dbFClass.GeometryColumn));
					AddParameter(cmd, "coordDimension", dbFClass.CoordDimension);
					AddParameter(cmd, "srid", dbFClass.SpatialReference.FactoryCode);
					AddParameter(cmd, "geometryType", dbFClass.GeometryTypeStringOgc);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Only the details go: the metadata row and its domain rows; the table and its data stay.
		/// </summary>
		internal override void DeleteFeatureClass(string dbFeatureClassName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1} = {2}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), QuoteIdentifier(_featureClassNameColumn), ParameterName("originalName"))))
			{
				AddParameter(cmd, "originalName", dbFeatureClassName);
				cmd.ExecuteNonQuery();
				if (ObjectExistsTransaction(ObjectTypes.Table, DomainsTableSchema, DomainsTableName))
				{
					cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2}", QualifyTableName(DomainsTableSchema, DomainsTableName, true), QuoteIdentifier(_domainFeatureClassNameColumn), ParameterName("originalName"));
					cmd.ExecuteNonQuery();
				}
			}
		}

		internal override void UpdateFeatureClass(DbFeatureClass dbFClass, string originalFeatureClassName)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} WHERE {2} = {3}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				string.Join(",", FeatureClassColumns().Select((c, i) => c + "=" + ParameterName("p" + i)).ToArray()),
				QuoteIdentifier(_featureClassNameColumn), ParameterName("originalName"))))
			{
				AddFeatureClassParameters(cmd, dbFClass);
				AddParameter(cmd, "originalName", originalFeatureClassName);
				cmd.ExecuteNonQuery();
			}
		}

		internal override int CountFeatureClass(DbFeatureClass dbFClass)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE {1} = {2}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), QuoteIdentifier(_featureClassNameColumn), ParameterName("name"))))
			{
				AddParameter(cmd, "name", dbFClass.UnqualifiedName);
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}

		/// <summary>
		/// Every metadata row, the columns named as in the typed table.
		/// </summary>
		internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable()
		{
			DbFeatureClassDataSet.DbFeatureClassDataTable table = new DbFeatureClassDataSet.DbFeatureClassDataTable();
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT {0} AS \"Name\", {1} AS \"EditingGroup\", {2} AS \"DataSourceSchema\", {3} AS \"DataSource\", {4} AS \"DataSourceType\", " +
				"{5} AS \"IdColumn\", {6} AS \"GeometryColumn\", {7} AS \"GeometryType\", {8} AS \"Srid\", {9} AS \"XMin\", {10} AS \"YMin\", {11} AS \"XMax\", {12} AS \"YMax\" FROM {13} ORDER BY {0}",
				QuoteIdentifier(_featureClassNameColumn), QuoteIdentifier(_featureClassEditingGroupColumn), QuoteIdentifier(_featureClassDataSourceSchemaColumn),
				QuoteIdentifier(_featureClassDataSourceColumn), QuoteIdentifier(_featureClassDataSourceTypeColumn), QuoteIdentifier(_featureClassIdColumnColumn),
				QuoteIdentifier(_featureClassGeometryColumnColumn), QuoteIdentifier(_featureClassGeometryTypeColumn), QuoteIdentifier(_featureClassSpatialReferenceColumn),
				ExtentColumn(_featureClassXMinColumnColumn), ExtentColumn(_featureClassYMinColumnColumn), ExtentColumn(_featureClassXMaxColumnColumn),
				ExtentColumn(_featureClassYMaxColumnColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true))))
			using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd))
			{
				adapter.Fill(table);
			}
			return table;
		}

		/// <summary>
		/// The given ids are locked for this user, except those another user holds. The result is
		/// the number of those ids now locked by this user.
		/// </summary>
		internal override int LockSelectedFeatures(DbFeatureClass dbFClass, string strFeatureList)
		{
			int[] ids = strFeatureList.Split(',').Select(id => int.Parse(id.Trim(), CultureInfo.InvariantCulture)).ToArray();
			using (NpgsqlCommand cmd = CreateCommand(LockStatement(dbFClass) + string.Format(" AND {0} = ANY({1})", QuoteIdentifier(dbFClass.IdColumn), ParameterName("ids"))))
			{
				AddParameter(cmd, "userName", UserName);
				AddParameter(cmd, "ids", ids);
				return cmd.ExecuteNonQuery();
			}
		}

		internal override int LockAllFeatures(DbFeatureClass dbFClass)
		{
			using (NpgsqlCommand cmd = CreateCommand(LockStatement(dbFClass)))
			{
				AddParameter(cmd, "userName", UserName);
				return cmd.ExecuteNonQuery();
			}
		}

		internal override void UnlockUsersFeatures(DbFeatureClass dbFClass)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} = NULL WHERE {1} = {2}",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Resources.LockedByColumn), ParameterName("userName"))))
			{
				AddParameter(cmd, "userName", UserName);
				cmd.ExecuteNonQuery();
			}
		}

		internal override DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass)
		{
			if (ObjectExistsTransaction(ObjectTypes.Table, dbFClass.DataSourceSchema, dbFClass.DataSource))
				return DbFeatureClass.DataSourceTypeEnum.Table;
			if (ObjectExistsTransaction(ObjectTypes.View, dbFClass.DataSourceSchema, dbFClass.DataSource))
				return DbFeatureClass.DataSourceTypeEnum.View;
			return DbFeatureClass.DataSourceTypeEnum.Unknown;
		}

		#endregion

		#region Tranaction methods

		internal override void BeginTransaction(IsolationLevel isolationLevel, bool commitPrevious)
		{
			if (commitPrevious)
				CommitTransaction();
			_dbTransaction = _dbConnection.BeginTransaction(isolationLevel);
		}

		internal override void CommitTransaction()
		{
			if (_dbTransaction != null)
			{
				_dbTransaction.Commit();
				_dbTransaction = null;
			}
		}

		/// <summary>
		/// Rolling back with no transaction open does nothing; callers roll back after a commit
		/// that was followed by a failure.
		/// </summary>
		internal override void RollbackTransaction()
		{
			if (_dbTransaction != null)
			{
				_dbTransaction.Rollback();
				_dbTransaction = null;
			}
		}

		#endregion

		#region Other methods

		/// <summary>
		/// This turns a column default from the catalogue into the value a field shows: a quoted
		/// string without its quotes and cast, or a number. Any other expression (a sequence, a
		/// function call) gives null.
		/// </summary>
		internal override string GetColumnDefault(string getSchemaDefault)
		{
			if (string.IsNullOrEmpty(getSchemaDefault))
				return null;
			Match match = Regex.Match(getSchemaDefault, @"^'((?:[^']|'')*)'(?:::[\w\s]+)?$");
			if (match.Success)
				return match.Groups[1].Value.Replace("''", "'");
			match = Regex.Match(getSchemaDefault, @"^\(?(-?[0-9]+(?:\.[0-9]+)?(?:[eE][-+]?[0-9]+)?)\)?(?:::[\w\s]+)?$");
			if (match.Success)
				return match.Groups[1].Value;
			return null;
		}

		/// <summary>
		/// This gives the statement that sets a field's default on the new table, or null when the
		/// field has none. A DDL statement takes no parameters, so the value is written as a
		/// literal: numbers in invariant form, anything else as a quoted string.
		/// </summary>
		internal override string SetColumnDefault(string tableSchema, string tableName, IField field)
		{
			object defaultValue = field.DefaultValue;
			if (defaultValue == null || defaultValue is DBNull)
				return null;
			string literal;
			if (defaultValue is DateTime)
				literal = "'" + ((DateTime)defaultValue).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
			else if (defaultValue is string)
				literal = "'" + ((string)defaultValue).Replace("'", "''") + "'";
			else
				literal = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
			return string.Format("ALTER TABLE {0} ALTER COLUMN {1} SET DEFAULT {2}", QualifyTableName(tableSchema, tableName, true), QuoteIdentifier(field.Name), literal);
		}

		/// <summary>
		/// A table or view is editable when the database can insert into it and the user may
		/// insert, update and delete.
		/// </summary>
		internal override bool IsUpdatable(string schemaName, string objectName, ref string reason)
		{
			using (NpgsqlCommand cmd = CreateCommand(string.Format("SELECT is_insertable_into, has_table_privilege({0}, 'INSERT') AND has_table_privilege({0}, 'UPDATE') AND has_table_privilege({0}, 'DELETE') " +
				"FROM information_schema.tables WHERE table_schema = {1} AND table_name = {2}",
				ParameterName("qualifiedName"), ParameterName("schemaName"), ParameterName("objectName"))))
			{
				AddParameter(cmd, "qualifiedName", QualifyTableName(schemaName, objectName, true));
				AddParameter(cmd, "schemaName", CatalogName(schemaName));
				AddParameter(cmd, "objectName", CatalogName(objectName));
				using (NpgsqlDataReader dr = cmd.ExecuteReader())
				{
					if (!dr.Read())
					{
						reason = string.Format("{0} was not found in the database.", QualifyTableName(schemaName, objectName, true));
						return false;
					}
					if (Convert.ToString(dr[0]) != "YES")
					{
						reason = string.Format("The database cannot insert into {0}.", QualifyTableName(schemaName, objectName, true));
						return false;
					}
					if (!dr.GetBoolean(1))
					{
						reason = string.Format("{0} may not insert, update and delete in {1}.", UserName, QualifyTableName(schemaName, objectName, true));
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The command gets a connection of its own, not yet open; the caller opens and closes it.
		/// </summary>
		internal override bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter)
		{
			NpgsqlCommand cmd = new NpgsqlCommand(commandText, new NpgsqlConnection(connFile.ConnectionString));
			cmd.CommandTimeout = Settings.Default.CommandTimeout;
			command = cmd;
			adapter = new NpgsqlDataAdapter(cmd);
			return true;
		}

		/// <summary>
		/// The name comes back unquoted, invalid characters replaced when asked, and lower-cased
		/// unless PreserveIdentifierCase is set.
		/// </summary>
		internal override string FormatColumnName(string identifier, bool sanitize = true)
		{
			if (sanitize)
				identifier = SanitizeObjectName(identifier);
			return Settings.Default.PreserveIdentifierCase ? identifier : identifier.ToLowerInvariant();
		}

		internal override string FormatTableName(string identifier, bool sanitize = true)
		{
			return FormatColumnName(identifier, sanitize);
		}

		/// <summary>
		/// This splits database.schema.table at the dots outside quotes; missing leading parts come
		/// back empty.
		/// </summary>
		internal override void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName)
		{
			string[] parts = Regex.Split(fullName, @"\.(?=(?:[^""]*""[^""]*"")*[^""]*$)");
			tableName = parts[parts.Length - 1];
			ownerName = parts.Length > 1 ? parts[parts.Length - 2] : string.Empty;
			dbName = parts.Length > 2 ? parts[parts.Length - 3] : string.Empty;
		}

		internal override string QualifyTableName(string schema, string table, bool quote = true)
		{
			string qualifiedName = quote ? QuoteIdentifier(table) : table;
			if (!string.IsNullOrEmpty(schema))
				qualifiedName = (quote ? QuoteIdentifier(schema) : schema) + SchemaSeparator + qualifiedName;
			return qualifiedName;
		}

		internal override string QualifyColumnName(string schema, string table, string column, bool quote = true)
		{
			return QualifyTableName(schema, table, quote) + SchemaSeparator + (quote ? QuoteIdentifier(column) : column);
		}

		internal override string ParameterName(string name)
		{
			return "@" + name;
		}

		/// <summary>
		/// Columns as ReadData expects them: the id first, the geometry as WKB second, every other
		/// field by its alias. A two-element field map means all fields; otherwise -1 leaves a
		/// field out.
		/// </summary>
		internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
		{
			List<string> selectFields = new List<string>();
			for (int j = 0; j < Convert.ToInt32(fieldMap.GetLongLength(0)); j++)
			{
				IField esriField = fields.get_Field(j);
				if (fieldMap.Length == 2 || !fieldMap.GetValue(j).Equals(-1))
				{
					if (j == idColumnOrdinal)
						selectFields.Add(QuoteIdentifier(dbFClass.IdColumn));
					else if (j == geomColumnOrdinal)
						selectFields.Add(string.Format("ST_AsBinary({0}) AS {0}", QuoteIdentifier(dbFClass.GeometryColumn)));
					else
						selectFields.Add(QuoteIdentifier(esriField.AliasName));
				}
			}
			return selectFields;
		}

		/// <summary>
		/// The three tables are empty copies of the feature class table's columns, without its
		/// constraints, that vanish when the transaction ends; the caller must have one open. The
		/// names come back quoted.
		/// </summary>
		internal override void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable)
		{
			insertTmpTable = CreateBulkUpdateTable(dbFClass, "insert");
			updateTmpTable = CreateBulkUpdateTable(dbFClass, "update");
			deleteTmpTable = CreateBulkUpdateTable(dbFClass, "delete");
		}

		/// <summary>
		/// This applies the rows of the three tables to the feature class table: inserts get new
		/// ids, updates overwrite the columns the template feature has by id, and deletes remove
		/// by id. With unlockFeatures this user's locks are released afterwards.
		/// </summary>
		internal override void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature, string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			string tableName = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
			string idColumn = QuoteIdentifier(dbFClass.IdColumn);
			List<string> columns = BulkUpdateColumns(dbFClass, feature, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
			List<string> assignments = columns.Select(c => c + " = u." + c).ToList();
			using (NpgsqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}) SELECT {1} FROM {2}", tableName, string.Join(",", columns.ToArray()), insertTmpTable)))
			{
				cmd.ExecuteNonQuery();
				cmd.CommandText = string.Format("UPDATE {0} AS t SET {1} FROM {2} AS u WHERE t.{3} = u.{3}", tableName, string.Join(",", assignments.ToArray()), updateTmpTable, idColumn);
				cmd.ExecuteNonQuery();
				cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} IN (SELECT {1} FROM {2})", tableName, idColumn, deleteTmpTable);
				cmd.ExecuteNonQuery();
			}
			if (unlockFeatures)
				UnlockUsersFeatures(dbFClass);
		}

		/// <summary>
		/// Column definitions in this order: id, geometry typed with the feature class SRID, the
		/// editable fields, then SHAPE_LENGTH, SHAPE_AREA, LAST_EDITED_BY, LAST_EDITED_DATE and
		/// LOCKED_BY where the source does not have them already.
		/// </summary>
		protected override List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds)
		{
			List<string> defs = new List<string>();
			defs.Add(string.Format("{0} {1} NOT NULL", QuoteIdentifier(dbFClass.IdColumn), IdFieldType));
			defs.Add(string.Format("{0} {1}({2},{3}) NULL", QuoteIdentifier(dbFClass.GeometryColumn), GeometryFieldType, PostgisGeometryType(dbFClass.GeometryType), dbFClass.SpatialReference.FactoryCode));
			for (int i = 0; i < fields.FieldCount; i++)
			{
				IField esriField = fields.get_Field(i);
				string spec = ConvertEsriToDbFieldType(esriField.Type, esriField.Length);
				if (!string.IsNullOrEmpty(spec) && esriField.Type != esriFieldType.esriFieldTypeGeometry && esriField.Editable)
				{
					defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(esriField.Name), spec));
					string defaultCmd = SetColumnDefault(dbFClass.DataSourceSchema, dbFClass.DataSource, esriField);
					if (!string.IsNullOrEmpty(defaultCmd))
						defaultCmds.Add(defaultCmd);
				}
			}
			switch (dbFClass.GeometryType)
			{
				case esriGeometryType.esriGeometryPolyline:
					if (fields.FindField(Resources.ShapeLengthColumn) == -1)
						defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
					break;
				case esriGeometryType.esriGeometryPolygon:
					if (fields.FindField(Resources.ShapeLengthColumn) == -1)
						defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeLengthColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
					if (fields.FindField(Resources.ShapeAreaColumn) == -1)
						defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.ShapeAreaColumn), ConvertEsriToDbFieldType(esriFieldType.esriFieldTypeDouble, 0)));
					break;
			}
			if (fields.FindField(Resources.LastEditedByColumn) == -1)
				defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LastEditedByColumn), DefaultTextFieldType));
			if (fields.FindField(Resources.LastEditedDateColumn) == -1)
				defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LastEditedDateColumn), DefaultDateFieldType));
			if (fields.FindField(Resources.LockedByColumn) == -1)
				defs.Add(string.Format("{0} {1} NULL", QuoteIdentifier(Resources.LockedByColumn), DefaultTextFieldType));
			return defs;
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Every command runs on this instance's connection, in its transaction when one is open,
		/// with the configured timeout.
		/// </summary>
		private NpgsqlCommand CreateCommand(string commandText)
		{
			NpgsqlCommand cmd = _dbConnection.CreateCommand();
			cmd.CommandText = commandText;
			cmd.CommandTimeout = Settings.Default.CommandTimeout;
			if (_dbTransaction != null)
				cmd.Transaction = _dbTransaction;
			return cmd;
		}

		private void AddParameter(NpgsqlCommand cmd, string name, object value)
		{
			cmd.Parameters.AddWithValue(ParameterName(name), value ?? DBNull.Value);
		}

		private DataTable FillTable(NpgsqlCommand cmd)
		{
			DataTable table = new DataTable();
			using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(cmd))
				adapter.Fill(table);
			return table;
		}

		/// <summary>
		/// This is the name as the catalogue holds it: what QuoteIdentifier refers to, unquoted.
		/// </summary>
		private string CatalogName(string identifier)
		{
			return UnquoteIdentifier(QuoteIdentifier(identifier));
		}

		private string SpatialIndexName(DbFeatureClass dbFClass)
		{
			return CatalogName(dbFClass.DataSource) + "_" + CatalogName(dbFClass.GeometryColumn) + "_gist";
		}

		/// <summary>
		/// Lines and polygons are always written as their multi types, so the columns are typed
		/// that way.
		/// </summary>
		private string PostgisGeometryType(esriGeometryType geometryType)
		{
			switch (geometryType)
			{
				case esriGeometryType.esriGeometryPoint:
					return "Point";
				case esriGeometryType.esriGeometryMultipoint:
					return "MultiPoint";
				case esriGeometryType.esriGeometryPolyline:
					return "MultiLineString";
				case esriGeometryType.esriGeometryPolygon:
					return "MultiPolygon";
				default:
					return "Geometry";
			}
		}

		/// <summary>
		/// The OGC rows are kept only when the option asks for it and geometry_columns is a plain
		/// table, as before PostGIS 2; the view of later versions keeps itself.
		/// </summary>
		private bool MaintainOgcTable()
		{
			return Settings.Default.MaintainOgcMetadata && ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable);
		}

		/// <summary>
		/// PostgreSQL reserves xmin and xmax as system column names, quoted or not, so the four
		/// extent columns of the metadata table are named in upper case.
		/// </summary>
		private string ExtentColumn(string name)
		{
			return QuotePrefix + name.ToUpperInvariant() + QuoteSuffix;
		}

		/// <summary>
		/// These are the metadata columns, quoted, that InsertFeatureClass and UpdateFeatureClass
		/// write; AddFeatureClassParameters gives their values in the same order.
		/// </summary>
		private string[] FeatureClassColumns()
		{
			return new string[] { QuoteIdentifier(_featureClassNameColumn), QuoteIdentifier(_featureClassEditingGroupColumn), QuoteIdentifier(_featureClassDataSourceSchemaColumn),
				QuoteIdentifier(_featureClassDataSourceColumn), QuoteIdentifier(_featureClassDataSourceTypeColumn), QuoteIdentifier(_featureClassIdColumnColumn),
				QuoteIdentifier(_featureClassGeometryColumnColumn), QuoteIdentifier(_featureClassGeometryTypeColumn), QuoteIdentifier(_featureClassSpatialReferenceColumn),
				ExtentColumn(_featureClassXMinColumnColumn), ExtentColumn(_featureClassYMinColumnColumn), ExtentColumn(_featureClassXMaxColumnColumn), ExtentColumn(_featureClassYMaxColumnColumn) };
		}

		/// <summary>
		/// Each value goes in as parameter p0, p1... after its column in FeatureClassColumns.
		/// </summary>
		private void AddFeatureClassParameters(NpgsqlCommand cmd, DbFeatureClass dbFClass)
		{
			IEnvelope envelope = Envelope(dbFClass);
			object[] values = new object[] { dbFClass.UnqualifiedName, dbFClass.EditingGroup, dbFClass.DataSourceSchema, dbFClass.DataSource,
				ConvertDataSourceEnumToString(dbFClass.DataSourceType), dbFClass.IdColumn, dbFClass.GeometryColumn, dbFClass.GeometryTypeString,
				dbFClass.SpatialReference.FactoryCode, envelope.XMin, envelope.YMin, envelope.XMax, envelope.YMax };
			for (int i = 0; i < values.Length; i++)
				AddParameter(cmd, "p" + i, values[i]);
		}

		/// <summary>
		/// This locks for this user every row that nobody else holds; unlocked rows have NULL or
		/// an empty string in LOCKED_BY.
		/// </summary>
		private string LockStatement(DbFeatureClass dbFClass)
		{
			return string.Format("UPDATE {0} SET {1} = {2} WHERE ({1} IS NULL OR {1} = '' OR {1} = {2})",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Resources.LockedByColumn), ParameterName("userName"));
		}

		/// <summary>
		/// This adds one parameter for a column and the value expression that reads it.
		/// </summary>
		private void AddFeatureParameter(NpgsqlCommand cmd, List<string> columns, List<string> values, string column, object value, string valueFormat)
		{
			string parameterName = ParameterName("p" + cmd.Parameters.Count);
			columns.Add(QuoteIdentifier(column));
			values.Add(string.Format(valueFormat, parameterName));
			cmd.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
		}

		/// <summary>
		/// The geometry comes first, as WKB given the feature class SRID, then the id, the editing
		/// columns and length and area, then the other fields. When the id is the feature's own
		/// OID the feature comes from the source layer and its fields are matched by name;
		/// otherwise by alias, which the edit copy sets to the column names.
		/// </summary>
		private void AddParametersToFeatureCommand(NpgsqlCommand cmd, List<string> columns, List<string> values, DbFeatureClass dbFClass, IFeature feature, bool insertPK, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			AddFeatureParameter(cmd, columns, values, dbFClass.GeometryColumn, ShapeConversions.ConvertEsriGeometryToWkb(feature.Shape, dbFClass.SpatialReference), "ST_GeomFromWKB({0}, " + ParameterName("srid") + ")");
			AddParameter(cmd, "srid", dbFClass.SpatialReference.FactoryCode);
			bool autoIncrementStart = insertPK && pkVal == null;
			if (autoIncrementStart && feature.HasOID)
				AddFeatureParameter(cmd, columns, values, dbFClass.IdColumn, feature.OID, "{0}");
			else if (pkVal != null)
				AddFeatureParameter(cmd, columns, values, dbFClass.IdColumn, pkVal, "{0}");
			if (insertLastEditedBy)
				AddFeatureParameter(cmd, columns, values, Resources.LastEditedByColumn, UserName, "{0}");
			if (insertLastEditedDate)
				AddFeatureParameter(cmd, columns, values, Resources.LastEditedDateColumn, DateTime.Now, "{0}");
			switch (feature.Shape.GeometryType)
			{
				case esriGeometryType.esriGeometryPolyline:
					if (esriLengthField != null)
						AddFeatureParameter(cmd, columns, values, Resources.ShapeLengthColumn, ((IPolyline)feature.Shape).Length, "{0}");
					break;
				case esriGeometryType.esriGeometryPolygon:
					if (esriLengthField != null)
						AddFeatureParameter(cmd, columns, values, Resources.ShapeLengthColumn, ((IPolygon)feature.Shape).Length, "{0}");
					if (esriAreaField != null)
						AddFeatureParameter(cmd, columns, values, Resources.ShapeAreaColumn, ((IArea)feature.Shape).Area, "{0}");
					break;
			}
			IFields fields = feature.Fields;
			for (int i = 0; i < fields.FieldCount; i++)
			{
				IField field = fields.get_Field(i);
				string fieldName = autoIncrementStart ? field.Name : field.AliasName;
				if (!string.IsNullOrEmpty(ConvertEsriToDbFieldType(field.Type, field.Length)) && field.Editable && field.Type != esriFieldType.esriFieldTypeGeometry &&
					field.Type != esriFieldType.esriFieldTypeOID && !field.Name.Equals(esriLengthField) && !field.Name.Equals(esriAreaField) && !columns.Contains(QuoteIdentifier(fieldName)))
				{
					object value = feature.get_Value(i);
					// The host gives GUIDs as strings in braces; the uuid column takes a Guid.
					if ((field.Type == esriFieldType.esriFieldTypeGUID || field.Type == esriFieldType.esriFieldTypeGlobalID) && value is string)
						value = new Guid((string)value);
					AddFeatureParameter(cmd, columns, values, fieldName, value, "{0}");
				}
			}
		}

		/// <summary>
		/// These are the columns that InsertFeature writes for features like the template, with
		/// the same flags, minus the id.
		/// </summary>
		private List<string> BulkUpdateColumns(DbFeatureClass dbFClass, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			List<string> columns = new List<string>();
			columns.Add(QuoteIdentifier(dbFClass.GeometryColumn));
			if (insertLastEditedBy)
				columns.Add(QuoteIdentifier(Resources.LastEditedByColumn));
			if (insertLastEditedDate)
				columns.Add(QuoteIdentifier(Resources.LastEditedDateColumn));
			if ((dbFClass.GeometryType == esriGeometryType.esriGeometryPolyline || dbFClass.GeometryType == esriGeometryType.esriGeometryPolygon) && esriLengthField != null)
				columns.Add(QuoteIdentifier(Resources.ShapeLengthColumn));
			if (dbFClass.GeometryType == esriGeometryType.esriGeometryPolygon && esriAreaField != null)
				columns.Add(QuoteIdentifier(Resources.ShapeAreaColumn));
			IFields fields = feature.Fields;
			for (int i = 0; i < fields.FieldCount; i++)
			{
				IField field = fields.get_Field(i);
				if (!string.IsNullOrEmpty(ConvertEsriToDbFieldType(field.Type, field.Length)) && field.Editable && field.Type != esriFieldType.esriFieldTypeGeometry &&
					field.Type != esriFieldType.esriFieldTypeOID && !field.Name.Equals(esriLengthField) && !field.Name.Equals(esriAreaField) &&
					!columns.Contains(QuoteIdentifier(field.AliasName)) && !QuoteIdentifier(field.AliasName).Equals(QuoteIdentifier(dbFClass.IdColumn)))
					columns.Add(QuoteIdentifier(field.AliasName));
			}
			return columns;
		}

		private string CreateBulkUpdateTable(DbFeatureClass dbFClass, string kind)
		{
			string tableName = QuoteIdentifier(string.Format("gisq_{0}_{1}", kind, Guid.NewGuid().ToString("N")));
			using (NpgsqlCommand cmd = CreateCommand(string.Format("CREATE TEMP TABLE {0} ON COMMIT DROP AS SELECT * FROM {1} WITH NO DATA",
				tableName, QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true))))
			{
				cmd.ExecuteNonQuery();
			}
			return tableName;
		}

		/// <summary>
		/// PostgreSQL has no ALTER VIEW ... AS, so that form becomes CREATE OR REPLACE VIEW.
		/// </summary>
		private string ToPostgresViewStatement(string sql)
		{
			return Regex.Replace(sql, @"^\s*ALTER\s+VIEW\s+", "CREATE OR REPLACE VIEW ", RegexOptions.IgnoreCase);
		}

		#endregion
	}
}
