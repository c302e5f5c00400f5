/*
 * Integration tests for the PostGIS back end against a live server. Each test sets up tables with
 * plain SQL and drives the back end through DbFeatureClass objects that point at them. It then
 * checks the outcome with SQL run on separate Npgsql connections. Dispose closes the back end's
 * connection before dropping the schema with CASCADE, so a test that fails midway still leaves no
 * tables in its schema. Tests that use the metadata and domain tables in public drop them before
 * and after, because every test would otherwise see them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using NetTopologySuite.IO;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The PostGIS back end against the database named by GISQ_PG* (see test.sh), reached as the
    /// program reaches it: a connection file and DbFactory.CreateDb. Each test works in a schema
    /// of its own; the metadata tables live in public, as the back end puts them there.
    /// </summary>
    public class DbPgsqlTests : IDisposable
    {
        /// <summary>
        /// The SRID of the spatial reference, and of the SRID=4326 literals in the assertions.
        /// CreateTable and the INSERT statements spell 4326 out again, so all of these must change
        /// together.
        /// </summary>
        private const int Srid = 4326;

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gisq-pg-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// "gisq_" plus 12 lower-case hex digits from a new GUID gives each test instance a schema
        /// name of its own that PostgreSQL needs no quotes for.
        /// </summary>
        private readonly string _schema = "gisq_" + Guid.NewGuid().ToString("N").Substring(0, 12);
        private readonly ConnectionFile _connectionFile;
        private readonly DbBaseClass _db;
        /// <summary>
        /// One spatial reference is shared by every feature class and geometry the helpers make.
        /// Its domain is also what an empty table's envelope is compared with.
        /// </summary>
        private readonly ISpatialReference _spatialReference = new SpatialReferenceEnvironmentClass().CreateSpatialReference(Srid);

        public DbPgsqlTests()
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, "postgis.gisq");
            // The connection values come from the GISQ_PG* environment variables; if GISQ_PGPORT
            // is unset, int.Parse throws and every test here fails at construction. The file is
            // written and read back, so the back end gets a connection file loaded as the program
            // loads one.
            new ConnectionFile(Environment.GetEnvironmentVariable("GISQ_PGHOST"), int.Parse(Environment.GetEnvironmentVariable("GISQ_PGPORT")), SslMode.Disable,
                Environment.GetEnvironmentVariable("GISQ_PGDATABASE"), Environment.GetEnvironmentVariable("GISQ_PGUSER"), Environment.GetEnvironmentVariable("GISQ_PGPASSWORD")) { File = path }.WriteConnectionFile();
            _connectionFile = new ConnectionFile(path);
            _db = DbFactory.CreateDb(_connectionFile);
            // The schema is created on a connection of its own and committed at once. It exists
            // whatever the back end's connection later does.
            Sql("CREATE SCHEMA " + _schema);
        }

        public void Dispose()
        {
            // The back end's connection is closed first, because a transaction still open on it
            // with locks on the schema's tables would make DROP SCHEMA wait.
            _db.CloseConnection();
            // CASCADE removes every table, view and sequence the test made in the schema.
            Sql("DROP SCHEMA " + _schema + " CASCADE");
            Directory.Delete(_folder, true);
        }

        #region Jobs

        [Fact]
        public void CursorReadsEveryRowForAllWhereEnvelopeAndId()
        {
            CreateTable("places", "Point");
            // All three rows go in one statement, so the serial ids 1, 2 and 3 follow the order of
            // the rows.
            Sql("INSERT INTO {0}.places (geom, name, count) VALUES (ST_GeomFromText('POINT(1 2)', 4326), 'a', 1), (ST_GeomFromText('POINT(3 4)', 4326), 'b', 2), (ST_GeomFromText('POINT(5 6)', 4326), 'c', 3)");
            DbFeatureClass fc = FeatureClass("places", esriGeometryType.esriGeometryPoint);

            // The reads run under a licence loaded with an evaluation that starts today. The
            // setting's earlier value is kept first, so finally can restore it and reload the
            // licence for the tests that follow.
            AppSettings settings = AppSettings.Instance(AppSettings.Config.SharedFile);
            string stored = settings.GetSetting("EvaluationStartDate");
            try
            {
                // The date is written as invariant yyyy-MM-dd, so it is stored the same whatever
                // the machine's culture.
                settings.SaveSetting("EvaluationStartDate", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                Licence.Instance.LoadLicenceKey();

                // An oid of -1 with no envelope and no where clause reads every row.
                Assert.Equal(new[] { "1 a 1 2", "2 b 3 4", "3 c 5 6" }, ReadCursor(fc, -1, null, null));
                Assert.Equal(new[] { "2 b 3 4", "3 c 5 6" }, ReadCursor(fc, -1, null, "count > 1"));
                // The envelope from (2, 3) to (4, 5) holds only the point (3 4). The points (1 2)
                // and (5 6) fall outside it.
                Assert.Equal(new[] { "2 b 3 4" }, ReadCursor(fc, -1, Envelope(2, 3, 4, 5), null));
                // An oid of 3 selects the row with id 3 alone.
                Assert.Equal(new[] { "3 c 5 6" }, ReadCursor(fc, 3, null, null));
            }
            finally
            {
                // A setting that was missing comes back as null and is restored as an empty
                // string.
                settings.SaveSetting("EvaluationStartDate", stored ?? string.Empty);
                Licence.Instance.LoadLicenceKey();
            }
        }

        [Fact]
        public void ImportCreatesTheTableWithDomainsKeepsSourceIdsAndIndexesIt()
        {
            // The metadata and domains tables live in public, where every test sees them. They are
            // dropped here to start empty and again in finally to leave nothing behind.
            DropMetadataTables();
            try
            {
                // The source fields carry two domains: a coded value domain with two codes on
                // NAME, and a range from 0 to 10 on COUNT. The two use different split and merge
                // policies, so each policy can be traced into its row of the domains table.
                CodedValueDomainClass kinds = new CodedValueDomainClass { Name = "Kinds", SplitPolicy = esriSplitPolicyType.esriSPTDefaultValue, MergePolicy = esriMergePolicyType.esriMPTDefaultValue };
                kinds.AddCode("a", "Alpha");
                kinds.AddCode("b", "Beta");
                RangeDomainClass counts = new RangeDomainClass { Name = "Counts", MinValue = 0, MaxValue = 10, SplitPolicy = esriSplitPolicyType.esriSPTDuplicate, MergePolicy = esriMergePolicyType.esriMPTSumValues };
                // Fields 2 and 3 are NAME and COUNT, in the order Fields lays them out.
                IFields fields = Fields();
                ((FieldClass)fields.get_Field(2)).Domain = kinds;
                ((FieldClass)fields.get_Field(3)).Domain = counts;
                // The source layer's feature class gives only the fields, the names and the
                // polygon shape type the new table is made from.
                IGeoFeatureLayer layer = new FeatureLayerClass { Name = "Parcels", FeatureClass = new SourceFeatureClass(fields) };
                DbFeatureClass fc = FeatureClass("parcels", esriGeometryType.esriGeometryPolygon);
                fc.Name = "Parcels";
                // A second feature class on the same table under another name. Its domains add
                // rows of their own to the domains table but reuse the one lookup table, as the
                // last assertion shows.
                DbFeatureClass copy = FeatureClass("parcels", esriGeometryType.esriGeometryPolygon);
                copy.Name = "Parcels copy";
                // The metadata and domains tables are created and committed in a transaction of
                // their own before the spatial table is made.
                _db.OpenConnection();
                _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                _db.CreateMetadataTable();
                _db.CreateDomainsTable();
                _db.CommitTransaction();

                _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                _db.CreateNewSpatialTable(fc, layer, false, false);
                Assert.Equal(0, _db.CountFeatureClass(fc));
                _db.CommitTransaction();
                _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                Assert.True(_db.CreateDomains(fc, layer, false));
                Assert.True(_db.CreateDomains(copy, layer, false));
                _db.CommitTransaction();
                // With AutoIncrementPk on and the source-OID flag true, the inserts write the
                // source OIDs 5 and 9 as ids. The third insert comes after AutoIncrementPk is
                // turned off and gets id 10, one past the highest imported id, as the id assertion
                // below checks.
                _db.AutoIncrementPk(fc, true);
                // The length and area field names are passed, so this insert fills the
                // shape_length and shape_area columns the new table was made with.
                _db.InsertFeature(fc, null, Feature("POLYGON((0 0, 0 2, 2 2, 2 0, 0 0))", "a", 1, 5), true, null, "SHAPE_Length", "SHAPE_Area", false, false);
                _db.InsertFeature(fc, null, Feature("POLYGON((2 0, 2 2, 4 2, 4 0, 2 0))", "b", 2, 9), true, null, "SHAPE_Length", "SHAPE_Area", false, false);
                _db.AutoIncrementPk(fc, false);
                // Null length and area field names leave those columns unset for this feature.
                _db.InsertFeature(fc, null, Feature("POLYGON((4 0, 4 2, 6 2, 6 0, 4 0))", "a", 3), false, null, null, null, false, false);
                IEnvelope extent = new EnvelopeClass();
                // The spatial index is checked below by counting GiST indexes on the table. The
                // extent is passed by reference.
                Assert.True(_db.CreateSpatialIndex(fc, ref extent, false));

                // The new table has id and geom first, then the source attributes in lower case,
                // the length and area columns, and the three editing columns.
                Assert.Equal(new[] { "id|integer", "geom|USER-DEFINED", "name|character varying", "count|integer", "shape_length|double precision", "shape_area|double precision",
                    "last_edited_by|character varying", "last_edited_date|timestamp without time zone", "locked_by|character varying" },
                    Rows("SELECT column_name, data_type FROM information_schema.columns WHERE table_schema = '{0}' AND table_name = 'parcels' ORDER BY ordinal_position"));
                // A polygon feature class gets a MULTIPOLYGON column with SRID 4326.
                Assert.Equal("MULTIPOLYGON|4326", Row("SELECT type, srid FROM geometry_columns WHERE f_table_schema = '{0}' AND f_table_name = 'parcels'"));
                Assert.Equal(new[] { "5|a", "9|b", "10|a" }, Rows("SELECT id, name FROM {0}.parcels ORDER BY id"));
                Assert.Equal("1", Row("SELECT COUNT(*) FROM pg_indexes WHERE schemaname = '{0}' AND tablename = 'parcels' AND indexdef LIKE '%USING gist%'"));
                // The coded value domain becomes the lookup table arcsquirrellut_kinds in the test
                // schema, with one row per code in the order the codes were added and sortorder
                // counting from 0.
                Assert.Equal(new[] { "a|Alpha|0", "b|Beta|1" }, Rows("SELECT domainvalue, domainname, sortorder FROM {0}.arcsquirrellut_kinds ORDER BY sortorder"));
                // There is one row for each field with a domain under each feature class name. Min
                // and max are filled only for the range, and the lookup table name only for the
                // coded value domain. Both feature classes point at the same lookup table.
                Assert.Equal(new[] { "Parcels|COUNT|Range|0|10||Duplicate|SumValues", "Parcels|NAME|CodedValue|||arcsquirrellut_kinds|DefaultValue|DefaultValue",
                    "Parcels copy|COUNT|Range|0|10||Duplicate|SumValues", "Parcels copy|NAME|CodedValue|||arcsquirrellut_kinds|DefaultValue|DefaultValue" },
                    Rows("SELECT * FROM public.arcsquirreldomains ORDER BY featureclassname, colname"));
            }
            finally
            {
                _db.CloseConnection();
                DropMetadataTables();
            }
        }

        [Fact]
        public void TableColumnsGiveEachFieldItsTypeAndLength()
        {
            CreateTable("roads", "MultiLineString");
            // A bytea column is added, so the test can check that GetField drops it.
            Sql("ALTER TABLE {0}.roads ADD COLUMN photo bytea");
            _db.OpenConnection();
            // The connection is open only while the columns are read; GetField below works on the
            // rows alone.
            DataView columns = _db.TableColumns(FeatureClass("roads", esriGeometryType.esriGeometryPolyline));
            _db.CloseConnection();

            // A geometry column is no attribute field: the shape field stands for the one the
            // feature class names, and any other is skipped. So is a binary column, which the
            // cursor never fills and a save would overwrite with null.
            Dictionary<string, IField> fields = columns.Cast<DataRowView>().Select(r => _db.GetField(r.Row)).Where(f => f != null).ToDictionary(f => f.Name);
            Assert.Equal(new[] { "id", "name", "count", "shape_length", "last_edited_by", "last_edited_date", "locked_by" }, fields.Keys);
            Assert.Equal(esriFieldType.esriFieldTypeInteger, fields["id"].Type);
            Assert.Equal(esriFieldType.esriFieldTypeString, fields["name"].Type);
            // The lengths come from the column definitions in CreateTable: varchar(50) gives 50
            // and varchar(254) gives 254.
            Assert.Equal(50, fields["name"].Length);
            Assert.Equal(esriFieldType.esriFieldTypeDouble, fields["shape_length"].Type);
            Assert.Equal(254, fields["locked_by"].Length);
            // A timestamp column becomes a date field.
            Assert.Equal(esriFieldType.esriFieldTypeDate, fields["last_edited_date"].Type);
        }

        [Fact]
        public void EnvelopeAndCountOfFilledAndEmptyTables()
        {
            CreateTable("filled", "Point");
            CreateTable("empty", "Point");
            Sql("INSERT INTO {0}.filled (geom) VALUES (ST_GeomFromText('POINT(1 2)', 4326)), (ST_GeomFromText('POINT(3 5)', 4326))");
            double xMin, xMax, yMin, yMax;
            // The spatial reference's domain is what the empty table's envelope must equal, since
            // the table has no features to bound.
            _spatialReference.GetDomain(out xMin, out xMax, out yMin, out yMax);

            _db.OpenConnection();
            IEnvelope filled = _db.Envelope(FeatureClass("filled", esriGeometryType.esriGeometryPoint));
            IEnvelope empty = _db.Envelope(FeatureClass("empty", esriGeometryType.esriGeometryPoint));

            // The filled table's envelope is the bounding box of its two points, (1 2) and (3 5).
            Assert.Equal(new[] { 1.0, 2, 3, 5 }, new[] { filled.XMin, filled.YMin, filled.XMax, filled.YMax });
            Assert.Equal(new[] { xMin, yMin, xMax, yMax }, new[] { empty.XMin, empty.YMin, empty.XMax, empty.YMax });
            Assert.Equal(2, _db.FeatureCount(FeatureClass("filled", esriGeometryType.esriGeometryPoint)));
            Assert.Equal(0, _db.FeatureCount(FeatureClass("empty", esriGeometryType.esriGeometryPoint)));
            // A table that does not exist counts -1, which sets it apart from the empty table's 0.
            Assert.Equal(-1, _db.FeatureCount(FeatureClass("missing", esriGeometryType.esriGeometryPoint)));
            // Each report reader gives one row per geometry type or SRID together with a count.
            // ReadAll disposes each reader after reading it.
            Assert.Equal(new[] { "Point 2" }, ReadAll(_db.FeatureCountByGeometryType(FeatureClass("filled", esriGeometryType.esriGeometryPoint)), "STGeometryType"));
            Assert.Equal(new[] { "4326 2" }, ReadAll(_db.FeatureCountBySrid(FeatureClass("filled", esriGeometryType.esriGeometryPoint)), "STSrid"));
        }

        [Fact]
        public void TablesAndSimpleViewsAreEditableAndOthersSayWhyNot()
        {
            CreateTable("editable", "Point");
            // The aggregate makes the view one that PostgreSQL cannot update, unlike the plain
            // table.
            Sql("CREATE VIEW {0}.summary AS SELECT count(*) AS n FROM {0}.editable");
            // reason is passed by reference; when IsUpdatable returns false, it holds a message
            // that names the object.
            string reason = null;
            _db.OpenConnection();

            Assert.True(_db.IsUpdatable(_schema, "editable", ref reason));
            Assert.False(_db.IsUpdatable(_schema, "summary", ref reason));
            Assert.Contains("summary", reason);
            // A missing object is not updatable either, and its reason names it too.
            Assert.False(_db.IsUpdatable(_schema, "absent", ref reason));
            Assert.Contains("absent", reason);
        }

        [Fact]
        public void SchemasTablesAndColumnsDescribeTheDatabase()
        {
            CreateTable("parcels", "MultiPolygon");
            _db.OpenConnection();

            // Rows.Find throws unless the table has a primary key, so GetSchemas must give one
            // keyed on the schema name.
            Assert.NotNull(_db.GetSchemas().Rows.Find(_schema));
            Assert.Equal(new[] { "parcels" }, _db.GetTables(_schema).AsEnumerable().Select(r => r.Field<string>("TABLE_NAME")));
            DataTable columns = _db.GetColumns(_schema, "parcels");
            // SPECIAL_COLUMN marks candidate id columns as Id. Sorted by INDEX_TYPE, the primary
            // key id comes before count, a plain integer column.
            Assert.Equal(new[] { "id", "count" }, new DataView(columns, "SPECIAL_COLUMN = 'Id'", "INDEX_TYPE", DataViewRowState.CurrentRows).Cast<DataRowView>().Select(r => (string)r["COLUMN_NAME"]));
            // The geometry column is marked geometry instead of Id.
            Assert.Equal(new[] { "geom" }, columns.AsEnumerable().Where(r => r.Field<string>("SPECIAL_COLUMN") == "geometry").Select(r => r.Field<string>("COLUMN_NAME")));
            // A table that does not exist gives an empty column table, not an error.
            Assert.Equal(0, _db.GetColumns(_schema, "not_yet").Rows.Count);
            // A new feature class window asks before any table is chosen.
            Assert.Equal(0, _db.GetColumns(_schema, null).Rows.Count);
        }

        [Fact]
        public void InsertedPointLineAndPolygonReadBackTheSame()
        {
            CreateTable("points", "Point");
            CreateTable("lines", "MultiLineString");
            CreateTable("areas", "MultiPolygon");
            _db.OpenConnection();

            // An import writes the source OID as the id and matches fields by name.
            _db.InsertFeature(FeatureClass("points", esriGeometryType.esriGeometryPoint), null, Feature("POINT(1 2)", "p", 7, 21), true, null, null, null, false, false);
            // The LineString is stored as a MULTILINESTRING. Its segments of 5 (from 0 0 to 3 4)
            // and 4 (from 3 4 to 3 8) give a shape_length of 9.
            _db.InsertFeature(FeatureClass("lines", esriGeometryType.esriGeometryPolyline), null, Feature("LINESTRING(0 0, 3 4, 3 8)", "l", 8), false, null, "SHAPE_LENGTH", null, false, false);
            // For the 2 by 2 square, passing both field names gives a shape_length of 8 and a
            // shape_area of 4.
            _db.InsertFeature(FeatureClass("areas", esriGeometryType.esriGeometryPolygon), null, Feature("POLYGON((0 0, 0 2, 2 2, 2 0, 0 0))", "a", 9), false, null, "SHAPE_LENGTH", "SHAPE_AREA", false, false);

            // The point keeps its source oid 21 as the id because its import flag is true. The
            // line and polygon get the serial's first value, 1.
            Assert.Equal("21|p|7|t", Row("SELECT id, name, count, ST_Equals(geom, 'SRID=4326;POINT(1 2)') FROM {0}.points"));
            Assert.Equal("1|l|8|9|t", Row("SELECT id, name, count, shape_length, ST_Equals(geom, 'SRID=4326;MULTILINESTRING((0 0, 3 4, 3 8))') FROM {0}.lines"));
            // The host draws an exterior ring clockwise, which gives a positive area.
            Assert.Equal("1|a|9|8|4|t", Row("SELECT id, name, count, shape_length, shape_area, ST_Equals(geom, 'SRID=4326;MULTIPOLYGON(((0 0, 0 2, 2 2, 2 0, 0 0)))') FROM {0}.areas"));
        }

        [Fact]
        public void UpdateAndDeleteWorkById()
        {
            CreateTable("sites", "Point");
            // The two rows get ids 1 and 2.
            Sql("INSERT INTO {0}.sites (geom, name, count) VALUES (ST_GeomFromText('POINT(1 1)', 4326), 'one', 1), (ST_GeomFromText('POINT(2 2)', 4326), 'two', 2)");
            DbFeatureClass fc = FeatureClass("sites", esriGeometryType.esriGeometryPoint);
            _db.OpenConnection();

            // UpdateFeature rewrites the shape and attributes of the row with id 1. DeleteFeature
            // removes id 2, leaving the single row that Row requires.
            _db.UpdateFeature(fc, null, 1, Feature("POINT(5 5)", "moved", 10), null, null, false, false);
            _db.DeleteFeature(fc, 2);

            Assert.Equal("1|moved|10|POINT(5 5)", Row("SELECT id, name, count, ST_AsText(geom) FROM {0}.sites"));
        }

        [Fact]
        public void EditorAndDateAreWrittenOnlyWhenAsked()
        {
            CreateTable("tracked", "Point");
            DbFeatureClass fc = FeatureClass("tracked", esriGeometryType.esriGeometryPoint);
            _db.OpenConnection();

            // The last two flags ask for the editor and the edit date. The first insert asks for
            // neither, the second for both.
            _db.InsertFeature(fc, null, Feature("POINT(1 1)", "plain", 1), false, null, null, null, false, false);
            _db.InsertFeature(fc, null, Feature("POINT(2 2)", "tracked", 2), false, null, null, null, true, true);
            // The update of row 1 asks only for the editor, so row 1 gets a last_edited_by but its
            // date stays null.
            _db.UpdateFeature(fc, null, 1, Feature("POINT(1 1)", "plain", 1), null, null, true, false);

            // last_edited_by holds the user name of the connection file.
            Assert.Equal(_connectionFile.Username + "|f", Row("SELECT last_edited_by, last_edited_date IS NOT NULL FROM {0}.tracked WHERE id = 1"));
            Assert.Equal(_connectionFile.Username + "|t", Row("SELECT last_edited_by, last_edited_date IS NOT NULL FROM {0}.tracked WHERE id = 2"));
        }

        [Fact]
        public void BulkUpdateAppliesInsertsUpdatesAndDeletes()
        {
            CreateTable("bulk", "Point");
            // Row 1 is locked by the test's own user; rows 2 and 3 are locked by nobody.
            Sql("INSERT INTO {0}.bulk (geom, name, count, locked_by) VALUES (ST_GeomFromText('POINT(1 1)', 4326), 'one', 1, '" + _connectionFile.Username + "'), " +
                "(ST_GeomFromText('POINT(2 2)', 4326), 'two', 2, NULL), (ST_GeomFromText('POINT(3 3)', 4326), 'three', 3, NULL)");
            DbFeatureClass fc = FeatureClass("bulk", esriGeometryType.esriGeometryPoint);
            _db.OpenConnection();
            // CanBulkUpdate is read after the connection is open.
            Assert.True(_db.CanBulkUpdate);

            _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
            string insertTable, updateTable, deleteTable;
            // Inside the transaction, CreateBulkUpdateTables gives the names of three working
            // tables, one for each kind of change. Passing one of those names to InsertFeature
            // writes the feature there instead of into the feature class's table.
            _db.CreateBulkUpdateTables(fc, out insertTable, out updateTable, out deleteTable);
            _db.InsertFeature(fc, insertTable, Feature("POINT(4 4)", "four", 4), false, null, null, null, true, false);
            // The fifth argument is the id of the row being changed: 1 for the update and 3 for
            // the delete.
            _db.InsertFeature(fc, updateTable, Feature("POINT(9 9)", "uno", 11), false, 1, null, null, true, false);
            _db.InsertFeature(fc, deleteTable, Feature("POINT(3 3)", "three", 3), true, 3, null, null, false, false);
            // BulkUpdate applies the three working tables to the feature class. Row 1 takes its
            // new values and loses its lock, row 2 is untouched, row 3 is deleted, and the new row
            // gets id 4. last_edited_by is written only on rows 1 and 4.
            _db.BulkUpdate(fc, insertTable, updateTable, deleteTable, Feature("POINT(0 0)", null, 0), null, null, true, true, false);
            _db.CommitTransaction();

            Assert.Equal(new[] { "1|uno|11|POINT(9 9)||" + _connectionFile.Username, "2|two|2|POINT(2 2)||", "4|four|4|POINT(4 4)||" + _connectionFile.Username },
                Rows("SELECT id, name, count, ST_AsText(geom), locked_by, last_edited_by FROM {0}.bulk ORDER BY id"));
        }

        [Fact]
        public void BulkUpdateOfALockableLayerReleasesTheLocks()
        {
            CreateTable("lockable", "Point");
            Sql("INSERT INTO {0}.lockable (geom, name, count, locked_by) VALUES (ST_GeomFromText('POINT(1 1)', 4326), 'one', 1, '" + _connectionFile.Username + "')");
            DbFeatureClass fc = FeatureClass("lockable", esriGeometryType.esriGeometryPoint);
            // The edit copy of a lockable layer carries LOCKED_BY like any other column.
            IFields fields = Fields();
            ((FieldsClass)fields).AddField(new FieldClass { Name = "LOCKED_BY", AliasName = "locked_by", Type = esriFieldType.esriFieldTypeString, Length = 254 });
            FeatureStandIn feature = new FeatureStandIn(fields);
            feature.Shape = Geometry("POINT(9 9)");
            feature.set_Value(2, "uno");
            // Value 4 is the added LOCKED_BY field, holding the user as the edit copy has it.
            // After the save the column is empty, so the lock is released rather than written
            // back.
            feature.set_Value(4, _connectionFile.Username);
            _db.OpenConnection();

            _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
            string insertTable, updateTable, deleteTable;
            _db.CreateBulkUpdateTables(fc, out insertTable, out updateTable, out deleteTable);
            _db.InsertFeature(fc, updateTable, feature, false, 1, null, null, false, false);
            // The same feature gives BulkUpdate its field layout, including LOCKED_BY.
            _db.BulkUpdate(fc, insertTable, updateTable, deleteTable, feature, null, null, true, false, false);
            _db.CommitTransaction();

            Assert.Equal("uno|", Row("SELECT name, locked_by FROM {0}.lockable WHERE id = 1"));
        }

        [Fact]
        public void LocksAreTakenForThisUserAndSkipOtherUsersRows()
        {
            CreateTable("locks", "Point");
            // Rows 1 and 4 are free with NULL, row 2 is held by another user, and row 3 is free
            // with an empty string.
            Sql("INSERT INTO {0}.locks (geom, locked_by) VALUES (ST_GeomFromText('POINT(1 1)', 4326), NULL), (ST_GeomFromText('POINT(2 2)', 4326), 'someone_else'), " +
                "(ST_GeomFromText('POINT(3 3)', 4326), ''), (ST_GeomFromText('POINT(4 4)', 4326), NULL)");
            DbFeatureClass fc = FeatureClass("locks", esriGeometryType.esriGeometryPoint);
            string me = _connectionFile.Username;
            _db.OpenConnection();

            // Of ids 1, 2 and 3, only 1 and 3 are free, so 2 rows are locked. Row 2 keeps its
            // other user, and row 4 was not selected.
            Assert.Equal(2, _db.LockSelectedFeatures(fc, "1,2,3"));
            Assert.Equal(new[] { me, "someone_else", me, "" }, Rows("SELECT locked_by FROM {0}.locks ORDER BY id"));
            // The result is 3, counting rows 1, 3 and 4; row 2 stays with the other user.
            Assert.Equal(3, _db.LockAllFeatures(fc));
            // Unlocking writes an empty string, not NULL, and only on this user's rows.
            _db.UnlockUsersFeatures(fc);
            Assert.Equal(new[] { "", "someone_else", "", "" }, Rows("SELECT locked_by FROM {0}.locks ORDER BY id"));
        }

        [Fact]
        public void MetadataTablesAreCreatedAndListRegisteredFeatureClasses()
        {
            DropMetadataTables();
            try
            {
                _db.OpenConnection();
                Assert.Equal(DatabaseType.PostGis, _db.DatabaseType());
                // Before the tables exist, ObjectExistsTransaction returns false when asked for a
                // table or a view.
                Assert.False(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _db.FeatureClassTableSchema, _db.FeatureClassTableName));

                _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                _db.CreateMetadataTable();
                _db.CreateDomainsTable();
                _db.CommitTransaction();

                Assert.True(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Table, _db.FeatureClassTableSchema, _db.FeatureClassTableName));
                Assert.True(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _db.DomainsTableSchema, _db.DomainsTableName));
                Assert.False(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.View, _db.DomainsTableSchema, _db.DomainsTableName));

                // The registrations are written directly with SQL. DatasetNames and
                // GetFeatureClassTable list them sorted by name, so Areas comes before Roads.
                Sql("INSERT INTO public.arcsquirrelmetadata (name, datasourceschema, datasource, datasourcetype, idcolumn, geometrycolumn, geometrytype, srid) " +
                    "VALUES ('Roads', '{0}', 'roads', 'Table', 'id', 'geom', 'Polyline', 4326), ('Areas', '{0}', 'areas', 'Table', 'id', 'geom', 'Polygon', 4326)");
                Assert.Equal(new[] { "Areas", "Roads" }, _db.DatasetNames());
                Assert.Equal(new[] { "Areas", "Roads" }, _db.GetFeatureClassTable().AsEnumerable().Select(r => r.Field<string>("Name")));
                DbFeatureClass roads = FeatureClass("roads", esriGeometryType.esriGeometryPolyline);
                roads.Name = "Roads";
                // With its Name set to the registered name Roads, the feature class counts 1.
                Assert.Equal(1, _db.CountFeatureClass(roads));

                // Metadata is stored and read back under the feature class name.
                _db.set_Metadata("Roads", "<metadata>roads</metadata>");
                Assert.Equal("<metadata>roads</metadata>", _db.get_Metadata("Roads"));
                // Replacing a table on import drops it with its metadata and domain rows.
                CreateTable("roads", "MultiLineString");
                Sql("INSERT INTO public.arcsquirreldomains (featureclassname, colname, domaintype) VALUES ('Roads', 'name', 'Range')");
                // The true flag drops the registration and the domain rows together with the
                // table, as the next three checks show.
                _db.DeleteTable(_schema, "roads", true);
                Assert.False(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _schema, "roads"));
                Assert.Equal(new[] { "Areas" }, _db.DatasetNames());
                Assert.Equal("0", Row("SELECT COUNT(*) FROM public.arcsquirreldomains"));
                // Deleting a feature class leaves its data but takes its domain rows.
                CreateTable("areas", "MultiPolygon");
                Sql("INSERT INTO public.arcsquirreldomains (featureclassname, colname, domaintype) VALUES ('Areas', 'name', 'Range')");
                // DeleteFeatureClass takes the registered name, not a schema and table.
                _db.DeleteFeatureClass("Areas");
                Assert.Empty(_db.DatasetNames());
                Assert.Equal("0", Row("SELECT COUNT(*) FROM public.arcsquirreldomains"));
                Assert.True(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Table, _schema, "areas"));
            }
            finally
            {
                _db.CloseConnection();
                DropMetadataTables();
            }
        }

        [Fact]
        public void ViewDefinitionsRoundTrip()
        {
            CreateTable("base", "Point");
            _db.OpenConnection();

            // A null result means the view was created.
            Assert.Null(_db.CreateView("SELECT id, geom FROM " + _schema + ".base WHERE id > 0", _schema, "first"));
            string definition = _db.GetViewDefinition(_schema, "first");
            // The stored definition comes back as a complete CREATE VIEW statement with the schema
            // and name in double quotes.
            Assert.StartsWith("CREATE VIEW \"" + _schema + "\".\"first\" AS", definition);

            List<DbBaseClass.SqlViewStatementElement> elements = _db.AnalyzeViewDefinition(definition);
            // There are exactly four elements, in this order.
            Assert.Equal(new[] { "Command", "ViewSchema", "ViewName", "SelectStatement" }, elements.Select(e => e.Name));
            Assert.Equal("CREATE", _db.GetViewDefinitionElement("Command", elements));
            Assert.Equal(_schema, _db.GetViewDefinitionElement("ViewSchema", elements));
            Assert.Equal("first", _db.GetViewDefinitionElement("ViewName", elements));
            Assert.StartsWith("SELECT", _db.GetViewDefinitionElement("SelectStatement", elements));

            // ComposeViewDefinition takes the elements by reference. Composing with the name
            // second also changes the ViewName element in the list, as the next check shows.
            string second = _db.ComposeViewDefinition(ref elements, null, "second");
            Assert.Equal("second", _db.GetViewDefinitionElement("ViewName", elements));
            Assert.Null(_db.CreateView(second, _schema, "second"));
            // The command becomes ALTER and the select is replaced. The composed text then changes
            // the existing view second to filter id > 1.
            _db.SetViewDefinitionElement("Command", "ALTER", ref elements);
            _db.SetViewDefinitionElement("SelectStatement", "SELECT id, geom FROM " + _schema + ".base WHERE id > 1", ref elements);
            Assert.Null(_db.CreateView(_db.ComposeViewDefinition(ref elements, null, null), _schema, "second"));

            Assert.True(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.View, _schema, "second"));
            Assert.Contains("id > 1", _db.GetViewDefinition(_schema, "second"));
            Assert.Equal(DbFeatureClass.DataSourceTypeEnum.View, _db.GetDataSourceType(FeatureClass("second", esriGeometryType.esriGeometryPoint)));
            // A table has no view definition, so the result is null.
            Assert.Null(_db.GetViewDefinition(_schema, "base"));
            // A null element list gives null rather than throwing.
            Assert.Null(_db.GetViewDefinitionElement("Command", null));
        }

        [Fact]
        public void RolledBackInsertIsNotKept()
        {
            CreateTable("undone", "Point");
            _db.OpenConnection();

            _db.BeginTransaction(IsolationLevel.ReadCommitted, false);
            _db.InsertFeature(FeatureClass("undone", esriGeometryType.esriGeometryPoint), null, Feature("POINT(1 1)", "gone", 1), false, null, null, null, false, false);
            _db.RollbackTransaction();
            // A second rollback with no transaction open must not throw.
            _db.RollbackTransaction();

            Assert.Equal("0", Row("SELECT COUNT(*) FROM {0}.undone"));
        }

        [Fact]
        public void ALookupOtherThanTheDomainUnderItsNameGetsTheNextFreeName()
        {
            // A table named kinds already exists in the schema, holding the code a.
            Sql("CREATE TABLE {0}.kinds (domainvalue varchar(10), domainname varchar(50), sortorder integer)");
            Sql("INSERT INTO {0}.kinds VALUES ('a', 'Alpha', 0)");
            IFeatureWorkspace workspace = new EditDomainTests.ScratchWorkspace();
            CodedValueDomainClass other = new CodedValueDomainClass { Name = "kinds", FieldType = esriFieldType.esriFieldTypeString };
            // The workspace's domain kinds holds only the code b, so it does not match the table.
            other.AddCode("b", "Beta");
            ((IWorkspaceDomains2)workspace).AddDomain(other);
            IDbCommand command;
            IDbDataAdapter adapter;
            // The command gets a connection of its own from the connection file, apart from the
            // back end's. The test closes it afterwards.
            _db.CreateDbCommand(_connectionFile, null, out command, out adapter);
            string error = null;

            // Because the kinds table and the kinds domain differ, the new domain is given the
            // next free name, kinds_1, and no error is reported.
            IDomain domain = EditingUtilities.CreateCodedDomain(ref workspace, _db, command, new FieldClass { Name = "KIND", Type = esriFieldType.esriFieldTypeString },
                _schema, "kinds", esriSplitPolicyType.esriSPTDefaultValue, esriMergePolicyType.esriMPTDefaultValue, ref error);
            command.Connection.Close();

            Assert.Null(error);
            Assert.Equal("kinds_1", domain.Name);
        }

        #endregion

        #region Rules and error paths

        [Fact]
        public void VerifySyntaxLeavesNothingBehind()
        {
            CreateTable("checked", "Point");
            _db.OpenConnection();

            // A valid statement gives null and leaves no view behind.
            Assert.Null(_db.VerifySyntax("CREATE VIEW " + _schema + ".verified AS SELECT id FROM " + _schema + ".checked"));
            Assert.False(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _schema, "verified"));
            // The misspelt SELEC gives a message that is not empty.
            Assert.False(string.IsNullOrEmpty(_db.VerifySyntax("CREATE VIEW " + _schema + ".broken AS SELEC id FROM " + _schema + ".checked")));
            // ALTER VIEW on a view that does not exist also gives null, and creates nothing.
            Assert.Null(_db.VerifySyntax("ALTER VIEW " + _schema + ".altered AS SELECT id FROM " + _schema + ".checked"));
            Assert.False(_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _schema, "altered"));
        }

        [Fact]
        public void IdentifiersAreQuotedOnceAndFoldedToLowerCase()
        {
            // An unquoted name is folded to lower case inside double quotes, while a name that is
            // already quoted keeps its case.
            Assert.Equal("\"my table\"", _db.QuoteIdentifier("My Table"));
            Assert.Equal("\"My Table\"", _db.QuoteIdentifier("\"My Table\""));
            // An embedded double quote survives the trip through quoting and unquoting.
            Assert.Equal("a\"b", _db.UnquoteIdentifier(_db.QuoteIdentifier("a\"b")));
            Assert.Equal("\"s\".\"t\"", _db.QualifyTableName("s", "t", true));
            // Case is folded and the - and . become underscores: My-Layer.v2 gives my_layer_v2.
            Assert.Equal("my_layer_v2", _db.FormatTableName("My-Layer.v2"));
        }

        [Fact]
        public void WrongPasswordRaisesNpgsqlException()
        {
            // Everything matches the working file except the password.
            ConnectionFile wrong = new ConnectionFile(_connectionFile.Server, _connectionFile.Port, SslMode.Disable, _connectionFile.Database, _connectionFile.Username, "wrong-" + _connectionFile.Password);

            // ThrowsAny also accepts subtypes of NpgsqlException, thrown by either CreateDb or
            // OpenConnection.
            Assert.ThrowsAny<NpgsqlException>(() => DbFactory.CreateDb(wrong).OpenConnection());
        }

        [Fact]
        public void OneFailedImportFeatureDoesNotStopTheNext()
        {
            CreateTable("strict", "Point");
            DbFeatureClass fc = FeatureClass("strict", esriGeometryType.esriGeometryPoint);
            _db.OpenConnection();

            // 51 characters overflow name varchar(50), so this insert throws. The next insert on
            // the same connection must still succeed.
            Assert.ThrowsAny<NpgsqlException>(() => _db.InsertFeature(fc, null, Feature("POINT(1 1)", new string('x', 51), 1), false, null, null, null, false, false));
            _db.InsertFeature(fc, null, Feature("POINT(2 2)", "fits", 2), false, null, null, null, false, false);

            Assert.Equal("fits", Row("SELECT name FROM {0}.strict"));
        }

        [Fact]
        public void ABulkSaveThatCannotStartOnItsFirstLayerReportsTheLayer()
        {
            // The feature class's table is gone, so the save cannot make its bulk update tables.
            EditDetails details = EditSession(FeatureClass("dropped", esriGeometryType.esriGeometryPoint));
            try
            {
                // The message starts with the edit layer's name and a tab, which names the layer
                // that failed.
                Assert.StartsWith("dropped edit\t", EditingUtilities.SaveFeaturesBulk(details, false));
            }
            finally
            {
                // EditChanges is static and details came from EditDetails.Instance, so both are
                // cleared for the tests that follow.
                EditingUtilities.EditChanges = null;
                details.Clear();
            }
        }

        [Fact]
        public void AFailedSaveKeepsTheOriginalFeaturesForTheNextSave()
        {
            // The deleted feature is still referenced from another table, so the delete fails.
            CreateTable("parcels", "Point");
            Sql("INSERT INTO {0}.parcels (geom) VALUES (ST_GeomFromText('POINT(1 1)', 4326))");
            // owners references parcel 1, so deleting that row breaks the foreign key.
            Sql("CREATE TABLE {0}.owners (parcel integer REFERENCES {0}.parcels (id))");
            Sql("INSERT INTO {0}.owners VALUES (1)");
            EditDetails details = EditSession(FeatureClass("parcels", esriGeometryType.esriGeometryPoint));
            try
            {
                Assert.StartsWith("parcels edit\t", EditingUtilities.SaveFeatures(ref details, false));
                // Feature 1 is still held among the layer's original features, so a later save can
                // try the delete again.
                Assert.Equal(new[] { 1 }, details.OriginalFeatures[0].Keys);
            }
            finally
            {
                EditingUtilities.EditChanges = null;
                details.Clear();
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs SQL on a connection of its own; {0} stands for the test schema.
        /// </summary>
        private void Sql(string sql)
        {
            // Each call opens and closes a connection of its own without a transaction, so its
            // changes commit at once and do not depend on the back end's transaction.
            using (NpgsqlConnection conn = new NpgsqlConnection(_connectionFile.ConnectionString))
            {
                conn.Open();
                // string.Format puts the schema in place of {0}, so any literal braces in the SQL
                // would need doubling.
                using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format(sql, _schema), conn))
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Each row as its values joined with "|", NULL as an empty string.
        /// </summary>
        private string[] Rows(string sql)
        {
            List<string> rows = new List<string>();
            using (NpgsqlConnection conn = new NpgsqlConnection(_connectionFile.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format(sql, _schema), conn))
                using (NpgsqlDataReader dr = cmd.ExecuteReader())
                {
                    // Booleans become t or f. Other values are formatted with the invariant
                    // culture, so numbers read the same on any machine.
                    while (dr.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, dr.FieldCount).Select(i => dr.IsDBNull(i) ? "" : dr.GetValue(i) is bool ? ((bool)dr.GetValue(i) ? "t" : "f") : Convert.ToString(dr.GetValue(i), CultureInfo.InvariantCulture))));
                }
            }
            return rows.ToArray();
        }

        private string Row(string sql)
        {
            // Single throws unless the query returns exactly one row.
            return Rows(sql).Single();
        }

        /// <summary>
        /// A report reader's rows as "value count", closed after reading.
        /// </summary>
        private static string[] ReadAll(IDataReader reader, string column)
        {
            List<string> rows = new List<string>();
            using (reader)
            {
                // Each entry is the value of the report column, a space, and the count column.
                while (reader.Read())
                    rows.Add(reader[column] + " " + reader["count"]);
            }
            return rows.ToArray();
        }

        /// <summary>
        /// A table laid out as the back end makes them, with a text and an integer attribute.
        /// </summary>
        private void CreateTable(string table, string geometryType)
        {
            // id is serial, so rows inserted without an id get 1, 2, 3 and so on. shape_length is
            // added for line and polygon tables, and shape_area for polygon tables only.
            Sql("CREATE TABLE {0}." + table + " (id serial PRIMARY KEY, geom geometry(" + geometryType + ", 4326), name varchar(50), count integer" +
                (geometryType == "MultiLineString" || geometryType == "MultiPolygon" ? ", shape_length double precision" : "") +
                (geometryType == "MultiPolygon" ? ", shape_area double precision" : "") +
                ", last_edited_by varchar(254), last_edited_date timestamp, locked_by varchar(254))");
        }

        private void DropMetadataTables()
        {
            // IF EXISTS lets this run when the tables were never made.
            Sql("DROP TABLE IF EXISTS public.arcsquirrelmetadata, public.arcsquirreldomains");
        }

        private DbFeatureClass FeatureClass(string table, esriGeometryType geometryType)
        {
            // The feature class points at the test schema, using id and geom as CreateTable lays
            // them out. Name and DataSource are both the table name until a test renames the
            // feature class.
            DbFeatureClass fc = new DbFeatureClass(_connectionFile);
            fc.DataSourceSchema = _schema;
            fc.Name = table;
            fc.DataSource = table;
            fc.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table;
            fc.IdColumn = "id";
            fc.GeometryColumn = "geom";
            fc.GeometryType = geometryType;
            fc.SpatialReference = _spatialReference;
            return fc;
        }

        /// <summary>
        /// An edit session on one feature class whose only change is the deletion of its feature 1.
        /// </summary>
        private EditDetails EditSession(DbFeatureClass fc)
        {
            // Puts one layer at index 0 of each of the EditDetails lists: the original layer, its
            // feature class, the edit layer, the five field flags and the original features keyed
            // by OID.
            EditDetails details = EditDetails.Instance;
            details.OriginalLayers = new List<IGeoFeatureLayer>();
            details.OriginalLayers.Add(new FeatureLayerClass { Name = fc.DataSource });
            details.OriginalDbFeatureClasses.Add(fc);
            // The edit layer's feature class is an EditCopy named EDIT, the same as the ClassName
            // in the changes below.
            details.EditLayers.Add(new FeatureLayerClass { Name = fc.DataSource + " edit", FeatureClass = new EditCopy(Fields()) });
            details.EditLayerLockable.Add(false);
            details.EditLayerHasLastEditedByField.Add(false);
            details.EditLayerHasLastEditedDateField.Add(false);
            details.EditLayerHasShapeLengthField.Add(false);
            details.EditLayerHasShapeAreaField.Add(false);
            details.OriginalFeatures.Add(new Dictionary<int, IFeature> { [1] = Feature("POINT(1 1)", "a", 1) });
            EditingUtilities.EditChanges = new DataChanges();
            // The changes hold one deletion, id 1 mapped to 1, and no inserts or updates.
            EditingUtilities.EditChanges.ChangedClasses.Add(new DataChanges.FeatureClassChanges
            {
                ClassName = "EDIT", InsertedIds = new Dictionary<int, int>(), UpdatedIds = new Dictionary<int, int>(), DeletedIds = new Dictionary<int, int> { [1] = 1 }
            });
            return details;
        }

        private IGeometry Geometry(string wkt)
        {
            // NetTopologySuite parses the WKT and writes it as WKB. ImportFromWkb then takes the
            // byte count and a reference to the first byte.
            byte[] wkb = new WKBWriter().Write(new WKTReader().Read(wkt));
            GeometryStandIn geometry = new PointClass();
            int count = wkb.Length;
            geometry.ImportFromWkb(ref count, ref wkb[0]);
            geometry.SpatialReference = _spatialReference;
            return geometry;
        }

        private IEnvelope Envelope(double xMin, double yMin, double xMax, double yMax)
        {
            IEnvelope envelope = new EnvelopeClass();
            envelope.XMin = xMin;
            envelope.YMin = yMin;
            envelope.XMax = xMax;
            envelope.YMax = yMax;
            return envelope;
        }

        /// <summary>
        /// The fields of a feature: OID, Shape and the two attributes, whose aliases are the
        /// column names as an edit copy has them.
        /// </summary>
        private IFields Fields()
        {
            FieldsClass fields = new FieldsClass();
            // The tests set values by index, so the order matters: 0 OID, 1 Shape, 2 NAME, 3
            // COUNT.
            fields.AddField(new FieldClass { Name = "OBJECTID", Type = esriFieldType.esriFieldTypeOID, Editable = false });
            fields.AddField(new FieldClass { Name = "Shape", Type = esriFieldType.esriFieldTypeGeometry });
            // The NAME length of 50 matches varchar(50) in CreateTable.
            fields.AddField(new FieldClass { Name = "NAME", AliasName = "name", Type = esriFieldType.esriFieldTypeString, Length = 50 });
            fields.AddField(new FieldClass { Name = "COUNT", AliasName = "count", Type = esriFieldType.esriFieldTypeInteger });
            return fields;
        }

        /// <summary>
        /// oid defaults to 1, and becomes the id only in inserts that use the source OID.
        /// </summary>
        private IFeature Feature(string wkt, string name, int count, int oid = 1)
        {
            FeatureStandIn feature = new FeatureStandIn(Fields());
            feature.set_Value(0, oid);
            feature.Shape = Geometry(wkt);
            feature.set_Value(2, name);
            feature.set_Value(3, count);
            return feature;
        }

        /// <summary>
        /// Drives a plug-in cursor as the host does, one geometry object for every row, and gives
        /// each row as "id name x y".
        /// </summary>
        private List<string> ReadCursor(DbFeatureClass fc, int oid, IEnvelope envelope, string whereClause)
        {
            IFields fields = Fields();
            // All four field indexes are asked for. An oid of -1 reads without an id filter; any
            // other value reads only that id.
            GISquirrelCursor cursor = new GISquirrelCursor(fields, oid, new[] { 0, 1, 2, 3 }, envelope, fc, whereClause);
            List<string> rows = new List<string>();
            // IsFinished is checked before each row, so an empty result gives an empty list.
            while (!cursor.IsFinished())
            {
                // As the host may, each row's shape is asked for with a new geometry.
                IPoint shape = new PointClass();
                FeatureStandIn row = new FeatureStandIn(fields);
                int id = cursor.QueryValues(row);
                cursor.QueryShape(shape);
                rows.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", id, row.get_Value(2), shape.X, shape.Y));
                // A COMException from NextRecord is caught, so the loop ends only through
                // IsFinished.
                try
                {
                    cursor.NextRecord();
                }
                catch (COMException)
                {
                }
            }
            return rows;
        }

        /// <summary>
        /// A source layer's feature class as the import reads it for the new table: its fields.
        /// </summary>
        private class SourceFeatureClass : IFeatureClass
        {
            private readonly IFields _fields;

            public SourceFeatureClass(IFields fields)
            {
                _fields = fields;
            }

            /// <summary>
            /// The fields, the names and the shape type are answered. Members that create, count,
            /// insert or search features throw NotSupportedException.
            /// </summary>
            public IFields Fields { get { return _fields; } }
            public bool HasOID { get { return true; } }
            public string AliasName { get { return "Parcels"; } }
            public string OIDFieldName { get { return "OBJECTID"; } }
            public string ShapeFieldName { get { return "Shape"; } }
            /// <summary>
            /// Polygon matches the Parcels import; the area and length fields are null.
            /// </summary>
            public esriGeometryType ShapeType { get { return esriGeometryType.esriGeometryPolygon; } }
            public IField AreaField { get { return null; } }
            public IField LengthField { get { return null; } }
            public UID CLSID { get { throw new NotSupportedException(); } }
            public UID EXTCLSID { get { throw new NotSupportedException(); } }
            public IFeature CreateFeature() { throw new NotSupportedException(); }
            public IFeatureBuffer CreateFeatureBuffer() { throw new NotSupportedException(); }
            public int FeatureCount(IQueryFilter QueryFilter) { throw new NotSupportedException(); }
            public IFeatureCursor Insert(bool useBuffering) { throw new NotSupportedException(); }
            public IFeatureCursor Search(IQueryFilter filter, bool Recycling) { throw new NotSupportedException(); }
        }

        /// <summary>
        /// A layer's copy in the scratch edit workspace, named as the changes name it.
        /// </summary>
        private class EditCopy : SourceFeatureClass, IDataset
        {
            public EditCopy(IFields fields) : base(fields) { }

            public string Category { get { return null; } }
            /// <summary>
            /// The workspace is null and the category is null.
            /// </summary>
            public string Name { get { return "EDIT"; } }
            public IWorkspace Workspace { get { return null; } }
        }

        #endregion
    }
}
