/*
 * Converts a list of feature layers into the display names offered for editing, and maps a chosen
 * name back to layers. A layer's name is EditingLayerPrefix, its database and the delimiter, then
 * its editing group and the delimiter when it has one, then its own name. A group entry is
 * EditingGroupPrefix, database, delimiter and group. Repeated names get " (1)", " (2)" suffixes,
 * which ConvertBack reads as an index into the layers sharing that name. The match predicates read
 * _layerName or _nameFind, which each caller sets just before searching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class EditLayerConverter : IValueConverter
    {
        /// <summary>
        /// A value type, so a count is changed by copying the entry out, incrementing it and
        /// writing it back into the list.
        /// </summary>
        private struct LayerGroupCount
        {
            public string GroupName;
            public int Count;
        }

        private const string _layerNameDuplicateSuffixPre = " \\(";
        private const string _layerNameDuplicateSuffixPost = "\\)";
        /// <summary>
        /// Matches a trailing " (n)": "Roads (2)" gives layer_name "Roads" and suffix_num 2, and
        /// the greedy name group makes "A (1) (2)" give "A (1)" and 2.
        /// </summary>
        private const string _layerNameDuplicatePattern = "\\A(?<layer_name>.+)(?<suffix> \\((?<suffix_num>[0-9]+)\\))\\z";
        /// <summary>
        /// Set by Convert and read by ConvertBack, so ConvertBack needs an earlier Convert with a
        /// non-null value.
        /// </summary>
        private List<IGeoFeatureLayer> _layers;
        private string _layerName;
        private DbFeatureClass _dbFeatClass;
        private string _nameFind;

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            var result = new List<string>();

            if (value != null)
            {
                var groupList = new List<LayerGroupCount>();

                // The value must be a List<IGeoFeatureLayer>; any other type throws
                // InvalidCastException.
                foreach (var layer in (List<IGeoFeatureLayer>)value)
                {
                    var dbFeatClass = new DbFeatureClass(layer);

                    // Group entries are built only when there is more than one layer.
                    if (((List<IGeoFeatureLayer>)value).Count > 1)
                    {
                        var groupName = EditingGroupName(dbFeatClass);

                        if (!string.IsNullOrEmpty(groupName))
                        {
                            // The first layer of a group adds the group name ahead of its own name
                            // and starts a count of one; later members only raise that count.
                            if (!result.Contains(groupName))
                            {
                                result.Add(groupName);

                                LayerGroupCount layerGroupCount;
                                layerGroupCount.GroupName = groupName;
                                layerGroupCount.Count = 1;

                                groupList.Add(layerGroupCount);
                            }
                            else
                            {
                                _nameFind = groupName;
                                var i = groupList.FindIndex(FindLayerGroupCountPredicate);
                                if (i != -1)
                                {
                                    var lgc = groupList[i];
                                    lgc.Count = lgc.Count + 1;
                                    groupList[i] = lgc;
                                }
                            }
                        }
                    }
                    
                    var layerName = EditLayerName(layer, dbFeatClass);

                    // Example: with "X" already listed, "X" becomes "X (1)"; if that is listed
                    // too, the loop turns it into "X (2)".
                    while (result.Contains(layerName))
                        layerName = NextLayerNameSuffix(layerName, result);

                    result.Add(layerName);
                }

                // A group with a single member is dropped from the result, leaving that layer
                // under its own name only.
                foreach (LayerGroupCount lgc in groupList)
                {
                    if (lgc.Count == 1)
                    {
                        _nameFind = lgc.GroupName;
                        result.RemoveAll(FindLayerName);
                    }
                }

                _layers = (List<IGeoFeatureLayer>)value;
            }

            return result;
        }

        /// <summary>
        /// Maps a selected display name back to layers: a group name returns every layer in that
        /// group, a numbered name that no layer has returns a single layer chosen by its suffix,
        /// otherwise all layers with that name.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            // A null value throws here.
            _layerName = value.ToString();

            if (IsEditingGroup(_layerName))
                return _layers.FindAll(MatchEditingGroup);

            var suffixNum = -1;
            // A layer whose own name ends in " (n)" is matched whole, not by the suffix.
            if (!_layers.Exists(MatchLayerName))
                _layerName = StripLayerNameSuffix(value.ToString(), ref suffixNum);

            var matchingLayers = _layers.FindAll(MatchLayerName);

            // Convert numbers repeats in list order. For two layers named "X", the entry "X (1)"
            // strips to "X" and index 1 picks the second match. A number not below the count of
            // matches throws ArgumentOutOfRangeException.
            if (suffixNum != -1)
                return new List<IGeoFeatureLayer> {matchingLayers[suffixNum]};

            return matchingLayers;
        }

        /// <summary>
        /// Returns every layer in editLayers whose edit name equals the one built for the given
        /// layer.
        /// </summary>
        internal List<IGeoFeatureLayer> FindEditLayer(List<IGeoFeatureLayer> editLayers, IGeoFeatureLayer layer)
        {
            _layerName = EditLayerName(layer, new DbFeatureClass(layer));

            return editLayers.FindAll(MatchLayerName);
        }

        /// <summary>
        /// Returns the layers whose group name equals the one built from databaseName and
        /// groupName.
        /// </summary>
        internal List<IGeoFeatureLayer> FindEditGroupLayers(List<IGeoFeatureLayer> editLayers, string databaseName,
                                                            string groupName)
        {
            _layerName = EditingGroupName(databaseName, groupName);

            return editLayers.FindAll(MatchEditingGroup);
        }

        /// <summary>
        /// Compares against _dbFeatClass by connection string and feature-class name; false if
        /// either is null.
        /// </summary>
        private bool MatchDbFeatureClass(DbFeatureClass dbFeatClass)
        {
            if (dbFeatClass == null || _dbFeatClass == null)
                return false;

#pragma warning disable 253
            return dbFeatClass.ConnectionFile.ConnectionString == _dbFeatClass.ConnectionFile.ConnectionString &&
                   dbFeatClass.Name == _dbFeatClass.Name;
#pragma warning restore 253
        }

        /// <summary>
        /// An empty _layerName matches no layer; each layer's edit name is rebuilt on every call.
        /// </summary>
        private bool MatchLayerName(IGeoFeatureLayer layer)
        {
            if (string.IsNullOrEmpty(_layerName))
                return false;

            var dbFeatClass = new DbFeatureClass(layer);

            return EditLayerName(layer, dbFeatClass).Equals(_layerName);
        }
        
        private bool MatchEditingGroup(IGeoFeatureLayer layer)
        {
            if (string.IsNullOrEmpty(_layerName))
                return false;

            var dbFeatClass = new DbFeatureClass(layer);

            return EditingGroupName(dbFeatClass).Equals(_layerName);
        }

        /// <summary>
        /// Adds one to an existing suffix or appends " (1)": "Roads" gives "Roads (1)" and "Roads
        /// (3)" gives "Roads (4)".
        /// </summary>
        private string NextLayerNameSuffix(string layerName, List<string> layerList)
        {
            var suffixNum = -1;
            layerName = StripLayerNameSuffix(layerName, ref suffixNum);

            if (suffixNum != -1)
                layerName += Regex.Unescape(_layerNameDuplicateSuffixPre) + System.Convert.ToString(suffixNum + 1) + Regex.Unescape(_layerNameDuplicateSuffixPost);
            else
                layerName += Regex.Unescape(_layerNameDuplicateSuffixPre) + "1" + Regex.Unescape(_layerNameDuplicateSuffixPost);

            return layerName;
        }

        /// <summary>
        /// Without a suffix the name is returned as is and suffixNum keeps its incoming value,
        /// which ConvertBack and NextLayerNameSuffix start at -1 to mean none.
        /// </summary>
        private string StripLayerNameSuffix(string layerName, ref int suffixNum)
        {
            if (string.IsNullOrEmpty(layerName))
                return layerName;

            var match = System.Text.RegularExpressions.Regex.Match(layerName, _layerNameDuplicatePattern);

            if (!match.Groups["suffix"].Success)
                return layerName;

            layerName = match.Groups["layer_name"].Value;

            if (match.Groups["suffix_num"].Success)
                suffixNum = System.Convert.ToInt32(match.Groups["suffix_num"].Value);
            else
                suffixNum = -1;

            return layerName;
        }

        /// <summary>
        /// Empty for a null layer or feature class. With database "D", group "G" and layer name
        /// "D.Roads", the result is EditingLayerPrefix + "D" + delimiter + "G" + delimiter +
        /// "Roads".
        /// </summary>
        private string EditLayerName(IGeoFeatureLayer layer, DbFeatureClass layerDbFeatClass)
        {
            if (layer == null || layerDbFeatClass == null)
                return string.Empty;

            var layerName = layer.Name;

            var editLayerName = Properties.Resources.EditingLayerPrefix;
            editLayerName += layerDbFeatClass.ConnectionFile.Database + Properties.Resources.EditingLayerDelimiter;

            // Drops a leading "database." qualifier so the database is not repeated after the
            // database part.
            if (layerName.StartsWith(layerDbFeatClass.ConnectionFile.Database + "."))
                layerName = layerName.Remove(0, layerDbFeatClass.ConnectionFile.Database.Length + 1);

            if (!string.IsNullOrEmpty(layerDbFeatClass.EditingGroup))
                editLayerName += layerDbFeatClass.EditingGroup + Properties.Resources.EditingLayerDelimiter;

            return editLayerName + layerName;
        }

        /// <summary>
        /// Drops EditingLayerPrefix if present and returns the text after the last delimiter, so a
        /// layer name that itself holds the delimiter comes back cut.
        /// </summary>
        internal string LayerName(string editLayerName, DbFeatureClass layerDbFeatClass)
        {
            if (string.IsNullOrEmpty(editLayerName))
                return string.Empty;

            if (editLayerName.StartsWith(Properties.Resources.EditingLayerPrefix))
                editLayerName = editLayerName.Remove(0, Properties.Resources.EditingLayerPrefix.Length);

            var names = editLayerName.Split(new[] { Properties.Resources.EditingLayerDelimiter }, StringSplitOptions.None);

            return names[names.Length - 1];
        }

        private string EditingGroupName(DbFeatureClass layerDbFeatClass)
        {
            if (layerDbFeatClass == null)
                return string.Empty;

            var groupName = layerDbFeatClass.EditingGroup;

            // Empty when the feature class has no editing group, so ungrouped layers never form a
            // group entry.
            return !string.IsNullOrEmpty(groupName) ? EditingGroupName(layerDbFeatClass.ConnectionFile.Database, groupName) : string.Empty;
        }
        
        private string EditingGroupName(string databaseName, string groupName)
        {
            return Properties.Resources.EditingGroupPrefix + databaseName + Properties.Resources.EditingLayerDelimiter + groupName;
        }

        /// <summary>
        /// True only for names that start with EditingGroupPrefix and, after any " (n)" suffix and
        /// the prefix are removed, split into exactly two parts: database and group.
        /// </summary>
        internal bool IsEditingGroup(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith(Properties.Resources.EditingGroupPrefix))
                return false;

            var suffixNum = 0;
            name = StripLayerNameSuffix(name, ref suffixNum);

            var parts = name.Remove(0, Properties.Resources.EditingGroupPrefix.Length).Split(new[] { Properties.Resources.EditingLayerDelimiter }, StringSplitOptions.None);

            return parts.Length == 2;
        }

        /// <summary>
        /// Empty names sort after non-empty ones. Otherwise suffixes and a leading group or layer
        /// prefix are removed before a culture-sensitive string comparison; the prefixes enter the
        /// pattern as regex text.
        /// </summary>
        private int CompareEditLayerNames(string layerName1, string layerName2)
        {
            if (string.IsNullOrEmpty(layerName1))
                return string.IsNullOrEmpty(layerName2) ? 0 : 1;
            if (string.IsNullOrEmpty(layerName2))
                return -1;

            var suffixNum = -1;
            layerName1 = System.Text.RegularExpressions.Regex.Replace(StripLayerNameSuffix(layerName1, ref suffixNum), "\\A(" + Properties.Resources.EditingGroupPrefix + "|" + Properties.Resources.EditingLayerPrefix + ")", "");
            layerName2 = System.Text.RegularExpressions.Regex.Replace(StripLayerNameSuffix(layerName2, ref suffixNum), "\\A(" + Properties.Resources.EditingGroupPrefix + "|" + Properties.Resources.EditingLayerPrefix + ")", "");

            return layerName1.CompareTo(layerName2);
        }

        /// <summary>
        /// Predicate for FindIndex and RemoveAll, comparing against _nameFind.
        /// </summary>
        private bool FindLayerGroupCountPredicate(LayerGroupCount lgc)
        {
            return lgc.GroupName == _nameFind;
        }

        private bool FindLayerName(string name)
        {
            return name == _nameFind;
        }
    }
}
