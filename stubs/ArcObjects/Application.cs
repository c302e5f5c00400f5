// Stand-in for the host program's API (ESRI.ArcGIS.Framework, ArcMapUI, Carto, esriSystem: the application, its document and map, file names, XML property sets), written from how src/ and the example call it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Framework
{
	/// <summary>The application: it holds a document and the extensions that were added to it.</summary>
	public class ApplicationClass : IApplication, IDockableWindowManager
	{
		public ApplicationClass(object document) { Document = document; }

		public object Document { get; private set; }

		/// <summary>The extensions the application has started.</summary>
		public List<object> Extensions { get; } = new List<object>();

		/// <summary>Finds an extension by the ProgID or the class ID ("B" form) of its type.</summary>
		public object FindExtensionByCLSID(UID extensionCLSID)
		{
			string id = Convert.ToString(extensionCLSID.Value);
			return Extensions.FirstOrDefault(e =>
				id == (Attribute.GetCustomAttribute(e.GetType(), typeof(ProgIdAttribute)) as ProgIdAttribute)?.Value ||
				string.Equals(id, e.GetType().GUID.ToString("B"), StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The stand-in raises no customization events, so it has nothing for a filter to vet.</summary>
		public void LockCustomization(string password, ICustomizationFilter filter) { }
		public void UnlockCustomization(string password) { }

		public IStatusBar StatusBar { get { throw Host.Needed("The status bar"); } }

		public IDockableWindow GetDockableWindow(UID dockWinID) { throw Host.Needed("A dockable window"); }

		/// <summary>The stand-in has no window.</summary>
		public int hWnd { get { return 0; } }
	}
}

namespace ESRI.ArcGIS.ArcMapUI
{
	/// <summary>The events of a document.</summary>
	public interface IDocumentEvents_Event
	{
		event IDocumentEvents_OpenDocumentEventHandler OpenDocument;
	}

	/// <summary>A document with one map; the table of contents needs the host.</summary>
	public class MxDocumentClass : IMxDocument, IDocumentEvents_Event
	{
		public MxDocumentClass(IMap map) { FocusMap = map; }

		public event IDocumentEvents_OpenDocumentEventHandler OpenDocument;

		public IContentsView CurrentContentsView { get { throw Host.Needed("The table of contents"); } }
		public IMap FocusMap { get; private set; }
		public IMaps Maps { get { return new MapsClass(FocusMap); } }

		private class MapsClass : IMaps
		{
			private readonly IMap _map;

			public MapsClass(IMap map) { _map = map; }

			public int Count { get { return 1; } }
			public IMap this[int Index] { get { return Index == 0 ? _map : throw new ArgumentOutOfRangeException("Index"); } }
		}
	}
}

namespace ESRI.ArcGIS.Carto
{
	/// <summary>A map that keeps its layers; drawing needs the host.</summary>
	public class MapClass : IMap, IMapLayers, IActiveView
	{
		private readonly List<ILayer> _layers = new List<ILayer>();

		public void AddLayer(ILayer Layer) { _layers.Insert(0, Layer); }
		public void DeleteLayer(ILayer Layer) { _layers.Remove(Layer); }
		public IndexedProperty<int, ILayer> Layer { get { return new IndexedProperty<int, ILayer>(i => _layers[i]); } }
		public int LayerCount { get { return _layers.Count; } }
		public IndexedProperty<UID, bool, IEnumLayer> Layers { get { return new IndexedProperty<UID, bool, IEnumLayer>(get_Layers); } }
		public ISpatialReference SpatialReference { get; }

		/// <summary>
		/// A null UID gives every layer; otherwise the layers whose type implements the interface
		/// with that GUID. Recursive goes into group layers.
		/// </summary>
		public IEnumLayer get_Layers(UID uid, bool recursive)
		{
			var found = new List<ILayer>();
			Collect(_layers, uid == null ? (Guid?)null : new Guid(Convert.ToString(uid.Value)), recursive, found);
			return new EnumLayer(found);
		}

		public void InsertLayer(ILayer Layer, bool autoArrange, int Index) { _layers.Insert(Index, Layer); }
		public void InsertLayerInGroup(IGroupLayer toGroupLayer, ILayer Layer, bool autoArrange, int Index) { throw Host.Needed("Group layers"); }

		public void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope) { }
		public void Refresh() { }

		private static void Collect(IEnumerable<ILayer> layers, Guid? type, bool recursive, List<ILayer> found)
		{
			foreach (ILayer layer in layers)
			{
				if (type == null || layer.GetType().GetInterfaces().Any(i => i.GUID == type))
					found.Add(layer);
				var group = layer as ICompositeLayer;
				if (recursive && group != null)
					Collect(Enumerable.Range(0, group.Count).Select(group.get_Layer), type, recursive, found);
			}
		}

		private class EnumLayer : IEnumLayer
		{
			private readonly List<ILayer> _layers;
			private int _next;

			public EnumLayer(List<ILayer> layers) { _layers = layers; }

			public ILayer Next() { return _next < _layers.Count ? _layers[_next++] : null; }
			public void Reset() { _next = 0; }
		}
	}
}

namespace ESRI.ArcGIS.esriSystem
{
	/// <summary>The file names the host hands to a workspace factory.</summary>
	public class FileNamesClass : IFileNames
	{
		private readonly List<string> _names;
		private int _current = -1;

		public FileNamesClass(params string[] names) { _names = names.ToList(); }

		public bool IsDirectory() { return System.IO.Directory.Exists(_names[_current]); }

		public string Next()
		{
			if (_current + 1 >= _names.Count)
				return null;
			return _names[++_current];
		}

		/// <summary>Removes the name that Next gave last.</summary>
		public void Remove() { _names.RemoveAt(_current--); }

		public void Reset() { _current = -1; }
	}

	/// <summary>A property set that keeps the XML it is given and gives it back whole (empty path); reading single properties or paths needs the host.</summary>
	public class XmlPropertySetClass : IPropertySet, IXmlPropertySet2
	{
		private string _xml = string.Empty;

		public void GetAllProperties(out object names, out object values) { throw Host.Needed("Reading an XML property set"); }
		public object GetProperty(string name) { throw Host.Needed("Reading an XML property set"); }
		public string GetXml(string propertyPath) { return string.IsNullOrEmpty(propertyPath) ? _xml : throw Host.Needed("Reading a path of an XML property set"); }
		public void SetXml(string xml) { _xml = xml; }
	}
}
