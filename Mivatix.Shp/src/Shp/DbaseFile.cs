/*
 * Reads and writes dBase table files and extracts one column at a time as typed values. Load
 * parses the 32-byte header, one 32-byte descriptor per field, a terminator byte and then
 * fixed-length raw records, clamping the record count to what the file holds. Save writes the same
 * layout from Fields and Records with a freshly built header. GetRecords finds a field inside each
 * raw record by summing the widths of the fields before it. Header is only set by Load, so
 * RecordCount and the other header-backed properties reflect the last loaded file.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

#endregion

namespace Mivatix.Shp {
  public class DbaseFile {
    private const int SIZE_HEADER = 32;
    private const int SIZE_FIELDDESCR = 32;
    private RecordHeader Header;
    public FieldDescriptor[] Fields;
    /// <summary>
    /// Raw rows, each starting with one leading byte that Save and GetRecords count ahead of the
    /// field data.
    /// </summary>
    public List<Record> Records;

    public DbaseFile() {
      Records = new List<Record>();
    }

    public void Load(string file) {
      using BinaryReader reader = new BinaryReader(File.OpenRead(file));

      // Read header.
      byte[] header = new byte[SIZE_HEADER];
      // The one buffer serves the header, each descriptor and the terminator byte; count only
      // totals the bytes read.
      int count = reader.Read(header, 0, SIZE_HEADER);
      Header = new RecordHeader();
      Header.Parse(header);

      // Read field descriptors.
      Fields = new FieldDescriptor[Header.FieldCount];
      for (int i = 0; i < Header.FieldCount; i++) {
        count += reader.Read(header, 0, SIZE_FIELDDESCR);
        // Fields is an array of structs, so Parse mutates each element in place.
        Fields[i].Parse(header);
      }

      // Probably 0x0D; CR.
      count += reader.Read(header, 0, 1);

      // Now the records; never more than the file can hold.
      if (Header.nRecordLength < 0) {
        reader.Close();
        throw new InvalidDataException("Invalid record length in dBase header.");
      }
      // Example: 1,000 bytes left and a record length of 21 allow at most 47 records, so a larger
      // declared count is cut to 47; a record length of 0 divides by 1 and yields empty records.
      long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
      long maxRecords = Math.Max(0, remaining) /
          Math.Max(1, (int)Header.nRecordLength);
      if (Header.nRecords < 0) {
        Header.nRecords = 0;
      } else if (Header.nRecords > maxRecords) {
        Header.nRecords = (int)maxRecords;
      }
      for (int i = 0; i < Header.nRecords; i++) {
        Record r;
        r.RecordData = new byte[Header.nRecordLength];
        count += reader.Read(r.RecordData, 0, Header.nRecordLength);
        Records.Add(r);
      }

      reader.Close();
    }

    public void Save(string path, string filename) {
      int NumFields = Fields.Length;
      int NumRecords = 0;
      if (Records != null) NumRecords = Records.Count;

      // Prepare header.
      RecordHeader rh;
      rh.signature = 3;
      rh.lastUpdate = DateTime.Now;
      rh.nRecords = NumRecords;
      // Header length counts the 32-byte header, each descriptor and the terminator byte: two
      // fields give 32 + 64 + 1 = 97, which RecordHeader.FieldCount turns back into 2.
      rh.nHeaderLength = (short)(SIZE_HEADER + NumFields * SIZE_FIELDDESCR + 1);
      // Starts at 1 for the leading byte every record carries before its fields.
      rh.nRecordLength = 1;
      for (var i = 0; i < NumFields; i++) {
        // Increment the actual record length.
        rh.nRecordLength += Fields[i].FieldLength;
      }

      // Prepare the writer.
      var file = Path.Combine(path, string.Format("{0}.dbf", filename));
      // An existing file of that name is removed first and then recreated.
      if (File.Exists(file)) {
        File.Delete(file);
      }
      BinaryWriter writer = new BinaryWriter(File.Open(file, FileMode.Create));

      // Write the header.
      writer.Write(rh.Write());
      for (var i = 0; i < NumFields; i++) {
        writer.Write(Fields[i].Write());
      }
      writer.Write((byte)0x0D);

      // Write the records one by one.
      for (var i = 0; i < NumRecords; i++) {
        Record r = Records[i];
        writer.Write(r.RecordData);
      }

      // Clean house.
      writer.Close();
    }

    public void Dummy() {
      Record r;
      Fields = new FieldDescriptor[1];
      // A single numeric field FID of width 4, and one record holding a blank leading byte and
      // then "0" padded with spaces, which GetRecords reads as integer 0.
      Fields[0] = new FieldDescriptor("FID", "N", 4, 0);
      r.RecordData = new byte[] {
        (byte)' ', (byte)'0', (byte)' ', (byte)' ', (byte)' '
      };
      Records.Add(r);
    }

    public string Signature {
      get {
        switch (Header.signature) {
        case 0x02:
          return "FoxBase";
        case 0x03:
          return "FoxBASE+/Dbase III plus, no memo";
        case 0x04:
          return "dBASE IV w/o memo file";
        case 0x05:
          return "dBASE V w/o memo file";
        case 0x30:
          return "Visual FoxPro";
        case 0x31:
          return "Visual FoxPro, autoincrement enabled";
        case 0x32:
          return "Visual FoxPro with field type Varchar or Varbinary";
        case 0x43:
          return "dBASE IV SQL table files, no memo";
        case 0x63:
          return "dBASE IV SQL system files, no memo";
        case 0x7B:
          return "dBASE IV with memo";
        case 0x83:
          return "dBASE III+ with memo file";
        case 0x8B:
          return "dBASE IV w. memo";
        case 0x8E:
          return "dBASE IV w. SQL table";
        case 0xB3:
          return ".dbv and .dbt memo (Flagship)";
        case 0xCB:
          return "dBASE IV SQL table files, with memo";
        case 0xE5:
          return "HiPer-Six format with SMT memo file";
        case 0xF5:
          return "FoxPro 2.x (or earlier) with memo";
        case 0xFB:
          return "FoxBase";
        }
        return "unknown";
      }
    }

    public virtual Record this[int index] {
      get { return Records[index]; }
    }

    public object[] GetRecords(int FieldIndex) {
      var result = new object[RecordCount];
      var a = new ASCIIEncoding();

      int FieldSize = Fields[FieldIndex].FieldLength;
      // Offset 1 skips the leading byte; with field widths 10 and 5, field 1 starts at byte 11 and
      // spans 5 bytes.
      int FieldOffset = 1;
      for (var i = 0; i < FieldIndex; i++) {
        FieldOffset += Fields[i].FieldLength;
      }

      for (var i = 0; i < RecordCount; i++) {
        var r = Records[i];

        // Determine field size and starting index.
        var v = a.GetString(r.RecordData, FieldOffset,
            FieldSize).Trim();

        // Parse.
        switch (Fields[FieldIndex].FieldType) {
        case "C":
          result[i] = v.Trim();
          break;
        // Blank numbers read as 0; a field with decimals becomes a float parsed with invariant
        // culture, otherwise an int, and any conversion failure stores int 0, while field types
        // other than C and N leave null.
        case "N":
          if (string.IsNullOrEmpty(v)) v = "0";
          try {
            result[i] = Fields[FieldIndex].DecimalCount > 0 ?
              (object)Convert.ToSingle(v, CultureInfo.InvariantCulture) :
              (object)Convert.ToInt32(v);
          } catch (Exception) {
            result[i] = 0;
          }
          break;
        }
      }
      return result;
    }

    public int RecordCount {
      get { return Header.nRecords; }
    }
    public int FieldCount {
      get {
        // RecordHeader.FieldCount is -1 when no header length is set, since (0 - 1) / 32 truncates
        // to 0 and then loses one, and the length of Fields is used instead.
        return Header.FieldCount == -1 ?
            Fields.Length : Header.FieldCount;
      }
    }
    public DateTime LastUpdate {
      get { return Header.lastUpdate; }
    }

    public struct RecordHeader {
      public byte signature;
      public DateTime lastUpdate;
      public int nRecords;
      public short nHeaderLength;
      public short nRecordLength;

      /// <summary>
      /// Byte 1 holds years since 1900, month and day are raised to at least 1, and counts and
      /// lengths are read little-endian.
      /// </summary>
      public void Parse(byte[] data) {
        signature = data[0];
        var month = Math.Max(1, (int)data[2]);
        var day = Math.Max(1, (int)data[3]);
        lastUpdate = new DateTime(1900 + data[1], month, day);
        nRecords = BitConverter.ToInt32(data, 4);
        nHeaderLength = BitConverter.ToInt16(data, 8);
        nRecordLength = BitConverter.ToInt16(data, 10);
      }

      public byte[] Write() {
        var r = new byte[SIZE_HEADER];
        r[0] = signature;
        r[1] = (byte)(lastUpdate.Year - 1900);
        r[2] = (byte)(lastUpdate.Month);
        r[3] = (byte)(lastUpdate.Day);
        Array.Copy(BitConverter.GetBytes(nRecords), 0, r, 4, 4);
        Array.Copy(BitConverter.GetBytes(nHeaderLength), 0, r, 8, 2);
        Array.Copy(BitConverter.GetBytes(nRecordLength), 0, r, 10, 2);
        return r;
      }

      public int FieldCount {
        get {
          // Subtracts the terminator byte, divides by the descriptor size and drops one for the
          // header itself: 97 gives 96 / 32 = 3, minus 1 = 2.
          var fieldCount = (nHeaderLength - 1) / SIZE_FIELDDESCR;
          fieldCount--;
          return fieldCount;
        }
      }
    }

    public struct FieldDescriptor {
      public string FieldName;
      public string FieldType;
      public byte FieldLength;
      public byte DecimalCount;

      public FieldDescriptor(string name, string type, byte length,
          byte decimals) {
        FieldName = name;
        FieldType = type;
        FieldLength = length;
        DecimalCount = decimals;
      }

      /// <summary>
      /// The name is every byte before the first zero found at index 1 or later, and is at most 31
      /// bytes long.
      /// </summary>
      public void Parse(byte[] data) {
        var l = 0;
        do {
          l++;
        } while (l < data.Length - 1 && data[l] != 0);

        var a = new ASCIIEncoding();
        // Field name.
        FieldName = a.GetString(data, 0, l);
        // Field type.
        FieldType = a.GetString(data, 11, 1);
        // Field size.
        FieldLength = data[16];
        // Decimal count.
        DecimalCount = data[17];
      }

      public byte[] Write() {
        var r = new byte[SIZE_FIELDDESCR];

        // Field name; not more than 10.
        var a = new ASCIIEncoding();
        var name = FieldName;
        // Names are cut to 10 characters and padded with zero characters to fill bytes 0 to 9,
        // leaving byte 10 at zero.
        if (name.Length > 10) name = FieldName.Substring(0, 10);
        name = name.PadRight(10, (char)0);
        Array.Copy(a.GetBytes(name), 0, r, 0, 10);

        // Field type.
        Array.Copy(a.GetBytes(FieldType), 0, r, 11, 1);

        // Field size.
        r[16] = FieldLength;

        // Decimal count.
        r[17] = DecimalCount;

        return r;
      }
    }

    public struct Record {
      public byte[] RecordData;
    }
  }
}
