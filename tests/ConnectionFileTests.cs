/*
 * Round-trip tests for connection files. Each test writes a file with WriteConnectionFile into a
 * temporary folder of its own, reads it back through the path constructor and checks the values
 * that come out. The constructor makes the folder and Dispose deletes it with its content, so each
 * test instance's files stay apart from every other's.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class ConnectionFileTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gisq-cf-" + Guid.NewGuid().ToString("N"));

        public ConnectionFileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void PostGisFileKeepsEveryValue()
        {
            string path = Path.Combine(_folder, "pg.gisq");
            // The port, SSL mode and password are written along with the rest, so the read must
            // bring back each of them, not only the server and database.
            new ConnectionFile("dbhost", 5433, SslMode.Disable, "gis", "editor", "secret") { File = path }.WriteConnectionFile();

            ConnectionFile read = new ConnectionFile(path);

            Assert.Equal("dbhost", read.Server);
            Assert.Equal(5433, read.Port);
            Assert.Equal(SslMode.Disable, read.SslMode);
            Assert.Equal("gis", read.Database);
            Assert.Equal("editor", read.Username);
            Assert.Equal("secret", read.Password);
            Assert.Equal(DatabaseType.PostGis, read.DatabaseType);
        }

        [Fact]
        public void LegacyTypeIsReadAsMssqlSpatialAndRewritten()
        {
            string path = Path.Combine(_folder, "legacy.gisq");
            new ConnectionFile("sqlhost", "gis", AuthenticationType.WindowsAuthentication, null, null, DatabaseType.MssqlSpatial) { File = path }.WriteConnectionFile();
            // The stored type is renamed to SqlServerSpatial, so the read must map that name to
            // MssqlSpatial and write the file back with the current name, as the second assertion
            // checks in the file on disk.
            File.WriteAllText(path, File.ReadAllText(path).Replace(">MssqlSpatial<", ">SqlServerSpatial<"));

            ConnectionFile read = new ConnectionFile(path);

            Assert.Equal(DatabaseType.MssqlSpatial, read.DatabaseType);
            Assert.Equal("MssqlSpatial", XElement.Load(path).Element("ConnectionFile").Element("DatabaseType").Value);
        }
    }
}
