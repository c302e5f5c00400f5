using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    /// <summary>
    /// The edits made in the scratch edit workspace during an edit session.
    /// </summary>
    internal class DataChanges
    {
        /// <summary>
        /// The ids of the features inserted, updated and deleted in one class of the edit
        /// workspace. The ids are the scratch OIDs; each key maps to itself.
        /// </summary>
        internal class FeatureClassChanges
        {
            internal string ClassName { get; set; }
            internal Dictionary<int, int> InsertedIds { get; set; }
            internal Dictionary<int, int> UpdatedIds { get; set; }
            internal Dictionary<int, int> DeletedIds { get; set; }
        }

        /// <summary>
        /// One entry per class changed in the edit workspace, as read by the last GetDataChanges;
        /// empty until then.
        /// </summary>
        internal List<FeatureClassChanges> ChangedClasses { get; private set; } = new List<FeatureClassChanges>();

        /// <summary>
        /// Reads the changes made since the edit session started; it must run while the session is
        /// open. Any earlier capture is replaced.
        /// </summary>
        /// <param name="editWorkspace">The scratch workspace being edited</param>
        /// <param name="app">The host application (not read)</param>
        internal void GetDataChanges(IWorkspace editWorkspace, IApplication app)
        {
            IDataChangesEx changes = ((IWorkspaceEdit2)editWorkspace).get_EditDataChanges(
                esriEditDataChangesType.esriEditDataChangesWithinSession);
            IEnumBSTR classNames = changes.ModifiedClasses;
            List<FeatureClassChanges> changedClasses = new List<FeatureClassChanges>();
            string className;

            classNames.Reset();
            while ((className = classNames.Next()) != null)
            {
                changedClasses.Add(new FeatureClassChanges
                {
                    ClassName = className,
                    InsertedIds = ChangedIds(changes, className, esriDifferenceType.esriDifferenceTypeInsert),
                    UpdatedIds = ChangedIds(changes, className, esriDifferenceType.esriDifferenceTypeUpdateNoChange),
                    DeletedIds = ChangedIds(changes, className, esriDifferenceType.esriDifferenceTypeDeleteNoChange)
                });
            }

            ChangedClasses = changedClasses;
        }

        /// <summary>
        /// The ids of one kind of change in one class.
        /// </summary>
        private static Dictionary<int, int> ChangedIds(IDataChangesEx changes, string className,
            esriDifferenceType differenceType)
        {
            Dictionary<int, int> ids = new Dictionary<int, int>();
            IFIDSet fidSet = changes.get_ChangedIDs(className, differenceType);
            int id;

            fidSet.Reset();
            fidSet.Next(out id);
            // IFIDSet gives -1 when there are no more ids.
            while (id != -1)
            {
                ids[id] = id;
                fidSet.Next(out id);
            }

            return ids;
        }
    }
}
