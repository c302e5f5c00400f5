// Stand-in for the host program's API (ESRI.ArcGIS.Geometry: points, multipoints, polylines, polygons), written from how src/ calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ESRI.ArcGIS.esriSystem;
using NetTopologySuite.IO;
using Nts = NetTopologySuite.Geometries;

namespace ESRI.ArcGIS.Geometry
{
	/// <summary>
	/// Stand-in geometry: one object holding a point, a multipoint, a polyline (paths) or a polygon
	/// (exterior rings, each with its interior rings), XY only. GeometryType follows the content,
	/// so importing WKB may turn the object into another kind. Conventions of the stand-in:
	/// Area is signed, positive when exterior rings run clockwise and interior rings
	/// counter-clockwise, as in the host; "simple" means no repeated consecutive vertices, no degenerate parts, no
	/// duplicate points, and for polygons a valid shape in that orientation. All segments are
	/// straight and coordinates keep full double precision.
	/// </summary>
	public abstract class GeometryStandIn : IPoint, IMultipoint, IPolyline4, IPolygon4, IPointCollection5, IGeometryCollection,
		ITopologicalOperator4, ISegmentCollection, IArea, IWkb, IClone
	{
		private esriGeometryType _type;
		private List<Nts.Coordinate> _points = new List<Nts.Coordinate>();
		private List<PathClass> _paths = new List<PathClass>();
		private List<RingClass> _rings = new List<RingClass>();

		protected GeometryStandIn(esriGeometryType type) { _type = type; }

		public esriGeometryType GeometryType { get { return _type; } }
		public ISpatialReference SpatialReference { get; set; }
		public bool IsEmpty { get { return _points.Count == 0 && _paths.Count == 0 && _rings.Count == 0; } }
		public IEnvelope Envelope { get { return CoordMath.Bounds(Parts().SelectMany(p => p), SpatialReference); } }

		public void SetEmpty()
		{
			_points.Clear();
			_paths.Clear();
			_rings.Clear();
		}

		public void Project(ISpatialReference newReferenceSystem) { SpatialReference = Projection.Tag(SpatialReference, newReferenceSystem); }

		/// <summary>No-op: coordinates keep full double precision.</summary>
		public void SnapToSpatialReference() { }

		#region Point

		public double X { get { return PointCoordinate().X; } }
		public double Y { get { return PointCoordinate().Y; } }

		private Nts.Coordinate PointCoordinate()
		{
			if (_type != esriGeometryType.esriGeometryPoint)
				throw new InvalidOperationException("The geometry is a " + _type + ", not a point.");
			return _points.Count == 0 ? new Nts.Coordinate(double.NaN, double.NaN) : _points[0];
		}

		/// <summary>Makes this a point at x, y.</summary>
		internal void PutPoint(double x, double y)
		{
			SetEmpty();
			_type = esriGeometryType.esriGeometryPoint;
			_points.Add(new Nts.Coordinate(x, y));
		}

		#endregion

		#region Vertices and parts

		/// <summary>The vertex lists: all points as one part, each path, or each exterior ring followed by its interior rings.</summary>
		private List<List<Nts.Coordinate>> Parts()
		{
			if (_type == esriGeometryType.esriGeometryPolyline)
				return _paths.Select(p => p.Coords).ToList();
			if (_type == esriGeometryType.esriGeometryPolygon)
				return AllRings().Select(r => r.Coords).ToList();
			return new List<List<Nts.Coordinate>> { _points };
		}

		private IEnumerable<RingClass> AllRings()
		{
			return _rings.SelectMany(r => new[] { r }.Concat(r.Holes));
		}

		public int PointCount { get { return Parts().Sum(p => p.Count); } }
		public IEnumVertex EnumVertices { get { return new VertexEnumerator(Parts()); } }

		public IPoint get_Point(int i)
		{
			Nts.Coordinate c = Parts().SelectMany(p => p).ElementAt(i);
			var point = new PointClass { SpatialReference = SpatialReference };
			point.PutPoint(c.X, c.Y);
			return point;
		}

		/// <summary>The parts: paths of a polyline, rings of a polygon (as in Parts), points of a multipoint.</summary>
		public int GeometryCount
		{
			get
			{
				switch (_type)
				{
					case esriGeometryType.esriGeometryPolyline: return _paths.Count;
					case esriGeometryType.esriGeometryPolygon: return AllRings().Count();
					case esriGeometryType.esriGeometryMultipoint: return _points.Count;
					default: return 0;
				}
			}
		}

		public IGeometry get_Geometry(int index)
		{
			switch (_type)
			{
				case esriGeometryType.esriGeometryPolyline: return WithReference(_paths[index]);
				case esriGeometryType.esriGeometryPolygon: return WithReference(AllRings().ElementAt(index));
				case esriGeometryType.esriGeometryMultipoint: return get_Point(index);
				default: throw new ArgumentOutOfRangeException(nameof(index), "A " + _type + " has no parts.");
			}
		}

		private IGeometry WithReference(PointSequence part)
		{
			part.SpatialReference = SpatialReference;
			return part;
		}

		#endregion

		#region Curves and polygons

		/// <summary>Total length of the paths or of all rings; 0 for points.</summary>
		public double Length { get { return _type == esriGeometryType.esriGeometryPoint || _type == esriGeometryType.esriGeometryMultipoint ? 0 : Parts().Sum(CoordMath.Length); } }

		/// <summary>Signed area of all rings (clockwise positive); 0 for other kinds.</summary>
		public double Area { get { return _type == esriGeometryType.esriGeometryPolygon ? AllRings().Sum(r => CoordMath.SignedArea(r.Coords)) : 0; } }

		public IGeometry ExteriorRingBag { get { return new GeometryBagClass(_rings.Select(WithReference), SpatialReference); } }
		public int ExteriorRingCount { get { return _rings.Count; } }

		public IGeometry get_InteriorRingBag(IRing exteriorRing)
		{
			var ring = exteriorRing as RingClass;
			if (ring == null || !_rings.Contains(ring))
				throw new ArgumentException("The ring is not an exterior ring of this polygon.", nameof(exteriorRing));
			return new GeometryBagClass(ring.Holes.Select(WithReference), SpatialReference);
		}

		/// <summary>Reverses the vertex order of every ring and path.</summary>
		public void ReverseOrientation()
		{
			foreach (List<Nts.Coordinate> part in Parts())
				if (part != _points) part.Reverse();
		}

		/// <summary>No-op: all segments are straight.</summary>
		public void Densify(double maxSegmentLength, double maxDeviation) { }

		public void HasNonLinearSegments(ref bool nonLinearSegments) { nonLinearSegments = false; }

		#endregion

		#region Simplify

		/// <summary>IsSimple is always computed from the content, so this hint is not kept.</summary>
		public bool IsKnownSimple { set { } }

		public bool IsSimple
		{
			get
			{
				var simple = (GeometryStandIn)Clone();
				simple.Simplify();
				return simple.SameContent(this);
			}
		}

		public void SimplifyEx(bool planarSimplify) { Simplify(); }
		public void SimplifyEx(bool a, bool b, bool c) { Simplify(); }

		/// <summary>
		/// Removes repeated consecutive vertices and duplicate points, drops paths under 2 vertices,
		/// repairs an invalid polygon with NetTopologySuite's GeometryFixer and orients rings
		/// (exterior clockwise, interior counter-clockwise).
		/// </summary>
		public void Simplify()
		{
			switch (_type)
			{
				case esriGeometryType.esriGeometryMultipoint:
					_points = _points.Distinct().ToList();
					break;
				case esriGeometryType.esriGeometryPolyline:
					foreach (PathClass path in _paths)
						path.Coords = CoordMath.WithoutRepeats(path.Coords);
					_paths.RemoveAll(p => p.Coords.Count < 2);
					break;
				case esriGeometryType.esriGeometryPolygon:
					SimplifyPolygon();
					break;
			}
		}

		private void SimplifyPolygon()
		{
			var f = Nts.GeometryFactory.Default;
			var polygons = new List<Nts.Polygon>();
			foreach (RingClass exterior in _rings)
			{
				Nts.LinearRing shell = CoordMath.ToRing(exterior.Coords, f);
				if (shell == null) continue;
				polygons.Add(f.CreatePolygon(shell, exterior.Holes.Select(h => CoordMath.ToRing(h.Coords, f)).Where(h => h != null).ToArray()));
			}
			Nts.Geometry g = f.CreateMultiPolygon(polygons.ToArray());
			if (!g.IsValid)
				g = NetTopologySuite.Geometries.Utilities.GeometryFixer.Fix(g);

			_rings.Clear();
			for (int i = 0; i < g.NumGeometries; i++)
			{
				if (!(g.GetGeometryN(i) is Nts.Polygon polygon) || polygon.IsEmpty) continue;
				var exterior = new RingClass(CoordMath.Oriented(polygon.ExteriorRing.Coordinates, false));
				foreach (Nts.LineString hole in polygon.InteriorRings)
					exterior.Holes.Add(new RingClass(CoordMath.Oriented(hole.Coordinates, true)));
				_rings.Add(exterior);
			}
		}

		private bool SameContent(GeometryStandIn other)
		{
			List<List<Nts.Coordinate>> a = Parts(), b = other.Parts();
			return _type == other._type && ExteriorRingCount == other.ExteriorRingCount && a.Count == b.Count
				&& a.Zip(b, (x, y) => x.SequenceEqual(y)).All(same => same);
		}

		#endregion

		#region WKB and copies

		/// <summary>Reads byteCount bytes of WKB starting at first (Z and M are dropped) and takes that geometry's kind and content.</summary>
		public unsafe void ImportFromWkb(ref int byteCount, ref byte first)
		{
			var bytes = new byte[byteCount];
			fixed (byte* p = &first)
				Marshal.Copy((IntPtr)p, bytes, 0, byteCount);
			Load(new WKBReader().Read(bytes));
		}

		private void Load(Nts.Geometry g)
		{
			esriGeometryType type;
			var points = new List<Nts.Coordinate>();
			var paths = new List<PathClass>();
			var rings = new List<RingClass>();
			switch (g)
			{
				case Nts.Point _:
				case Nts.MultiPoint _:
					type = g is Nts.Point ? esriGeometryType.esriGeometryPoint : esriGeometryType.esriGeometryMultipoint;
					points.AddRange(Components(g).Where(p => !p.IsEmpty).Select(p => CoordMath.XY(p.Coordinate)));
					break;
				case Nts.LineString _:
				case Nts.MultiLineString _:
					type = esriGeometryType.esriGeometryPolyline;
					paths.AddRange(Components(g).Where(l => !l.IsEmpty).Select(l => new PathClass(l.Coordinates.Select(CoordMath.XY).ToList())));
					break;
				case Nts.Polygon _:
				case Nts.MultiPolygon _:
					type = esriGeometryType.esriGeometryPolygon;
					foreach (Nts.Polygon polygon in Components(g).Where(p => !p.IsEmpty).Cast<Nts.Polygon>())
					{
						var exterior = new RingClass(polygon.ExteriorRing.Coordinates.Select(CoordMath.XY).ToList());
						foreach (Nts.LineString hole in polygon.InteriorRings)
							exterior.Holes.Add(new RingClass(hole.Coordinates.Select(CoordMath.XY).ToList()));
						rings.Add(exterior);
					}
					break;
				default:
					throw new NotSupportedException("The stand-in has no geometry kind for a " + g.GeometryType + ".");
			}
			_type = type;
			_points = points;
			_paths = paths;
			_rings = rings;
		}

		private static IEnumerable<Nts.Geometry> Components(Nts.Geometry g)
		{
			for (int i = 0; i < g.NumGeometries; i++)
				yield return g.GetGeometryN(i);
		}

		/// <summary>The content as a NetTopologySuite geometry; polylines and polygons always as multi-geometries.</summary>
		internal Nts.Geometry ToNts()
		{
			var f = Nts.GeometryFactory.Default;
			switch (_type)
			{
				case esriGeometryType.esriGeometryPoint:
					return _points.Count == 0 ? f.CreatePoint() : f.CreatePoint(_points[0].Copy());
				case esriGeometryType.esriGeometryMultipoint:
					return f.CreateMultiPointFromCoords(_points.Select(c => c.Copy()).ToArray());
				case esriGeometryType.esriGeometryPolyline:
					return f.CreateMultiLineString(_paths.Select(p => f.CreateLineString(p.Coords.Select(c => c.Copy()).ToArray())).ToArray());
				case esriGeometryType.esriGeometryPolygon:
					return f.CreateMultiPolygon(_rings.Select(r => f.CreatePolygon(
						f.CreateLinearRing(r.Coords.Select(c => c.Copy()).ToArray()),
						r.Holes.Select(h => f.CreateLinearRing(h.Coords.Select(c => c.Copy()).ToArray())).ToArray())).ToArray());
				default:
					throw new NotSupportedException("A " + _type + " cannot be written as WKB.");
			}
		}

		/// <summary>A deep copy, keeping the spatial reference.</summary>
		public IClone Clone()
		{
			var copy = (GeometryStandIn)MemberwiseClone();
			copy._points = _points.Select(c => c.Copy()).ToList();
			copy._paths = _paths.Select(p => new PathClass(p.Coords.Select(c => c.Copy()).ToList())).ToList();
			copy._rings = _rings.Select(r => r.Copy()).ToList();
			return copy;
		}

		#endregion
	}

	/// <summary>A point (see GeometryStandIn).</summary>
	public class PointClass : GeometryStandIn, Point
	{
		public PointClass() : base(esriGeometryType.esriGeometryPoint) { }
	}

	/// <summary>A multipoint (see GeometryStandIn).</summary>
	public class MultipointClass : GeometryStandIn
	{
		public MultipointClass() : base(esriGeometryType.esriGeometryMultipoint) { }
	}

	/// <summary>A polyline (see GeometryStandIn).</summary>
	public class PolylineClass : GeometryStandIn
	{
		public PolylineClass() : base(esriGeometryType.esriGeometryPolyline) { }
	}

	/// <summary>A polygon (see GeometryStandIn).</summary>
	public class PolygonClass : GeometryStandIn
	{
		public PolygonClass() : base(esriGeometryType.esriGeometryPolygon) { }
	}

	/// <summary>A vertex list that is a part of a polyline or polygon.</summary>
	internal abstract class PointSequence : ICurve, IPointCollection
	{
		internal List<Nts.Coordinate> Coords;

		protected PointSequence(List<Nts.Coordinate> coords) { Coords = coords; }

		public abstract esriGeometryType GeometryType { get; }
		public ISpatialReference SpatialReference { get; set; }
		public IEnvelope Envelope { get { return CoordMath.Bounds(Coords, SpatialReference); } }
		public bool IsEmpty { get { return Coords.Count == 0; } }
		public double Length { get { return CoordMath.Length(Coords); } }
		public int PointCount { get { return Coords.Count; } }
		public IEnumVertex EnumVertices { get { return new VertexEnumerator(new List<List<Nts.Coordinate>> { Coords }); } }

		public void SetEmpty() { Coords.Clear(); }
		public void Project(ISpatialReference newReferenceSystem) { SpatialReference = Projection.Tag(SpatialReference, newReferenceSystem); }
		public void SnapToSpatialReference() { }
	}

	/// <summary>A path of a polyline.</summary>
	internal sealed class PathClass : PointSequence
	{
		internal PathClass(List<Nts.Coordinate> coords) : base(coords) { }
		public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryPath; } }
	}

	/// <summary>A closed ring of a polygon; an exterior ring holds its interior rings.</summary>
	internal sealed class RingClass : PointSequence, IRing
	{
		internal readonly List<RingClass> Holes = new List<RingClass>();

		internal RingClass(List<Nts.Coordinate> coords) : base(coords) { }
		public override esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryRing; } }

		internal RingClass Copy()
		{
			var copy = new RingClass(Coords.Select(c => c.Copy()).ToList());
			copy.Holes.AddRange(Holes.Select(h => h.Copy()));
			return copy;
		}
	}

	/// <summary>A bag of rings, as returned by ExteriorRingBag and get_InteriorRingBag.</summary>
	internal sealed class GeometryBagClass : IGeometry, IGeometryCollection
	{
		private readonly List<IGeometry> _items;

		internal GeometryBagClass(IEnumerable<IGeometry> items, ISpatialReference spatialReference)
		{
			_items = items.ToList();
			SpatialReference = spatialReference;
		}

		public esriGeometryType GeometryType { get { return esriGeometryType.esriGeometryBag; } }
		public ISpatialReference SpatialReference { get; set; }
		public bool IsEmpty { get { return _items.Count == 0; } }
		public int GeometryCount { get { return _items.Count; } }
		public IGeometry get_Geometry(int index) { return _items[index]; }

		public IEnvelope Envelope
		{
			get
			{
				var envelope = new EnvelopeClass { SpatialReference = SpatialReference };
				foreach (IGeometry item in _items) envelope.Union(item.Envelope);
				return envelope;
			}
		}

		public void SetEmpty() { _items.Clear(); }
		public void Project(ISpatialReference newReferenceSystem) { SpatialReference = Projection.Tag(SpatialReference, newReferenceSystem); }
		public void SnapToSpatialReference() { }
	}

	/// <summary>Walks the vertices of a list of parts; at the end both indices are -1.</summary>
	internal sealed class VertexEnumerator : IEnumVertex
	{
		private readonly List<List<Nts.Coordinate>> _parts;
		private int _part, _vertex;

		internal VertexEnumerator(List<List<Nts.Coordinate>> parts) { _parts = parts; }

		public void QueryNext(IPoint outVertex, out int partIndex, out int vertexIndex)
		{
			while (_part < _parts.Count && _vertex >= _parts[_part].Count)
			{
				_part++;
				_vertex = 0;
			}
			if (_part >= _parts.Count)
			{
				partIndex = -1;
				vertexIndex = -1;
				return;
			}
			var point = outVertex as GeometryStandIn;
			if (point == null)
				throw new ArgumentException("The vertex must be received in a stand-in point.", nameof(outVertex));
			Nts.Coordinate c = _parts[_part][_vertex];
			point.PutPoint(c.X, c.Y);
			partIndex = _part;
			vertexIndex = _vertex++;
		}
	}

	/// <summary>Coordinate list arithmetic.</summary>
	internal static class CoordMath
	{
		internal static Nts.Coordinate XY(Nts.Coordinate c) { return new Nts.Coordinate(c.X, c.Y); }

		internal static double Length(List<Nts.Coordinate> coords)
		{
			double length = 0;
			for (int i = 1; i < coords.Count; i++)
				length += coords[i - 1].Distance(coords[i]);
			return length;
		}

		/// <summary>Shoelace area of a closed vertex list, clockwise positive.</summary>
		internal static double SignedArea(List<Nts.Coordinate> coords)
		{
			double twice = 0;
			for (int i = 1; i < coords.Count; i++)
				twice += coords[i].X * coords[i - 1].Y - coords[i - 1].X * coords[i].Y;
			return twice / 2;
		}

		internal static EnvelopeClass Bounds(IEnumerable<Nts.Coordinate> coords, ISpatialReference spatialReference)
		{
			var envelope = new EnvelopeClass { SpatialReference = spatialReference };
			foreach (Nts.Coordinate c in coords)
			{
				if (envelope.IsEmpty)
					envelope.PutCoords(c.X, c.Y, c.X, c.Y);
				else
					envelope.PutCoords(Math.Min(envelope.XMin, c.X), Math.Min(envelope.YMin, c.Y), Math.Max(envelope.XMax, c.X), Math.Max(envelope.YMax, c.Y));
			}
			return envelope;
		}

		internal static List<Nts.Coordinate> WithoutRepeats(IEnumerable<Nts.Coordinate> coords)
		{
			var result = new List<Nts.Coordinate>();
			foreach (Nts.Coordinate c in coords)
				if (result.Count == 0 || !result[result.Count - 1].Equals2D(c))
					result.Add(c);
			return result;
		}

		/// <summary>A closed ring without repeated vertices, or null when fewer than 4 vertices remain.</summary>
		internal static Nts.LinearRing ToRing(List<Nts.Coordinate> coords, Nts.GeometryFactory f)
		{
			List<Nts.Coordinate> ring = WithoutRepeats(coords.Select(c => c.Copy()));
			if (ring.Count > 0 && !ring[0].Equals2D(ring[ring.Count - 1]))
				ring.Add(ring[0].Copy());
			return ring.Count < 4 ? null : f.CreateLinearRing(ring.ToArray());
		}

		/// <summary>The ring's vertices without repeats, counter-clockwise or clockwise as asked.</summary>
		internal static List<Nts.Coordinate> Oriented(Nts.Coordinate[] ring, bool counterClockwise)
		{
			List<Nts.Coordinate> result = WithoutRepeats(ring.Select(XY));
			if (result.Count >= 4 && NetTopologySuite.Algorithm.Orientation.IsCCW(result.ToArray()) != counterClockwise)
				result.Reverse();
			return result;
		}
	}
}
