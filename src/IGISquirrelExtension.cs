/*
 * Declares the COM-visible contract, under a fixed interface id, through which other programs
 * drive the extension. Each member reports success as a bool, and those that can fail also return
 * their messages through a ref string array that the caller passes in.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The automation surface of GISquirrelExtension: start and stop editing, import a map layer
    /// and add a feature class to the map.
    /// </summary>
    [ComVisible(true)]
    [Guid("8B0E5C1A-6D43-4F2B-9C71-2E4A9F3D5B60")]
    public interface IGISquirrelExtension
    {
        bool StartEditing(string groupName, string databaseName, ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers, ref string[] errorMessages, bool allFeatures = false);

        bool StartEditing(string layerName, ref Dictionary<IGeoFeatureLayer, IGeoFeatureLayer> editLayers, ref string[] errorMessages, bool allFeatures = false);

        /// <summary>
        /// Generic dictionaries are not visible to COM, so these two methods hand back the same
        /// layers as a pair of arrays.
        /// </summary>
        bool StartEditingLayerGroup(string groupName, string databaseName, ref IGeoFeatureLayer[] originalLayers, ref IGeoFeatureLayer[] editLayers, ref string[] errorMessages, bool allFeatures = false);

        bool StartEditingLayer(string layerName, ref IGeoFeatureLayer[] originalLayers, ref IGeoFeatureLayer[] editLayers, ref string[] errorMessages, bool allFeatures = false);

        bool StopEditing(bool save, ref string[] errorMessages);

        /// <summary>
        /// Callers that omit the last two arguments get false for allFeatures and true for
        /// showProgress.
        /// </summary>
        bool ImportLayerFromMap(string layerName, string connectionFile, string newTableSchema, string newTableName, string newFeatureClassName, string editingGroup, string geometryColumnName, string idColumnName, int outputSrid, ref string[] errorMessages, bool allFeatures = false, bool showProgress = true);

        bool AddLayerToMap(string connectionFile, string featureClassName, string layerName);
    }
}
