using System;

namespace Mivatix.Crs
{
  /// <summary>
  /// Represents a vector or a coordinate.
  /// </summary>
  public struct Cartesian
  {
    /// <summary>
    /// Coordinate.
    /// </summary>
    public double X;
    /// <summary>
    /// Coordinate.
    /// </summary>
    public double Y;
    /// <summary>
    /// Coordinate.
    /// </summary>
    public double Z;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    public Cartesian(double x, double y)
    {
      X = x;
      Y = y;
      // Points made from two values lie at Z = 0.
      Z = 0.0;
    }

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="x"></param>
    /// <param name="y"></param>
    /// <param name="z"></param>
    public Cartesian(double x, double y, double z)
    {
      X = x;
      Y = y;
      Z = z;
    }

    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    /// <returns></returns>
    public static Cartesian operator +(Cartesian c1, Cartesian c2)
    {
      // A new Cartesian starts with all components zero, and all three are overwritten here.
      Cartesian retval = new Cartesian();
      retval.X = c1.X + c2.X;
      retval.Y = c1.Y + c2.Y;
      retval.Z = c1.Z + c2.Z;
      return retval;
    }
    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    /// <returns></returns>
    public static Cartesian operator -(Cartesian c1, Cartesian c2)
    {
      Cartesian retval = new Cartesian();
      retval.X = c1.X - c2.X;
      retval.Y = c1.Y - c2.Y;
      retval.Z = c1.Z - c2.Z;
      return retval;
    }

    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="div"></param>
    /// <returns></returns>
    public static Cartesian operator /(Cartesian c1, double div)
    {
      Cartesian retval = new Cartesian();
      // These are doubles, so dividing by zero gives infinity or NaN components instead of
      // throwing.
      retval.X = c1.X / div;
      retval.Y = c1.Y / div;
      retval.Z = c1.Z / div;
      return retval;
    }

    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="mul"></param>
    /// <returns></returns>
    public static Cartesian operator *(Cartesian c1, double mul)
    {
      Cartesian retval = new Cartesian();
      retval.X = c1.X * mul;
      retval.Y = c1.Y * mul;
      retval.Z = c1.Z * mul;
      return retval;
    }

    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    /// <returns></returns>
    public static double operator *(Cartesian c1, Cartesian c2)
    {
      // This is the dot product, not a component-wise product. For example, (1,2,3)*(4,5,6) =
      // 4+10+18 = 32.
      return (c1.X * c2.X + c1.Y * c2.Y + c1.Z * c2.Z);
    }


    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    /// <returns></returns>
    public static bool operator ==(Cartesian c1, Cartesian c2)
    {
      // The comparison is exact. A NaN component makes == false and != true, so such a value never
      // equals itself.
      if (c1.X == c2.X && c1.Y == c2.Y && c1.Z == c2.Z) return true;
      return false;
    }


    /// <summary>
    /// </summary>
    /// <param name="c1"></param>
    /// <param name="c2"></param>
    /// <returns></returns>
    public static bool operator !=(Cartesian c1, Cartesian c2)
    {
      if (c1.X != c2.X || c1.Y != c2.Y || c1.Z != c2.Z) return true;
      return false;
    }

    /// <summary>
    /// Gets a hash code. Note: currently not implemented.
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
      // Every value shares one hash code, which keeps the hash consistent with the exact Equals.
      return 0;
    }

    /// <summary>
    /// Compares this object with argument object. If argument
    /// object is not a Cartesian object false is returned.
    /// </summary>
    /// <param name="o"></param>
    /// <returns></returns>
    public override bool Equals(object o)
    {
        try
        {
            // The unboxing cast throws for null or for any other type, and the catch turns both
            // cases into false.
            return this == (Cartesian)o;
        }
        catch
        {
            return false;
        }
    }


    /// <summary>
    /// Calculates 3D distance between two projected cartesians.
    /// </summary>
    /// <param name="p"></param>
    /// <returns></returns>
    public double Distance3D(Cartesian p)
    {
      double x1 = X - p.X;
      double y1 = Y - p.Y;
      double z1 = Z - p.Z;

      // For example, (0,0,0) to (3,4,12) gives 13.
      double hypotenuse = Math.Sqrt(x1 * x1 + y1 * y1 + z1 * z1);
      return (hypotenuse);
    }

    /// <summary>
    /// Calculates 2D distance between two projected cartesians.
    /// </summary>
    /// <param name="p"></param>
    /// <returns></returns>
    public double Distance2D(Cartesian p)
    {
      double x1 = X - p.X;
      double y1 = Y - p.Y;

      // Z is ignored, so (0,0,0) to (3,4,12) gives 5.
      double hypotenuse = Math.Sqrt(x1 * x1 + y1 * y1);
      return (hypotenuse);
    }

    /// <summary>
    /// true if all components are 0.0, else false
    /// </summary>
    public bool IsZero
    {
        // The comparison is exact, so -0.0 counts as zero but 1e-300 does not.
        get { return X == 0.0 && Y == 0.0 && Z == 0.0; }
    }
  }
}
