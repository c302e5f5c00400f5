/*
 * Supplies spatial references to the feature class user interface. SpatialReferenceConverter turns
 * spatial references and integer codes into display strings of the form "Name [code]" and parses
 * such strings back into spatial reference objects. Lookups go through the ArcObjects geographic
 * and projected coordinate system enums, and UnknownCoordinateSystem covers codes that are in none
 * of them. ASSpatialReferences builds one list of every coordinate system those enums yield on
 * first use, keeps it in a static cache and hands the same list out afterwards.
 */
namespace Seldanix.GISquirrel {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.SqlServer.Types;

    using ESRI.ArcGIS.CatalogUI;
    using ESRI.ArcGIS.ADF.CATIDs;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.DataSourcesGDB;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.Editor;
    using ESRI.ArcGIS.Framework;

    [ComVisible(false)]
    public partial class FeatureClassUserControlFeatureClass : UserControl
    {
        public FeatureClassUserControlFeatureClass()
        {
            InitializeComponent();
        }
    }

    [ComVisible(false)]
    public class SpatialReferenceConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        /// <summary>
        /// The delimiters are used both when composing the display string and inside the parsing
        /// regex, so changing one here keeps the two in step.
        /// </summary>
        private const string _srNameDelimPrefix = "[";
        private const string _srNameDelimSuffix = "]";
        /// <summary>
        /// The whole string must match: a name made only of word characters, then optional spaces
        /// and a bracketed run of digits. For example, "Abc_Def [1234]" yields name Abc_Def and
        /// code 1234, while a name containing a space or a dot fails the match.
        /// </summary>
        private System.Text.RegularExpressions.Regex _srNameRegex = new System.Text.RegularExpressions.Regex(@"\A\s*(?<name>\w+)\s*" + System.Text.RegularExpressions.Regex.Escape(_srNameDelimPrefix) + @"(?<code>\d+)" + System.Text.RegularExpressions.Regex.Escape(_srNameDelimSuffix) + @"\s*\z");

        /// <summary>
        /// A null value is passed through as is. With an IEnumerable target, a sequence of
        /// ISpatialReference becomes a list of display strings and a sequence of int codes becomes
        /// a list of ISpatialReference. With any other target, a single int or ISpatialReference
        /// becomes one display string. Anything else is returned unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return value;
            if (targetType.Equals(typeof(System.Collections.IEnumerable)))
            {
                if (value is IEnumerable<ESRI.ArcGIS.Geometry.ISpatialReference>)
                {
                    var srList = value as IEnumerable<ESRI.ArcGIS.Geometry.ISpatialReference>;
                    // ToList produces a List<string>, the exact type that ConvertBack checks for
                    // in its list branch.
                    return srList.Select(sr => ComposeSpatialRefString(sr)).ToList();
                }
                else if (value is IEnumerable<int>)
                {
                    var sridList = (IEnumerable<int>)value;
                    return sridList.Select(srid => GetSpatialReferenceSystem(srid)).ToList();
                }
            }
            else
            {
                if (value is int)
                {
                    var srid = System.Convert.ToInt32(value);
                    return ComposeSpatialRefString(GetSpatialReferenceSystem(srid));
                }
                else if (value is ESRI.ArcGIS.Geometry.ISpatialReference)
                {
                    return ComposeSpatialRefString((ESRI.ArcGIS.Geometry.ISpatialReference)value);
                }
            }
            return value;
        }

        /// <summary>
        /// Reverses Convert. A List&lt;string&gt; bound to an IEnumerable target becomes a list of
        /// spatial references, and a single string becomes one spatial reference. Any exception is
        /// swallowed and the original value is returned.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null) return value;
            try
            {
                var srName = string.Empty;
                var srid = -1;

                // Тип данных - Список
                // -------------------
                if (targetType.Equals(typeof(System.Collections.IEnumerable)) &&
                    value is List<string>)
                {
                    var listOfSpatialRefStrings = (List<string>)value;
                    // Strings that do not parse give -1 and are dropped, so the result can be
                    // shorter than the input. The shared srName out variable is overwritten for
                    // each string and is not used.
                    return listOfSpatialRefStrings
                        .Select(srs => new { SpatialRefString = srs, Srid = SplitSpatialRefString(srs, out srName) })
                        .Where(a => a.Srid != -1)
                        .Select(a => GetSpatialReferenceSystem(a.Srid))
                        .ToList();
                }

                // Тип данных - Подстрока
                // ----------------------
                if (value is string)
                {
                    if ((srid = SplitSpatialRefString(value.ToString(), out srName)) != -1)
                    {
                        return GetSpatialReferenceSystem(srid);
                    }
                    else
                    {
                        // An unparsable string becomes UnknownCoordinateSystem rather than the
                        // original text.
                        return new UnknownCoordinateSystem();
                    }
                }
            }
            catch
            {
            }

            return value;
        }

        /// <summary>
        /// The geographic enums are tested before the projected ones, so a code defined in both is
        /// created as a geographic system. A code found in none of the enums gives
        /// UnknownCoordinateSystem.
        /// </summary>
        private ISpatialReference GetSpatialReferenceSystem(int srid)
        {
            var srFactory = new SpatialReferenceEnvironment();
            if (Enum.IsDefined(typeof(esriSRGeoCSType), srid) ||
                Enum.IsDefined(typeof(esriSRGeoCS2Type), srid) ||
                Enum.IsDefined(typeof(esriSRGeoCS3Type), srid))
            {
                return srFactory.CreateGeographicCoordinateSystem(srid);
            }
            else if (Enum.IsDefined(typeof(esriSRProjCSType), srid) ||
                Enum.IsDefined(typeof(esriSRProjCS2Type), srid) ||
                Enum.IsDefined(typeof(esriSRProjCS3Type), srid) ||
                Enum.IsDefined(typeof(esriSRProjCS4Type), srid))
            {
                return srFactory.CreateProjectedCoordinateSystem(srid);
            }
            else
            {
                return new UnknownCoordinateSystem();
            }
        }

        private string ComposeSpatialRefString(ISpatialReference sr)
        {
            // For example, a reference named Abc with factory code 1234 gives "Abc [1234]", which
            // the regex parses back to code 1234.
            return string.Format("{0} {1}{2}{3}", sr.Name, _srNameDelimPrefix, sr.FactoryCode, _srNameDelimSuffix);
        }

        /// <summary>
        /// Returns -1 with an empty name when the string does not match. It also returns -1 when
        /// the digits overflow an int, because the exception is caught; in that case srName already
        /// holds the parsed name.
        /// </summary>
        private int SplitSpatialRefString(string srString, out string srName)
        {
            var srid = -1; srName = string.Empty;
            try
            {
                var match = _srNameRegex.Match(srString);
                if (match.Groups["name"].Success && match.Groups["code"].Success)
                {
                    srName = match.Groups["name"].Value;
                    srid = System.Convert.ToInt32(match.Groups["code"].Value);
                }
            }
            catch
            {
            }
            return srid;
        }
        #endregion
    }

    [ComVisible(false)]
    internal static class ASSpatialReferences
    {
        /// <summary>
        /// Stays null until the first read of SpatialReferences fills it.
        /// </summary>
        private static List<ISpatialReference> _spatialReferences { get; set; }

        /// <summary>
        /// The getter builds the list on first access and returns the same cached instance
        /// afterwards. The setter replaces the cache, and assigning null makes the next read
        /// rebuild the list.
        /// </summary>
        internal static List<ISpatialReference> SpatialReferences
        {
            get
            {
                if (_spatialReferences == null)
                {
                    _spatialReferences = GetSpatialReferences();
                }
                return _spatialReferences;
            }
            set
            {
                _spatialReferences = value;
            }
        }

        /// <summary>
        /// Creates one coordinate system for each value of the three geographic enums and sorts
        /// them by Name. It then does the same for the four projected enums and appends those after
        /// the geographic ones. Values the factory fails to create are skipped silently. A failure
        /// outside the per-value loops shows its message and rethrows, so the cache stays null and
        /// the next read tries again.
        /// </summary>
        private static List<ISpatialReference> GetSpatialReferences()
        {
            try
            {
                var spatialReferences = new List<ISpatialReference>();

                // Geographic coordinate systems
                // -----------------------------
                var sorter = new Sorter<ISpatialReference>();
                var srFactory = new SpatialReferenceEnvironment();

                foreach (var srid in Enum.GetValues(typeof(esriSRGeoCSType)))
                {
                    try { spatialReferences.Add(srFactory.CreateGeographicCoordinateSystem((int)srid)); }
                    catch { }
                }

                foreach (var srid in Enum.GetValues(typeof(esriSRGeoCS2Type)))
                {
                    try { spatialReferences.Add(srFactory.CreateGeographicCoordinateSystem((int)srid)); }
                    catch { }
                }

                foreach (var srid in Enum.GetValues(typeof(esriSRGeoCS3Type)))
                {
                    try { spatialReferences.Add(srFactory.CreateGeographicCoordinateSystem((int)srid)); }
                    catch { }
                }

                // The sorter is configured once here and reused for the projected list, so both
                // groups are ordered by the same key.
                sorter.SortString = "Name";
                spatialReferences.Sort(sorter);



                // Projected coordinate systems
                // ----------------------------
                var projCoordSystems = new List<ISpatialReference>();

                foreach (var srid in Enum.GetValues(typeof(esriSRProjCSType)))
                {
                    try { projCoordSystems.Add(srFactory.CreateProjectedCoordinateSystem((int)srid)); }
                    catch { }
                }

                foreach (var srid in Enum.GetValues(typeof(esriSRProjCS2Type)))
                {
                    try { projCoordSystems.Add(srFactory.CreateProjectedCoordinateSystem((int)srid)); }
                    catch { }
                }

                foreach (var srid in Enum.GetValues(typeof(esriSRProjCS3Type)))
                {
                    try { projCoordSystems.Add(srFactory.CreateProjectedCoordinateSystem((int)srid)); }
                    catch { }
                }

                foreach (var srid in Enum.GetValues(typeof(esriSRProjCS4Type)))
                {
                    try { projCoordSystems.Add(srFactory.CreateProjectedCoordinateSystem((int)srid)); }
                    catch { }
                }

                projCoordSystems.Sort(sorter);
                
                spatialReferences.AddRange(projCoordSystems);

                // The unknown system is inserted after sorting, so it stays at index 0 ahead of
                // both sorted groups.
                spatialReferences.Insert(0, new UnknownCoordinateSystem());

                return spatialReferences;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                throw;
            }
        }


    }
}
