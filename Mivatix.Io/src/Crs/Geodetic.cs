using System;

namespace Mivatix.Crs
{
  /// <summary>
  /// Represents Geodetic coordinates.
  /// </summary>
  public struct Geodetic
  {
    /// <summary>
    /// Latitude in degrees, radians or "absolute" degrees depending on context.
    /// </summary>
    public double Latitude;
    /// <summary>
    /// Longitude in degrees, radians or "absolute" degrees depending on context.
    /// </summary>
    public double Longitude;
    /// <summary>
    /// Height above reference ellipsoid.
    /// </summary>
    public double Height;
    /// <summary>
    /// 'N' or 'S'
    /// </summary>
    public char LatitudeHemisphere;
    /// <summary>
    /// 'E' or 'W'
    /// </summary>
    public char LongitudeHemisphere;

    /// <summary>
    /// </summary>
    /// <param name="g1"></param>
    /// <param name="g2"></param>
    /// <returns></returns>
    public static bool operator ==(Geodetic g1, Geodetic g2)
    {
      // Compares signed radians, so 10 'N' equals -10 'S' stored the other way. The match is exact
      // double equality.
      double[] c1 = g1.ToRadians();
      double[] c2 = g2.ToRadians();
      if (c1[0] == c2[0] && c1[1] == c2[1] && c1[2] == c2[2]) return true;
      return false;
    }
    /// <summary>
    /// </summary>
    /// <param name="g1"></param>
    /// <param name="g2"></param>
    /// <returns></returns>
    public static bool operator !=(Geodetic g1, Geodetic g2)
    {
      double[] c1 = g1.ToRadians();
      double[] c2 = g2.ToRadians();
      if (c1[0] != c2[0] || c1[1] != c2[1] || c1[2] != c2[2]) return true;
      return false;
    }

    /// <summary>
    /// Gets a hash code. Note: not currently implemented.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      return 0;
    }
    /// <summary>
    /// Compares this object with arg object.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public override bool Equals(object o)
    {
        try
        {
            // A null or non-Geodetic argument makes the unboxing cast throw, which returns false.
            return this == (Geodetic)o;
        }
        catch
        {
            return false;
        }
    }
    /// <summary>
    /// Converts <see cref="Geodetic"/> instance given radians.
    /// </summary>
    /// <param name="position"></param>
    public void FromRadians(double[] position)
    {
      // Stores the magnitude in degrees and carries the sign in the hemisphere letter. Zero counts
      // as 'S' or 'W'. Example: -0.5 rad gives Latitude ≈ 28.6479 with 'S'.
      if (position[0] > 0.0)
      {
        Latitude = position[0] * 180.0/Math.PI;
        LatitudeHemisphere = 'N';
      }
      else
      {
        Latitude = -position[0] * 180.0/Math.PI;
        LatitudeHemisphere = 'S';
      }
      if (position[1] > 0.0)
      {
        Longitude = position[1] * 180.0/Math.PI;
        LongitudeHemisphere = 'E';
      }
      else
      {
        Longitude = -position[1] * 180.0/Math.PI;
        LongitudeHemisphere = 'W';
      }
      // Position needs at least two elements. A third is optional, and Height falls back to 0.
      Height = position.Length < 3 ? 0.0 : position[2];
    }

    /// <summary>
    /// Converts <see cref="Geodetic"/> instance given radians.
    /// </summary>
    /// <param name="latitude"></param>
    /// <param name="longitude"></param>
    /// <param name="altitude"></param>
    public void FromRadians(double latitude, double longitude, double altitude)
    {
      double[] position = new double[] {latitude, longitude, altitude};
      FromRadians(position);
    }

    /// <summary>
    /// Converts arg <see cref="Geodetic"/> instance to degreesrepresentation.
    /// </summary>
    /// <param name="latitude"></param>
    /// <param name="longitude"></param>
    /// <param name="altitude"></param>
    public void FromDegrees(double latitude, double longitude, double altitude)
    {
      // Goes through radians and back, so the stored degrees may differ from the input in the last
      // bits.
      double[] position =
          new double[] { latitude*Math.PI/180.0,
                         longitude*Math.PI/180.0, altitude };
      FromRadians(position);
    }

    /// <summary>
    /// Converts arg <see cref="Geodetic"/> instance to radians representation.
    /// </summary>
    /// <returns></returns>
    public double[] ToRadians()
    {
      double[] position = new double[3];
      position[0] = Latitude*Math.PI/180.0;
      position[1] = Longitude*Math.PI/180.0;
      position[2] = Height;
      // Only 'S' and 'W' flip the sign. Any other letter, including the default '\0', reads as
      // north or east.
      if (LatitudeHemisphere == 'S') position[0] = -position[0];
      if (LongitudeHemisphere == 'W') position[1] = -position[1];
      return position;
    }
    /// <summary>
    /// Converts arg <see cref="Geodetic"/> instance to degrees representation.
    /// </summary>
    /// <returns></returns>
    public double[] ToDegrees()
    {
      double[] position = new double[3];
      position[0] = Latitude;
      position[1] = Longitude;
      position[2] = Height;
      if (LatitudeHemisphere == 'S') position[0] = -position[0];
      if (LongitudeHemisphere == 'W') position[1] = -position[1];
      return position;
    }

    /// <summary>
    /// Checks for valid values. Valid range is 0-90 deg latitude and 0-180deg longitude.
    /// </summary>
    public bool IsValid
    {
      get
      {
        // Checks stored magnitudes, which FromRadians keeps non-negative. Exactly (0,0) is
        // rejected.
        if (Latitude == 0.0 && Longitude == 0.0) return false;
        if (Latitude > 90.0 || Latitude < 0.0) return false;
        if (Longitude > 180.0 || Longitude < 0.0) return false;
        if (Height <= -20000000000.0) return false;
        return true;
      }
    }
  }
}
