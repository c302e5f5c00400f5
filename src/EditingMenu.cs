/*
 * Defines a top-level ArcMap menu named Editing that holds two items, StartEditing first and
 * StopEditing second. Each item is referenced by its type's full name. The class is exposed to COM
 * under a fixed Guid so the application can create it.
 */
namespace Seldanix.GISquirrel {
    using System;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;

    using ESRI.ArcGIS.ADF.CATIDs;
    using ESRI.ArcGIS.ArcMapUI;
    using ESRI.ArcGIS.ADF.BaseClasses;
    using ESRI.ArcGIS.esriSystem;
    using ESRI.ArcGIS.Framework;
    using ESRI.ArcGIS.Editor;
    using ESRI.ArcGIS.Geodatabase;
    using ESRI.ArcGIS.Geometry;
    using ESRI.ArcGIS.Carto;
    using ESRI.ArcGIS.SystemUI;

    [ComVisible(true)]
    [Guid("B4BAEA32-8860-4d40-B832-597327A883D9")]
    public class EditingMenu : IMenuDef, IRootLevelMenu {
        /// <summary>
        /// Positions other than 0 and 1 leave itemDef untouched, so ItemCount must stay equal to
        /// the number of cases handled here.
        /// </summary>
        public void GetItemInfo(int pos, IItemDef itemDef) {
            switch (pos) {
                case 0:
                    itemDef.ID = typeof(StartEditing).FullName;
                    itemDef.Group = false;
                    break;
                case 1:
                    itemDef.ID = typeof(StopEditing).FullName;
                    itemDef.Group = false;
                    break;
            }
        }
        public int ItemCount {
            get { return 2; }
        }
        public string Name {
            get { return "Editing"; }
        }
        public string Caption {
            // The ampersand makes E the menu's keyboard access key.
            get { return "&Editing"; }
        }
    }
}
