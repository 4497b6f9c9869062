/*
 * Defines the shape type codes and the value types that turn each kind of shape into record
 * content and back, plus the record wrapper that adds a big-endian number and length. Every
 * content layout begins with a 4-byte type code written in the host's byte order. Shapes with
 * parts and points place their Box at bytes 4–35 and their counts from byte 36 on. Read methods
 * fill fields from a content array and reject counts that would run past its end. Write methods
 * size a new array from the counts. Polygon reuses Polyline's layout and adds orientation and
 * edge-crossing tests.
 */
namespace Mivatix.Shp
{
    using System;
    using System.IO;

    /*
        shp          shx          Shape Type            Value  Dimensions  Documented in spec?
        ======================================================================================
        .shp          .shx	       Null Shape              0   -           Yes
        .shp          .shx	       Point                   1   XY          Yes
        N/A*          N/A*     PointM                  21   XYM         No
        N/A*          N/A*     PointZ                  11   XYZM        No
        .shp          .shx    	   PolyLine                3   XY          Yes
        N/A*          N/A*     PolylineM               23   XYM         No
        N/A*          N/A*     PolylineZ               13   XYZM        No
        .shp          .shx	       Polygon                 5   XY          Yes
        N/A*          N/A*     PolygonM                25   XYM         No
        N/A*          N/A*     PolygonZ                15   XYZM        No
        .shp          .shx     	MultiPoint              8   XY          Yes
        N/A*          N/A*     MultiPointM             28   XYM         No
        N/A*          N/A*     MultiPointZ             18   XYZM        No
        .shp          .shx     	MultiPatch             31   XY          No
    */

    public enum ShapeType : int
    {
        /// <summary>
        /// Each value is written as the first 4 content bytes of a record, and ShapeFile.Load's
        /// switch dispatches on it.
        /// </summary>
        NullShape = 0,

        Point = 1,
        PointM = 21,
        PointZ = 11,

        Polyline = 3,
        PolylineM = 23,
        PolylineZ = 13,

        Polygon = 5,
        PolygonM = 25,
        PolygonZ = 15,

        MultiPoint = 8,
        MultiPointM = 28,
        MultiPointZ = 18,

        MultiPatch = 31
    }

    public struct BoundingBox
    {
        public Double Xmin;
        public Double Xmax;
        public Double Ymin;
        public Double Ymax;
        public Double Zmin;
        public Double Zmax;
        public Double Mmin;
        public Double Mmax;

        /// <summary>
        /// Minima start at +2e10 and maxima at -2e10, so any coordinate inside that range replaces
        /// them on the first comparison.
        /// </summary>
        public void Init()
        {
            this.Xmin = this.Ymin = this.Zmin = this.Mmin = 20000000000d;
            this.Xmax = this.Ymax = this.Zmax = this.Mmax = -20000000000d;
        }
    }

    /// <summary>
    /// On disk RecordNumber and ContentLength are big-endian, and ContentLength counts 16-bit words
    /// of Content.
    /// </summary>
    public struct Record
    {
        public Int32 RecordNumber;          // big endian
        public Int32 ContentLength;         // big endian
        public Byte[] Content;

        /// <summary>
        /// Anything other than exactly 8 bytes returns with the fields unchanged. Each 4-byte field
        /// is reversed in place before BitConverter reads it in host order, so the caller's array
        /// is left altered.
        /// </summary>
        public void Read(byte[] header)
        {
            if (header.Length != 8) return;
            Array.Reverse(header, 0, 4);
            RecordNumber = BitConverter.ToInt32(header, 0);

            Array.Reverse(header, 4, 4);
            ContentLength = BitConverter.ToInt32(header, 4);
        }

        public Byte[] Write()
        {
            // The output is 8 bytes plus twice ContentLength, and Content must hold at least that
            // many bytes. ContentLength 10 with a 20-byte Content gives 28 bytes.
            Int32 length = 8 + ContentLength * 2;
            Byte[] data = new Byte[length];
            Array.Copy(BitConverter.GetBytes(RecordNumber), 0, data, 0, 4);
            // Reversing after the copy turns BitConverter's little-endian host bytes into the
            // big-endian order the header needs.
            Array.Reverse(data, 0, 4);
            Array.Copy(BitConverter.GetBytes(ContentLength), 0, data, 4, 4);
            Array.Reverse(data, 4, 4);
            Array.Copy(Content, 0, data, 8, ContentLength * 2);

            return data;
        }
    }

    public struct Point
    {
        public Double X;                                 // double little endian
        public Double Y;                                 // double little endian

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Accepts either 16 bytes of bare X and Y, as stored inside MultiPoint and Polyline point
        /// arrays, or 20 bytes of record content whose first 4 bytes (the type code) it skips. Any
        /// other length leaves X and Y unchanged.
        /// </summary>
        public void Read(Byte[] data)
        {
            if (data.Length == 16)
            {
                X = BitConverter.ToDouble(data, 0);
                Y = BitConverter.ToDouble(data, 8);
            }
            else if (data.Length == 20)
            {
                X = BitConverter.ToDouble(data, 4);
                Y = BitConverter.ToDouble(data, 12);
            }
            else { }
        }

        public Byte[] Write()
        {
            // Always produces the full 20-byte content: type 1 at 0, X at 4, Y at 12.
            Byte[] data = new Byte[20];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.Point), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(X), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Y), 0, data, 12, 8);
            return data;
        }
    }

    public struct PointM
    {
        public Double X;                                 // double little endian
        public Double Y;                                 // double little endian
        public Double M;

        public PointM(double x, double y, Double m)
        {
            X = x;
            Y = y;
            M = m;
        }

        /// <summary>
        /// Takes 24 bytes of bare X, Y and M, or 28 bytes of content with the type code first.
        /// Other lengths change nothing.
        /// </summary>
        public void Read(Byte[] data)
        {
            if (data.Length == 24)
            {
                X = BitConverter.ToDouble(data, 0);
                Y = BitConverter.ToDouble(data, 8);
                M = BitConverter.ToDouble(data, 16);
            }
            else if (data.Length == 28)
            {
                X = BitConverter.ToDouble(data, 4);
                Y = BitConverter.ToDouble(data, 12);
                M = BitConverter.ToDouble(data, 20);
            }
            else { }
        }

        public Byte[] Write()
        {
            // Lays out 28 bytes: type 21 at 0, then X, Y and M at 4, 12 and 20.
            Byte[] data = new Byte[28];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.PointM), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(X), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Y), 0, data, 12, 8);
            Array.Copy(BitConverter.GetBytes(M), 0, data, 20, 8);
            return data;
        }
    }

    public struct PointZ
    {
        public Double X;                                 // double little endian
        public Double Y;                                 // double little endian
        public Double Z;
        public Double M;

        public PointZ(double x, double y, Double z, Double m)
        {
            X = x;
            Y = y;
            Z = z;
            M = m;
        }

        /// <summary>
        /// 16 bytes set only X and Y, which is the form PolylineZ.Read passes before it fills Z
        /// itself. 32 bytes hold bare X, Y, Z and M, and 36 bytes add the type code in front.
        /// </summary>
        public void Read(Byte[] data)
        {
            if (data.Length == 16)
            {
                X = BitConverter.ToDouble(data, 0);
                Y = BitConverter.ToDouble(data, 8);
            }
            else if (data.Length == 32)
            {
                X = BitConverter.ToDouble(data, 0);
                Y = BitConverter.ToDouble(data, 8);
                Z = BitConverter.ToDouble(data, 16);
                M = BitConverter.ToDouble(data, 24);
            }
            else if (data.Length == 36)
            {
                X = BitConverter.ToDouble(data, 4);
                Y = BitConverter.ToDouble(data, 12);
                Z = BitConverter.ToDouble(data, 20);
                M = BitConverter.ToDouble(data, 28);
            }
            else { }
        }

        public Byte[] Write()
        {
            // Lays out 36 bytes: type 11 at 0, then X, Y, Z and M at 4, 12, 20 and 28.
            Byte[] data = new Byte[36];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.PointZ), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(X), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Y), 0, data, 12, 8);
            Array.Copy(BitConverter.GetBytes(Z), 0, data, 20, 8);
            Array.Copy(BitConverter.GetBytes(M), 0, data, 28, 8);
            return data;
        }
    }

    public struct MultiPoint
    {
        public Double[] Box;                            // double little endian
        public Int32 NumPoints;                         // int little endian
        public Point[] Points;                          // points[NumPoints]

        /// <summary>
        /// The type code at bytes 0–3 is not checked. The Box fills bytes 4–35, the count sits at
        /// 36, and 16-byte points start at 40.
        /// </summary>
        public void Read(Byte[] data)
        {
            Box = new Double[4];
            Box[0] = BitConverter.ToDouble(data, 4);
            Box[1] = BitConverter.ToDouble(data, 12);
            Box[2] = BitConverter.ToDouble(data, 20);
            Box[3] = BitConverter.ToDouble(data, 28);

            this.NumPoints = BitConverter.ToInt32(data, 36);
            // Int64 arithmetic keeps a huge count from wrapping around. Three points need 40+48 =
            // 88 bytes; a negative count or one needing more bytes than given throws.
            if (this.NumPoints < 0 || 40L + 16L * this.NumPoints > data.Length)
                throw new InvalidDataException("MultiPoint record point count exceeds record size.");
            this.Points = new Point[this.NumPoints];
            var point = new Byte[16];
            for (Int32 i = 0; i < this.NumPoints; i++)
            {
                // Each 16-byte slice goes through Point.Read's bare X/Y branch.
                Array.Copy(data, 40 + 16 * i, point, 0, 16);
                Points[i].Read(point);
            }
        }

        public Byte[] Write()
        {
            // Box must hold 4 values and Points at least NumPoints entries.
            Int32 length = 40 + 16 * NumPoints;
            var data = new Byte[length];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.MultiPoint), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(Box[0]), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Box[1]), 0, data, 12, 8);
            Array.Copy(BitConverter.GetBytes(Box[2]), 0, data, 20, 8);
            Array.Copy(BitConverter.GetBytes(Box[3]), 0, data, 28, 8);
            Array.Copy(BitConverter.GetBytes(NumPoints), 0, data, 36, 4);
            for (var i = 0; i < NumPoints; i++)
            {
                Array.Copy(BitConverter.GetBytes(Points[i].X), 0, data, 40 + 2 * 8 * i, 8);
                Array.Copy(BitConverter.GetBytes(Points[i].Y), 0, data, 40 + 2 * 8 * i + 8, 8);
            }
            return data;
        }
    }

    public struct Polyline
    {
        public Double[] Box;                                // double little endian
        public Int32 NumParts;                              // int little endian
        public Int32 NumPoints;                             // int little endian
        public Int32[] Parts;                               // Parts [NumParts]
        public Point[] Points;                              // Points [NumPoints]

        /// <summary>
        /// Allocates zero-filled arrays sized from the counts, and Box stays all zero until a
        /// caller sets it.
        /// </summary>
        public Polyline(Int32 nParts, Int32 nPoints)
        {
            NumParts = nParts;
            NumPoints = nPoints;
            Parts = new Int32[nParts];
            Points = new Point[nPoints];
            Box = new Double[4];
        }

        /// <summary>
        /// After the type and Box, NumParts sits at 36 and NumPoints at 40. The part table follows
        /// from 44 at 4 bytes per part, then 16 bytes per point.
        /// </summary>
        public void Read(Byte[] data)
        {
            this.Box = new Double[4];
            Box[0] = BitConverter.ToDouble(data, 4);
            Box[1] = BitConverter.ToDouble(data, 12);
            Box[2] = BitConverter.ToDouble(data, 20);
            Box[3] = BitConverter.ToDouble(data, 28);
            this.NumParts = BitConverter.ToInt32(data, 36);
            this.NumPoints = BitConverter.ToInt32(data, 40);
            // The check sums in Int64: one part with 3 points needs 44+4+48 = 96 bytes.
            if (this.NumParts < 0 || this.NumPoints < 0 ||
                44L + 4L * this.NumParts + 16L * this.NumPoints > data.Length)
                throw new InvalidDataException("Polyline record part or point count exceeds record size.");
            this.Parts = new Int32[this.NumParts];
            this.Points = new Point[this.NumPoints];

            for (Int32 i = 0; i < this.NumParts; i++)
            {
                // Each part value is the index of the point where that part starts, which is how
                // IsSelfintersecting reads them. The values themselves are not range-checked.
                Parts[i] = BitConverter.ToInt32(data, 44 + 4 * i);
            }
            byte[] pointdata = new byte[16];
            for (Int32 i = 0; i < this.NumPoints; i++)
            {
                // Point data begins right after the part table.
                Array.Copy(data, 44 + 4 * NumParts + 16 * i, pointdata, 0, 16);
                Points[i].Read(pointdata);
            }
        }

        public Byte[] Write()
        {
            // One part with 3 points gives 96 bytes, which ShapeFile stores as ContentLength 48.
            Int32 length = 44 + 4 * NumParts + 16 * NumPoints;
            Byte[] data = new Byte[length];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.Polyline), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(Box[0]), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Box[1]), 0, data, 12, 8);
            Array.Copy(BitConverter.GetBytes(Box[2]), 0, data, 20, 8);
            Array.Copy(BitConverter.GetBytes(Box[3]), 0, data, 28, 8);
            Array.Copy(BitConverter.GetBytes(NumParts), 0, data, 36, 4);
            Array.Copy(BitConverter.GetBytes(NumPoints), 0, data, 40, 4);
            for (int i = 0; i < NumParts; i++)
            {
                Array.Copy(BitConverter.GetBytes(Parts[i]), 0, data, 44 + 4 * i, 4);
            }
            int offset = 44 + 4 * NumParts;
            for (int i = 0; i < NumPoints; i++)
            {
                Array.Copy(BitConverter.GetBytes(Points[i].X), 0, data, offset + 2 * 8 * i, 8);
                Array.Copy(BitConverter.GetBytes(Points[i].Y), 0, data, offset + 2 * 8 * i + 8, 8);
            }
            return data;
        }
    }

    public struct Polygon
    {
        public Double[] Box;                                // double little endian
        public Int32 NumParts;                              // int little endian
        public Int32 NumPoints;                             // int little endian
        public Int32[] Parts;                               // Parts [NumParts]
        public Point[] Points;                              // Points [NumPoints]

        public Polygon(Int32 nParts, Int32 nPoints)
        {
            NumParts = nParts;
            NumPoints = nPoints;
            Parts = new Int32[nParts];
            Points = new Point[nPoints];
            Box = new Double[4];
        }

        /// <summary>
        /// True when the ring runs clockwise (x east, y north): negative shoelace area
        /// </summary>
        public bool IsClockwise
        {
            // Sums over every point, wrapping from the last back to the first, so all parts count
            // as one sequence. The square (0,0),(0,1),(1,1),(1,0) gives terms 0, -1, -1, 0, so
            // area is -2 and the result is true. A repeated closing point adds a zero term, and
            // zero points give false.
            get
            {
                Double area = 0;
                for (Int32 i = 0; i < NumPoints; i++)
                {
                    Point p1 = Points[i];
                    Point p2 = Points[(i + 1) % NumPoints];
                    area += p1.X * p2.Y - p2.X * p1.Y;
                }
                return area < 0;
            }
        }

        /// <summary>
        /// True when two edges that are not neighbours cross
        /// </summary>
        public bool IsSelfintersecting
        {
            // Edge i joins points i and i+1, so there are n edges. With fewer than two points n is
            // at most 0, the loop never runs, and the result is false.
            get
            {
                Int32 n = NumPoints - 1;
                // Only the very first and very last points are compared. That covers a single
                // ring; rings in later parts are handled through ringLastEdge.
                bool closed = n > 2 && Points[0].X == Points[n].X && Points[0].Y == Points[n].Y;
                for (Int32 i = 0; i < n; i++)
                {
                    // in a polygon of several parts the step from one part to the next is no edge
                    if (NumParts > 1 && Array.IndexOf(Parts, i + 1) > 0)
                        continue;
                    // the last edge of the ring that starts at point i meets its first edge at the closing point
                    Int32 part = NumParts > 1 ? Array.IndexOf(Parts, i) : -1;
                    // A part starting at s and ending before e (the next part's start, or
                    // NumPoints) has edges s to e-2. Edge e-2 therefore meets edge s at the
                    // repeated closing point. With Parts {0,5} and 10 points this gives 3 for i=0
                    // and 8 for i=5, while edge 4 is the jump between parts.
                    Int32 ringLastEdge = part >= 0 ? (part + 1 < NumParts ? Parts[part + 1] : NumPoints) - 2 : -1;
                    // j starts at i+2 because edge i+1 shares point i+1 with edge i, and
                    // EdgesCross counts a shared endpoint as a crossing.
                    for (Int32 j = i + 2; j < n; j++)
                    {
                        // In a closed single ring, edges 0 and n-1 share the closing point.
                        if (closed && i == 0 && j == n - 1)
                            continue;
                        if (NumParts > 1 && (Array.IndexOf(Parts, j + 1) > 0 || j == ringLastEdge))
                            continue;
                        if (EdgesCross(Points[i], Points[i + 1], Points[j], Points[j + 1]))
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Solves p1 + a·(p2−p1) = q1 + b·(q2−q1), where d is the cross product of the two
        /// directions. Parallel or collinear edges return false, so overlapping collinear edges go
        /// unreported. The bounds include 0 and 1, so touching endpoints count. For (0,0)-(2,2)
        /// against (0,2)-(2,0), d is -8 and a = b = 0.5, so the result is true.
        /// </summary>
        private static bool EdgesCross(Point p1, Point p2, Point q1, Point q2)
        {
            Double d = (p2.X - p1.X) * (q2.Y - q1.Y) - (p2.Y - p1.Y) * (q2.X - q1.X);
            if (d == 0)
                return false;
            Double a = ((q1.X - p1.X) * (q2.Y - q1.Y) - (q1.Y - p1.Y) * (q2.X - q1.X)) / d;
            Double b = ((q1.X - p1.X) * (p2.Y - p1.Y) - (q1.Y - p1.Y) * (p2.X - p1.X)) / d;
            return a >= 0 && a <= 1 && b >= 0 && b <= 1;
        }

        // same record layout as Polyline, shape type 5
        public void Read(Byte[] data)
        {
            // The type code is not checked, and the arrays built by the temporary Polyline are
            // taken over as they are.
            var polyline = new Polyline();
            polyline.Read(data);
            Box = polyline.Box;
            NumParts = polyline.NumParts;
            NumPoints = polyline.NumPoints;
            Parts = polyline.Parts;
            Points = polyline.Points;
        }

        public Byte[] Write()
        {
            // The Polyline gets the same array references, and its output differs only in bytes
            // 0–3, which are overwritten with 5.
            var polyline = new Polyline { Box = Box, NumParts = NumParts, NumPoints = NumPoints, Parts = Parts, Points = Points };
            Byte[] data = polyline.Write();
            Array.Copy(BitConverter.GetBytes((int)ShapeType.Polygon), 0, data, 0, 4);
            return data;
        }
    }

    public struct PolylineZ
    {
        public Double[] Box;                                // double little endian
        public Int32 NumParts;                              // int little endian
        public Int32 NumPoints;                             // int little endian
        public Int32[] Parts;                               // Parts [NumParts]
        public PointZ[] Points;                             // Points [NumPoints]

        public PolylineZ(Int32 nParts, Int32 nPoints)
        {
            NumParts = nParts;
            NumPoints = nPoints;
            Parts = new Int32[nParts];
            Points = new PointZ[nPoints];
            Box = new Double[4];
        }

        /// <summary>
        /// After the X/Y points come 16 bytes of Z minimum and maximum, skipped on read, and then
        /// one Z double per point. Any M section is neither read nor required.
        /// </summary>
        public void Read(Byte[] data)
        {
            this.Box = new Double[4];
            Box[0] = BitConverter.ToDouble(data, 4);
            Box[1] = BitConverter.ToDouble(data, 12);
            Box[2] = BitConverter.ToDouble(data, 20);
            Box[3] = BitConverter.ToDouble(data, 28);
            this.NumParts = BitConverter.ToInt32(data, 36);
            this.NumPoints = BitConverter.ToInt32(data, 40);
            // Summed in Int64: one part with 2 points needs 44+4+32+16+16 = 112 bytes.
            if (this.NumParts < 0 || this.NumPoints < 0 ||
                44L + 4L * this.NumParts + 16L * this.NumPoints + 16L + 8L * this.NumPoints > data.Length)
                throw new InvalidDataException("PolylineZ record part or point count exceeds record size.");
            this.Parts = new Int32[this.NumParts];
            this.Points = new PointZ[this.NumPoints];

            for (Int32 i = 0; i < this.NumParts; i++)
            {
                Parts[i] = BitConverter.ToInt32(data, 44 + 4 * i);
            }
            byte[] pointdata = new byte[16];
            for (Int32 i = 0; i < this.NumPoints; i++)
            {
                Array.Copy(data, 44 + 4 * NumParts + 16 * i, pointdata, 0, 16);
                // Each 16-byte slice takes PointZ.Read's X/Y-only branch; Z is filled by the next
                // loop, and M stays 0.
                Points[i].Read(pointdata);
            }

            // read z values
            int zoffset = 44 + 4 * NumParts + 16 * NumPoints;

            for (Int32 i = 0; i < this.NumPoints; i++)
            {
                // The +16 skips the Z minimum and maximum stored ahead of the values.
                Points[i].Z = BitConverter.ToDouble(data, zoffset + 16 + i * 8);
            }
        }

        public Byte[] Write()
        {
            // The length covers the X/Y points, the Z range and the Z values, with no M section;
            // one part with 2 points gives 112 bytes.
            Int32 length = 44 + 4 * NumParts + 16 * NumPoints + 16 + 8 * NumPoints;
            Byte[] data = new Byte[length];
            Array.Copy(BitConverter.GetBytes((int)ShapeType.PolylineZ), 0, data, 0, 4);
            Array.Copy(BitConverter.GetBytes(Box[0]), 0, data, 4, 8);
            Array.Copy(BitConverter.GetBytes(Box[1]), 0, data, 12, 8);
            Array.Copy(BitConverter.GetBytes(Box[2]), 0, data, 20, 8);
            Array.Copy(BitConverter.GetBytes(Box[3]), 0, data, 28, 8);
            Array.Copy(BitConverter.GetBytes(NumParts), 0, data, 36, 4);
            Array.Copy(BitConverter.GetBytes(NumPoints), 0, data, 40, 4);
            for (int i = 0; i < NumParts; i++)
            {
                Array.Copy(BitConverter.GetBytes(Parts[i]), 0, data, 44 + 4 * i, 4);
            }
            int offset = 44 + 4 * NumParts;
            int zoffset = offset + 16 * NumPoints;
            // With no points both bounds are written as 0 instead of the MaxValue/MinValue seeds.
            Double zmin = NumPoints > 0 ? Double.MaxValue : 0, zmax = NumPoints > 0 ? Double.MinValue : 0;
            for (int i = 0; i < NumPoints; i++)
            {
                Array.Copy(BitConverter.GetBytes(Points[i].X), 0, data, offset + 2 * 8 * i, 8);
                Array.Copy(BitConverter.GetBytes(Points[i].Y), 0, data, offset + 2 * 8 * i + 8, 8);
                Array.Copy(BitConverter.GetBytes(Points[i].Z), 0, data, zoffset + 16 + 8 * i, 8);
                zmin = Math.Min(zmin, Points[i].Z);
                zmax = Math.Max(zmax, Points[i].Z);
            }
            // The Z range goes at zoffset, just ahead of the Z values written at zoffset+16.
            Array.Copy(BitConverter.GetBytes(zmin), 0, data, zoffset, 8);
            Array.Copy(BitConverter.GetBytes(zmax), 0, data, zoffset + 8, 8);
            return data;
        }
    }
}
