using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using ESRI.ArcGIS;
using ESRI.ArcGIS.ArcMapUI;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;
using ESRI.ArcGIS.SystemUI;

namespace Seldanix.GISquirrel.Example
{
    /// <summary>
    /// Plays the host's part and no more: starts the extension with the stand-in application,
    /// builds the toolbar's commands, and reads the feature classes of a connection file through
    /// the plug-in factories. A step that fails (WPF does not run under Mono) is printed as the
    /// error it is, and the example goes on with the next one.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var app = new ApplicationClass(new MxDocumentClass(new MapClass()));
            var extension = new GISquirrelExtension();
            app.Extensions.Add(extension);
            object initializationData = app;
            Step("", "Startup", () => extension.Startup(ref initializationData));
            Console.WriteLine(extension.Name + " started");

            var toolbar = new Toolbar();
            Console.WriteLine("Toolbar " + toolbar.Caption);
            for (int pos = 0; pos < toolbar.ItemCount; pos++)
            {
                var itemDef = new ItemDef();
                toolbar.GetItemInfo(pos, itemDef);
                ShowItem(itemDef.ID, app, "  ");
            }

            if (args.Length > 0)
                ReadConnectionFile(Path.GetFullPath(args[0]));

            Step("", "Shutdown", () => extension.Shutdown());
        }

        /// <summary>
        /// Creates the menu or command that the host knows by this ID: a menu lists its items, a
        /// command is created with the application and shows its caption and state.
        /// </summary>
        private static void ShowItem(string id, IApplication app, string indent)
        {
            Step(indent, id, () =>
            {
                object item = Activator.CreateInstance(typeof(Toolbar).Assembly.GetType(id, true));
                var menu = item as IMenuDef;
                if (menu != null)
                {
                    Console.WriteLine("{0}Menu {1}", indent, menu.Caption);
                    for (int pos = 0; pos < menu.ItemCount; pos++)
                    {
                        var itemDef = new ItemDef();
                        menu.GetItemInfo(pos, itemDef);
                        ShowItem(itemDef.ID, app, indent + "  ");
                    }
                    return;
                }
                var command = (ICommand)item;
                command.OnCreate(app);
                Console.WriteLine("{0}{1} ({2})", indent, command.Caption, command.Enabled ? "enabled" : "disabled");
            });
        }

        /// <summary>
        /// Asks each plug-in factory, as the host does, whether the file's folder holds its kind of
        /// workspace, opens the file through the one that takes it, and prints every feature class
        /// with its features.
        /// </summary>
        private static void ReadConnectionFile(string file)
        {
            string folder = Path.GetDirectoryName(file);
            foreach (GISquirrelWorkspaceFactory factory in new GISquirrelWorkspaceFactory[] { new PgsqlWorkspaceFactory(), new MssqlWorkspaceFactory() })
            {
                string wksString = factory.IsWorkspace(folder) ? factory.GetWorkspaceString(folder, new FileNamesClass(file)) : null;
                if (wksString == null)
                    continue;
                Console.WriteLine("{0} opens {1}", factory.DataSourceName, wksString);
                IPlugInWorkspaceHelper workspace = factory.OpenWorkspace(wksString);
                IArray names = null;
                Step("  ", "get_DatasetNames", () => names = workspace.get_DatasetNames(esriDatasetType.esriDTAny));
                if (names == null)
                    return;
                for (int i = 0; i < ((ArrayClass)names).Count; i++)
                {
                    var dataset = (IPlugInDatasetHelper)((ArrayClass)names).get_Element(i);
                    Step("  ", "Feature class " + i, () => ShowFeatures(dataset));
                }
                return;
            }
            Console.WriteLine("No plug-in factory takes " + file);
        }

        /// <summary>
        /// Fetches every feature with every field, passing the same geometry on each QueryShape as
        /// the cursor expects.
        /// </summary>
        private static void ShowFeatures(IPlugInDatasetHelper dataset)
        {
            var info = (IPlugInDatasetInfo)dataset;
            IFields fields = dataset.get_Fields(0);
            Console.WriteLine("  Feature class {0} ({1})", info.LocalDatasetName, info.GeometryType);
            IGeometry shape = NewGeometry(info.GeometryType);
            IPlugInCursorHelper cursor = dataset.FetchAll(0, null, Enumerable.Range(0, fields.FieldCount).ToArray());
            while (cursor != null && !cursor.IsFinished())
            {
                var row = new RowBuffer(fields);
                int oid = cursor.QueryValues(row);
                cursor.QueryShape(shape);
                Console.WriteLine("    {0}: {1}; {2}", oid,
                    string.Join(", ", Enumerable.Range(2, fields.FieldCount - 2).Select(f => fields.get_Field(f).Name + "=" + row.get_Value(f))),
                    Describe(shape));
                try
                {
                    cursor.NextRecord();
                }
                catch (COMException)
                {
                    // The cursor ends by throwing; IsFinished is then true.
                }
            }
        }

        private static IGeometry NewGeometry(esriGeometryType geometryType)
        {
            switch (geometryType)
            {
                case esriGeometryType.esriGeometryPoint:
                    return new PointClass();
                case esriGeometryType.esriGeometryMultipoint:
                    return new MultipointClass();
                case esriGeometryType.esriGeometryPolyline:
                    return new PolylineClass();
                default:
                    return new PolygonClass();
            }
        }

        private static string Describe(IGeometry shape)
        {
            if (shape.IsEmpty)
                return shape.GeometryType + " (empty)";
            IEnvelope env = shape.Envelope;
            return string.Format("{0} of {1} points within {2} {3} {4} {5}", shape.GeometryType,
                ((IPointCollection)shape).PointCount, env.XMin, env.YMin, env.XMax, env.YMax);
        }

        /// <summary>
        /// Runs one step of the example and prints its error, if any, as it is.
        /// </summary>
        private static void Step(string indent, string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;
                Console.WriteLine("{0}{1} stopped: {2}: {3}", indent, name, ex.GetType().FullName, ex.Message);
            }
        }
    }

    /// <summary>
    /// What a toolbar or menu fills in for one of its items.
    /// </summary>
    internal class ItemDef : IItemDef
    {
        public string ID { get; set; }
        public bool Group { get; set; }
    }

    /// <summary>
    /// The row the host hands to a cursor: one value for each field.
    /// </summary>
    internal class RowBuffer : IRowBuffer
    {
        private readonly object[] _values;

        public RowBuffer(IFields fields)
        {
            Fields = fields;
            _values = new object[fields.FieldCount];
        }

        public IFields Fields { get; private set; }
        public IndexedProperty<int, object> Value { get { return new IndexedProperty<int, object>(get_Value, set_Value); } }
        public object get_Value(int Index) { return _values[Index]; }
        public void set_Value(int Index, object Value) { _values[Index] = Value; }
    }
}
