using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// Base for the database-specific plug-in workspace factories. Every concrete subclass must
    /// carry at least one DatabaseTypeAttribute; otherwise the constructor throws.
    /// </summary>
    public abstract class GISquirrelWorkspaceFactory :
        IPlugInWorkspaceFactoryHelper2,
        IPlugInWorkspaceFactoryHelper,
        IWorkspaceFactoryFileExtensions,
        ISQLSyntax
    {
        protected DatabaseType[] _databaseTypes;
        protected string _pluginName;
        /// <summary>
        /// Caches one workspace per connection file path, so repeated opens of the same file return
        /// the same GISquirrelWorkspace instance. Keys are compared as exact strings, so the same
        /// file reached by a differently cased or relative path gets a second entry.
        /// </summary>
        private Dictionary<string, GISquirrelWorkspace> _gisqwsDict =
            new Dictionary<string, GISquirrelWorkspace>();

        public GISquirrelWorkspaceFactory()
        {
            // The licence key may not have been loaded if GIS Squirrel was loaded via the
            // activation file rather than as an add-in.
            Licence.Instance.LoadLicenceKey();
            // Attributes declared on base classes count too (inherit is true), so a subclass can
            // take its database types from a parent class.
            _databaseTypes = GetType()
                .GetCustomAttributes(typeof (DatabaseTypeAttribute), true)
                .Select(o => ((DatabaseTypeAttribute)o).DbType)
                .ToArray();
            if (_databaseTypes.Length > 0)
            {
                // The first database type names the plug-in. For example, PlugInName "GISSquirrel"
                // and a full name "X" give "GISSquirrel X". Reflection does not promise an
                // attribute order, so with several attributes the chosen name may vary.
                _pluginName = string.Format("{0} {1}",
                    Properties.Resources.PlugInName,
                    ConnectionFile.DatabaseTypeFullnames[_databaseTypes.First()]);
            }
            else
            {
                throw new Exception(string.Format("Class {0} has no DatabaseTypeAttribute.", GetType().Name));
            }
        }

        #region IPlugInWorkspaceFactoryHelper2 Members

        public abstract UID WorkspaceFactoryTypeID { get; }

        /// <summary>
        /// Indicates whether the plugin supports SQL.
        /// </summary>
        public bool CanSupportSQL
        {
            get { return true; }
        }

        /// <summary>
        /// This member is reserved by ESRI.
        /// </summary>
        /// <returns>bool</returns>
        /// <remarks>
        /// This routine is called when ArcGIS is attempting to verify whether a workspace
        /// can be created.  The ArcGIS application will only present options for creating
        /// or opening feature classes, etc, if the <see cref="ContainsWorkspace"/> member
        /// returns <see langword="true"/> - which it does here if  the <see cref="IsWorkspace"/>
        /// method returns <see langword="true"/>) for the target workspace string.
        /// </remarks>
        public bool ContainsWorkspace
            (string parentDirectory, IFileNames fileNames)
        {
            string fileName = null;
            // With no file list, fall back to checking whether the directory itself holds a
            // matching connection file.
            if (fileNames == null) return IsWorkspace(parentDirectory);
            // Reads the enumerator from its current position without resetting it. Directory
            // entries are skipped, and a file counts only if it parses as one of this factory's
            // database types.
            while ((fileName = fileNames.Next()) != null)
            {
                if (!fileNames.IsDirectory() && IsConnectionFile(fileName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the name of the data source component (plugin) used to open
        /// and use this workspace.
        /// </summary>
        /// <remarks>
        /// This property is the ProgID for the component used to support mutiple object
        /// types in a single Workspace.  By default, if this property is not supplied, ESRI
        /// applications (e.g. ArcCatalog, ArcMap, ArcScene, etc) will use the standard
        /// <see cref="Workspace"/>. If the PlugInWorkspaceFactory is intended to return
        /// more than one type of geographical dataset (e.g. featureclasses and tables, etc),
        /// then a new WorkspaceBaseClass must be implemented to allow the ArcGIS to handle
        /// the return of multiple datasets - e.g. files, featureclasses, feature datasets, etc.
        /// </remarks>
        public string DataSourceName
        {
            // For example, a plug-in name of "GISSquirrel X" gives "GISSquirrel XPlugin".
            get { return PluginName + "Plugin"; }
        }

        /// <summary>
        /// This member is reserved by ESRI.
        /// </summary>
        /// <param name="parentDirectory">System.String</param>
        /// <returns>System.String</returns>
        /// <remarks>
        /// This routine is called when ArcGIS attempts to verify whether a given workspace
        /// string represents a valid workspace for use by later methods.  The ArcGIS
        /// application will only invoke the <see cref="OpenWorkspace"/> method, if the
        /// <see cref="ContainsWorkspace"/> member returns <see langword="true"/> - which it
        /// does here if the <see cref="IsWorkspace"/> method returns <see langword="true"/>
        /// for the target workspace string.
        /// </remarks>
        public string GetWorkspaceString
            (string parentDirectory, IFileNames fileNames)
        {
            string fileName = null;
            // A path that is itself a connection file is its own workspace string.
            if (IsConnectionFile(parentDirectory)) return parentDirectory;
            if (!ContainsWorkspace(parentDirectory, fileNames)) return null;
            if (fileNames == null) return null;
            // ContainsWorkspace has already advanced the enumerator, so it must be rewound before
            // searching again.
            fileNames.Reset();
            fileName = fileNames.Next();
            while (fileName != null)
            {
                if (IsConnectionFile(fileName))
                {
                    // The matched file is removed from the caller's list. Only the first match is
                    // returned per call; any later connection files stay in the list.
                    fileNames.Remove();
                    return fileName;
                }
                fileName = fileNames.Next();
            }
            return null;
        }

        /// <summary>
        /// Tests whether a given workspace string is a directory holding a connection file.
        /// </summary>
        /// <param name="wksString"></param>
        /// <returns>System.Boolean</returns>
        public bool IsWorkspace(string wksString)
        {
            // Only files with the connection file extension are parsed. A directory holding
            // connection files for another database type is not a workspace for this factory.
            return System.IO.Directory.Exists(wksString)
                && System.IO.Directory
                    .GetFiles(wksString, "*." + Properties.Resources.FileExtension)
                    .Any(f => IsConnectionFile(f));
        }

        /// <summary>
        /// Returns an interface reference to a valid WorkspaceBase object
        /// </summary>
        /// <param name="wksString"></param>
        /// <returns>IPlugInWorkspaceHelper</returns>
        /// <remarks>
        /// This routine is called when ArcGIS attempts to open a given workspace
        /// string.  This method returns a valid reference to an IPlugInWorkspaceHelper
        /// interface - allowing methods on that IPlugInWorkspaceHelper interface to be
        /// made accessible to the ArcGIS application.  The ArcGIS application will only
        /// invoke the <see cref="OpenWorkspace"/> method, if the
        /// <see cref="ContainsWorkspace"/> member returns <see langword="true"/> - which it
        /// does here if the <see cref="IsWorkspace"/> method returns <see langword="true"/>
        /// for the target workspace string.
        /// </remarks>
        public IPlugInWorkspaceHelper OpenWorkspace(string wksString)
        {
            // The comparison is ordinal and case-sensitive: "a.gisq" opens, but "a.GISQ" returns
            // null.
            if (System.IO.Path.GetExtension(wksString)
                .Equals("." + Properties.Resources.FileExtension))
            {
                // Workspaces are created lazily on the first open of a path, then reused from the
                // cache.
                if (!_gisqwsDict.ContainsKey(wksString))
                {
                    _gisqwsDict.Add(wksString, new GISquirrelWorkspace(wksString));
                }
                return _gisqwsDict[wksString];
            }
            return null;
        }

        /// <summary>
        /// Returns an interface reference to a valid WorkspaceBase object paramaterised by the PropertySet
        /// </summary>
        /// <param name="wksString"></param>
        /// <param name="pConnectionProps"></param>
        /// <returns>IPlugInWorkspaceHelper</returns>
        /// <remarks>
        /// This routine is called when ArcGIS attempts to open a given workspace
        /// string.  This method returns a valid reference to an IPlugInWorkspaceHelper
        /// interface - allowing methods on that IPlugInWorkspaceHelper interface to be
        /// made accessible to the ArcGIS application.  The ArcGIS application will only
        /// invoke the <see cref="OpenWorkspace"/> method, if the
        /// <see cref="ContainsWorkspace"/> member returns <see langword="true"/> - which it
        /// does here if the <see cref="IsWorkspace"/> method returns <see langword="true"/>
        /// for the target workspace string.
        /// </remarks>
        public IPlugInWorkspaceHelper OpenWorkspaceEx
            (string wksString, IPropertySet pConnectionProps)
        {
            // A non-empty workspace string takes precedence over the property set.
            if (!String.IsNullOrEmpty(wksString))
            {
                return OpenWorkspace(wksString);
            }
            else
            {
                object key, value;
                pConnectionProps.GetAllProperties(out key, out value);
                // Otherwise the connection file path comes from the DATABASE property. Without
                // that property no workspace is opened and null is returned.
                var propertyValue = pConnectionProps.GetProperty("DATABASE");
                return propertyValue != null ? OpenWorkspace(propertyValue.ToString()) : null;
            }
        }

        /// <summary>
        /// Returns the Workspace type handled by the plugin.
        /// </summary>
        /// <returns>esriWorkspaceType</returns>
        /// <remarks>
        /// <see cref="esriWorkspaceType"/>
        /// </remarks>
        public esriWorkspaceType WorkspaceType
        {
            get { return esriWorkspaceType.esriFileSystemWorkspace; }
        }

        /// <summary>
        /// Returns a (possibly localized) description of datasets, given the dataset type
        /// </summary>
        /// <param name="DatasetType"></param>
        /// <returns>System.String</returns>
        public string get_DatasetDescription(esriDatasetType DatasetType)
        {
            // Any other dataset type gets a null description.
            switch (DatasetType)
            {
                case esriDatasetType.esriDTFeatureClass:
                    return string.Format("{0} Feature Class", PluginName);
                case esriDatasetType.esriDTTable:
                    return string.Format("{0} Table", PluginName);
                case esriDatasetType.esriDTFeatureDataset:
                    return string.Format("{0} Feature Dataset", PluginName);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns a (possibly localized) description of a workspace
        /// </summary>
        /// <param name="plural"></param>
        /// <returns>System.String</returns>
        public string get_WorkspaceDescription(Boolean plural)
        {
            // For example, "GISSquirrel X Features" when plural, "GISSquirrel X Feature"
            // otherwise.
            return string.Format("{0} {1}", PluginName,
                plural ? "Features" : "Feature");
        }

        #endregion

        #region IWorkspaceFactoryFileExtensions Members

        /// <summary>
        /// The file extensions activated (using the .esriAddInX activation file) as a string
        /// </summary>
        /// <remarks>
        /// The Properties.Resources.FileExtension constant value currently returns "gisq".
        /// </remarks>
        public string ActivationExtensions
        {
            get { return Properties.Resources.FileExtension; }
        }

        /// <summary>
        /// The relevant file extensions as a string
        /// </summary>
        /// <remarks>
        /// The Properties.Resources.FileExtension constant value currently returns "gisq".
        /// </remarks>
        public string RelevantExtensions
        {
            get { return Properties.Resources.FileExtension; }
        }

        #endregion

        #region ISQLSyntax Members

        /// <summary>
        /// Returns true if delimited identifiers (field/table names) are case sensitive,
        /// false if they are not.
        /// </summary>
        /// <returns></returns>
        public abstract bool GetDelimitedIdentifierCase();

        /// <summary>
        /// Returns the string associated with the constant esriSQLFunctionName expression.
        /// </summary>
        /// <param name="sqlFunc"></param>
        /// <returns></returns>
        public abstract string GetFunctionName(esriSQLFunctionName sqlFunc);

        /// <summary>
        /// Returns true if identifiers (field/table names) are case sensitive,
        /// false if they are not.
        /// </summary>
        /// <returns></returns>
        public abstract bool GetIdentifierCase();

        /// <summary>
        /// Returns a comma delimited list of characters not allowed to be used in names of
        /// database objects (tables, columns, etc).
        ///
        /// "Special" characters, if any, are identified as "@".
        /// </summary>
        /// <returns></returns>
        public abstract string GetInvalidCharacters();

        /// <summary>
        /// Returns a comma delimited list of chars not allowed to be used as the first char
        /// in the name of a database object (tables, columns, etc).
        /// </summary>
        /// <returns></returns>
        public abstract string GetInvalidStartingCharacters();

        /// <summary>
        /// Returns a list of all reserved keywords for the database.
        /// </summary>
        /// <returns></returns>
        public abstract IEnumBSTR GetKeywords();

        /// <summary>
        /// Returns the string associated with the constant esriSQLSpecialCharacters expression.
        /// </summary>
        /// <param name="sqlSC"></param>
        /// <returns></returns>
        public abstract string GetSpecialCharacter(esriSQLSpecialCharacters sqlSC);

        /// <summary>
        /// Returns true if string comparisons are case sensitive, false if they are not.
        /// </summary>
        /// <returns></returns>
        public abstract bool GetStringComparisonCase();

        /// <summary>
        /// Returns which clauses are supported by the SQL parser.
        /// </summary>
        /// <returns></returns>
        public abstract int GetSupportedClauses();

        /// <summary>
        /// Returns which predicates are supported by the SQL parser.
        /// </summary>
        /// <returns></returns>
        public abstract int GetSupportedPredicates();

        /// <summary>
        /// Takes a database name, a database owner name, a table name, a column name, and returns
        /// the column name the Geodatabase understands.Some databases require the owner
        /// and table name (for example, a SQL Server or Oracle column).
        /// </summary>
        /// <param name="FullName"></param>
        /// <param name="dbName"></param>
        /// <param name="ownerName"></param>
        /// <param name="TableName"></param>
        /// <param name="columnName"></param>
        public abstract void ParseColumnName(string FullName,
            out string dbName, out string ownerName, out string TableName, out string columnName);

        /// <summary>
        /// Takes a database name, a database owner name, and a table name and returns the
        /// table name that the Geodatabase understands.
        /// </summary>
        /// <param name="FullName"></param>
        /// <param name="dbName"></param>
        /// <param name="ownerName"></param>
        /// <param name="TableName"></param>
        /// <remarks>
        /// Some databases require the owner name (like a SQL Server or Oracle table). In
        /// that case, use the syntax for fully qualifying a table name for the database you
        /// are using. If a database doesn’t require the owner name, the parseTableName
        /// method simply returns tableName.
        /// </remarks>
        public abstract void ParseTableName(string FullName,
            out string dbName, out string ownerName, out string TableName);

        public abstract string QualifyColumnName(string TableName, string columnName);

        public abstract string QualifyTableName(string dbName, string ownerName, string TableName);

         #endregion

        #region RegisterAsPlugIn

        /// <summary>
        /// This routine registers the plugin with ArcGIS.
        /// </summary>
        /// <param name="regKey"></param>
        /// <remarks>
        /// This routine registers the plugin with ArcGIS.
        ///
        /// The DllRegisterServer method adds the Component Object Model
        /// (COM) information to HKEY_CLASSES_ROOT and also calls the
        /// RegisterFunction routine (defined above)to add the
        /// .NET information.
        /// </remarks>
        [ComRegisterFunction]
        public static void RegisterFunction(string regKey)
        {
            // Any exception here is swallowed, so assembly registration continues even if these
            // steps fail.
            try
            {
                PlugInWorkspaceFactoryHelpers.Register(regKey);
                GxEnabledWorkspaceFactories.Register(regKey);

                string pluginWSPath = GetPluginWSPath();
                // Runs regsvr32 silently on the ArcGIS PluginWorkspaceFactory.dll and does not
                // wait for it to finish.
                using var process = new System.Diagnostics.Process
                {
                    EnableRaisingEvents = false,
                    StartInfo = {
                        FileName = "regsvr32",
                        Arguments = "/s " + pluginWSPath
                    }
                };
                process.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// This routine unregisters the plugin with ArcGIS.
        /// </summary>
        /// <param name="regKey"></param>
        /// <remarks>
        /// This routine unregisters the plugin with ArcGIS.
        ///
        /// The DllUnregisterServer method removes the Component Object Model
        /// (COM) information from HKEY_CLASSES_ROOT and calls the
        /// UnregisterFunction routine (defined above) to remove the
        /// .NET information.
        /// </remarks>
        [ComUnregisterFunction]
        public static void UnregisterFunction(string regKey)
        {
            try
            {
                PlugInWorkspaceFactoryHelpers.Unregister(regKey);
                GxEnabledWorkspaceFactories.Unregister(regKey);

                // After unregistering this plugin, we have to re-register it so the add-in can be loaded.
                string pluginWSPath = GetPluginWSPath();
                using var process = new System.Diagnostics.Process
                {
                    EnableRaisingEvents = false,
                    StartInfo = {
                        FileName = "regsvr32",
                        Arguments = "/s /u " + pluginWSPath
                    }
                };
                // Waiting lets the unregister finish before the same Process object is restarted
                // with the register arguments.
                process.Start();
                process.WaitForExit();
                process.StartInfo.Arguments = "/s " + pluginWSPath;
                process.Start();
            }
            catch
            {
            }
        }

        private static string GetPluginWSPath()
        {
            try
            {
                var esriReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ESRI\ArcGIS");
                // For example, RealVersion "10.2.1" gives fileVersion 10 and desktopVersion
                // "10.2", so the install directory is read from SOFTWARE\ESRI\Desktop10.2. For
                // version 9 or below, or with no RealVersion value, the SOFTWARE\ESRI\ArcGIS key
                // itself is used.
                var fileVersion = -1;
                var desktopVersion = string.Empty;
                if (esriReg.GetValue("RealVersion") != null)
                {
                    var realVersion = esriReg.GetValue("RealVersion").ToString().Split('.');
                    int.TryParse(realVersion[0], out fileVersion);
                    if (realVersion.Length > 1)
                    {
                        desktopVersion = string.Format("{0}.{1}", fileVersion, realVersion[1]);
                    }
                }

                if (fileVersion > 9)
                {
                    esriReg.Close();
                    esriReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        string.Format(@"SOFTWARE\ESRI\Desktop{0}", desktopVersion));
                }

                // Expecting: C:\Program Files\ArcGIS\bin\PluginWorkspaceFactory.dll
                using (esriReg)
                    return string.Format("\"{0}\"", System.IO.Path.Combine(
                        Convert.ToString(esriReg.GetValue("InstallDir")),
                        @"bin\PluginWorkspaceFactory.dll"));
            }
            catch
            {
                // Any failure, such as a missing registry key, yields null instead of a path.
                return null;
            }
        }

        #endregion

        protected DatabaseType[] DatabaseTypes { get { return _databaseTypes; } }
        protected string PluginName { get { return _pluginName; } }

        protected bool IsConnectionFile(string fileName)
        {
            var needsSaving = false;
            // Only the database type parsed from the file matters here; the needsSaving flag is
            // discarded.
            return _databaseTypes.Contains(
                GISquirrelUtilities.UpgradeWorkspaceFile(fileName, out needsSaving));
        }
    }
}
