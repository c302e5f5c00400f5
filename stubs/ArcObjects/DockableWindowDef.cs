// Stands in for the host's API: the dockable-window definition the host creates by class id, and
// its component category. Written from how src/MessageDockableWindow.cs uses them.
namespace ESRI.ArcGIS.Framework
{
    public interface IDockableWindowDef
    {
        void OnCreate(object hook);
        void OnDestroy();
        int ChildHWND { get; }
        string Caption { get; }
        string Name { get; }
        object UserData { get; }
    }
}

namespace ESRI.ArcGIS.ADF.CATIDs
{
    public static class MxDockableWindows
    {
        public static void Register(string regKey) { throw ESRI.ArcGIS.Host.Needed("Component category registration"); }
        public static void Unregister(string regKey) { throw ESRI.ArcGIS.Host.Needed("Component category registration"); }
    }
}
