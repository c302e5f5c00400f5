/*
 * Builds a plain-text report on one DbFeatureClass and serves it to a report window bound to this
 * view model. The window reads ReportText. On first access it runs GetReportText, which combines
 * the class's stored definition with live counts and an extent queried over a new database
 * connection, and then caches the text. OkCommand only raises CloseFeatureClassReportWindowEvent,
 * so closing the window is left to whatever subscribed to that event.
 */
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{ 
    [ComVisible(false)]
    public class FeatureClassReportViewModel : ViewModelBase
    {
        #region Private class members
        /// <summary>
        /// Created on the first read of OkCommand and reused after that, so every binding gets the
        /// same command instance.
        /// </summary>
        private RelayCommand _okCommand;

        private IApplication _app;
        private DbFeatureClass _dbFeatureClass;
        /// <summary>
        /// Stays null until ReportText is first read.
        /// </summary>
        private string _reportText;
        #endregion

        #region Events
        // Event for Report window to close
        internal delegate void CloseFeatureClassReportWindowEventEventHandler();
        /// <summary>
        /// Raised by Ok; with no subscriber the OK button has no effect.
        /// </summary>
        internal event CloseFeatureClassReportWindowEventEventHandler CloseFeatureClassReportWindowEvent;
        #endregion

        #region Object Creation
        /// <summary>
        /// Nothing is queried here; the database is touched only when ReportText is first read.
        /// </summary>
        public FeatureClassReportViewModel(IApplication application, DbFeatureClass dbFClass)
        {
            _app = application;
            _dbFeatureClass = dbFClass;
        }
        #endregion

        #region Bindable Properties
        public override string WindowTitle
        {
            get { return "Feature Class Report"; }
        }

        public ICommand OkCommand
        {
            get
            {
                if (_okCommand == null)
                {
                    Action<object> execute = new Action<object>(Ok);
                    _okCommand = new RelayCommand(execute);
                }

                return _okCommand;
            }
        }

        private void Ok(object param)
        {
            // The null check keeps Ok from throwing when no window has subscribed.
            if (CloseFeatureClassReportWindowEvent != null)
                CloseFeatureClassReportWindowEvent();
        }

        public string ReportText
        {
            get
            {
                // GetReportText always returns at least its header line, even after a failure. So
                // the report is built once per view model, and later reads return the cached text,
                // including any error message it holds.
                if (string.IsNullOrEmpty(_reportText))
                    _reportText = GetReportText();
                return _reportText;
            }
        }

        private string GetReportText()
        {
            StringBuilder sb = new StringBuilder();
            DbBaseClass db = null;
            try
            {
                sb.AppendLine("Feature Class definition");
                sb.AppendLine(string.Format("\tName: {0}", _dbFeatureClass.UnqualifiedName));
                sb.AppendLine(string.Format("\tDatabase: {0}", _dbFeatureClass.ConnectionFile.Database));
                sb.AppendLine(string.Format("\tDataSourceSchema: {0}", _dbFeatureClass.DataSourceSchema));
                sb.AppendLine(string.Format("\tDataSource: {0}", _dbFeatureClass.DataSource));
                sb.AppendLine(string.Format("\tDataSourceType: {0}", _dbFeatureClass.DataSourceType));
                sb.AppendLine(string.Format("\tEditingGroup: {0}", _dbFeatureClass.EditingGroup));
                sb.AppendLine(string.Format("\tGeometryColumn: {0}", _dbFeatureClass.GeometryColumn));
                sb.AppendLine(string.Format("\tIdColumn: {0}", _dbFeatureClass.IdColumn));
                sb.AppendLine(string.Format("\tGeometryType: {0}", _dbFeatureClass.GeometryTypeString));
                sb.AppendLine(string.Format("\tSpatialReference: {0}", _dbFeatureClass.SpatialReference.Name));

                sb.Append(Environment.NewLine);
                sb.AppendLine("Features stored in feature class");
                IDataReader rdr = null;
                // The connection opens only after the definition section is written. A failure
                // while reading the definition, such as a null SpatialReference, therefore returns
                // that partial text with no connection to close.
                db = DbFactory.CreateDb(_dbFeatureClass.ConnectionFile);
                db.OpenConnection();
                // FeatureCount signals failure with -1. A count of 42 prints "42", while -1 prints
                // the error note in its place.
                int fCount = db.FeatureCount(_dbFeatureClass);
                sb.AppendLine(string.Format("\tTotal number of features: {0}", (fCount != -1) ? fCount.ToString() : "(Error counting features.)"));
                // A null reader skips this section. Otherwise each row prints its STGeometryType
                // value and its count column on an indented line.
                rdr = db.FeatureCountByGeometryType(_dbFeatureClass);
                if (rdr != null)
                {
                    sb.AppendLine("\tBy geometry type...");
                    while (rdr.Read())
                    {
                        sb.AppendLine(string.Format("\n\t\t{0}: {1}", rdr["STGeometryType"], rdr["count"]));
                    }
                    rdr.Close();
                }
                // Same pattern keyed on STSrid, giving one line per spatial reference id found in
                // the stored geometries.
                rdr = db.FeatureCountBySrid(_dbFeatureClass);
                if (rdr != null)
                {
                    sb.AppendLine("\tBy spatial reference...");
                    while (rdr.Read())
                    {
                        sb.AppendLine(string.Format("\n\t\t{0}: {1}", rdr["STSrid"], rdr["count"]));
                    }
                    rdr.Close();
                }
                ESRI.ArcGIS.Geometry.IEnvelope env = db.Envelope(_dbFeatureClass);
                sb.Append("\n\t");
                // An empty envelope is reported as a failed extent query and produces no
                // coordinate lines.
                if (env.IsEmpty)
                    sb.Append("(Error calculating extent.)");
                else
                {
                    sb.AppendLine(string.Format("\tXMin: {0}", env.XMin));
                    sb.AppendLine(string.Format("\tYMin: {0}", env.YMin));
                    sb.AppendLine(string.Format("\tXMax: {0}", env.XMax));
                    sb.AppendLine(string.Format("\tYMax: {0}", env.YMax));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any exception keeps the text gathered so far and appends the message, so the
                // window shows a partial report instead of failing to bind.
                sb.Append(Environment.NewLine);
                sb.Append(ex.Message);
                return sb.ToString();
            }
            finally
            {
                // Closing the connection also releases a reader left open by a failure.
                if (db != null)
                    db.CloseConnection();
            }
        }
        #endregion
    }
}
