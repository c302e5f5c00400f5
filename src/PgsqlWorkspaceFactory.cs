using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The plug-in workspace factory helper that the host creates for PostGIS connection files.
    /// Names are quoted, qualified and parsed by the PostGIS back end.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("45D06631-2AA6-40C7-846C-69753176FE4E")]
    [ProgId("GISquirrelPlugin.PgsqlWorkspaceFactory")]
    [ComVisible(true)]
    [DatabaseType(DatabaseType.PostGis)]
    public class PgsqlWorkspaceFactory : GISquirrelWorkspaceFactory
    {
        private DbBaseClass _db;

        /// <summary>
        /// The back end is made from a connection file that holds only the database type; it never
        /// opens a connection here.
        /// </summary>
        private DbBaseClass Db
        {
            get { return _db ?? (_db = DbFactory.CreateDb(new ConnectionFile { DatabaseType = DatabaseType.PostGis })); }
        }

        #region IPlugInWorkspaceFactoryHelper2 Members

        /// <summary>
        /// The class ID under which the host registers the workspace factory that wraps this
        /// helper.
        /// </summary>
        public override UID WorkspaceFactoryTypeID
        {
            get
            {
                UID uid = new UIDClass();
                uid.Value = "{4FE5C23B-0217-4BAA-BC63-A3523C4FA687}";
                return uid;
            }
        }

        #endregion

        #region ISQLSyntax Members

        /// <summary>
        /// Quoted names keep their case; unquoted names are folded to lower case.
        /// </summary>
        public override bool GetDelimitedIdentifierCase()
        {
            return true;
        }

        public override string GetFunctionName(esriSQLFunctionName sqlFunc)
        {
            switch (sqlFunc)
            {
                case esriSQLFunctionName.esriSQL_Upper:
                    return "UPPER";
                case esriSQLFunctionName.esriSQL_Lower:
                    return "LOWER";
                case esriSQLFunctionName.esriSQL_CharLength:
                    return "CHAR_LENGTH";
                case esriSQLFunctionName.esriSQL_Substring:
                    return "SUBSTRING";
                case esriSQLFunctionName.esriSQL_CurrentDate:
                    return "CURRENT_DATE";
                default:
                    return null;
            }
        }

        public override bool GetIdentifierCase()
        {
            return false;
        }

        public override string GetInvalidCharacters()
        {
            return string.Join(",", DbBaseClass.InvalidCharactersDictionary[typeof(DbPgsql)].Value.ToCharArray());
        }

        public override string GetInvalidStartingCharacters()
        {
            return string.Join(",", DbBaseClass.InvalidCharactersDictionary[typeof(DbPgsql)].Key.ToCharArray());
        }

        /// <summary>
        /// The words that PostgreSQL reserves.
        /// </summary>
        public override IEnumBSTR GetKeywords()
        {
            return new EnumBSTR(("ALL ANALYSE ANALYZE AND ANY ARRAY AS ASC ASYMMETRIC BOTH CASE CAST CHECK COLLATE COLUMN " +
                "CONSTRAINT CREATE CURRENT_CATALOG CURRENT_DATE CURRENT_ROLE CURRENT_TIME CURRENT_TIMESTAMP CURRENT_USER " +
                "DEFAULT DEFERRABLE DESC DISTINCT DO ELSE END EXCEPT FALSE FETCH FOR FOREIGN FROM GRANT GROUP HAVING IN " +
                "INITIALLY INTERSECT INTO LATERAL LEADING LIMIT LOCALTIME LOCALTIMESTAMP NOT NULL OFFSET ON ONLY OR ORDER " +
                "PLACING PRIMARY REFERENCES RETURNING SELECT SESSION_USER SOME SYMMETRIC TABLE THEN TO TRAILING TRUE UNION " +
                "UNIQUE USER USING VARIADIC WHEN WHERE WINDOW WITH").Split(' '));
        }

        public override string GetSpecialCharacter(esriSQLSpecialCharacters sqlSC)
        {
            switch (sqlSC)
            {
                case esriSQLSpecialCharacters.esriSQL_WildcardManyMatch:
                    return "%";
                case esriSQLSpecialCharacters.esriSQL_WildcardSingleMatch:
                    return "_";
                case esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierPrefix:
                    return Db.QuotePrefix;
                case esriSQLSpecialCharacters.esriSQL_DelimitedIdentifierSuffix:
                    return Db.QuoteSuffix;
                default:
                    return null;
            }
        }

        public override bool GetStringComparisonCase()
        {
            return true;
        }

        public override int GetSupportedClauses()
        {
            return (int)(esriSQLClauses.esriSQL_Distinct | esriSQLClauses.esriSQL_OrderBy | esriSQLClauses.esriSQL_GroupBy);
        }

        public override int GetSupportedPredicates()
        {
            return (int)(esriSQLPredicates.esriSQL_Compare | esriSQLPredicates.esriSQL_Like | esriSQLPredicates.esriSQL_In |
                esriSQLPredicates.esriSQL_Between | esriSQLPredicates.esriSQL_IsNull | esriSQLPredicates.esriSQL_Exists);
        }

        /// <summary>
        /// The text after the last separator is the column; the back end reads it as it reads one
        /// part of a table name, and what comes before it as a table name.
        /// </summary>
        public override void ParseColumnName(string FullName,
            out string dbName, out string ownerName, out string TableName, out string columnName)
        {
            int separator = FullName.LastIndexOf(Db.SchemaSeparator, StringComparison.Ordinal);
            Db.ParseTableName(FullName.Substring(separator + 1), out dbName, out ownerName, out columnName);
            dbName = ownerName = TableName = string.Empty;
            if (separator > 0)
                ParseTableName(FullName.Substring(0, separator), out dbName, out ownerName, out TableName);
        }

        public override void ParseTableName(string FullName,
            out string dbName, out string ownerName, out string TableName)
        {
            Db.ParseTableName(FullName, out dbName, out ownerName, out TableName);
        }

        public override string QualifyColumnName(string TableName, string columnName)
        {
            string dbName, ownerName, table;
            Db.ParseTableName(TableName, out dbName, out ownerName, out table);
            return Db.QualifyColumnName(ownerName, table, columnName);
        }

        /// <summary>
        /// A PostgreSQL name does not carry its database, so dbName is not used.
        /// </summary>
        public override string QualifyTableName(string dbName, string ownerName, string TableName)
        {
            return Db.QualifyTableName(ownerName, TableName);
        }

        #endregion
    }
}
