/*
 * xUnit tests for the Mivatix.Crs geometry: WGS84 degrees projected to RD, Lambert, Gauss-Krüger,
 * UTM, earth-centred and a local tangent plane, Gauss-Krüger back to WGS84, line offsetting, track
 * speed, signed area and heading, Douglas-Peucker reduction and segment intersection. Small
 * helpers build Geodetic points from degrees, turn flat number lists into Cartesian lines, and
 * measure point-to-polyline distance.
 */
using System;
using System.Linq;
using Mivatix.Crs;
using Xunit;

namespace PerceelManager.Tests
{
    public class CrsTests
    {
        /// <summary>
        /// Height is fixed at 0, so every test point lies on the ellipsoid.
        /// </summary>
        static Geodetic Wgs84(double lat, double lon)
        {
            var g = new Geodetic();
            g.FromDegrees(lat, lon, 0);
            return g;
        }

        /// <summary>
        /// A fresh converter per call, so no reference state carries over between conversions.
        /// </summary>
        static Cartesian Convert(CoordinateType target, double lat, double lon)
        {
            return new CoordinateConverter(target).Convert(Wgs84(lat, lon));
        }

        /// <summary>
        /// Each axis is checked on its own with a strict "&lt;", and the failure message prints
        /// both pairs.
        /// </summary>
        static void Near(double expectedX, double expectedY, Cartesian actual, double tolerance)
        {
            Assert.True(Math.Abs(actual.X - expectedX) < tolerance && Math.Abs(actual.Y - expectedY) < tolerance,
                $"expected ({expectedX}, {expectedY}), got ({actual.X}, {actual.Y})");
        }

        [Fact]
        public void CoordinateConverterProjectsToEachSystem()
        {
            // Amersfoort, origin of the Dutch RD grid
            Near(155000, 463000, Convert(CoordinateType.MIVATIX_CRS_RD, 52.15517440, 5.38720621), 0.5);
            // PROJ 9 (cs2cs EPSG:4326 to EPSG:31370, 31467, 32632); the GK datum shift uses other parameters than PROJ
            Near(148799.17, 171100.16, Convert(CoordinateType.MIVATIX_CRS_LAMBERT, 50.8503, 4.3517), 0.1);
            Near(3464975.56, 5651764.33, Convert(CoordinateType.MIVATIX_CRS_GK, 51.0, 8.5), 2.0);
            // the strip of the nearest central meridian: Stuttgart (9.18 E) lies in strip 3 (9 E)
            Assert.Equal(3, (int)(Convert(CoordinateType.MIVATIX_CRS_GK, 48.78, 9.18).X / 1000000));
            Near(464915.29, 5649943.86, Convert(CoordinateType.MIVATIX_CRS_UTM, 51.0, 8.5), 0.1);
            // earth-centred WGS84 keeps the hemisphere: south and west give negative Z and Y
            Cartesian north = Convert(CoordinateType.MIVATIX_CRS_WGS84, 51.0, 8.5), south = Convert(CoordinateType.MIVATIX_CRS_WGS84, -51.0, -8.5);
            // For the standard earth-centred formulas, X ∝ cos(lat)·cos(lon) is unchanged by
            // negating both angles, while Y ∝ sin(lon) and Z ∝ sin(lat) flip sign, so the tuples
            // must match.
            Assert.Equal((north.X, -north.Y, -north.Z), (south.X, south.Y, south.Z));

            var local = new CoordinateConverter(CoordinateType.C_2D);
            Geodetic raised = new Geodetic();
            // The converter raises TangentPlaneUpdate with its reference point, which is captured
            // here to check which point it took.
            local.TangentPlaneUpdate += (sender, args) => raised = args.reference;
            // The first converted point becomes the plane's origin.
            Near(0, 0, local.Convert(Wgs84(52.0, 5.0)), 1e-9);
            Assert.Equal(52.0, raised.Latitude, 9);
            Cartesian moved = local.Convert(Wgs84(52.01, 5.01));
            // 0.01° of longitude at 52° N is about 686.78 m east, and 0.01° of latitude is about
            // 1112.67 m north.
            Near(686.78, 1112.67, moved, 0.05);
            Geodetic back = local.InverseTangentPlane(moved);
            // The inverse of the plane position must land within 0.01 of the original point.
            Assert.True(CrsDefs.Distance2D(back, Wgs84(52.01, 5.01)) < 0.01);
        }

        [Fact]
        public void GaussKruegerBackToWgs84()
        {
            Cartesian gk = Convert(CoordinateType.MIVATIX_CRS_GK, 51.0, 8.5);
            // Northing (Y) goes before easting (X) here; the two strings pass through unchanged.
            var wgs84 = new GK_in_WGS84(gk.Y, gk.X, 0, "Automatische Ermittlung", "Deutschland Potsdamm 2001");
            Assert.True(CrsDefs.Distance2D(Wgs84(wgs84.Latitude, wgs84.Longitude), Wgs84(51.0, 8.5)) < 3.0);
            // PROJ 9 with +towgs84=598.1,73.7,418.2,0.202,0.045,-2.455,6.7 (DHDN Potsdam 2001)
            var proj = new GK_in_WGS84(5651764.33, 3464975.56, 0, "Automatische Ermittlung", "Deutschland Potsdamm 2001");
            // PROJ's own easting and northing must come back within 0.05 of PROJ's latitude and
            // longitude.
            Assert.True(CrsDefs.Distance2D(Wgs84(proj.Latitude, proj.Longitude), Wgs84(50.999997614, 8.500010795)) < 0.05);
        }

        /// <summary>
        /// Projects p onto each segment and clamps t to [0,1] so the foot stays on the segment,
        /// then keeps the smallest distance. For example, p=(10,50) on (0,0)-(0,100) gives
        /// t=5000/10000=0.5, foot (0,50), distance 10.
        /// </summary>
        static double DistanceToLine(Cartesian p, Cartesian[] line)
        {
            double best = double.MaxValue;
            for (int i = 1; i < line.Length; i++)
            {
                Cartesian a = line[i - 1], d = line[i] - a;
                double t = Math.Max(0, Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / (d.X * d.X + d.Y * d.Y)));
                best = Math.Min(best, CrsDefs.Distance2D(p, new Cartesian(a.X + t * d.X, a.Y + t * d.Y)));
            }
            return best;
        }

        static Cartesian[] Line(params double[] xy)
        {
            // Pairs the flat list into points; an odd trailing number is dropped by the integer
            // halving.
            return Enumerable.Range(0, xy.Length / 2).Select(i => new Cartesian(xy[2 * i], xy[2 * i + 1])).ToArray();
        }

        [Fact]
        public void TranslocateKeepsTheOffsetDistance()
        {
            Cartesian[] segment = Line(0, 0, 0, 100);
            // A positive offset moves a north-going segment to its right, east, by exactly 10.
            Assert.Equal(Line(10, 0, 10, 100), LineTranslocator.Translocate(segment, 10f));

            Cartesian[] polyline = Line(0, 0, 100, 0, 100, 100);
            Cartesian[] inner = LineTranslocator.Translocate(polyline, -10f);
            Assert.All(inner, p => Assert.Equal(10, DistanceToLine(p, polyline), 6));

            Cartesian[] square = Line(0, 0, 100, 0, 100, 100, 0, 100, 0, 0);
            Cartesian[] shrunk = LineTranslocator.Translocate(square, -30f);
            Assert.All(shrunk, p => Assert.Equal(30, DistanceToLine(p, square), 6));
            // The 100-unit square shrunk by 30 on each side has side 40, so its area is 1600; the
            // positive sign shows that the orientation is kept.
            Assert.Equal(1600, CrsDefs.SignedPolygonArea(shrunk), 6);
            Cartesian[] grown = LineTranslocator.Translocate(square, 10f);
            Assert.Equal(grown[0], grown[grown.Length - 1]);
            // The 10.61 upper bound rules out sharp mitred corners, which would lie 10·√2 ≈ 14.14
            // from the square.
            Assert.All(grown, p => Assert.InRange(DistanceToLine(p, square), 10 - 1e-6, 10.61));

            // a hook shorter than the offset is cut off as a whisker: the first segment's offset is left
            Assert.Equal(CrsDefs.TranslateLineSegment(Line(0, 10, 30, 40), -15f), LineTranslocator.Translocate(Line(0, 10, 30, 40, 20, 40, 10, 40, 0, 40), -15f));

            Assert.Throws<ArgumentException>(() => LineTranslocator.Translocate(null, 1f));
            Assert.Throws<ArgumentException>(() => LineTranslocator.Translocate(Line(1, 1), 1f));
            // Null, a single point, and a line whose first and last segments cross are all
            // rejected.
            Assert.Throws<ArgumentException>(() => LineTranslocator.Translocate(Line(0, 0, 10, 10, 10, 0, 0, 10), 1f));
        }

        [Fact]
        public void PositionBasedSpeedFollowsTheTrack()
        {
            var speed = new PositionBasedSpeed();
            for (int i = 0; i <= 5; i++)
            {
                // Checked before each of the first six samples, so the value stays 0 until six
                // positions are in.
                Assert.Equal(0f, speed.Value);
                speed.Add(new Cartesian(2.0 * i, 0), 1000 * i);
            }
            // The six samples move 2 units every 1000 time units, which gives 2.
            Assert.Equal(2f, speed.Value);
            speed.Add(new Cartesian(2000, 0), 6000);
            // A jump of 1990 units in one step drops the value back to 0.
            Assert.Equal(0f, speed.Value);
        }

        [Fact]
        public void SignedAreaAndHeading()
        {
            Assert.Equal(100, CrsDefs.SignedPolygonArea(Line(0, 0, 10, 0, 10, 10, 0, 10)));
            // Counter-clockwise order gives +100, and the same square clockwise gives -100.
            Assert.Equal(-100, CrsDefs.SignedPolygonArea(Line(0, 0, 0, 10, 10, 10, 10, 0)));
            Cartesian origin = new Cartesian(0, 0);
            // Headings run clockwise from +Y: north 0, east π/2, south π, west 3π/2.
            Assert.Equal(new[] { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 },
                Line(0, 1, 1, 0, 0, -1, -1, 0).Select(p => CrsDefs.LineHeading(origin, p)));
        }

        [Fact]
        public void DouglasPeuckerKeepsEndsAndCorners()
        {
            Geodetic[] track = { Wgs84(52, 5), Wgs84(52, 5.001), Wgs84(52, 5.002), Wgs84(52.001, 5.003), Wgs84(52.002, 5.004) };
            // track[1] lies on the straight run along 52° N and track[3] on the diagonal from
            // track[2] to track[4], so both go; track[2] is the bend and stays.
            Assert.Equal(new[] { track[0], track[2], track[4] }, CrsDefs.DouglasPeuckerReduction(track, 1e-6));
        }

        [Fact]
        public void SegmentIntersectionInsideAndOutside()
        {
            double[] crossing = CrsDefs.IntersectionTerms(Line(0, 0, 10, 10), Line(0, 10, 10, 0));
            Assert.True(CrsDefs.Intersect(crossing));
            // The two diagonals of the 10-unit square meet at their midpoint (5,5).
            Assert.Equal(new Cartesian(5, 5), CrsDefs.IntersectionCoord(crossing, new Cartesian(0, 0)));
            Assert.Equal((new Cartesian(4, 6, 8), new Cartesian(2, 2, 2)), (new Cartesian(3, 4, 5) + new Cartesian(1, 2, 3), new Cartesian(3, 4, 5) - new Cartesian(1, 2, 3))); // heights kept
            // The short segment ends at (1,1), before the other line at (5,5), so there is no
            // crossing; parallel segments also give false.
            Assert.False(CrsDefs.Intersect(CrsDefs.IntersectionTerms(Line(0, 0, 1, 1), Line(0, 10, 10, 0))));
            Assert.False(CrsDefs.Intersect(CrsDefs.IntersectionTerms(Line(0, 0, 10, 0), Line(0, 1, 10, 1))));
        }
    }
}
