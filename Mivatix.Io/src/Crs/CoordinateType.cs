namespace Mivatix.Crs
{
    /// <summary>
    /// Target coordinate system of a CoordinateConverter
    /// </summary>
    public enum CoordinateType
    {
        MIVATIX_CRS_RD,
        MIVATIX_CRS_LAMBERT,
        MIVATIX_CRS_LAM72,
        MIVATIX_CRS_GK,
        MIVATIX_CRS_UTM,
        MIVATIX_CRS_WGS84,
        MIVATIX_CRS_LOCAL,
        // local tangent plane (2D) for area, length and course
        C_2D = MIVATIX_CRS_LOCAL
    }
}
