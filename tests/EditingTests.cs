/*
 * Tests how DataChanges reads a session's edits, the round trip between DateTime and the COM date,
 * and how EditDetails.Clear empties per-session lists. EditWorkspace stands in for the host's edit
 * workspace. get_EditDataChanges returns the workspace itself, ModifiedClasses enumerates the keys
 * of Changes, and get_ChangedIDs wraps one class's ids of one kind in an FIDSet.
 * EditDetails.Instance is state shared by every test that touches it, so each clearing test adds
 * its own entries before calling Clear.
 */
using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Geodatabase;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    public class EditingTests
    {
        /// <summary>The session's changes as the host's edit workspace reports them.</summary>
        private class EditWorkspace : IWorkspace, IWorkspaceEdit2, IDataChangesEx
        {
            /// <summary>
            /// The outer key is a class name and the inner key is the kind of change, mapped to
            /// that kind's object ids. The expected class order follows how these keys enumerate.
            /// </summary>
            internal Dictionary<string, Dictionary<esriDifferenceType, int[]>> Changes;

            public ESRI.ArcGIS.IndexedProperty<esriDatasetType, IEnumDataset> Datasets { get { return null; } }
            public IEnumDataset get_Datasets(esriDatasetType datasetType) { return null; }
            public string PathName { get { return null; } }
            /// <summary>
            /// The same object serves whatever change type is asked for.
            /// </summary>
            public IDataChangesEx get_EditDataChanges(esriEditDataChangesType editChangeType) { return this; }
            public ESRI.ArcGIS.esriSystem.IEnumBSTR ModifiedClasses { get { return new EnumBSTR(Changes.Keys); } }
            public IFIDSet get_ChangedIDs(string className, esriDifferenceType differenceType)
            {
                int[] ids;
                // An unknown class name throws KeyNotFoundException. A kind missing for a known
                // class gives an empty set.
                return new FIDSet(Changes[className].TryGetValue(differenceType, out ids) ? ids : new int[0]);
            }
        }

        private class FIDSet : IFIDSet
        {
            private readonly int[] _ids;
            private int _ix;

            internal FIDSet(int[] ids) { _ids = ids; }
            /// <summary>
            /// This yields each id once, then -1 to mark the end: for { 7, 8 } the calls return 7,
            /// then 8, then -1.
            /// </summary>
            public void Next(out int id) { id = _ix < _ids.Length ? _ids[_ix++] : -1; }
            /// <summary>
            /// Reset rewinds the set so it can be read again from the first id.
            /// </summary>
            public void Reset() { _ix = 0; }
        }

        [Fact]
        public void SessionChangesAreReadPerClassAndKind()
        {
            // Parcels has only updates, so its inserted and deleted collections must come out
            // empty rather than missing.
            EditWorkspace workspace = new EditWorkspace
            {
                Changes = new Dictionary<string, Dictionary<esriDifferenceType, int[]>>
                {
                    ["Roads"] = new Dictionary<esriDifferenceType, int[]>
                    {
                        [esriDifferenceType.esriDifferenceTypeInsert] = new[] { 7, 8 },
                        [esriDifferenceType.esriDifferenceTypeUpdateNoChange] = new[] { 1, 3 },
                        [esriDifferenceType.esriDifferenceTypeDeleteNoChange] = new[] { 2 }
                    },
                    ["Parcels"] = new Dictionary<esriDifferenceType, int[]>
                    {
                        [esriDifferenceType.esriDifferenceTypeUpdateNoChange] = new[] { 5 }
                    }
                }
            };
            DataChanges changes = new DataChanges();
            // A save outside an edit session reads no changes, and must not fail on them.
            Assert.Empty(changes.ChangedClasses);

            // The second argument is null, so all changes come from the workspace alone.
            changes.GetDataChanges(workspace, null);

            Assert.Equal(new[] { "Roads", "Parcels" }, changes.ChangedClasses.Select(c => c.ClassName));
            DataChanges.FeatureClassChanges roads = changes.ChangedClasses[0];
            // The ids are the dictionary keys, compared in order.
            Assert.Equal(new[] { 7, 8 }, roads.InsertedIds.Keys.ToArray());
            Assert.Equal(new[] { 1, 3 }, roads.UpdatedIds.Keys.ToArray());
            Assert.Equal(new[] { 2 }, roads.DeletedIds.Keys.ToArray());
            Assert.Empty(changes.ChangedClasses[1].InsertedIds);
            Assert.Empty(changes.ChangedClasses[1].DeletedIds);

            // A later read replaces the earlier one.
            workspace.Changes.Remove("Roads");
            // With Roads removed, a second read must leave only Parcels. This shows the list is
            // rebuilt on each read rather than appended to.
            changes.GetDataChanges(workspace, null);
            Assert.Equal("Parcels", Assert.Single(changes.ChangedClasses).ClassName);
        }

        [Fact]
        public void DateWithATimeConvertsToTheComDateAndBack()
        {
            System.DateTime date = new System.DateTime(2026, 12, 14, 18, 0, 0);

            double comDate = ArcObjectsUtilitiesClass.DotNetDateTimeToEsriDateTimeDefault(date);

            // 18:00 is three quarters of a day, so the value ends in .75. The comparison holds to
            // 9 decimal places.
            Assert.Equal(date.ToOADate(), comDate, 9);
            // Converting back must give the exact DateTime, down to the tick.
            Assert.Equal(date, ArcObjectsUtilitiesClass.EsriDateTimeDefaultToDotNetDateTime(comDate));
        }

        [Fact]
        public void StoppingASessionForgetsItsShapeFieldFlags()
        {
            EditDetails details = EditDetails.Instance;
            // Instance is one shared object, so the flags added here are still there for any later
            // reader until Clear runs.
            details.EditLayerHasShapeLengthField.Add(true);
            details.EditLayerHasShapeAreaField.Add(true);

            details.Clear();

            // The next session's first layer must not read the last session's flags at index 0.
            Assert.Empty(details.EditLayerHasShapeLengthField);
            Assert.Empty(details.EditLayerHasShapeAreaField);
        }

        [Fact]
        public void StoppingASessionWithoutOriginalLayersClearsTheRest()
        {
            EditDetails details = EditDetails.Instance;
            details.EditLayerLockable.Add(true);
            // Clear must empty the lockable flags even when there are no original layers to
            // restore.
            details.OriginalLayers = null;

            details.Clear();

            Assert.Empty(details.EditLayerLockable);
        }
    }
}
