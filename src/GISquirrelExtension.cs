/*
 * Hosts an ArcMap COM extension that loads a helper assembly on construction and exposes an API
 * for editing database-backed layers, importing a map layer into a database table and adding a
 * feature class to the map. Each StartEditing variant validates its arguments and funnels into the
 * private StartEditing, which picks the original layers and hands off to StartEditingLayers.
 * StartEditingLayers locks the database rows, copies them into a scratch workspace and starts an
 * edit session. All of these paths share static state: the application reference, the EditDetails
 * singleton whose per-layer lists are read by index, and the ApiCall flag raised while an API call
 * is running.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.ADF.CATIDs;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace Seldanix.GISquirrel
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("3FC07B88-15C1-4C6B-91D6-3A7C3C52DF95")]
    [ProgId("GISquirrelPlugin.GISquirrelExtension")]
    [ComVisible(true)]
    public partial class GISquirrelExtension : IExtension, IAutoExtension, IGISquirrelExtension
    {
        /// <summary>
        /// Directory of the last assembly loaded from a file path; CurrentDomain_AssemblyResolve
        /// looks for missing dependencies only in this folder.
        /// </summary>
        private string _assemblyPath;

        /// <summary>
        /// Snapshot of the AppDomain's assemblies, taken on the first LoadDependentAssembly call
        /// and never refreshed, so assemblies loaded afterwards are not seen by the already-loaded
        /// filter.
        /// </summary>
        private Assembly[] _loadedAssemblies;

        /// <summary>
        /// Guards the AssemblyResolve subscription so this instance attaches its handler at most
        /// once, however many assemblies it loads.
        /// </summary>
        private bool _assemblyResolveEventWired;

        private esriExtensionState _enableState;

        /// <summary>
        /// Cached workspace state for AddLayerToMap; the factory and workspace are replaced
        /// together whenever a different connection file is passed.
        /// </summary>
        private IWorkspaceFactory _workspaceFactory;
        private string _lastConnectionFile;
        private IFeatureWorkspace _featureWorkspace;

        /// <summary>
        /// Name read by the MatchLayerName predicate; it must be assigned before List.Find is
        /// called with that predicate.
        /// </summary>
        private string _layerName;
        private List<string> _errors;

        /// <summary>
        /// Runs at COM registration; the triple braces in the format add literal braces around the
        /// GUID, giving HKEY_CLASSES_ROOT\CLSID\{3FC07B88-...}, which MxExtension.Register records
        /// as an ArcMap extension.
        /// </summary>
        [ComVisible(false)]
        [ComRegisterFunction]
        public static void RegisterFunction(Type registerType)
        {
            var regKey =
                string.Format(@"HKEY_CLASSES_ROOT\CLSID\{{{0}}}",
                    registerType.GUID);
            MxExtension.Register(regKey);
        }

        /// <summary>
        /// Mirror of RegisterFunction: builds the same braced CLSID key and removes the extension
        /// registration.
        /// </summary>
        [ComUnregisterFunction]
        [ComVisible(false)]
        public static void UnregisterFunction(Type registerType)
        {
            var regKey =
                string.Format(@"HKEY_CLASSES_ROOT\CLSID\{{{0}}}",
                    registerType.GUID);
            MxExtension.Unregister(regKey);
        }

        /// <summary>
        /// Any failure while loading WPFToolkit is swallowed, including the "more than one match"
        /// exception, so ArcMap can still create the extension.
        /// </summary>
        public GISquirrelExtension()
        {
            try
            {
                LoadDependentAssembly("WPFToolkit");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps the request straight to Enabled or Disabled with no other checks.
        /// </summary>
        private esriExtensionState StateCheck(bool requestEnable)
        {
            return requestEnable ? 
                esriExtensionState.esriESEnabled 
                : esriExtensionState.esriESDisabled;
        }

        #region "Assembly Load & Resolve"

        /// <summary>
        /// Finds NAME.dll, loads it unless an assembly with that simple name is already in the
        /// AppDomain, and wires the resolve handler so its dependencies load from the same folder.
        /// If no file is found, or the name is already loaded, it returns without doing anything;
        /// more than one candidate throws. An empty or null name throws ArgumentException.
        /// </summary>
        private void LoadDependentAssembly(string loadAssemblyName, string searchPath = null)
        {
            if (String.IsNullOrEmpty(loadAssemblyName))
            {
                throw new ArgumentException("Parameter loadAssemblyName cannot be null or empty.", "loadAssemblyName");
            }
            // Ensure that it is INVARIANT of '.dll' (this format is required by IOPath API)
            loadAssemblyName = Path.GetFileNameWithoutExtension(loadAssemblyName);

            if (!String.IsNullOrEmpty(searchPath))
            {
                // Relative search paths are resolved against the process's current directory.
                searchPath = Path.GetFullPath(searchPath);
            }
            // Only fetch this once
            if (_loadedAssemblies == null)
            {
                _loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            IEnumerable<string> assemblyToLoad;
            string applicationFolder;
            FileInfo[] files = new FileInfo[] { };
            if (string.IsNullOrEmpty(searchPath))
            {
                // Without a search path, the AppDomain's base directory is searched first, top
                // level only.
                DirectoryInfo baseDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                files = baseDirectory.GetFiles(string.Format("{0}.dll", loadAssemblyName), SearchOption.TopDirectoryOnly);

                // Separators are trimmed from both sides so that "C:\App\" and "C:\App" compare
                // equal. The extension's own folder is then searched only when it really differs
                // from the base directory, and the same file is not listed twice.
                applicationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                if (!applicationFolder.Equals(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.CurrentCultureIgnoreCase))
                {
                    files = files.Union(new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).GetFiles(string.Format("{0}.dll", loadAssemblyName), SearchOption.TopDirectoryOnly)).ToArray();
                }
                // Left join plus "where t == null" keeps only files whose name matches no loaded
                // assembly. The assembly's simple name is the FullName text before the first
                // comma, so a loaded "WPFToolkit, Version=..., Culture=..." removes
                // WPFToolkit.dll. The match is case-sensitive.
                assemblyToLoad =
                    from a in files
                    join t in _loadedAssemblies
                        on Path.GetFileNameWithoutExtension(a.Name) equals
                        t.FullName.Substring(0, t.FullName.IndexOf(','))
                            into temp
                    from t in temp.DefaultIfEmpty()
                    where t == null
                    select a.FullName;
            }
            else
            {
                applicationFolder = searchPath;
                DirectoryInfo baseDirectory = new DirectoryInfo(applicationFolder);
                files = baseDirectory.GetFiles(string.Format("{0}.dll", loadAssemblyName), SearchOption.TopDirectoryOnly);

                assemblyToLoad =
                    from a in files
                    join t in _loadedAssemblies
                        on Path.GetFileNameWithoutExtension(a.Name) equals
                        t.FullName.Substring(0, t.FullName.IndexOf(','))
                            into temp
                    from t in temp.DefaultIfEmpty()
                    where t == null
                    select a.FullName;
            }
            // The query is deferred, so Count and each First call re-run the join against the
            // snapshot.
            switch (assemblyToLoad.Count())
            {
                case 0:
                    return;
                case 1:
                    var assemblyFile = assemblyToLoad.First();
                    var assemblyDirectory = new DirectoryInfo(Path.GetDirectoryName(assemblyFile));
                    // assemblyFile is a path built from FileInfo.FullName. It equals its own
                    // extension-less name only when it has neither a directory nor an extension;
                    // in that case it is loaded as an assembly name.
                    if (Path.GetFileNameWithoutExtension(assemblyFile).Equals(assemblyFile))
                    {
                        Assembly.Load(assemblyToLoad.First());
                    }
                    else
                    {
                        // Stored before loading so the resolve handler can find dependencies that
                        // Assembly.Load pulls in.
                        _assemblyPath = assemblyDirectory.FullName;

                        if (!_assemblyResolveEventWired)
                        {
                            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                            _assemblyResolveEventWired = true;
                        }
                        try
                        {
                            // Tries to load into the default context by the file's AssemblyName
                            // first; if that throws for any reason, it falls back to LoadFrom on
                            // the file path.
                            Assembly.Load(AssemblyName.GetAssemblyName(assemblyToLoad.First()));
                        }
                        catch
                        {
                            Assembly.LoadFrom(assemblyToLoad.First(), AppDomain.CurrentDomain.Evidence);
                        }
                    }
                    break;
                default:
                    // For example, WPFToolkit.dll present in both the base and the extension
                    // folders gives a count of 2 and throws. The constructor swallows this.
                    throw new Exception(string.Format("Found {0} assemblies named '{1}' in search path.", assemblyToLoad.Count(), loadAssemblyName));
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (!String.IsNullOrEmpty(_assemblyPath))
            {
                try
                {
                    var assemblyName = args.Name.Split(new char[] { ',' })[0] + ".dll";
                    return Assembly.LoadFile(Path.Combine(_assemblyPath, assemblyName), AppDomain.CurrentDomain.Evidence);
                }
                catch
                {
                    return (null);
                }
            }
            return null;
        }

        #endregion

        #region IExtension Members

        /// <summary>
        /// Display name shown by ArcMap: the ApplicationName resource followed by " Extension".
        /// </summary>
        public string Name
        {
            get
            {
                return Resources.ApplicationName + " Extension";
            }
        }

        /// <summary>
        /// Removal only works with the same delegate instance that was subscribed, which is why it
        /// is kept in _documentEventsOpenDocument. After ArcMapApplication is cleared, every API
        /// method that reads it will fail.
        /// </summary>
        public void Shutdown()
        {
            ((IDocumentEvents_Event)ArcMapApplication.Document).OpenDocument -= _documentEventsOpenDocument;
            ArcMapApplication = null;
        }
        #endregion

        #region IGISquirrelExtension Members

        /// <summary>
        /// Singleton holding parallel per-layer lists (OriginalLayers, OriginalDbFeatureClasses,
        /// DatasetNames, EditLayers and the field flags). Entries at the same index describe the
        /// same layer.
        /// </summary>
        internal static EditDetails EditDetailsInstance
            = EditDetails.Instance;

        /// <summary>
        /// Static, so every instance and the static editing helpers share one application
        /// reference.
        /// </summary>
        internal static IApplication ArcMapApplication;

        /// <summary>
        /// StopEditing treats a non-null Editor left over after stopping as a failure.
        /// </summary>
        internal static ESRI.ArcGIS.Editor.IEditor Editor = null;

        internal static bool PromptSave;

        internal static bool SaveEdits;

        internal static bool EditsSaved;

        /// <summary>
        /// Raised for the duration of API-driven operations. StopEditing leaves it raised when
        /// editing did not end.
        /// </summary>
        internal static bool ApiCall = false;

        internal static bool StopEdit;

        /// <summary>
        /// Held in a field so Shutdown can unsubscribe the exact delegate.
        /// </summary>
        private IDocumentEvents_OpenDocumentEventHandler _documentEventsOpenDocument;

        /// <summary>
        /// Actions to take place when a new document is loaded.
        /// </summary>
        private void OnOpenDocument()
        {
            GISquirrelUtilities.RepairDatasources();
        }

        /// <summary>
        /// Group-based entry point returning original-to-edit layer pairs. Both names are required.
        /// The string.Empty layer name makes the private StartEditing take its group branch.
        /// editLayers is assigned only on success, and errorMessages may carry warnings even when
        /// the result is true.
        /// </summary>
        public bool StartEditing(
            string groupName,
            string databaseName,
            ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers,
            ref string[] errorMessages,
            bool allFeatures = false)
        {
            List<string> errors = new List<string>();

            // Check for a database a group name
            if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(databaseName))
            {
                errors.Add("Database name must be provided along with editing group.");
                errorMessages = errors.ToArray();
                return false;
            }

            if (StartEditing(groupName, databaseName, string.Empty, ref errors, allFeatures))
            {
                editLayers = new Dictionary<IGeoFeatureLayer, IGeoFeatureLayer>();
                // Pairs by index over EditLayers.Count, not OriginalLayers.Count. If locking stops
                // the loop at layer 2 of 3, only the first two pairs are returned. Dictionary.Add
                // throws if the same original layer appears twice.
                for (var i = 0; i < EditDetailsInstance.EditLayers.Count; i++)
                {
                    editLayers.Add(EditDetailsInstance.OriginalLayers[i], EditDetailsInstance.EditLayers[i]);
                }
                errorMessages = errors.ToArray();
                return true;
            }
            errorMessages = errors.ToArray();
            return false;
        }

        /// <summary>
        /// Layer-name entry point. Null group and database force the private StartEditing into its
        /// layer-name branch.
        /// </summary>
        public bool StartEditing(
            string layerName,
            ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers,
            ref string[] errorMessages,
            bool allFeatures = false)
        {
            List<string> errors = new List<string>();
            if (string.IsNullOrEmpty(layerName))
            {
                errors.Add("No layer name specified.");
                errorMessages = errors.ToArray();
                return false;
            }

            // The bool result comes from the private StartEditing: true when at least one edit
            // layer was created.
            if (StartEditing(null, null, layerName, ref errors, allFeatures))
            {
                editLayers = new Dictionary<IGeoFeatureLayer, IGeoFeatureLayer>();
                for (var i = 0; i < EditDetailsInstance.EditLayers.Count; i++)
                {
                    editLayers.Add(EditDetailsInstance.OriginalLayers[i], EditDetailsInstance.EditLayers[i]);
                }
                errorMessages = errors.ToArray();
                return true;
            }
            errorMessages = errors.ToArray();
            return false;
        }

        /// <summary>
        /// Same flow as the group StartEditing, but returns two index-aligned arrays instead of a
        /// dictionary.
        /// </summary>
        public bool StartEditingLayerGroup(
            string groupName,
            string databaseName, 
            ref IGeoFeatureLayer[] originalLayers, 
            ref IGeoFeatureLayer[] editLayers, 
            ref string[] errorMessages,
            bool allFeatures = false)
        {
            List<string> errors = new List<string>();

            // Check for a database a group name
            if (string.IsNullOrEmpty(groupName) || string.IsNullOrEmpty(databaseName))
            {
                errors.Add("Database name must be provided along with editing group.");
                errorMessages = errors.ToArray();
                return false;
            }

            if (StartEditing(groupName, databaseName, string.Empty, ref errors, allFeatures))
            {
                // Both arrays are sized by EditLayers.Count, so original layers that were never
                // copied are left out and originalLayers[i] always matches editLayers[i].
                originalLayers = new IGeoFeatureLayer[EditDetailsInstance.EditLayers.Count];
                editLayers = new IGeoFeatureLayer[EditDetailsInstance.EditLayers.Count];

                for (var i = 0; i < EditDetailsInstance.EditLayers.Count; i++)
                {
                    originalLayers[i] = EditDetailsInstance.OriginalLayers[i];
                    editLayers[i] = EditDetailsInstance.EditLayers[i];
                }
                errorMessages = errors.ToArray();
                return true;
            }
            errorMessages = errors.ToArray();
            return false;
        }

        /// <summary>
        /// Array-returning counterpart of the layer-name StartEditing.
        /// </summary>
        public bool StartEditingLayer(
            string layerName, 
            ref IGeoFeatureLayer[] originalLayers, 
            ref IGeoFeatureLayer[] editLayers, 
            ref string[] errorMessages,
            bool allFeatures = false)
        {
            List<string> errors = new List<string>();
            if (string.IsNullOrEmpty(layerName))
            {
                errors.Add("No layer name specified.");
                errorMessages = errors.ToArray();
                return false;
            }

            if (StartEditing(null, null, layerName, ref errors, allFeatures))
            {
                originalLayers = new IGeoFeatureLayer[EditDetailsInstance.EditLayers.Count];
                editLayers = new IGeoFeatureLayer[EditDetailsInstance.EditLayers.Count];

                for (var i = 0; i < EditDetailsInstance.EditLayers.Count; i++)
                {
                    originalLayers[i] = EditDetailsInstance.OriginalLayers[i];
                    editLayers[i] = EditDetailsInstance.EditLayers[i];
                }
                errorMessages = errors.ToArray();
                return true;
            }
            errorMessages = errors.ToArray();
            return false;
        }

        /// <summary>
        /// Success is judged only by the Editor afterwards. A null Editor returns true and clears
        /// ApiCall; a remaining Editor returns false and leaves ApiCall true.
        /// </summary>
        public bool StopEditing(bool save, ref string[] errorMessages)
        {
            ApiCall = true;
            List<string> errors = new List<string>();
            StopEditingLayers(save, ArcObjectsUtilitiesClass.Map(ArcMapApplication), ref errors, false);
            errorMessages = errors.ToArray();

            ApiCall = Editor != null;

            return !ApiCall;
        }

        /// <summary>
        /// Copies a map layer into a new database table described by a DbFeatureClass built from
        /// the connection file. Blank optional arguments fall back to database or user defaults.
        /// errorMessages is assigned only when there are errors; a clean import leaves the caller's
        /// array unchanged.
        /// </summary>
        public bool ImportLayerFromMap(string layerName,
                                       string connectionFile,
                                       string newTableSchema,
                                       string newTableName,
                                       string newFeatureClassName,
                                       string editingGroup,
                                       string geometryColumnName,
                                       string idColumnName,
                                       int outputSrid,
                                       ref string[] errorMessages,
                                       bool allFeatures = false,
                                       bool showProgress = true)
        {
            ApiCall = true;
            List<string> errors = new List<string>();
            ImportViewModel _importViewModel = null;
            try
            {
                IGeoFeatureLayer fromLayer = ArcObjectsUtilitiesClass.GetFeatureLayer(ArcMapApplication, layerName);
                if (fromLayer == null)
                {
                    errors.Add("Invalid input layer.");
                    errorMessages = errors.ToArray();
                    return false;
                }

                DbFeatureClass toFeatureClass = new DbFeatureClass(new ConnectionFile(connectionFile));
                if (toFeatureClass == null)
                {
                    errors.Add("Failed to create new empty feature class from connection file.");
                    errorMessages = errors.ToArray();
                    return false;
                }

                // An empty schema falls back to the connecting user's default schema.
                if (string.IsNullOrEmpty(newTableSchema))
                {
                    toFeatureClass.DataSourceSchema = toFeatureClass.UserDefaultSchema;
                }
                else
                {
                    toFeatureClass.DataSourceSchema = newTableSchema;
                }
                // The table name is checked after the schema has already been set on the object,
                // but nothing has been written yet when this returns.
                if (string.IsNullOrEmpty(newTableName))
                {
                    errors.Add("Missing name for new database table.");
                    errorMessages = errors.ToArray();
                    return false;
                }
                toFeatureClass.DataSource = newTableName;
                toFeatureClass.Name = newFeatureClassName;
                toFeatureClass.GeometryType = fromLayer.FeatureClass.ShapeType;
                if (string.IsNullOrEmpty(geometryColumnName))
                {
                    // Blank geometry and id column names take the database's default column names.
                    toFeatureClass.GeometryColumn = toFeatureClass.Db.GeometryColumnName;
                }
                else
                {
                    toFeatureClass.GeometryColumn = geometryColumnName;
                }
                if (string.IsNullOrEmpty(idColumnName))
                {
                    toFeatureClass.IdColumn = toFeatureClass.Db.IdColumnName;
                }
                else
                {
                    toFeatureClass.IdColumn = idColumnName;
                }
                if (string.IsNullOrEmpty(editingGroup))
                {
                    toFeatureClass.EditingGroup = string.Empty;
                }
                else
                {
                    toFeatureClass.EditingGroup = editingGroup;
                }
                ISpatialReference fromSpatialReference = ((IGeoDataset)fromLayer.FeatureClass).SpatialReference;
                // -1 keeps the source reference, as does a matching code: with a source factory
                // code of 4326, passing 4326 reuses the layer's own spatial reference object,
                // while 27700 builds a new one from that code.
                if (outputSrid == -1 || fromSpatialReference.FactoryCode == outputSrid)
                {
                    toFeatureClass.SpatialReference = fromSpatialReference;
                }
                else
                {
                    toFeatureClass.SpatialReference = ArcObjectsUtilitiesClass.CreateSpatialReference(outputSrid);
                }
                ImportMethodEnum importMethod = ImportMethodEnum.SelectedFeatures;
                // Imports the selection unless allFeatures is set or nothing is selected; zero
                // selected features means the whole layer is imported.
                if (allFeatures || ((IFeatureSelection)fromLayer).SelectionSet.Count == 0)
                {
                    importMethod = ImportMethodEnum.AllFeatures;
                }

                _importViewModel = new ImportViewModel(ArcMapApplication, toFeatureClass, fromLayer,  false);
                _importViewModel.ImportLayer(ArcMapApplication, toFeatureClass, fromLayer, false, importMethod, true, showProgress);
                // With errors present the result is ImportComplete, so the call can return true
                // while also reporting messages.
                if (_importViewModel.ErrorList.Count > 0)
                {
                    errors.AddRange(_importViewModel.ErrorList);
                    errorMessages = errors.ToArray();
                    return _importViewModel.ImportComplete;
                }
                return true;
            }
            catch (Exception generalException)
            {
                // The exception message comes first, followed by any errors the view model had
                // already collected.
                errors.Add(generalException.Message);
                if (_importViewModel != null && _importViewModel.ErrorList.Count > 0)
                {
                    errors.AddRange(_importViewModel.ErrorList);
                }
                errorMessages = errors.ToArray();
                return false;
            }
            finally
            {
                // Runs on every path, including the early returns, so ApiCall is always cleared.
                ApiCall = false;
            }
        }

        /// <summary>
        /// Opens a feature class through the cached workspace and adds it to the focus map, named
        /// by layerName or by the class alias when that is empty. Any exception, such as an unknown
        /// class name or a bad connection file, yields false with no detail.
        /// </summary>
        public bool AddLayerToMap(string connectionFile, string featureClassName, string layerName)
        {
            ApiCall = true;
            try
            {
                // The open workspace is cached and reopened, through the factory of the file's
                // database type, only when a different connection file is passed.
                if (String.IsNullOrEmpty(_lastConnectionFile) || connectionFile != _lastConnectionFile || _featureWorkspace == null)
                {
                    // The factory's COM type is chosen from the connection file's database type
                    // and created through Activator.
                    _workspaceFactory = Activator.CreateInstance(GISquirrelUtilities.GetWorkspaceType(new ConnectionFile(connectionFile))) as IWorkspaceFactory;
                    _featureWorkspace = (IFeatureWorkspace)_workspaceFactory.OpenFromFile(connectionFile, 0);
                    _lastConnectionFile = connectionFile;
                }
                IFeatureClass featureClass = _featureWorkspace.OpenFeatureClass(featureClassName);

                IFeatureLayer newLayer = new FeatureLayerClass();
                if (String.IsNullOrEmpty(layerName))
                {
                    newLayer.Name = featureClass.AliasName;
                }
                else
                {
                    newLayer.Name = layerName;
                }
                newLayer.FeatureClass = featureClass;

                ((IMxDocument)ArcMapApplication.Document).FocusMap.AddLayer(newLayer);
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                ApiCall = false;
            }
        }

        /// <summary>
        /// Shared core of the public StartEditing methods. It resolves the original layers by layer
        /// name or by group and database, then runs StartEditingLayers. editSelectedRecords is the
        /// inverse of allFeatures and message windows are suppressed, so problems go into errors.
        /// Exceptions become messages and clear ApiCall.
        /// </summary>
        private bool StartEditing(string groupName, string databaseName, string layerName, ref List<string> errors, bool allFeatures = false)
        {
            try
            {
                List<string> savedLayerErrors = new List<string>();
                List<IGeoFeatureLayer> editLayers = GISquirrelUtilities.GetEditableGISquirrelLayers(ref savedLayerErrors);
                // Errors from reading saved layers are only fatal when they leave no editable
                // layers. Otherwise they are passed back as warnings.
                if (savedLayerErrors.Count > 0)
                {
                    errors.AddRange(savedLayerErrors);
                    if (editLayers.Count == 0)
                    {
                        errors.Add("There are no editable layers.");
                        return false;
                    }
                }

                EditLayerConverter editLayerConverter = new EditLayerConverter();
                if (!string.IsNullOrEmpty(layerName))
                {
                    // Set before Find because MatchLayerName reads it. Find returns null when no
                    // layer has that name, and FindEditLayer receives that null.
                    _layerName = layerName;
                    EditDetailsInstance.OriginalLayers = editLayerConverter.FindEditLayer(editLayers, editLayers.Find(MatchLayerName));
                }
                else if (!string.IsNullOrEmpty(groupName) && !string.IsNullOrEmpty(databaseName))
                {
                    EditDetailsInstance.OriginalLayers = editLayerConverter.FindEditGroupLayers(editLayers, databaseName, groupName);
                }
                else if (!string.IsNullOrEmpty(layerName))
                {
                    _layerName = layerName;
                    EditDetailsInstance.OriginalLayers = editLayerConverter.FindEditLayer(editLayers, editLayers.Find(MatchLayerName));
                }
                else
                {
                    errors.Add("Either group or layer name must be provided.");
                    return false;
                }
                // The private method returns before ApiCall is raised when no original layers were
                // found.
                if (EditDetailsInstance.OriginalLayers == null || EditDetailsInstance.OriginalLayers.Count == 0)
                {
                    errors.Add("No editable layers.");
                    return false;
                }
                ApiCall = true;
                StartEditingLayers(!allFeatures, ref errors, false);
                // Any created edit layer counts as success, even if later layers stopped on a lock
                // failure.
                return EditDetailsInstance.EditLayers.Count > 0;
            }
            catch (Exception generalException)
            {
                ApiCall = false;
                errors.Add(generalException.Message);
                return false;
            }
        }

        /// <summary>
        /// Starts editing on the selected feature layer
        /// </summary>
        internal static void StartEditingLayers(bool editSelectedRecords, ref List<string> errors, bool showMsg = true)
        {
            DbBaseClass db = null;
            try
            {
                // Remove any temporary layers so that they aren't interfered with.
                EditingUtilities.RemoveTempLayers(ArcObjectsUtilitiesClass.Map(ArcMapApplication));

                // Returning here still runs the finally block, which restores the default cursor
                // even though the wait cursor was never shown.
                if (EditDetailsInstance.OriginalLayers == null || EditDetailsInstance.OriginalLayers.Count < 1)
                    return;

                ArcObjectsUtilitiesClass.ShowWaitCursor();

                // First create the edit file geodatabase
                EditDetailsInstance.EditWorkspace = EditingUtilities.CreateScratchWorkspace();

                // Export each layer that was identified
                System.Text.StringBuilder errorList = new System.Text.StringBuilder();
                string connectionString = string.Empty;
                for (int i = 0; i < EditDetailsInstance.OriginalLayers.Count; i++)
                {
                    IGeoFeatureLayer fl = EditDetailsInstance.OriginalLayers[i];
                    DbFeatureClass dbFc = EditDetailsInstance.OriginalDbFeatureClasses[i];
                    string editFeatureClassName = EditDetailsInstance.DatasetNames[i];
                    // One connection is kept open while consecutive layers share a connection
                    // string. For layers on A, A, B, the connection opens once for A and is
                    // swapped once for B; an order of A, B, A reconnects three times.
                    if (string.IsNullOrEmpty(connectionString) || !dbFc.ConnectionFile.ConnectionString.Equals(connectionString))
                    {
                        connectionString = dbFc.ConnectionFile.ConnectionString;
                        if (db != null)
                            db.CloseConnection();
                        db = DbFactory.CreateDb(dbFc.ConnectionFile);
                        db.OpenConnection();
                    }

                    // Lock their features
                    bool lockable = EditingUtilities.CheckLockFieldExists(dbFc, fl);
                    if (lockable)
                    {
                        // -1 until LockEditFeatures reports how many rows it locked; the check
                        // that follows compares against this count.
                        int iLockedRowCount = -1;
                        List<string> selectedIds = null;
                        if (editSelectedRecords)
                        {
                            // First save the selected feature ids from the featurelayer
                            selectedIds = EditingUtilities.SelectedIDsInLayer(ArcObjectsUtilitiesClass.Map(ArcMapApplication), fl);

                            // false means only the selected ids are locked. The ids list and the
                            // layer are passed by reference and may be updated.
                            EditingUtilities.LockEditFeatures(dbFc, false, ref iLockedRowCount, ref selectedIds, ref fl);
                            if (!EditingUtilities.AllSelectedFeaturesLocked(dbFc, fl, db, iLockedRowCount))
                            {
                                // If for some reason we didn't get all the records locked, release them.
                                UnlockEditingGroup(i, db);
                                errors.Add(string.Format("Not every feature of {0} could be locked, so it and the layers after it are not being edited.", fl.Name));

                                break;
                            }
                        }
                        else
                        {
                            // true means every feature in the layer is locked, so no selected-id
                            // list is needed.
                            EditingUtilities.LockEditFeatures(dbFc, true, ref iLockedRowCount, ref selectedIds, ref fl);
                            if (!EditingUtilities.AllFeaturesLocked(dbFc, fl, db, iLockedRowCount))
                            {
                                // If for some reason we didn't get all the records locked, release them.
                                UnlockEditingGroup(i, db);
                                errors.Add(string.Format("Not every feature of {0} could be locked, so it and the layers after it are not being edited.", fl.Name));

                                break;
                            }
                        }
                    }

                    // Domain-creation problems from lookup tables accumulate in errorList rather
                    // than stopping the loop.
                    EditingUtilities.CopyFeatureClassStructure(dbFc,
                        db,
                        fl,
                        editFeatureClassName,
                        EditDetailsInstance.EditWorkspace,
                        ref errorList);

                    // Copy the selected features from the feature class to the workspace
                    Dictionary<int, IFeature> features = new Dictionary<int, IFeature>();
                    // The copied originals are returned in features and stored in OriginalFeatures
                    // at this layer's index.
                    if (editSelectedRecords)
                        EditingUtilities.CopySelectedFeaturesInFeatureLayer(dbFc, ArcObjectsUtilitiesClass.Map(ArcMapApplication), fl, (IWorkspace)EditDetailsInstance.EditWorkspace, editFeatureClassName, ref features);
                    else
                        EditingUtilities.CopyAllFeaturesInFeatureLayer(dbFc, ArcObjectsUtilitiesClass.Map(ArcMapApplication), fl, (IWorkspace)EditDetailsInstance.EditWorkspace, editFeatureClassName, ref features);

                    // Add the new feature layer to the map
                    EditDetailsInstance.EditLayers.Add(EditingUtilities.AddEditLayerToMap(dbFc, ArcObjectsUtilitiesClass.Map(ArcMapApplication), EditDetailsInstance.EditWorkspace, editFeatureClassName, fl));
                    // Every list is appended exactly once per copied layer, which keeps index i
                    // aligned with OriginalLayers[i] and EditLayers[i]. The last-edited-by check
                    // passes the configured default field length; the other checks pass -1.
                    EditDetailsInstance.EditLayerLockable.Add(lockable);
                    EditDetailsInstance.EditLayerHasLastEditedByField.Add(ArcObjectsUtilitiesClass.CheckField(fl.FeatureClass.Fields, Resources.LastEditedByColumn, esriFieldType.esriFieldTypeString, Convert.ToInt32(Resources.DefaultFieldLength)));
                    EditDetailsInstance.EditLayerHasLastEditedDateField.Add(ArcObjectsUtilitiesClass.CheckField(fl.FeatureClass.Fields, Resources.LastEditedDateColumn, esriFieldType.esriFieldTypeDate, -1));
                    EditDetailsInstance.EditLayerHasShapeLengthField.Add(ArcObjectsUtilitiesClass.CheckField(fl.FeatureClass.Fields, Resources.ShapeLengthColumn, esriFieldType.esriFieldTypeDouble, -1));
                    EditDetailsInstance.EditLayerHasShapeAreaField.Add(ArcObjectsUtilitiesClass.CheckField(fl.FeatureClass.Fields, Resources.ShapeAreaColumn, esriFieldType.esriFieldTypeDouble, -1));
                    EditDetailsInstance.OriginalFeatures.Add(features);
                    ((IFeatureSelection)fl).Clear();


                    // Ensure non-edit features aren't displayed
                    EditingUtilities.HideIDListInFeatureLayer(EditDetailsInstance.OriginalFeatureIdLists(i), fl, editSelectedRecords);
                }
                // Nothing more happens, not even the edit session, when no layer was copied.
                if (EditDetailsInstance.EditLayers.Count > 0)
                {
                    foreach (IGeoFeatureLayer editFl in EditDetailsInstance.EditLayers)
                    {
                        var mapSelection = (IFeatureSelection)editFl;
                        // Select all feature in map as selected for edit layer (in map)
                        mapSelection.SelectFeatures(null, esriSelectionResultEnum.esriSelectionResultNew, false);
                    }

                    ((IActiveView)ArcObjectsUtilitiesClass.Map(ArcMapApplication)).Refresh();

                    // API callers pass showMsg false, so the domain error text, headed by a
                    // summary line, is returned in errors instead of shown in a window.
                    if (errorList.Length > 0)
                    {
                        errorList.Insert(0, "There were errors creating attribute domains from lookup tables in the database.");
                        if (showMsg)
                        {
                            ShowMessageWindow.RaiseMessageWindow(errorList.ToString(), Resources.ApplicationName, ArcMapApplication, null);
                        }
                        else
                        {
                            errors.Add(errorList.ToString());
                        }
                    }

                    // Set the edit workspace
                    EditingUtilities.StartEditingWorkspace(ArcMapApplication, (IWorkspaceEdit)EditDetailsInstance.EditWorkspace, showMsg);
                }
            }
            catch
            {
                // The rethrow keeps the original stack. The finally block still closes the last
                // open connection and restores the cursor.
                throw;
            }
            finally
            {
                if (db != null)
                    db.CloseConnection();
                ArcObjectsUtilitiesClass.ShowDefaultCursor();
            }
        }

        /// <summary>
        /// Walks back from i-1 to 0; for example, i = 2 visits layers 1 then 0, and i = 0 does
        /// nothing. It clears the features locked under db's user name from each earlier layer's
        /// selection set.
        /// </summary>
        private static void UnlockEditingGroup(int i, DbBaseClass db)
        {
            for (var x = i - 1; x >= 0; x--)
            {
                EditingUtilities.UnselectSelectedLockedFeatures(
                    EditingUtilities.SelectionSet(
                    EditDetailsInstance.OriginalLayers[x]),
                    db.UserName);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Predicate for List.Find. It uses an exact, case-sensitive comparison with _layerName,
        /// and a null _layerName never matches.
        /// </summary>
        private bool MatchLayerName(IGeoFeatureLayer layer)
        {
            return layer.Name.Equals(_layerName);
        }

        #endregion
    }
}
