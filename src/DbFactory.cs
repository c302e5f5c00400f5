/*
 * Chooses the database class for a connection file from its DatabaseType: spatial or non-spatial
 * SQL Server, or PostGIS. Any other value throws an ArgumentException naming the type.
 */
using System;

namespace Seldanix.GISquirrel
{
    internal class DbFactory
    {
        internal static DbBaseClass CreateDb(ConnectionFile connFile)
        {
            switch (connFile.DatabaseType)
            {
                case DatabaseType.MssqlSpatial:
                    return new DbMssqlSpatial(connFile);
                case DatabaseType.MssqlNonSpatial:
                    return new DbMssqlNonSpatial(connFile);
                case DatabaseType.PostGis:
                    return new DbPgsql(connFile);
                default:
                    throw new ArgumentException(
                        string.Format("The database type {0} is not recognized.", connFile.DatabaseType)); 
            }
        }

    }
}
