// Stand-in for the host program's API (ESRI.ArcGIS.Carto), written from how src/ calls it.
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using ESRI.ArcGIS.Geodatabase;
using ESRI.ArcGIS.Geometry;

namespace ESRI.ArcGIS.Carto
{
	/// <summary>The drawing view of a map.</summary>
	public interface IActiveView
	{
		void PartialRefresh(esriViewDrawPhase phase, object data, IEnvelope envelope);
		void Refresh();
	}

	/// <summary>A layer made of layers.</summary>
	public interface ICompositeLayer
	{
		int Count { get; }
		ILayer get_Layer(int Index);
	}

	/// <summary>A layer with a data source.</summary>
	public interface IDataLayer2
	{
		IName DataSourceName { get; }
	}

	/// <summary>Joins a relationship class to a layer for display.</summary>
	public interface IDisplayRelationshipClass
	{
		void DisplayRelationshipClass(object relClass, esriJoinType JoinType);
	}

	/// <summary>An enumeration of layers; Next returns null at the end.</summary>
	public interface IEnumLayer
	{
		ILayer Next();
		void Reset();
	}

	/// <summary>A map layer.</summary>
	public interface ILayer
	{
		IEnvelope AreaOfInterest { get; }
		string Name { get; set; }
		bool Valid { get; }
		bool Visible { set; }
	}

	/// <summary>A layer showing a feature class (its GUID is the UID filter for feature layers, esri.md §2.8).</summary>
	[Guid("40A9E885-5533-11d0-98BE-00805F7CED21")]
	public interface IFeatureLayer : ILayer
	{
		IFeatureClass FeatureClass { get; set; }
		IFeatureCursor Search(IQueryFilter queryFilter, bool recycling);
	}

	/// <summary>Definition query and relationship of a feature layer.</summary>
	public interface IFeatureLayerDefinition
	{
		string DefinitionExpression { set; }
		ISelectionSet DefinitionSelectionSet { get; }
		object RelationshipClass { get; }
	}

	/// <summary>Marker: draws the features of a layer.</summary>
	public interface IFeatureRenderer { }

	/// <summary>The selection of a feature layer.</summary>
	public interface IFeatureSelection
	{
		void Clear();
		void SelectFeatures(IQueryFilter Filter, esriSelectionResultEnum Method, bool justOne);
		ISelectionSet SelectionSet { get; }
	}

	/// <summary>A feature layer with a renderer (its GUID is a UID filter, esri.md §2.8).</summary>
	[Guid("E156D7E5-22AF-11D3-9F99-00C04F6BC78E")]
	public interface IGeoFeatureLayer : IFeatureLayer
	{
		IFeatureRenderer Renderer { get; set; }
	}

	/// <summary>Marker: a group of layers (members through ICompositeLayer).</summary>
	public interface IGroupLayer : ILayer { }

	/// <summary>A layer file on disk.</summary>
	public interface ILayerFile
	{
		void Close();
		ILayer Layer { get; }
		void Open(string Filename);
	}

	/// <summary>A map.</summary>
	public interface IMap
	{
		void AddLayer(ILayer Layer);
		void DeleteLayer(ILayer Layer);
		IndexedProperty<int, ILayer> Layer { get; }
		int LayerCount { get; }
		IndexedProperty<UID, bool, IEnumLayer> Layers { get; }
		IEnumLayer get_Layers(UID uid, bool recursive);
		ISpatialReference SpatialReference { get; }
	}

	/// <summary>Inserts layers into a map.</summary>
	public interface IMapLayers
	{
		void InsertLayer(ILayer Layer, bool autoArrange, int Index);
		void InsertLayerInGroup(IGroupLayer toGroupLayer, ILayer Layer, bool autoArrange, int Index);
	}

	/// <summary>Modelling aid: the maps of a document.</summary>
	public interface IMaps
	{
		int Count { get; }
		IMap this[int Index] { get; }
	}

	/// <summary>
	/// A feature layer that keeps what is read of it. Dataset members come from its feature class;
	/// selection and definition-query work need the host.
	/// </summary>
	public class FeatureLayerClass : IGeoFeatureLayer, IFeatureSelection, IFeatureLayerDefinition, IDisplayRelationshipClass,
		IDataset, IGeoDataset, ITable, IDataLayer2
	{
		private string _definitionExpression;

		/// <summary>Layer name (public for WPF binding).</summary>
		public string Name { get; set; }
		public IFeatureClass FeatureClass { get; set; }
		public IFeatureRenderer Renderer { get; set; }
		public bool Visible { set { } }
		public bool Valid { get { return FeatureClass != null; } }
		public IEnvelope AreaOfInterest { get { return (FeatureClass as IGeoDataset)?.Extent; } }

		public IFeatureCursor Search(IQueryFilter queryFilter, bool recycling)
		{
			if (!string.IsNullOrEmpty(_definitionExpression))
				throw Host.Needed("Applying a definition query");
			return FeatureClass.Search(queryFilter, recycling);
		}

		public void Clear() { throw Host.Needed("Feature selection"); }
		public void SelectFeatures(IQueryFilter Filter, esriSelectionResultEnum Method, bool justOne) { throw Host.Needed("Feature selection"); }
		public ISelectionSet SelectionSet { get { throw Host.Needed("Feature selection"); } }

		public string DefinitionExpression { set { _definitionExpression = value; } }
		public ISelectionSet DefinitionSelectionSet { get { throw Host.Needed("Feature selection"); } }
		public object RelationshipClass { get; private set; }
		public void DisplayRelationshipClass(object relClass, esriJoinType JoinType) { RelationshipClass = relClass; }

		string IDataset.Category { get { return (FeatureClass as IDataset)?.Category; } }
		string IDataset.Name { get { return (FeatureClass as IDataset)?.Name; } }
		IWorkspace IDataset.Workspace { get { return (FeatureClass as IDataset)?.Workspace; } }
		IEnvelope IGeoDataset.Extent { get { return (FeatureClass as IGeoDataset)?.Extent; } }
		ISpatialReference IGeoDataset.SpatialReference { get { return (FeatureClass as IGeoDataset)?.SpatialReference; } }
		IFields ITable.Fields { get { return FeatureClass?.Fields; } }

		/// <summary>Name of the layer's data source; none without the host.</summary>
		public IName DataSourceName { get; }
	}

	/// <summary>A layer file; reading one needs the host.</summary>
	public class LayerFileClass : ILayerFile
	{
		public void Close() { }
		public ILayer Layer { get; }
		public void Open(string Filename) { throw Host.Needed("Reading a layer file"); }
	}

	/// <summary>Join types.</summary>
	public enum esriJoinType
	{
		esriLeftInnerJoin = 1
	}

	/// <summary>Drawing phases.</summary>
	public enum esriViewDrawPhase
	{
		esriViewGraphics = 1
	}
}
