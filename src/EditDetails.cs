/*
 * Holds, in one shared instance, the state used while editing: the edit workspace, the source
 * layers with one DbFeatureClass wrapper each, the edit layers with their per-layer flags, and
 * per-layer dictionaries of original features keyed by integer. Dataset names are paired with the
 * wrappers by position, and OriginalFeatureIdLists reads the feature dictionaries by the same
 * layer index. Setting OriginalLayers rebuilds the wrappers and empties the cached dataset names.
 * DatasetNames then rebuilds that cache on its first read from the layers and EditWorkspace, so
 * the workspace must be set before that read. Clear empties everything in place.
 */
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Seldanix.GISquirrel
{
    internal sealed class EditDetails
    {
        /// <summary>
        /// The single shared instance; the private constructor prevents any other from being made.
        /// </summary>
        internal static readonly EditDetails Instance = new EditDetails();
        private IFeatureWorkspace _editWorkspace;
        private List<IGeoFeatureLayer> _originalLayers = new List<IGeoFeatureLayer>();
        private List<DbFeatureClass> _originaldbFeatureClasses = new List<DbFeatureClass>();
        private List<IGeoFeatureLayer> _editLayers = new List<IGeoFeatureLayer>();
        private List<bool> _editLayersLockable = new List<bool>();
        private List<bool> _editLayersHasLastEditedByField = new List<bool>();
        private List<bool> _editLayersHasLastEditedDateField = new List<bool>();
        private List<bool> _editLayersHasShapeLengthField = new List<bool>();
        private List<bool> _editLayersHasShapeAreaField = new List<bool>();
        /// <summary>
        /// One dictionary per layer; OriginalFeatureIdLists reads each entry's feature for its OID.
        /// </summary>
        private List<Dictionary<int, IFeature>> _originalFeatures = new List<Dictionary<int, IFeature>>();
        /// <summary>
        /// Cached validated table names. An empty list means not yet computed, so DatasetNames
        /// rebuilds it on read.
        /// </summary>
        private List<string> _datasetNames = new List<string>();

        private EditDetails() { }

        internal List<bool> EditLayerLockable
        {
            get { return _editLayersLockable; }
            set { _editLayersLockable = value; }
        }

        internal List<bool> EditLayerHasLastEditedByField
        {
            get { return _editLayersHasLastEditedByField; }
            set { _editLayersHasLastEditedByField = value; }
        }

        internal List<bool> EditLayerHasLastEditedDateField
        {
            get { return _editLayersHasLastEditedDateField; }
            set { _editLayersHasLastEditedDateField = value; }
        }

        internal List<bool> EditLayerHasShapeLengthField
        {
            get { return _editLayersHasShapeLengthField; }
            set { _editLayersHasShapeLengthField = value; }
        }

        internal List<bool> EditLayerHasShapeAreaField
        {
            get { return _editLayersHasShapeAreaField; }
            set { _editLayersHasShapeAreaField = value; }
        }

        internal List<IGeoFeatureLayer> OriginalLayers
        {
            get { return _originalLayers; }
            // Setting null also drops the matching DbFeatureClass list. Assigning the same list
            // instance again keeps the existing wrappers. Any other list gets one new
            // DbFeatureClass per layer, in the same order, and its dataset names are read anew.
            set
            {
                if (value == null)
                {
                    _originalLayers = null;
                    _originaldbFeatureClasses = null;
                    return;
                }
                // List equality is by reference here, so a different list holding the same layers
                // still rebuilds the wrappers.
                if (!value.Equals(_originalLayers))
                {
                    _originalLayers = value;
                    // The cached names belong to the previous layers, so they are dropped and
                    // recomputed on the next DatasetNames read.
                    _datasetNames.Clear();
                    _originaldbFeatureClasses = new List<DbFeatureClass>(_originalLayers.Count);
                    foreach (IGeoFeatureLayer lyr in _originalLayers)
                    {
                        _originaldbFeatureClasses.Add(new DbFeatureClass(lyr));
                    }
                }
            }
        }

        internal IFeatureWorkspace EditWorkspace
        {
            get { return _editWorkspace; }
            set { _editWorkspace = value; }
        }

        internal List<string> DatasetNames 
        {
            get
            {
                // An empty cache triggers a rebuild; when the rebuild itself yields nothing, every
                // read tries again.
                if (_datasetNames.Count == 0) GetDatasetNames();
                return _datasetNames;
            }
        }

        internal List<DbFeatureClass> OriginalDbFeatureClasses
        {
            get { return _originaldbFeatureClasses; }
        }

        internal List<IGeoFeatureLayer> EditLayers { 
            get { return _editLayers; }
            set { _editLayers = value; }
        }

        internal List<Dictionary<int, IFeature>> OriginalFeatures
        {
            get { return _originalFeatures; }
            set { _originalFeatures = value; }
        }

        internal string OriginalFeatureIdLists(int index)
        {
            // Joins the OIDs by prefixing each with a comma and then removing the first character:
            // OIDs 4 and 9 give ",4,9", then "4,9". An index at or past the count, or an empty
            // dictionary, gives an empty string. The order follows the dictionary's enumeration.
            if (index < _originalFeatures.Count)
                if (_originalFeatures[index].Any())
                    return _originalFeatures[index].Aggregate(new StringBuilder(), (sb, f) => sb.AppendFormat(",{0}", f.Value.OID)).Remove(0, 1).ToString();
            return string.Empty;
        }

        private void GetDatasetNames()
        {
            try
            {
                _datasetNames.Clear();
                // With no layers or no workspace the cache stays empty. A null layer list makes
                // Count throw, which the catch turns into an empty list.
                if (_originalLayers.Count == 0 || _editWorkspace == null) return;
                EditLayerConverter c = new EditLayerConverter();
                List<string> layerNames = (List<string>)c.Convert(_originalLayers, typeof(List<string>), null, CultureInfo.CurrentCulture);
                FieldCheckerClass ck = new FieldCheckerClass();
                // The checker validates names against the rules of the edit workspace.
                ck.ValidateWorkspace = _editWorkspace as IWorkspace;
                string cn = null;
                // A leading editing-group entry is dropped before each remaining name is paired by
                // position with the wrapper at the same index in _originaldbFeatureClasses.
                if (c.IsEditingGroup(layerNames[0])) layerNames.RemoveAt(0);
                for (int i = 0; i < layerNames.Count; i++)
                {
                    string ln = layerNames[i];
                    ln = c.LayerName(ln, _originaldbFeatureClasses[i]);
                    // ValidateTableName writes a name acceptable to the workspace into cn, and
                    // that name is what gets cached.
                    ck.ValidateTableName(ln, out cn);
                    _datasetNames.Add(cn);
                }
            }
            catch
            {
                // Any failure leaves an empty cache, so the next DatasetNames read retries.
                _datasetNames = new System.Collections.Generic.List<string>();
            }
        }

        internal List<Dictionary<int, IFeature>> CloneOriginalFeatures()
        {
            // Copies the outer list and each dictionary, but the IFeature objects stay shared with
            // the originals; null in gives null out.
            if (_originalFeatures != null)
                return _originalFeatures
                    .Select(d => d.Select(kv => new KeyValuePair<int, IFeature>(kv.Key, kv.Value))
                    .ToDictionary(kv => kv.Key, kv => kv.Value))
                    .ToList();
            return null;
        }

        /// <summary>
        /// Clear all variables and do it to help the GC since the variables are
        /// allocated in the Heap
        /// </summary>
        internal void Clear()
        {
            _editWorkspace = null;
            // The lists are cleared in place; after OriginalLayers was set to null there are none.
            if (_originalLayers != null) _originalLayers.Clear();
            if (_originaldbFeatureClasses != null) _originaldbFeatureClasses.Clear();
            // The lists are emptied, not replaced, so a caller still holding a list from a getter
            // sees it empty too.
            _editLayers.Clear();
            _editLayersLockable.Clear();
            _editLayersHasLastEditedByField.Clear();
            _editLayersHasLastEditedDateField.Clear();
            _editLayersHasShapeLengthField.Clear();
            _editLayersHasShapeAreaField.Clear();
            _originalFeatures.Clear();
            _datasetNames.Clear();
        }
    }
}
