using System;
using System.Data;
using System.Runtime.InteropServices;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Typed table of the registered feature classes, one row per row of the metadata table.
    /// Name holds the stored (unqualified) feature class name.
    /// </summary>
    [ComVisible(false)]
    internal class DbFeatureClassDataSet : DataSet
    {
        internal class DbFeatureClassDataTable : DataTable
        {
            public DbFeatureClassDataTable() : base("DbFeatureClass")
            {
                foreach (string columnName in new[] { "Name", "EditingGroup", "DataSourceSchema", "DataSource", "DataSourceType", "IdColumn", "GeometryColumn", "GeometryType" })
                    Columns.Add(columnName, typeof(string));
                Columns.Add("Srid", typeof(int));
                foreach (string columnName in new[] { "XMin", "YMin", "XMax", "YMax" })
                    Columns.Add(columnName, typeof(double));
            }
        }
    }
}
