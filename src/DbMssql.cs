using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
	/// <summary>
	/// This is the SQL Server back end shared by DbMssqlSpatial and DbMssqlNonSpatial. It holds
	/// the connection and transaction, the metadata, domain and lookup tables, feature reads and
	/// writes and the identifier rules; the subclasses supply only what depends on how geometry is
	/// stored. Identifiers are bracket-quoted, values are passed as @ parameters, and every command
	/// enlists in the open transaction, if any.
	/// </summary>
	internal abstract class DbMssql : DbBaseClass
	{
		#region Private constants

		/// <summary>
		/// Every SQL Server database has the dbo schema, so the metadata, domains and OGC tables
		/// live there.
		/// </summary>
		private const string _dboSchema = "dbo";

		/// <summary>
		/// These name the temporary bulk update tables. A GUID is appended, so the tables of one
		/// save never meet those of another on the same connection.
		/// </summary>
		private const string _insertTmpTablePrefix = "#GISquirrelInsert_";
		private const string _updateTmpTablePrefix = "#GISquirrelUpdate_";
		private const string _deleteTmpTablePrefix = "#GISquirrelDelete_";

		/// <summary>
		/// This matches a full CREATE or ALTER VIEW statement. Comments before it, which the server
		/// keeps in a stored definition, are skipped. Schema and view name may be bracket-quoted;
		/// an optional column list and WITH options come before AS, and everything after AS is the
		/// SELECT statement.
		/// </summary>
		private static readonly Regex _viewDefinitionRegex = new Regex(
			@"^\s*(?:(?:--[^\r\n]*|/\*.*?\*/)\s*)*(?<Command>CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+VIEW\s+" +
			@"(?:(?<ViewSchema>\[(?:[^\]]|\]\])+\]|[^\s.\[\]()]+)\s*\.\s*)?" +
			@"(?<ViewName>\[(?:[^\]]|\]\])+\]|[^\s.\[\]()]+)" +
			@"(?<Columns>\s*\([^)]*\))?" +
			@"(?<Options>\s+WITH\s+[\w\s,]+?)?" +
			@"\s+AS\s+(?<SelectStatement>.*)$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);

		/// <summary>
		/// This tells a statement that begins like a view header, so one that does not parse is
		/// reported as unparsable rather than taken for a bare SELECT.
		/// </summary>
		private static readonly Regex _viewHeaderRegex = new Regex(@"^\s*(CREATE|ALTER)\b", RegexOptions.IgnoreCase);

		/// <summary>
		/// The names of the view definition elements, in the order AnalyzeViewDefinition lists
		/// them.
		/// </summary>
		private static readonly string[] _viewDefinitionElementNames = { "Command", "ViewSchema", "ViewName", "Columns", "Options", "SelectStatement" };

		#endregion

		#region Private and protected fields

		protected SqlConnection _dbConnection;
		protected SqlTransaction _dbTransaction;
		protected ConnectionFile _connectionFile;

		/// <summary>
		/// Numbers spliced into SQL text are formatted with this culture, so the decimal point is
		/// always a dot.
		/// </summary>
		protected readonly CultureInfo _ciUS = CultureInfo.GetCultureInfo("en-US");

		/// <summary>
		/// This caches the user's default schema, which callers read after the connection is
		/// closed.
		/// </summary>
		private string _userDefaultSchema;

		#endregion

		#region Constructors

		internal DbMssql(ConnectionFile connectionFile)
		{
			_connectionFile = connectionFile;
		}

		#endregion

		#region Internal and protected properties

		/// <summary>
		/// The id column is an IDENTITY, so AutoIncrementPk can switch explicit ids on and off.
		/// Default text columns are as long as Resources.DefaultFieldLength, which the editing code
		/// checks when it reads them back.
		/// </summary>
		protected override string IdFieldType { get { return "int IDENTITY(1,1)"; } }
		protected override string DefaultTextFieldType { get { return TextFieldType + "(" + Resources.DefaultFieldLength + ")"; } }
		protected override string DefaultDateFieldType { get { return "datetime"; } }
		protected override string TextFieldType { get { return "nvarchar"; } }
		protected override string XMLDataType { get { return "xml"; } }

		protected override string InvalidCharacters { get { return InvalidCharactersDictionary[GetType()].Value; } }
		protected override string InvalidStartingCharacters { get { return InvalidCharactersDictionary[GetType()].Key; } }

		internal override string QuotePrefix { get { return "["; } }
		internal override string QuoteSuffix { get { return "]"; } }
		internal override string SchemaSeparator { get { return "."; } }

		/// <summary>
		/// The user's default schema is read once, opening the connection for it if needed, and
		/// then cached.
		/// </summary>
		internal override string UserDefaultSchema
		{
			get
			{
				if (_userDefaultSchema == null)
				{
					bool wasOpen = _dbConnection != null && _dbConnection.State == ConnectionState.Open;
					OpenConnection();
					try
					{
						using (SqlCommand cmd = CreateCommand("SELECT SCHEMA_NAME()"))
						{
							_userDefaultSchema = Convert.ToString(cmd.ExecuteScalar());
						}
					}
					finally
					{
						if (!wasOpen)
							CloseConnection();
					}
				}
				return _userDefaultSchema;
			}
		}

		internal override string GlobalDefaultSchema { get { return _dboSchema; } }

		internal override string FeatureClassTableSchema { get { return _dboSchema; } }
		internal override string DomainsTableSchema { get { return _dboSchema; } }
		internal override string OgcMetadataTableSchema { get { return _dboSchema; } }

		internal override string IdColumnName { get { return "id"; } }
		internal override string GeometryColumnName { get { return "geom"; } }

		/// <summary>
		/// This is the value written to LOCKED_BY and LAST_EDITED_BY: the login of a database
		/// connection, or DOMAIN\user for Windows authentication. It needs no open connection.
		/// </summary>
		internal override string UserName
		{
			get
			{
				if (_connectionFile.AuthenticationType == AuthenticationType.DatabaseAuthentication)
					return _connectionFile.Username;
				return Environment.UserDomainName + "\\" + Environment.UserName;
			}
		}

		internal override string FullUserName { get { return UserName; } }

		/// <summary>
		/// Edits are saved through the temporary tables of CreateBulkUpdateTables.
		/// </summary>
		internal override bool CanBulkUpdate { get { return true; } }

		#endregion

		#region XML Metadata CRUD methods

		internal override string get_Metadata(string dbFeatureClassName)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("SELECT CAST({0} AS nvarchar(max)) FROM {1} WHERE {2} = {3}",
				QuoteIdentifier(_featureClassMetadataColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				QuoteIdentifier(_featureClassNameColumn), ParameterName("name"))))
			{
				cmd.Parameters.Add(CreateParameter("name", dbFeatureClassName, string.Empty));
				object result = cmd.ExecuteScalar();
				return (result == null || result is DBNull) ? null : result.ToString();
			}
		}

		internal override void set_Metadata(string dbFeatureClassName, string metadata)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} = {2} WHERE {3} = {4}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), QuoteIdentifier(_featureClassMetadataColumn), ParameterName("metadata"),
				QuoteIdentifier(_featureClassNameColumn), ParameterName("name"))))
			{
				cmd.Parameters.Add(CreateParameter("metadata", metadata, string.Empty));
				cmd.Parameters.Add(CreateParameter("name", dbFeatureClassName, string.Empty));
				cmd.ExecuteNonQuery();
			}
		}

		#endregion

		#region Connection- & Attachment CRUD

		/// <summary>
		/// Opening an open connection does nothing, so callers may open again without closing.
		/// </summary>
		internal override void OpenConnection()
		{
			if (_dbConnection == null)
				_dbConnection = new SqlConnection(_connectionFile.ConnectionString);
			if (_dbConnection.State != ConnectionState.Open)
				_dbConnection.Open();
		}

		/// <summary>
		/// Closing rolls back a transaction still open on the server, so the field is cleared with
		/// it. A closed or never opened connection is left as it is, and may be opened again.
		/// </summary>
		internal override void CloseConnection()
		{
			_dbTransaction = null;
			if (_dbConnection != null && _dbConnection.State != ConnectionState.Closed)
				_dbConnection.Close();
		}

		#endregion

		#region Database CRUD

		/// <summary>
		/// This builds a field from one row of TableColumns without the database. Types with no
		/// field type to match (xml, geography, sql_variant and the like) give null, and the
		/// column is skipped; so do binary columns, which the cursor never fills, lest a save write
		/// null over the data. A default that is a literal becomes the field's default value.
		/// </summary>
		internal override IField GetField(DataRow dr)
		{
			esriFieldType fieldType;
			switch (Convert.ToString(dr["DATA_TYPE"]).ToLowerInvariant())
			{
				case "bit":
				case "tinyint":
				case "smallint":
					fieldType = esriFieldType.esriFieldTypeSmallInteger;
					break;
				case "int":
					fieldType = esriFieldType.esriFieldTypeInteger;
					break;
				case "real":
					fieldType = esriFieldType.esriFieldTypeSingle;
					break;
				case "bigint":
				case "float":
				case "decimal":
				case "numeric":
				case "money":
				case "smallmoney":
					fieldType = esriFieldType.esriFieldTypeDouble;
					break;
				case "char":
				case "varchar":
				case "nchar":
				case "nvarchar":
				case "text":
				case "ntext":
					fieldType = esriFieldType.esriFieldTypeString;
					break;
				case "date":
				case "datetime":
				case "datetime2":
				case "smalldatetime":
					fieldType = esriFieldType.esriFieldTypeDate;
					break;
				case "uniqueidentifier":
					fieldType = esriFieldType.esriFieldTypeGUID;
					break;
				default:
					return null;
			}

			string columnName = Convert.ToString(dr["COLUMN_NAME"]);
			IFieldEdit fieldEdit = (IFieldEdit)new FieldClass();
			fieldEdit.Name = columnName;
			fieldEdit.AliasName = columnName;
			fieldEdit.Type = fieldType;
			fieldEdit.IsNullable = string.Equals(Convert.ToString(dr["IS_NULLABLE"]), "YES", StringComparison.OrdinalIgnoreCase);
			if (fieldType == esriFieldType.esriFieldTypeString)
			{
				// MAX types report -1 as their length.
				int length = Convert.ToInt32(dr["CHARACTER_MAXIMUM_LENGTH"]);
				fieldEdit.Length = (length < 0 ? Int32.MaxValue : length);
			}

			string defaultValue = GetColumnDefault(dr["COLUMN_DEFAULT"] as string);
			if (defaultValue != null)
			{
				double number;
				if (fieldType == esriFieldType.esriFieldTypeString)
					fieldEdit.DefaultValue = defaultValue;
				else if (fieldType != esriFieldType.esriFieldTypeDate && fieldType != esriFieldType.esriFieldTypeGUID &&
					Double.TryParse(defaultValue, NumberStyles.Float, _ciUS, out number))
					fieldEdit.DefaultValue = number;
			}

			return fieldEdit;
		}

		/// <summary>
		/// This returns the SQL Server column type for an ESRI field type, or null for types that
		/// get no column (OID, raster and the like), which callers skip. A string of no length
		/// gets the default text length; one longer than 4000 becomes nvarchar(max).
		/// </summary>
		internal override string ConvertEsriToDbFieldType(esriFieldType fieldType, int fieldLength)
		{
			switch (fieldType)
			{
				case esriFieldType.esriFieldTypeSmallInteger:
					return "smallint";
				case esriFieldType.esriFieldTypeInteger:
					return "int";
				case esriFieldType.esriFieldTypeSingle:
					return "real";
				case esriFieldType.esriFieldTypeDouble:
					return "float";
				case esriFieldType.esriFieldTypeString:
					if (fieldLength <= 0)
						return DefaultTextFieldType;
					return TextFieldType + "(" + (fieldLength > 4000 ? "max" : fieldLength.ToString(_ciUS)) + ")";
				case esriFieldType.esriFieldTypeDate:
					return DefaultDateFieldType;
				case esriFieldType.esriFieldTypeGUID:
				case esriFieldType.esriFieldTypeGlobalID:
					return "uniqueidentifier";
				case esriFieldType.esriFieldTypeBlob:
					return "varbinary(max)";
				case esriFieldType.esriFieldTypeGeometry:
					return GeometryFieldType;
				default:
					return null;
			}
		}

		/// <summary>
		/// This is the one-argument form DbMssqlSpatial calls; the length is left to the
		/// two-argument form.
		/// </summary>
		internal string ConvertEsriToDbFieldType(esriFieldType fieldType)
		{
			return ConvertEsriToDbFieldType(fieldType, 0);
		}

		/// <summary>
		/// The columns come in table order, with everything GetField needs, so GetField can work
		/// after the connection is closed.
		/// </summary>
		internal override DataView TableColumns(DbFeatureClass dbFClass)
		{
			using (SqlCommand cmd = CreateCommand(string.Format(
				"SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE, COLUMN_DEFAULT " +
				"FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = {0} AND TABLE_NAME = {1} ORDER BY ORDINAL_POSITION",
				ParameterName("tableSchema"), ParameterName("tableName"))))
			{
				cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(dbFClass.DataSourceSchema), string.Empty));
				cmd.Parameters.Add(CreateParameter("tableName", UnquoteIdentifier(dbFClass.DataSource), string.Empty));
				return FillDataTable(cmd, new DataTable()).DefaultView;
			}
		}

		/// <summary>
		/// Any failure is reported as -1.
		/// </summary>
		internal override int FeatureCount(DbFeatureClass dbFClass)
		{
			try
			{
				using (SqlCommand cmd = CreateCommand("SELECT COUNT(*) FROM " + QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)))
				{
					return Convert.ToInt32(cmd.ExecuteScalar());
				}
			}
			catch
			{
				return -1;
			}
		}

		internal override List<string> DatasetNames()
		{
			List<string> names = new List<string>();
			using (SqlCommand cmd = CreateCommand(string.Format("SELECT {0} FROM {1} ORDER BY {0}",
				QuoteIdentifier(_featureClassNameColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true))))
			{
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					while (dr.Read())
						names.Add(dr.GetString(0));
				}
			}
			return names;
		}

		/// <summary>
		/// The name may come bare or as an ArcGIS dataset name such as "database.name"; the
		/// DbFeatureClass strips the database the way it adds it, so a name that holds a dot itself
		/// is looked up whole. DataSourceSchema is set first because the Name and DataSource
		/// setters strip it. An unknown name gives null.
		/// </summary>
		internal override DbFeatureClass DatasetDetails(string dbFeatureClassName)
		{
			DbFeatureClass dbFClass = new DbFeatureClass(_connectionFile);
			dbFClass.Name = dbFeatureClassName;

			using (SqlCommand cmd = CreateCommand(string.Format("SELECT {0},{1},{2},{3},{4},{5},{6},{7},{8} FROM {9} WHERE {1} = {10}",
				QuoteIdentifier(_featureClassDataSourceSchemaColumn), QuoteIdentifier(_featureClassNameColumn), QuoteIdentifier(_featureClassEditingGroupColumn),
				QuoteIdentifier(_featureClassDataSourceColumn), QuoteIdentifier(_featureClassDataSourceTypeColumn), QuoteIdentifier(_featureClassIdColumnColumn),
				QuoteIdentifier(_featureClassGeometryColumnColumn), QuoteIdentifier(_featureClassSpatialReferenceColumn), QuoteIdentifier(_featureClassGeometryTypeColumn),
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), ParameterName("name"))))
			{
				cmd.Parameters.Add(CreateParameter("name", dbFClass.UnqualifiedName, string.Empty));
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					if (!dr.Read())
						return null;

					dbFClass.DataSourceSchema = Convert.ToString(dr[_featureClassDataSourceSchemaColumn]);
					dbFClass.Name = Convert.ToString(dr[_featureClassNameColumn]);
					dbFClass.EditingGroup = Convert.ToString(dr[_featureClassEditingGroupColumn]);
					dbFClass.DataSource = Convert.ToString(dr[_featureClassDataSourceColumn]);
					dbFClass.DataSourceType = ConvertDataSourceTypeToDataSourceEnum(Convert.ToString(dr[_featureClassDataSourceTypeColumn]));
					dbFClass.IdColumn = Convert.ToString(dr[_featureClassIdColumnColumn]);
					dbFClass.GeometryColumn = Convert.ToString(dr[_featureClassGeometryColumnColumn]);
					dbFClass.SpatialReference = ConvertSridToSpatialReference(Convert.ToInt32(dr[_featureClassSpatialReferenceColumn]));
					dbFClass.GeometryType = ConvertStringToEsriGeometryType(Convert.ToString(dr[_featureClassGeometryTypeColumn]));
					return dbFClass;
				}
			}
		}

		/// <summary>
		/// A server that knows the geometry type (SQL Server 2008 and later) is spatial. The
		/// connection is opened for the query if needed, and SqlException is left to the caller.
		/// </summary>
		internal override Seldanix.GISquirrel.DatabaseType DatabaseType()
		{
			bool wasOpen = _dbConnection != null && _dbConnection.State == ConnectionState.Open;
			OpenConnection();
			try
			{
				using (SqlCommand cmd = CreateCommand("SELECT COUNT(*) FROM sys.types WHERE name = " + ParameterName("typeName")))
				{
					cmd.Parameters.Add(CreateParameter("typeName", "geometry", string.Empty));
					return Convert.ToInt32(cmd.ExecuteScalar()) > 0 ? Seldanix.GISquirrel.DatabaseType.MssqlSpatial : Seldanix.GISquirrel.DatabaseType.MssqlNonSpatial;
				}
			}
			finally
			{
				if (!wasOpen)
					CloseConnection();
			}
		}

		/// <summary>
		/// Column 0 is the id and column 1 the geometry as WKB, as BuildSelectList orders them.
		/// OID -1 means no id filter, a null envelope no spatial filter (the subclass's bounding
		/// query in the feature class SRID otherwise) and an empty where clause no attribute
		/// filter. The reader keeps the connection busy until the caller closes it.
		/// </summary>
		internal override IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields, IEnvelope envelope, int OID, string whereClause)
		{
			SqlSelectStatement sql = new SqlSelectStatement();
			sql.AppendSelectString(string.Format("SELECT {0} FROM {1}", string.Join(",", dbSelectFields.ToArray()), QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true)));
			using (SqlCommand cmd = CreateCommand(null))
			{
				if (OID != -1)
				{
					sql.AppendWhereClause(QuoteIdentifier(dbFClass.IdColumn) + " = " + ParameterName("oid"));
					cmd.Parameters.Add(CreateParameter("oid", OID, string.Empty));
				}
				if (envelope != null)
					sql.AppendWhereClause(GetBoundingQuery(envelope, dbFClass));
				// The where clause is wrapped because AppendWhereClause joins clauses with AND.
				if (!string.IsNullOrEmpty(whereClause))
					sql.AppendWhereClause("(" + whereClause + ")");
				cmd.CommandText = sql.ToString();
				return cmd.ExecuteReader();
			}
		}

		/// <summary>
		/// With cleanMetadata the feature classes that use the table lose their metadata and
		/// domain rows, and the table its OGC row. Lookup tables stay, because other feature
		/// classes may share them.
		/// </summary>
		internal override void DeleteTable(string schemaName, string tableName, bool cleanMetadata)
		{
			using (SqlCommand cmd = CreateCommand("DROP TABLE " + QualifyTableName(schemaName, tableName, true)))
			{
				cmd.ExecuteNonQuery();
				if (!cleanMetadata)
					return;

				cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(schemaName), string.Empty));
				cmd.Parameters.Add(CreateParameter("tableName", UnquoteIdentifier(tableName), string.Empty));
				string featureClassesOfTable = string.Format("SELECT {0} FROM {1} WHERE {2} = {3} AND {4} = {5}",
					QuoteIdentifier(_featureClassNameColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
					QuoteIdentifier(_featureClassDataSourceSchemaColumn), ParameterName("tableSchema"), QuoteIdentifier(_featureClassDataSourceColumn), ParameterName("tableName"));
				if (ObjectExistsTransaction(ObjectTypes.Table, DomainsTableSchema, DomainsTableName))
				{
					cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} IN ({2})",
						QualifyTableName(DomainsTableSchema, DomainsTableName, true), QuoteIdentifier(_domainFeatureClassNameColumn), featureClassesOfTable);
					cmd.ExecuteNonQuery();
				}
				cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} IN ({2})",
					QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), QuoteIdentifier(_featureClassNameColumn), featureClassesOfTable);
				cmd.ExecuteNonQuery();
				if (Settings.Default.MaintainOgcMetadata && ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable))
				{
					cmd.CommandText = string.Format("DELETE FROM {0} WHERE f_table_schema = {1} AND f_table_name = {2}",
						QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true), ParameterName("tableSchema"), ParameterName("tableName"));
					cmd.ExecuteNonQuery();
				}
			}
		}

		internal override void CreateMetadataTable()
		{
			using (SqlCommand cmd = CreateCommand(string.Format(
				"CREATE TABLE {0} ({1} {2} NOT NULL PRIMARY KEY, {3} {4} NULL, {5} {6} NOT NULL, {7} {8} NOT NULL, {9} {10} NULL, {11} {12} NOT NULL, {13} {14} NOT NULL, " +
				"{15} {16} NOT NULL, {17} int NOT NULL, {18} float NULL, {19} float NULL, {20} float NULL, {21} float NULL, {22} {23} NULL)",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true),
				QuoteIdentifier(_featureClassNameColumn), TextFieldType + "(" + _featureClassNameColumnMaxLength + ")",
				QuoteIdentifier(_featureClassEditingGroupColumn), TextFieldType + "(" + _featureClassEditingGroupColumnMaxLength + ")",
				QuoteIdentifier(_featureClassDataSourceSchemaColumn), TextFieldType + "(" + _featureClassDataSourceSchemaColumnMaxLength + ")",
				QuoteIdentifier(_featureClassDataSourceColumn), TextFieldType + "(" + _featureClassDataSourceColumnMaxLength + ")",
				QuoteIdentifier(_featureClassDataSourceTypeColumn), TextFieldType + "(" + _featureClassDataSourceTypeColumnMaxLength + ")",
				QuoteIdentifier(_featureClassIdColumnColumn), TextFieldType + "(" + _featureClassIdColumnColumnMaxLength + ")",
				QuoteIdentifier(_featureClassGeometryColumnColumn), TextFieldType + "(" + _featureClassGeometryColumnColumnMaxLength + ")",
				QuoteIdentifier(_featureClassGeometryTypeColumn), TextFieldType + "(" + _featureClassGeometryTypeColumnMaxLength + ")",
				QuoteIdentifier(_featureClassSpatialReferenceColumn),
				QuoteIdentifier(_featureClassXMinColumnColumn), QuoteIdentifier(_featureClassYMinColumnColumn),
				QuoteIdentifier(_featureClassXMaxColumnColumn), QuoteIdentifier(_featureClassYMaxColumnColumn),
				QuoteIdentifier(_featureClassMetadataColumn), XMLDataType)))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Domain type and policies are stored as enum names without their prefix, and CHECK
		/// constraints hold them to the names the enums know. Range bounds are decimal(38,10), so
		/// date bounds stored as ticks stay exact and other bounds keep their fractions.
		/// </summary>
		internal override void CreateDomainsTable()
		{
			using (SqlCommand cmd = CreateCommand(string.Format(
				"CREATE TABLE {0} ({1} {2} NOT NULL, {3} {4} NOT NULL, {5} {6} NOT NULL CHECK ({5} IN ({7})), {8} decimal(38,10) NULL, {9} decimal(38,10) NULL, {10} {11} NULL, " +
				"{12} {13} NULL CHECK ({12} IN ({14})), {15} {16} NULL CHECK ({15} IN ({17})), PRIMARY KEY ({1}, {3}))",
				QualifyTableName(DomainsTableSchema, DomainsTableName, true),
				QuoteIdentifier(_domainFeatureClassNameColumn), TextFieldType + "(" + _featureClassNameColumnMaxLength + ")",
				QuoteIdentifier(_domainColumnNameColumn), TextFieldType + "(" + _domainColumnNameColumnMaxLength + ")",
				QuoteIdentifier(_domainTypeColumn), TextFieldType + "(" + _domainTypeColumnMaxLength + ")", EsriEnumToList<esriDomainType>(),
				QuoteIdentifier(_rangeDomainMinValueColumn), QuoteIdentifier(_rangeDomainMaxValueColumn),
				QuoteIdentifier(_lutNameColumn), TextFieldType + "(" + _lutNameColumnMaxLength + ")",
				QuoteIdentifier(_domainSplitPolicyColumn), TextFieldType + "(" + _domainSplitPolicyColumnMaxLength + ")", EsriEnumToList<esriSplitPolicyType>(),
				QuoteIdentifier(_domainMergePolicyColumn), TextFieldType + "(" + _domainMergePolicyColumnMaxLength + ")", EsriEnumToList<esriMergePolicyType>())))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// SQL Server has no OGC geometry_columns table of its own. When MaintainOgcMetadata is
		/// set, one is created if missing; otherwise nothing happens. Silent calls swallow a
		/// failure to create it.
		/// </summary>
		internal override void CreateMetadataTableOgc(bool silent = true)
		{
			if (!Settings.Default.MaintainOgcMetadata || ObjectExistsTransaction(ObjectTypes.Both, OgcMetadataTableSchema, _ogcMetadataTable))
				return;

			try
			{
				using (SqlCommand cmd = CreateCommand(string.Format(
					"CREATE TABLE {0} (f_table_catalog varchar(128) NOT NULL, f_table_schema varchar(128) NOT NULL, f_table_name varchar(256) NOT NULL, " +
					"f_geometry_column varchar(256) NOT NULL, coord_dimension int NOT NULL, srid int NOT NULL, geometry_type varchar(30) NOT NULL, " +
					"PRIMARY KEY (f_table_catalog, f_table_schema, f_table_name, f_geometry_column))",
					QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true))))
				{
					cmd.ExecuteNonQuery();
				}
			}
			catch (SqlException)
			{
				if (!silent)
					throw;
			}
		}

		/// <summary>
		/// The lookup table's value column takes the type of the field the domain belongs to.
		/// Returns false when the type has no column or the table cannot be created.
		/// </summary>
		internal override bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType)
		{
			string valueType = ConvertEsriToDbFieldType(fieldType, _codedDomainValueColumnMaxLength);
			if (string.IsNullOrEmpty(valueType))
				return false;

			try
			{
				using (SqlCommand cmd = CreateCommand(string.Format("CREATE TABLE {0} ({1} {2} NOT NULL PRIMARY KEY, {3} {4} NOT NULL, {5} int NOT NULL)",
					QualifyTableName(schemaName, lutName, true),
					QuoteIdentifier(_codedDomainValueColumn), valueType,
					QuoteIdentifier(_codedDomainNameColumn), TextFieldType + "(" + _codedDomainNameColumnMaxLength + ")",
					QuoteIdentifier(_codedDomainSortOrderColumn))))
				{
					cmd.ExecuteNonQuery();
				}
				return true;
			}
			catch (SqlException)
			{
				return false;
			}
		}

		/// <summary>
		/// This looks for a lookup table holding exactly the codes of the domain, in order, trying
		/// lutName, then lutName_1, lutName_2 and so on. It returns true with lutName set to the
		/// matching table, or false with lutName set to the first name that is free.
		/// </summary>
		internal override bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string schemaName, ref string lutName, bool showMsg)
		{
			string candidate = lutName;
			int suffix = 0;
			while (ObjectExistsTransaction(ObjectTypes.Table, schemaName, candidate))
			{
				if (LookupTableMatches(schemaName, candidate, newCodedDomain))
				{
					lutName = candidate;
					return true;
				}
				suffix++;
				candidate = lutName + "_" + suffix.ToString(_ciUS);
			}
			lutName = candidate;
			return false;
		}

		/// <summary>
		/// Each field of the layer that has a domain gets a row in the domains table, keyed by the
		/// feature class's unqualified name and the field name; rows left from an earlier import
		/// under that name are removed first. Coded value domains keep their codes in a lookup
		/// table in the feature class's schema, reused when an identical one exists. Date range
		/// bounds are stored as UTC ticks. Any failure returns false.
		/// </summary>
		internal override bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true)
		{
			try
			{
				IFeatureClass fClass = fLayer.FeatureClass;
				IFields fields = fClass.Fields;
				string domainsTable = QualifyTableName(DomainsTableSchema, DomainsTableName, true);

				using (SqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1} = {2}", domainsTable, QuoteIdentifier(_domainFeatureClassNameColumn), ParameterName("featureClassName"))))
				{
					cmd.Parameters.Add(CreateParameter("featureClassName", dbFClass.UnqualifiedName, string.Empty));
					cmd.ExecuteNonQuery();
				}

				for (int i = 0; i < fields.FieldCount; i++)
				{
					IField field = fields.Field[i];
					IDomain domain = field.Domain;
					if (domain == null)
						continue;

					ICodedValueDomain codedValueDomain = domain as ICodedValueDomain;
					IRangeDomain rangeDomain = domain as IRangeDomain;
					string domainType;
					object lutName = null;
					object minValue = null;
					object maxValue = null;
					if (codedValueDomain != null)
					{
						domainType = EsriEnumValueToName(esriDomainType.esriDTCodedValue);
						string lut = LutNameFromDomainName(domain.Name);
						if (!IsSameDomain(field, fClass, codedValueDomain, dbFClass.DataSourceSchema, ref lut, showMsg))
						{
							if (!CreateLookupTable(dbFClass.DataSourceSchema, lut, field.Type))
								return false;
							using (SqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1},{2},{3}) VALUES ({4},{5},{6})",
								QualifyTableName(dbFClass.DataSourceSchema, lut, true), QuoteIdentifier(_codedDomainValueColumn), QuoteIdentifier(_codedDomainNameColumn),
								QuoteIdentifier(_codedDomainSortOrderColumn), ParameterName("domainValue"), ParameterName("domainName"), ParameterName("sortOrder"))))
							{
								for (int j = 0; j < codedValueDomain.CodeCount; j++)
								{
									cmd.Parameters.Clear();
									cmd.Parameters.Add(CreateParameter("domainValue", codedValueDomain.get_Value(j), string.Empty));
									cmd.Parameters.Add(CreateParameter("domainName", codedValueDomain.get_Name(j), string.Empty));
									cmd.Parameters.Add(CreateParameter("sortOrder", j, string.Empty));
									cmd.ExecuteNonQuery();
								}
							}
						}
						lutName = lut;
					}
					else if (rangeDomain != null)
					{
						domainType = EsriEnumValueToName(esriDomainType.esriDTRange);
						if (field.Type == esriFieldType.esriFieldTypeDate)
						{
							minValue = Convert.ToDateTime(rangeDomain.MinValue).ToUniversalTime().Ticks;
							maxValue = Convert.ToDateTime(rangeDomain.MaxValue).ToUniversalTime().Ticks;
						}
						else
						{
							minValue = rangeDomain.MinValue;
							maxValue = rangeDomain.MaxValue;
						}
					}
					else
						continue;

					DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
					dbParameters.AddParameter(_domainFeatureClassNameColumn, CreateParameter(_domainFeatureClassNameColumn, dbFClass.UnqualifiedName, string.Empty));
					dbParameters.AddParameter(_domainColumnNameColumn, CreateParameter(_domainColumnNameColumn, field.Name, string.Empty));
					dbParameters.AddParameter(_domainTypeColumn, CreateParameter(_domainTypeColumn, domainType, string.Empty));
					dbParameters.AddParameter(_rangeDomainMinValueColumn, CreateParameter(_rangeDomainMinValueColumn, minValue, string.Empty));
					dbParameters.AddParameter(_rangeDomainMaxValueColumn, CreateParameter(_rangeDomainMaxValueColumn, maxValue, string.Empty));
					dbParameters.AddParameter(_lutNameColumn, CreateParameter(_lutNameColumn, lutName, string.Empty));
					dbParameters.AddParameter(_domainSplitPolicyColumn, CreateParameter(_domainSplitPolicyColumn, EsriEnumValueToName(domain.SplitPolicy), string.Empty));
					dbParameters.AddParameter(_domainMergePolicyColumn, CreateParameter(_domainMergePolicyColumn, EsriEnumValueToName(domain.MergePolicy), string.Empty));
					using (SqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", domainsTable, dbParameters.Fields, dbParameters.InsertFields)))
					{
						cmd.Parameters.AddRange(dbParameters.Parameters);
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
		/// Tables are base tables, views are views; the names are compared unquoted. The query
		/// runs in the open transaction, if any.
		/// </summary>
		internal override bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName)
		{
			string sql = string.Format("SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = {0} AND TABLE_NAME = {1}", ParameterName("tableSchema"), ParameterName("tableName"));
			if (objType != ObjectTypes.Both)
				sql += " AND TABLE_TYPE = " + ParameterName("tableType");
			using (SqlCommand cmd = CreateCommand(sql))
			{
				cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(objectSchema), string.Empty));
				cmd.Parameters.Add(CreateParameter("tableName", UnquoteIdentifier(objectName), string.Empty));
				if (objType != ObjectTypes.Both)
					cmd.Parameters.Add(CreateParameter("tableType", objType == ObjectTypes.Table ? "BASE TABLE" : "VIEW", string.Empty));
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		/// <summary>
		/// For example, the domain "Road Type" gives arcsquirrellut_road_type.
		/// </summary>
		internal override string LutNameFromDomainName(string domainName)
		{
			return _lutNamePrefix + FormatTableName(domainName, true);
		}

		/// <summary>
		/// SCHEMA_NAME is the primary key, so callers can find a schema with Rows.Find. System and
		/// fixed role schemas are left out.
		/// </summary>
		internal override DataTable GetSchemas()
		{
			using (SqlCommand cmd = CreateCommand("SELECT name AS SCHEMA_NAME FROM sys.schemas WHERE schema_id < 16384 AND name NOT IN ('sys', 'INFORMATION_SCHEMA', 'guest') ORDER BY name"))
			{
				DataTable schemas = FillDataTable(cmd, new DataTable());
				schemas.PrimaryKey = new DataColumn[] { schemas.Columns["SCHEMA_NAME"] };
				return schemas;
			}
		}

		/// <summary>
		/// Views are listed with the tables, because feature classes may read views.
		/// </summary>
		internal override DataTable GetTables(string schemaName)
		{
			using (SqlCommand cmd = CreateCommand("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = " + ParameterName("tableSchema") + " ORDER BY TABLE_NAME"))
			{
				cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(schemaName), string.Empty));
				return FillDataTable(cmd, new DataTable());
			}
		}

		/// <summary>
		/// SPECIAL_COLUMN marks columns of GeometryFieldType as "geometry" and non-null int columns
		/// as "Id" candidates. INDEX_TYPE orders the candidates: 1 primary key, 2 unique index, 3
		/// identity, 4 any other. A table that does not exist gives no rows.
		/// </summary>
		internal override DataTable GetColumns(string schemaName, string tableName)
		{
			using (SqlCommand cmd = CreateCommand(string.Format(
				"SELECT c.name AS COLUMN_NAME, " +
				"CASE WHEN TYPE_NAME(c.user_type_id) = {0} THEN 'geometry' WHEN TYPE_NAME(c.user_type_id) = 'int' AND c.is_nullable = 0 THEN 'Id' END AS SPECIAL_COLUMN, " +
				"CASE WHEN EXISTS (SELECT 1 FROM sys.indexes i INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
				"WHERE i.object_id = c.object_id AND ic.column_id = c.column_id AND i.is_primary_key = 1) THEN 1 " +
				"WHEN EXISTS (SELECT 1 FROM sys.indexes i INNER JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
				"WHERE i.object_id = c.object_id AND ic.column_id = c.column_id AND i.is_unique = 1) THEN 2 " +
				"WHEN c.is_identity = 1 THEN 3 ELSE 4 END AS INDEX_TYPE " +
				"FROM sys.columns c WHERE c.object_id = OBJECT_ID({1}) ORDER BY c.column_id",
				ParameterName("geometryType"), ParameterName("objectName"))))
			{
				cmd.Parameters.Add(CreateParameter("geometryType", GeometryFieldType, string.Empty));
				cmd.Parameters.Add(CreateParameter("objectName", QualifyTableName(schemaName, tableName, true), string.Empty));
				return FillDataTable(cmd, new DataTable());
			}
		}

		/// <summary>
		/// This returns tableName if no table or view has it, or else the first free name of
		/// tableName_1, tableName_2 and so on.
		/// </summary>
		internal override string GetUniqueTableName(string schemaName, string tableName)
		{
			string candidate = tableName;
			int suffix = 0;
			while (ObjectExistsTransaction(ObjectTypes.Both, schemaName, candidate))
			{
				suffix++;
				candidate = tableName + "_" + suffix.ToString(_ciUS);
			}
			return candidate;
		}

		/// <summary>
		/// This brackets one name part and doubles any "]" in it, for example a]b gives [a]]b].
		/// A name that is already properly quoted comes back unchanged, so quoting twice is
		/// harmless.
		/// </summary>
		internal override string QuoteIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier) || IsQuotedIdentifier(identifier))
				return identifier;
			return QuotePrefix + identifier.Replace(QuoteSuffix, QuoteSuffix + QuoteSuffix) + QuoteSuffix;
		}

		/// <summary>
		/// This undoes QuoteIdentifier; a name that is not quoted comes back unchanged.
		/// </summary>
		internal override string UnquoteIdentifier(string identifier)
		{
			if (string.IsNullOrEmpty(identifier) || !IsQuotedIdentifier(identifier))
				return identifier;
			return identifier.Substring(QuotePrefix.Length, identifier.Length - QuotePrefix.Length - QuoteSuffix.Length).Replace(QuoteSuffix + QuoteSuffix, QuoteSuffix);
		}

		/// <summary>
		/// The statement is run in a transaction that is then rolled back, so the server checks
		/// names as well as syntax and nothing is left behind. Returns the error text, or null.
		/// </summary>
		internal override string VerifySyntax(string sql)
		{
			using (SqlTransaction transaction = _dbConnection.BeginTransaction())
			{
				using (SqlCommand cmd = _dbConnection.CreateCommand())
				{
					cmd.Transaction = transaction;
					cmd.CommandTimeout = Settings.Default.CommandTimeout;
					cmd.CommandText = sql;
					try
					{
						cmd.ExecuteNonQuery();
						return null;
					}
					catch (SqlException ex)
					{
						return ex.Message;
					}
					finally
					{
						// A severe error may already have ended the transaction on the server.
						if (transaction.Connection != null)
							transaction.Rollback();
					}
				}
			}
		}

		/// <summary>
		/// A bare SELECT gets a CREATE VIEW header for viewSchema.viewName; a full CREATE or ALTER
		/// VIEW statement runs as it is. Returns the error text, or null.
		/// </summary>
		internal override string CreateView(string sql, string viewSchema, string viewName)
		{
			List<SqlViewStatementElement> elements = AnalyzeViewDefinition(sql);
			if (elements != null && string.IsNullOrEmpty(GetViewDefinitionElement("Command", elements)))
				sql = string.Format("CREATE VIEW {0} AS{1}{2}", QualifyTableName(viewSchema, viewName, true), Environment.NewLine, sql);

			try
			{
				using (SqlCommand cmd = CreateCommand(sql))
				{
					cmd.ExecuteNonQuery();
				}
				return null;
			}
			catch (SqlException ex)
			{
				return ex.Message;
			}
		}

		/// <summary>
		/// This returns the view's full CREATE VIEW text as stored by the server, or null when
		/// there is no such view. The stored header may leave out the schema, so it is given back
		/// with the view's schema and name; a header that does not parse is given as stored.
		/// </summary>
		internal override string GetViewDefinition(string viewSchema, string viewName)
		{
			using (SqlCommand cmd = CreateCommand("SELECT m.definition FROM sys.sql_modules m INNER JOIN sys.views v ON v.object_id = m.object_id WHERE v.object_id = OBJECT_ID(" + ParameterName("objectName") + ")"))
			{
				cmd.Parameters.Add(CreateParameter("objectName", QualifyTableName(viewSchema, viewName, true), string.Empty));
				object result = cmd.ExecuteScalar();
				if (result == null || result is DBNull)
					return null;
				List<SqlViewStatementElement> elements = AnalyzeViewDefinition(result.ToString());
				return elements == null ? result.ToString() : ComposeViewDefinition(ref elements, viewSchema, viewName);
			}
		}

		#region View Definition element handlers

		/// <summary>
		/// The elements are always Command, ViewSchema, ViewName, Columns, Options and
		/// SelectStatement, in that order, with schema and name unquoted. A bare SELECT gives
		/// empty header elements and the whole text as SelectStatement. A statement that starts
		/// with CREATE or ALTER but does not parse gives null.
		/// </summary>
		internal override List<SqlViewStatementElement> AnalyzeViewDefinition(string sql)
		{
			if (sql == null)
				return null;

			List<SqlViewStatementElement> elements = new List<SqlViewStatementElement>();
			Match match = _viewDefinitionRegex.Match(sql);
			if (match.Success)
			{
				foreach (string name in _viewDefinitionElementNames)
				{
					string value = match.Groups[name].Value;
					if (name == "ViewSchema" || name == "ViewName")
						value = UnquoteIdentifier(value);
					elements.Add(new SqlViewStatementElement(name, value));
				}
			}
			else if (_viewHeaderRegex.IsMatch(sql))
				return null;
			else
			{
				foreach (string name in _viewDefinitionElementNames)
					elements.Add(new SqlViewStatementElement(name, name == "SelectStatement" ? sql : string.Empty));
			}
			return elements;
		}

		/// <summary>
		/// A null newSchema or newName keeps the element's value. Without a Command the result is
		/// the SELECT statement alone.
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
			string selectStatement = GetViewDefinitionElement("SelectStatement", viewStatementElements);
			if (string.IsNullOrEmpty(command))
				return selectStatement;

			StringBuilder sb = new StringBuilder();
			sb.Append(command).Append(" VIEW ");
			sb.Append(QualifyTableName(GetViewDefinitionElement("ViewSchema", viewStatementElements), GetViewDefinitionElement("ViewName", viewStatementElements), true));
			sb.Append(GetViewDefinitionElement("Columns", viewStatementElements));
			sb.Append(GetViewDefinitionElement("Options", viewStatementElements));
			sb.Append(" AS").Append(Environment.NewLine).Append(selectStatement);
			return sb.ToString();
		}

		internal override string GetViewDefinitionElement(string name, List<SqlViewStatementElement> viewStatementElements)
		{
			if (viewStatementElements != null)
			{
				foreach (SqlViewStatementElement element in viewStatementElements)
				{
					if (element.Name == name)
						return element.Value;
				}
			}
			return null;
		}

		internal override void SetViewDefinitionElement(string name, string newValue, ref List<SqlViewStatementElement> viewStatementElements)
		{
			if (viewStatementElements == null)
				return;

			for (int i = 0; i < viewStatementElements.Count; i++)
			{
				if (viewStatementElements[i].Name == name)
					viewStatementElements[i] = new SqlViewStatementElement(name, newValue);
			}
		}

		#endregion

		#endregion

		#region DB Update CRUD

		/// <summary>
		/// This switches explicit ids into the IDENTITY column on or off. The SET runs as a plain
		/// batch, so it lasts for the session rather than ending with a parameterised call.
		/// </summary>
		internal override void AutoIncrementPk(DbFeatureClass dbFClass, bool value)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("SET IDENTITY_INSERT {0} {1}", QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), value ? "ON" : "OFF")))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A null tableName writes to the feature class table; otherwise it names a temporary
		/// table from CreateBulkUpdateTables. The subclass adds the columns and values.
		/// </summary>
		internal override void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			SqlCommand cmd = CreateCommand(null);
			try
			{
				DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
				AddParametersToFeatureCommand(ref cmd, dbParameters, dbFClass, feature, insertPk, pkVal, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
				cmd.CommandText = string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
					tableName ?? QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), dbParameters.Fields, dbParameters.InsertFields);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				cmd.Dispose();
			}
		}

		internal override void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			SqlCommand cmd = CreateCommand(null);
			try
			{
				DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
				AddParametersToFeatureCommand(ref cmd, dbParameters, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
				SqlParameter idParameter = CreateParameter(dbFClass.IdColumn, id, string.Empty);
				cmd.Parameters.Add(idParameter);
				cmd.CommandText = string.Format("UPDATE {0} SET {1} WHERE {2} = {3}",
					tableName ?? QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), dbParameters.UpdateFields, QuoteIdentifier(dbFClass.IdColumn), idParameter.ParameterName);
				cmd.ExecuteNonQuery();
			}
			finally
			{
				cmd.Dispose();
			}
		}

		internal override void DeleteFeature(DbFeatureClass dbFClass, int id)
		{
			SqlParameter idParameter = CreateParameter(dbFClass.IdColumn, id, string.Empty);
			using (SqlCommand cmd = CreateCommand(string.Format("DELETE FROM {0} WHERE {1} = {2}",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(dbFClass.IdColumn), idParameter.ParameterName)))
			{
				cmd.Parameters.Add(idParameter);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The row is keyed by the unqualified name. The extent columns hold the spatial reference
		/// domain. With MaintainOgcMetadata the data source also gets an OGC row, unless it has
		/// one.
		/// </summary>
		internal override void InsertFeatureClass(DbFeatureClass dbFClass)
		{
			DbParametersMssql dbParameters = FeatureClassParameters(dbFClass);
			using (SqlCommand cmd = CreateCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), dbParameters.Fields, dbParameters.InsertFields)))
			{
				cmd.Parameters.AddRange(dbParameters.Parameters);
				cmd.ExecuteNonQuery();
			}

			if (Settings.Default.MaintainOgcMetadata && ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable))
			{
				using (SqlCommand cmd = CreateCommand(string.Format(
					"IF NOT EXISTS (SELECT 1 FROM {0} WHERE f_table_catalog = DB_NAME() AND f_table_schema = {1} AND f_table_name = {2} AND f_geometry_column = {3}) " +
					"INSERT INTO {0} (f_table_catalog, f_table_schema, f_table_name, f_geometry_column, coord_dimension, srid, geometry_type) VALUES (DB_NAME(), {1}, {2}, {3}, {4}, {5}, {6})",
					QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true), ParameterName("tableSchema"), ParameterName("tableName"), ParameterName("geometryColumn"),
					ParameterName("coordDimension"), ParameterName("srid"), ParameterName("geometryType"))))
				{
					cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(dbFClass.DataSourceSchema), string.Empty));
					cmd.Parameters.Add(CreateParameter("tableName", UnquoteIdentifier(dbFClass.DataSource), string.Empty));
					cmd.Parameters.Add(CreateParameter("geometryColumn", UnquoteIdentifier(dbFClass.GeometryColumn), string.Empty));
					cmd.Parameters.Add(CreateParameter("coordDimension", dbFClass.CoordDimension, string.Empty));
					cmd.Parameters.Add(CreateParameter("srid", dbFClass.SpatialReference.FactoryCode, string.Empty));
					cmd.Parameters.Add(CreateParameter("geometryType", dbFClass.GeometryTypeStringOgc, string.Empty));
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Only the details go: the metadata row, its domain rows and, with MaintainOgcMetadata,
		/// the OGC row of its data source. The table itself stays.
		/// </summary>
		internal override void DeleteFeatureClass(string dbFeatureClassName)
		{
			string metadataTable = QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true);
			using (SqlCommand cmd = CreateCommand(null))
			{
				cmd.Parameters.Add(CreateParameter("name", dbFeatureClassName, string.Empty));
				if (Settings.Default.MaintainOgcMetadata && ObjectExistsTransaction(ObjectTypes.Table, OgcMetadataTableSchema, _ogcMetadataTable))
				{
					cmd.CommandText = string.Format("DELETE g FROM {0} g INNER JOIN {1} m ON g.f_table_schema = m.{2} AND g.f_table_name = m.{3} AND g.f_geometry_column = m.{4} WHERE m.{5} = {6}",
						QualifyTableName(OgcMetadataTableSchema, _ogcMetadataTable, true), metadataTable, QuoteIdentifier(_featureClassDataSourceSchemaColumn),
						QuoteIdentifier(_featureClassDataSourceColumn), QuoteIdentifier(_featureClassGeometryColumnColumn), QuoteIdentifier(_featureClassNameColumn), ParameterName("name"));
					cmd.ExecuteNonQuery();
				}
				if (ObjectExistsTransaction(ObjectTypes.Table, DomainsTableSchema, DomainsTableName))
				{
					cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2}", QualifyTableName(DomainsTableSchema, DomainsTableName, true), QuoteIdentifier(_domainFeatureClassNameColumn), ParameterName("name"));
					cmd.ExecuteNonQuery();
				}
				cmd.CommandText = string.Format("DELETE FROM {0} WHERE {1} = {2}", metadataTable, QuoteIdentifier(_featureClassNameColumn), ParameterName("name"));
				cmd.ExecuteNonQuery();
			}
		}

		internal override void UpdateFeatureClass(DbFeatureClass dbFClass, string originalFeatureClassName)
		{
			DbParametersMssql dbParameters = FeatureClassParameters(dbFClass);
			SqlParameter originalName = CreateParameter("originalName", originalFeatureClassName, string.Empty);
			using (SqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} WHERE {2} = {3}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), dbParameters.UpdateFields, QuoteIdentifier(_featureClassNameColumn), originalName.ParameterName)))
			{
				cmd.Parameters.AddRange(dbParameters.Parameters);
				cmd.Parameters.Add(originalName);
				cmd.ExecuteNonQuery();
			}
		}

		internal override int CountFeatureClass(DbFeatureClass dbFClass)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("SELECT COUNT(*) FROM {0} WHERE {1} = {2}",
				QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true), QuoteIdentifier(_featureClassNameColumn), ParameterName("name"))))
			{
				cmd.Parameters.Add(CreateParameter("name", dbFClass.UnqualifiedName, string.Empty));
				return Convert.ToInt32(cmd.ExecuteScalar());
			}
		}

		/// <summary>
		/// Each metadata column is read under the name of its typed column; the XML metadata is
		/// not read.
		/// </summary>
		internal override DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable()
		{
			using (SqlCommand cmd = CreateCommand(string.Format(
				"SELECT {0} AS Name,{1} AS EditingGroup,{2} AS DataSourceSchema,{3} AS DataSource,{4} AS DataSourceType,{5} AS IdColumn,{6} AS GeometryColumn," +
				"{7} AS GeometryType,{8} AS Srid,{9} AS XMin,{10} AS YMin,{11} AS XMax,{12} AS YMax FROM {13} ORDER BY {0}",
				QuoteIdentifier(_featureClassNameColumn), QuoteIdentifier(_featureClassEditingGroupColumn), QuoteIdentifier(_featureClassDataSourceSchemaColumn),
				QuoteIdentifier(_featureClassDataSourceColumn), QuoteIdentifier(_featureClassDataSourceTypeColumn), QuoteIdentifier(_featureClassIdColumnColumn),
				QuoteIdentifier(_featureClassGeometryColumnColumn), QuoteIdentifier(_featureClassGeometryTypeColumn), QuoteIdentifier(_featureClassSpatialReferenceColumn),
				QuoteIdentifier(_featureClassXMinColumnColumn), QuoteIdentifier(_featureClassYMinColumnColumn), QuoteIdentifier(_featureClassXMaxColumnColumn),
				QuoteIdentifier(_featureClassYMaxColumnColumn), QualifyTableName(FeatureClassTableSchema, FeatureClassTableName, true))))
			{
				return (DbFeatureClassDataSet.DbFeatureClassDataTable)FillDataTable(cmd, new DbFeatureClassDataSet.DbFeatureClassDataTable());
			}
		}

		/// <summary>
		/// Features free or already locked by this user among strFeatureList, ids joined with
		/// commas such as "4,7,12", are locked to UserName. The count is the number of those
		/// features now locked by this user.
		/// </summary>
		internal override int LockSelectedFeatures(DbFeatureClass dbFClass, string strFeatureList)
		{
			using (SqlCommand cmd = CreateCommand(LockStatement(dbFClass) + string.Format(" AND CHARINDEX(',' + CAST({0} AS varchar(20)) + ',', ',' + {1} + ',') > 0",
				QuoteIdentifier(dbFClass.IdColumn), ParameterName("featureIds"))))
			{
				cmd.Parameters.Add(CreateParameter("userName", UserName, string.Empty));
				cmd.Parameters.Add(CreateParameter("featureIds", strFeatureList, string.Empty));
				return cmd.ExecuteNonQuery();
			}
		}

		internal override int LockAllFeatures(DbFeatureClass dbFClass)
		{
			using (SqlCommand cmd = CreateCommand(LockStatement(dbFClass)))
			{
				cmd.Parameters.Add(CreateParameter("userName", UserName, string.Empty));
				return cmd.ExecuteNonQuery();
			}
		}

		internal override void UnlockUsersFeatures(DbFeatureClass dbFClass)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("UPDATE {0} SET {1} = NULL WHERE {1} = {2}",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Resources.LockedByColumn), ParameterName("userName"))))
			{
				cmd.Parameters.Add(CreateParameter("userName", UserName, string.Empty));
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// A base table is Table, a view View, anything else Unknown.
		/// </summary>
		internal override DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("SELECT TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = {0} AND TABLE_NAME = {1}",
				ParameterName("tableSchema"), ParameterName("tableName"))))
			{
				cmd.Parameters.Add(CreateParameter("tableSchema", UnquoteIdentifier(dbFClass.DataSourceSchema), string.Empty));
				cmd.Parameters.Add(CreateParameter("tableName", UnquoteIdentifier(dbFClass.DataSource), string.Empty));
				switch (Convert.ToString(cmd.ExecuteScalar()))
				{
					case "BASE TABLE":
						return DbFeatureClass.DataSourceTypeEnum.Table;
					case "VIEW":
						return DbFeatureClass.DataSourceTypeEnum.View;
					default:
						return DbFeatureClass.DataSourceTypeEnum.Unknown;
				}
			}
		}

		#endregion

		#region Tranaction methods

		/// <summary>
		/// The transaction is kept in _dbTransaction, where every command of this class and the
		/// subclasses enlists in it. With commitPrevious an open one is committed first.
		/// </summary>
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
		/// Rolling back with no open transaction, or one the server has already ended, does
		/// nothing.
		/// </summary>
		internal override void RollbackTransaction()
		{
			if (_dbTransaction != null)
			{
				if (_dbTransaction.Connection != null)
					_dbTransaction.Rollback();
				_dbTransaction = null;
			}
		}

		#endregion

		#region Misc methods

		/// <summary>
		/// This turns a default as the catalogue stores it into its value: the parentheses around
		/// it go, and a quoted string loses its quotes and N prefix, so ((0)) gives 0 and
		/// (N'it''s') gives it's. Anything else, such as (getdate()) or (NULL), is no value and
		/// gives null, as does no default.
		/// </summary>
		internal override string GetColumnDefault(string getSchemaDefault)
		{
			if (string.IsNullOrEmpty(getSchemaDefault))
				return null;

			string value = getSchemaDefault.Trim();
			while (value.Length >= 2 && value.StartsWith("(") && value.EndsWith(")"))
				value = value.Substring(1, value.Length - 2).Trim();
			if (value.StartsWith("N'"))
				value = value.Substring(1);
			if (value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
				return value.Substring(1, value.Length - 2).Replace("''", "'");
			double number;
			return Double.TryParse(value, NumberStyles.Float, _ciUS, out number) ? value : null;
		}

		/// <summary>
		/// This returns the ALTER TABLE statement that gives the column the field's default value,
		/// or null when the field has none. Defaults are DDL, so the value is written as a
		/// literal: strings quoted with "'" doubled, numbers in en-US form, dates in ISO form.
		/// </summary>
		internal override string SetColumnDefault(string tableSchema, string tableName, IField field)
		{
			object defaultValue = field.DefaultValue;
			if (defaultValue == null || defaultValue is DBNull)
				return null;

			string literal;
			if (defaultValue is string)
				literal = "N'" + ((string)defaultValue).Replace("'", "''") + "'";
			else if (defaultValue is DateTime)
				literal = "'" + ((DateTime)defaultValue).ToString("yyyy-MM-ddTHH:mm:ss", _ciUS) + "'";
			else
				literal = Convert.ToString(defaultValue, _ciUS);

			return string.Format("ALTER TABLE {0} ADD DEFAULT {1} FOR {2}", QualifyTableName(tableSchema, tableName, true), literal, QuoteIdentifier(field.Name));
		}

		/// <summary>
		/// This asks the server whether this user may insert, update and delete in the table or
		/// view. When not, reason says which right is missing, or that the object does not exist.
		/// </summary>
		internal override bool IsUpdatable(string schemaName, string objectName, ref string reason)
		{
			string qualifiedName = QualifyTableName(schemaName, objectName, true);
			using (SqlCommand cmd = CreateCommand(string.Format(
				"SELECT HAS_PERMS_BY_NAME({0}, 'OBJECT', 'INSERT'), HAS_PERMS_BY_NAME({0}, 'OBJECT', 'UPDATE'), HAS_PERMS_BY_NAME({0}, 'OBJECT', 'DELETE')",
				ParameterName("objectName"))))
			{
				cmd.Parameters.Add(CreateParameter("objectName", qualifiedName, string.Empty));
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					dr.Read();
					if (dr.IsDBNull(0))
					{
						reason = string.Format("{0} does not exist.", qualifiedName);
						return false;
					}
					string[] rights = { "INSERT", "UPDATE", "DELETE" };
					for (int i = 0; i < rights.Length; i++)
					{
						if (Convert.ToInt32(dr[i]) != 1)
						{
							reason = string.Format("You do not have {0} permission on {1}.", rights[i], qualifiedName);
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// The command gets a new connection of its own, left closed for the caller to open and
		/// close, and the adapter selects with it.
		/// </summary>
		internal override bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter)
		{
			SqlCommand cmd = new SqlCommand(commandText, new SqlConnection(connFile.ConnectionString));
			cmd.CommandTimeout = Settings.Default.CommandTimeout;
			command = cmd;
			adapter = new SqlDataAdapter(cmd);
			return true;
		}

		/// <summary>
		/// This makes a name for a new column: unquoted, sanitised unless sanitize is false, and
		/// lower case unless PreserveIdentifierCase is set.
		/// </summary>
		internal override string FormatColumnName(string identifier, bool sanitize = true)
		{
			return FormatObjectName(identifier, sanitize);
		}

		/// <summary>
		/// This makes a name for a new table the way FormatColumnName does for a column; for
		/// example, "My Roads-2" gives my_roads_2.
		/// </summary>
		internal override string FormatTableName(string identifier, bool sanitize = true)
		{
			return FormatObjectName(identifier, sanitize);
		}

		/// <summary>
		/// The name is split at each separator outside brackets, and its last three parts are the
		/// database, owner and table, unquoted; missing parts are empty. For example,
		/// "gis.[my.schema].roads" gives gis, my.schema and roads, and "roads" gives only the
		/// table.
		/// </summary>
		internal override void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName)
		{
			List<string> parts = new List<string>();
			StringBuilder part = new StringBuilder();
			bool quoted = false;
			for (int i = 0; i < fullName.Length; i++)
			{
				char c = fullName[i];
				if (quoted)
				{
					part.Append(c);
					if (c == QuoteSuffix[0])
					{
						// A doubled "]" is part of the name; a single one ends the quoted part.
						if (i + 1 < fullName.Length && fullName[i + 1] == QuoteSuffix[0])
							part.Append(fullName[++i]);
						else
							quoted = false;
					}
				}
				else if (c == QuotePrefix[0])
				{
					quoted = true;
					part.Append(c);
				}
				else if (c == SchemaSeparator[0])
				{
					parts.Add(part.ToString());
					part.Length = 0;
				}
				else
					part.Append(c);
			}
			parts.Add(part.ToString());

			int count = parts.Count;
			tableName = UnquoteIdentifier(parts[count - 1]);
			ownerName = count >= 2 ? UnquoteIdentifier(parts[count - 2]) : string.Empty;
			dbName = count >= 3 ? UnquoteIdentifier(parts[count - 3]) : string.Empty;
		}

		/// <summary>
		/// For example, ("dbo", "roads") gives [dbo].[roads], or dbo.roads unquoted. An empty schema
		/// gives the table alone.
		/// </summary>
		internal override string QualifyTableName(string schema, string table, bool quote = true)
		{
			string tableName = quote ? QuoteIdentifier(table) : UnquoteIdentifier(table);
			if (string.IsNullOrEmpty(schema))
				return tableName;
			return (quote ? QuoteIdentifier(schema) : UnquoteIdentifier(schema)) + SchemaSeparator + tableName;
		}

		/// <summary>
		/// For example, ("dbo", "roads", "name") gives [dbo].[roads].[name]. An empty table gives
		/// the column alone.
		/// </summary>
		internal override string QualifyColumnName(string schema, string table, string column, bool quote = true)
		{
			string columnName = quote ? QuoteIdentifier(column) : UnquoteIdentifier(column);
			if (string.IsNullOrEmpty(table))
				return columnName;
			return QualifyTableName(schema, table, quote) + SchemaSeparator + columnName;
		}

		internal override string ParameterName(string name)
		{
			return "@" + name;
		}

		/// <summary>
		/// BuildSelectList of the non-spatial back end: the id, the geometry column as it is
		/// (it already holds WKB) and the other fields by alias. A two-element field map selects
		/// every field; otherwise a map value of -1 leaves the field out.
		/// </summary>
		internal override List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField)
		{
			List<string> flds = new List<string>();
			for (int j = 0; j < Convert.ToInt32(fieldMap.GetLongLength(0)); j++)
			{
				if (fieldMap.Length == 2 || !fieldMap.GetValue(j).Equals(-1))
				{
					if (j == idColumnOrdinal)
						flds.Add(QuoteIdentifier(dbFClass.IdColumn));
					else if (j == geomColumnOrdinal)
						flds.Add(QuoteIdentifier(dbFClass.GeometryColumn));
					else
						flds.Add(QuoteIdentifier(fields.Field[j].AliasName));
				}
			}
			return flds;
		}

		/// <summary>
		/// The three temporary tables copy the feature class table's columns and live on this
		/// connection until BulkUpdate drops them. The insert table keeps the IDENTITY, so new
		/// features need no id; the cross join leaves it off the update and delete tables, which
		/// take the original ids. They are made in a plain batch, because a temporary table made
		/// in a parameterised call ends with it.
		/// </summary>
		internal override void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable)
		{
			string suffix = Guid.NewGuid().ToString("N");
			insertTmpTable = _insertTmpTablePrefix + suffix;
			updateTmpTable = _updateTmpTablePrefix + suffix;
			deleteTmpTable = _deleteTmpTablePrefix + suffix;
			string table = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
			using (SqlCommand cmd = CreateCommand(string.Format(
				"SELECT * INTO {0} FROM {3} WHERE 1 = 0; " +
				"SELECT t.* INTO {1} FROM {3} t CROSS JOIN (SELECT 1 AS n) d WHERE 1 = 0; " +
				"SELECT t.* INTO {2} FROM {3} t CROSS JOIN (SELECT 1 AS n) d WHERE 1 = 0",
				insertTmpTable, updateTmpTable, deleteTmpTable, table)))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The template feature gives the column list, as for one feature. Rows of the update
		/// table overwrite the rows with their ids, rows of the insert table are added with new
		/// ids, and rows with the ids of the delete table go; then the temporary tables are
		/// dropped. With unlockFeatures this user's locks are released.
		/// </summary>
		internal override void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature, string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate)
		{
			DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
			SqlCommand templateCmd = new SqlCommand();
			try
			{
				AddParametersToFeatureCommand(ref templateCmd, dbParameters, dbFClass, feature, false, null, esriLengthField, esriAreaField, insertLastEditedBy, insertLastEditedDate);
			}
			finally
			{
				templateCmd.Dispose();
			}

			string table = QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
			string idColumn = QuoteIdentifier(dbFClass.IdColumn);
			using (SqlCommand cmd = CreateCommand(string.Format("UPDATE t SET {0} FROM {1} t INNER JOIN {2} u ON t.{3} = u.{3}", dbParameters.BulkUpdateFields, table, updateTmpTable, idColumn)))
			{
				cmd.ExecuteNonQuery();
				cmd.CommandText = string.Format("INSERT INTO {0} ({1}) SELECT {1} FROM {2}", table, dbParameters.Fields, insertTmpTable);
				cmd.ExecuteNonQuery();
				cmd.CommandText = string.Format("DELETE t FROM {0} t INNER JOIN {1} d ON t.{2} = d.{2}", table, deleteTmpTable, idColumn);
				cmd.ExecuteNonQuery();
				cmd.CommandText = string.Format("DROP TABLE {0}; DROP TABLE {1}; DROP TABLE {2}", insertTmpTable, updateTmpTable, deleteTmpTable);
				cmd.ExecuteNonQuery();
			}

			if (unlockFeatures)
				UnlockUsersFeatures(dbFClass);
		}

		#endregion

		#region Protected methods

		/// <summary>
		/// sp_refreshview brings a view's metadata up to date after its tables changed. It is
		/// only an attempt: any error is ignored.
		/// </summary>
		protected void RefreshView(string schemaName, string viewName)
		{
			try
			{
				using (SqlCommand cmd = CreateCommand("sp_refreshview"))
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.Parameters.Add(CreateParameter("viewname", QualifyTableName(schemaName, viewName, true), string.Empty));
					cmd.ExecuteNonQuery();
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The parameter is named after the column, with every character that cannot be in a
		/// parameter name turned into "_", so [LAST EDITED] gives @LAST_EDITED. A null value is
		/// sent as NULL. With a UDT type name, such as GEOMETRY, the value goes as that type.
		/// </summary>
		protected SqlParameter CreateParameter(string columnName, object value, string udtTypeName)
		{
			SqlParameter parameter = new SqlParameter(ParameterName(Regex.Replace(UnquoteIdentifier(columnName), @"\W", "_")), value ?? DBNull.Value);
			if (!string.IsNullOrEmpty(udtTypeName))
			{
				parameter.SqlDbType = SqlDbType.Udt;
				parameter.UdtTypeName = udtTypeName;
			}
			return parameter;
		}

		/// <summary>
		/// The subclass adds a feature's columns and values to dbParameters and cmd: geometry in
		/// its own storage, the id when asked for, the edit-tracking, length and area values and
		/// the other fields.
		/// </summary>
		protected abstract void AddParametersToFeatureCommand(ref SqlCommand cmd, DbParametersMssql dbParameters, DbFeatureClass dbFClass, IFeature feature, bool insertPK, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate);

		/// <summary>
		/// The subclass returns the WHERE clause that keeps features meeting the envelope.
		/// </summary>
		protected abstract string GetBoundingQuery(IEnvelope envelope, DbFeatureClass dbFClass);

		#endregion

		#region Private methods

		/// <summary>
		/// Every command runs on this connection, in the open transaction if there is one, with
		/// the configured timeout.
		/// </summary>
		private SqlCommand CreateCommand(string commandText)
		{
			SqlCommand cmd = _dbConnection.CreateCommand();
			if (_dbTransaction != null)
				cmd.Transaction = _dbTransaction;
			cmd.CommandTimeout = Settings.Default.CommandTimeout;
			cmd.CommandText = commandText;
			return cmd;
		}

		private DataTable FillDataTable(SqlCommand cmd, DataTable table)
		{
			using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
			{
				adapter.Fill(table);
			}
			return table;
		}

		/// <summary>
		/// A properly quoted name is bracketed and has every "]" inside doubled.
		/// </summary>
		private bool IsQuotedIdentifier(string identifier)
		{
			if (identifier.Length < QuotePrefix.Length + QuoteSuffix.Length || !identifier.StartsWith(QuotePrefix) || !identifier.EndsWith(QuoteSuffix))
				return false;
			string inner = identifier.Substring(QuotePrefix.Length, identifier.Length - QuotePrefix.Length - QuoteSuffix.Length);
			return inner.Replace(QuoteSuffix + QuoteSuffix, string.Empty).IndexOf(QuoteSuffix, StringComparison.Ordinal) == -1;
		}

		/// <summary>
		/// The name is unquoted; sanitising turns invalid characters and spaces into "_".
		/// </summary>
		private string FormatObjectName(string identifier, bool sanitize)
		{
			if (string.IsNullOrEmpty(identifier))
				return identifier;

			string name = UnquoteIdentifier(identifier);
			if (sanitize)
			{
				name = SanitizeObjectName(name);
				Regex invalidCharacters = InvalidObjectNameCharacters(_connectionFile);
				if (invalidCharacters != null)
					name = invalidCharacters.Replace(name, "_");
			}
			return Settings.Default.PreserveIdentifierCase ? name : name.ToLowerInvariant();
		}

		/// <summary>
		/// The lookup table matches when it holds the domain's codes and names in sort order.
		/// Values are compared as text, as the editing code does.
		/// </summary>
		private bool LookupTableMatches(string schemaName, string lutName, ICodedValueDomain codedValueDomain)
		{
			using (SqlCommand cmd = CreateCommand(string.Format("SELECT {0}, {1} FROM {2} ORDER BY {3}",
				QuoteIdentifier(_codedDomainValueColumn), QuoteIdentifier(_codedDomainNameColumn), QualifyTableName(schemaName, lutName, true), QuoteIdentifier(_codedDomainSortOrderColumn))))
			{
				using (SqlDataReader dr = cmd.ExecuteReader())
				{
					int j = 0;
					while (dr.Read())
					{
						if (j >= codedValueDomain.CodeCount ||
							Convert.ToString(dr[0]) != Convert.ToString(codedValueDomain.get_Value(j)) || Convert.ToString(dr[1]) != codedValueDomain.get_Name(j))
							return false;
						j++;
					}
					return j == codedValueDomain.CodeCount;
				}
			}
		}

		/// <summary>
		/// The metadata row of a feature class, as parameters: name, editing group, data source,
		/// id and geometry columns, geometry type, SRID and the spatial reference domain as
		/// extent.
		/// </summary>
		private DbParametersMssql FeatureClassParameters(DbFeatureClass dbFClass)
		{
			double xMin, xMax, yMin, yMax;
			dbFClass.SpatialReference.GetDomain(out xMin, out xMax, out yMin, out yMax);
			DbParametersMssql dbParameters = new DbParametersMssql(this, dbFClass);
			dbParameters.AddParameter(_featureClassNameColumn, CreateParameter(_featureClassNameColumn, dbFClass.UnqualifiedName, string.Empty));
			dbParameters.AddParameter(_featureClassEditingGroupColumn, CreateParameter(_featureClassEditingGroupColumn, dbFClass.EditingGroup, string.Empty));
			dbParameters.AddParameter(_featureClassDataSourceSchemaColumn, CreateParameter(_featureClassDataSourceSchemaColumn, dbFClass.DataSourceSchema, string.Empty));
			dbParameters.AddParameter(_featureClassDataSourceColumn, CreateParameter(_featureClassDataSourceColumn, dbFClass.DataSource, string.Empty));
			dbParameters.AddParameter(_featureClassDataSourceTypeColumn, CreateParameter(_featureClassDataSourceTypeColumn, ConvertDataSourceEnumToString(dbFClass.DataSourceType), string.Empty));
			dbParameters.AddParameter(_featureClassIdColumnColumn, CreateParameter(_featureClassIdColumnColumn, dbFClass.IdColumn, string.Empty));
			dbParameters.AddParameter(_featureClassGeometryColumnColumn, CreateParameter(_featureClassGeometryColumnColumn, dbFClass.GeometryColumn, string.Empty));
			dbParameters.AddParameter(_featureClassGeometryTypeColumn, CreateParameter(_featureClassGeometryTypeColumn, dbFClass.GeometryTypeString, string.Empty));
			dbParameters.AddParameter(_featureClassSpatialReferenceColumn, CreateParameter(_featureClassSpatialReferenceColumn, dbFClass.SpatialReference.FactoryCode, string.Empty));
			dbParameters.AddParameter(_featureClassXMinColumnColumn, CreateParameter(_featureClassXMinColumnColumn, xMin, string.Empty));
			dbParameters.AddParameter(_featureClassYMinColumnColumn, CreateParameter(_featureClassYMinColumnColumn, yMin, string.Empty));
			dbParameters.AddParameter(_featureClassXMaxColumnColumn, CreateParameter(_featureClassXMaxColumnColumn, xMax, string.Empty));
			dbParameters.AddParameter(_featureClassYMaxColumnColumn, CreateParameter(_featureClassYMaxColumnColumn, yMax, string.Empty));
			return dbParameters;
		}

		/// <summary>
		/// The UPDATE that locks to @userName the features nobody else holds (LOCKED_BY null or
		/// empty, or already this user).
		/// </summary>
		private string LockStatement(DbFeatureClass dbFClass)
		{
			return string.Format("UPDATE {0} SET {1} = {2} WHERE ({1} IS NULL OR {1} = '' OR {1} = {2})",
				QualifyTableName(dbFClass.DataSourceSchema, dbFClass.DataSource, true), QuoteIdentifier(Resources.LockedByColumn), ParameterName("userName"));
		}

		#endregion
	}
}
