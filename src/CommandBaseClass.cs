/*
 * Abstract base for ArcMap commands. The COM registration functions add or remove the class in the
 * Mx commands category. OnCreate keeps the hook as the application and finds the GISquirrel
 * extension. Subclasses supply OnClick, Message and Caption, and Tooltip and Name are derived from
 * these.
 */
using System.Runtime.InteropServices;
using ESRI.ArcGIS.SystemUI;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.ADF.CATIDs;


namespace Seldanix.GISquirrel
{
    [ComVisible(true)]
    public abstract class CommandBaseClass : ICommand
    {

        protected IApplication _app;
        protected GISquirrelExtension _gisqExtension;
        [ComRegisterFunction()]
        public static void Reg(string regKey) { MxCommands.Register(regKey); }
        [ComUnregisterFunction()]
        public static void Unreg(string regKey) { MxCommands.Unregister(regKey); }

        public int Bitmap { get { return 0; } }
        public abstract void OnClick();
        public abstract string Message { get; }
        public virtual void OnCreate(object hook)
        {
            // The cast throws if the hook is not an IApplication; a null hook leaves both fields
            // null.
            _app = (IApplication)hook;
            if (_app != null)
            {
                UID gisqID = new UIDClass();
                gisqID.Value = "GISquirrelPlugin.GISquirrelExtension";
                _gisqExtension = _app.FindExtensionByCLSID(gisqID) as GISquirrelExtension;
            }
        }
        public virtual string Tooltip { get { return Message; } }
        public virtual int HelpContextID { get { return 0; } }
        public abstract string Caption { get; }
        /// <summary>
        /// Only spaces are removed from the caption; for example, Category Tools and Caption Open
        /// File give Tools_OpenFile.
        /// </summary>
        public virtual string Name { get { return Category + "_" + Caption.Replace(" ", string.Empty); } }
        public virtual bool Checked { get { return false; } }
        public virtual bool Enabled { get { return true; } }
        public virtual string HelpFile { get { return null; } }
        public virtual string Category { get { return Properties.Resources.ApplicationName; } }
    }
}
