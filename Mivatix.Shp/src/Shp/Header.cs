/*
 * Holds the 100-byte main header of a shapefile and converts it to and from bytes. File code and
 * file length are big-endian, so Parse and Write reverse those four bytes each. Version, shape
 * type and the eight bounding doubles are little-endian, as BitConverter reads them on a
 * little-endian host.
 */
#region

using System;

#endregion

namespace Mivatix.Shp {
  public class Header {
    public Int32 FileCode;
    public Int32 FileLength;
    public Int32 Version;
    public ShapeType Type;
    public double Xmin;
    public double Xmax;
    public double Ymin;
    public double Ymax;
    public double Zmin;
    public double Zmax;
    public double Mmin;
    public double Mmax;

    /// <summary>
    /// Defaults used when a header is built for writing.
    /// </summary>
    public Header() {
      FileCode = 9994;
      Version = 1000;
    }

    public void Parse(byte[] data) {
      // A buffer that is not exactly 100 bytes is ignored and leaves every field unchanged.
      if (data.Length != 100) return;
      // The reversal happens in the caller's buffer, so the same array must not be parsed twice.
      Array.Reverse(data, 0, 4);
      FileCode = BitConverter.ToInt32(data, 0);
      Array.Reverse(data, 24, 4);
      FileLength = BitConverter.ToInt32(data, 24);
      Version = BitConverter.ToInt32(data, 28);
      Type = (ShapeType)BitConverter.ToInt32(data, 32);
      // In the byte layout the bounds run Xmin, Ymin, Xmax, Ymax, unlike the field order above.
      Xmin = BitConverter.ToDouble(data, 36);
      Ymin = BitConverter.ToDouble(data, 44);
      Xmax = BitConverter.ToDouble(data, 52);
      Ymax = BitConverter.ToDouble(data, 60);
      Zmin = BitConverter.ToDouble(data, 68);
      Zmax = BitConverter.ToDouble(data, 76);
      Mmin = BitConverter.ToDouble(data, 84);
      Mmax = BitConverter.ToDouble(data, 92);
    }

    public byte[] Write() {
      byte[] data = new byte[100];
      Array.Copy(BitConverter.GetBytes(FileCode), 0, data, 0, 4);
      Array.Reverse(data, 0, 4);
      Array.Copy(BitConverter.GetBytes(FileLength), 0, data, 24, 4);
      Array.Reverse(data, 24, 4);
      Array.Copy(BitConverter.GetBytes(Version), 0, data, 28, 4);
      Array.Copy(BitConverter.GetBytes((int)Type), 0, data, 32, 4);
      Array.Copy(BitConverter.GetBytes(Xmin), 0, data, 36, 8);
      Array.Copy(BitConverter.GetBytes(Ymin), 0, data, 44, 8);
      Array.Copy(BitConverter.GetBytes(Xmax), 0, data, 52, 8);
      Array.Copy(BitConverter.GetBytes(Ymax), 0, data, 60, 8);
      Array.Copy(BitConverter.GetBytes(Zmin), 0, data, 68, 8);
      Array.Copy(BitConverter.GetBytes(Zmax), 0, data, 76, 8);
      Array.Copy(BitConverter.GetBytes(Mmin), 0, data, 84, 8);
      Array.Copy(BitConverter.GetBytes(Mmax), 0, data, 92, 8);
      return data;
    }
  }
}
