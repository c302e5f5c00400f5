using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Checks the feature classes registered in a database against the tables and views they name,
    /// and reports the findings to the user.
    /// </summary>
    internal class IntegrityCheck
    {
        /// <summary>
        /// For each registered feature class, checks that its table or view exists and that it holds
        /// the id and geometry columns; the findings are shown in a message window.
        /// </summary>
        internal void PerformIntegrityCheck(ConnectionFile connectionFile, DbFeatureClassDataSet.DbFeatureClassDataTable featureClasses, IApplication app)
        {
            StringBuilder report = new StringBuilder();
            int faulty = 0;
            DbBaseClass db = DbFactory.CreateDb(connectionFile);
            try
            {
                db.OpenConnection();
                foreach (DataRow row in featureClasses.Rows)
                {
                    List<string> problems = CheckFeatureClass(db, row);
                    if (problems.Count > 0)
                    {
                        faulty++;
                        report.AppendFormat("Feature class '{0}':", row.Field<string>("Name")).AppendLine();
                        problems.ForEach(p => report.Append("    ").AppendLine(p));
                    }
                }
                report.Insert(0, string.Format("{0} of {1} feature classes checked have errors.{2}{2}", faulty, featureClasses.Rows.Count, Environment.NewLine));
            }
            catch (Exception ex)
            {
                report.AppendLine().AppendFormat("The check stopped with an error: {0}", ex.Message);
            }
            finally
            {
                db.CloseConnection();
            }

            ShowMessageWindow.RaiseMessageWindow(report.ToString(), "Integrity Check", app);
        }

        /// <summary>
        /// Lists what is wrong with one registered feature class; an empty list when nothing is.
        /// Column names are compared without regard to case, as the data source matches them.
        /// </summary>
        private List<string> CheckFeatureClass(DbBaseClass db, DataRow featureClass)
        {
            List<string> problems = new List<string>();
            string schema = featureClass.Field<string>("DataSourceSchema");
            string dataSource = featureClass.Field<string>("DataSource");

            if (!db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, schema, dataSource))
            {
                problems.Add(string.Format("Table or view {0} does not exist.", db.QualifyTableName(schema, dataSource)));
                return problems;
            }

            List<string> columns = db.GetColumns(schema, dataSource).AsEnumerable().Select(r => r.Field<string>("COLUMN_NAME")).ToList();
            foreach (string column in new[] { "IdColumn", "GeometryColumn" })
            {
                string columnName = featureClass.Field<string>(column);
                if (!columns.Any(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase)))
                    problems.Add(string.Format("{0} '{1}' does not exist in {2}.", column == "IdColumn" ? "Id column" : "Geometry column", columnName, db.QualifyTableName(schema, dataSource)));
            }
            return problems;
        }
    }
}
