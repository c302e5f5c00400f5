/*
 * Checks that DbFeatureClass strips database and schema qualifiers from DataSource and Name using
 * the quoting rules of its current ConnectionFile. Building these ConnectionFile objects only sets
 * values; nothing connects.
 */
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// How a feature class strips its database and schema from the names it is given; no
    /// connection is opened for this.
    /// </summary>
    public class FeatureClassNameTests
    {
        [Fact]
        public void QuotedDatabaseAndSchemaPrefixesAreStrippedWholly()
        {
            DbFeatureClass fc = new DbFeatureClass(new ConnectionFile("localhost", 5432, SslMode.Disable, "gis", "u", "p")) { DataSourceSchema = "public" };

            fc.DataSource = "\"public\".\"roads\"";
            fc.Name = "\"gis\".\"roads\"";

            // The whole "public". prefix goes, quotes and dot included, while the table keeps its
            // own quotes.
            Assert.Equal("\"roads\"", fc.DataSource);
            Assert.Equal("\"roads\"", fc.UnqualifiedName);
        }

        [Fact]
        public void NamesAreStrippedByTheNewConnectionsRulesOnceTheConnectionIsChanged()
        {
            DbFeatureClass fc = new DbFeatureClass(new ConnectionFile("sqlhost", "gis", AuthenticationType.DatabaseAuthentication, "u", "p", DatabaseType.MssqlSpatial)) { DataSourceSchema = "public" };
            fc.DataSource = "[public].[roads]";

            // The bracketed name above was stripped under SQL Server rules. From here the
            // double-quoted PostgreSQL form must be recognised instead.
            fc.ConnectionFile = new ConnectionFile("localhost", 5432, SslMode.Disable, "gis", "u", "p");
            fc.DataSource = "\"public\".\"roads\"";

            Assert.Equal("\"roads\"", fc.DataSource);
        }
    }
}
