/*
 * Static helpers that connect the plug-in's connection files and database feature classes to
 * ArcMap layers. UpgradeWorkspaceFile reads a connection file's database type and rewrites older
 * files. RepairDatasources uses it, together with GetWorkspaceType, to reopen workspaces and
 * rebind broken layers after a map document opens. GetWorkspaceType maps a ConnectionFile's
 * DatabaseType to a COM workspace factory type by reflecting over this assembly and resolving a
 * ProgID through ole32, and AddPlugInLayerToMap takes the same route to add a layer. The
 * layer-listing methods filter map layers by validity and by the category IsGISquirrelLayer
 * recognises, and CheckMetadataTable makes sure the database holds the tables the plug-in needs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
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
    // 10.3 ported
    // utilities likely to be useful in all plug-ins
    internal static class GISquirrelUtilities
    {
        /// <summary>
        /// Filled once, on the first GetWorkspaceType call, with every type in the executing
        /// assembly, and kept for the life of the process.
        /// </summary>
        private static Type[] _assemblyTypes = null;

        // Returns DatabaseType
        // true = upgraded if true, then the file has been upgraded from prior version and IConnectionFile.Save() has been called
        internal static DatabaseType UpgradeWorkspaceFile(string filePath, out bool upgraded)
        {
            // Stays false on every path that returns Unknown, including a wrong extension, a
            // missing DatabaseType element or any read failure, and when the rewrite fails.
            upgraded = false;
            // The extension test is case-insensitive and looks only at the last extension, so any
            // other file returns Unknown without being opened.
            if (System.IO.Path.GetExtension(filePath).Equals("."+Resources.FileExtension, StringComparison.CurrentCultureIgnoreCase))
            {
                try
                {
                    // A file without a DatabaseType element yields a null element. The exception
                    // from reading its Value is swallowed below, so such files come back as
                    // Unknown.
                    System.Xml.Linq.XElement dbTypeElement = System.Xml.Linq.XElement.Load(filePath).Descendants("DatabaseType").FirstOrDefault();
                    // The converter decides whether the stored string is an older form, and only
                    // then is the file rewritten.
                    DatabaseType dbType = ConnectionFile.ConvertStringToDatabaseType(dbTypeElement.Value, out upgraded);
                    if (upgraded)
                    {
                        ConnectionFile cFile = new ConnectionFile(filePath);
                        try
                        {
                            if (cFile != null)
                                cFile.WriteConnectionFile();
                        }
                        catch
                        {
                            // A file that cannot be rewritten, e.g. read-only, keeps its type.
                            upgraded = false;
                        }
                    }
                    // The converted type is returned even when the rewrite above failed, so the
                    // database type is still reported for a file left in its old form.
                    return dbType;
                }
                catch
                { }
            }
            return DatabaseType.Unknown;
        }

        // Used when user has opened a map document that contains plug-in layers
        // and one or more of the .stsql or .pgsql connection files isn't in the expected location.
        internal static void RepairDatasources()
        {
            // Failures outside the per-layer work end the whole repair silently, with no message
            // to the user.
            try
            {
                IMxDocument mxDoc = GISquirrelExtension.ArcMapApplication.Document as IMxDocument;
                UID uid = new UIDClass();
                uid.Value = typeof(IGeoFeatureLayer).GUID.ToString("B");
                IContentsView contentsView = ((IMxDocument)GISquirrelExtension.ArcMapApplication.Document).CurrentContentsView;
                // All three dictionaries are keyed by the workspace path stored in each layer. A
                // connection file shared by several layers is therefore read, upgraded and opened
                // once.
                Dictionary<string, IWorkspace> foundWorkspaces = new Dictionary<string, IWorkspace>();
                Dictionary<string, ConnectionFile> foundConnectionFiles = new Dictionary<string, ConnectionFile>();
                Dictionary<string, bool> foundUpgradedConnectionFiles = new Dictionary<string, bool>();
                for (int i = 0; i < mxDoc.Maps.Count; i++)
                {
                    IMap map = mxDoc.Maps[i];
                    // The UID limits the enumeration to IGeoFeatureLayer implementers, and the
                    // true argument makes it descend into group layers.
                    IEnumLayer layers = map.Layers[uid, true];
                    ILayer lyr;
                    while ((lyr = layers.Next()) != null)
                    {
                        IFeatureLayer fLayer = lyr as IFeatureLayer;
                        if (fLayer != null)
                        {
                            // A failure for one layer, such as a null workspace type that makes
                            // Activator.CreateInstance throw, is swallowed here so the remaining
                            // layers are still examined.
                            try
                            {
                                IDataLayer2 dl2 = (IDataLayer2)fLayer;
                                IDatasetName fcName = (IDatasetName)dl2.DataSourceName;
                                IWorkspace newWorkspace = null;
                                ConnectionFile newConnFile = null;
                                bool upgraded = false;
                                // --- Every plug-in layer has a different connection file, so we cache the workspaces and connection files
                                if (    !foundWorkspaces.TryGetValue(fcName.WorkspaceName.PathName, out newWorkspace) 
                                    |   !foundConnectionFiles.TryGetValue(fcName.WorkspaceName.PathName, out newConnFile)
                                    |   !foundUpgradedConnectionFiles.TryGetValue(fcName.WorkspaceName.PathName, out upgraded))
                                {
                                    // Connection file is first property for name that ends in .stsql or .pgsql and has <DatabaseType> element
                                    DatabaseType dbtype = GISquirrelUtilities.UpgradeWorkspaceFile(fcName.WorkspaceName.PathName, out upgraded);
                                    // Paths that are not plug-in connection files return Unknown
                                    // and are never cached. They are checked again for every layer
                                    // that points at them, and newConnFile stays null, so those
                                    // layers are left untouched.
                                    if (dbtype != DatabaseType.Unknown)
                                    {
                                        newConnFile = new ConnectionFile(fcName.WorkspaceName.PathName);
                                        System.Type wpsType = GetWorkspaceType(newConnFile);
                                        IWorkspaceFactory newWorkspaceFactory = Activator.CreateInstance(wpsType) as IWorkspaceFactory;
                                        // ArcMap's window handle is passed as the parent for
                                        // anything the factory displays while opening the file.
                                        newWorkspace = newWorkspaceFactory.OpenFromFile(newConnFile.File, GISquirrelExtension.ArcMapApplication.hWnd);
                                        foundWorkspaces.Add(fcName.WorkspaceName.PathName, newWorkspace);
                                        foundConnectionFiles.Add(fcName.WorkspaceName.PathName, newConnFile);
                                        foundUpgradedConnectionFiles.Add(fcName.WorkspaceName.PathName, upgraded);
                                    }
                                }
                                // Layer is invalid and the new connection file has been found, so fix it
                                if (!fLayer.Valid && newConnFile != null)
                                {
                                    // Find the layer and its' plug-in properties...
                                    DbFeatureClass dbFClass = new DbFeatureClass(newConnFile, fcName.Name);
                                    // The replacement is found by a case-insensitive name match
                                    // against the feature classes in the reopened workspace; with
                                    // no match the layer stays invalid.
                                    IEnumDataset datasets = newWorkspace.Datasets[ESRI.ArcGIS.Geodatabase.esriDatasetType.esriDTFeatureClass];
                                    IDataset ds;
                                    while ((ds = datasets.Next()) != null)
                                    {
                                        if (ds.Name.Equals(dbFClass.Name, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            fLayer.FeatureClass = ds as IFeatureClass;
                                            // Only this layer's entry in the table of contents is
                                            // refreshed, so its repaired state shows without
                                            // redrawing the whole view.
                                            contentsView.Refresh(fLayer);
                                            break;
                                        }
                                    }
                                }
                            }
                            catch
                            { }
                        }
                    }
                }
            }
            catch
            { }
        }

        // 10.3 ported
        internal static bool IsGISquirrelLayer(ESRI.ArcGIS.Carto.IGeoFeatureLayer fLayer)
        {
            // A null layer counts as not belonging to the plug-in. Otherwise its feature class is
            // cast to IDataset to read the category, and a failed cast throws to the caller.
            if (fLayer != null)
            {
                string category = ((IDataset)fLayer.FeatureClass).Category;
                return IsGISquirrelLayer(category);
            }
            else
                return false;
        }

        // 10.3 ported
        internal static bool IsGISquirrelLayer(string category)
        {
            // A category matches only when it equals the plug-in name, a space, one of the
            // non-null database type full names, and " Feature Class", compared case-sensitively.
            // For plug-in name P and full name F that is exactly "P F Feature Class".
            return ConnectionFile.DatabaseTypeFullnames.Values.Any((fn) => fn != null && category == string.Format("{0} {1} Feature Class", Seldanix.GISquirrel.Properties.Resources.PlugInName, fn));
        }

        // 10.3 ported
        // Used when user clicks on feature class in search results, or GISquirrelToolbox or Catalog add tool
        internal static void AddPlugInLayerToMap(IApplication app, DbFeatureClass dbFClass, IGeoFeatureLayer fLayer, bool refresh = true)
        {
            // search for the feature class in the workspace
            try
            {
                IDataset ds1 = null;
                IGeoFeatureLayer fLayerNew = null;

                // A DatabaseType with no workspace factory makes GetWorkspaceType return null. The
                // exception Activator.CreateInstance then throws reaches the caller through the
                // rethrowing catch below.
                Type wsType = GetWorkspaceType(dbFClass.ConnectionFile);
                IWorkspaceFactory workspaceFactory = Activator.CreateInstance(wsType) as IWorkspaceFactory;
                // A window handle of 0 gives the factory no parent window.
                IWorkspace workspace = workspaceFactory.OpenFromFile(dbFClass.ConnectionFile.File, 0);
                IEnumDataset datasets = workspace.Datasets[ESRI.ArcGIS.Geodatabase.esriDatasetType.esriDTFeatureClass];
                while ((ds1 = datasets.Next()) != null)
                {
                    // Only the first feature class whose name matches case-insensitively is used.
                    // With no match the method returns without adding anything or reporting it.
                    if (ds1.Name.Equals(dbFClass.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // With no template a new layer is built. Otherwise the template is
                        // duplicated with IObjectCopy, so its settings carry over while the
                        // template itself is never inserted.
                        if (fLayer == null)
                            fLayerNew = new FeatureLayerClass();
                        else
                        {
                            IObjectCopy objectCopy = new ObjectCopyClass();
                            fLayerNew = objectCopy.Copy(fLayer) as IGeoFeatureLayer;
                        }
                        fLayerNew.Name = dbFClass.Name;
                        fLayerNew.FeatureClass = ds1 as IFeatureClass;
                        fLayerNew.Visible = true;
                        try
                        {
                            IMap map = ArcObjectsUtilitiesClass.Map(app);
                            IMapLayers layers = (IMapLayers)map;
                            IContentsView contentsView = ((IMxDocument)app.Document).CurrentContentsView;
                            IGroupLayer contentsViewSelectedGL = contentsView.SelectedItem as IGroupLayer;
                            // A group layer selected in the table of contents receives the new
                            // layer at its top position; otherwise the layer goes to the top of
                            // the map.
                            if (contentsViewSelectedGL != null)
                            {
                                layers.InsertLayerInGroup(contentsViewSelectedGL, fLayerNew, true, 0);
                                contentsView.Refresh(null);
                                // The partial redraw covers only the group layer. Passing refresh
                                // as false skips just this redraw, and the table of contents is
                                // still refreshed.
                                if (refresh)
                                    ((IActiveView)map).PartialRefresh(ESRI.ArcGIS.Carto.esriViewDrawPhase.esriViewGraphics, contentsViewSelectedGL, null);
                            }
                            else
                                layers.InsertLayer(fLayerNew, true, 0);
                            break;
                        }
                        catch
                        {
                            // Insertion failures are shown to the user instead of thrown, and the
                            // loop ends either way.
                            MessageBox.Show("Failed to add the layer to the map.", Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                        }
                    }
                }
            }
            catch
            { throw; }
        }

        // 10.3 ported
        // Gets the workspace type that corresponds to the given database type
        internal static Type GetWorkspaceType(ConnectionFile connFile)
        {
            // The first call pays for reflecting over the whole assembly; later calls reuse the
            // array.
            if (_assemblyTypes == null) // cache
            {
                _assemblyTypes =(System.Reflection.Assembly.GetExecutingAssembly().GetTypes());
            }

            if (connFile != null)
            {
                //Get the DatabaseType for the type. (BaseType is GISquirrelWorkspaceFactory, so it will have attribute decoration)
                Type type = _assemblyTypes.Where(t => t.BaseType == typeof(GISquirrelWorkspaceFactory))
                    .Where(t => t.GetCustomAttributes(typeof(DatabaseTypeAttribute), true).Any((a) => ((DatabaseTypeAttribute)a).DbType == connFile.DatabaseType))
                    .FirstOrDefault();
                // A class qualifies only if its direct base type is GISquirrelWorkspaceFactory and
                // its DatabaseTypeAttribute matches the file's type. A subclass two levels down is
                // never found, and if several classes carry the same type, the first one wins.
                if (type != null)
                {
                    // The plug-in factory is instantiated only to read its WorkspaceFactoryTypeID,
                    // whose value string is parsed as a CLSID.
                    GISquirrelWorkspaceFactory factory = Activator.CreateInstance(type) as GISquirrelWorkspaceFactory;
                    IUID workspaceFactoryTypeID = factory.WorkspaceFactoryTypeID;
                    Guid id = new Guid(workspaceFactoryTypeID.Value.ToString());
                    string progId = null;
                    // The HRESULT from ole32 is ignored; a null or empty ProgID falls through to
                    // returning null.
                    ProgIDFromCLSID(ref id, out progId);
                    if (!string.IsNullOrEmpty(progId))
                        return Type.GetTypeFromProgID(progId);
                }
            }
            // Reached for a null connection file, an unmatched DatabaseType or an unresolved
            // ProgID.
            return null;
        }

        // 10.3 ported
        // Obtain all feature layers in the map
        internal static List<IGeoFeatureLayer> GetAllLayers()
        {
            List<IGeoFeatureLayer> allLayers = new List<IGeoFeatureLayer>();
            IEnumLayer layers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.ArcMapApplication, null);
            if (layers != null)
            {
                ILayer lyr;
                while ((lyr = layers.Next()) != null)
                {
                    // Invalid layers are left out, so layers with broken data sources never appear
                    // in the list.
                    if (lyr.Valid && lyr is IGeoFeatureLayer)
                    {
                        allLayers.Add(lyr as IGeoFeatureLayer);
                    }
                }
            }
            return allLayers;
        }
        // 10.3 ported
        // Obtain all plug-in layers
        internal static List<IGeoFeatureLayer> GetGISquirrelLayers(IMap map = null)
        {
            List<IGeoFeatureLayer> gisSquirrelLayers = new List<IGeoFeatureLayer>();
            // The optional map is passed straight to GetAllMapLayers. The same validity filter
            // applies here, plus the plug-in category test.
            IEnumLayer layers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.ArcMapApplication, map);
            if (layers != null)
            {
                ILayer lyr;
                while ((lyr = layers.Next()) != null)
                {
                    if (lyr.Valid && lyr is IGeoFeatureLayer && IsGISquirrelLayer(lyr as IGeoFeatureLayer))
                    {
                        gisSquirrelLayers.Add(lyr as IGeoFeatureLayer);
                    }
                }
            }
            return gisSquirrelLayers;
        }
        // 10.3 ported
        // Obtain all editable layers and the errors associated with them.
        internal static List<IGeoFeatureLayer> GetEditableGISquirrelLayers(ref List<string> errors)
        {
            List<IGeoFeatureLayer> layersCol = new List<IGeoFeatureLayer>();
            IEnumLayer layers = ArcObjectsUtilitiesClass.GetAllMapLayers(GISquirrelExtension.ArcMapApplication, null);
            if (layers != null)
            {
                string connStr = string.Empty;
                DbBaseClass dbConn = null;
                // The caller's list is replaced only when there are layers to enumerate. With a
                // null enumerator, the list passed in is left as it was.
                errors = new List<string>();
                ILayer lyr;
                try
                {
                    while ((lyr = layers.Next()) != null)
                    {
                        if (lyr.Valid && lyr is IGeoFeatureLayer && IsGISquirrelLayer(lyr as IGeoFeatureLayer))
                        {
                            DbFeatureClass dbFClass = new DbFeatureClass(lyr as IGeoFeatureLayer);
                            // One connection stays open while consecutive layers share a
                            // connection string and is replaced when the string changes. Layers on
                            // connections A, A, B, A open three connections in turn, never more
                            // than one at a time.
                            if (dbFClass.ConnectionFile.ConnectionString != connStr)
                            {
                                if (dbConn != null)
                                     dbConn.CloseConnection();
                                dbConn = DbFactory.CreateDb(dbFClass.ConnectionFile);
                                dbConn.OpenConnection();
                                connStr = dbFClass.ConnectionFile.ConnectionString;
                            }
                            string errReason = string.Empty;
                            // Layers that are not updatable go to errors with the reason the
                            // database reports. Exceptions from opening or querying propagate to
                            // the caller after the finally block closes the connection.
                            if (!dbConn.IsUpdatable(dbFClass.DataSourceSchema, dbFClass.DataSource, ref errReason))
                            {
                                errors.Add(string.Format("\n'{0}' is not editable.\nReason: {1}", lyr.Name, errReason));
                            }
                            else
                                layersCol.Add(lyr as IGeoFeatureLayer);
                        }
                    }
                }
                finally
                {
                    if (dbConn != null)
                        dbConn.CloseConnection();
                }
            }
            return layersCol;
        }

        // 10.3 ported
        // returns true on success/exists
        internal static bool CheckMetadataTable(DbBaseClass db, bool showMsg = true)
        {
            bool exists = false;
            bool ret = false;
            try
            {
                // Whether the feature class metadata table exists, checked under both object
                // types, decides which of the two branches runs.
                db.OpenConnection();
                exists = db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, db.FeatureClassTableSchema, db.FeatureClassTableName);
                if (exists)
                {
                    // For an existing table, CreateMetadataTableOgc runs with true before the
                    // domains table is checked. The result stays true unless that check ends in a
                    // declined prompt.
                    db.CreateMetadataTableOgc(true);
                    ret = true;
                    if (!db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, db.DomainsTableSchema, db.DomainsTableName))
                    {
                        // With showMsg false, the short-circuit skips the prompt and creates the
                        // table as if the user had answered Yes.
                        if (!showMsg ||
                            MessageBox.Show(
                                string.Format("A table named {0} is required in the database to support attribute domains.\n\nWould you like this table to be created now?",
                                              db.QualifyTableName(db.DomainsTableSchema, db.DomainsTableName, true)),
                                Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                            MessageBoxResult.Yes)
                        {
                            db.OpenConnection();
                            db.CreateDomainsTable();
                        }
                        else
                            ret = false;
                    }
                }
                else
                {
                    if (!showMsg ||
                        MessageBox.Show(
                            string.Format(
                                "A table named {0} is required in the database to enable layers to be imported to the database.\n\nWould you like this table to be created now?",
                                db.QualifyTableName(db.FeatureClassTableSchema, db.FeatureClassTableName, true)),
                            Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                        MessageBoxResult.Yes)
                    {
                        db.OpenConnection();
                        // Both tables are created inside one ReadCommitted transaction. A failure
                        // in either step rolls the transaction back, and the exception is rethrown
                        // to the caller.
                        db.BeginTransaction(System.Data.IsolationLevel.ReadCommitted, false);
                        try
                        {
                            db.CreateMetadataTable();
                            if (!db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Both, db.DomainsTableSchema, db.DomainsTableName))
                                db.CreateDomainsTable();
                            db.CommitTransaction();
                            ret = true;
                        }
                        catch
                        {
                            db.RollbackTransaction();
                            ret = false;
                            throw;
                        }
                    }
                    else
                        ret = false;
                }
                // True means the required tables exist or were created; false means the user
                // declined to create one.
                return ret;
            }
            catch
            {
                throw;
            }
        }

        // Used to load COM dlls to get their progid
        [DllImport("ole32.dll")]
        private static extern int ProgIDFromCLSID([In] ref Guid clsid, [MarshalAs(UnmanagedType.LPWStr)] out string lplpszProgID);
    }
}
