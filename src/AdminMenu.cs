/*
 * Defines a five-entry ArcGIS menu whose caption is the application name, with an ampersand in
 * front to mark an access key. The host reads ItemCount and then calls GetItemInfo once for each
 * position. Each call fills the item definition with the full type name of a command class. The
 * explicit interface method only forwards to the public one.
 */
namespace Seldanix.GISquirrel
{
    using ESRI.ArcGIS.SystemUI;
    using System;
    using System.Runtime.InteropServices;

    [Guid("33E11DED-AA1E-4F1C-A434-87CD9D23B372"), ComVisible(true)]
    public class AdminMenu : IMenuDef
    {
	public string Caption
	{
	    get
	    {
		return "&" + Seldanix.GISquirrel.Properties.Resources.ApplicationName;
	    }
	}

	public void GetItemInfo(int pos, IItemDef itemDef)
        {
	    // Positions 0 to 4 map to the import, bulk import, feature class admin, options and
	    // licence commands. Group set true on positions 3 and 4 starts a new group at those items,
	    // and any other position leaves itemDef unchanged.
	    switch (pos)
            {
                case 0:
                    itemDef.ID = typeof(ImportLayer).FullName;
                    itemDef.Group = false;
                    return;
                case 1:
                    itemDef.ID = typeof(BulkImport).FullName;
                    itemDef.Group = false;
                    return;
                case 2:
                    itemDef.ID = typeof(FeatureClassAdmin).FullName;
                    itemDef.Group = false;
                    return;
                case 3:
                    itemDef.ID = typeof(Options).FullName;
                    itemDef.Group = true;
                    return;
                case 4:
                    itemDef.ID = typeof(LicenceCommand).FullName;
                    itemDef.Group = true;
                    return;
                default:
                    return;
            }
        }

	void ESRI.ArcGIS.SystemUI.IMenuDef.GetItemInfo(int pos, IItemDef itemDef)
        {
	    this.GetItemInfo(pos, itemDef);
	}

	/// <summary>
	/// Must stay equal to the number of positions GetItemInfo handles, or the host will ask for
	/// items that get no ID.
	/// </summary>
	public int ItemCount
        {
	    get
            {
		return 5;
	    }
	}
        public string Name
        {
	    get
            {
		return "Admin";
	    }
	}
    }
}
