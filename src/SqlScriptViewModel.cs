/*
 * Backs the SQL Script window, where a database view for a DbFeatureClass is written or edited.
 * The constructor reads the stored view definition, or falls back to the class's own SQL, and
 * parses it into statement elements plus a backup copy. The schema, name and SQL properties then
 * keep those elements and the DbFeatureClass in step, and each of their setters clears the
 * verified flag. Verify checks the composed statement against the database and sets the flag. Ok
 * is enabled only when Error is empty; it then creates the view and raises
 * CloseSQLScriptWindowEvent with the class on success or null otherwise, as Cancel does with null.
 */
using ESRI.ArcGIS.Framework;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    class SqlScriptViewModel : ViewModelBase, System.ComponentModel.IDataErrorInfo
    {
        #region Fields
        /// <summary>
        /// Listeners receive the edited class after the view was created, or null after a cancel or
        /// a failure.
        /// </summary>
        internal delegate void CloseSQLScriptWindowEventEventHandler(DbFeatureClass dbFClass);
        internal event CloseSQLScriptWindowEventEventHandler CloseSQLScriptWindowEvent;
        private bool _isNewView = true;
        /// <summary>
        /// Placeholder text for a new view. Cancel and Error ignore case and surrounding spaces
        /// when comparing SQL to it, and CanVerify rejects a bare SELECT, so SQL equal to it counts
        /// as nothing entered.
        /// </summary>
        private const string _initNewSelectStatement = "SELECT ";
        private IApplication _app;
        private DbFeatureClass _dbFeatureClass;
        private DbBaseClass _db;
        private DataTable _dbSchemas;
        /// <summary>
        /// Parsed parts of the view statement, looked up by names such as Command, ViewSchema,
        /// ViewName and SelectStatement. It stays null until some SQL has been parsed.
        /// </summary>
        private List<DbBaseClass.SqlViewStatementElement> _viewStatementElements;
        /// <summary>
        /// Snapshot taken in the constructor; ComposeFinalViewDefintion reads it by position to
        /// restore parts.
        /// </summary>
        private List<DbBaseClass.SqlViewStatementElement> _viewStatementElementsBackup;
        /// <summary>
        /// Set by a successful Verify or, for an existing view, at construction; the SQL, schema
        /// and name setters and a failed Verify clear it.
        /// </summary>
        private bool _isVerified;
        private RelayCommand _verifyCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _okCommand;
        #endregion Fields

        #region Construction
        internal SqlScriptViewModel(IApplication application, ref DbFeatureClass dbFClass)
        {
            this._app = application;
            this._dbFeatureClass = dbFClass;
            _db = DbFactory.CreateDb(this._dbFeatureClass.ConnectionFile);
            _db.OpenConnection();
            string viewDefinition = _db.GetViewDefinition(_dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
            _db.CloseConnection();
            // With no stored view, empty SQL gets the SELECT placeholder and stays unparsed, while
            // SQL already on the class is parsed as the definition. Either way the view counts as
            // new.
            if (string.IsNullOrEmpty(viewDefinition))
            {
                if (string.IsNullOrEmpty(_dbFeatureClass.DataSourceSql)) _dbFeatureClass.DataSourceSql = _initNewSelectStatement;
                else viewDefinition = _dbFeatureClass.DataSourceSql;
                _isNewView = true;
            }
            else _isNewView = false;
            // An existing view starts verified; a new one must pass Verify before Ok is enabled.
            _isVerified = !_isNewView;
            if (!string.IsNullOrEmpty(viewDefinition))
            {
                _viewStatementElements = _db.AnalyzeViewDefinition(viewDefinition);
                // The command part is set to CREATE or ALTER to match whether the view already
                // exists.
                if (IsNewView) _db.SetViewDefinitionElement("Command", "CREATE", ref _viewStatementElements);
                else _db.SetViewDefinitionElement("Command", "ALTER", ref _viewStatementElements);

                // The editor shows only the SELECT part of the statement, not its header.
                _dbFeatureClass.DataSourceSql = _db.GetViewDefinitionElement("SelectStatement", _viewStatementElements);
                // A separate list, so replacing entries in _viewStatementElements later leaves the
                // parsed originals here.
                _viewStatementElementsBackup = new List<DbBaseClass.SqlViewStatementElement>(_viewStatementElements);
            }
        }
        #endregion Construction

        #region Properties
        /// <summary>
        /// Title of SQLScriptWindow
        /// </summary>
        public override string WindowTitle
        {
            get { return "SQL Script"; }
        }

        public bool IsNewView { get { return _isNewView; } }

        public string DataSourceSql
        {
            get { return _dbFeatureClass.DataSourceSql; }
            set
            {
                _dbFeatureClass.DataSourceSql = value;                
                // The typed SQL is stored as is and then reparsed; when parsing yields elements,
                // their schema and view name flow back into the class.
                List<DbBaseClass.SqlViewStatementElement> viewStatementElements = _db.AnalyzeViewDefinition(_dbFeatureClass.DataSourceSql);
                if (viewStatementElements != null)
                {
                    this._viewStatementElements = viewStatementElements;
                    string schema = _db.GetViewDefinitionElement("ViewSchema", _viewStatementElements);
                    // A parsed schema is taken only if it also appears in the SQL text.
                    if (!string.IsNullOrEmpty(schema))
                        if (schema != _dbFeatureClass.DataSourceSchema && _dbFeatureClass.DataSourceSql.Contains(schema)) 
                            _dbFeatureClass.DataSourceSchema = schema;                   
                    string view = _db.GetViewDefinitionElement("ViewName", _viewStatementElements);
                    if (!string.IsNullOrEmpty(view))
                        if (view != _dbFeatureClass.DataSource) _dbFeatureClass.DataSource = view;
                    // Both notifications are raised even when neither value changed, so bound
                    // fields refresh.
                    OnPropertyChanged("DataSourceSchema");
                    OnPropertyChanged("DataSource");
                }
                // Any SQL edit requires a fresh Verify.
                _isVerified = false;
            }
        }

        public DataTable DbSchemas
        {
            get
            {
                // Loaded once; on that load an empty schema on the class defaults to the
                // database's global default.
                if (_dbSchemas == null)
                {
                    _db.OpenConnection();
                    _dbSchemas = _db.GetSchemas();
                    _db.CloseConnection();
                    if (string.IsNullOrEmpty(_dbFeatureClass.DataSourceSchema)) _dbFeatureClass.DataSourceSchema = _db.GlobalDefaultSchema;
                    OnPropertyChanged("DataSourceSchema");
                }
                return _dbSchemas;
            }
        }

        public string DataSourceSchema
        {
            get { return _dbFeatureClass.DataSourceSchema; }
            set
            {
                _dbFeatureClass.DataSourceSchema = value;
                string viewSchema = _db.GetViewDefinitionElement("ViewSchema", _viewStatementElements);
                // The SQL is rewritten with the new schema only when it has a schema part and the
                // new value is non-empty and different. An empty result falls back to the SELECT
                // placeholder.
                if (!string.IsNullOrEmpty(viewSchema))
                    if (!string.IsNullOrEmpty(_dbFeatureClass.DataSourceSchema)
                          && _dbFeatureClass.DataSourceSchema != viewSchema)
                    {
                        _dbFeatureClass.DataSourceSql = _db.ComposeViewDefinition(ref _viewStatementElements, _dbFeatureClass.DataSourceSchema, null);
                        if (string.IsNullOrEmpty(_dbFeatureClass.DataSourceSql)) _dbFeatureClass.DataSourceSql = _initNewSelectStatement;                    
                        OnPropertyChanged("DataSourceSql");
                    }
                _isVerified = false;
            }
        }

        public string DataSource
        {
            get { return _dbFeatureClass.DataSource; }
            set
            {
                _dbFeatureClass.DataSource = value;
                string viewName = _db.GetViewDefinitionElement("ViewName", _viewStatementElements);
                // Same rule as the schema setter: the SQL is rewritten only when it has a view
                // name part and the new name is non-empty and different.
                if (!string.IsNullOrEmpty(viewName))
                    if (!string.IsNullOrEmpty(_dbFeatureClass.DataSource) 
                            && _dbFeatureClass.DataSource != viewName)
                    {
                        _dbFeatureClass.DataSourceSql = _db.ComposeViewDefinition(ref _viewStatementElements, null, _dbFeatureClass.DataSource);
                        if (string.IsNullOrEmpty(_dbFeatureClass.DataSourceSql)) _dbFeatureClass.DataSourceSql = _initNewSelectStatement;                    
                        OnPropertyChanged("DataSourceSql");
                    }
                _isVerified = false;
            }
        }

        #endregion Properties

        #region Commands
        public System.Windows.Input.ICommand CancelCommand
        {
            get
            {
                // Each command is created on its first read and then reused.
                if (this._cancelCommand == null)
                {
                    Action<object> cancelCommand = CancelCommandClick;
                    this._cancelCommand = new RelayCommand(cancelCommand);
                }
                return _cancelCommand;
            }
        }

        public System.Windows.Input.ICommand OkCommand
        {
            get
            {
                if (this._okCommand == null)
                {
                    Action<object> okCommand = OkCommandClick;
                    // Ok is enabled only while Error is empty.
                    this._okCommand = new RelayCommand(okCommand, (param) => this.CanOk);
                }
                return _okCommand;
            }
        }

        public System.Windows.Input.ICommand VerifyCommand
        {
            get
            {
                if (this._verifyCommand == null)
                {
                    Action<object> verifyCommand = VerifyCommandClick;
                    this._verifyCommand = new RelayCommand(verifyCommand, (param) => this.CanVerify);
                }
                return _verifyCommand;
            }
        }

        private void CancelCommandClick(object param)
        {
            // SQL still equal to the placeholder is cleared, so the class carries no SQL after
            // cancelling.
            if (this._dbFeatureClass.DataSourceSql.Trim().Equals(_initNewSelectStatement.Trim(), StringComparison.CurrentCultureIgnoreCase))
                this._dbFeatureClass.DataSourceSql = string.Empty;
            if (CloseSQLScriptWindowEvent != null) CloseSQLScriptWindowEvent(null);
        }

        private void OkCommandClick(object param)
        {
            // The full statement, header included, is stored on the class before the view is
            // created from it.
            _dbFeatureClass.DataSourceSql = ComposeFinalViewDefintion();
            _db.OpenConnection();
            string errorMessage = _db.CreateView(_dbFeatureClass.DataSourceSql, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
            _db.CloseConnection();
            // An empty message from CreateView means success.
            if (string.IsNullOrEmpty(errorMessage))
            {
                _dbFeatureClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Script;
                if (CloseSQLScriptWindowEvent != null) CloseSQLScriptWindowEvent(_dbFeatureClass);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(errorMessage, "Create View", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                // On failure the SQL is discarded and listeners receive null.
                _dbFeatureClass.DataSourceSql = string.Empty;
                if (CloseSQLScriptWindowEvent != null) CloseSQLScriptWindowEvent(null);
            }
        }

        /// <summary>
        /// For an existing view, walks the elements backward, so ViewSchema and ViewName are
        /// compared before Command. A changed schema or name turns ALTER into CREATE, because the
        /// view is then created under the new name, which the header takes from the schema and view
        /// name fields. Empty elements are restored from the backup. A new view returns the SQL as
        /// typed.
        /// </summary>
        private string ComposeFinalViewDefintion()
        {
            if (!_isNewView)
            {
                bool schemaOrViewChanged = false;
                // Each entry is compared with the backup at the same index, so both lists must
                // line up element by element.
                for (int i = _viewStatementElements.Count - 1; i >= 0; i--)
                {
                    DbBaseClass.SqlViewStatementElement current = _viewStatementElements[i];
                    switch (current.Name)
                    {
                        case "ViewSchema":
                            if (_dbFeatureClass.DataSourceSchema != _viewStatementElementsBackup[i].Value)
                            {
                                schemaOrViewChanged = true;
                                _viewStatementElements[i] = new DbBaseClass.SqlViewStatementElement(current.Name, _dbFeatureClass.DataSourceSchema);
                            }
                            continue;
                        case "ViewName":
                            if (_dbFeatureClass.DataSource != _viewStatementElementsBackup[i].Value)
                            {
                                schemaOrViewChanged = true;
                                _viewStatementElements[i] = new DbBaseClass.SqlViewStatementElement(current.Name, _dbFeatureClass.DataSource);
                            }
                            continue;
                        case "Command":
                            // When schema and name are unchanged, the original command is kept,
                            // which for an existing view is the ALTER set in the constructor. A
                            // changed schema or name, or an empty backup command, gives CREATE.
                            if (!schemaOrViewChanged && !string.IsNullOrEmpty(_viewStatementElementsBackup[i].Value))
                                _viewStatementElements[i] = _viewStatementElementsBackup[i];
                            else _viewStatementElements[i] = new DbBaseClass.SqlViewStatementElement(current.Name, "CREATE");
                            continue;
                        default:
                            // Parts left empty by editing take their parsed originals back.
                            if (string.IsNullOrEmpty(_viewStatementElements[i].Value)) _viewStatementElements[i] = _viewStatementElementsBackup[i];
                            continue;
                    }
                }
                return _db.ComposeViewDefinition(ref _viewStatementElements, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource);
            }
            // A new view's SQL is used exactly as typed.
            return _dbFeatureClass.DataSourceSql;
        }

        private void VerifyCommandClick(object param)
        {
             _db.OpenConnection();
             StringBuilder sb = new StringBuilder();
             // With no command part but a view name, the header is built by hand: a new view V in
             // schema S gives CREATE VIEW, then the qualified S and V, then AS and the select
             // part. An empty schema uses the user default schema instead.
             if (string.IsNullOrEmpty(_db.GetViewDefinitionElement("Command", _viewStatementElements)) 
                    && !string.IsNullOrEmpty(_dbFeatureClass.DataSource)) 
             {
                 sb.Append(_isNewView ? "CREATE VIEW " : "ALTER VIEW ");
                 sb.Append(_db.QualifyTableName(string.IsNullOrEmpty(_dbFeatureClass.DataSourceSchema) 
                                                    ? _dbFeatureClass.UserDefaultSchema 
                                                    : _dbFeatureClass.DataSourceSchema, 
                                                _dbFeatureClass.DataSource, true)).Append(" AS ");
                 sb.Append(_db.GetViewDefinitionElement("SelectStatement", _viewStatementElements));
             }
             else sb.Append(ComposeFinalViewDefintion());
             // An empty result means the database accepted the syntax.
             string errorMessage = _db.VerifySyntax(sb.ToString());
             _db.CloseConnection();
             if (string.IsNullOrEmpty(errorMessage))
             {
                errorMessage = "SQL syntax verified against data source.";
                MessageBox.Show(errorMessage, "Verify Syntax", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The flag enables Ok and disables Verify until the next edit.
                _isVerified = true;
             }
             else
             {
                 MessageBox.Show(errorMessage, "Verify Syntax", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                 _isVerified = false;
             }
        }

        private bool CanOk
        {
            get
            {
                return string.IsNullOrEmpty(Error);
            }
        }

        private bool CanVerify
        {
            get
            {
                // Verify is offered only for real SQL with schema and name set and not yet
                // verified, so a second Verify needs an edit first.
                return _db != null &&
                       !string.IsNullOrEmpty(this._dbFeatureClass.DataSourceSql) &&
                       !(this._dbFeatureClass.DataSourceSql.Trim().ToUpper() == "SELECT") &&
                       !string.IsNullOrEmpty(this._dbFeatureClass.DataSourceSchema) &&
                       !string.IsNullOrEmpty(this._dbFeatureClass.DataSource) &&
                      !this._isVerified;
            }
        }

        #endregion Commands

        #region Logic

        #endregion Logic
        /// <summary>
        /// ViewEvents
        /// </summary>
        /// <param name="window">If applicable pass the Window object</param>
        /// <param name="windowHandle">If applicable pass the Window handler</param>
        /// <param name="propertyName">Used to pass the PropertyName or when is not needed "Execute"</param>
        /// <param name="propertyValue">If needed pass the proper value</param>
        public override void ViewEvents(System.Windows.Window window, IntPtr windowHandle, string propertyName, object propertyValue)
        {
            base.ViewEvents(window, windowHandle, propertyName, propertyValue);
            switch (propertyName)
            {                
                // SQL typed in the window goes through the setter, so it is reparsed and
                // verification is cleared.
                case "DataSourceSql":
                    this.DataSourceSql = propertyValue != null ? propertyValue.ToString() : null;
                    OnPropertyChanged("DataSourceSql");
                    break;
            }
        }
        #region IDataErrorInfo Members

        public string Error
        {
            get
            {
                // The checks run in order and the first failure wins: connection, SQL,
                // verification, then the indexer's existence check. With a non-empty schema, the
                // schema check's result is returned as is, so the name check runs only when the
                // schema is empty.
                if (this._db == null) return "No database connection";
                if (string.IsNullOrEmpty(_dbFeatureClass.DataSourceSql) ||
                     _dbFeatureClass.DataSourceSql.Trim().Equals(_initNewSelectStatement.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    return "No SQL entered.";
                if (!_isVerified) return "SQL not verified.";                
                if (!string.IsNullOrEmpty(_dbFeatureClass.DataSourceSchema)) return this["DataSourceSchema"];
                if (!string.IsNullOrEmpty(_dbFeatureClass.DataSource)) return this["DataSource"];
                return null;
            }
        }

        public string this[string columnName]
        {
            get
            {
                string result = null;                
                // Starts from the class's own validation for the column, which the existence check
                // below may replace.
                result = _dbFeatureClass[columnName];
                if (columnName == "DataSourceSql" || columnName == "DataSourceSchema" || columnName == "DataSource")
                {
                    // Without parsed elements nothing can be checked, so the user is asked for a
                    // SELECT statement.
                    if (this._viewStatementElements == null) return "Please enter SELECT statement.";                 
                    _db.OpenConnection();
                    if (_isNewView)
                    {
                        // A new view fails if any object of either type already has that schema
                        // and name. The message breaks the line after the quoted schema and name,
                        // giving "Cannot create view S.V." and then "An object named S.V already
                        // exists." on the next line.
                        if (_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource))
                            result = string.Format("Cannot create view {0}.{1}.{2}" +
                                "An object named {0}.{1} already exists.",
                                this._db.QuoteIdentifier(_dbFeatureClass.DataSourceSchema),
                                this._db.QuoteIdentifier(_dbFeatureClass.DataSource),
                                Environment.NewLine);
                    }
                    else
                    {
                        // An existing view fails if no view with that schema and name exists.
                        if (!_db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.View, _dbFeatureClass.DataSourceSchema, _dbFeatureClass.DataSource))
                            result = string.Format("Cannot alter view {0}.{1}.{2}" +
                                "There is no view named {0}.{1}.",
                                this._db.QuoteIdentifier(_dbFeatureClass.DataSourceSchema),
                                this._db.QuoteIdentifier(_dbFeatureClass.DataSource),
                                Environment.NewLine);
                    }
                    _db.CloseConnection();
                }
                // Asks WPF to requery CanExecute so that Ok and Verify follow the new validation
                // state; the early return above skips this.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                return result;
            }
        }

        #endregion
    }
}
