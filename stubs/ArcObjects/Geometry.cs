// Stand-in for the host program's API (ESRI.ArcGIS.Geometry: interfaces, spatial references, envelopes), written from how src/ calls it.
using System;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;

namespace ESRI.ArcGIS.Geometry
{
	/// <summary>Something with an area.</summary>
	public interface IArea
	{
		double Area { get; }
	}

	/// <summary>Precision of a spatial reference.</summary>
	public interface IControlPrecision2
	{
		bool IsHighPrecision { set; }
	}

	/// <summary>A geometry.</summary>
	public interface IGeometry
	{
		IEnvelope Envelope { get; }
		esriGeometryType GeometryType { get; }
		bool IsEmpty { get; }
		void Project(ISpatialReference newReferenceSystem);
		void SetEmpty();
		void SnapToSpatialReference();
		ISpatialReference SpatialReference { get; set; }
	}

	/// <summary>Modelling aid: a geometry with a length.</summary>
	public interface ICurve : IGeometry
	{
		double Length { get; }
	}

	/// <summary>Enumerates vertices; the vertex index is -1 at the end.</summary>
	public interface IEnumVertex
	{
		void QueryNext(IPoint outVertex, out int partIndex, out int vertexIndex);
	}

	/// <summary>A rectangle.</summary>
	public interface IEnvelope : IGeometry
	{
		void Expand(double dx, double dy, bool asRatio);
		void PutCoords(double XMin, double YMin, double XMax, double YMax);
		void Union(IEnvelope inEnvelope);
		double XMax { get; set; }
		double XMin { get; set; }
		double YMax { get; set; }
		double YMin { get; set; }
	}

	/// <summary>A geometry made of geometries.</summary>
	public interface IGeometryCollection
	{
		int GeometryCount { get; }
		IGeometry get_Geometry(int index);
	}

	/// <summary>Writes geometries as WKB.</summary>
	public interface IGeometryFactory3
	{
		object CreateWkbVariantFromGeometry(IGeometry inGeometry);
	}

	/// <summary>Marker: a set of points (cast to IPointCollection5).</summary>
	public interface IMultipoint : IGeometry { }

	/// <summary>A point.</summary>
	public interface IPoint : IGeometry
	{
		double X { get; }
		double Y { get; }
	}

	/// <summary>The vertices of a geometry.</summary>
	public interface IPointCollection
	{
		IEnumVertex EnumVertices { get; }
		int PointCount { get; }
	}

	/// <summary>The vertices of a geometry by index.</summary>
	public interface IPointCollection5 : IPointCollection
	{
		IPoint get_Point(int i);
	}

	/// <summary>A curve of segments.</summary>
	public interface IPolycurve : ICurve
	{
		void Densify(double maxSegmentLength, double maxDeviation);
	}

	/// <summary>A polygon.</summary>
	public interface IPolygon : IPolycurve { }

	/// <summary>A polygon with exterior rings and the interior rings of each.</summary>
	public interface IPolygon4 : IPolygon
	{
		IGeometry ExteriorRingBag { get; }
		int ExteriorRingCount { get; }
		IGeometry get_InteriorRingBag(IRing exteriorRing);
		void ReverseOrientation();
		void SimplifyEx(bool a, bool b, bool c);
	}

	/// <summary>A polyline.</summary>
	public interface IPolyline : IPolycurve { }

	/// <summary>A polyline that can simplify itself.</summary>
	public interface IPolyline4 : IPolyline
	{
		void SimplifyEx(bool planarSimplify);
	}

	/// <summary>Marker: a closed ring of a polygon (cast to IPointCollection).</summary>
	public interface IRing : ICurve { }

	/// <summary>The segments of a curve.</summary>
	public interface ISegmentCollection
	{
		void HasNonLinearSegments(ref bool nonLinearSegments);
	}

	/// <summary>A spatial reference.</summary>
	public interface ISpatialReference
	{
		int FactoryCode { get; }
		void GetDomain(out double XMin, out double XMax, out double YMin, out double YMax);
		string Name { get; }
		void SetMDomain(double inMMin, double inMMax);
		void SetZDomain(double inZMin, double inZMax);
	}

	/// <summary>A spatial reference (second interface).</summary>
	public interface ISpatialReference2 : ISpatialReference { }

	/// <summary>A spatial reference (third interface).</summary>
	public interface ISpatialReference3 : ISpatialReference2 { }

	/// <summary>Modelling aid: creates coordinate systems from factory codes.</summary>
	public interface ISpatialReferenceFactory
	{
		ISpatialReference CreateGeographicCoordinateSystem(int gcsType);
		ISpatialReference CreateProjectedCoordinateSystem(int pcsType);
	}

	/// <summary>Creates spatial references from factory codes.</summary>
	public interface ISpatialReferenceFactory2 : ISpatialReferenceFactory
	{
		ISpatialReference CreateSpatialReference(int srType);
	}

	/// <summary>Creates spatial references from factory codes.</summary>
	public interface ISpatialReferenceFactory3 : ISpatialReferenceFactory2 { }

	/// <summary>Resolution of a spatial reference.</summary>
	public interface ISpatialReferenceResolution
	{
		void ConstructFromHorizon();
		void SetDefaultXYResolution();
	}

	/// <summary>Tolerance of a spatial reference.</summary>
	public interface ISpatialReferenceTolerance
	{
		void SetDefaultXYTolerance();
	}

	/// <summary>Topological operations.</summary>
	public interface ITopologicalOperator
	{
		bool IsSimple { get; }
		void Simplify();
	}

	/// <summary>Topological operations (second interface).</summary>
	public interface ITopologicalOperator2 : ITopologicalOperator
	{
		bool IsKnownSimple { set; }
	}

	/// <summary>Topological operations (third interface).</summary>
	public interface ITopologicalOperator3 : ITopologicalOperator2 { }

	/// <summary>Topological operations (fourth interface).</summary>
	public interface ITopologicalOperator4 : ITopologicalOperator3 { }

	/// <summary>Marker: an unknown coordinate system.</summary>
	public interface IUnknownCoordinateSystem : ISpatialReference { }

	/// <summary>Reads a geometry from WKB.</summary>
	public interface IWkb
	{
		void ImportFromWkb(ref int byteCount, ref byte first);
	}

	/// <summary>Coclass interface of PointClass.</summary>
	public interface Point : IPoint { }

	/// <summary>Coclass interface: <c>new SpatialReferenceEnvironment()</c> makes a SpatialReferenceEnvironmentClass.</summary>
	[ComImport, Guid("7B4B8A2C-3F1E-4C55-9D0A-6E2B1C9F4A11"), CoClass(typeof(SpatialReferenceEnvironmentClass))]
	public interface SpatialReferenceEnvironment : ISpatialReferenceFactory3 { }

	/// <summary>Coclass interface: <c>new UnknownCoordinateSystem()</c> makes an UnknownCoordinateSystemClass.</summary>
	[ComImport, Guid("0C5A9E3D-8B6F-4D27-A1E4-3F7D2B8C5E22"), CoClass(typeof(UnknownCoordinateSystemClass))]
	public interface UnknownCoordinateSystem : IUnknownCoordinateSystem { }

	/// <summary>
	/// A coordinate system made from a factory code. Its name comes from the esriSR* enum member
	/// with that code; its XY domain starts at a default for its kind and can be changed.
	/// </summary>
	public class CoordinateSystemStandIn : ISpatialReference3, IControlPrecision2, ISpatialReferenceResolution, ISpatialReferenceTolerance
	{
		private const double ProjectedExtent = 21000000;
		private readonly bool _geographic;
		private readonly double[] _xy = new double[4];
		private readonly double[] _zm = { double.NaN, double.NaN, double.NaN, double.NaN };

		internal CoordinateSystemStandIn(int factoryCode, string name, bool geographic)
		{
			FactoryCode = factoryCode;
			Name = name;
			_geographic = geographic;
			ConstructFromHorizon();
		}

		public int FactoryCode { get; }
		public string Name { get; }
		public bool IsHighPrecision { set { } }

		public void GetDomain(out double XMin, out double XMax, out double YMin, out double YMax)
		{
			XMin = _xy[0]; XMax = _xy[1]; YMin = _xy[2]; YMax = _xy[3];
		}

		/// <summary>Sets the XY domain.</summary>
		private void SetDomain(double XMin, double XMax, double YMin, double YMax)
		{
			_xy[0] = XMin; _xy[1] = XMax; _xy[2] = YMin; _xy[3] = YMax;
		}

		public void SetZDomain(double inZMin, double inZMax) { _zm[0] = inZMin; _zm[1] = inZMax; }
		public void SetMDomain(double inMMin, double inMMax) { _zm[2] = inMMin; _zm[3] = inMMax; }

		/// <summary>Resets the XY domain to the default for the kind: longitude/latitude for a geographic system, ±21,000,000 otherwise.</summary>
		public void ConstructFromHorizon()
		{
			if (_geographic) SetDomain(-180, 180, -90, 90);
			else SetDomain(-ProjectedExtent, ProjectedExtent, -ProjectedExtent, ProjectedExtent);
		}

		/// <summary>No-op: the stand-in keeps full double precision, so there is no resolution to set.</summary>
		public void SetDefaultXYResolution() { }

		/// <summary>No-op: the stand-in compares coordinates exactly, so there is no tolerance to set.</summary>
		public void SetDefaultXYTolerance() { }
	}

	/// <summary>The unknown coordinate system: factory code 0.</summary>
	public class UnknownCoordinateSystemClass : CoordinateSystemStandIn, UnknownCoordinateSystem
	{
		public UnknownCoordinateSystemClass() : base(0, "Unknown", false) { }
	}

	/// <summary>
	/// Creates coordinate systems for the codes of the esriSR* enums: geographic codes from the
	/// GeoCS enums, projected codes from the ProjCS enums. Any other code throws ArgumentException.
	/// </summary>
	public class SpatialReferenceEnvironmentClass : SpatialReferenceEnvironment
	{
		private static readonly Type[] GeographicEnums = { typeof(esriSRGeoCSType), typeof(esriSRGeoCS2Type), typeof(esriSRGeoCS3Type) };
		private static readonly Type[] ProjectedEnums = { typeof(esriSRProjCSType), typeof(esriSRProjCS2Type), typeof(esriSRProjCS3Type), typeof(esriSRProjCS4Type) };

		public ISpatialReference CreateGeographicCoordinateSystem(int gcsType) { return Create(gcsType, GeographicEnums, true); }
		public ISpatialReference CreateProjectedCoordinateSystem(int pcsType) { return Create(pcsType, ProjectedEnums, false); }

		public ISpatialReference CreateSpatialReference(int srType)
		{
			return NameOf(srType, GeographicEnums) != null ? CreateGeographicCoordinateSystem(srType) : CreateProjectedCoordinateSystem(srType);
		}

		private static ISpatialReference Create(int code, Type[] enums, bool geographic)
		{
			string name = NameOf(code, enums);
			if (name == null)
				throw new ArgumentException("The stand-in knows no " + (geographic ? "geographic" : "projected") + " coordinate system with code " + code + ".");
			return new CoordinateSystemStandIn(code, name, geographic);
		}

		/// <summary>The enum member name without its "esriSR…_" prefix, or null.</summary>
		private static string NameOf(int code, Type[] enums)
		{
			foreach (Type t in enums)
			{
				string member = Enum.GetName(t, code);
				if (member != null)
					return member.Substring(member.IndexOf('_') + 1);
			}
			return null;
		}
	}

	/// <summary>
	/// A rectangle. It is empty until all four coordinates are set (an empty one reads NaN).
	/// Area is width × height.
	/// </summary>
	public class EnvelopeClass : IEnvelope, IArea, IClone
	{
		private double _xMin = double.NaN, _yMin = double.NaN, _xMax = double.NaN, _yMax = double.NaN;

		public double XMin { get { return _xMin; } set { _xMin = value; } }
		public double YMin { get { return _yMin; } set { _yMin = value; } }
		public double XMax { get { return _xMax; } set { _xMax = value; } }
		public double YMax { get { return _yMax; } set { _yMax = value; } }
		public ISpatialReference SpatialReference { get; set; }

		public bool IsEmpty { get { return double.IsNaN(_xMin) || double.IsNaN(_yMin) || double.IsNaN(_xMax) || double.IsNaN(_yMax); } }
		public esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryEnvelope; } }
		public IEnvelope Envelope { get { return (IEnvelope)Clone(); } }
		public double Area { get { return IsEmpty ? 0 : (_xMax - _xMin) * (_yMax - _yMin); } }

		public void PutCoords(double XMin, double YMin, double XMax, double YMax)
		{
			_xMin = XMin; _yMin = YMin; _xMax = XMax; _yMax = YMax;
		}

		public void SetEmpty() { PutCoords(double.NaN, double.NaN, double.NaN, double.NaN); }

		/// <summary>Grows each side by dx, dy; with asRatio, scales width and height by dx, dy about the centre.</summary>
		public void Expand(double dx, double dy, bool asRatio)
		{
			if (IsEmpty) return;
			if (asRatio)
			{
				dx = (_xMax - _xMin) * (dx - 1) / 2;
				dy = (_yMax - _yMin) * (dy - 1) / 2;
			}
			PutCoords(_xMin - dx, _yMin - dy, _xMax + dx, _yMax + dy);
		}

		public void Union(IEnvelope inEnvelope)
		{
			if (inEnvelope == null || inEnvelope.IsEmpty) return;
			if (IsEmpty)
				PutCoords(inEnvelope.XMin, inEnvelope.YMin, inEnvelope.XMax, inEnvelope.YMax);
			else
				PutCoords(Math.Min(_xMin, inEnvelope.XMin), Math.Min(_yMin, inEnvelope.YMin), Math.Max(_xMax, inEnvelope.XMax), Math.Max(_yMax, inEnvelope.YMax));
		}

		public void Project(ISpatialReference newReferenceSystem) { SpatialReference = Projection.Tag(SpatialReference, newReferenceSystem); }

		/// <summary>No-op: the stand-in keeps full double precision.</summary>
		public void SnapToSpatialReference() { }

		public IClone Clone() { return (IClone)MemberwiseClone(); }
	}

	/// <summary>Writes stand-in geometries as WKB (2D, little-endian; polylines and polygons always as multi-geometries).</summary>
	public class GeometryEnvironmentClass : IGeometryFactory3
	{
		public object CreateWkbVariantFromGeometry(IGeometry inGeometry)
		{
			if (!(inGeometry is GeometryStandIn g))
				throw new ArgumentException("Only stand-in geometries can be written as WKB.", nameof(inGeometry));
			return new NetTopologySuite.IO.WKBWriter().Write(g.ToNts());
		}
	}

	/// <summary>Projection rules of the stand-in, which cannot transform coordinates.</summary>
	internal static class Projection
	{
		/// <summary>
		/// The spatial reference a geometry has after Project: the target, when the geometry had
		/// none, an unknown one (code 0) or one with the target's code. Anything else would move
		/// coordinates and needs the host.
		/// </summary>
		internal static ISpatialReference Tag(ISpatialReference current, ISpatialReference target)
		{
			if (target == null) throw new ArgumentNullException(nameof(target));
			if (current == null || current.FactoryCode == 0 || current.FactoryCode == target.FactoryCode)
				return target;
			throw Host.Needed("Projecting between coordinate systems");
		}
	}

	/// <summary>Geometry types. Envelope, Path, Ring and Bag are the types of the stand-in's envelopes, polyline parts, polygon rings and ring bags.</summary>
	public enum esriGeometryType
	{
		esriGeometryNull = 0,
		esriGeometryPoint = 1,
		esriGeometryMultipoint = 2,
		esriGeometryPolyline = 3,
		esriGeometryPolygon = 4,
		esriGeometryMultiPatch = 5,
		esriGeometryAny = 6,
		esriGeometryEnvelope = 7,
		esriGeometryPath = 8,
		esriGeometryRing = 9,
		esriGeometryBag = 10
	}

	/// <summary>Geographic coordinate system codes (no member is named in src).</summary>
	public enum esriSRGeoCSType
	{
		esriSRGeoCS_WGS1984 = 4326,
		esriSRGeoCS_NAD1983 = 4269
	}

	/// <summary>Geographic coordinate system codes (second set).</summary>
	public enum esriSRGeoCS2Type
	{
		esriSRGeoCS_ETRS1989 = 4258
	}

	/// <summary>Geographic coordinate system codes (third set).</summary>
	public enum esriSRGeoCS3Type
	{
		esriSRGeoCS_GDA1994 = 4283
	}

	/// <summary>Projected coordinate system codes (no member is named in src).</summary>
	public enum esriSRProjCSType
	{
		esriSRProjCS_BritishNationalGrid = 27700,
		esriSRProjCS_WebMercator = 3857
	}

	/// <summary>Projected coordinate system codes (second set).</summary>
	public enum esriSRProjCS2Type
	{
		esriSRProjCS_WGS1984_UTM_Zone30N = 32630
	}

	/// <summary>Projected coordinate system codes (third set).</summary>
	public enum esriSRProjCS3Type
	{
		esriSRProjCS_RGF1993_Lambert93 = 2154
	}

	/// <summary>Projected coordinate system codes (fourth set).</summary>
	public enum esriSRProjCS4Type
	{
		esriSRProjCS_ETRS1989_UTM_Zone30N = 25830
	}
}
