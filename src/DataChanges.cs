using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The edits made in the scratch edit workspace during an edit session.
    /// </summary>
    internal class DataChanges
    {
        internal class FeatureClassChanges
        {
            internal string ClassName { get; set; }
            internal Dictionary<int, int> InsertedIds { get; set; }
            internal Dictionary<int, int> UpdatedIds { get; set; }
            internal Dictionary<int, int> DeletedIds { get; set; }
        }

        internal List<FeatureClassChanges> ChangedClasses { get; private set; }

        internal void GetDataChanges(IWorkspace editWorkspace, IApplication app)
        {
            throw new NotImplementedException();
        }
    }
}
