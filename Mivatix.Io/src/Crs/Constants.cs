/*
 * Holds the angle conversion factors, multiples of pi and WGS84 ellipsoid values that the
 * coordinate conversion code shares.
 */
using System;

namespace Mivatix.Crs
{
    public sealed class Constants
    {
        public const Double RAD2DEG = 57.29577951308232;
        /// <summary>
        /// The reciprocal of RAD2DEG, i.e. pi/180, so the two factors multiply to 1.
        /// </summary>
        public const Double DEG2RAD = 0.017453292519943295;
        public const Double DOUBLE_PI = 6.283185307179586;
        public const Double PI_DIV2 = 1.5707963267948966;
        public const Double PI_DIV3 = 1.0471975511965976;
        public const Double PI_DIV4 = 0.7853981633974483;
        public const Double THREE_PI_DIV2 = 4.71238898038469;
        public const Double TWO_PI_DIV3 = 2.0943951023931953;
        public const Double TWO_PI_DIV5 = 1.2566370614359172;
        // WGS84 - Ellipsoid
        internal const Double R = 6371.0;                    // sphere radius in km
        internal const Double WGS84_a = 6378137.0;           // semimajor radius in m
        internal const Double WGS84_e2 = 0.00669437999014;   // first numerical eccentricity squared
        internal const Double WGS84_1_min_e2 = 0.99330562000986; // 1 - e^2 
        /// <summary>
        /// Equals WGS84_a times WGS84_1_min_e2 (6378137 × 0.99330562000986 ≈ 6335439.327), so keep
        /// it consistent with those two if either changes.
        /// </summary>
        internal const Double WGS84_a_x_1_min_e2 = 6335439.3272928; // a(1-e²)
    }
}
