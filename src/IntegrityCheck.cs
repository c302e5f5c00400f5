using System;
using ESRI.ArcGIS.Framework;

namespace Seldanix.GISquirrel
{
    internal class IntegrityCheck
    {
        internal void PerformIntegrityCheck(ConnectionFile connectionFile, DbFeatureClassDataSet.DbFeatureClassDataTable featureClasses, IApplication app)
        {
            throw new NotImplementedException();
        }
    }
}
