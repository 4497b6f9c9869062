using Mivatix.Shp;
using Xunit;

namespace PerceelManager.Tests
{
    public class PolygonTests
    {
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
            Polygon bowTie = Ring(0, 0, 10, 10, 10, 0, 0, 10, 0, 0);

            Assert.False(counterClockwise.IsClockwise);
            Assert.True(clockwise.IsClockwise);
            Assert.False(counterClockwise.IsSelfintersecting);
            Assert.True(bowTie.IsSelfintersecting);
        }
    }
}
