/*
 * Converts ArcGIS geometry-type enum values to short display names and back for WPF data binding,
 * handling either a single value or a sequence of them. Convert sorts a sequence by enum value
 * before naming each item, and ConvertBack maps names back, turning unknown names into
 * esriGeometryAny. Separate static helpers translate to and from OGC type names. Input that
 * matches none of the expected shapes is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Data;
using ESRI.ArcGIS.Geometry;
using System.Linq;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class GeometryTypeConverter : IValueConverter
    {
        public Object Convert(System.Object value, System.Type targetType, Object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }


            // The list conversion applies only when the binding target asks for an IEnumerable,
            // such as an items source; otherwise a sequence falls through and is returned as is.
            if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<esriGeometryType>)
            {
                // A List input is reused, so the sort on the next line reorders the caller's own
                // list; any other sequence is copied with ToList first.
                var gts = value as List<esriGeometryType> ?? ((IEnumerable<esriGeometryType>)value).ToList();
                // Sorting uses the enum's underlying numeric order, not alphabetical order of the
                // names.
                gts.Sort();
                // Geometry types other than the four named ones become empty strings in the
                // result.
                return gts.Select(gt => esriGeometryTypeToString(gt)).ToList();
            }

            if (value is esriGeometryType)
            {
                return esriGeometryTypeToString((esriGeometryType)value);
            }

            return value;
        }       

        public Object ConvertBack(System.Object value, System.Type targetType, System.Object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return value;
            }

            if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<string>)
            {
                var gtss = value as IEnumerable<string>;
                // Each name is matched case-insensitively, and an unrecognised name yields
                // esriGeometryAny.
                return gtss.Select(gts => geometryTypeStringToEsriGeometryType(gts)).ToList();
            }

            if (value is string)
            {
                return geometryTypeStringToEsriGeometryType(value.ToString());
            }

            return value;
        }

        public static string esriGeometryTypeToString(esriGeometryType geomType)
        {
            switch (geomType)
            {
                case esriGeometryType.esriGeometryPoint:
                    return "Point";
                case esriGeometryType.esriGeometryMultipoint:
                    return "Multipoint";
                case esriGeometryType.esriGeometryPolyline:
                    return "Polyline";
                case esriGeometryType.esriGeometryPolygon:
                    return "Polygon";
            }

            // Every other geometry type, esriGeometryAny included, yields an empty string.
            return string.Empty;
        }

        public static esriGeometryType geometryTypeStringToEsriGeometryType(string geomTypeString)
        {
            // Lower-casing makes the match case-insensitive, so "POLYGON" and "Polygon" both give
            // esriGeometryPolygon; a null string throws here.
            switch (geomTypeString.ToLower())
            {

                case "point":
                    return esriGeometryType.esriGeometryPoint;
                case "multipoint":
                    return esriGeometryType.esriGeometryMultipoint;
                case "polyline":
                    return esriGeometryType.esriGeometryPolyline;
                case "polygon":
                    return esriGeometryType.esriGeometryPolygon;
                default:
                    // An empty string from esriGeometryTypeToString lands here, so an unnamed type
                    // round-trips to esriGeometryAny rather than to its original value.
                    return esriGeometryType.esriGeometryAny;
            }
        }


        public static string esriGeometryTypeToStringOgc(esriGeometryType geomType)
        {
            switch (geomType)
            {
                case esriGeometryType.esriGeometryPoint:
                    return "POINT";
                case esriGeometryType.esriGeometryMultipoint:
                    return "MULTIPOINT";
                case esriGeometryType.esriGeometryPolyline:
                    return "MULTILINESTRING";// the ogc says only specify multi* types, it doesn't look for single geom columns
                case esriGeometryType.esriGeometryPolygon:
                    return "MULTIPOLYGON"; //// the ogc says only specify multi* types, it doesn't look for single geom columns
            }

            // As with the display names, only the four handled types produce text.
            return string.Empty;
        }

        public static esriGeometryType geometryTypeStringOgcToEsriGeometryType(string geomTypeStringOgc)
        {
            switch (geomTypeStringOgc.ToLower())
            {
                case "point":
                    return esriGeometryType.esriGeometryPoint;
                case "multipoint":
                    return esriGeometryType.esriGeometryMultipoint;
                // Single and multi OGC forms both read back as the same enum, so "LINESTRING" and
                // "MULTILINESTRING" each give esriGeometryPolyline, while writing emits only the
                // multi form.
                case "linestring":
                case "multilinestring":
                    return esriGeometryType.esriGeometryPolyline;
                case "polygon":
                case "multipolygon":
                    return esriGeometryType.esriGeometryPolygon;
                default:
                    return esriGeometryType.esriGeometryAny;
            }
        }
    }
}
