/*
 * Converts feature layers to their names for binding and back, keeping the last converted
 * collection so ConvertBack can look names up in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class LayerConverter : IValueConverter
    {
        private IEnumerable<IGeoFeatureLayer> _layers;

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return value;

            // Only an exact IEnumerable target type gets the name list; a single layer converts to
            // its Name.
            if (targetType.Equals(typeof(System.Collections.IEnumerable)) && value is IEnumerable<IGeoFeatureLayer>)
            {
                _layers = value as IEnumerable<IGeoFeatureLayer>;
                return _layers.Select(fl => fl.Name).ToList();
            }

            if (value is IGeoFeatureLayer)
                return (value as IGeoFeatureLayer).Name;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return value;
            
            if (targetType.Equals(typeof (System.Collections.IEnumerable)) && value is IEnumerable<string>)
            {
                var values = value as IEnumerable<string>;

                // Join follows the order of the names, skips names with no layer and yields every
                // layer sharing a name.
                return values.Join(_layers, v => v, l => l.Name, (v, l) => l).ToList();
            }
            
            if (value is string)
                return _layers.FirstOrDefault(l => l.Name.Equals(value));

            return value;
        }
    }
}
