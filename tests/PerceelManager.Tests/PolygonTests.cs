/*
 * Builds single-part rings from flat x,y lists and checks the winding direction and
 * self-intersection Polygon reports for them. It also checks a two-part polygon, where the jump
 * from the last point of one part to the first of the next must not count as an edge.
 */
using Mivatix.Shp;
using Xunit;

namespace PerceelManager.Tests
{
    public class PolygonTests
    {
        /// <summary>
        /// Arguments are x,y pairs, so the ring gets half as many points as numbers and a single
        /// part; for example, 10 numbers give 5 points, the last repeating the first to close the
        /// ring.
        /// </summary>
        static Polygon Ring(params double[] xy)
        {
            var polygon = new Polygon(1, xy.Length / 2);
            for (int i = 0; i < polygon.NumPoints; i++)
                polygon.Points[i] = new Point(xy[2 * i], xy[2 * i + 1]);
            return polygon;
        }

        [Fact]
        public void OrientationAndSelfIntersection()
        {
            Polygon counterClockwise = Ring(0, 0, 10, 0, 10, 10, 0, 10, 0, 0);
            Polygon clockwise = Ring(0, 0, 0, 10, 10, 10, 10, 0, 0, 0);
            // Edges (0,0)-(10,10) and (10,0)-(0,10) cross at (5,5).
            Polygon bowTie = Ring(0, 0, 10, 10, 10, 0, 0, 10, 0, 0);

            Assert.False(counterClockwise.IsClockwise);
            Assert.True(clockwise.IsClockwise);
            Assert.False(counterClockwise.IsSelfintersecting);
            Assert.True(bowTie.IsSelfintersecting);

            // an outer ring with a hole: the step between the parts is no edge; a hole crossing the outer ring is found
            Polygon holed = Ring(0, 0, 0, 10, 10, 10, 10, 0, 0, 0, 2, 2, 4, 2, 4, 4, 2, 4, 2, 2);
            holed.NumParts = 2;
            // Parts holds each part's first point index: the outer ring is points 0 to 4 and the
            // hole is points 5 to 9.
            holed.Parts = new[] { 0, 5 };
            Assert.False(holed.IsSelfintersecting);
            // Point 7 moves from (4,4) to (12,4), so the hole's edges to (4,2) and (2,4) cross the
            // outer ring's edge at x = 10.
            holed.Points[7].X = 12;
            Assert.True(holed.IsSelfintersecting);
        }
    }
}
