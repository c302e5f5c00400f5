// Stand-in for the host program's API (ESRI.ArcGIS.Catalog, ESRI.ArcGIS.CatalogUI, ESRI.ArcGIS.DataSourcesGDB), written from how src/ calls it.
using System.Collections.Generic;
using ESRI.ArcGIS.Catalog;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;

namespace ESRI.ArcGIS.Catalog
{
	/// <summary>An enumeration of catalog objects; Next returns null at the end.</summary>
	public interface IEnumGxObject
	{
		IGxObject Next();
	}

	/// <summary>A catalog object.</summary>
	public interface IGxObject
	{
		string Category { get; }
		string FullName { get; }
		IName InternalObjectName { get; }
		bool IsValid { get; }
	}

	/// <summary>Modelling aid: a filter for the catalog dialog.</summary>
	public interface IGxObjectFilter { }

	/// <summary>Filter showing layer files.</summary>
	public class GxFilterLayersClass : IGxObjectFilter { }
}

namespace ESRI.ArcGIS.CatalogUI
{
	/// <summary>The catalog browse dialog.</summary>
	public interface IGxDialog
	{
		bool AllowMultiSelect { set; }
		bool DoModalOpen(int parentWindow, out IEnumGxObject selection);
		bool RememberLocation { set; }
		string Title { set; }
	}

	/// <summary>The filters of a catalog dialog.</summary>
	public interface IGxObjectFilterCollection
	{
		void AddFilter(IGxObjectFilter filter, bool defaultFilter);
	}

	/// <summary>The spatial reference dialog.</summary>
	public interface ISpatialReferenceDialog
	{
		object DoModalCreate(bool a, bool b, bool c, int hWnd);
	}

	/// <summary>Coclass interface of SpatialReferenceDialogClass.</summary>
	public interface SpatialReferenceDialog : ISpatialReferenceDialog { }

	/// <summary>Catalog dialog: keeps its filters; showing it needs the host.</summary>
	public class GxDialogClass : IGxDialog, IGxObjectFilterCollection
	{
		private readonly List<IGxObjectFilter> _filters = new List<IGxObjectFilter>();

		public bool AllowMultiSelect { set { } }
		public bool RememberLocation { set { } }
		public string Title { set { } }

		public bool DoModalOpen(int parentWindow, out IEnumGxObject selection) { throw Host.Needed("The catalog dialog"); }

		public void AddFilter(IGxObjectFilter filter, bool defaultFilter)
		{
			if (defaultFilter) _filters.Insert(0, filter); else _filters.Add(filter);
		}
	}

	/// <summary>Filter showing feature classes.</summary>
	public class GxFilterFeatureClassesClass : IGxObjectFilter { }

	/// <summary>Spatial reference dialog; showing it needs the host.</summary>
	public class SpatialReferenceDialogClass : SpatialReferenceDialog
	{
		public object DoModalCreate(bool a, bool b, bool c, int hWnd) { throw Host.Needed("The spatial reference dialog"); }
	}
}

namespace ESRI.ArcGIS.DataSourcesGDB
{
	/// <summary>Modelling aid: a factory of scratch workspaces.</summary>
	public interface IScratchWorkspaceFactory
	{
		IWorkspace CreateNewScratchWorkspace();
	}

	/// <summary>Modelling aid: a factory that creates workspaces.</summary>
	public interface IWorkspaceFactory2
	{
		IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd);
	}

	/// <summary>Coclass interface of FileGDBScratchWorkspaceFactoryClass.</summary>
	public interface FileGDBScratchWorkspaceFactory : IScratchWorkspaceFactory { }

	/// <summary>Coclass interface of InMemoryWorkspaceFactoryClass.</summary>
	public interface InMemoryWorkspaceFactory : IWorkspaceFactory2 { }

	/// <summary>Coclass interface of ScratchWorkspaceFactoryClass.</summary>
	public interface ScratchWorkspaceFactory : IScratchWorkspaceFactory { }

	/// <summary>File geodatabase scratch workspaces need the host.</summary>
	public class FileGDBScratchWorkspaceFactoryClass : FileGDBScratchWorkspaceFactory
	{
		public IWorkspace CreateNewScratchWorkspace() { throw Host.Needed("A scratch workspace"); }
	}

	/// <summary>In-memory workspaces need the host.</summary>
	public class InMemoryWorkspaceFactoryClass : InMemoryWorkspaceFactory
	{
		public IWorkspaceName Create(string parentDirectory, string Name, IPropertySet ConnectionProperties, int hWnd) { throw Host.Needed("An in-memory workspace"); }
	}

	/// <summary>Scratch workspaces need the host.</summary>
	public class ScratchWorkspaceFactoryClass : ScratchWorkspaceFactory
	{
		public IWorkspace CreateNewScratchWorkspace() { throw Host.Needed("A scratch workspace"); }
	}
}
