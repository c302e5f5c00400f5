/*
 * Writes a real connection file for one database type into a fresh temporary folder and drives the
 * PostgreSQL and SQL Server factories through IsWorkspace, ContainsWorkspace, GetWorkspaceString
 * and OpenWorkspace. A factory must accept a file of its own type, refuse one of the other type,
 * and rewrite a file that uses the alternate name for the non-spatial SQL Server type. xUnit
 * creates a class instance per test, so each test gets its own folder, and Dispose removes it.
 */
using System;
using System.IO;
using System.Xml.Linq;
using ESRI.ArcGIS.esriSystem;
using Npgsql;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The plug-in factories as the host calls them, each over a folder that holds one connection
    /// file.
    /// </summary>
    public class WorkspaceFactoryTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so every instance's folder name is
        /// unique and path-safe.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "gisq-wf-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The delete is recursive, so it also removes the per-type subfolders and the files in
            // them.
            Directory.Delete(_folder, true);
        }

        private string WriteConnectionFile(DatabaseType databaseType)
        {
            // A subfolder named after the database type holds only this one connection file.
            string folder = Path.Combine(_folder, databaseType.ToString());
            Directory.CreateDirectory(folder);
            // PostGis uses the host, port and SSL constructor. Every other type uses Windows
            // authentication with no user name or password.
            ConnectionFile connectionFile = databaseType == DatabaseType.PostGis
                ? new ConnectionFile("dbhost", 5432, SslMode.Disable, "gis", "editor", "secret")
                : new ConnectionFile("sqlhost", "gis", AuthenticationType.WindowsAuthentication, null, null, databaseType);
            // File must be set before WriteConnectionFile, which writes to that path.
            connectionFile.File = Path.Combine(folder, "connection.gisq");
            connectionFile.WriteConnectionFile();
            return connectionFile.File;
        }

        private static GISquirrelWorkspaceFactory CreateFactory(DatabaseType databaseType)
        {
            // The cast gives both branches of the conditional one common type.
            return databaseType == DatabaseType.PostGis ? (GISquirrelWorkspaceFactory)new PgsqlWorkspaceFactory() : new MssqlWorkspaceFactory();
        }

        [Theory]
        [InlineData(DatabaseType.PostGis)]
        [InlineData(DatabaseType.MssqlSpatial)]
        public void FactoryRecognisesAndOpensItsConnectionFile(DatabaseType databaseType)
        {
            string file = WriteConnectionFile(databaseType);
            string folder = Path.GetDirectoryName(file);
            GISquirrelWorkspaceFactory factory = CreateFactory(databaseType);

            Assert.True(factory.IsWorkspace(folder));
            Assert.True(factory.ContainsWorkspace(folder, new FileNamesClass(file)));
            // The workspace string is the file path, whether the factory is given the folder plus
            // file names or the file path with null names.
            Assert.Equal(file, factory.GetWorkspaceString(folder, new FileNamesClass(file)));
            Assert.Equal(file, factory.GetWorkspaceString(file, null));
            Assert.IsType<GISquirrelWorkspace>(factory.OpenWorkspace(file));
        }

        [Theory]
        [InlineData(DatabaseType.PostGis, DatabaseType.MssqlSpatial)]
        [InlineData(DatabaseType.MssqlSpatial, DatabaseType.PostGis)]
        public void FactoryRefusesTheOtherDatabaseType(DatabaseType factoryType, DatabaseType fileType)
        {
            string file = WriteConnectionFile(fileType);
            string folder = Path.GetDirectoryName(file);
            GISquirrelWorkspaceFactory factory = CreateFactory(factoryType);

            Assert.False(factory.IsWorkspace(folder));
            Assert.False(factory.ContainsWorkspace(folder, new FileNamesClass(file)));
            // Refusing a file shows up as a null workspace string, not an exception.
            Assert.Null(factory.GetWorkspaceString(folder, new FileNamesClass(file)));
            Assert.Null(factory.GetWorkspaceString(file, null));
        }

        [Fact]
        public void LegacyConnectionFileIsRecognisedAndUpgraded()
        {
            string file = WriteConnectionFile(DatabaseType.MssqlNonSpatial);
            // This swaps the stored type text for SQLServerNonSpatial, which the SQL Server
            // factory must still accept.
            File.WriteAllText(file, File.ReadAllText(file).Replace(">MssqlNonSpatial<", ">SQLServerNonSpatial<"));

            Assert.True(new MssqlWorkspaceFactory().IsWorkspace(Path.GetDirectoryName(file)));
            // Reading the file in IsWorkspace rewrites it on disk with the current type name.
            Assert.Equal("MssqlNonSpatial", XElement.Load(file).Element("ConnectionFile").Element("DatabaseType").Value);
        }
    }
}
