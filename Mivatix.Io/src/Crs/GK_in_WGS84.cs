using System;

namespace Mivatix.Crs
{
    /// <summary>
    /// Gauss-Krueger coordinates (Bessel 1841, DHDN) converted to WGS84 latitude and longitude in degrees.
    /// </summary>
    public class GK_in_WGS84
    {
        private const double A = 6377397.155;       // Bessel 1841 semimajor radius in m
        private const double F = 299.1528128;       // Bessel 1841 inverse flattening

        public double Latitude { get; private set; }
        public double Longitude { get; private set; }

        /// <param name="hochwert">Northing in m</param>
        /// <param name="rechtswert">Easting in m, its first digit the strip number</param>
        /// <param name="height">Height in m</param>
        /// <param name="strip">Strip choice; the strip is always taken from the Rechtswert</param>
        /// <param name="datum">Datum shift; always DHDN Potsdam 2001</param>
        public GK_in_WGS84(double hochwert, double rechtswert, double height, string strip, string datum)
        {
            // Strip and central meridian from the first digit of the Rechtswert
            int zone = (int)(rechtswert / 1000000);
            // The strip digit and the 500000 m false easting are removed, leaving the distance
            // from the central meridian. Example: 3512345 gives zone 3 and y = 12345.
            double y = rechtswert - zone * 1000000 - 500000.0;

            // Footpoint latitude from the meridian arc
            double f = 1.0 / F;
            double n = f / (2 - f);
            double e2 = 2 * f - f * f;
            double alpha = A * (1 - f / 2) * (1 + n * n / 4 + Math.Pow(n, 4) / 64);
            // Northing divided by the meridian-arc factor; the series below turns it into the
            // footpoint latitude in radians.
            double s = hochwert / alpha;
            double phiF = s + (3 * n / 2 - 27 * Math.Pow(n, 3) / 32) * Math.Sin(2 * s)
                + (21 * n * n / 16 - 55 * Math.Pow(n, 4) / 32) * Math.Sin(4 * s)
                + 151 * Math.Pow(n, 3) / 96 * Math.Sin(6 * s) + 1097 * Math.Pow(n, 4) / 512 * Math.Sin(8 * s);

            double t = Math.Tan(phiF);
            double t2 = t * t;
            double cos = Math.Cos(phiF);
            double eta2 = e2 / (1 - e2) * cos * cos;
            double N = A / Math.Sqrt(1 - e2 * Math.Sin(phiF) * Math.Sin(phiF));

            // Series in powers of y / N about the footpoint latitude, so it is evaluated from the
            // central meridian outward.
            double lat = phiF - t * (1 + eta2) * y * y / (2 * N * N)
                + t * (5 + 3 * t2 + 6 * eta2 - 6 * t2 * eta2) * Math.Pow(y, 4) / (24 * Math.Pow(N, 4))
                - t * (61 + 90 * t2 + 45 * t2 * t2) * Math.Pow(y, 6) / (720 * Math.Pow(N, 6));
            // The central meridian is zone * 3 degrees, e.g. 9 degrees for zone 3.
            double lon = zone * 3 * Constants.DEG2RAD + y / (N * cos)
                - (1 + 2 * t2 + eta2) * Math.Pow(y, 3) / (6 * Math.Pow(N, 3) * cos)
                + (5 + 28 * t2 + 24 * t2 * t2) * Math.Pow(y, 5) / (120 * Math.Pow(N, 5) * cos);

            // DHDN (Potsdam 2001) to WGS84: 7-parameter Helmert transformation
            Geodetic potsdam = new Geodetic { Latitude = lat * Constants.RAD2DEG, Longitude = lon * Constants.RAD2DEG, Height = height };
            double[] T = { 598.1, 73.7, 418.2 };                             // Tx, Ty, Tz in meters
            double[] R = { -0.202 / 206264.806, -0.045 / 206264.806, 2.455 / 206264.806 }; // Rx, Ry, Rz in radians
            // The forward step to Cartesian uses the Bessel ellipsoid and the way back uses WGS84;
            // height only enters through this step.
            Cartesian cartesian = CoordinateConverter.HelmertTransform(CoordinateConverter.GeodeticToCartesian(potsdam, A, F), T, R, 6.7e-6);
            Geodetic wgs84 = CoordinateConverter.CartesianToGeodetic(cartesian, Constants.WGS84_a, 298.257223563);
            Latitude = wgs84.Latitude;
            Longitude = wgs84.Longitude;
        }
    }
}
