/*
 * Checks that EditingUtilities.CreateRangeDomain gives a second range domain for the same field a
 * numbered name when a domain under the field's name already exists. ScratchWorkspace keeps its
 * domains in a dictionary keyed by name and looks them up by that name, and it returns null for
 * names it does not hold.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using Xunit;

namespace Seldanix.GISquirrel.Tests
{
    /// <summary>
    /// The attribute domains that starting an edit session puts in the scratch workspace.
    /// </summary>
    public class EditDomainTests
    {
        /// <summary>A scratch workspace; like the host's, it holds one domain per name.</summary>
        internal class ScratchWorkspace : IFeatureWorkspace, IWorkspaceDomains2
        {
            private readonly Dictionary<string, IDomain> _domains = new Dictionary<string, IDomain>();

            public IFeatureClass CreateFeatureClass(string Name, IFields Fields, UID CLSID, UID EXTCLSID, esriFeatureType FeatureType, string ShapeFieldName, string ConfigKeyword) { return null; }
            public IFeatureClass OpenFeatureClass(string Name) { return null; }
            /// <summary>
            /// Dictionary.Add throws on a duplicate key, so reusing a taken name makes the test
            /// fail here. The returned count stands as the new domain's id.
            /// </summary>
            public int AddDomain(IDomain Domain) { _domains.Add(Domain.Name, Domain); return _domains.Count; }
            public object Domains { get { return _domains; } }
            /// <summary>
            /// A null result for an unknown name lets the code under test probe candidate names
            /// until one is free.
            /// </summary>
            public IDomain get_DomainByName(string Name) { IDomain domain; return _domains.TryGetValue(Name, out domain) ? domain : null; }
        }

        [Fact]
        public void ARangeOtherThanTheOneUnderTheFieldsNameGetsTheNextFreeName()
        {
            // This is typed as the interface because CreateRangeDomain takes it by ref.
            IFeatureWorkspace workspace = new ScratchWorkspace();
            IField field = new FieldClass { Name = "STATUS", Type = esriFieldType.esriFieldTypeInteger };
            string error = null;

            IDomain first = EditingUtilities.CreateRangeDomain(ref workspace, field, 0, 10, esriSplitPolicyType.esriSPTDuplicate, esriMergePolicyType.esriMPTDefaultValue, ref error);
            // Same field, but the range is 0..20 where the first was 0..10, so "STATUS" is already
            // taken by a different range. The expected name for this one is "STATUS_1".
            IDomain second = EditingUtilities.CreateRangeDomain(ref workspace, field, 0, 20, esriSplitPolicyType.esriSPTDuplicate, esriMergePolicyType.esriMPTDefaultValue, ref error);

            Assert.Null(error);
            Assert.Equal("STATUS", first.Name);
            Assert.Equal("STATUS_1", second.Name);
        }
    }
}
