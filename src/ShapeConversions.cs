using System;
using ESRI.ArcGIS.Geometry;
using Microsoft.SqlServer.Types;

using NetTopologySuite.IO;

namespace Seldanix.GISquirrel {
  /// <summary>
  /// Holds the byte order and geometry type codes used to build WKB by hand. Every writer here
  /// copies four bytes from each type array, so each array must hold at least four bytes before any
  /// conversion runs.
  /// </summary>
  internal static class ShapeConversions {

    // WKB shape conversion bytes
    static internal byte WkbByteOrderByte;
    static internal byte[] WkbGeomTypeBytesPoint;
    static internal byte[] WkbGeomTypeBytesMultiPoint;
    static internal byte[] WkbGeomTypeBytesLinestring;
    static internal byte[] WkbGeomTypeBytesMultiLinestring;
    static internal byte[] WkbGeomTypeBytesPolygon;
    static internal byte[] WkbGeomTypeBytesMultiPolygon;

    /// <summary>
    /// Sets the WKB bytes once, before any writer runs, for the extension and the plug-in alike:
    /// the byte order of this machine (1 little-endian, 0 big-endian), which BitConverter also
    /// writes every count and coordinate in, and the OGC type codes 1 to 6 in that order.
    /// </summary>
    static ShapeConversions() {
      WkbByteOrderByte = (byte)(BitConverter.IsLittleEndian ? 1 : 0);
      WkbGeomTypeBytesPoint = BitConverter.GetBytes(1);
      WkbGeomTypeBytesLinestring = BitConverter.GetBytes(2);
      WkbGeomTypeBytesPolygon = BitConverter.GetBytes(3);
      WkbGeomTypeBytesMultiPoint = BitConverter.GetBytes(4);
      WkbGeomTypeBytesMultiLinestring = BitConverter.GetBytes(5);
      WkbGeomTypeBytesMultiPolygon = BitConverter.GetBytes(6);
    }

    /// <summary>
    /// This method converts an ESRI.ArcGIS.Geometry.IGeometry to
    /// Microsoft.SqlServer.Types.SqlGeometry
    /// 
    /// The algorithm used is as follows:
    /// Convert the IGeometry to WKB binary and call the 
    /// SqlGeometry.STGeomFromWkb mehod. However before it 
    /// converts to WKB, the algorithm checks if some common problems are
    /// evident such as polygons being ill oriented or have holes that are
    /// outside the exterior rings or polyline is self intersecting.
    /// 
    /// </summary>
    /// <param name="geometry">Geometry to convert to SqlGeometry</param>
    /// <param name="spatialReference">Spatial reference of the target geometry</param>
    /// <returns>appropriate sql server geometry</returns>
    internal static SqlGeometry ConvertEsriGeometryToSqlGeometry(
        IGeometry geometry,
        ISpatialReference spatialReference
    ) {
      // Every SqlGeometry built below is tagged with this code. The same spatial reference is
      // passed down, so the shape is projected into it before its bytes are written.
      int factoryCode = spatialReference.FactoryCode;

      SqlGeometry sqlGeom;

      try {
        sqlGeom = SqlGeometry.STGeomFromWKB(
          new System.Data.SqlTypes.SqlBytes(
            ConvertEsriGeometryToWkb(geometry, spatialReference)),
          factoryCode
        );

        // An invalid result from STGeomFromWKB does not throw, so the validity check is needed to
        // start any repair. Simplifying and rebuilding comes before MakeValid, so SQL Server
        // repairs only what ArcObjects could not.
        if (!sqlGeom.STIsValid()) {
          TrySimplifyGeom(ref geometry);
          
          sqlGeom = SqlGeometry.STGeomFromWKB(
            new System.Data.SqlTypes.SqlBytes(
              ConvertEsriGeometryToWkb(geometry, spatialReference)),
            factoryCode
          );

          if (!sqlGeom.STIsValid()) {
            sqlGeom = sqlGeom.MakeValid();
          }
        }
        return sqlGeom;
      } catch {
        
        try {
          // Any exception in the first attempt lands here, including a MakeValid failure. Note
          // that the geometry may already have been simplified once.
          TrySimplifyGeom(ref geometry);
          
          return SqlGeometry.STGeomFromWKB(
            new System.Data.SqlTypes.SqlBytes(
              ConvertEsriGeometryToWkb(geometry, spatialReference)),
            factoryCode
          );
        } catch {
          
          // let ArcObjects create the WKB directly
          byte[] trimmedWkb = new byte[0];

          try {
            IGeometryFactory3 geomFactory
              = new GeometryEnvironmentClass();
            // The hand-built WKB failed twice, so ArcObjects writes the bytes itself. These bytes
            // may carry Z and M values.
            trimmedWkb = (byte[])geomFactory.CreateWkbVariantFromGeometry(
              geometry);

            return SqlGeometry.STGeomFromWKB(
              new System.Data.SqlTypes.SqlBytes(trimmedWkb), 
              factoryCode
            );
          } catch {
            // last ditch attempt, use NetTopologySuite to read wkb
            // and write it back. This strips the M and Z elements
            try {
              // If CreateWkbVariantFromGeometry threw, trimmedWkb is still the empty array, so
              // this read fails too and the exception propagates to the caller.
              return SqlGeometry.STGeomFromWKB(
                new System.Data.SqlTypes.SqlBytes(
                  GetWkbfromWkb(trimmedWkb)),
                factoryCode
              );
            } catch {
              throw;
            }
          }
        }
      }
    }

    /// <summary>
    /// This method converts an ESRI.ArcGIS.Geometry.IGeometry to
    /// a Well Known Binary byte arraystring
    /// </summary>
    /// <param name="geometry">Geometry to convert to WKB binary string</param>
    /// <returns>appropriate WKB binary string as a byte[]</returns>
    internal static byte[] ConvertEsriGeometryToWkb(IGeometry geometry, ISpatialReference spatialReference)
    {
        byte[] wkb = null;
        try{
          // Project changes the caller's geometry in place. Callers therefore see their shape in
          // the target spatial reference after conversion.
          if (geometry.SpatialReference.FactoryCode != spatialReference.FactoryCode) {
            geometry.Project(spatialReference);
          }
           
          switch (geometry.GeometryType)
            {
                case esriGeometryType.esriGeometryPoint:
                    // The point and multipoint writers return null on failure instead of throwing,
                    // so a null array can reach STGeomFromWKB.
                    wkb = ConvertEsriPointToWkbPoint((IPoint)geometry);
                    break;
                case esriGeometryType.esriGeometryMultipoint:
                    wkb = ConvertEsriMultiPointToWkbMultiPoint((IMultipoint)geometry);
                    break;
                case esriGeometryType.esriGeometryPolyline:
                    // Polylines are always written as MultiLineString and polygons as
                    // MultiPolygon, even when they have a single part, so that each table holds
                    // one WKB type per shape kind.
                    wkb = ConvertEsriPolylineToWkbMultiLineString(
                        true, (IPolyline4)geometry);
                    break;
                case esriGeometryType.esriGeometryPolygon:
                    wkb = ConvertEsriPolygonToWkbMultiPolygon(
                        true, (IPolygon4)geometry);
                    break;
                default:
                    throw new Exception("Unsupported geometry type");
            }
            return wkb;
        }catch{
            throw;
        }
    }



    /// <summary>
    /// Returns appropriate error message if the origMsg includes
    /// the text "MakeValid" and the dataset is of SQL Server 2008
    /// type. Otherwise it returns the orignal error message
    /// </summary>
    /// <param name="databaseType">Database type</param>
    /// <param name="origMsg">Original error message</param>
    /// <returns>Either SQL Server 2008 MakeValid error message, or origMsg</returns>
    internal static string MakeValidMessage(DatabaseType databaseType, string origMsg) {
      // This rewrites the message only for SQL Server 2008 and only when the text mentions
      // MakeValid. Every other message is returned unchanged, and origMsg must not be null.
      if (databaseType == DatabaseType.SQLServer2008 && origMsg.Contains("MakeValid")) {
        return "SQL Server failed to insert the geometry despite multiple\n" +
               "attempts to repair it, including SQL Server's own MakeValid method.\n" +
               "Hint: this is often due to duplicate vertices.";
      } else {
        return origMsg;
      }
    }

    /// <summary>
    /// This method trys to laboriously correct many common 
    /// topological errors encountered in polygons and 
    /// polylines before forcing the shape into a SQL Server
    /// shape format
    /// </summary>
    /// <param name="geometry">Geometry to correct if possible</param>
    private static void TrySimplifyGeom(ref IGeometry geometry) {
      // Polylines and polygons use ITopologicalOperator4, while multipoints use
      // ITopologicalOperator2. Other geometry types fall through the switch unchanged.
      try {
        switch (geometry.GeometryType) {
          case esriGeometryType.esriGeometryPolyline:
            ITopologicalOperator4 topOp
              = geometry as ITopologicalOperator4;
            if (topOp != null) {
              // Force the IPolyline's IsKnownSimple property to False.
              // Normally, when one of the intersecting or updating operations 
              // is executed, the system automatically checks whether the 
              // resulting polygon is simple. If the polygon is simple, no 
              // Simplify is performed. However it is possible to skip or 
              // intentionally bypass Simplify after these operations, which 
              // can lead to invalid geometry by setting IsKnownSimple flag to False.
              topOp.IsKnownSimple = false;
              topOp.Simplify();
            }
            break;
          case esriGeometryType.esriGeometryPolygon:
            topOp = geometry as ITopologicalOperator4;
            if (topOp != null) {
              // Force the polygon's IsKnownSimple property to False.
              // Normally, when one of the intersecting or updating operations 
              // is executed, the system automatically checks whether the 
              // resulting polygon is simple. If the polygon is simple, no 
              // Simplify is performed. However it is possible to skip or 
              // intentionally bypass Simplify after these operations, which 
              // can lead to invalid geometry by setting IsKnownSimple flag to False.
              topOp.IsKnownSimple = false;
              topOp.Simplify();
            }
            break;
          case esriGeometryType.esriGeometryMultipoint:
            ITopologicalOperator2 top2Op
              = geometry as ITopologicalOperator2;
            if (top2Op != null) {
              // Force the multipoint's IsKnownSimple property to False.
              // Normally, when one of the intersecting or updating operations 
              // is executed, the system automatically checks whether the 
              // resulting polygon is simple. If the polygon is simple, no 
              // Simplify is performed. However it is possible to skip or 
              // intentionally bypass Simplify after these operations, which 
              // can lead to invalid geometry by setting IsKnownSimple flag to False.
              top2Op.IsKnownSimple = false;
              top2Op.Simplify();
            }
            break;
        }
      } catch {
        // As a fallback, any failure above retries a plain Simplify through the base interface.
        // The original exception is rethrown only when even that interface is missing.
        ITopologicalOperator topOp2 = geometry as ITopologicalOperator;
        if (topOp2 != null) {
          topOp2.Simplify();
        } else {
          throw;
        }
      }
    }


    /// <summary>
    /// This method is used to convert ArcGIS point geometry to
    /// WKB Binary point format
    /// 
    /// code examples:
    ///  http://forums.arcgis.com/threads/20348-Export-features-from-geodatabase-to-PostGig-as-pointM
    ///    Converting Esri ISegmentCollection to WKB
    /// </summary>
    /// <param name="point">IPoint instance assumed to be 2d point</param>
    /// <returns>byte[] containing binary WKB 2d point</returns>
    internal static byte[] ConvertEsriPointToWkbPoint(IPoint point)
    {
        try
        {
            byte[] asWkb = null;
            // A 2D WKB point is 21 bytes: 1 byte order, 4 type bytes, and 8 bytes each for X and
            // Y. Z and M values are dropped.
            asWkb = new byte[21];

            int offset = 0;
            ConvertEsriPointToWkb(ref point, ref offset, ref asWkb);

            return asWkb;
        }
        catch
        {
            return null;
        }
    }



    /// <summary>
    /// This method is used to convert ArcGIS multipoint geometry to
    /// WKB Binary format
    /// </summary>
    /// <param name="mpoint">IMultipoint instance assumed to be 2d point</param>
    /// <returns>byte[] containing binary WKB 2d multipoint</returns>
    internal static byte[] ConvertEsriMultiPointToWkbMultiPoint(
        IMultipoint mpoint
    ) {
      try {
        IPointCollection5 mPointColl = (IPointCollection5)mpoint;
        int ptCount = mPointColl.PointCount;
        byte[] asWkb = null;

        // Each point is a full 21-byte WKB Point, and the header takes 9 bytes: 1 byte order, 4
        // type bytes, and a 4-byte count. For example, 3 points need 3*21+9 = 72 bytes.
        asWkb = new byte[ptCount * 21 + 9];
        asWkb[0] = WkbByteOrderByte;
        Buffer.BlockCopy(
          WkbGeomTypeBytesMultiPoint, 0, asWkb, 
          1, 4
        );
        Buffer.BlockCopy(
          BitConverter.GetBytes(ptCount), 0, 
          asWkb, 5, sizeof(int)
        );

        int wkbOffset = 9;
        for (int i = 0; i < ptCount; i++) {
          IPoint pt = mPointColl.get_Point(i);
          ConvertEsriPointToWkb(ref pt, ref wkbOffset, ref asWkb);
        }
        return asWkb;

      } catch {
        return null;
      }
    }

    /// <summary>
    /// This method is used to convert a single part ESRI polyine
    /// to a WKB LineString
    /// </summary>
    /// <param name="generalize">whether to "check" the polyline
    /// for problem such as self intersections before converting</param>
    /// <param name="pline">IPolyline4 to be converted to a WKB
    /// LineString binary dataformat</param>
    /// <returns>byte[] containing binary WKB 2d linestring</returns>
    internal static byte[] ConvertEsriPolylineToWkbLineString(
        bool generalize, IPolyline4 pline
    ) {
      try {
        bool tryCorrectTopo = true;

        if (generalize) {
          GeneralizeSegments<IPolyline4>(false, ref pline); 
        }

        // Retries at most once. After the first failure SimplifyEx repairs the polyline in place,
        // and a second failure returns null.
        while (true) {
          try {

            IGeometryCollection geomColl = (IGeometryCollection)pline;
            int wkbOffset = 0;
            byte[] wkb = null;

            wkb = new byte[0];

            // Only part 0 is written, so any further parts of a multipart polyline are dropped
            // from this LineString.
            IGeometry segment = geomColl.get_Geometry(0);
            ConvertEsriPolylineToWkbLineString(
              ref segment, ref wkbOffset, ref wkb);

            return wkb;

          } catch {
            
            if (tryCorrectTopo) {
              tryCorrectTopo = false;
              pline.SimplifyEx(true);
              continue;
            } else {
              return null;
            }
          }
        }
      }catch{
        return null;
      }
    }


    /// <summary>
    /// This method is used to convert ArcGIS polyline (of any part count) 
    /// to WKB Binary MultiLineString format
    /// </summary>
    /// <param name="generalize">whether to "check" the polyline
    /// for problem such as self intersections before converting</param>
    /// <param name="pline">IPolyline4 to be converted to a WKB
    /// MultiLineString binary dataformat</param>
    /// <returns>byte[] containing binary WKB 2d multilinestring</returns>
    internal static byte[] ConvertEsriPolylineToWkbMultiLineString(
        bool generalize, IPolyline4 pline
    ) {
      try {
        bool tryCorrectTopo = true;

        if (generalize) {
          GeneralizeSegments<IPolyline4>(false, ref pline); 
        }

        while (true) {
          try {

            IGeometryCollection geomColl = (IGeometryCollection)pline;
            int partCount = geomColl.GeometryCount;
            int wkbOffset = 0;
            byte[] wkb = null;

            // Starts with only the 9-byte header. Each part then grows the array by its own size
            // as it is written.
            wkb = new byte[9];
            wkb[0] = WkbByteOrderByte;

            Buffer.BlockCopy(
              WkbGeomTypeBytesMultiLinestring, 0, wkb,
              1, 4);
            Buffer.BlockCopy(
              BitConverter.GetBytes(partCount), 0, wkb,
              5, sizeof(int));

            wkbOffset = 9;

            for (int partIdx = 0; partIdx < partCount; partIdx++) {
              IGeometry segment = geomColl.get_Geometry(partIdx);
              ConvertEsriPolylineToWkbLineString(
                ref segment, ref wkbOffset, ref wkb);
            }

            return wkb;

          }catch{
            
            if (tryCorrectTopo) {
              tryCorrectTopo = false;
              pline.SimplifyEx(true);
              continue;
            } else {
              throw;
            }
          }
        }
      } catch {
        throw;
      }
    }


    /// <summary>
    /// This method is used to convert a single IPolygon4 to binary WKB
    /// format polygon
    /// </summary>
    /// <param name="generalize">boolean flag denoting whether to spend
    /// some processing time "scanning" polygon for topology errors such
    /// as self intersections before converting</param>
    /// <param name="polygon">IPolygon4 to be converted to a WKB binary
    /// formatted Polygon</param>
    /// <returns>byte[] containing binary WKB 2d polygon</returns>
    internal static byte[] ConvertEsriPolygonToWkbPolygon(
        bool generalize, ref IPolygon4 polygon
    ){
      try {
        bool tryCorrectTopo = true;

        if (generalize) { 
          GeneralizeSegments<IPolygon4>(false, ref polygon); 
        }

        while (true) {
          try {
            IGeometryCollection geomLoop
                = (IGeometryCollection)(polygon.ExteriorRingBag);
            // Only the first exterior ring is converted, together with its own holes. Any other
            // exterior rings are dropped.
            IRing ring = (IRing)geomLoop.get_Geometry(0);

            int wkbOffset = 0;
            byte[] wkb = null;

            wkb = new byte[0];

            ConvertEsriPolygonToWkbPolygon(
                ref polygon, ref ring, ref wkbOffset, ref wkb);

            return wkb;

          } catch {
            
            if (tryCorrectTopo) {
              tryCorrectTopo = false;
              // SimplifyEx modifies the caller's polygon through the ref parameter, not just a
              // local copy.
              polygon.SimplifyEx(true, true, false);
              continue;
            } else {
              return null;
            }
          }
        }
      } catch {
        return null;
      }
    }


    /// <summary>
    /// This method is used to convert ArcGIS IPolygon4 (of any part count) 
    /// to WKB Binary MultiPolygon format
    /// </summary>
    /// <param name="generalize">boolean flag denoting whether to spend
    /// some processing time "scanning" polygon for topology errors such
    /// as self intersections before converting</param>
    /// <param name="polygon">IPolygon4 to be converted to a WKB binary
    /// formatted MultiPolygon</param>
    /// <returns>byte[] containing binary WKB 2d multipolygon</returns>
    internal static byte[] ConvertEsriPolygonToWkbMultiPolygon(
        bool generalize, IPolygon4 polygon
    ) {
      try {
        bool tryCorrectTopo = true;
        if (generalize) { 
          GeneralizeSegments<IPolygon4>(false, ref polygon); 
        }

        while (true) {
          try {
            IGeometryCollection geomColl
                = (IGeometryCollection)(polygon.ExteriorRingBag);
            int partCount = polygon.ExteriorRingCount;
            int wkbOffset = 0;
            byte[] wkb = null;

            wkb = new byte[9];
            wkb[0] = WkbByteOrderByte;

            Buffer.BlockCopy(
              WkbGeomTypeBytesMultiPolygon, 0, wkb,
              1, 4);
            // The header's part count is the number of exterior rings, since each exterior ring
            // and its holes become one WKB Polygon.
            Buffer.BlockCopy(
              BitConverter.GetBytes(polygon.ExteriorRingCount), 0, wkb,
              5, sizeof(int));

            wkbOffset = 9;

            for (int partIdx = 0; partIdx < partCount; partIdx++) {
              IRing ring = (IRing)geomColl.get_Geometry(partIdx);
              ConvertEsriPolygonToWkbPolygon(
                  ref polygon, ref ring, ref wkbOffset, ref wkb);
            }

            return wkb;

          } catch {
            
            if (tryCorrectTopo) {
              tryCorrectTopo = false;
              polygon.SimplifyEx(true, true, false);
              continue;
            } else {
              throw;
            }
          }
        }
      }catch{
        throw;
      }
    }


    /// <summary>
    /// This method actually performs the conversion to WKB format for
    /// esri point geometry to be saved
    /// WKB Point:
    ///	Byte order    -- 1 byte
    ///	WKB code type -- 4 bytes
    ///	X-val         -- 8 bytes
    ///	Y-val         -- 8 bytes
    ///
    /// 1st is byte order
    /// 2nd is actual type
    /// </summary>
    /// <param name="pt">ESRI point to convert to WKB</param>
    /// <param name="wkbOffset">WKB offset in byte array (where we converted to)</param>
    /// <param name="wkb">WKB geometry to populate with converted point</param>
    private static void ConvertEsriPointToWkb(
        ref IPoint pt, 
        ref int wkbOffset, 
        ref byte[] wkb
    ) {
      wkb[wkbOffset] = WkbByteOrderByte;
      wkbOffset += 1;
      Buffer.BlockCopy(
        WkbGeomTypeBytesPoint, 0, wkb,
        wkbOffset, 4
      );
      wkbOffset += 4;
      Buffer.BlockCopy(
        BitConverter.GetBytes(pt.X), 0,
        wkb, wkbOffset, sizeof(double)
      );
      wkbOffset += 8;
      Buffer.BlockCopy(
        BitConverter.GetBytes(pt.Y), 0,
        wkb, wkbOffset, sizeof(double)
      );
      wkbOffset += 8;
    }


    /// <summary>
    /// This method actually performs the conversion to WKB format for
    /// esri polyline geometry to be saved
    /// WKB Polyline:
    ///	Byte order    -- 1 byte
    ///	WKB code type -- 4 bytes
    ///	point count)  -- 4 bytes
    ///	(X-val + Y-val)* -- (8 + 8)*bytes
    /// </summary>
    /// <param name="segment">ESRI segment collection of polyline to convert to WKB</param>
    /// <param name="wkbOffset">WKB offset in byte array (where we converted to)</param>
    /// <param name="wkb">WKB geometry to populate with converted polyline</param>
    private static void ConvertEsriPolylineToWkbLineString(
        ref IGeometry segment,
        ref int wkbOffset,
        ref byte[] wkb
    ) {
      try {
        IPointCollection curSegPtColl = (IPointCollection)segment;
        int curSegPtCount = curSegPtColl.PointCount;

        // This method grows the array itself, by 9 header bytes plus 16 bytes per 2D vertex. For
        // example, 4 vertices add 9+64 = 73 bytes.
        Array.Resize<byte>(
          ref wkb, wkb.Length + curSegPtCount * 16 + 9
        );
        wkb[wkbOffset] = WkbByteOrderByte;
        wkbOffset += 1;
        Buffer.BlockCopy(
          WkbGeomTypeBytesLinestring, 0, wkb, 
          wkbOffset, 4);
        wkbOffset += 4;

        Buffer.BlockCopy(
          BitConverter.GetBytes(curSegPtCount),
          0, wkb, wkbOffset, sizeof(int));
        wkbOffset += 4;

        ConvertEsriPointCollectionToWkb<IPointCollection>(
            ref curSegPtColl, ref wkbOffset, ref wkb);

      } catch {
        throw;
      }
    }


    /// <summary>
    /// This method actually performs the conversion to WKB format for
    /// esri polygon geometry to be saved
    /// WKB Polygon:
    /// Byte order     -- 1 byte
    /// WKB code type  -- 4 bytes
    /// total ring count (including exterior + interior) -- 4 bytes
    /// point count    -- 4 bytes
    /// (X-val + Y-val)* -- (8 + 8)*bytes
    ///	followed by ring count -- 4 bytes
    ///	followed by (X-val + Y-val)*  -- (8 + 8)*bytes for each ring
    /// </summary>
    /// <param name="polygon">IPolygon to convert to WKB</param>
    /// <param name="extRing">IRing specific ring to convert
    /// can be an interior or exterior ring</param>
    /// <param name="wkbOffset">WKB offset in byte array (where we converted to)</param>
    /// <param name="wkb">WKB geometry to populate with converted polylgon</param>
    private static void ConvertEsriPolygonToWkbPolygon(
        ref IPolygon4 polygon,
        ref IRing extRing,
        ref int wkbOffset,
        ref byte[] wkb
    ) {
      IPointCollection ringPts = (IPointCollection)extRing;

      // (ptCount*16) + 13 extra bytes for num rings count(4) + WKB type code(4) + Byte order(1) + pt count in extRing(4)
      Array.Resize<byte>(
        ref wkb, wkb.Length + (ringPts.PointCount * 16) + 13
      );
      wkb[wkbOffset] = WkbByteOrderByte;
      wkbOffset += 1;
      Buffer.BlockCopy(
        WkbGeomTypeBytesPolygon, 0,
        wkb, wkbOffset, 4
      );
      wkbOffset += 4;

      IGeometryCollection intRingColl
          = (IGeometryCollection)polygon.get_InteriorRingBag(extRing);

      int interiorRingCount = intRingColl.GeometryCount;

      // The WKB ring count includes the exterior ring, hence the +1. A ring with two holes writes
      // 3.
      Buffer.BlockCopy(
        BitConverter.GetBytes(interiorRingCount + 1), 0,
        wkb, wkbOffset, sizeof(int));
      wkbOffset += 4;

      Buffer.BlockCopy(
        BitConverter.GetBytes(ringPts.PointCount), 0,
        wkb, wkbOffset, sizeof(int));
      wkbOffset += 4;

      ConvertEsriPointCollectionToWkb<IPointCollection>(
          ref ringPts, ref wkbOffset, ref wkb);

      for (int innerIdx = 0; innerIdx < interiorRingCount; innerIdx++) {
        IPointCollection innerRingPts
            = (IPointCollection)intRingColl.get_Geometry(innerIdx);

        // (ptCount*16) + 4 extra bytes for pt count in addl ring(4)
        Array.Resize<byte>(
          ref wkb,
          wkb.Length + (innerRingPts.PointCount * 16) + 4);

        Buffer.BlockCopy(
          BitConverter.GetBytes(innerRingPts.PointCount), 0,
          wkb, wkbOffset, sizeof(int)
        );
        wkbOffset += 4;

        ConvertEsriPointCollectionToWkb<IPointCollection>(
            ref innerRingPts, ref wkbOffset, ref wkb);
      }
    }


    /// <summary>
    ///  Utility method to populate a WKB binary array in WKB format
    ///  with points from IPointCollection (ring, polygon, polyline)
    /// </summary>
    /// <param name="ptColl">IPointCollection of IPoint representing ring or polygon or polyline</param>
    /// <param name="wkbOffset">WKB offset in byte array (where we converted to)</param>
    /// <param name="wkb">WKB geometry to populate with converted lines or rings</param>
    private static void ConvertEsriPointCollectionToWkb<pc>(
        ref pc ptColl,
        ref int wkbOffset,
        ref byte[] wkb
    ) where pc : IPointCollection {
      IEnumVertex enumPoint = ptColl.EnumVertices;
      ESRI.ArcGIS.Geometry.Point tmpPt = new PointClass();

      int partIndex = 0;
      int pointIndex = 0;

      // The enumerator reports pointIndex -1 once it is exhausted. It must yield exactly
      // PointCount vertices, because the arrays were sized from that count.
      enumPoint.QueryNext(tmpPt, out partIndex, out pointIndex);
      while (pointIndex != -1) {
        Buffer.BlockCopy(
            BitConverter.GetBytes(tmpPt.X), 0, wkb, wkbOffset, sizeof(double)
        );
        wkbOffset += 8;
        Buffer.BlockCopy(
            BitConverter.GetBytes(tmpPt.Y), 0, wkb, wkbOffset, sizeof(double)
        );
        wkbOffset += 8;

        enumPoint.QueryNext(tmpPt, out partIndex, out pointIndex);
      }
    }


    private static void GeneralizeSegments<pc>(
        bool forceSimplify,
        ref pc segments
    )where pc:IPolycurve {
      ITopologicalOperator4 segTopoOp4
          = segments as ITopologicalOperator4;
      ITopologicalOperator3 segTopoOp3 = null;

      if (segTopoOp4 != null) {
        if (forceSimplify) {
          segTopoOp4.IsKnownSimple = false;
        }

        // Simplify runs only when the shape reports itself as not simple. forceSimplify clears the
        // cached IsKnownSimple flag, so IsSimple is recomputed instead of trusted.
        if (!segTopoOp4.IsSimple) {
          segTopoOp4.Simplify();
        }
      } else {
        segTopoOp3 = segments as ITopologicalOperator3;
        if (segTopoOp3 != null) {
          if (forceSimplify) {
            segTopoOp3.IsKnownSimple = false;
          }

          if (!segTopoOp3.IsSimple) {
            segTopoOp3.Simplify();
          }
        }
      }

      bool hasNonLinSegs = false;
      ((ISegmentCollection)segments).HasNonLinearSegments(ref hasNonLinSegs);

      if (hasNonLinSegs) {
        // no need to spatialrefrence since we should already be
        // in sqlGeometry spatialreference formet (since SR should
        // have been madeGIS specific
        segments.Densify(0, 0);

        if (segTopoOp4 != null && !segTopoOp4.IsSimple) {
          segTopoOp4.Simplify();
        } else if (segTopoOp3 != null && !segTopoOp3.IsSimple) {
          segTopoOp3.Simplify();
        }

        segments.SnapToSpatialReference();
      }
    }


    /// <summary>
    /// Utility method to use NetTopologySuite.IO.WKBReader to read
    /// a wkb and convert it back to 2d wkb binary
    /// </summary>
    /// <param name="wkb">byte array containing shape</param>
    /// <returns>2d wkb binary if input is wkb shp</returns>
    private static byte[] GetWkbfromWkb(byte[] wkb) {
      try {
        WKBReader wkbReader = new WKBReader();
        WKBWriter wkbWriter = new WKBWriter();
        NetTopologySuite.Geometries.Geometry netTopGeom = 
            wkbReader.Read(wkb);
        // WKBWriter's defaults decide the output, and per the caller's comment this drops Z and M.
        return wkbWriter.Write(netTopGeom); 
      } catch {
        throw;
      }
    }

  }
}
