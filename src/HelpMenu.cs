/*
 * Defines a two-item ArcGIS menu captioned Help, exposed to COM under a fixed GUID, whose entries
 * are the Help and About commands in that order.
 */
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel
{
    [Guid("A37BA271-BC8D-4320-96C7-B0819C258766")]
    [ComVisible(true)]
    public class HelpMenu : IMenuDef
    {
        #region IMenuDef Members

        public string Caption
        {
            get
            {
                return "&Help";
            }
        }

        /// <summary>
        /// ArcGIS calls this once per position from 0 to ItemCount minus 1. Any other position
        /// leaves itemDef unchanged, so ItemCount must match the cases handled here.
        /// </summary>
        public void GetItemInfo(int pos, IItemDef itemDef)
        {
            switch (pos)
            {
                case 0:
                    {
                        itemDef.ID = typeof(Help).FullName;
                        itemDef.Group = false;
                        break;
                    }
                case 1:
                    {
                        itemDef.ID = typeof(About).FullName;
                        itemDef.Group = false;
                        break;
                    }
            }
        }

        public int ItemCount
        {
            get
            {
                // Must equal the number of positions handled in GetItemInfo.
                return 2;
            }
        }

        public string Name
        {
            get
            {
                return "Help";
            }
        }

        #endregion
    }
}
