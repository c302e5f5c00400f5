/*
 * Holds the abstract base for database providers. It fixes the names and length limits of the
 * shared metadata and domains tables, and it declares the members each provider implements for
 * connections, schema queries, feature reads and edits, domains, views, transactions and
 * identifier quoting. Its own helpers turn geometry-type strings, data-source type names and SRIDs
 * into ArcObjects values, and they list a Windows identity's group names. Other helpers build a
 * name-checking regex and sanitize names from the provider's invalid characters. They also map
 * ArcObjects enum members to short names by stripping a prefix derived from the enum's type name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
	abstract class DbBaseClass
	{
		#region Private constants

		/// <summary>
		/// Name of the per-feature-class metadata table; the _featureClass* column constants below
		/// are its columns.
		/// </summary>
		protected const string _featureClassTableName = "arcsquirrelmetadata";

		/// <summary>
		/// Name of the table holding domain definitions; the _domain*, _rangeDomain*, _lut* and
		/// _codedDomain* constants name its columns.
		/// </summary>
		protected const string _domainsTableName = "arcsquirreldomains";

		protected const string _domainFeatureClassNameColumn = "featureclassname";
		protected const string _domainColumnNameColumn = "colname";
		protected const string _domainTypeColumn = "domaintype";
		protected const string _rangeDomainMinValueColumn = "rangedomainmin";
		protected const string _rangeDomainMaxValueColumn = "rangedomainmax";
		protected const string _lutNameColumn = "lutname";
		protected const string _domainSplitPolicyColumn = "splitpolicy";
		protected const string _domainMergePolicyColumn = "mergepolicy";
		protected const string _codedDomainValueColumn = "domainvalue";
		protected const string _codedDomainNameColumn = "domainname";
		protected const string _codedDomainSortOrderColumn = "sortorder";

		/// <summary>
		/// Length limits for the text columns of the domains table.
		/// </summary>
		protected const int _domainColumnNameColumnMaxLength = 128;
		protected const int _domainTypeColumnMaxLength = 20;
		protected const int _lutNameColumnMaxLength = 128;
		protected const int _codedDomainValueColumnMaxLength = 128;
		protected const int _codedDomainNameColumnMaxLength = 128;
		protected const int _domainSplitPolicyColumnMaxLength = 20;
		protected const int _domainMergePolicyColumnMaxLength = 20;

		/// <summary>
		/// Lookup table names start with this prefix.
		/// </summary>
		protected const string _lutNamePrefix = "arcsquirrellut_";

		protected const int _featureClassDataSourceSchemaColumnMaxLength = 128;
		protected const string _featureClassDataSourceSchemaColumn = "datasourceschema";
		protected const string _featureClassDataSourceColumn = "datasource";
		protected const int _featureClassDataSourceColumnMaxLength = 128;
		protected const string _featureClassDataSourceTypeColumn = "datasourcetype";
		protected const int _featureClassDataSourceTypeColumnMaxLength = 10;
		protected const string _featureClassEditingGroupColumn = "editinggroup";
		protected const int _featureClassEditingGroupColumnMaxLength = 128;
		protected const string _featureClassGeometryColumnColumn = "geometrycolumn";
		protected const int _featureClassGeometryColumnColumnMaxLength = 128;
		protected const string _featureClassGeometryTypeColumn = "geometrytype";
		protected const int _featureClassGeometryTypeColumnMaxLength = 50;
		protected const string _featureClassIdColumnColumn = "idcolumn";
		protected const int _featureClassIdColumnColumnMaxLength = 128;
		protected const string _featureClassMetadataColumn = "metadata";
		protected const string _featureClassNameColumn = "name";
		protected const int _featureClassNameColumnMaxLength = 128;
		protected const string _featureClassSpatialReferenceColumn = "srid";
		protected const string _featureClassXMaxColumnColumn = "xmax";
		protected const string _featureClassXMinColumnColumn = "xmin";
		protected const string _featureClassYMaxColumnColumn = "ymax";
		protected const string _featureClassYMinColumnColumn = "ymin";

		/// <summary>
		/// Table name of the OGC geometry metadata table.
		/// </summary>
		protected const string _ogcMetadataTable = "geometry_columns";

		#endregion

		#region Private and protected fields

		/// <summary>
		/// Maps a provider class to a pair of character strings. Each entry here has an empty first
		/// string and the same character set as the second string.
		/// </summary>
		internal static readonly Dictionary<Type, KeyValuePair<string, string>> InvalidCharactersDictionary = new Dictionary<Type, KeyValuePair<string, string>>()
		{
			{ typeof(DbMssql), new KeyValuePair<string, string>(String.Empty, "~-!{%}^'&.(\\)`") },
			{ typeof(DbMssqlNonSpatial), new KeyValuePair<string, string>(String.Empty, "~-!{%}^'&.(\\)`") },
			{ typeof(DbMssqlSpatial), new KeyValuePair<string, string>(String.Empty, "~-!{%}^'&.(\\)`") },
			{ typeof(DbPgsql), new KeyValuePair<string, string>(String.Empty, "~-!{%}^'&.(\\)`") }
		};

		#endregion

		#region Protected constructors

		protected DbBaseClass()
		{
		}

		#endregion

		#region Internal and proteted properties

		/// <summary>
		/// Each provider supplies its own column type names for tables it creates.
		/// </summary>
		abstract protected string IdFieldType { get; }
		abstract protected string DefaultTextFieldType { get; }
		abstract protected string DefaultDateFieldType { get; }
		abstract protected string GeometryFieldType { get; }
		abstract protected string TextFieldType { get; }
		abstract protected string XMLDataType { get; }

		/// <summary>
		/// InvalidCharacters drives both SanitizeObjectName and InvalidObjectNameCharacters, and
		/// InvalidStartingCharacters feeds only the regex.
		/// </summary>
		abstract protected string InvalidCharacters { get; }
		abstract protected string InvalidStartingCharacters { get; }

		/// <summary>
		/// These expose the shared constants so callers can read them through a provider instance.
		/// </summary>
		internal string FeatureClassTableName { get { return DbBaseClass._featureClassTableName; } }
		internal string DomainsTableName { get { return DbBaseClass._domainsTableName; } }
		internal string DomainFeatureClassNameColumn { get { return DbBaseClass._domainFeatureClassNameColumn; } }
		internal string DomainColumnNameColumn { get { return DbBaseClass._domainColumnNameColumn; } }
		internal string DomainTypeColumn { get { return DbBaseClass._domainTypeColumn; } }
		internal string RangeDomainMinValueColumn { get { return DbBaseClass._rangeDomainMinValueColumn; } }
		internal string RangeDomainMaxValueColumn { get { return DbBaseClass._rangeDomainMaxValueColumn; } }
		internal string LutNameColumn { get { return DbBaseClass._lutNameColumn; } }
		internal string DomainSplitPolicyColumn { get { return DbBaseClass._domainSplitPolicyColumn; } }
		internal string DomainMergePolicyColumn { get { return DbBaseClass._domainMergePolicyColumn; } }
		internal string CodedDomainValueColumn { get { return DbBaseClass._codedDomainValueColumn; } }
		internal string CodedDomainNameColumn { get { return DbBaseClass._codedDomainNameColumn; } }
		internal string CodedDomainSortOrderColumn { get { return DbBaseClass._codedDomainSortOrderColumn; } }

		#endregion

		#region Protected methods

		/// <summary>
		/// Delegates to GeometryTypeConverter.ConvertBack with the invariant culture and unboxes
		/// the result, so a return value that is not an esriGeometryType makes the cast throw.
		/// </summary>
		protected esriGeometryType ConvertStringToEsriGeometryType(string geometryType)
		{
			var gtc = new GeometryTypeConverter();
			return (esriGeometryType)gtc.ConvertBack(geometryType, typeof(esriGeometryType), null, System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Only names spelled exactly as declared pass Enum.IsDefined, so a numeric string such as
		/// "1" or a differently cased name gives Unknown. A null string makes IsDefined throw, and
		/// the exception propagates.
		/// </summary>
		protected DbFeatureClass.DataSourceTypeEnum ConvertDataSourceTypeToDataSourceEnum(string dataSourceTypeString)
		{
			var dst = DbFeatureClass.DataSourceTypeEnum.Unknown;

			try
			{
				if (Enum.IsDefined(typeof(DbFeatureClass.DataSourceTypeEnum), dataSourceTypeString))
					dst = (DbFeatureClass.DataSourceTypeEnum)Enum.Parse(typeof(DbFeatureClass.DataSourceTypeEnum), dataSourceTypeString, true);
				else
					dst = DbFeatureClass.DataSourceTypeEnum.Unknown;

				return dst;
			}
			catch { throw; }
		}

		/// <summary>
		/// Enum.GetName returns null for a value the enum does not define.
		/// </summary>
		protected string ConvertDataSourceEnumToString(DbFeatureClass.DataSourceTypeEnum dataSourceTypeEnum)
		{
			try
			{
				return Enum.GetName(typeof(DbFeatureClass.DataSourceTypeEnum), dataSourceTypeEnum);
			}
			catch { throw; }
		}

		/// <summary>
		/// An SRID of 0 gives an unknown coordinate system; any other value is created through the
		/// spatial reference factory. The result is then set to high precision, its XY domain is
		/// built from the horizon, and the default XY resolution and default XY tolerance are
		/// applied, in that order.
		/// </summary>
		protected ISpatialReference ConvertSridToSpatialReference(int srid)
		{
			try
			{
				ISpatialReferenceFactory2 spatialReferenceEnv = new SpatialReferenceEnvironmentClass();
				ISpatialReference2 coordinateSystem = (srid == 0 ? (ISpatialReference2)new UnknownCoordinateSystemClass() : spatialReferenceEnv.CreateSpatialReference(srid) as ISpatialReference2);

				//Set ISpatialReference properties based on imported ISpatialReference.
				IControlPrecision2 controlPrecision2 = (IControlPrecision2)coordinateSystem;
				controlPrecision2.IsHighPrecision = true;
				//Set XY-resolution
				((ISpatialReferenceResolution)coordinateSystem).ConstructFromHorizon();
				((ISpatialReferenceResolution)coordinateSystem).SetDefaultXYResolution();

				//Set XY-tolerance
				((ISpatialReferenceTolerance)coordinateSystem).SetDefaultXYTolerance();

				return coordinateSystem;
			}
			catch { throw; }
		}

		/// <summary>
		/// Translates each group SID of the identity into an account name. A group that fails to
		/// translate is skipped alone, while a failure outside the loop, such as a null identity,
		/// returns null instead of a partial list.
		/// </summary>
		protected string[] GetUserGroups(WindowsIdentity winIdentity)
		{
			try
			{
				var groups = new List<string>();
				for (int i = 0; i < winIdentity.Groups.Count; i++)
				{
					try
					{
						var nta = winIdentity.Groups[i].Translate(typeof(NTAccount));
						if (nta != null)
							groups.Add(nta.Value);
					}
					catch { }
				}
				return groups.ToArray();
			}
			catch { return null; }
		}

		/// <summary>
		/// Returns null when connFile is null, when both character sets are empty after spaces are
		/// removed, or when building the regex throws. Each character is regex-escaped and a space
		/// is added back as an alternative. For example, starting characters "12" and invalid
		/// characters "ab" build "(^( |1|2)|( |a|b))". That pattern matches a leading space, 1 or
		/// 2, or any space, a or b anywhere.
		/// </summary>
		protected Regex InvalidObjectNameCharacters(ConnectionFile connFile)
		{
			if (connFile != null)
			{
				try
				{
					var regexExpression = new StringBuilder();
					var invalidStartCharactersNoSpaces = InvalidStartingCharacters.Replace(" ", String.Empty);
					if (!String.IsNullOrEmpty(invalidStartCharactersNoSpaces))
						regexExpression.AppendFormat(@"(^({0})|", (" |" + string.Join("|", invalidStartCharactersNoSpaces.ToCharArray().Select(c => Regex.Escape(c.ToString())).ToArray())));

					var invalidCharactersNoSpaces = InvalidCharacters.Replace(" ", String.Empty);
					if (!String.IsNullOrEmpty(invalidCharactersNoSpaces))
						regexExpression.AppendFormat(@"({0})", (" |" + string.Join("|", invalidCharactersNoSpaces.ToCharArray().Select(c => Regex.Escape(c.ToString())).ToArray()) + (invalidStartCharactersNoSpaces.Length > 0 ? ")" : String.Empty)));

					return (regexExpression.Length > 0 ? new Regex(regexExpression.ToString(), RegexOptions.Compiled) : null);
				}
				catch { }
			}

			return null;
		}

		/// <summary>
		/// Replaces every character of InvalidCharacters with an underscore; if that set contains
		/// '.', "my.table" becomes "my_table". Spaces are replaced only when the set itself holds a
		/// space.
		/// </summary>
		protected string SanitizeObjectName(string objectName)
		{
			InvalidCharacters.ToCharArray().ToList().ForEach(c => objectName = objectName.Replace(c, '_'));
			return objectName;
		}

		#endregion

		#region XML Metadata CRUD methods

		/// <summary>
		/// Providers read and write the metadata text stored for a feature class, keyed by its
		/// name.
		/// </summary>
		abstract internal string get_Metadata(string dbFeatureClassName);

		abstract internal void set_Metadata(string dbFeatureClassName, string metadata);

		#endregion

		#region Enum handling methods

		/// <summary>
		/// Returns null for a non-enum type, for an enum whose type name does not start with
		/// "esri", or on any exception. Otherwise it returns the member names without their prefix,
		/// quoted and comma-separated, such as 'A','B','C'.
		/// </summary>
		internal string EsriEnumToList<t>()
			where t : IComparable, IFormattable, IConvertible
		{
			try
			{
				var enumType = typeof(t);
				if (!enumType.IsEnum)
					return null;

				var prefix = EsriEnumPrefix<t>();
				if (prefix == null)
					return null;

				//All Esri enumerators are ordered/not skipping any integers which removes the need
				//to do a callback to SQL server to get a list of the allowed domain values.
				var enumNames = Enum.GetNames(enumType);

				if (!String.IsNullOrEmpty(prefix))
				{
					var prefixLength = prefix.Length;
					for (int i = 0; i < enumNames.Length; i++)
						enumNames[i] = enumNames[i].Remove(0, prefixLength);
				}

				return "'" + String.Join("','", enumNames) + "'";
			}
			catch { return null; }
		}

		/// <summary>
		/// Returns the member name without the prefix. A type that is not an enum or not
		/// esri-prefixed, and a value with no member name, all end in null through the exception
		/// handler or the prefix check.
		/// </summary>
		internal string EsriEnumValueToName<t>(t value)
			where t : IComparable, IFormattable, IConvertible
		{
			try
			{
				var enumType = typeof(t);
				var prefix = EsriEnumPrefix<t>();
				if (prefix == null)
					return null;

				return Enum.GetName(enumType, value).Remove(0, prefix.Length);
			}
			catch { return null; }
		}

		/// <summary>
		/// Prepends the prefix and parses case-sensitively, so "Duplicate" with prefix esriSPT
		/// parses esriSPTDuplicate. Unknown names and non-esri types give default(t).
		/// </summary>
		internal t EsriEnumNameToValue<t>(string name)
			where t : IComparable, IFormattable, IConvertible
		{
			try
			{
				var enumType = typeof(t);
				if (!enumType.IsEnum)
					return default(t);

				var prefix = EsriEnumPrefix<t>();
				if (prefix == null)
					return default(t);

				return (t)Enum.Parse(enumType, prefix + name);
			}
			catch { return default(t); }
		}

		/// <summary>
		/// Returns the first and last values in Enum.GetValues order, which sorts by unsigned
		/// magnitude. The cast to int[] succeeds only for int-backed enums. Other underlying types,
		/// an empty enum or a non-enum give {-1, -1}.
		/// </summary>
		internal int[] EnumRange<t>()
			where t : IComparable, IFormattable, IConvertible
		{
			var result = new int[2];

			try
			{
				var domainValues = (int[])Enum.GetValues(typeof(t));
				result[0] = domainValues[0];
				result[1] = domainValues[domainValues.Length - 1];
			}
			catch
			{
				result[0] = -1;
				result[1] = -1;
			}

			return result;
		}

		/// <summary>
		/// The prefix is "esri" plus every uppercase letter after the fourth character. A type
		/// named esriSplitPolicyType gives esriSPT, so a member named esriSPTDuplicate shortens to
		/// Duplicate.
		/// </summary>
		private string EsriEnumPrefix<t>()
			where t : IComparable, IFormattable, IConvertible
		{
			var enumType = typeof(t);
			var enumName = enumType.Name;
			if (!enumName.StartsWith("esri"))
				return null;

			var prefix = new StringBuilder("esri");
			char c = '\0';
			for (int i = 4; i < enumName.Length; i++)
			{
				c = enumName[i];
				if (Char.IsUpper(c))
					prefix.Append(c);
			}
			return prefix.ToString();
		}

		#endregion

		#region Connection- & Attachment CRUD

		/// <summary>
		/// Providers manage their own connection state through this pair.
		/// </summary>
		abstract internal void OpenConnection();

		abstract internal void CloseConnection();

		#endregion

		#region Database CRUD

		/// <summary>
		/// Providers build an ArcObjects field from a row describing a column, and they map
		/// ArcObjects field types and lengths to their column types.
		/// </summary>
		abstract internal IField GetField(DataRow dr);

		abstract internal string ConvertEsriToDbFieldType(esriFieldType fieldType, int fieldLength);

		abstract internal IEnvelope Envelope(DbFeatureClass dbFClass);

		/// <summary>
		/// Providers rebuild the spatial index when an edit moves the bounds from oldBounds to
		/// newBounds, reporting whether it succeeded; showMsg controls whether messages are shown.
		/// </summary>
		abstract internal bool RebuildSpatialIndexAfterEditing(DbFeatureClass dbFClass, IEnvelope oldBounds, IEnvelope newBounds, bool showMsg = true);

		abstract internal DataView TableColumns(DbFeatureClass dbFClass);

		abstract internal int FeatureCount(DbFeatureClass dbFClass);

		abstract internal IDataReader FeatureCountByGeometryType(DbFeatureClass dbFClass);

		abstract internal IDataReader FeatureCountBySrid(DbFeatureClass dbFClass);

		abstract internal List<string> DatasetNames();

		abstract internal DbFeatureClass DatasetDetails(string dbFeatureClassName);

		abstract internal DatabaseType DatabaseType();

		/// <summary>
		/// Reads features filtered by envelope, OID and WHERE text, returning only the listed
		/// columns as a data reader.
		/// </summary>
		abstract internal IDataReader ReadData(DbFeatureClass dbFClass, List<string> dbSelectFields, IEnvelope envelope, int OID, string whereClause);

		/// <summary>
		/// cleanMetadata decides whether the feature-class metadata for the dropped table is
		/// removed too.
		/// </summary>
		abstract internal void DeleteTable(string schemaName, string tableName, bool cleanMetadata);

		abstract internal void CreateMetadataTable();

		abstract internal void CreateDomainsTable();

		abstract internal void CreateMetadataTableOgc(bool silent = true);

		abstract internal void CreateNewSpatialTable(DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool createSpatialIndex, bool showMsg = true);

		/// <summary>
		/// envelope is passed by ref so a provider can hand back the extent it used for the index.
		/// </summary>
		abstract internal bool CreateSpatialIndex(DbFeatureClass dbFClass, ref IEnvelope envelope, bool showMsg = true);

		abstract internal bool CreateLookupTable(string schemaName, string lutName, esriFieldType fieldType);

		/// <summary>
		/// lutName is passed by ref so a provider can return the name of a lookup table that
		/// already matches the coded domain.
		/// </summary>
		abstract internal bool IsSameDomain(IField field, IFeatureClass fClass, ICodedValueDomain newCodedDomain, string schemaName, ref string lutName, bool showMsg);

		abstract internal bool CreateDomains(DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool showMsg = true);

		/// <summary>
		/// Selects whether ObjectExistsTransaction looks for tables, views or both.
		/// </summary>
		internal enum ObjectTypes
		{
			Table = 0,
			View = 1,
			Both = 2,
		}

		abstract internal bool ObjectExistsTransaction(ObjectTypes objType, string objectSchema, string objectName);

		abstract internal string LutNameFromDomainName(string domainName);



		abstract internal DataTable GetSchemas();

		abstract internal DataTable GetTables(string schemaName);

		abstract internal DataTable GetColumns(string schemaName, string tableName);

		/// <summary>
		/// Providers return a table name not yet used in the schema.
		/// </summary>
		abstract internal string GetUniqueTableName(string schemaName, string tableName);

		abstract internal string QuoteIdentifier(string identifier);

		abstract internal string UnquoteIdentifier(string identifier);

		abstract internal string QuotePrefix { get; }

		abstract internal string QuoteSuffix { get; }

		abstract internal string SchemaSeparator { get; }

		/// <summary>
		/// Providers return a text result for the checked SQL, and CreateView returns one for the
		/// view it creates.
		/// </summary>
		abstract internal string VerifySyntax(string sql);

		abstract internal string CreateView(string sql, string viewSchema, string viewName);

		abstract internal string GetViewDefinition(string viewSchema, string viewName);

		#region View Definition element handlers

		/// <summary>
		/// Providers split a view definition into named elements and reassemble them, optionally
		/// under a new schema and name.
		/// </summary>
		abstract internal List<SqlViewStatementElement> AnalyzeViewDefinition(string sql);
		abstract internal string ComposeViewDefinition(ref List<SqlViewStatementElement> viewStatementElements, string newSchema, string newName);
		abstract internal string GetViewDefinitionElement(string name, List<SqlViewStatementElement> viewStatementElements);
		abstract internal void SetViewDefinitionElement(string name, string newValue, ref List<SqlViewStatementElement> viewStatementElements);

		/// <summary>
		/// Mutable struct: an element taken from a List is a copy, so changing its Name or Value
		/// does not change the list until it is stored back.
		/// </summary>
		internal struct SqlViewStatementElement
		{
			private string _name;
			private string _value;

			public string Name { get { return this._name; } set { this._name = value; } }
			public string Value { get { return this._value; } set { this._value = value; } }

			public SqlViewStatementElement(string name, string value)
			{
				this._name = name;
				this._value = value;
			}
		}

		/// <summary>
		/// Collects SELECT text and WHERE conditions separately so conditions can be added in any
		/// order; ToString joins the select part first.
		/// </summary>
		protected class SqlSelectStatement
		{
			public override string ToString()
			{
				return this._selectString.ToString() + this._whereString.ToString();
			}

			private StringBuilder _selectString = new StringBuilder();
			private StringBuilder _whereString = new StringBuilder();

			internal void AppendSelectString(string selectString)
			{
				this._selectString.Append(selectString);
			}

			/// <summary>
			/// The first condition is prefixed with " WHERE " and later ones with " AND "; "a=1"
			/// then "b=2" give " WHERE a=1 AND b=2". Clauses are appended as given, without added
			/// parentheses.
			/// </summary>
			internal void AppendWhereClause(string clause)
			{
				if (this._whereString.Length == 0)
					this._whereString.Append(" WHERE ");
				else
					this._whereString.Append(" AND ");

				this._whereString.Append(clause);
			}
		}

		#endregion

		#endregion
		#region DB Update CRUD

		/// <summary>
		/// Providers switch automatic numbering of the feature class's primary key on or off.
		/// </summary>
		abstract internal void AutoIncrementPk(DbFeatureClass dbFClass, bool value);

		/// <summary>
		/// insertPk with pkVal supplies an explicit key. The flags decide whether last-edited-by
		/// and last-edited-date values are written.
		/// </summary>
		abstract internal void InsertFeature(DbFeatureClass dbFClass, string tableName, IFeature feature, bool insertPk, object pkVal, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate);

		abstract internal void UpdateFeature(DbFeatureClass dbFClass, string tableName, int id, IFeature feature, string esriLengthField, string esriAreaField, bool insertLastEditedBy, bool insertLastEditedDate);

		abstract internal void DeleteFeature(DbFeatureClass dbFClass, int id);

		abstract internal void InsertFeatureClass(DbFeatureClass dbFClass);

		abstract internal void DeleteFeatureClass(string dbFeatureClassName);

		abstract internal void UpdateFeatureClass(DbFeatureClass dbFClass, string originalFeatureClassName);

		abstract internal int CountFeatureClass(DbFeatureClass dbFClass);

		abstract internal DbFeatureClassDataSet.DbFeatureClassDataTable GetFeatureClassTable();

		/// <summary>
		/// Providers return a count for the features they lock for the current user;
		/// UnlockUsersFeatures releases them.
		/// </summary>
		abstract internal int LockSelectedFeatures(DbFeatureClass dbFClass, string strFeatureList);

		abstract internal int LockAllFeatures(DbFeatureClass dbFClass);

		abstract internal void UnlockUsersFeatures(DbFeatureClass dbFClass);


		abstract internal DbFeatureClass.DataSourceTypeEnum GetDataSourceType(DbFeatureClass dbFClass);

		#endregion

		#region Tranaction methods

		/// <summary>
		/// commitPrevious decides what happens to a transaction that is still open before a new one
		/// begins.
		/// </summary>
		abstract internal void BeginTransaction(IsolationLevel isolationLevel, bool commitPrevious);

		abstract internal void CommitTransaction();

		abstract internal void RollbackTransaction();

		#endregion





		abstract internal string GetColumnDefault(string getSchemaDefault);

		abstract internal string SetColumnDefault(string tableSchema, string tableName, IField field);

		/// <summary>
		/// Providers report whether an object can be updated; reason is passed by ref so they can
		/// explain a negative answer.
		/// </summary>
		abstract internal bool IsUpdatable(string schemaName, string objectName, ref string reason);


		/// <summary>
		/// Providers report success and return a command and a data adapter for the given text
		/// through out parameters.
		/// </summary>
		abstract internal bool CreateDbCommand(ConnectionFile connFile, string commandText, out IDbCommand command, out IDbDataAdapter adapter);





		abstract internal string UserDefaultSchema { get; }
		abstract internal string GlobalDefaultSchema { get; }



		/// <summary>
		/// sanitize defaults to true so names are cleaned of invalid characters unless a caller
		/// opts out.
		/// </summary>
		abstract internal string FormatColumnName(string identifier, bool sanitize = true);

		abstract internal string FormatTableName(string identifier, bool sanitize = true);

		/// <summary>
		/// Providers split a qualified name into database, owner and table parts.
		/// </summary>
		abstract internal void ParseTableName(string fullName, out string dbName, out string ownerName, out string tableName);

		abstract internal string QualifyTableName(string schema, string table, bool quote = true);

		abstract internal string QualifyColumnName(string schema, string table, string column, bool quote = true);

		abstract internal string ParameterName(string name);

		abstract internal string FeatureClassTableSchema { get; }

		abstract internal string DomainsTableSchema { get; }

		abstract internal string OgcMetadataTableSchema { get; }

		abstract internal string IdColumnName { get; }

		abstract internal string GeometryColumnName { get; }

		abstract internal string UserName { get; }

		abstract internal string FullUserName { get; }

		abstract internal bool CanBulkUpdate { get; }

		/// <summary>
		/// Providers map the requested fields to SQL select expressions, using the id and geometry
		/// column positions and the ArcObjects length and area fields.
		/// </summary>
		abstract internal List<string> BuildSelectList(Array fieldMap, IFields fields, DbFeatureClass dbFClass, int idColumnOrdinal, int geomColumnOrdinal, string esriShapeLengthField, string esriShapeAreaField);

		/// <summary>
		/// Creates the temporary insert, update and delete tables whose names are then passed to
		/// BulkUpdate.
		/// </summary>
		abstract internal void CreateBulkUpdateTables(DbFeatureClass dbFClass, out string insertTmpTable, out string updateTmpTable, out string deleteTmpTable);

		abstract internal void BulkUpdate(DbFeatureClass dbFClass, string insertTmpTable, string updateTmpTable, string deleteTmpTable, IFeature feature, string esriLengthField, string esriAreaField, bool unlockFeatures, bool insertLastEditedBy, bool insertLastEditedDate);
		abstract protected List<string> GetListOfDbCreateTableFields(ConnectionFile connectionFile, DbFeatureClass dbFClass, IFields fields, ref List<string> defaultCmds);
	}
}
