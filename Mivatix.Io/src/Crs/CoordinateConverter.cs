using System;
using System.Reflection;
using Mivatix.Common;
using Mivatix.Mathematics;

namespace Mivatix.Crs
{
    /// <summary>
    /// Converts WGS84 geodetic positions into the coordinate system chosen by Target. Each
    /// conversion stores its input in gWGS84, and the datum properties read that field. It also
    /// keeps the GK zone and the tangent plane between calls, so results depend on earlier calls on
    /// the same instance.
    /// </summary>
    public class CoordinateConverter
    {
        public delegate void TangentPlaneEventHandler(object sender, TangentPlaneEventArgs ltpInfo);

        private TangentPlaneEventHandler tangentPlaneUpdate = null;
        public event TangentPlaneEventHandler TangentPlaneUpdate
        {
            // Lock(this) serialises only subscribing and unsubscribing.
            add { lock (this) { tangentPlaneUpdate += value; } }
            remove { lock (this) { tangentPlaneUpdate -= value; } }
        }

        #region Attributes
        private double GpsLat;
        private double GpsLon;
        private double GpsAlt;
        private double GpsLatOrigin;

        /// <summary>
        /// These defaults of 10 and 0.1 apply until UpdateTangentPlane runs. Each factor stays the
        /// reciprocal of its Inv partner.
        /// </summary>
        private double GpsFLat = 10;
        private double GpsFLon = 10;

        private double InvGpsFLat = 0.1;
        private Double InvGpsFLon = 0.1;

        private CoordinateType tCRS;
        private Geodetic gWGS84;
        private int iUTMZone;
        private int iGKZone;

        #endregion

        #region Constructors
        public CoordinateConverter()
        {
            // -20000000 marks "no tangent plane yet". ConvertToLocal tests for this exact value,
            // and a latitude in degrees never reaches it.
            this.GpsLatOrigin = -20000000;
        }
        public CoordinateConverter(CoordinateType target)
        {
            this.GpsLatOrigin = -20000000;
            this.tCRS = target;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Coordinate reference system target.
        /// </summary>
        public CoordinateType Target
        {
            get { return tCRS; }
            set { tCRS = value; }
        }

        /// <value>
        /// Library version.
        /// </value>
        public String Version
        {
            get
            {
                Version t = Assembly.GetExecutingAssembly().GetName().Version;
                // The Revision part of the assembly version is left out.
                return String.Format("{0}.{1}.{2}",t.Major,t.Minor,t.Build);
            }
        }
        #endregion

        #region Private Properties
        /// <value>
        /// Geodetic coordinates in datum Potsdam.
        /// </value>
        private Geodetic gPotsdam
        {
            // Each access recomputes the whole chain from gWGS84 through a Helmert shift. Potsdam
            // and Bessel 1841 share one ellipsoid (a and inverse flattening) but use different
            // shift parameters.
            get { return CartesianToGeodetic(cPotsdam, 6377397.155, 299.1528128); }
        }

        /// <value>
        /// Geodetic coordinates in datum Bessel 1841.
        /// </value>
        private Geodetic gBessel1841
        {
            get { return CartesianToGeodetic(cBessel1841, 6377397.155, 299.1528128); }
        }

        /// <value>
        /// Geodetic coordinates in datum Hayford 1924.
        /// </value>
        private Geodetic gHayford1924
        {
            get { return CartesianToGeodetic(cHayford1924, 6378388, 297.0); }
        }

        /// <value>
        /// Cartesian coordinates in WGS84.
        /// </value>
        private Cartesian cWGS84
        {
            // This reads gWGS84, which only Convert(Geodetic) sets. Before the first Convert it
            // holds the default value. The last argument is the inverse flattening.
            get { return GeodeticToCartesian(gWGS84, Constants.WGS84_a, 298.257223563); }
        }

        /// <value>
        /// Cartesian coordinates in datum Potsdam.
        /// </value>
        private Cartesian cPotsdam
        {
            get
            {
                double[] T = { -591.28, -81.35, -396.39 };    // Tx, Ty, Tz in meters
                double[] R = { 7.1607e-06, -3.56823e-07, -7.06858e-06 }; // Rx, Ry, Rz in radians
                double D = -9.820000000049234e-06;           // scale difference (dimensionless)

                // HelmertTransform expects the coordinate-frame rotation layout and a scale
                // difference, not a scale factor.
                return HelmertTransform(cWGS84, T, R, D);
            }
        }


        /// <value>
        /// Cartesian coordinates in datum Bessel 1841.
        /// </value>
        private Cartesian cBessel1841
        {
            get
            {
                double[] T = { -565.036, -49.914, -465.839 }; // Tx, Ty, Tz in meters
                double[] R = { -1.9848e-06, 1.7439e-06, -9.0587e-06 }; // Rx, Ry, Rz in radians
                double D = -4.0772e-06;                     // scale difference (dimensionless)

                return HelmertTransform(cWGS84, T, R, D);
            }
        }

        /// <value>
        /// Cartesian coordinates in datum Hayford 1924.
        /// </value>
        private Cartesian cHayford1924
        {
            get
            {
                double[] T = { 106.868628, -52.297783, 103.723893 }; // Tx, Ty, Tz in meters
                double[] R = { 1.63174e-06, -2.21538e-06, 8.93116e-06 }; // Rx, Ry, Rz in radians
                double D = 1.2747e-06;                      // scale difference (dimensionless)

                return HelmertTransform(cWGS84, T, R, D);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Convert WGS84 position to the target CRS in local ENU plane coordinates or as map projections
        /// - MIVATIX_CRS_LOCAL  - Tangent plane coordinates (X->East, Y->North)
        /// - MIVATIX_CRS_RD     - Dutch Rijksdriehoek (Triangulation) coordinates (X -> x, Y -> y)
        /// - MIVATIX_CRS_LAMBERT- Belgian Lambert (72) coordinates (X -> x, Y -> y)
        /// - MIVATIX_CRS_GK     - German Gauss-Kruger coordinates (X -> y, Y -> x)
        /// - MIVATIX_CRS_UTM    - German UTM coordinates (X -> y, Y -> x)
        /// </summary>
        /// <param name="position">Longitude, Latitude, Height in radians</param>
        /// <returns>Position in the target CRS</returns>
        public double[] Convert(double[] position)
        {
            // Invalid input gives {0,0,0}, which cannot be told apart from a real result at the
            // origin.
            Geodetic input = new Geodetic();
            input.FromRadians(position);
            if (input.IsValid)
            {
                Cartesian Result = this.Convert(input);
                double[] ret = new double[3];
                ret[0] = Result.X;
                ret[1] = Result.Y;
                ret[2] = Result.Z;
                return ret;
            }
            return new double[3];
        }

        /// <summary>
        /// Convert WGS84 position to the target CRS in local ENU plane coordinates or as map projections
        /// - CRS_LTP   - Tangent plane coordinates (X->East, Y->North)
        /// - CRS_RD    - Dutch Rijksdriehoek (Triangulation) coordinates (X -> x, Y -> y)
        /// - CRS_LAM72 - Belgian Lambert (72) coordinates (X -> x, Y -> y)
        /// - CRS_GK    - German Gauss-Kruger coordinates (X -> y, Y -> x)
        /// - CRS_UTM   - German UTM coordinates (X -> y, Y -> x)
        /// </summary>
        /// <param name="position">Geodetic position</param>
        /// <returns>Position in the target CRS</returns>
        public Cartesian Convert(Geodetic position)
        {
            // This must come before the switch, because the private datum properties read gWGS84
            // rather than the argument.
            gWGS84 = position;
            switch (tCRS)
            {
                case CoordinateType.MIVATIX_CRS_RD: return ConvertToNL_RD(gWGS84);
                case CoordinateType.MIVATIX_CRS_LAMBERT: return ConvertToBE_LM72(gWGS84);
                // LAM72 maps to the German Lambert method, while LAMBERT maps to the Belgian one.
                // An unlisted value returns a zero vector.
                case CoordinateType.MIVATIX_CRS_LAM72: return ConvertToDE_LM72(gWGS84);
                case CoordinateType.MIVATIX_CRS_GK: return ConvertToDE_GK(gWGS84);
                case CoordinateType.MIVATIX_CRS_UTM: return ConvertToUTM(gWGS84);
                // For a WGS84 target the result is earth-centred cartesian X, Y, Z, not latitude
                // and longitude.
                case CoordinateType.MIVATIX_CRS_WGS84: return cWGS84;
                case CoordinateType.MIVATIX_CRS_LOCAL: return ConvertToLocal(gWGS84);
                default: return new Cartesian();
            }
        }
        #endregion

        #region Private Methods
        #region WGS84Converter
        /// <summary>
        /// Conversion from WGS84 to Dutch Rijksdriehoek (Triangulation) coordinates
        /// </summary>
        /// <param name="source">Horizontal WGS84 coordinate</param>
        /// <returns></returns>
        private Cartesian ConvertToNL_RD(Geodetic source)
        {
            double[] kP = { 190066.98903, -11830.85831, -114.19754, -32.38360, -2.34078, -0.60639, 0.15774, -0.04158, -0.00661 };
            double[] kQ = { 309020.31810, 3638.36193, -157.95222, 72.97141, 59.79734, -6.43481, 0.09351, -0.07379, -0.05419, -0.03444 };
            // Converting WGS84 to Bessel 1841
            Geodetic ret = gBessel1841;
            // Del Phi and Lambda to Amersfoort 

            double dP = 0.36 * (ret.Latitude - 52.156160556);
            // Multiplying by 0.36 turns degrees into units of 10000 arc-seconds (3600/10000). The
            // polynomial coefficients are scaled for these units.
            double dL = 0.36 * (ret.Longitude - 5.387638889); 
            // Every X term holds an odd power of dL, so X changes sign across the reference
            // meridian.
            double X = (
                kP[0] * dL +
                kP[1] * dP * dL +
                kP[2] * Math.Pow(dP, 2) * dL +
                kP[3] * Math.Pow(dL, 3) +
                kP[4] * Math.Pow(dP, 3) * dL +
                kP[5] * dP * Math.Pow(dL, 3) +
                kP[6] * Math.Pow(dP, 2) * Math.Pow(dL, 3) +
                kP[7] * Math.Pow(dP, 4) * dL +
                kP[8] * Math.Pow(dL, 5)
                );
            // The kQ indices are not in ascending order. Each coefficient belongs to the term it
            // multiplies, so keep each index with its own power terms.
            double Y = (
                kQ[0] * dP +
                kQ[3] * Math.Pow(dP, 2) +
                kQ[1] * Math.Pow(dL, 2) +
                kQ[2] * dP * Math.Pow(dL, 2) +
                kQ[5] * Math.Pow(dP, 2) * Math.Pow(dL, 2) +
                kQ[4] * Math.Pow(dP, 3) +
                kQ[9] * Math.Pow(dP, 4) +
                kQ[6] * Math.Pow(dL, 4) +
                kQ[7] * Math.Pow(dP, 3) * Math.Pow(dL, 2) +
                kQ[8] * dP * Math.Pow(dL, 4)
                );

            // The false origin of 155000/463000 is added here. Z is the height on the Bessel
            // ellipsoid.
            return new Cartesian() { X = 155000.000 + X, Y = 463000.000 + Y, Z = ret.Height };
        }

        /// <summary>
        /// Conversion from WGS84 to Belgian Lambert (72) Coordinates
        /// </summary>
        /// <param name="source">Horizontal WGS84 coordinate</param>
        /// <returns></returns>
        private Cartesian ConvertToBE_LM72(Geodetic source)
        {
            // Converting WGS84 to Hayford 1924
            Geodetic ret = gHayford1924;
            // Redefinition of angles fom Degree to Radians
            double lat = ret.Latitude * Constants.DEG2RAD;
            double lon = ret.Longitude * Constants.DEG2RAD;

            // Load constants
            double n = Math.Cos(0.869755754) / Math.Sqrt(1.0 - 0.00672267 * Math.Sin(0.869755754) * Math.Sin(0.869755754));
            // This is a Lambert conformal conic with two standard parallels of 0.869755754 and
            // 0.89302681 rad. 0.00672267 is e² and 0.08199189 is e of the Hayford ellipsoid
            // (0.08199189² = 0.00672267).
            double n1 = Math.Cos(0.89302681) / Math.Sqrt(1.0 - 0.00672267 * Math.Sin(0.89302681) * Math.Sin(0.89302681));
            double tp = Math.Tan(Constants.PI_DIV4 - lat / 2.0) / Math.Pow((1 - 0.08199189 * Math.Sin(lat)) / (1 + 0.08199189 * Math.Sin(lat)), 0.08199189 / 2);
            // 0.35052028639744826 = π/4 - 0.869755754/2, and 0.3388847583974483 = π/4 -
            // 0.89302681/2. These must change together with the standard parallels.
            double tp1 = Math.Tan(0.35052028639744826) / Math.Pow((1 - 0.08199189 * Math.Sin(0.869755754)) / (1 + 0.08199189 * Math.Sin(0.869755754)), 0.08199189 / 2);
            double tp2 = Math.Tan(0.3388847583974483) / Math.Pow((1 - 0.08199189 * Math.Sin(0.89302681)) / (1 + 0.08199189 * Math.Sin(0.89302681)), 0.08199189 / 2);
            double log_n = Math.Log(n) - Math.Log(n1);
            double log_tp = Math.Log(tp1) - Math.Log(tp2);

            // c is the cone constant ln(n/n1)/ln(tp1/tp2), and yx is the factor that scales radius
            // with the cone.
            double c = log_n / log_tp;
            double yx = n / (c * Math.Pow(tp1, c));
            double R = 6378388.0 * yx * Math.Pow(tp, c);
            // The angle is measured from the central meridian at 0.076227022 rad, with the
            // longitude in radians.
            double a = c * (lon - 0.076227022);

            // The false easting of 150000.013 and the northing constant of 5400088.438 give the
            // grid origin. Z is always 0.
            double X = 150000.013 + R      * Math.Sin(a - 0.0);
            double Y = 5400088.438 - R     * Math.Cos(a - 0.0);

            return new Cartesian() { X = X, Y = Y, Z = 0.0 };
        }

        /// <summary>
        /// Conversion from WGS84 to German Lambert (72) Coordinates
        /// </summary>
        /// <param name="source">Horizontal WGS84 coordinate</param>
        /// <returns></returns>
        private Cartesian ConvertToDE_LM72(Geodetic source)
        {
            // Converting WGS84 to Hayford 1924
            Geodetic ret = gHayford1924;
            // Redefinition of angles fom Degree to Radians
            double lat = ret.Latitude * Constants.DEG2RAD;
            double lon = ret.Longitude * Constants.DEG2RAD;

            // Load constants
            double n = Math.Cos(0.869755754) / Math.Sqrt(1.0 - 0.00672267 * Math.Sin(0.869755754) * Math.Sin(0.869755754));
            // This uses the same cone as the Belgian method. Only the zero false origin and the
            // 0.14204E-3 rad angle offset below differ.
            double n1 = Math.Cos(0.89302681) / Math.Sqrt(1.0 - 0.00672267 * Math.Sin(0.89302681) * Math.Sin(0.89302681));
            double tp = Math.Tan(Constants.PI_DIV4 - lat / 2.0) / Math.Pow((1 - 0.08199189 * Math.Sin(lat)) / (1 + 0.08199189 * Math.Sin(lat)), 0.08199189 / 2);
            double tp1 = Math.Tan(0.35052028639744826) / Math.Pow((1 - 0.08199189 * Math.Sin(0.869755754)) / (1 + 0.08199189 * Math.Sin(0.869755754)), 0.08199189 / 2);
            double tp2 = Math.Tan(0.3388847583974483) / Math.Pow((1 - 0.08199189 * Math.Sin(0.89302681)) / (1 + 0.08199189 * Math.Sin(0.89302681)), 0.08199189 / 2);
            double log_n = Math.Log(n) - Math.Log(n1);
            double log_tp = Math.Log(tp1) - Math.Log(tp2);

            double c = log_n / log_tp;
            double yx = n / (c * Math.Pow(tp1, c));
            double R = 6378388.0 * yx * Math.Pow(tp, c);
            double a = c * (lon - 0.076227022);

            double X = 0.0 + R     * Math.Sin(a - 0.14204E-3);
            double Y = 0.0 - R     * Math.Cos(a - 0.14204E-3);

            return new Cartesian() { X = X, Y = Y, Z = 0.0 };
        }

        /// <summary>
        /// Conversion from WGS84 to German GAUSS-KRUGER zone of 3 degree
        /// </summary>
        /// <param name="source">Horizontal WGS84 coordinate</param>
        /// <returns></returns>
        private Cartesian ConvertToDE_GK(Geodetic source)
        {
            // False Easting
            double fe = 500000.0;
            // Converting WGS84 to Potsdam
            Geodetic ret = gPotsdam;
            // Get zone from longitute
            if (iGKZone == 0)
            {
                // The zone is fixed by the first position and reused for every later one, even one
                // that lies in another strip. For example, 7.4° gives floor(2.47+0.5) = 2, which
                // puts the central meridian at 6° and the easting prefix at 2000000. A result of 0
                // is computed again on the next call.
                iGKZone = (int)Math.Floor(ret.Longitude / 3.0 + 0.5);
            }
            // Get central meridian from zone and converting in radians
            double cml = iGKZone * 3;
            // The zone number becomes the millions digit of the easting.
            fe += iGKZone * 1000000;
            cml *= Constants.DEG2RAD;

            // Redefinition of angles fom Degree to Radians
            double lat = ret.Latitude * Constants.DEG2RAD;
            double lon = ret.Longitude * Constants.DEG2RAD;

            // Computation of Easting
            double t = (lon - cml) * Math.Cos(lat);

            // 0.00667437 is e² of the Bessel ellipsoid and 0.99332563 is 1-e², so c1 =
            // e'²·cos²(lat). t holds the longitude offset times cos(lat).
            double c1 = 0.00667437 * Math.Cos(lat) * Math.Cos(lat) / 0.99332563;
            double t1 = Math.Tan(lat) * Math.Tan(lat);
            // These are meridian arc series coefficients for the Bessel ellipsoid. m1 is the arc
            // length in metres.
            double m = lat * 0.9983293135421808;
            m -= Math.Sin(2.0 * lat) * 0.002507078117418812;
            m += Math.Sin(4.0 * lat) * 2.6232543950928846e-06;
            double m1 = 6377397.155 * (m - Math.Sin(6.0 * lat) * 3.387487244205659e-09);
            double n = 6.377397155e+6 / Math.Sqrt(1.0 - 0.00667437 * Math.Sin(lat) * Math.Sin(lat));
            // 0.389714702 = 58·e'² and 2.21734227 = 330·e'², with e'² ≈ 0.0067192 for Bessel.
            double a = ((5.0 - 18.0 * t1 + t1 * t1 + 72.0 * c1) - 0.389714702)*t*t/120.0 + (1.0 - t1 + c1)/6.0;
            // The scale factor is 1.0 here, where UTM uses 0.9996.
            double e1 = (1.0 + a*t*t) *t * 1.0 * n + fe;

            // Computation of Northing
            double c2 = (t*t/2.0 + ((61.0 - 58.0*t1 + t1*t1 + 600.0*c1) - 2.21734227) *t*t*t*t*t*t/720.0 + (5.0 - t1 + 9.0*c1 + 4.0*c1*c1) *t*t*t*t/24.0);
            double n1 = c2 * n * Math.Tan(lat);
            n1 = n1 + m1 - 0.0;
            double m2 = 0.0 + 1.0 * n1;

            double X = e1;
            double Y = m2;

            // Z is the WGS84 input height, not a Potsdam height.
            return new Cartesian() { X = X, Y = Y, Z = source.Height };
        }

        /// <summary>
        /// Convert from WGS84 to Universal Transverse Mercator coordinates (UTM)
        /// </summary>
        /// <param name="source">Horizontal WGS84 coordinate</param>
        /// <returns></returns>
        private Cartesian ConvertToUTM(Geodetic source)
        {
            int lon_zone = (int)(Math.Floor(gWGS84.Longitude));
            // The longitude is read as a magnitude with a hemisphere letter. For example, 7.4E
            // gives 7→1, which is zone 32 with a central meridian of 9°. 74.0W gives 72/6 = 12,
            // which is zone 18 at 75°, negated below.
            int zone = (lon_zone - lon_zone % 6) / 6;
            // Get UTM zone part
            if (gWGS84.LongitudeHemisphere == 'E')
            {
                iUTMZone = 31 + zone;
            }
            else
            {
                iUTMZone = 30 - zone;
            }

            // Get central meridian and change sign if in W coordinates
            double cml;
            // Zones up to 30 lie west of Greenwich and zones from 31 lie east.
            if (iUTMZone <= 30)
            {
                cml = 6 * ((30) - iUTMZone) + 3;
            }
            else
            {
                cml = 6 * (iUTMZone - 30) - 3;
            }
            cml *= Constants.DEG2RAD;
            // Redefinition of angles fom Degree to Radians
            double lat = gWGS84.Latitude * Constants.DEG2RAD;
            double lon = gWGS84.Longitude * Constants.DEG2RAD;

            // West longitudes become negative, and the central meridian follows, so lon - cml
            // keeps its sign.
            if (gWGS84.LongitudeHemisphere == 'W')
            {
                lon = -lon;
                cml = -cml;
            }

            // Computation of Easting
            double t = (lon - cml) * Math.Cos(lat);
            // 0.00669438 is the WGS84 e², and the series below is the same as the GK one with
            // WGS84 coefficients.
            double c1 = 0.00669438 * Math.Cos(lat) * Math.Cos(lat) / 0.99330562;
            double t1 = Math.Tan(lat) * Math.Tan(lat);
            double m = lat * 0.9983242984503243;
            m -= Math.Sin(2.0 * lat) * 0.002514607064228144;
            m += Math.Sin(4.0 * lat) * 2.639046602129982e-06;
            double m1 = Constants.WGS84_a * (m - Math.Sin(6.0 * lat) * 3.418046101696858e-09);
            double n = 6.378137e+6 / Math.Sqrt(1.0 - 0.00669438 * Math.Sin(lat) * Math.Sin(lat));
            double a = ((5.0 - 18.0 * t1 + t1 * t1 + 72.0 * c1) - 0.390891) * t*t/120.0 + (1.0 - t1 + c1)/6.0;
            // 0.390891 = 58·e'² and 2.224035 = 330·e'² for WGS84. The central scale is 0.9996 and
            // the false easting is 500000.
            double e1 = (1.0 + a * t * t) * t * 0.9996 * n + 500000.0;

            // Computation of Northing
            double c2 = (t * t / 2.0 + ((61.0 - 58.0 * t1 + t1 * t1 + 600.0 * c1) - 2.2240349999999998) * t * t * t * t * t * t / 720.0 + (5.0 - t1 + 9.0 * c1 + 4.0 * c1 * c1) * t * t * t * t/24.0);
            double n1 = c2 * n * Math.Tan(lat);
            n1 = n1 + m1 - 0.0;
            double m2 = 0.0 + 0.9996 * n1;


            double X = e1;
            double Y = m2;

            return new Cartesian() { X = X, Y = Y, Z = source.Height };
        }

        /// <summary>
        /// Convert from WGS84 to tangent plane ENU
        /// </summary>
        /// <param name="source">Geodetic position</param>
        /// <returns></returns>
        private Cartesian ConvertToLocal(Geodetic source)
        {
            Cartesian cLOCAL = new Cartesian();

            // The first local conversion with no plane sets the plane at that position, so it
            // returns (0,0,height). An invalid position returns zero.
            if((GpsLatOrigin== -20000000)&&(!this.UpdateTangentPlane(source))) 
                return cLOCAL;

            // The plane origin is stored signed, so the input is signed the same way before taking
            // the differences.
            if (source.LatitudeHemisphere == 'S') source.Latitude = -source.Latitude;
            if (source.LongitudeHemisphere == 'W') source.Longitude = -source.Longitude;
            // Degree offsets times metres per degree give a flat approximation whose error grows
            // with distance from the origin. At latitude 52° this is about 111 km per degree north
            // and about 69 km per degree east.
            cLOCAL.X = (source.Longitude - GpsLon) * GpsFLon;
            cLOCAL.Y = (source.Latitude - GpsLat) * GpsFLat;
            cLOCAL.Z = source.Height;

            return cLOCAL;
        }

        #region Datum transformations

        /// <summary>
        /// Helmert Tranformation
        /// </summary>
        /// <param name="input">input Cartesian</param>
        /// <param name="T">Translation</param>
        /// <param name="R">Rotation</param>
        /// <param name="D">Scale</param>
        /// <returns></returns>
        internal static Cartesian HelmertTransform(Cartesian input, double[] T, double[] R, double D)
        {
            // This is a seven-parameter shift with small-angle rotations in coordinate-frame
            // layout. Negating R turns position-vector parameters into this layout.
            Cartesian output = new Cartesian();
            Matrix v1=new Matrix(3,1);
            Matrix T1=new Matrix(3,1);
            Matrix M=new Matrix(3, 3); ;
            Matrix Result; 

            v1[0, 0] = input.X;
            v1[1, 0] = input.Y;
            v1[2, 0] = input.Z;
            
            T1[0, 0] = T[0];
            T1[1, 0] = T[1];
            T1[2, 0] = T[2];
            
            M[0, 0] = D;
            M[0, 1] = R[2];
            M[0, 2] = -R[1];
            M[1, 0] = -R[2];
            M[1, 1] = D;
            M[1, 2] = R[0];
            M[2, 0] = R[1];
            M[2, 1] = -R[0];
            M[2, 2] = D;

            // The input is added once, so M carries only the scale difference D. Passing 1+D would
            // double the vector.
            Result = v1 + (M * v1 + T1);

            output.X = Result[0, 0];
            output.Y = Result[1, 0];
            output.Z = Result[2, 0];
            return output;
        }

        /// <summary>
        /// Transform from geodetic to cartesian coordinates
        /// </summary>
        /// <param name="input">input geodectic coordinates for tranformation</param>
        /// <param name="A">Earth's radius</param>
        /// <param name="f">Earth's flattening factor</param>
        /// <returns>resultig cartesian coordinates</returns>
        internal static Cartesian GeodeticToCartesian(Geodetic input, double A, double f)
        {
            Cartesian output = new Cartesian();
            double[] radians = input.ToRadians(); // signed by the hemisphere
            double lat = radians[0];
            double lon = radians[1];
            double height = input.Height;

            // f arrives as the inverse flattening, for example 298.257223563. For WGS84, e² = 2f -
            // f² ≈ 0.00669438.
            f = 1.0 / f;
            double e_2 = 2 * f - Math.Pow(f, 2);
            // N is the prime vertical radius of curvature.
            double N = A / Math.Sqrt(1 - e_2 * Math.Pow(Math.Sin(lat), 2));

            output.X = (N + height) * Math.Cos(lat) * Math.Cos(lon);
            output.Y = (N + height) * Math.Cos(lat) * Math.Sin(lon);
            output.Z = (N * (1 - e_2) + height) * Math.Sin(lat);

            return output;
        }

        /// <summary>
        /// Transform from cartesian to geodetic coordinates
        /// </summary>
        /// <param name="input">input cartesian coordinates for tranformation</param>
        /// <param name="A">Earth's radius</param>
        /// <param name="f">Earth's flattening factor</param>
        /// <returns>resultig geodectic coordinates</returns>
        internal static Geodetic CartesianToGeodetic(Cartesian input, double A, double f)
        {
            Geodetic output = new Geodetic();
            f = 1.0 / f;
            double e_2 = 2 * f - Math.Pow(f, 2);
            // B is the semi-minor axis and epsilon2 is the second eccentricity squared. The
            // latitude comes from a single non-iterative step using the parametric angle theta.
            double B = A * (1 - f);
            double epsilon2 = (A * A - B * B) / (B * B);
            double P = (Math.Sqrt(Math.Pow(input.X, 2) + Math.Pow(input.Y, 2)));
            double theta = Math.Atan((input.Z * A) / (P * B));

            output.Latitude = Math.Atan((input.Z + epsilon2 * B * Math.Pow(Math.Sin(theta), 3)) / (P - e_2 * A * Math.Pow(Math.Cos(theta), 3)));
            // Atan, not Atan2, is used, so the longitude lies within ±90°.
            output.Longitude = Math.Atan(input.Y / input.X);

            double N = A / Math.Sqrt(1 - e_2 * Math.Pow(Math.Sin(output.Latitude), 2));
            output.Height = P / Math.Cos(output.Latitude) - N;

            // The output is in signed degrees and no hemisphere letters are set. The projection
            // methods read it this way.
            output.Latitude = output.Latitude * Constants.RAD2DEG;
            output.Longitude = output.Longitude * Constants.RAD2DEG;
            return output;
        }

        #endregion
        #endregion
        #endregion

        #region Public Additional Methods
        /// <summary>
        /// Update Tangent Plane and thus invert every subsequent call of Convert method
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public bool UpdateTangentPlane(Geodetic position)
        {
            // An invalid position leaves the plane, including the unset marker, as it was.
            if (!position.IsValid)
            {
                return false;
            }
            // The values are stored signed by hemisphere. ConvertToLocal and InverseTangentPlane
            // rely on this.
            GpsLat = position.Latitude;
            GpsLon = position.Longitude;
            GpsAlt = position.Height;

            if (position.LatitudeHemisphere == 'S') GpsLat = -GpsLat;
            if (position.LongitudeHemisphere == 'W') GpsLon = -GpsLon;
            GpsLatOrigin = GpsLat;
            // The height is truncated toward zero to a multiple of 10 m, for example 57.8 → 50 and
            // -57.8 → -50. Heights from about 32770 m upward wrap in the outer Int16 cast.
            Int16 GpsAlt2 = (Int16)(10 * (Int16)(GpsAlt / 10.0));
            double tmp = Constants.DEG2RAD * GpsLat;
            double sin_phi = Math.Sin(tmp);
            double aux = Math.Sqrt(1.0 - Constants.WGS84_e2 * sin_phi * sin_phi);
            double Rn = Constants.WGS84_a / aux;
            // Rn is the prime vertical radius and Rm is the meridian radius, a(1-e²)/W³.
            double Rm = Constants.WGS84_a_x_1_min_e2 / (aux*aux*aux);
            
            // These give metres per degree. At a pole cos is 0, so the longitude factor is 0 and
            // its inverse is infinite.
            GpsFLon = Constants.DEG2RAD * (Rn + GpsAlt2) * Math.Cos(tmp);
            GpsFLat = Constants.DEG2RAD * (Rm + GpsAlt2);

            // InverseTangentPlane multiplies by these inverses, so they must be refreshed whenever
            // a factor changes.
            InvGpsFLon = 1.0 / GpsFLon;
            InvGpsFLat = 1.0 / GpsFLat;

            // raise the tangent plane update event
            if (tangentPlaneUpdate != null)
                tangentPlaneUpdate(this, new TangentPlaneEventArgs(position));

            return true;
        }

        /// <summary>
        /// inverse the tangent plane by converting X, Y and Z into a geodetic position
        /// </summary>
        /// <param name="position">local tangent plane coordinates</param>
        /// <returns>Geodetic position (in degrees)</returns>
        public Geodetic InverseTangentPlane(Cartesian position)
        {
            Geodetic geoPos = new Geodetic();
            // Before any UpdateTangentPlane this uses origin 0 and the default factors of 0.1.
            geoPos.Longitude = position.X * InvGpsFLon + GpsLon;
            geoPos.Latitude = position.Y * InvGpsFLat + GpsLat;
            geoPos.Height = position.Z;

            // The result is returned as a magnitude plus a hemisphere letter, which is the form
            // ConvertToLocal and UpdateTangentPlane read.
            if (geoPos.Latitude < 0.0)
            {
                geoPos.Latitude = -geoPos.Latitude;
                geoPos.LatitudeHemisphere = 'S';
            }
            else
            {
                geoPos.LatitudeHemisphere = 'N';
            }
            if (geoPos.Longitude < 0.0)
            {
                geoPos.Longitude = -geoPos.Longitude;
                geoPos.LongitudeHemisphere = 'W';
            }
            else
            {
                geoPos.LongitudeHemisphere = 'E';
            }
            return geoPos;
        }
        #endregion
    }
}
