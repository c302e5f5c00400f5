/*
 * Collects column names and typed ADO.NET parameters for one database feature class, generic over
 * the provider's parameter type. Subclasses fill the lists through AddParameter, and callers read
 * them back as comma-joined column strings and a parameter array.
 */
using System;
using System.Data;
using System.Linq;

namespace Seldanix.GISquirrel
{
    internal abstract class DbParametersBase<T> where T : IDataParameter, new()
    {
        #region Fields

        protected DbBaseClass _db;
        protected DbFeatureClass _dbFClass;

        /// <summary>
        /// Each list starts empty and is joined on its own, so insert and update text can name
        /// different columns; an empty list joins to an empty string.
        /// </summary>
        protected System.Collections.Generic.List<string> _fields = new System.Collections.Generic.List<string>();
        protected System.Collections.Generic.List<string> _insertFields = new System.Collections.Generic.List<string>();
        protected System.Collections.Generic.List<string> _updateFields = new System.Collections.Generic.List<string>();
        protected System.Collections.Generic.List<string> _bulkUpdateFields = new System.Collections.Generic.List<string>();

        protected System.Collections.Generic.List<T> _parameters = new System.Collections.Generic.List<T>();

        #endregion

        #region Constructors

        internal DbParametersBase(DbBaseClass db, DbFeatureClass dbFClass)
        {
            this._db = db;
            this._dbFClass = dbFClass;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Joins with bare commas and no spaces or quoting, so names A and B give A,B.
        /// </summary>
        internal string Fields { get { return String.Join(",", _fields.ToArray()); } }
        /// <summary>
        /// Returns the live list, so a caller's changes also change Fields.
        /// </summary>
        internal System.Collections.Generic.List<string> FieldList { get { return _fields; } }
        internal string InsertFields { get { return String.Join(",", _insertFields.ToArray()); } }
        internal string UpdateFields { get { return String.Join(",", _updateFields.ToArray()); } }
        internal string BulkUpdateFields { get { return String.Join(",", _bulkUpdateFields.ToArray()); } }
        /// <summary>
        /// Builds a new array on each read, in the order the parameters were added.
        /// </summary>
        internal T[] Parameters { get { return _parameters.ToArray(); } }

        #endregion

        #region Methods
        internal abstract void AddParameter(String name, T parameter);

        #endregion

    }
}
