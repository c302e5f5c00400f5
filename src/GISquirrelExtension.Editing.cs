using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Carto;

namespace Seldanix.GISquirrel
{
    public partial class GISquirrelExtension
    {
        internal static void StopEditingLayers(bool save, IMap map, ref List<string> errors, bool showMsg = true)
        {
            throw new NotImplementedException();
        }
    }
}
