/*
 * Holds shared constants for file names, sizes, intervals and angle conversion.
 */
namespace PerceelManager2009
{
    public class Constants
    {
        // BUILD NUMBER
        public const string     BUILD                   = "";

        // FILE NAMES 
        public const string     FILE_DIAGNOSTICS        = "pm.log";
        public const string     FILE_SETTINGS           = "settings.xml";

        // NAMES
        public const string     NAME_DROPBOX            = "Cloud Sync";
            
        public const int        MIN_DISK_SPACE          = 1;
        /// <summary>
        /// 1024 × 1024 bytes.
        /// </summary>
        public const int        MEGABYTE                = 1048576;

        /// <summary>
        /// One square metre is 0.0001 hectare.
        /// </summary>
        public const float      M_SQR_TO_HA             = 0.0001f;

        public const int        MAX_LOG_SIZE            = 100000;
        public const int        SCROLL_TIMER_INTERVAL   = 300;
        /// <summary>
        /// Equals pi/180; ParseData uses it to turn the centre in degrees into radians.
        /// </summary>
        public const double     DEG2RAD                 = 0.017453292519943295;
        /// <summary>
        /// Equals 180/pi; used to turn Geodetic radians into KML degrees.
        /// </summary>
        public const double     RAD2DEG                 = 57.29577951308232;
    }
}
