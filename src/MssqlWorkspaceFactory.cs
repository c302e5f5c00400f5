using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The plug-in workspace factory helper that the host creates for SQL Server connection files,
    /// with or without the spatial type. Names are quoted, qualified and parsed by the SQL Server
    /// back end.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("DF2313A5-2767-4C40-8F50-4A4ECA198DFB")]
    [ProgId("GISquirrelPlugin.MssqlWorkspaceFactory")]
    [ComVisible(true)]
    [DatabaseType(DatabaseType.MssqlSpatial)]
    [DatabaseType(DatabaseType.MssqlNonSpatial)]
    public class MssqlWorkspaceFactory : GISquirrelWorkspaceFactory
    {
        private DbBaseClass _db;

        /// <summary>
        /// The back end is made from a connection file that holds only the database type; it never
        /// opens a connection here. Both SQL Server back ends share their naming rules.
        /// </summary>
        private DbBaseClass Db
        {
            get { return _db ?? (_db = DbFactory.CreateDb(new ConnectionFile { DatabaseType = DatabaseType.MssqlSpatial })); }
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
                uid.Value = "{1130EF0C-A9B7-4C45-945B-C7904CB35FDD}";
                return uid;
            }
        }

        #endregion

        #region ISQLSyntax Members

        /// <summary>
        /// Names compare without case under the default collation, quoted or not.
        /// </summary>
        public override bool GetDelimitedIdentifierCase()
        {
            return false;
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
                    return "LEN";
                case esriSQLFunctionName.esriSQL_Substring:
                    return "SUBSTRING";
                case esriSQLFunctionName.esriSQL_CurrentDate:
                    return "GETDATE";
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
            return string.Join(",", DbBaseClass.InvalidCharactersDictionary[typeof(DbMssql)].Value.ToCharArray());
        }

        public override string GetInvalidStartingCharacters()
        {
            return string.Join(",", DbBaseClass.InvalidCharactersDictionary[typeof(DbMssql)].Key.ToCharArray());
        }

        /// <summary>
        /// The words that SQL Server reserves.
        /// </summary>
        public override IEnumBSTR GetKeywords()
        {
            return new EnumBSTR(("ADD ALL ALTER AND ANY AS ASC AUTHORIZATION BACKUP BEGIN BETWEEN BREAK BROWSE BULK BY " +
                "CASCADE CASE CHECK CHECKPOINT CLOSE CLUSTERED COALESCE COLLATE COLUMN COMMIT COMPUTE CONSTRAINT CONTAINS " +
                "CONTAINSTABLE CONTINUE CONVERT CREATE CROSS CURRENT CURRENT_DATE CURRENT_TIME CURRENT_TIMESTAMP " +
                "CURRENT_USER CURSOR DATABASE DBCC DEALLOCATE DECLARE DEFAULT DELETE DENY DESC DISK DISTINCT DISTRIBUTED " +
                "DOUBLE DROP DUMP ELSE END ERRLVL ESCAPE EXCEPT EXEC EXECUTE EXISTS EXIT EXTERNAL FETCH FILE FILLFACTOR " +
                "FOR FOREIGN FREETEXT FREETEXTTABLE FROM FULL FUNCTION GOTO GRANT GROUP HAVING HOLDLOCK IDENTITY " +
                "IDENTITY_INSERT IDENTITYCOL IF IN INDEX INNER INSERT INTERSECT INTO IS JOIN KEY KILL LEFT LIKE LINENO " +
                "LOAD MERGE NATIONAL NOCHECK NONCLUSTERED NOT NULL NULLIF OF OFF OFFSETS ON OPEN OPENDATASOURCE OPENQUERY " +
                "OPENROWSET OPENXML OPTION OR ORDER OUTER OVER PERCENT PIVOT PLAN PRECISION PRIMARY PRINT PROC PROCEDURE " +
                "PUBLIC RAISERROR READ READTEXT RECONFIGURE REFERENCES REPLICATION RESTORE RESTRICT RETURN REVERT REVOKE " +
                "RIGHT ROLLBACK ROWCOUNT ROWGUIDCOL RULE SAVE SCHEMA SECURITYAUDIT SELECT SEMANTICKEYPHRASETABLE " +
                "SEMANTICSIMILARITYDETAILSTABLE SEMANTICSIMILARITYTABLE SESSION_USER SET SETUSER SHUTDOWN SOME STATISTICS " +
                "SYSTEM_USER TABLE TABLESAMPLE TEXTSIZE THEN TO TOP TRAN TRANSACTION TRIGGER TRUNCATE TRY_CONVERT TSEQUAL " +
                "UNION UNIQUE UNPIVOT UPDATE UPDATETEXT USE USER VALUES VARYING VIEW WAITFOR WHEN WHERE WHILE WITH " +
                "WITHIN WRITETEXT").Split(' '));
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
            return false;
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
            string name = Db.QualifyColumnName(ownerName, table, columnName);
            return string.IsNullOrEmpty(dbName) ? name : Db.QuoteIdentifier(dbName) + Db.SchemaSeparator + name;
        }

        /// <summary>
        /// A database name, when given, leads the owner and table.
        /// </summary>
        public override string QualifyTableName(string dbName, string ownerName, string TableName)
        {
            string name = Db.QualifyTableName(ownerName, TableName);
            return string.IsNullOrEmpty(dbName) ? name : Db.QuoteIdentifier(dbName) + Db.SchemaSeparator + name;
        }

        #endregion
    }
}
