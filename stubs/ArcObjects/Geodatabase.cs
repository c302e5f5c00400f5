// Stand-in for the host program's API (ESRI.ArcGIS.Geodatabase), written from how src/ calls it.
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Geodatabase
{
	/// <summary>Modelling aid: checks field and table names against a workspace.</summary>
	public interface IFieldChecker
	{
		void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields);
		IWorkspace ValidateWorkspace { set; }
	}

	/// <summary>Coclass interface of FieldCheckerClass.</summary>
	public interface FieldChecker : IFieldChecker { }

	/// <summary>Modelling aid: a class of rows.</summary>
	public interface IClass
	{
		UID CLSID { get; }
		UID EXTCLSID { get; }
		IFields Fields { get; }
		bool HasOID { get; }
	}

	/// <summary>Modelling aid: a class of objects.</summary>
	public interface IObjectClass : IClass
	{
		string AliasName { get; }
	}

	/// <summary>A domain of coded values.</summary>
	public interface ICodedValueDomain
	{
		void AddCode(object Value, string Name);
		int CodeCount { get; }
		string get_Name(int Index);
		object get_Value(int Index);
	}

	/// <summary>Marker: a cursor of rows (cast to IFeatureCursor).</summary>
	public interface ICursor { }

	/// <summary>The changes of an edit session, by class.</summary>
	public interface IDataChangesEx
	{
		IEnumBSTR ModifiedClasses { get; }
		IFIDSet get_ChangedIDs(string className, esriDifferenceType differenceType);
	}

	/// <summary>A dataset.</summary>
	public interface IDataset
	{
		string Category { get; }
		string Name { get; }
		IWorkspace Workspace { get; }
	}

	/// <summary>The name of a dataset.</summary>
	public interface IDatasetName
	{
		string Name { get; }
		IWorkspaceName WorkspaceName { get; }
	}

	/// <summary>An attribute domain.</summary>
	public interface IDomain
	{
		string Description { set; }
		esriFieldType FieldType { get; set; }
		esriMergePolicyType MergePolicy { get; set; }
		string Name { get; set; }
		esriSplitPolicyType SplitPolicy { get; set; }
	}

	/// <summary>An enumeration of datasets; Next returns null at the end.</summary>
	public interface IEnumDataset
	{
		IDataset Next();
	}

	/// <summary>Marker: field errors found by a field checker.</summary>
	public interface IEnumFieldError { }

	/// <summary>An enumeration of object IDs; Next returns -1 at the end.</summary>
	public interface IEnumIDs
	{
		int Next();
	}

	/// <summary>Values of a row by field index.</summary>
	public interface IRowBuffer
	{
		IFields Fields { get; }
		IndexedProperty<int, object> Value { get; }
		object get_Value(int Index);
		void set_Value(int Index, object Value);
	}

	/// <summary>A buffer for a new feature.</summary>
	public interface IFeatureBuffer : IRowBuffer { }

	/// <summary>A feature: a row with an object ID and a shape.</summary>
	public interface IFeature : IFeatureBuffer
	{
		IEnvelope Extent { get; }
		bool HasOID { get; }
		int OID { get; }
		IGeometry Shape { get; set; }
	}

	/// <summary>A feature class.</summary>
	public interface IFeatureClass : IObjectClass
	{
		IField AreaField { get; }
		IFeature CreateFeature();
		IFeatureBuffer CreateFeatureBuffer();
		int FeatureCount(IQueryFilter QueryFilter);
		IFeatureCursor Insert(bool useBuffering);
		IField LengthField { get; }
		string OIDFieldName { get; }
		IFeatureCursor Search(IQueryFilter filter, bool Recycling);
		string ShapeFieldName { get; }
		esriGeometryType ShapeType { get; }
	}

	/// <summary>A cursor of features; NextFeature returns null at the end.</summary>
	public interface IFeatureCursor
	{
		void Flush();
		object InsertFeature(IFeatureBuffer buffer);
		IFeature NextFeature();
	}

	/// <summary>A dataset holding feature classes.</summary>
	public interface IFeatureDataset
	{
		IEnumDataset Subsets { get; }
	}

	/// <summary>A workspace of feature classes.</summary>
	public interface IFeatureWorkspace
	{
		IFeatureClass CreateFeatureClass(string Name, IFields Fields, UID CLSID, UID EXTCLSID, esriFeatureType FeatureType, string ShapeFieldName, string ConfigKeyword);
		IFeatureClass OpenFeatureClass(string Name);
	}

	/// <summary>A field.</summary>
	public interface IField
	{
		string AliasName { get; }
		object DefaultValue { get; }
		IDomain Domain { get; }
		bool Editable { get; }
		IGeometryDef GeometryDef { get; }
		int Length { get; }
		string Name { get; }
		esriFieldType Type { get; }
	}

	/// <summary>Edits a field.</summary>
	public interface IFieldEdit : IField
	{
		new string AliasName { set; }
		new object DefaultValue { set; }
		bool IsNullable { set; }
		new int Length { set; }
		new string Name { get; set; }
		new esriFieldType Type { get; set; }
	}

	/// <summary>Edits a field's domain.</summary>
	public interface IFieldEdit2 : IFieldEdit
	{
		new IDomain Domain { set; }
		bool DomainFixed { set; }
	}

	/// <summary>A collection of fields; FindField and FindFieldByAliasName return -1 when absent.</summary>
	public interface IFields
	{
		IndexedProperty<int, IField> Field { get; }
		int FieldCount { get; }
		int FindField(string Name);
		int FindFieldByAliasName(string Name);
		IField get_Field(int Index);
	}

	/// <summary>Edits a collection of fields.</summary>
	public interface IFieldsEdit : IFields
	{
		void AddField(IField Field);
		void DeleteField(IField Field);
	}

	/// <summary>Fetches features by ID.</summary>
	public interface IGeoDatabaseBridge2
	{
		IFeatureCursor GetFeatures(IFeatureClass featureClass, ref int[] fids, bool Recycling);
	}

	/// <summary>A dataset with geometry.</summary>
	public interface IGeoDataset
	{
		IEnvelope Extent { get; }
		ISpatialReference SpatialReference { get; }
	}

	/// <summary>Marker: the geometry definition of a shape field (cast to IGeometryDefEdit).</summary>
	public interface IGeometryDef { }

	/// <summary>Edits a geometry definition.</summary>
	public interface IGeometryDefEdit : IGeometryDef
	{
		esriGeometryType GeometryType { set; }
		bool HasM { set; }
		bool HasZ { set; }
		ISpatialReference SpatialReference { set; }
	}

	/// <summary>Marker: the native type of a plug-in dataset.</summary>
	public interface INativeType { }

	/// <summary>Describes the fields a new object class needs.</summary>
	public interface IObjectClassDescription
	{
		IFields RequiredFields { get; }
	}

	/// <summary>A plug-in cursor (implemented by GISquirrelCursor).</summary>
	public interface IPlugInCursorHelper
	{
		bool IsFinished();
		void NextRecord();
		void QueryShape(IGeometry pGeometry);
		int QueryValues(IRowBuffer Row);
	}

	/// <summary>A plug-in dataset (implemented by GISquirrelDataset).</summary>
	public interface IPlugInDatasetHelper
	{
		IEnvelope Bounds { get; }
		int ClassCount { get; }
		IPlugInCursorHelper FetchAll(int ClassIndex, string WhereClause, object FieldMap);
		IPlugInCursorHelper FetchByEnvelope(int ClassIndex, IEnvelope env, bool strictSearch, string WhereClause, object FieldMap);
		IPlugInCursorHelper FetchByID(int ClassIndex, int ID, object FieldMap);
		int get_ClassIndex(string Name);
		string get_ClassName(int Index);
		IFields get_Fields(int ClassIndex);
		int get_OIDFieldIndex(int ClassIndex);
		int get_ShapeFieldIndex(int ClassIndex);
	}

	/// <summary>Describes a plug-in dataset.</summary>
	public interface IPlugInDatasetInfo
	{
		esriDatasetType DatasetType { get; }
		esriGeometryType GeometryType { get; }
		string LocalDatasetName { get; }
		string ShapeFieldName { get; }
	}

	/// <summary>A plug-in dataset that counts its rows quickly.</summary>
	public interface IPlugInFastRowCount
	{
		int RowCount { get; }
	}

	/// <summary>Metadata of a plug-in workspace.</summary>
	public interface IPlugInMetadata
	{
		bool CanEditMetadata { get; }
		IPropertySet get_Metadata(string localName);
		void set_Metadata(string localName, IPropertySet Metadata);
	}

	/// <summary>A plug-in workspace factory (implemented by GISquirrelWorkspaceFactory).</summary>
	public interface IPlugInWorkspaceFactoryHelper
	{
		bool ContainsWorkspace(string parentDirectory, IFileNames fileNames);
		string DataSourceName { get; }
		string get_DatasetDescription(esriDatasetType DatasetType);
		string get_WorkspaceDescription(bool plural);
		string GetWorkspaceString(string parentDirectory, IFileNames fileNames);
		bool IsWorkspace(string wksString);
		IPlugInWorkspaceHelper OpenWorkspace(string wksString);
		UID WorkspaceFactoryTypeID { get; }
		esriWorkspaceType WorkspaceType { get; }
	}

	/// <summary>A plug-in workspace factory with connection properties and SQL.</summary>
	public interface IPlugInWorkspaceFactoryHelper2 : IPlugInWorkspaceFactoryHelper
	{
		bool CanSupportSQL { get; }
		IPlugInWorkspaceHelper OpenWorkspaceEx(string wksString, IPropertySet pConnectionProps);
	}

	/// <summary>A plug-in workspace (implemented by GISquirrelWorkspace).</summary>
	public interface IPlugInWorkspaceHelper
	{
		IArray get_DatasetNames(esriDatasetType DatasetType);
		INativeType get_NativeType(esriDatasetType DatasetType, string localName);
		bool OIDIsRecordNumber { get; }
		IPlugInDatasetHelper OpenDataset(string localName);
		bool RowCountIsCalculated { get; }
	}

	/// <summary>A query filter.</summary>
	public interface IQueryFilter
	{
		string WhereClause { set; }
	}

	/// <summary>A domain of a value range.</summary>
	public interface IRangeDomain
	{
		object MaxValue { get; set; }
		object MinValue { get; set; }
	}

	/// <summary>SQL syntax of a workspace (implemented by GISquirrelWorkspaceFactory).</summary>
	public interface ISQLSyntax
	{
		bool GetDelimitedIdentifierCase();
		string GetFunctionName(esriSQLFunctionName sqlFunc);
		bool GetIdentifierCase();
		string GetInvalidCharacters();
		string GetInvalidStartingCharacters();
		IEnumBSTR GetKeywords();
		string GetSpecialCharacter(esriSQLSpecialCharacters sqlSC);
		bool GetStringComparisonCase();
		int GetSupportedClauses();
		int GetSupportedPredicates();
		void ParseColumnName(string FullName, out string dbName, out string ownerName, out string TableName, out string columnName);
		void ParseTableName(string FullName, out string dbName, out string ownerName, out string TableName);
		string QualifyColumnName(string TableName, string columnName);
		string QualifyTableName(string dbName, string ownerName, string TableName);
	}

	/// <summary>A set of selected rows.</summary>
	public interface ISelectionSet
	{
		int Count { get; }
		IEnumIDs IDs { get; }
		void Search(IQueryFilter QueryFilter, bool Recycling, out ICursor Cursor);
	}

	/// <summary>A table.</summary>
	public interface ITable
	{
		IFields Fields { get; }
	}

	/// <summary>A workspace.</summary>
	public interface IWorkspace
	{
		IndexedProperty<esriDatasetType, IEnumDataset> Datasets { get; }
		IEnumDataset get_Datasets(esriDatasetType DatasetType);
		string PathName { get; }
	}

	/// <summary>Modelling aid: the domains of a workspace.</summary>
	public interface IWorkspaceDomains
	{
		int AddDomain(IDomain Domain);
		object Domains { get; }
		IDomain get_DomainByName(string Name);
	}

	/// <summary>The domains of a workspace.</summary>
	public interface IWorkspaceDomains2 : IWorkspaceDomains { }

	/// <summary>Marker: an editable workspace.</summary>
	public interface IWorkspaceEdit { }

	/// <summary>An editable workspace that reports its edit session's changes.</summary>
	public interface IWorkspaceEdit2 : IWorkspaceEdit
	{
		IDataChangesEx get_EditDataChanges(esriEditDataChangesType editChangeType);
	}

	/// <summary>A set of ids; Next gives -1 when there are no more.</summary>
	public interface IFIDSet
	{
		void Next(out int id);
		void Reset();
	}

	/// <summary>Opens workspaces.</summary>
	public interface IWorkspaceFactory
	{
		IWorkspace OpenFromFile(string fileName, int hWnd);
	}

	/// <summary>File extensions a workspace factory handles.</summary>
	public interface IWorkspaceFactoryFileExtensions
	{
		string ActivationExtensions { get; }
		string RelevantExtensions { get; }
	}

	/// <summary>The name of a workspace.</summary>
	public interface IWorkspaceName
	{
		string PathName { get; }
	}

	/// <summary>A coded value domain that keeps its codes in the order added.</summary>
	public class CodedValueDomainClass : ICodedValueDomain, IDomain
	{
		private readonly List<KeyValuePair<object, string>> _codes = new List<KeyValuePair<object, string>>();

		public void AddCode(object Value, string Name) { _codes.Add(new KeyValuePair<object, string>(Value, Name)); }
		public int CodeCount { get { return _codes.Count; } }
		public string get_Name(int Index) { return _codes[Index].Value; }
		public object get_Value(int Index) { return _codes[Index].Key; }

		public string Description { set { } }
		public esriFieldType FieldType { get; set; }
		public esriMergePolicyType MergePolicy { get; set; }
		public string Name { get; set; }
		public esriSplitPolicyType SplitPolicy { get; set; }
	}

	/// <summary>A range domain that keeps what is read of it.</summary>
	public class RangeDomainClass : IRangeDomain, IDomain
	{
		public object MaxValue { get; set; }
		public object MinValue { get; set; }

		public string Description { set { } }
		public esriFieldType FieldType { get; set; }
		public esriMergePolicyType MergePolicy { get; set; }
		public string Name { get; set; }
		public esriSplitPolicyType SplitPolicy { get; set; }
	}

	/// <summary>Checking names against a workspace's rules needs the host.</summary>
	public class FieldCheckerClass : FieldChecker
	{
		public IWorkspace ValidateWorkspace { set { } }
		public void Validate(IFields fields, out IEnumFieldError error, out IFields fixedFields) { throw Host.Needed("Field validation"); }
		public void ValidateTableName(string t, out string f) { throw Host.Needed("Table name validation"); }
	}

	/// <summary>Fetching features by ID needs the host's feature classes.</summary>
	public class GeoDatabaseHelperClass : IGeoDatabaseBridge2
	{
		public IFeatureCursor GetFeatures(IFeatureClass featureClass, ref int[] fids, bool Recycling) { throw Host.Needed("Fetching features by ID"); }
	}

	/// <summary>A query filter; its where clause is for the host's searches.</summary>
	public class QueryFilterClass : IQueryFilter
	{
		public string WhereClause { set { } }
	}

	/// <summary>Dataset types.</summary>
	public enum esriDatasetType
	{
		esriDTAny = 1,
		esriDTFeatureDataset = 2,
		esriDTFeatureClass = 3,
		esriDTTable = 4
	}

	/// <summary>Kinds of change to a row.</summary>
	public enum esriDifferenceType
	{
		esriDifferenceTypeInsert = 1,
		esriDifferenceTypeUpdateNoChange = 2,
		esriDifferenceTypeDeleteNoChange = 3
	}

	/// <summary>Which changes of an edit session are asked for.</summary>
	public enum esriEditDataChangesType
	{
		esriEditDataChangesWithinSession = 1
	}

	/// <summary>Domain types; stored in the database as "CodedValue" and "Range".</summary>
	public enum esriDomainType
	{
		esriDTCodedValue = 1,
		esriDTRange = 2
	}

	/// <summary>Feature types.</summary>
	public enum esriFeatureType
	{
		esriFTSimple = 1
	}

	/// <summary>Field types.</summary>
	public enum esriFieldType
	{
		esriFieldTypeSmallInteger = 0,
		esriFieldTypeInteger = 1,
		esriFieldTypeSingle = 2,
		esriFieldTypeDouble = 3,
		esriFieldTypeString = 4,
		esriFieldTypeDate = 5,
		esriFieldTypeOID = 6,
		esriFieldTypeGeometry = 7,
		esriFieldTypeBlob = 8,
		esriFieldTypeGUID = 9,
		esriFieldTypeGlobalID = 10
	}

	/// <summary>Merge policies; the text after "esriMPT" is what the database stores.</summary>
	public enum esriMergePolicyType
	{
		esriMPTSumValues = 1,
		esriMPTAreaWeighted = 2,
		esriMPTDefaultValue = 3
	}

	/// <summary>SQL functions whose name a workspace factory gives in its dialect.</summary>
	public enum esriSQLFunctionName
	{
		esriSQL_Upper = 1,
		esriSQL_Lower = 2,
		esriSQL_CharLength = 3,
		esriSQL_Substring = 4,
		esriSQL_CurrentDate = 5
	}

	/// <summary>SQL special characters that a workspace factory gives in its dialect.</summary>
	public enum esriSQLSpecialCharacters
	{
		esriSQL_WildcardManyMatch = 1,
		esriSQL_WildcardSingleMatch = 2,
		esriSQL_DelimitedIdentifierPrefix = 3,
		esriSQL_DelimitedIdentifierSuffix = 4
	}

	/// <summary>SQL clauses a workspace factory supports (flags).</summary>
	[System.Flags]
	public enum esriSQLClauses
	{
		esriSQL_Distinct = 1,
		esriSQL_OrderBy = 2,
		esriSQL_GroupBy = 4
	}

	/// <summary>SQL predicates a workspace factory supports (flags).</summary>
	[System.Flags]
	public enum esriSQLPredicates
	{
		esriSQL_Compare = 1,
		esriSQL_Like = 2,
		esriSQL_In = 4,
		esriSQL_Between = 8,
		esriSQL_IsNull = 16,
		esriSQL_Exists = 32
	}

	/// <summary>How a selection combines with the current one.</summary>
	public enum esriSelectionResultEnum
	{
		esriSelectionResultNew = 1,
		esriSelectionResultSubtract = 2
	}

	/// <summary>Split policies; the text after "esriSPT" is what the database stores.</summary>
	public enum esriSplitPolicyType
	{
		esriSPTGeometryRatio = 1,
		esriSPTDuplicate = 2,
		esriSPTDefaultValue = 3
	}

	/// <summary>Workspace types.</summary>
	public enum esriWorkspaceType
	{
		esriFileSystemWorkspace = 1
	}
}
