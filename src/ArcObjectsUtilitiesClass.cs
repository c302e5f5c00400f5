/*
 * Extension and static helpers that work against the ArcMap application object. They find the
 * focus map and its layers, count feature layers, check a field's definition, pick a projected or
 * geographic spatial reference from an id, convert between COM-style dates and DateTime, and
 * switch the mouse cursor. Every map lookup goes through the document's FocusMap, so results
 * follow whichever map is active at call time. Both date conversions measure from one base date,
 * so each undoes the other, and the two cursor methods share one cached cursor object that
 * ShowDefaultCursor releases after use.
 */
using System;
using System.Collections.Generic;
using esr = ESRI.ArcGIS;
using System.Runtime.InteropServices;
using System.Windows.Forms;

#region class ArcObjectsUtilitiesClass

namespace Seldanix.GISquirrel
{
    static class ArcObjectsUtilitiesClass
    {
        /// <summary>
        /// Day zero of the COM date scale; both conversion methods measure from it.
        /// </summary>
        private static System.DateTime _comBaseDate = new System.DateTime(1899, 12, 30);
        /// <summary>
        /// Created on demand by either cursor method and cleared by ShowDefaultCursor, so each
        /// wait/default pair starts with a new object.
        /// </summary>
        private static esr.Framework.IMouseCursor _mouseCursor;

        #region Map/Layer functions

        /// <summary>
        /// Casts the document to the ArcMap document type, so it throws if the application's
        /// document is not one.
        /// </summary>
        internal static esr.Carto.IMap Map(this esr.Framework.IApplication application)
        {
            try { return ((esr.ArcMapUI.IMxDocument)application.Document).FocusMap; }
            catch { throw; }
        }

        /// <summary>
        /// Enumerates every layer, including those nested in groups, because no UID filter is
        /// given. Uses the passed map or else the focus map. Returns null rather than an empty
        /// enumeration when the map has no layers, so callers must test for null. Failures are
        /// rethrown with the method name added to the message.
        /// </summary>
        internal static esr.Carto.IEnumLayer GetAllMapLayers(this esr.Framework.IApplication application, esr.Carto.IMap map = null)
        {
            try
            {
                // Get map layers
                if (map == null)
                    map = ((esr.ArcMapUI.IMxDocument)application.Document).FocusMap;

                // Get enumlayer
                if (map.LayerCount > 0)
                {
                    esr.Carto.IEnumLayer layers = map.get_Layers(null, true);
                    // Reset places the enumerator at its start, so the caller's first Next returns
                    // the first layer.
                    layers.Reset();
                    return layers;
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + "\nGetAllMapLayers", ex.InnerException);
            }
        }

        internal static esr.Carto.IEnumLayer GetFeatureLayers(esr.Framework.IApplication application)
        {
            try
            {
                // Get map layers
                esr.Carto.IMap map = ((esr.ArcMapUI.IMxDocument)application.Document).FocusMap;

                // Get enumlayer
                if (map.LayerCount > 0)
                {
                    // The fixed UID limits get_Layers to layers of the matching type, and passing
                    // true also searches inside group layers.
                    var uid = new esr.esriSystem.UIDClass();
                    uid.Value = "{40A9E885-5533-11d0-98BE-00805F7CED21}";

                    esr.Carto.IEnumLayer layers = map.get_Layers(uid, true);
                    layers.Reset();
                    return layers;
                }

                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + Environment.NewLine + "GetFeatureLayers", ex.InnerException);
            }
        }

        /// <summary>
        /// Returns the first filtered layer whose name equals layerName exactly, with case
        /// counting, cast to IGeoFeatureLayer. Returns null if nothing matches, the map is empty,
        /// or the found layer lacks that interface.
        /// </summary>
        internal static esr.Carto.IGeoFeatureLayer GetFeatureLayer(esr.Framework.IApplication application, string layerName)
        {
            try
            {
                esr.Carto.IMap map = ((esr.ArcMapUI.IMxDocument)application.Document).FocusMap;
                if (map.LayerCount > 0)
                {
                    var uid = new esr.esriSystem.UIDClass();
                    uid.Value = "{40A9E885-5533-11d0-98BE-00805F7CED21}";

                    esr.Carto.IEnumLayer layers = map.get_Layers(uid, true);
                    esr.Carto.ILayer layer;
                    while ((layer = layers.Next()) != null)
                    {
                        if (layer.Name == layerName)
                            return layer as esr.Carto.IGeoFeatureLayer;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + "\nGetFeatureLayers", ex.InnerException);
            }
        }

        /// <summary>
        /// Collects feature layers under a group depth first. Creates the list when the caller
        /// passes null, appends feature layers in index order, recurses into nested groups and
        /// skips other layer kinds. For example, a group holding A, then a subgroup with B, then C
        /// gives A, B, C.
        /// </summary>
        internal static void GetChildLayers(this esr.Carto.IGroupLayer gl, ref List<ESRI.ArcGIS.Carto.IGeoFeatureLayer> layerList)
        {
            // Add layers to the list
            if (layerList == null)
            {
                // Initialize the list
                layerList = new List<ESRI.ArcGIS.Carto.IGeoFeatureLayer>();
            }

            esr.Carto.ICompositeLayer groupLayer;
            if ((groupLayer = gl as esr.Carto.ICompositeLayer) != null)
            {
                esr.Carto.ILayer layer;
                esr.Carto.IGeoFeatureLayer fLayer;
                esr.Carto.IGroupLayer groupFLayer;
                for (int i = 0; i < groupLayer.Count; i++)
                {
                    layer = groupLayer.get_Layer(i);
                    // The feature test runs first, so a layer that implements both interfaces is
                    // added to the list and not searched.
                    if ((fLayer = layer as esr.Carto.IGeoFeatureLayer) != null)
                    {
                        layerList.Add(fLayer);
                        continue;
                    }
                    else if ((groupFLayer = layer as esr.Carto.IGroupLayer) != null)
                    {
                        GetChildLayers(groupFLayer, ref layerList);
                    }
                }
            }
        }

        #endregion

        #region Spatial References functions

        /// <summary>
        /// Chooses the factory call by which enumeration defines the id. An id from any of the four
        /// projected-system enumerations gives a projected system; every other id is tried as
        /// geographic. An id that the factory rejects makes it throw, and the catch turns that into
        /// null.
        /// </summary>
        internal static esr.Geometry.ISpatialReference CreateSpatialReference(int srid)
        {
            try
            {
                esr.Geometry.ISpatialReferenceFactory3 spatialRefFactory = new esr.Geometry.SpatialReferenceEnvironmentClass();
                if (Enum.IsDefined(typeof(esr.Geometry.esriSRProjCSType), srid) ||
                    Enum.IsDefined(typeof(esr.Geometry.esriSRProjCS2Type), srid) ||
                    Enum.IsDefined(typeof(esr.Geometry.esriSRProjCS3Type), srid) ||
                    Enum.IsDefined(typeof(esr.Geometry.esriSRProjCS4Type), srid))
                    return spatialRefFactory.CreateProjectedCoordinateSystem(srid);
                else
                    return spatialRefFactory.CreateGeographicCoordinateSystem(srid);
            }
            catch
            {
                return null;
            }
        }

        #endregion

        #region CountGeoFeatureLayers function

        /// <summary>
        /// Counts the layers in the UID-filtered enumeration that are feature layers, including
        /// those inside groups; a null application gives 0.
        /// </summary>
        internal static int CountGeoFeatureLayers(esr.Framework.IApplication app)
        {
            try
            {
                int layerCnt = 0;
                if (app != null)
                {
                    // Get feature layers from the application
                    esr.Carto.IMap map = ((esr.ArcMapUI.IMxDocument)app.Document).FocusMap;
                    var uid = new esr.esriSystem.UIDClass();
                    uid.Value = "{E156D7E5-22AF-11D3-9F99-00C04F6BC78E}";

                    esr.Carto.IEnumLayer layers = map.get_Layers(uid, true);
                    layers.Reset();
                    esr.Carto.ILayer layer;
                    while ((layer = layers.Next()) != null)
                    {
                        if (layer is esr.Carto.IGeoFeatureLayer)
                            layerCnt++;
                    }
                }
                return layerCnt;
            }
            catch { throw; }
        }

        #endregion

        #region CountGISquirrelLayers function

        /// <summary>
        /// Stricter than CountGeoFeatureLayers: a layer counts only if it is valid, is a feature
        /// layer and is accepted by GISquirrelUtilities.IsGISquirrelLayer. The &amp;&amp; order
        /// means the cast runs only after the type check has passed.
        /// </summary>
        internal static int CountGISquirrelLayers(this esr.Framework.IApplication app)
        {
            try
            {
                int layerCnt = 0;
                if (app != null)
                {
                    // Get feature layers from the application
                    esr.Carto.IMap map = ((esr.ArcMapUI.IMxDocument)app.Document).FocusMap;
                    var uid = new esr.esriSystem.UIDClass();
                    uid.Value = "{E156D7E5-22AF-11D3-9F99-00C04F6BC78E}";

                    esr.Carto.IEnumLayer layers = map.get_Layers(uid, true);
                    layers.Reset();
                    esr.Carto.ILayer layer;
                    while ((layer = layers.Next()) != null)
                    {
                        if ((layer.Valid) && ((layer is esr.Carto.IGeoFeatureLayer) && GISquirrelUtilities.IsGISquirrelLayer((esr.Carto.IGeoFeatureLayer)layer)))
                            layerCnt++;
                    }
                }
                return layerCnt;
            }
            catch { throw; }
        }

        #endregion

        #region CheckField

        /// <summary>
        /// True only when the field exists, has the requested type and is editable, and, for string
        /// fields, has exactly fieldLength; other types ignore fieldLength. For example, a string
        /// field of length 50 checked against 100 returns false. Any exception also gives false.
        /// </summary>
        internal static bool CheckField(esr.Geodatabase.IFields fields, string fieldName, esr.Geodatabase.esriFieldType fieldType, int fieldLength)
        {
            try
            {
                int IDx = fields.FindField(fieldName);
                if (IDx == -1)
                    return false;

                esr.Geodatabase.IField field = fields.Field[IDx];
                if (field.Type != fieldType || !field.Editable || (fieldType == esr.Geodatabase.esriFieldType.esriFieldTypeString && field.Length != fieldLength))
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region DateTime convertions

        internal static DateTime EsriDateTimeDefaultToDotNetDateTime(object esriDate)
        {
            // From Wikipedia : In COM date/time values are stored as double-precision floating point numbers
            // in order to encode sub-day level times. The integral part of the number encodes the date, and
            // the fractional part the time, as a fraction of a day after midnight, so all dates are positive numbers only.
            // A value of 1.0 corresponds to 1 day. Day always begins at midnight, so 12 hours is encoded as 0.5.
            // and zero (0.0) corresponds with 12:00 am, December 30, 1899.

            double val = 0;
            // Parses the value's text, so a boxed double and a numeric string both work; anything
            // else gives a DateTime of zero ticks instead of an exception.
            if (!double.TryParse(esriDate.ToString(), out val))
                return new DateTime(0);

            // A day is TimeSpan.TicksPerDay ticks, so 1.5 becomes 36 hours and maps to 31
            // December 1899 at noon.
            TimeSpan pendingTimespan = new TimeSpan(Convert.ToInt64(Math.Round(val * TimeSpan.TicksPerDay)));
            return _comBaseDate.Add(pendingTimespan);
        }

        /// <summary>
        /// Gives negative values for dates before the base date. For example, 1 January 1900 at
        /// 06:00 is 2 days and 6 hours after the base, giving 2.25.
        /// </summary>
        internal static double DotNetDateTimeToEsriDateTimeDefault(DateTime netDate)
        {
            //The earliest date to Access is January 1, 100.  The earliest date to SQL Server is January 1,1753
            //The Earliest date .NET doesn't break is January 1,0001
            //Days since the COM base date, the time of day as the fraction, as EsriDateTimeDefaultToDotNetDateTime reads them.
            return (netDate - _comBaseDate).TotalDays;
        }

        #endregion

        #region Cursor statements

        internal static void ShowWaitCursor()
        {
            // Any failure is swallowed, so a cursor problem does not interrupt the calling
            // operation.
            try
            {
                if (_mouseCursor == null)
                    _mouseCursor = new esr.Framework.MouseCursorClass();

                // HourGlass = 2;
                _mouseCursor.SetCursor(2);
            }
            catch { }
        }

        internal static void ShowDefaultCursor()
        {
            try
            {
                if (_mouseCursor == null)
                    _mouseCursor = new esr.Framework.MouseCursorClass();

                // Default = 0
                _mouseCursor.SetCursor(0);
            }
            catch { }
            finally
            {
                // Because the reference is dropped after every reset, the next ShowWaitCursor
                // creates a new cursor object.
                _mouseCursor = null;
            }
        }

        #endregion
    }
}

#endregion
