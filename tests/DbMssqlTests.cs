/*
 * Runs the SQL Server name rules and catalogue readers of the back end without a server. A back
 * end is built from a connection file held in memory and fed names, catalogue rows or view texts,
 * and its answers are compared. No test opens a connection, so the host and credentials are never
 * used. Theories give each case for MssqlSpatial and MssqlNonSpatial, so the two classes must
 * agree.
 */
using System.Collections.Generic;
using System.Data;
using ESRI.ArcGIS.Geodatabase;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The SQL Server back end cannot reach a server here, so only its rules that need none are
    /// checked: identifier quoting, qualifying and parsing names, and making names for new objects.
    /// Each case runs on both classes DbFactory makes for a SQL Server connection.
    /// </summary>
    public class DbMssqlTests
    {
        /// <summary>
        /// The connection file is built in memory and never written to disk; DbFactory picks the
        /// class from the database type passed in.
        /// </summary>
        private static DbBaseClass CreateDb(DatabaseType databaseType)
        {
            return DbFactory.CreateDb(new ConnectionFile("sqlhost", "gis", AuthenticationType.DatabaseAuthentication, "editor", "secret", databaseType));
        }

        /// <summary>A nullable column as TableColumns reads it from the catalogue.</summary>
        private static DataRow ColumnRow(string columnName, string dataType, string columnDefault, int length)
        {
            // The column names are the catalogue names GetField looks up. CHARACTER_MAXIMUM_LENGTH
            // is typed int, so the length goes in as a number, not as text.
            DataTable columns = new DataTable();
            foreach (string name in new[] { "COLUMN_NAME", "DATA_TYPE", "IS_NULLABLE", "COLUMN_DEFAULT" })
                columns.Columns.Add(name, typeof(string));
            columns.Columns.Add("CHARACTER_MAXIMUM_LENGTH", typeof(int));
            // Rows.Add returns the new row, which stays attached to its table, so GetField can
            // read its columns by name. IS_NULLABLE is always YES here.
            return columns.Rows.Add(columnName, dataType, "YES", columnDefault, length);
        }

        /// <summary>
        /// Quoting wraps a name in brackets and doubles each closing bracket inside it. A name that
        /// is already bracketed with its inner closing brackets doubled is left alone. "[a]b]" is
        /// not such a name, since its inner "]" stands single, so it is quoted whole: "[" +
        /// "[a]]b]]" + "]" gives "[[a]]b]]]".
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "roads", "[roads]")]
        [InlineData(DatabaseType.MssqlSpatial, "[roads]", "[roads]")]
        [InlineData(DatabaseType.MssqlSpatial, "my roads", "[my roads]")]
        [InlineData(DatabaseType.MssqlSpatial, "a]b", "[a]]b]")]
        [InlineData(DatabaseType.MssqlSpatial, "[a]]b]", "[a]]b]")]
        [InlineData(DatabaseType.MssqlSpatial, "[a]b]", "[[a]]b]]]")]
        [InlineData(DatabaseType.MssqlNonSpatial, "roads", "[roads]")]
        [InlineData(DatabaseType.MssqlNonSpatial, "[a]]b]", "[a]]b]")]
        public void QuotingBracketsOnceAndDoublesClosingBrackets(DatabaseType databaseType, string identifier, string quoted)
        {
            DbBaseClass db = CreateDb(databaseType);

            Assert.Equal(quoted, db.QuoteIdentifier(identifier));
            // Quoting the quoted result again must change nothing, for every case above.
            Assert.Equal(quoted, db.QuoteIdentifier(db.QuoteIdentifier(identifier)));
        }

        /// <summary>
        /// Brackets are stripped and doubled closing brackets halved only for a well-formed
        /// bracketed name. "[a]b]" is not one, so it comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "[roads]", "roads")]
        [InlineData(DatabaseType.MssqlSpatial, "roads", "roads")]
        [InlineData(DatabaseType.MssqlSpatial, "[a]]b]", "a]b")]
        [InlineData(DatabaseType.MssqlSpatial, "[a]b]", "[a]b]")]
        [InlineData(DatabaseType.MssqlNonSpatial, "[my roads]", "my roads")]
        public void UnquotingUndoesQuoting(DatabaseType databaseType, string identifier, string unquoted)
        {
            DbBaseClass db = CreateDb(databaseType);

            Assert.Equal(unquoted, db.UnquoteIdentifier(identifier));
            // The round trip: "a]b" quotes to "[a]]b]" and unquotes back to "a]b". "[a]b]" quotes
            // to "[[a]]b]]]" and unquotes back to "[a]b]".
            Assert.Equal(unquoted, db.UnquoteIdentifier(db.QuoteIdentifier(unquoted)));
        }

        /// <summary>
        /// With quote true, each part is quoted (parts already in brackets stay as they are) and
        /// the parts are joined with a dot. With quote false, the parts are unquoted instead, so
        /// "[a]]b]" becomes a]b. An empty schema drops the schema and its dot.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "dbo", "roads", true, "[dbo].[roads]")]
        [InlineData(DatabaseType.MssqlSpatial, "[dbo]", "[roads]", true, "[dbo].[roads]")]
        [InlineData(DatabaseType.MssqlSpatial, "[dbo]", "[a]]b]", false, "dbo.a]b")]
        [InlineData(DatabaseType.MssqlSpatial, "", "roads", true, "[roads]")]
        [InlineData(DatabaseType.MssqlNonSpatial, "gis data", "roads", true, "[gis data].[roads]")]
        public void QualifiedTableNamesJoinSchemaAndTable(DatabaseType databaseType, string schema, string table, bool quote, string qualified)
        {
            Assert.Equal(qualified, CreateDb(databaseType).QualifyTableName(schema, table, quote));
        }

        /// <summary>
        /// An empty table name drops the schema as well, leaving only the quoted column. A column
        /// that is already bracketed is not quoted twice.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "dbo", "roads", "name", "[dbo].[roads].[name]")]
        [InlineData(DatabaseType.MssqlSpatial, "dbo", "", "name", "[name]")]
        [InlineData(DatabaseType.MssqlNonSpatial, "dbo", "roads", "[name]", "[dbo].[roads].[name]")]
        public void QualifiedColumnNamesJoinTableAndColumn(DatabaseType databaseType, string schema, string table, string column, string qualified)
        {
            Assert.Equal(qualified, CreateDb(databaseType).QualifyColumnName(schema, table, column, true));
        }

        /// <summary>
        /// Splits a name of one to three parts into database, owner and table. Missing leading
        /// parts come back as empty strings, not null. A dot inside brackets belongs to its part,
        /// and each part is unquoted, so "[my.schema]" gives my.schema and "[a]]b]" gives a]b.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "gis.dbo.roads", "gis", "dbo", "roads")]
        [InlineData(DatabaseType.MssqlSpatial, "dbo.roads", "", "dbo", "roads")]
        [InlineData(DatabaseType.MssqlSpatial, "roads", "", "", "roads")]
        [InlineData(DatabaseType.MssqlSpatial, "[gis].[my.schema].[a]]b]", "gis", "my.schema", "a]b")]
        [InlineData(DatabaseType.MssqlNonSpatial, "[dbo].roads", "", "dbo", "roads")]
        public void ParsingSplitsAtSeparatorsOutsideBrackets(DatabaseType databaseType, string fullName, string dbName, string ownerName, string tableName)
        {
            string parsedDb, parsedOwner, parsedTable;

            CreateDb(databaseType).ParseTableName(fullName, out parsedDb, out parsedOwner, out parsedTable);

            Assert.Equal(dbName, parsedDb);
            Assert.Equal(ownerName, parsedOwner);
            Assert.Equal(tableName, parsedTable);
        }

        /// <summary>
        /// Qualifying and then parsing must give the parts back, even for a table with a bracket or
        /// a schema with a dot in it.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "dbo", "a]b")]
        [InlineData(DatabaseType.MssqlNonSpatial, "my.schema", "roads")]
        public void ParsingReadsBackAQualifiedName(DatabaseType databaseType, string schema, string table)
        {
            DbBaseClass db = CreateDb(databaseType);
            string dbName, ownerName, tableName;

            // With quote true, the schema's dot is inside brackets, so parsing splits only at the
            // dot QualifyTableName adds between schema and table.
            db.ParseTableName(db.QualifyTableName(schema, table, true), out dbName, out ownerName, out tableName);

            Assert.Equal(schema, ownerName);
            Assert.Equal(table, tableName);
        }

        /// <summary>
        /// PreserveIdentifierCase is off by default, so new names are lower case.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "My Roads-2", true, "my_roads_2")]
        [InlineData(DatabaseType.MssqlSpatial, "[Roads.v2]", true, "roads_v2")]
        [InlineData(DatabaseType.MssqlSpatial, "it's (old)", true, "it_s__old_")]
        [InlineData(DatabaseType.MssqlSpatial, "My Roads-2", false, "my roads-2")]
        [InlineData(DatabaseType.MssqlNonSpatial, "Main~Street{1}", true, "main_street_1_")]
        public void NewTableNamesAreUnquotedAndSanitised(DatabaseType databaseType, string identifier, bool sanitize, string formatted)
        {
            // With sanitize true, brackets are removed and each space and punctuation character in
            // these cases becomes an underscore. "it's (old)" gives "it_s__old_": the apostrophe,
            // the space and both parentheses each become one. With sanitize false, only the case
            // is folded.
            Assert.Equal(formatted, CreateDb(databaseType).FormatTableName(identifier, sanitize));
        }

        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "OBJECTID", true, "objectid")]
        [InlineData(DatabaseType.MssqlSpatial, "Road Name!", true, "road_name_")]
        [InlineData(DatabaseType.MssqlNonSpatial, "[Area %]", true, "area__")]
        [InlineData(DatabaseType.MssqlNonSpatial, "Area %", false, "area %")]
        public void NewColumnNamesAreUnquotedAndSanitised(DatabaseType databaseType, string identifier, bool sanitize, string formatted)
        {
            // Column names follow the same rule: "[Area %]" loses its brackets, then the space and
            // the % each become an underscore, giving "area__".
            Assert.Equal(formatted, CreateDb(databaseType).FormatColumnName(identifier, sanitize));
        }

        /// <summary>
        /// A text column's default reaches the field only when the catalogue holds a literal; an
        /// expression or NULL would otherwise become the text of every new feature.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "(NULL)", null)]
        [InlineData(DatabaseType.MssqlSpatial, "(suser_sname())", null)]
        [InlineData(DatabaseType.MssqlNonSpatial, "(N'it''s')", "it's")]
        public void TextFieldsTakeOnlyLiteralDefaults(DatabaseType databaseType, string columnDefault, string defaultValue)
        {
            // The catalogue keeps the default in parentheses. (N'it''s') is a literal whose
            // doubled quote is unescaped to it's, while (NULL) and a function call give a null
            // default.
            IField field = CreateDb(databaseType).GetField(ColumnRow("created_by", "nvarchar", columnDefault, 254));

            Assert.Equal(defaultValue, field.DefaultValue);
        }

        /// <summary>
        /// The cursor never fills a binary column, so a field for one would make every save write
        /// null over its data.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "varbinary")]
        [InlineData(DatabaseType.MssqlNonSpatial, "image")]
        public void BinaryColumnsGiveNoField(DatabaseType databaseType, string dataType)
        {
            // The length is -1 and there is no default. GetField gives null rather than a field,
            // so callers have to skip null results.
            Assert.Null(CreateDb(databaseType).GetField(ColumnRow("photo", dataType, null, -1)));
        }

        /// <summary>
        /// The server keeps comments written before CREATE VIEW, such as a scripting header, in
        /// the stored definition; the header must still be read, or the view cannot be altered.
        /// </summary>
        [Theory]
        [InlineData(DatabaseType.MssqlSpatial, "/****** Object:  View [dbo].[v] ******/\r\nCREATE VIEW [dbo].[v]\r\nAS\r\nSELECT id FROM t")]
        [InlineData(DatabaseType.MssqlNonSpatial, "-- roads\r\nCREATE VIEW dbo.v AS\r\nSELECT id FROM t")]
        public void StoredViewDefinitionsAreReadPastLeadingComments(DatabaseType databaseType, string definition)
        {
            DbBaseClass db = CreateDb(databaseType);

            // AnalyzeViewDefinition splits the text into named elements, which
            // GetViewDefinitionElement then looks up by name.
            List<DbBaseClass.SqlViewStatementElement> elements = db.AnalyzeViewDefinition(definition);

            Assert.Equal("CREATE", db.GetViewDefinitionElement("Command", elements));
            Assert.Equal("dbo", db.GetViewDefinitionElement("ViewSchema", elements));
            Assert.Equal("v", db.GetViewDefinitionElement("ViewName", elements));
            // The parts come out unquoted whether the header used [dbo].[v] or dbo.v. The select
            // statement comes back without the AS keyword and the line breaks around it.
            Assert.Equal("SELECT id FROM t", db.GetViewDefinitionElement("SelectStatement", elements));
        }
    }
}
