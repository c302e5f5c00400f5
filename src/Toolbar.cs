/*
 * Defines the plug-in's ArcMap toolbar, which holds its admin, editing and help menus in that
 * order, along with the COM hooks that register it. Reg and Unreg run on COM registration and
 * unregistration. They add or remove the toolbar's ArcMap command bar category entry and a
 * current-user PremierToolbars key named after the class's CLSID.
 */
using System;
using Microsoft.Win32;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.ADF.CATIDs;
using System.Runtime.InteropServices;
using Seldanix.GISquirrel.Properties;

namespace Seldanix.GISquirrel
{
    [Guid("CE4712E8-7029-4299-9D0B-9D14C10AE384")]  
    [ComVisible(true)]
    public class Toolbar : IToolBarDef
    {
        #region IToolBarDef Members
        #region COM Registration Function(s)
        [ComRegisterFunction()]
        public static void Reg(string regKey)
        {
            MxCommandBars.Register(regKey);
            // The text after the last backslash of the registration key becomes the subkey name;
            // for this class that text is its braced CLSID.
            string name = regKey.Substring(regKey.LastIndexOf("\\") + 1);
            string strKey = "Software\\ESRI\\ArcMap\\Settings\\PremierToolbars\\";
            // The parent key is created and closed first, so the writable open below finds it.
            Registry.CurrentUser.CreateSubKey(strKey)?.Close();

            RegistryKey softESRIkey = Registry.CurrentUser.OpenSubKey(strKey, true);
            if (softESRIkey != null)
            {
                softESRIkey.CreateSubKey(name)?.Close();
                softESRIkey.Close();
            }
        }

        [ComUnregisterFunction()]
        public static void Unreg(string regKey)
        {
            try
            {
                MxCommandBars.Unregister(regKey);
            }
            catch { }

            // Each cleanup step has its own catch. A failed category removal still lets the
            // registry key be deleted, and a missing key raises no error during unregistration.
            try
            {
                string name = regKey.Substring(regKey.LastIndexOf("\\") + 1);
                string strKey = "Software\\ESRI\\ArcMap\\Settings\\PremierToolbars\\";
                RegistryKey softESRIkey = Registry.CurrentUser.OpenSubKey(strKey, true);
                if (softESRIkey != null)
                {
                    softESRIkey.DeleteSubKey(name);
                    softESRIkey.Close();
                }
            }
            catch { }
        }
        #endregion

        public string Caption
        {
            get { return Resources.ApplicationName; }
        }
        public void GetItemInfo(int pos, IItemDef itemDef)
        {
            // Positions outside 0 to 2 leave itemDef unset, so ItemCount must stay equal to the
            // number of cases.
            switch (pos)
            {
                case 0:
                    itemDef.ID = typeof (AdminMenu).FullName;
                    itemDef.Group = false;
                    break;
                case 1:
                    itemDef.ID = typeof(EditingMenu).FullName;
                    itemDef.Group = false;
                    break;
                case 2:
                    itemDef.ID = typeof(HelpMenu).FullName;
                    itemDef.Group = false;
                    break;
            }
        }
        public int ItemCount
        {
            get { return 3; }
        }
        public string Name
        {
            get { return Resources.ApplicationName; }
        }
        #endregion
    }
}
