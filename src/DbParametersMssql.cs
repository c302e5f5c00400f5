/*
 * Collects SQL Server parameters for a feature class and keeps in step the column fragments that
 * insert and update statements are built from.
 */
using Microsoft.SqlServer.Types;
using System.Data.SqlClient;

#region DbParametersMssql

namespace Seldanix.GISquirrel
{
    class DbParametersMssql : DbParametersBase<SqlParameter>
    {
        public DbParametersMssql(DbBaseClass db, DbFeatureClass dbFClass) : base(db, dbFClass) { }

        internal override void AddParameter(string name, SqlParameter parameter)
        {
            try
            {
                name = _db.QuoteIdentifier(name);
                _fields.Add(name);
                _insertFields.Add(parameter.ParameterName);
                _updateFields.Add(name + "=" + parameter.ParameterName);
                _bulkUpdateFields.Add(name + " = u." + name);
                _parameters.Add(parameter);
            }
            catch
            {
                throw;
            }
        }
    }
}

#endregion
