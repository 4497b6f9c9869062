using System;
using System.Collections.Generic;

namespace Mivatix.Crs
{
    /// <summary>
    /// Plane geometry on Cartesian coordinates (x east, y north) and distances on the sphere.
    /// </summary>
    public static class CrsDefs
    {
        /// <summary>
        /// Sum of the segment lengths of a line
        /// </summary>
        public static double LineLength(Cartesian[] line)
        {
            // An empty or single-point line gives 0.
            double length = 0.0;
            for (int i = 1; i < line.Length; i++)
                length += Distance2D(line[i - 1], line[i]);
            return length;
        }

        /// <summary>
        /// Shoelace area, positive when the ring runs counter-clockwise
        /// </summary>
        public static double SignedPolygonArea(Cartesian[] polygon)
        {
            // The index wraps with %, so the ring need not repeat its first point; if it does, the
            // closing term is zero. Example: (0,0),(1,0),(1,1),(0,1) sums to 2 and gives area 1.
            // An empty array gives 0.
            double area = 0.0;
            for (int i = 0; i < polygon.Length; i++)
            {
                Cartesian p1 = polygon[i];
                Cartesian p2 = polygon[(i + 1) % polygon.Length];
                area += p1.X * p2.Y - p2.X * p1.Y;
            }
            return area / 2.0;
        }

        /// <summary>
        /// Heading from one point to another in radians, clockwise from north, 0..2pi
        /// </summary>
        public static double LineHeading(Cartesian from, Cartesian to)
        {
            // Arguments are (dx, dy) rather than (dy, dx), which makes 0 north and turns
            // clockwise. Example: due west gives -pi/2, shifted up to 3pi/2.
            double heading = Math.Atan2(to.X - from.X, to.Y - from.Y);
            return heading < 0 ? heading + Constants.DOUBLE_PI : heading;
        }

        public static double Distance2D(Cartesian p1, Cartesian p2)
        {
            return p1.Distance2D(p2);
        }

        /// <summary>
        /// Great circle distance in metres
        /// </summary>
        public static double Distance2D(Geodetic g1, Geodetic g2)
        {
            // Haversine form; index 0 is used as latitude and 1 as longitude, as in ToPlane.
            double[] r1 = g1.ToRadians();
            double[] r2 = g2.ToRadians();
            double sinLat = Math.Sin((r2[0] - r1[0]) / 2);
            double sinLon = Math.Sin((r2[1] - r1[1]) / 2);
            double h = sinLat * sinLat + Math.Cos(r1[0]) * Math.Cos(r2[0]) * sinLon * sinLon;
            // Rounding can push sqrt(h) slightly above 1 for near-antipodal points, and Asin would
            // then return NaN, so it is clamped.
            return 2 * Constants.R * 1000.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(h)));
        }

        /// <summary>
        /// Douglas-Peucker line simplification, tolerance in degrees
        /// </summary>
        public static Geodetic[] DouglasPeuckerReduction(Geodetic[] points, double tolerance)
        {
            // Null and arrays of fewer than three points come back as the same reference, not a
            // copy.
            if (points == null || points.Length < 3)
                return points;
            bool[] keep = new bool[points.Length];
            // Both endpoints are always kept; Reduce only marks interior points.
            keep[0] = keep[points.Length - 1] = true;
            Reduce(points, 0, points.Length - 1, tolerance, keep);
            List<Geodetic> result = new();
            for (int i = 0; i < points.Length; i++)
                if (keep[i])
                    result.Add(points[i]);
            return result.ToArray();
        }

        private static void Reduce(Geodetic[] points, int first, int last, double tolerance, bool[] keep)
        {
            // farthest stays 0 when no interior point lies off the chord, or there is none, which
            // ends the recursion below.
            double maxDistance = 0.0;
            int farthest = 0;
            Cartesian a = ToPlane(points[first]);
            Cartesian b = ToPlane(points[last]);
            for (int i = first + 1; i < last; i++)
            {
                double distance = PerpendicularDistance(a, b, ToPlane(points[i]));
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                    farthest = i;
                }
            }
            if (maxDistance > tolerance && farthest != 0)
            {
                keep[farthest] = true;
                Reduce(points, first, farthest, tolerance, keep);
                Reduce(points, farthest, last, tolerance, keep);
            }
        }

        private static Cartesian ToPlane(Geodetic g)
        {
            double[] degrees = g.ToDegrees();
            // Longitude becomes x and latitude y in plain degrees, so distances and the tolerance
            // are in degrees, not metres.
            return new Cartesian(degrees[1], degrees[0]);
        }

        private static double PerpendicularDistance(Cartesian a, Cartesian b, Cartesian p)
        {
            double length = a.Distance2D(b);
            // A zero-length chord (first and last points equal) falls back to the distance from
            // that point.
            if (length == 0.0)
                return a.Distance2D(p);
            return Math.Abs((b.X - a.X) * (a.Y - p.Y) - (a.X - p.X) * (b.Y - a.Y)) / length;
        }

        /// <summary>
        /// Terms of the crossing of two lines: terms[0] / terms[2] is the position along seg1,
        /// terms[1] / terms[2] along seg2; terms[3], terms[4] the direction of seg1.
        /// </summary>
        public static double[] IntersectionTerms(Cartesian[] seg1, Cartesian[] seg2)
        {
            double dx1 = seg1[1].X - seg1[0].X;
            double dy1 = seg1[1].Y - seg1[0].Y;
            double dx2 = seg2[1].X - seg2[0].X;
            double dy2 = seg2[1].Y - seg2[0].Y;
            double ex = seg2[0].X - seg1[0].X;
            double ey = seg2[0].Y - seg1[0].Y;
            // Zero when the lines are parallel or collinear, so callers must check before
            // dividing. Example: seg1 (0,0)-(2,0) and seg2 (1,-1)-(1,1) give terms 2, 2, 4; both
            // positions are 0.5 and the crossing is (1,0).
            double denominator = dx1 * dy2 - dy1 * dx2;
            return new[] { ex * dy2 - ey * dx2, ex * dy1 - ey * dx1, denominator, dx1, dy1 };
        }

        /// <summary>
        /// The crossing point of IntersectionTerms, from the start of seg1
        /// </summary>
        public static Cartesian IntersectionCoord(double[] terms, Cartesian seg1Start)
        {
            double a = terms[0] / terms[2];
            return new Cartesian(seg1Start.X + a * terms[3], seg1Start.Y + a * terms[4]);
        }

        /// <summary>
        /// True when the crossing lies within both segments
        /// </summary>
        public static bool Intersect(double[] terms)
        {
            // Parallel lines never count as crossing.
            if (terms[2] == 0.0)
                return false;
            double a = terms[0] / terms[2];
            double b = terms[1] / terms[2];
            // Bounds are inclusive, so segments that merely touch at an end count as crossing.
            return a >= 0 && a <= 1 && b >= 0 && b <= 1;
        }

        /// <summary>
        /// Removes consecutive equal points
        /// </summary>
        public static void RemoveDuplicates(ref Cartesian[] line)
        {
            List<Cartesian> result = new();
            foreach (Cartesian c in line)
                if (result.Count == 0 || result[result.Count - 1] != c)
                    result.Add(c);
            line = result.ToArray();
        }

        /// <summary>
        /// True when two segments that are not neighbours cross
        /// </summary>
        public static bool IsSelfIntersecting(Cartesian[] line)
        {
            int n = line.Length - 1;
            // A closed ring needs at least three segments; its first and last segments share
            // line[0] and are skipped below.
            bool closed = n > 2 && line[0] == line[n];
            for (int i = 0; i < n; i++)
            {
                // Starting at i + 2 skips the next segment, which shares line[i + 1] and would
                // always touch.
                for (int j = i + 2; j < n; j++)
                {
                    if (closed && i == 0 && j == n - 1)
                        continue;
                    double[] terms = IntersectionTerms(new[] { line[i], line[i + 1] }, new[] { line[j], line[j + 1] });
                    if (Intersect(terms))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parallel shift of a segment, positive offset to the right of its direction
        /// </summary>
        public static Cartesian[] TranslateLineSegment(Cartesian[] segment, double offset)
        {
            double length = segment[0].Distance2D(segment[1]);
            // The unit normal (dy, -dx) points right of the direction. Example: (0,0)->(0,10) with
            // offset 2 moves both points to x = 2. A zero-length segment divides by zero and gives
            // NaN.
            double dx = (segment[1].Y - segment[0].Y) / length * offset;
            double dy = -(segment[1].X - segment[0].X) / length * offset;
            return new[]
            {
                new Cartesian(segment[0].X + dx, segment[0].Y + dy),
                new Cartesian(segment[1].X + dx, segment[1].Y + dy)
            };
        }

        /// <summary>
        /// n points on the quadratic Bezier curve from the first to the last control point
        /// </summary>
        public static Cartesian[] QuadraticBezier(Cartesian[] controlPoints, int n)
        {
            // At least two points, so n - 1 is never zero and both end control points are emitted:
            // t = 0 gives controlPoints[0], t = 1 gives controlPoints[2]. Three control points are
            // required.
            if (n < 2)
                n = 2;
            Cartesian[] result = new Cartesian[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / (n - 1);
                double u = 1 - t;
                result[i] = new Cartesian(
                    u * u * controlPoints[0].X + 2 * u * t * controlPoints[1].X + t * t * controlPoints[2].X,
                    u * u * controlPoints[0].Y + 2 * u * t * controlPoints[1].Y + t * t * controlPoints[2].Y);
            }
            return result;
        }
    }
}
