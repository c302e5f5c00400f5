namespace Seldanix.GISquirrel
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;
    using System.Windows;
    using ESRI.ArcGIS.ArcMapUI;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.DataSourcesGDB;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Framework;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;

    /// <summary>
    /// Provides utility functions used in the editing process
    /// </summary>
    public static class EditingUtilities
    {
        #region Fields

        /// <summary>
        /// Custom filter for editor toolbar
        /// </summary>
        internal static EditorCustomizationFilter CustomFilter;

        // The name of the domain being tested
        private static string _domainName;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the edit changes as retrieved from ArcObjects
        /// </summary>
        internal static DataChanges EditChanges { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Remove the temporary edit layers from the map
        /// </summary>
        /// <param name="map">Map to be processed</param>
        internal static void RemoveTempLayers(IMap map)
        {
            ILayer layer = null;
            bool foundOne = false;

            try
            {
                foundOne = true;

                // After each deletion, the scan restarts from index 0. Deleting inside the for
                // loop would shift later indexes and skip layers.
                while (foundOne)
                {
                    foundOne = false;

                    for (int i = 0; i < map.LayerCount; i++)
                    {
                        // Temporary edit layers are recognised only by the name suffix, ignoring
                        // case in the current culture.
                        if (map.Layer[i].Name.EndsWith(Properties.Resources.EditLayerSuffix,
                            StringComparison.CurrentCultureIgnoreCase))
                        {
                            layer = map.Layer[i];
                            foundOne = true;
                            break;
                        }
                    }

                    if (foundOne)
                    {
                        map.DeleteLayer(layer);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Remove the temporary edit layers from the map
        /// </summary>
        /// <param name="map">Map to be processed</param>
        /// <param name="scratchWorkspace">The scratch workspace</param>
        internal static void RemoveTempLayers(IMap map, IWorkspace scratchWorkspace)
        {
            // Without a scratch workspace, the method falls back to removing layers by name
            // suffix.
            if (scratchWorkspace == null)
            {
                RemoveTempLayers(map);
                return;
            }

            ILayer layer = null;
            bool foundOne = false;

            try
            {
                foundOne = true;

                while (foundOne)
                {
                    foundOne = false;

                    for (int i = 0; i < map.LayerCount; i++)
                    {
                        IGeoFeatureLayer fl = map.Layer[i] as IGeoFeatureLayer;
                        // Invalid layers are skipped before the cast, because their data source
                        // cannot be read. Workspaces are matched by COM reference identity.
                        if (fl != null && fl.Valid && object.ReferenceEquals(((IDataset)fl).Workspace, scratchWorkspace))
                        {
                            layer = map.Layer[i];
                            foundOne = true;
                            break;
                        }
                    }

                    if (foundOne)
                    {
                        map.DeleteLayer(layer);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Unlocks features that end in _userName
        /// </summary>
        /// <param name="dbFClass">The feature class</param>
        /// <remarks>Called when _userName provided and not edited, and no other edit operation underway</remarks>
        internal static void UnlockUsersFeatures(DbFeatureClass dbFClass)
        {
            try
            {
                DbBaseClass db = DbFactory.CreateDb(dbFClass.ConnectionFile);
                db.OpenConnection();

                db.UnlockUsersFeatures(dbFClass);

                db.CloseConnection();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Create an in-memory workspace
        /// </summary>
        /// <returns>Created workspace</returns>
        internal static IFeatureWorkspace CreateScratchWorkspace()
        {
            try
            {
                if (Properties.Settings.Default.UseInMemoryEditWorkspace)
                {
                    // In-Memory workspace
                    InMemoryWorkspaceFactory inmemoryWorkspaceFactory = new InMemoryWorkspaceFactoryClass();
                    // A repeated call creates another in-memory workspace under the same name,
                    // "EditWS".
                    IWorkspaceName scractchWorkspaceName = inmemoryWorkspaceFactory.Create(string.Empty, "EditWS", null, 0);
                    IName iname = (IName)scractchWorkspaceName;
                    IWorkspace workspace = (IWorkspace)iname.Open();
                    return (IFeatureWorkspace)workspace;
                }
                else if (Properties.Settings.Default.UseFileGDBEditWorkspace)
                {
                    // FileGDB workspace
                    FileGDBScratchWorkspaceFactory workspaceFactory = new FileGDBScratchWorkspaceFactoryClass();
                    return (IFeatureWorkspace)workspaceFactory.CreateNewScratchWorkspace();
                }
                else
                {
                    // Default file scratch workspace
                    ScratchWorkspaceFactory workspaceFactory = new ScratchWorkspaceFactoryClass();
                    return (IFeatureWorkspace)workspaceFactory.CreateNewScratchWorkspace();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checks whether lock field exists
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="geoFeatureLayer">Feature layer to be checked</param>
        /// <returns>true if _userName field exists, false if does not exist, or is only case-sensitive difference</returns>
        internal static bool CheckLockFieldExists(DbFeatureClass originaldbFeatureClass,
            IGeoFeatureLayer geoFeatureLayer)
        {
            try
            {
                return ArcObjectsUtilitiesClass.CheckField(geoFeatureLayer.FeatureClass.Fields,
                    Properties.Resources.LockedByColumn, esriFieldType.esriFieldTypeString,
                    Convert.ToInt32(Properties.Resources.DefaultFieldLength));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether LASTEDITEDBY and LASTEDITED fields exist
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="geoFeatureLayer">Feature layer to be checked</param>
        /// <returns>Returns true if both fields exist, false if not</returns>
        internal static bool CheckEditedFieldsExist(DbFeatureClass originaldbFeatureClass,
            ref IGeoFeatureLayer geoFeatureLayer)
        {
            try
            {
                bool check1 = ArcObjectsUtilitiesClass.CheckField(geoFeatureLayer.FeatureClass.Fields,
                    Properties.Resources.LastEditedByColumn, esriFieldType.esriFieldTypeString,
                    Convert.ToInt32(Properties.Resources.DefaultFieldLength));
                bool check2 = ArcObjectsUtilitiesClass.CheckField(geoFeatureLayer.FeatureClass.Fields,
                    Properties.Resources.LastEditedDateColumn, esriFieldType.esriFieldTypeDate, -1);
                return (check1 && check2);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Locks the features to be edited
        /// </summary>
        /// <param name="originalDbFeatureClass">Database feature class to be edited</param>
        /// <param name="lockAll">Whether to lock all features or a selected list of features</param>
        /// <param name="numAffected">Returns the number of features locked</param>
        /// <param name="featureIds">List of ids of features to be locked, null if all have to be locked</param>
        /// <param name="geoFeatureLayer">Feature layer to be edited</param>
        /// <returns>Empty string if no issues, otherwise problem message</returns>
        internal static string LockEditFeatures(DbFeatureClass originalDbFeatureClass, bool lockAll, ref int numAffected,
            ref List<string> featureIds, ref IGeoFeatureLayer geoFeatureLayer)
        {
            DbBaseClass db = null;
            try
            {
                // A value of -1 means nothing was locked. It is kept when no IDs are given and
                // lockAll is false.
                numAffected = -1;

                if (lockAll)
                {
                    db = DbFactory.CreateDb(originalDbFeatureClass.ConnectionFile);
                    db.OpenConnection();
                    numAffected = db.LockAllFeatures(originalDbFeatureClass);

                    return string.Empty;
                }
                else
                {
                    // With an empty ID list, no lock is attempted and the layer name is returned
                    // as the problem message.
                    if (featureIds.Count > 0)
                    {
                        db = DbFactory.CreateDb(originalDbFeatureClass.ConnectionFile);
                        db.OpenConnection();
                        // IDs are joined into a comma-separated list, for example "4,7,12", and
                        // passed as-is to the database call.
                        numAffected = db.LockSelectedFeatures(originalDbFeatureClass, string.Join(",", featureIds.ToArray()));

                        return string.Empty;
                    }
                }

                return geoFeatureLayer.Name;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (db != null)
                {
                    db.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Unselect locked features that are selected
        /// </summary>
        /// <param name="featureSelection">The feature selection to be updated</param>
        /// <param name="userName">Current user name</param>
        internal static void UnselectSelectedLockedFeatures(IFeatureSelection featureSelection, string userName)
        {
            try
            {
                if (featureSelection.SelectionSet.Count > 0)
                {
                    IQueryFilter queryFilter = new QueryFilterClass();
                    // The subtraction removes features locked by anyone other than userName.
                    // Single quotes in the name are doubled so the literal stays intact.
                    queryFilter.WhereClause = string.Format("{0} <> '' AND {1} <> '{2}'", Properties.Resources.LockedByColumn,
                        Properties.Resources.LockedByColumn, (userName ?? string.Empty).Replace("'", "''"));
                    featureSelection.SelectFeatures(queryFilter, esriSelectionResultEnum.esriSelectionResultSubtract, false);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Hides faeture ids from being viewed or edited
        /// </summary>
        /// <param name="IDs">List of ids to be hidden</param>
        /// <param name="featureLayer">Feature layer concerned</param>
        /// <param name="editSelectedRecords">Whether to edit all or selected records</param>
        internal static void HideIDListInFeatureLayer(string IDs, IFeatureLayer featureLayer, bool editSelectedRecords)
        {
            string sqlString = null;
            if (editSelectedRecords)
            {
                if (!string.IsNullOrEmpty(IDs))
                {
                    // The IDs are placed verbatim inside NOT IN. An empty or null list clears the
                    // definition expression and shows every feature.
                    sqlString = featureLayer.FeatureClass.OIDFieldName + " NOT IN (" + IDs + ")";
                }
                else
                {
                    sqlString = string.Empty;
                }
            }
            else
            {
                // "1 = 0" as a definition expression hides every feature when the whole layer is
                // being edited; the databases read it alike, where a bare "false" is no condition
                // in SQL Server.
                sqlString = "1 = 0";
            }

            ((IFeatureLayerDefinition)featureLayer).DefinitionExpression = sqlString;
        }

        /// <summary>
        /// Repair any geometry issues in the feature
        /// </summary>
        /// <param name="feature">Feature to be checked</param>
        internal static void RepairGeometry(IFeature feature)
        {
            feature.Shape = RepairGeometry(feature.Shape);
        }

        /// <summary>
        /// Repair any geometry issues in the geometry
        /// </summary>
        /// <param name="geom">Geometry to be checked</param>
        /// <returns>Repaired geomtry if required</returns>
        internal static IGeometry RepairGeometry(IGeometry geom)
        {
            if (geom.GeometryType == esriGeometryType.esriGeometryPolygon)
            {
                IPolygon4 poly = (IPolygon4)geom;

                // A negative area means the ring orientation is reversed. Flipping it gives the
                // polygon a positive area before it is copied.
                if (((IArea)poly).Area < 0)
                {
                    poly.ReverseOrientation();
                }

                return poly;
            }

            return geom;
        }

        /// <summary>
        /// Copy the selected features in a map to a workspace and store features in a dictionary
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="map">The map with selected features to be copied</param>
        /// <param name="featureLayer">The feature layer with selected features to be copied</param>
        /// <param name="outWorkspace">Workspace to receive features being copied (will be left unclosed)</param>
        /// <param name="outDatasetName">Dataset name to receive features being copied</param>
        /// <param name="originalFeatures">Returns dictionary with key as new feature id and value as original feature</param>
        internal static void CopySelectedFeaturesInFeatureLayer(DbFeatureClass originaldbFeatureClass, IMap map,
            IFeatureLayer featureLayer, IWorkspace outWorkspace, string outDatasetName,
            ref Dictionary<int, IFeature> originalFeatures)
        {
            IFeatureCursor fCursor = null;
            IFeatureCursor insertCursor = null;

            try
            {
                ISelectionSet selectionSet = ((IFeatureSelection)featureLayer).SelectionSet;
                selectionSet.Search(null, false, out ICursor cursor);
                fCursor = (IFeatureCursor)cursor;
                IFeatureClass outFClass = GetFeatureClass(outWorkspace, outDatasetName);
                insertCursor = outFClass.Insert(true);
                int index = 0;
                int childID = 1;
                int commitCounter = 0;

                IFeature feature;
                IFeatureBuffer fbuffer = outFClass.CreateFeatureBuffer();
                while ((feature = fCursor.NextFeature()) != null)
                {
                    RepairGeometry(feature);
                    // Keys start at 1 and increase in insert order. They are assumed to equal the
                    // OIDs assigned in the new scratch class. A duplicate key throws, so the
                    // dictionary must start empty.
                    originalFeatures.Add(childID, feature);

                    for (int i = 0; i < fbuffer.Fields.FieldCount; i++)
                    {
                        // Only editable fields are copied. The OID and shape-derived fields are
                        // left for the target class to assign.
                        if (fbuffer.Fields.Field[i].Editable)
                        {
                            index = feature.Fields.FindField(fbuffer.Fields.Field[i].Name);
                            if (index != -1)
                            {
                                fbuffer.Value[i] = feature.Value[index];
                            }
                        }
                    }
                    insertCursor.InsertFeature(fbuffer);
                    commitCounter++;
                    // Flushing every 100 inserts limits the buffered rows. For example, 250
                    // features are flushed at 100, at 200, and then at the final flush.
                    if (commitCounter == 100)
                    {
                        insertCursor.Flush();
                        commitCounter = 0;
                    }

                    childID++;
                }

                // Final flush of all features
                insertCursor.Flush();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (insertCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(insertCursor);
                    insertCursor = null;
                }

                if (fCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fCursor);
                    fCursor = null;
                }
            }
        }

        /// <summary>
        /// Copy all the features in a map to a workspace and store features in a dictionary
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="map">The map with features to be copied</param>
        /// <param name="featureLayer">The feature layer with features to be copied</param>
        /// <param name="outWorkspace">Workspace to receive features being copied (will be left unclosed)</param>
        /// <param name="outDatasetName">Dataset name to receive features being copied</param>
        /// <param name="originalFeatures">Returns dictionary with key as new feature id and value as original feature</param>
        internal static void CopyAllFeaturesInFeatureLayer(DbFeatureClass originaldbFeatureClass, IMap map,
            IFeatureLayer featureLayer, IWorkspace outWorkspace, string outDatasetName,
            ref Dictionary<int, IFeature> originalFeatures)
        {
            IFeatureCursor fCursor = null;
            IFeatureCursor insertCursor = null;

            try
            {
                fCursor = featureLayer.Search(null, false);
                IFeatureClass outFClass = GetFeatureClass(outWorkspace, outDatasetName);
                insertCursor = outFClass.Insert(true);
                int index = 0;
                int childID = 1;
                int commitCounter = 0;

                IFeature feature;
                IFeatureBuffer fbuffer = outFClass.CreateFeatureBuffer();
                while ((feature = fCursor.NextFeature()) != null)
                {
                    RepairGeometry(feature);
                    originalFeatures.Add(childID, feature);

                    for (int i = 0; i < fbuffer.Fields.FieldCount; i++)
                    {
                        if (fbuffer.Fields.Field[i].Editable)
                        {
                            index = feature.Fields.FindField(fbuffer.Fields.Field[i].Name);
                            if (index != -1)
                            {
                                fbuffer.Value[i] = feature.Value[index];
                            }
                        }
                    }

                    insertCursor.InsertFeature(fbuffer);
                    commitCounter++;
                    if (commitCounter == 100)
                    {
                        insertCursor.Flush();
                        commitCounter = 0;
                    }

                    childID++;
                }

                // Final flush of all features
                insertCursor.Flush();
            }
            catch
            {
                throw;
            }
            finally
            {
                if (insertCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(insertCursor);
                    insertCursor = null;
                }

                if (fCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fCursor);
                    fCursor = null;
                }
            }
        }

        /// <summary>
        /// Gets a feature class from a workspace by name
        /// </summary>
        /// <param name="workspace">Workspace to be examined</param>
        /// <param name="name">Name to be used to find the feature class</param>
        /// <returns>Feature class found, or null if not found</returns>
        internal static IFeatureClass GetFeatureClass(IWorkspace workspace, string name)
        {
            try
            {
                IEnumDataset enumDatasetx = workspace.get_Datasets(esriDatasetType.esriDTAny);
                IDataset xDataSet;
                while ((xDataSet = enumDatasetx.Next()) != null)
                {
                    if (xDataSet is IFeatureDataset)
                    {
                        IFeatureDataset featureDataset = (IFeatureDataset)xDataSet;
                        IEnumDataset enumDataset = featureDataset.Subsets;
                        IDataset dataSet;
                        while ((dataSet = enumDataset.Next()) != null)
                        {
                            if (dataSet is IFeatureClass && dataSet.Name == name)
                            {
                                return (IFeatureClass)dataSet;
                            }
                        }
                    }
                    else if (xDataSet is IFeatureClass && xDataSet.Name == name)
                    {
                        return (IFeatureClass)xDataSet;
                    }
                }
            }
            catch
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// Copy the structure of a feature class to a new workspace
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="db">Reference to the Db object</param>
        /// <param name="layer">Layer to be copied</param>
        /// <param name="datasetName">Dataset name to be used</param>
        /// <param name="outFeatureWorkspace">Workspace to be used for creation</param>
        /// <param name="sbDomainError">Returns list of errors associated with domains</param>
        internal static void CopyFeatureClassStructure(DbFeatureClass originaldbFeatureClass, DbBaseClass db,
            IGeoFeatureLayer layer, string datasetName, IFeatureWorkspace outFeatureWorkspace,
            ref StringBuilder sbDomainError)
        {
            try
            {
                IFeatureClass outFC = layer.FeatureClass;
                // The fields are cloned, so removing columns below leaves the source class
                // untouched.
                IFields fields = (IFields)((IClone)outFC.Fields).Clone();

                RemoveFieldFromFieldList(fields, Properties.Resources.ShapeLengthColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.ShapeAreaColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.LastEditedByColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.LastEditedDateColumn);
                // The tracking, lock, shape-measure and extent columns are dropped from the
                // scratch copy. They are managed on the database side during save.
                RemoveFieldFromFieldList(fields, Properties.Resources.LockedByColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.XMinColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.XMaxColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.YMinColumn);
                RemoveFieldFromFieldList(fields, Properties.Resources.YMaxColumn);

                CreateDomains(originaldbFeatureClass, db, layer, outFeatureWorkspace, ref fields, ref sbDomainError);

                outFeatureWorkspace.CreateFeatureClass(datasetName, fields, outFC.CLSID, outFC.EXTCLSID,
                    esriFeatureType.esriFTSimple, outFC.ShapeFieldName, string.Empty);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Remove a field from a list of fields
        /// </summary>
        /// <param name="fields">Fields to be updated</param>
        /// <param name="fieldName">Field name to be removed</param>
        internal static void RemoveFieldFromFieldList(IFields fields, string fieldName)
        {
            try
            {
                int index = fields.FindField(fieldName);

                if (index != -1)
                {
                    // Get the field
                    IField field = fields.get_Field(index);

                    // Delete the field from the fields collection
                    IFieldsEdit fieldsEdit = (IFieldsEdit)fields;
                    fieldsEdit.DeleteField(field);
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Adds a layer to a map
        /// </summary>
        /// <param name="originalDbFClass">The original database feature class</param>
        /// <param name="map">Map to add layer to</param>
        /// <param name="newWorkspace">Workspace to associate layer with</param>
        /// <param name="newDataset">Dataset to associate layer with</param>
        /// <param name="layer">Original layer to be copied</param>
        /// <returns>Created feature layer</returns>
        internal static IGeoFeatureLayer AddEditLayerToMap(DbFeatureClass originalDbFClass, IMap map,
            IFeatureWorkspace newWorkspace, string newDataset, IFeatureLayer layer)
        {
            try
            {
                IGeoFeatureLayer geoFeatureLayer = null;
                IObjectCopy copier = new ObjectCopyClass();

                // Without a definition selection set, the whole layer is copied. Otherwise only
                // the renderer is copied into a fresh layer.
                if (((IFeatureLayerDefinition)layer).DefinitionSelectionSet == null)
                {
                    geoFeatureLayer = (IGeoFeatureLayer)copier.Copy(layer);
                }
                else
                {
                    // Don't want to include raster calc expressions in feature layer, so start again
                    geoFeatureLayer = new FeatureLayerClass();
                    geoFeatureLayer.Renderer = (IFeatureRenderer)copier.Copy(((IGeoFeatureLayer)layer).Renderer);
                }

                // Spaces are stripped before the suffix is added. RemoveTempLayers relies on that
                // suffix.
                geoFeatureLayer.Name = layer.Name.Replace(" ", string.Empty) + Properties.Resources.EditLayerSuffix;

                // Any displayed join is removed, so the layer shows only the scratch class fields.
                if (((IFeatureLayerDefinition)geoFeatureLayer).RelationshipClass != null)
                {
                    ((IDisplayRelationshipClass)geoFeatureLayer).DisplayRelationshipClass(null, esriJoinType.esriLeftInnerJoin);
                }

                IFeatureClass outFeatureClass = newWorkspace.OpenFeatureClass(newDataset);

                geoFeatureLayer.FeatureClass = outFeatureClass;

                map.AddLayer(geoFeatureLayer);

                return geoFeatureLayer;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the features in the appropriate workspace in batches using the bulk copy method (far more efficient)
        /// </summary>
        /// <param name="editDetails">Details to be processed</param>
        /// <param name="showMsg">true if progress messages are to be shown</param>
        /// <returns>Error location and message, or string.Empty if no errors</returns>
        internal static string SaveFeaturesBulk(EditDetails editDetails, bool showMsg)
        {
            try
            {
                // Save a copy of original features in case of rollback
                List<Dictionary<int, IFeature>> savedDictionary = editDetails.CloneOriginalFeatures();

                IGeoFeatureLayer editedLayer = null;
                IFeature editedFeature = null;
                IFeature newFeature = null;

                DbBaseClass db = DbFactory.CreateDb(editDetails.OriginalDbFeatureClasses[0].ConnectionFile);
                db.OpenConnection();

                // Changes are captured once and then reused. If OnSaveEdits already filled
                // EditChanges, the editor is not queried again here.
                if (EditChanges == null)
                {
                    EditChanges = new DataChanges();

                    if (GISquirrelExtension.Editor.EditState == ESRI.ArcGIS.Editor.esriEditState.esriStateEditing)
                    {
                        EditChanges.GetDataChanges(((IDataset)editDetails.EditLayers.First().FeatureClass).Workspace,
                            GISquirrelExtension.ArcMapApplication);
                    }
                }

                List<DataChanges.FeatureClassChanges> fcChanges = EditChanges.ChangedClasses;

                // Edit layers are matched to change sets by dataset name. The result maps each
                // edit-layer index to its change-class index, so only layers that have changes are
                // saved. If two change classes share a layer's name, ToDictionary throws.
                var edited = from e in editDetails.EditLayers.Select((e, ix) => new { Index = ix, Layer = e })
                              join cc in fcChanges.Select((c, ix) => new { Index = ix, ChangedClass = c })
                              on ((IDataset)e.Layer.FeatureClass).Name equals cc.ChangedClass.ClassName
                              select new
                              {
                                  editLayerIndex = e.Index,
                                  changeClassIndex = cc.Index
                              };
                Dictionary<int, int> changedLayers = edited.ToDictionary(kv => kv.editLayerIndex, kv => kv.changeClassIndex);
                IFeatureCursor featureCursor = null;

                try
                {
                    IGeoDatabaseBridge2 geoDatabaseBridge = new GeoDatabaseHelperClass();

                    // Each layer gets its own transaction. A failure rolls back only that layer,
                    // and layers already committed stay saved.
                    foreach (KeyValuePair<int, int> keyValuePair in changedLayers)
                    {
                        DbFeatureClass dbFeatureClass = editDetails.OriginalDbFeatureClasses[keyValuePair.Key];
                        db.BeginTransaction(System.Data.IsolationLevel.ReadCommitted, false);

                        try
                        {
                            editedLayer = editDetails.EditLayers[keyValuePair.Key];
                            string whereUpdatedIds;
                            string whereInsertedIds;
                            string whereDeletedIds;

                            // Create temporary bulk update tables
                            db.CreateBulkUpdateTables(dbFeatureClass, out whereInsertedIds, out whereUpdatedIds,
                                out whereDeletedIds);

                            Dictionary<int, IFeature> originalFeatures = editDetails.OriginalFeatures[keyValuePair.Key];
                            IEnvelope editLayerBounds = editDetails.OriginalLayers[keyValuePair.Key].AreaOfInterest;
                            IEnvelope newBounds = null;

                            // Get an arbitrary feature to be updated or copied as a template
                            featureCursor = editedLayer.FeatureClass.Search(null, false);
                            editedFeature = featureCursor.NextFeature();
                            Marshal.ReleaseComObject(featureCursor);

                            if (editedFeature != null)
                            {
                                newFeature = editedFeature; // Use edited feature as template, as more efficient
                            }
                            else if (originalFeatures != null)
                            {
                                newFeature = editedLayer.FeatureClass.CreateFeature();
                            }

                            if (newFeature == null)
                            {
                                db.RollbackTransaction();
                                continue;
                            }

                            bool locking = editDetails.EditLayerLockable[keyValuePair.Key];
                            bool editorTracking = editDetails.EditLayerHasLastEditedByField[keyValuePair.Key];
                            bool timeTracking = editDetails.EditLayerHasLastEditedDateField[keyValuePair.Key];
                            string shapeLengthCol = editDetails.EditLayerHasShapeLengthField[keyValuePair.Key]
                                ? Properties.Resources.ShapeLengthColumn
                                : null;
                            string shapeAreaCol = editDetails.EditLayerHasShapeAreaField[keyValuePair.Key]
                                ? Properties.Resources.ShapeAreaColumn
                                : null;

                            //// Get the changes corresponding to the layer being handled
                            DataChanges.FeatureClassChanges featureClassChanges = fcChanges[keyValuePair.Value];

                            // Handle updated features
                            int[] objectIds = featureClassChanges.UpdatedIds.Keys.ToArray();

                            if (objectIds.Length > 0)
                            {
                                featureCursor = geoDatabaseBridge.GetFeatures(editDetails.EditLayers[keyValuePair.Key].FeatureClass,
                                    ref objectIds, true);

                                while ((editedFeature = featureCursor.NextFeature()) != null)
                                {
                                    // Update rows are keyed on the OID of the original database
                                    // feature. The scratch OID is looked up in originalFeatures,
                                    // which the copy step filled with keys 1, 2, 3 and so on in
                                    // insert order.
                                    db.InsertFeature(dbFeatureClass, whereUpdatedIds, editedFeature, false,
                                        originalFeatures[editedFeature.OID].OID, shapeLengthCol, shapeAreaCol, editorTracking,
                                        timeTracking);

                                    // newBounds collects the extent of every written feature so
                                    // the spatial index rebuild can cover the edited area.
                                    if (newBounds == null)
                                    {
                                        newBounds = editedFeature.Extent;
                                    }
                                    else
                                    {
                                        // Union changes newBounds in place. The first extent is
                                        // taken from a feature, so that feature's extent object is
                                        // what gets enlarged.
                                        newBounds.Union(editedFeature.Extent);
                                    }
                                }

                                // ReSharper disable once EmptyGeneralCatchClause
                                try
                                {
                                    // Flush failures on the update cursor are ignored. The rows
                                    // have already been passed to the database by the time this
                                    // runs.
                                    featureCursor.Flush();
                                }
                                catch
                                {
                                }

                                Marshal.ReleaseComObject(featureCursor);
                            }

                            // Handle inserted features
                            objectIds = featureClassChanges.InsertedIds.Keys.ToArray();

                            if (objectIds.Length > 0)
                            {
                                featureCursor = geoDatabaseBridge.GetFeatures(editDetails.EditLayers[keyValuePair.Key].FeatureClass,
                                    ref objectIds, true);

                                while ((editedFeature = featureCursor.NextFeature()) != null)
                                {
                                    db.InsertFeature(dbFeatureClass, whereInsertedIds, editedFeature, false, null, shapeLengthCol,
                                        shapeAreaCol, editorTracking, timeTracking);

                                    if (newBounds == null)
                                    {
                                        newBounds = editedFeature.Extent;
                                    }
                                    else
                                    {
                                        newBounds.Union(editedFeature.Extent);
                                    }
                                }

                                featureCursor.Flush();
                                Marshal.ReleaseComObject(featureCursor);
                            }

                            // Handle deleted features
                            IEnumerable<IFeature> deletedFeatures = from kvd in editDetails.OriginalFeatures[keyValuePair.Key]
                                                                    join did in featureClassChanges.DeletedIds.Keys on kvd.Key equals did
                                                                    select kvd.Value;

                            foreach (IFeature deletedFeature in deletedFeatures)
                            {
                                db.InsertFeature(dbFeatureClass, whereDeletedIds, deletedFeature, true, deletedFeature.OID,
                                    shapeLengthCol, shapeAreaCol, false, false);
                            }

                            // Do the bulk update for the changed features
                            db.BulkUpdate(dbFeatureClass, whereInsertedIds, whereUpdatedIds, whereDeletedIds, newFeature,
                                shapeLengthCol, shapeAreaCol, editDetails.EditLayerLockable[keyValuePair.Key],
                                editorTracking, timeTracking);

                            // Unlock features that end in _userName if not deleted or being edited
                            if (locking)
                            {
                                if (editDetails.OriginalFeatures[keyValuePair.Key].Count >
                                    (featureClassChanges.UpdatedIds.Count + featureClassChanges.DeletedIds.Count))
                                {
                                    db.UnlockUsersFeatures(dbFeatureClass);
                                }
                            }

                            // The commit comes before the spatial index rebuild, so a rebuild
                            // failure reaches the catch after the commit. The rollback there then
                            // applies to no open transaction.
                            db.CommitTransaction();
                            db.RebuildSpatialIndexAfterEditing(dbFeatureClass, editLayerBounds, newBounds, showMsg);
                        }
                        catch (Exception ex)
                        {
                            db.RollbackTransaction();

                            // Restore Original Dataset to match the saved dictionary
                            editDetails.OriginalFeatures[keyValuePair.Key].Clear();
                            editDetails.OriginalFeatures[keyValuePair.Key] = savedDictionary[keyValuePair.Key];

                            GISquirrelExtension.EditsSaved = false;

                            // The failing feature is selected so the user can find it.
                            // editedFeature holds the last feature read, which may be the
                            // template rather than the one that failed.
                            if (editedLayer != null && editedFeature != null)
                            {
                                IQueryFilter qry = new QueryFilterClass();
                                qry.WhereClause = string.Format("{0} = {1}", editedLayer.FeatureClass.OIDFieldName, editedFeature.OID);

                                IFeatureSelection featSelection = (IFeatureSelection)editedLayer;
                                featSelection.SelectFeatures(qry, esriSelectionResultEnum.esriSelectionResultNew, true);
                            }

                            // The return value is the layer name and message, separated by a tab.
                            // The connection opened above is closed in the finally below.
                            return editedLayer.Name + "\t" + ex.Message;
                        }
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (featureCursor != null)
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(featureCursor);
                        featureCursor = null;
                    }

                    if (db != null)
                    {
                        db.CloseConnection();
                    }
                }

                return string.Empty;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Saves the features in the appropriate workspace individually
        /// </summary>
        /// <param name="editDetails">Details to be processed</param>
        /// <param name="showMsg">true if progress messages are to be shown</param>
        /// <returns>Error location and message, or string.Empty if no errors</returns>
        internal static string SaveFeatures(ref EditDetails editDetails, bool showMsg)
        {
            try
            {
                // Save a copy of original features in case of rollback
                List<Dictionary<int, IFeature>> savedDictionary = new List<Dictionary<int, IFeature>>();
                savedDictionary.AddRange(editDetails.CloneOriginalFeatures());

                DbBaseClass db = DbFactory.CreateDb(editDetails.OriginalDbFeatureClasses[0].ConnectionFile);
                db.OpenConnection();

                if (EditChanges == null)
                {
                    EditChanges = new DataChanges();

                    if (GISquirrelExtension.Editor.EditState == ESRI.ArcGIS.Editor.esriEditState.esriStateEditing)
                    {
                        EditChanges.GetDataChanges(((IDataset)editDetails.EditLayers.First().FeatureClass).Workspace,
                            GISquirrelExtension.ArcMapApplication);
                    }
                }

                List<DataChanges.FeatureClassChanges> fcChanges = EditChanges.ChangedClasses;

                var edited = from e in editDetails.EditLayers.Select((e, ix) => new { Index = ix, Layer = e })
                              join cc in fcChanges.Select((c, ix) => new { Index = ix, ChangedClass = c })
                              on ((IDataset)e.Layer.FeatureClass).Name equals cc.ChangedClass.ClassName
                              select new
                              {
                                  editLayerIndex = e.Index,
                                  changeClassIndex = cc.Index
                              };
                Dictionary<int, int> changedLayers = edited.ToDictionary(kv => kv.editLayerIndex, kv => kv.changeClassIndex);
                IFeatureCursor featureCursor = null;

                try
                {
                    IFeature feature = null;
                    IGeoFeatureLayer editedLayer = null;

                    IGeoDatabaseBridge2 geoDatabaseBridge = new GeoDatabaseHelperClass();

                    foreach (KeyValuePair<int, int> keyValuePair in changedLayers)
                    {
                        DbFeatureClass dbFeatureClass = editDetails.OriginalDbFeatureClasses[keyValuePair.Key];
                        db.BeginTransaction(System.Data.IsolationLevel.ReadCommitted, false);

                        try
                        {
                            Dictionary<int, IFeature> originalFeatures = editDetails.OriginalFeatures[keyValuePair.Key];
                            editedLayer = editDetails.EditLayers[keyValuePair.Key];
                            IEnvelope editLayerBounds = editDetails.OriginalLayers[keyValuePair.Key].AreaOfInterest;
                            IEnvelope newBounds = null;

                            bool locking = editDetails.EditLayerLockable[keyValuePair.Key];
                            bool editorTracking = editDetails.EditLayerHasLastEditedByField[keyValuePair.Key];
                            bool timeTracking = editDetails.EditLayerHasLastEditedDateField[keyValuePair.Key];
                            string shapeLengthCol = editDetails.EditLayerHasShapeLengthField[keyValuePair.Key]
                                ? Properties.Resources.ShapeLengthColumn
                                : null;
                            string shapeAreaCol = editDetails.EditLayerHasShapeAreaField[keyValuePair.Key]
                                ? Properties.Resources.ShapeAreaColumn
                                : null;

                            //// Get the changes corresponding to the layer being handled
                            DataChanges.FeatureClassChanges featureClassChanges = fcChanges[keyValuePair.Value];

                            // Handle updated features
                            int[] objectIds = featureClassChanges.UpdatedIds.Keys.ToArray();

                            if (objectIds.Length > 0)
                            {
                                featureCursor = geoDatabaseBridge.GetFeatures(editDetails.EditLayers[keyValuePair.Key].FeatureClass,
                                    ref objectIds, true);

                                while ((feature = featureCursor.NextFeature()) != null)
                                {
                                    // This per-feature save writes updates directly, keyed on the
                                    // original database OID.
                                    db.UpdateFeature(dbFeatureClass, null, originalFeatures[feature.OID].OID, feature, shapeLengthCol,
                                        shapeAreaCol, editorTracking, timeTracking);

                                    if (newBounds == null)
                                    {
                                        newBounds = feature.Extent;
                                    }
                                    else
                                    {
                                        newBounds.Union(feature.Extent);
                                    }
                                }

                                // ReSharper disable once EmptyGeneralCatchClause
                                try
                                {
                                    featureCursor.Flush();
                                }
                                catch
                                {
                                }

                                Marshal.ReleaseComObject(featureCursor);
                            }

                            // Handle inserted features
                            objectIds = featureClassChanges.InsertedIds.Keys.ToArray();

                            if (objectIds.Length > 0)
                            {
                                featureCursor = geoDatabaseBridge.GetFeatures(editDetails.EditLayers[keyValuePair.Key].FeatureClass,
                                    ref objectIds, true);

                                while ((feature = featureCursor.NextFeature()) != null)
                                {
                                    db.InsertFeature(dbFeatureClass, null, feature, false, null, shapeLengthCol, shapeAreaCol,
                                        editorTracking, timeTracking);

                                    if (newBounds == null)
                                    {
                                        newBounds = feature.Extent;
                                    }
                                    else
                                    {
                                        newBounds.Union(feature.Extent);
                                    }
                                }

                                featureCursor.Flush();
                                Marshal.ReleaseComObject(featureCursor);
                            }

                            // Handle deleted features
                            IEnumerable<IFeature> deletedFeatures = from kvd in editDetails.OriginalFeatures[keyValuePair.Key]
                                                                    join did in featureClassChanges.DeletedIds.Keys on kvd.Key equals did
                                                                    select kvd.Value;

                            foreach (IFeature deletedFeature in deletedFeatures)
                            {
                                db.DeleteFeature(dbFeatureClass, deletedFeature.OID);
                            }

                            // Unlock features that end in _userName if not deleted or being edited
                            if (locking)
                            {
                                // Unlike the bulk path, this path unlocks on every save of a
                                // lockable layer, whatever the counts are.
                                db.UnlockUsersFeatures(dbFeatureClass);
                            }

                            db.CommitTransaction();
                            db.RebuildSpatialIndexAfterEditing(dbFeatureClass, editLayerBounds, newBounds, showMsg);
                        }
                        catch (Exception ex)
                        {
                            db.RollbackTransaction();
                            editDetails.OriginalFeatures[keyValuePair.Key].Clear();
                            editDetails.OriginalFeatures[keyValuePair.Key] = savedDictionary[keyValuePair.Key];

                            GISquirrelExtension.EditsSaved = false;

                            if (editedLayer != null && feature != null)
                            {
                                IQueryFilter qry = new QueryFilterClass();
                                qry.WhereClause = string.Format("{0} = {1}", editedLayer.FeatureClass.OIDFieldName, feature.OID);

                                IFeatureSelection featSelection = (IFeatureSelection)editedLayer;
                                featSelection.SelectFeatures(qry, esriSelectionResultEnum.esriSelectionResultNew, true);
                            }

                            return editedLayer.Name + "\t" + ex.Message;
                        }
                    }
                }
                catch
                {
                    throw;
                }
                finally
                {
                    if (featureCursor != null)
                    {
                        System.Runtime.InteropServices.Marshal.FinalReleaseComObject(featureCursor);
                        featureCursor = null;
                    }

                    if (db != null)
                    {
                        db.CloseConnection();
                    }
                }

                return string.Empty;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checks whether the extents of the new map are bigger than the old one
        /// </summary>
        /// <param name="oldBounds">Previous map bounds</param>
        /// <param name="newBounds">Current map bounds</param>
        /// <returns>True if new bounds are at least 15% bigger than just the area or interest</returns>
        internal static bool ExtentsIncreased(IEnvelope oldBounds, IEnvelope newBounds)
        {
            if (oldBounds != null && newBounds != null)
            {
                float margin = 0.15f;
                double old_xdiff = oldBounds.XMax - oldBounds.XMin;
                double old_ydiff = oldBounds.YMax - oldBounds.YMin;

                return (
                    newBounds.XMax > (oldBounds.XMax + (old_xdiff * margin)) ||
                    newBounds.YMax > (oldBounds.YMax + (old_ydiff * margin)) ||
                    newBounds.XMin < (oldBounds.XMin - (old_xdiff * margin)) ||
                    newBounds.YMin < (oldBounds.YMin - (old_ydiff * margin))
                    );
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks whether all of the selected features are locked, and gives options for editing unlocked features
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="geoFeatureLayer">The layer to be checked</param>
        /// <param name="db">Database to be used</param>
        /// <param name="numLocked">Number of features found to be locked</param>
        /// <returns>true if edit operation should continue, false if it should not</returns>
        internal static bool AllSelectedFeaturesLocked(DbFeatureClass originaldbFeatureClass,
            IGeoFeatureLayer geoFeatureLayer, DbBaseClass db, int numLocked)
        {
            try
            {
                IFeatureSelection featSelection = SelectionSet(geoFeatureLayer);

                if (numLocked == 0)
                {
                    MessageBoxResult result =
                        MessageBox.Show("All of the features you are trying to edit are being edited by other user(s) and are locked." +
                        "\nWould you like to start an edit session in which you will only be able to create new features?",
                        Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                    {
                        UnselectSelectedLockedFeatures(featSelection, db.UserName);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    List<string> lockUser = new List<string>();

                    ICursor hitCursor = null;
                    IFeatureCursor fCursor = null;

                    if (featSelection != null && featSelection.SelectionSet.Count > 0)
                    {
                        try
                        {
                            featSelection.SelectionSet.Search(null, true, out hitCursor);
                            fCursor = (IFeatureCursor)hitCursor;

                            if (fCursor != null)
                            {
                                string lockedBy = null;
                                IFeature feature;

                                while ((feature = fCursor.NextFeature()) != null)
                                {
                                    // A null lock value gives an empty string from ToString, so
                                    // unlocked features show up as a blank user entry.
                                    lockedBy = feature.get_Value(feature.Fields.FindField(Properties.Resources.LockedByColumn))
                                        .ToString();

                                    // Names are compared case-sensitively against the connection's
                                    // user name.
                                    if (lockedBy != db.UserName)
                                    {
                                        if (!lockUser.Contains(lockedBy))
                                        {
                                            lockUser.Add(lockedBy);
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                        finally
                        {
                            if (hitCursor != null)
                            {
                                // Only hitCursor is released. fCursor is the same COM object, so
                                // it is just cleared.
                                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(hitCursor);
                                hitCursor = null;
                                fCursor = null;
                            }
                        }
                    }

                    if (lockUser.Count > 0)
                    {
                        MessageBoxResult result =
                            MessageBox.Show("Some of the features you are trying to edit are being edited by other user(s) and are locked (" +
                            string.Join(", ", lockUser.ToArray()) + ")." +
                            "\nWould you like to edit the features that are not currently being edited?",
                            Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            UnselectSelectedLockedFeatures(featSelection, db.UserName);
                            return true;
                        }
                        else
                        {
                            // When the user declines, the locks this user just took are released.
                            UnlockUsersFeatures(originaldbFeatureClass);
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Checks whether all of the features are locked, and gives options for editing unlocked features
        /// </summary>
        /// <param name="originaldbFeatureClass">Original database feature class</param>
        /// <param name="geoFeatureLayer">The feature layer to be checked</param>
        /// <param name="db">Database to be used</param>
        /// <param name="numLocked">Number of locked features</param>
        /// <returns>true if edit operation should continue, false if it should not</returns>
        internal static bool AllFeaturesLocked(DbFeatureClass originaldbFeatureClass, IGeoFeatureLayer geoFeatureLayer,
            DbBaseClass db, int numLocked)
        {
            try
            {
                IFeatureClass fc = geoFeatureLayer.FeatureClass;
                int numFeats = fc.FeatureCount(null);

                // An empty layer is always editable, so no prompt is shown.
                if (numFeats == 0)
                {
                    return true;
                }
                if (numLocked != numFeats)
                {
                    if (numLocked > 0)
                    {
                        MessageBoxResult result = MessageBox.Show(string.Format("Of the {0} features you are trying to" +
                            " edit, {1} are being edited by other user(s) and are locked." +
                            "\nWould you like to edit the {2} features that are not currently being edited?",
                            numFeats, numFeats - numLocked, numLocked),
                            Properties.Resources.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            return true;
                        }
                        else
                        {
                            UnlockUsersFeatures(originaldbFeatureClass);
                            return false;
                        }
                    }
                    else
                    {
                        MessageBox.Show("All of the features you are trying to" +
                            " edit are being edited by other user(s) and are locked." +
                            "\nThere are no editable features at this time.",
                            Properties.Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets a selection set from a feature layer, or tries to create a selection set if none exists
        /// </summary>
        /// <param name="geoFeatureLayer">Layer to be processed</param>
        /// <returns>Selection set</returns>
        internal static IFeatureSelection SelectionSet(IGeoFeatureLayer geoFeatureLayer)
        {
            IFeatureSelection featSelection = (IFeatureSelection)geoFeatureLayer;

            // A selection is forced only when the layer has a definition selection set. The empty
            // query filter then selects every feature visible through that definition.
            if (featSelection.SelectionSet == null || featSelection.SelectionSet.Count == 0)
            {
                // No selection, but there is a definition selection set applied to the layer.
                // Select all the features in the definition query as the selection set
                try
                {
                    ISelectionSet defSelectionSet = ((IFeatureLayerDefinition)geoFeatureLayer).DefinitionSelectionSet;
                    if (defSelectionSet != null && defSelectionSet.Count > 0)
                    {
                        IQueryFilter queryFilter = new QueryFilterClass();
                        featSelection.SelectFeatures(queryFilter, esriSelectionResultEnum.esriSelectionResultNew, false);
                    }
                }
                catch
                {
                    // Don't do anything - just drop out
                }
            }

            return featSelection;
        }

        /// <summary>
        /// Return a list of the string ids of the features selected in the feature layer
        /// </summary>
        /// <param name="map">Map to be processed</param>
        /// <param name="geoFeatureLayer">Feature layer to be examined</param>
        /// <returns>String ids of the features selected</returns>
        internal static List<string> SelectedIDsInLayer(IMap map, IGeoFeatureLayer geoFeatureLayer)
        {
            List<string> strIDs = new List<string>();

            ISelectionSet selectionSet = SelectionSet(geoFeatureLayer).SelectionSet;

            if (selectionSet != null)
            {
                IEnumIDs list = selectionSet.IDs;
                int identifier = list.Next();

                // IEnumIDs returns -1 when there are no more IDs.
                while (identifier != -1)
                {
                    strIDs.Add(identifier.ToString());
                    identifier = list.Next();
                }
            }

            return strIDs;
        }

        /// <summary>
        /// Return a list of all feature ids in the feature layer
        /// </summary>
        /// <param name="map">Map to be processed</param>
        /// <param name="geoFeatureLayer">Feature layer to be examined</param>
        /// <returns>Ids of all features</returns>
        internal static List<string> AllIDsInLayer(IMap map, IGeoFeatureLayer geoFeatureLayer)
        {
            List<string> strIDs = new List<string>();
            IFeatureCursor fCursor = null;

            try
            {
                // Get ids, keeping recycling at minimum (we only need OIDs, not complete feature details)
                fCursor = geoFeatureLayer.Search(null, true);
                IFeature feature;

                while ((feature = fCursor.NextFeature()) != null)
                {
                    strIDs.Add(feature.OID.ToString());
                }
            }
            catch
            {
                // Do nothing
            }
            finally
            {
                if (fCursor != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fCursor);
                    fCursor = null;
                }
            }

            return strIDs;
        }

        /// <summary>
        /// Actions to perform when editor has committed the data in ArcObjects to the SQL Server database
        /// </summary>
        internal static void OnSaveEdits()
        {
            if (EditChanges == null)
            {
                EditChanges = new DataChanges();
            }

            // The edit workspace's changes are read on every save, overwriting any earlier
            // capture.
            EditChanges.GetDataChanges(GISquirrelExtension.Editor.EditWorkspace,
                GISquirrelExtension.ArcMapApplication);
        }

        /// <summary>
        /// Create any domains found in the fields to the workspace to be saved
        /// </summary>
        /// <param name="dbFClass">Database feature class</param>
        /// <param name="db">Database object to be used</param>
        /// <param name="layer">Layer containing the fields</param>
        /// <param name="scratchWorkspace">The scratch workspace to be used</param>
        /// <param name="fields">Fields to be modified</param>
        /// <param name="sbError">Returns any error string for any domain issues</param>
        internal static void CreateDomains(DbFeatureClass dbFClass, DbBaseClass db, IGeoFeatureLayer layer,
            IFeatureWorkspace scratchWorkspace, ref IFields fields, ref StringBuilder sbError)
        {
            try
            {
                // If the domains table is missing, the fields are left without domains and no
                // error is reported.
                if (!db.ObjectExistsTransaction(DbBaseClass.ObjectTypes.Table, db.DomainsTableSchema, db.DomainsTableName))
                {
                    return;
                }

                // The feature class name is embedded as a literal, with single quotes doubled.
                // Ordering by type and then lookup name groups the rows that share a coded domain
                // together.
                string sqlString = string.Format("SELECT {0},{1},{2},{3},{4},{5},{6} FROM {7}.{8}" +
                    " WHERE {9} = '{10}' ORDER BY {1},{4}",
                    db.QuoteIdentifier(db.DomainColumnNameColumn),
                    db.QuoteIdentifier(db.DomainTypeColumn),
                    db.QuoteIdentifier(db.RangeDomainMinValueColumn),
                    db.QuoteIdentifier(db.RangeDomainMaxValueColumn),
                    db.QuoteIdentifier(db.LutNameColumn),
                    db.QuoteIdentifier(db.DomainSplitPolicyColumn),
                    db.QuoteIdentifier(db.DomainMergePolicyColumn),
                    db.QuoteIdentifier(db.DomainsTableSchema),
                    db.QuoteIdentifier(db.DomainsTableName),
                    db.QuoteIdentifier(db.DomainFeatureClassNameColumn),
                    (dbFClass.UnqualifiedName ?? string.Empty).Replace("'", "''")
                    );
                IDbCommand command;
                IDbDataAdapter adapter;

                if (!db.CreateDbCommand(dbFClass.ConnectionFile, sqlString, out command, out adapter))
                {
                    return;
                }

                // The command may arrive with its connection closed. It is opened here and closed
                // again after the rows are read.
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }

                DataSet ds = new DataSet("Domains");
                adapter.Fill(ds);
                System.Data.DataTable dt = ds.Tables[0];

                string domainName = null;
                esriDomainType domainType = 0;
                esriSplitPolicyType splitPolicy = 0;
                esriMergePolicyType mergePolicy = 0;
                IDomain domain = null;
                object minValue = null;
                object maxValue = null;
                List<IDomain> domainsCreated = new List<IDomain>();
                int indexOfDomain = 0;
                IField fld = null;
                string errorMsg = null;
                List<string[]> amalgamatedErrors = new List<string[]>();

                foreach (DataRow row in dt.Rows)
                {
                    try
                    {
                        domainName = row[db.DomainColumnNameColumn].ToString();
                        domainType = db.EsriEnumNameToValue<esriDomainType>(row[db.DomainTypeColumn].ToString());
                        splitPolicy = db.EsriEnumNameToValue<esriSplitPolicyType>(row[db.DomainSplitPolicyColumn].ToString());
                        mergePolicy = db.EsriEnumNameToValue<esriMergePolicyType>(row[db.DomainMergePolicyColumn].ToString());
                        int index = fields.FindField(domainName);

                        if (index == -1)
                        {
                            // Try to find field by alias
                            index = fields.FindFieldByAliasName(domainName);
                        }

                        if (index == -1)
                        {
                            continue;
                        }

                        fld = fields.get_Field(index);

                        // OID and geometry fields cannot carry a domain, so a name match on one of
                        // them is retried by alias. If no alias matches, the row is skipped.
                        if (fld.Type == esriFieldType.esriFieldTypeOID ||
                            fld.Type == esriFieldType.esriFieldTypeGeometry)
                        {
                            // Try to find field by alias
                            index = fields.FindFieldByAliasName(domainName);

                            if (index != -1)
                            {
                                fld = fields.get_Field(index);
                            }
                            else
                            {
                                continue;
                            }
                        }

                        switch (domainType)
                        {
                            case esriDomainType.esriDTCodedValue:
                                // Coded value domains are keyed by the lookup table name, so every
                                // field that uses the same table reuses one created domain.
                                _domainName = row[db.LutNameColumn].ToString();
                                // FindDomain reads the static _domainName, so it must be set on
                                // the line above before FindIndex is called. Because the field is
                                // static, concurrent calls would interfere with each other.
                                indexOfDomain = domainsCreated.FindIndex(FindDomain);

                                if (indexOfDomain != -1) // If the domain exists in the create list, use that
                                {
                                    domain = domainsCreated[indexOfDomain];
                                }
                                else
                                {
                                    domain = CreateCodedDomain(ref scratchWorkspace, db, command, fld, dbFClass.DataSourceSchema,
                                        _domainName, splitPolicy, mergePolicy, ref errorMsg);

                                    if (domain != null)
                                    {
                                        domainsCreated.Add(domain);
                                    }
                                    else
                                    {
                                        amalgamatedErrors.Add(new string[] { _domainName, fld.Name, errorMsg });
                                    }
                                }

                                break;

                            case esriDomainType.esriDTRange:
                                if (fld.Type == esriFieldType.esriFieldTypeDate)
                                {
                                    // The stored bounds are read as tick counts and treated as UTC
                                    // before conversion to local time. For example, the value 0
                                    // converts to 1 January of year 1 UTC, shifted to the local
                                    // zone.
                                    minValue = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(
                                        row[db.RangeDomainMinValueColumn])), TimeZoneInfo.Local);
                                    maxValue = TimeZoneInfo.ConvertTimeFromUtc(new DateTime(Convert.ToInt64(
                                        row[db.RangeDomainMaxValueColumn])), TimeZoneInfo.Local);
                                }
                                else
                                {
                                    minValue = row[db.RangeDomainMinValueColumn];
                                    maxValue = row[db.RangeDomainMaxValueColumn];
                                }

                                // Keying range domains by field name means two fields never share
                                // one range domain, even when their bounds are equal.
                                _domainName = fld.Name; // For a range domain, we will treat each field as different to be safe
                                indexOfDomain = domainsCreated.FindIndex(FindDomain);

                                if (indexOfDomain != -1)
                                {
                                    domain = domainsCreated[indexOfDomain];
                                }
                                else
                                {
                                    domain = CreateRangeDomain(ref scratchWorkspace, fld, minValue, maxValue, splitPolicy,
                                        mergePolicy, ref errorMsg);
                                    if (domain != null)
                                    {
                                        domainsCreated.Add(domain);
                                    }
                                    else
                                    {
                                        amalgamatedErrors.Add(new string[] { _domainName, fld.Name, errorMsg });
                                    }
                                }

                                break;
                        }

                        // The same domain variable holds the domain from the switch. It is cleared
                        // after use so that a later row which creates nothing does not inherit the
                        // previous domain.
                        if (domain != null)
                        {
                            IFieldEdit2 fldEdit = (IFieldEdit2)fld;
                            fldEdit.Domain = domain;
                            // The domain is fixed, so the field keeps its domain when it is copied
                            // into the scratch feature class.
                            fldEdit.DomainFixed = true;

                            domain = null;
                        }
                    }
                    catch
                    {
                        // Don't do anything - just continue
                    }
                }

                ds.Dispose();

                if (command.Connection.State == ConnectionState.Open)
                {
                    command.Connection.Close();
                }

                if (amalgamatedErrors.Count > 0)
                {
                    // The builder is replaced only when it is empty. Errors from earlier layers
                    // are kept and the new text is appended after them.
                    if (sbError.Length == 0)
                    {
                        sbError = new StringBuilder();
                    }

                    sbError.AppendFormat("\n\nLayer: '{0}'\n", layer.Name);

                    foreach (string[] strings in amalgamatedErrors)
                    {
                        sbError.AppendFormat("{0}{1}Domain: {2}{0}{1}Field: {3}" +
                            "{0}{1}Message: {4}{0}", Environment.NewLine, "\t", strings[0], strings[1], strings[2]);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Looks for a domain with the appropriate name
        /// </summary>
        /// <param name="domain">Domain to be checked</param>
        /// <returns>True if matching domain is found</returns>
        private static bool FindDomain(IDomain domain)
        {
            // This is a case-sensitive, ordinal comparison against the name most recently stored
            // in _domainName.
            return domain.Name.Equals(_domainName);
        }

        /// <summary>
        /// Create a coded domain to match a field, or find an exact matching domain that exists already
        /// </summary>
        /// <param name="scratchWorkspace">Workspace to contain domain</param>
        /// <param name="db">Database object to be used</param>
        /// <param name="command">Command object to be used</param>
        /// <param name="field">Field to be examined</param>
        /// <param name="lutSchema">LutRange schema</param>
        /// <param name="lutName">Lut Range name</param>
        /// <param name="splitPolicy">Split policy of layer</param>
        /// <param name="mergePolicy">Marge policy of layer</param>
        /// <param name="errorMsg">For return of error message if issue</param>
        /// <returns>Created coded domain</returns>
        internal static IDomain CreateCodedDomain(ref IFeatureWorkspace scratchWorkspace, DbBaseClass db, IDbCommand command,
            IField field, string lutSchema, string lutName, esriSplitPolicyType splitPolicy, esriMergePolicyType mergePolicy,
            ref string errorMsg)
        {
            // This is cleared first so that a non-null errorMsg after the call always refers to
            // this call.
            errorMsg = null;
            IDataReader reader = null;

            try
            {
                IWorkspaceDomains2 workspaceDomains = (IWorkspaceDomains2)scratchWorkspace;
                ICodedValueDomain codedValueDomain = new CodedValueDomainClass();

                // Get all the coded values
                command.CommandText = string.Format("SELECT {0}, {1} FROM {2}.{3} ORDER BY {4}",
                    db.QuoteIdentifier(db.CodedDomainValueColumn),
                    db.QuoteIdentifier(db.CodedDomainNameColumn),
                    db.QuoteIdentifier(lutSchema),
                    db.QuoteIdentifier(lutName),
                    db.QuoteIdentifier(db.CodedDomainSortOrderColumn)
                    );

                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }

                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Codes are added in the table's sort-order column order. The match test below
                    // compares codes position by position, so this order matters.
                    codedValueDomain.AddCode(reader[db.CodedDomainValueColumn], reader[db.CodedDomainNameColumn].ToString());
                }

                IDomain domain; // Used in the looping construct below.
                string domainName = lutName;

                if (workspaceDomains != null)
                {
                    ICodedValueDomain existingDom;
                    int i = 0;

                    do
                    {
                        // Search for an existing exact match
                        domain = workspaceDomains.get_DomainByName(domainName);

                        // An existing domain is reused only if it has the same field type, the
                        // same split and merge policies, and identical codes and names in the same
                        // order.
                        if (domain != null && domain.FieldType == field.Type)
                        {
                            existingDom = domain as ICodedValueDomain;

                            // Does it match?
                            if (existingDom != null && (domain.SplitPolicy == splitPolicy) &&
                                (domain.MergePolicy == mergePolicy) && (existingDom.CodeCount == codedValueDomain.CodeCount))
                            {
                                bool match = true;

                                for (int j = 0; j < codedValueDomain.CodeCount; j++)
                                {
                                    // Both sides are compared as strings, so for example the
                                    // integer 1 and the string "1" count as equal.
                                    if ((codedValueDomain.get_Value(j).ToString() != existingDom.get_Value(j).ToString()) ||
                                        (codedValueDomain.get_Name(j).ToString() != existingDom.get_Name(j).ToString()))
                                    {
                                        match = false;
                                        break;
                                    }
                                }

                                if (match)
                                {
                                    // Found a match so return it
                                    return domain;
                                }
                            }
                        }

                        // Check if the name exists
                        i++;
                        // The suffix accumulates rather than replaces: starting from "LUT", the
                        // names tried are "LUT", "LUT_1", "LUT_1_2", "LUT_1_2_3" and so on. The
                        // loop stops at the first name with no domain, and the new domain is
                        // added under that free name.
                        if (domain != null) domainName = domainName + "_" + Convert.ToString(i);
                    }
                    while (domain != null);
                }

                // Couldn't find an exact match so create it
                domain = (IDomain)codedValueDomain; //// Don't have to do anything else - the rest is done by add code
                domain.FieldType = field.Type;
                domain.Name = domainName;
                domain.Description = domain.Name;
                domain.SplitPolicy = splitPolicy;
                domain.MergePolicy = mergePolicy;

                workspaceDomains.AddDomain(domain);

                return domain;
            }
            catch (Exception ex)
            {
                // Any failure, including a reader or AddDomain error, is reported through errorMsg
                // with a null return. The caller records it and carries on.
                errorMsg = ex.Message;
                return null;
            }
            finally
            {
                // Only the reader is closed here. The command and its connection belong to the
                // caller and stay open.
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Create a range domain to match a field, or find an exact matching domain that exists already
        /// </summary>
        /// <param name="scratchWorkspace">Workspace to contain domain</param>
        /// <param name="field">Field to be examined</param>
        /// <param name="minValue">Minimum value in range</param>
        /// <param name="maxValue">Maximum value in range</param>
        /// <param name="splitPolicy">Split policy of layer</param>
        /// <param name="mergePolicy">Marge policy of layer</param>
        /// <param name="errorMsg">For return of error message if issue</param>
        /// <returns>Created range domain</returns>
        internal static IDomain CreateRangeDomain(ref IFeatureWorkspace scratchWorkspace, IField field, object minValue, object maxValue,
            esriSplitPolicyType splitPolicy, esriMergePolicyType mergePolicy, ref string errorMsg)
        {
            errorMsg = null;

            try
            {
                IWorkspaceDomains2 wsDomains = (IWorkspaceDomains2)scratchWorkspace;

                // See if we can find a range domain in the datasource that matches the extent we need
                IDomain dom;
                IRangeDomain rangeDom;
                string domainName = field.Name; // The name of the domain for this field
                int o = 0;

                // Enumerate all the domains in the workspace
                if (wsDomains.Domains != null)
                {
                    do
                    {
                        dom = wsDomains.get_DomainByName(domainName);

                        if (dom != null)
                        {
                            rangeDom = dom as IRangeDomain;

                            if (rangeDom != null)
                            {
                                // Is it the correct range?
                                if ((Convert.ToDouble(rangeDom.MinValue) == (Convert.ToDouble(minValue))) &&
                                    (Convert.ToDouble(rangeDom.MaxValue) == (Convert.ToDouble(maxValue))) &&
                                    (dom.SplitPolicy == splitPolicy) && (dom.MergePolicy == mergePolicy))
                                {
                                    return dom;
                                }
                            }
                        }

                        o++;
                        // The suffix accumulates: for field "F" the names tried are "F", "F_1",
                        // "F_1_2" and so on. The loop ends at the first unused name, which the new
                        // domain below takes.
                        if (dom != null) domainName = domainName + "_" + Convert.ToString(o);
                    }
                    while (dom != null);
                }

                // Set the min and max values being set
                rangeDom = new RangeDomainClass();
                rangeDom.MinValue = minValue;
                rangeDom.MaxValue = maxValue;
                dom = (IDomain)rangeDom;

                // Assign the domain name and field type (type of domain values)
                dom.FieldType = field.Type;
                dom.Name = domainName;
                dom.Description = dom.Name;
                dom.SplitPolicy = splitPolicy;
                dom.MergePolicy = mergePolicy;

                wsDomains.AddDomain(dom);

                return dom;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Starts the host's editor on the scratch workspace, captures the editor's saves and
        /// installs the filter that routes the host's save, stop and close commands to GIS Squirrel
        /// </summary>
        /// <param name="app">The host application</param>
        /// <param name="workspace">The scratch workspace holding the edit copies</param>
        /// <param name="showMsg">true if the filter may show messages (false on the API path)</param>
        internal static void StartEditingWorkspace(IApplication app, IWorkspaceEdit workspace, bool showMsg)
        {
            UID editorID = new UIDClass();
            editorID.Value = "esriEditor.Editor";
            ESRI.ArcGIS.Editor.IEditor editor = (ESRI.ArcGIS.Editor.IEditor)app.FindExtensionByCLSID(editorID);
            editor.StartEditing((IWorkspace)workspace);
            GISquirrelExtension.Editor = editor;
            ((ESRI.ArcGIS.Editor.IEditEvents_Event)editor).OnSaveEdits += OnSaveEdits;

            CustomFilter = new EditorCustomizationFilter(app, showMsg);
            app.LockCustomization(string.Empty, CustomFilter);
        }

        #endregion
    }
}
