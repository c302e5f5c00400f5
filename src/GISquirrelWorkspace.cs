using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel {
  internal class GISquirrelWorkspace 
      : IPlugInWorkspaceHelper, IPlugInMetadata {

    #region private fields
    private ConnectionFile _connectionFile;
    #endregion

    public GISquirrelWorkspace(string workspace) {
      _connectionFile=new ConnectionFile(workspace);
    }

    #region IPlugInWorkspaceHelper Members
    /// <summary>
    /// False means ObjectIDs are not treated as record numbers.
    /// </summary>
    public bool OIDIsRecordNumber {
      get { return false; }
    }

    public IPlugInDatasetHelper OpenDataset(string localName) {
      try {
        if (_connectionFile == null) { return null; }

        return new GISquirrelDataset(_connectionFile, localName);
      } catch {
        throw;
      }
    }

    public bool RowCountIsCalculated {
      get { return false; }
    }

    public IArray get_DatasetNames(esriDatasetType DatasetType) {
      DbBaseClass db = null;
      try {
        if (_connectionFile == null) { return null; }

        switch (DatasetType) {
          case esriDatasetType.esriDTAny:
          case esriDatasetType.esriDTTable: 
            
            // Before names are listed, the connection is opened and the OGC metadata table is
            // ensured. The connection is closed on every way out.
            db = DbFactory.CreateDb(_connectionFile);
            db.OpenConnection();
            db.CreateMetadataTableOgc(true);
            
            IArray retArr = new ArrayClass();
            
            foreach (string layerName in db.DatasetNames()) {
              retArr.Add(
                  new GISquirrelDataset(_connectionFile, layerName));
            }

            return retArr;
        }

        // Dataset types other than Any and Table return null, not an empty array.
        return null;
      } catch {
        throw;
      } finally {
        if (db != null) { db.CloseConnection(); }
      }

    }

    public INativeType get_NativeType(esriDatasetType DatasetType, string localName) {
      // do not implement
      return null;
    }

    public bool CanEditMetadata { get { return true; } }

    public void set_Metadata(string localName, IPropertySet Metadata) {
      // this is a misnomer - it sets the table metadata
      // for the corresponding Feature Class as it's OGC
      // compliant
      IXmlPropertySet2 xmlPropSet
          = null;

      DbFeatureClass dbFC
          = new DbFeatureClass(_connectionFile, localName);
      xmlPropSet = (IXmlPropertySet2)Metadata;
      string xmlString = xmlPropSet.GetXml("");
      DbBaseClass db = DbFactory.CreateDb(_connectionFile);
      db.OpenConnection();
      try {
        // Metadata is stored under the unqualified table name, so it is keyed without any owner or
        // schema prefix.
        db.set_Metadata(dbFC.UnqualifiedName, xmlString);
      } finally {
        db.CloseConnection();
      }
    }

    public IPropertySet get_Metadata(string localName) {
      // The metadata XML is read under the same unqualified name that set_Metadata writes. A
      // feature class with none stored gives an empty property set.
      DbFeatureClass dbFC
          = new DbFeatureClass(_connectionFile, localName);
      DbBaseClass db = DbFactory.CreateDb(_connectionFile);
      db.OpenConnection();
      string xmlString;
      try {
        xmlString = db.get_Metadata(dbFC.UnqualifiedName);
      } finally {
        db.CloseConnection();
      }
      IXmlPropertySet2 xmlPropSet
          = new XmlPropertySetClass();
      if (!string.IsNullOrEmpty(xmlString)) {
        xmlPropSet.SetXml(xmlString);
      }
      return (IPropertySet)xmlPropSet;
    }
    #endregion
  }

}
