/*
 * Loads an index file made of the shared 100-byte header followed by 8-byte records, each holding
 * a big-endian offset and content length.
 */
#region

using System;
using System.IO;

#endregion

namespace Mivatix.Shp {
  public class IndexFile {
    private const int SIZE_HEADER = 100,
        SIZE_RECORD = 8;

    public Header FileHeader;
    public Record[] FileRecords;

    public void Load(string file) {
      Int32 total = 0;
      BinaryReader reader = new BinaryReader(File.OpenRead(file));

      // Read header.
      byte[] data = new byte[SIZE_HEADER];
      Int32 read = reader.Read(data, 0, SIZE_HEADER);
      FileHeader = new Header();
      FileHeader.Parse(data);
      total += read;

      // Now read index records until done.
      long declaredCount = ((long)FileHeader.FileLength * 2 - SIZE_HEADER) /
        SIZE_RECORD;
      long availableCount = (reader.BaseStream.Length - SIZE_HEADER) / SIZE_RECORD;
      Int32 recordsCount = (Int32)Math.Max(0,
        Math.Min(declaredCount, availableCount));
      FileRecords = new Record[recordsCount];
      data = new byte[SIZE_RECORD];
      for (var r = 0; r < recordsCount; r++) {
        read = reader.Read(data, 0, SIZE_RECORD);
        FileRecords[r].Parse(data);
        total += read;
      }

      reader.Close();
    }

    public struct Record {
      public Int32 Offset;
      public Int32 ContentLength;

      public void Parse(byte[] recordData) {
        // Bytes are reversed inside the buffer to read big-endian values, which works because Load
        // refills the buffer before each call.
        Array.Reverse(recordData, 0, 4);
        Offset = BitConverter.ToInt32(recordData, 0);
        Array.Reverse(recordData, 4, 4);
        ContentLength = BitConverter.ToInt32(recordData, 4);
      }

      /// <summary>
      /// Produces the same big-endian layout that Parse reads.
      /// </summary>
      public byte[] Write() {
        byte[] B = new byte[SIZE_RECORD];
        Array.Copy(BitConverter.GetBytes(Offset), 0, B, 0, 4);
        Array.Reverse(B, 0, 4);
        Array.Copy(BitConverter.GetBytes(ContentLength), 0, B, 4, 4);
        Array.Reverse(B, 4, 4);
        return B;
      }
    }
  }
}
