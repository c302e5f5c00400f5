namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The kinds of database a connection file can name. The names are written to connection files
    /// and settings, so they must not change; Unknown is the default and the "cancel" value.
    /// </summary>
    public enum DatabaseType
    {
        Unknown = 0,
        MssqlSpatial,
        MssqlNonSpatial,
        PostGis,
        Oracle,
        DB2,
        Informix,
        /// <summary>
        /// Legacy SQL Server 2008 spatial type; no connection file carries it.
        /// </summary>
        SQLServer2008
    }
}
