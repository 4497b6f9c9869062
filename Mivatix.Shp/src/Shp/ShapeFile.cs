/*
 * Keeps shapes in one list per shape type and either writes one list out as a main .shp file with
 * a matching .shx index, or reads a main file back into the lists. Each Save method walks its list
 * once. In that pass it grows an overall extent, serializes each shape through the shape's own
 * Write, and sums byte lengths and index offsets. Only then does it write the header and records
 * to the .shp file, followed by the same header with a new length and the index entries to the
 * .shx file. Lengths and offsets in headers and index entries count 16-bit words, so byte totals
 * are halved.
 */
namespace Mivatix.Shp
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class ShapeFile
    {
        /// <summary>
        /// Size of the file header in bytes; halved it gives 50, the word offset at which the first
        /// record begins.
        /// </summary>
        private const Int32 SIZE_HEADER = 100;
        /// <summary>
        /// Every record is preceded by 8 bytes holding its number and its content length.
        /// </summary>
        private const Int32 SIZE_RECORDHEADER = 8;
        /// <summary>
        /// Only Load sets this; the Save methods build their own header from the lists and ignore
        /// it.
        /// </summary>
        public Header FileHeader;
        public List<Point> Points;
        public List<PointM> PointMs;
        public List<PointZ> PointZs;
        public List<MultiPoint> MultiPoints;
        public List<Polyline> Polylines;
        public List<PolylineZ> PolylineZs;
        public List<Polygon> Polygons;

        /// <summary>
        /// Every list starts empty, so the Save methods and Load's Add calls can use them at once.
        /// Load later replaces only the list that matches the header's type.
        /// </summary>
        public ShapeFile()
        {
            this.Points = new List<Point>();
            this.PointMs = new List<PointM>();
            this.PointZs = new List<PointZ>();
            this.MultiPoints = new List<MultiPoint>();
            this.Polylines = new List<Polyline>();
            this.PolylineZs = new List<PolylineZ>();
            this.Polygons = new List<Polygon>();
        }

        /// <summary>
        /// Writes Polygons to &lt;name&gt;.shp and &lt;name&gt;.shx under path and replaces any
        /// existing files. The extent takes the smallest Box[0] and Box[1] and the largest Box[2]
        /// and Box[3]. With an empty list the extent stays all zero and both files hold only a
        /// header.
        /// </summary>
        public void SavePolygonFile(string path, string fileNameWithoutExtension)
        {
            Int32 fileLength = SIZE_HEADER;
            Int32 indexLength = SIZE_HEADER;
            Double[] box = new[] { 0d, 0d, 0d, 0d };
            var records = new Record[this.Polygons.Count];
            var indexRecords = new IndexFile.Record[this.Polygons.Count];

            for (Int32 i = 0; i < this.Polygons.Count; i++)
            {
                var shape = this.Polygons[i];
                // The first polygon's Box seeds the extent. Cloning it keeps the later min/max
                // updates from changing the shape's own array.
                if (i == 0) box = (Double[])shape.Box.Clone();
                if (shape.Box[0] < box[0]) box[0] = shape.Box[0];
                if (shape.Box[1] < box[1]) box[1] = shape.Box[1];
                if (shape.Box[2] > box[2]) box[2] = shape.Box[2];
                if (shape.Box[3] > box[3]) box[3] = shape.Box[3];

                // Record numbers start at 1 and follow list order.
                records[i].RecordNumber = i + 1;
                records[i].Content = shape.Write();
                // Content length is kept in words: one part with 4 points makes 44+4+64 = 112
                // bytes, stored as 56.
                records[i].ContentLength = records[i].Content.Length / 2;
                // fileLength stays in bytes until the header is built: 100 for the header, plus 8
                // and the content for each record.
                fileLength += SIZE_RECORDHEADER + records[i].ContentLength * 2;

                // Offsets are words from the start of the .shp. The first record follows the
                // 50-word header, and each later one follows the previous content plus its 4-word
                // record header.
                if (i == 0)
                    indexRecords[i].Offset = SIZE_HEADER / 2;
                else
                    indexRecords[i].Offset = indexRecords[i - 1].Offset + indexRecords[i - 1].ContentLength + SIZE_RECORDHEADER / 2;
                indexRecords[i].ContentLength = records[i].ContentLength;
                // indexLength counts 8 bytes for each index entry on top of the 100-byte header.
                indexLength += SIZE_RECORDHEADER;
            }

            // write cursors
            Header headerOut = new Header
            {
                FileLength = fileLength / 2,
                Xmin = box[0],
                Ymin = box[1],
                Xmax = box[2],
                Ymax = box[3],
                Type = ShapeType.Polygon
            };
            string outputFile = Path.Combine(path, string.Format("{0}.shp", fileNameWithoutExtension));
            // The header comes first, then each record in list order, so the offsets computed
            // above point at the right bytes.
            BinaryWriter bwFile = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            bwFile.Write(headerOut.Write());
            for (Int32 i = 0; i < this.Polygons.Count; i++)
            {
                bwFile.Write(records[i].Write());
            }
            bwFile.Close();

            outputFile = Path.Combine(path, string.Format("{0}.shx", fileNameWithoutExtension));
            BinaryWriter bwIndex = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            // The .shx repeats the .shp header's type and extent and changes only the length. For
            // 3 polygons that is (100+24)/2 = 62 words.
            headerOut.FileLength = indexLength / 2;
            bwIndex.Write(headerOut.Write());
            for (Int32 i = 0; i < this.Polygons.Count; i++)
            {
                bwIndex.Write(indexRecords[i].Write());
            }
            bwIndex.Close();

        }

        /// <summary>
        /// Runs the same steps as SavePolygonFile over Polylines, with the header type set to
        /// Polyline.
        /// </summary>
        public void SavePolylineFile(string path, string fileNameWithoutExtension)
        {
            Int32 fileLength = SIZE_HEADER;
            Int32 indexLength = SIZE_HEADER;
            Double[] box = new[] { 0d, 0d, 0d, 0d };
            Record[] records = new Record[this.Polylines.Count];
            IndexFile.Record[] indexRecords = new IndexFile.Record[this.Polylines.Count];

            for (Int32 i = 0; i < this.Polylines.Count; i++)
            {
                var shape = this.Polylines[i];
                if (i == 0) box = (Double[])shape.Box.Clone();
                if (shape.Box[0] < box[0]) box[0] = shape.Box[0];
                if (shape.Box[1] < box[1]) box[1] = shape.Box[1];
                if (shape.Box[2] > box[2]) box[2] = shape.Box[2];
                if (shape.Box[3] > box[3]) box[3] = shape.Box[3];

                records[i].RecordNumber = i + 1;
                records[i].Content = shape.Write();
                records[i].ContentLength = records[i].Content.Length / 2;
                fileLength += SIZE_RECORDHEADER + records[i].ContentLength * 2;

                if (i == 0)
                    indexRecords[i].Offset = SIZE_HEADER / 2;
                else
                    indexRecords[i].Offset = indexRecords[i - 1].Offset + indexRecords[i - 1].ContentLength + SIZE_RECORDHEADER / 2;
                indexRecords[i].ContentLength = records[i].ContentLength;
                indexLength += SIZE_RECORDHEADER;
            }

            // write cursors
            Header headerOut = new Header
            {
                FileLength = fileLength / 2,
                Xmin = box[0],
                Ymin = box[1],
                Xmax = box[2],
                Ymax = box[3],
                Type = ShapeType.Polyline
            };
            String outputFile = Path.Combine(path, string.Format("{0}.shp", fileNameWithoutExtension));
            BinaryWriter bwFile = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            bwFile.Write(headerOut.Write());
            for (int i = 0; i < this.Polylines.Count; i++)
            {
                bwFile.Write(records[i].Write());
            }
            bwFile.Close();

            outputFile = Path.Combine(path, string.Format("{0}.shx", fileNameWithoutExtension));
            BinaryWriter bwIndex = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            headerOut.FileLength = indexLength / 2;
            bwIndex.Write(headerOut.Write());
            for (int i = 0; i < this.Polylines.Count; i++)
            {
                bwIndex.Write(indexRecords[i].Write());
            }
            bwIndex.Close();
        }

        public void SavePointFile(string path, string fileNameWithoutExtension)
        {
            Int32 fileLength = SIZE_HEADER;
            Int32 indexLength = SIZE_HEADER;
            // Points carry no Box, so the extent is built from X and Y, and the first point seeds
            // all four values.
            Double[] box = new Double[4];
            Record[] records = new Record[this.Points.Count];
            IndexFile.Record[] indexRecords = new IndexFile.Record[this.Points.Count];
            for (Int32 i = 0; i < this.Points.Count; i++)
            {
                var shape = this.Points[i];
                if (i == 0)
                {
                    box[0] = shape.X;
                    box[1] = shape.Y;
                    box[2] = shape.X;
                    box[3] = shape.Y;
                }
                if (shape.X < box[0]) box[0] = shape.X;
                if (shape.Y < box[1]) box[1] = shape.Y;
                if (shape.X > box[2]) box[2] = shape.X;
                if (shape.Y > box[3]) box[3] = shape.Y;

                records[i].RecordNumber = i + 1;
                records[i].Content = shape.Write();

                // Each point content is 20 bytes, so ContentLength is 10 and each record takes 28
                // bytes. Two points give fileLength 156, a header length of 78, and index offsets
                // 50 and 50+10+4 = 64.
                records[i].ContentLength = records[i].Content.Length / 2;
                fileLength += SIZE_RECORDHEADER + records[i].ContentLength * 2;

                if (i == 0)
                    indexRecords[i].Offset = SIZE_HEADER / 2;
                else
                    indexRecords[i].Offset = indexRecords[i - 1].Offset + indexRecords[i - 1].ContentLength + SIZE_RECORDHEADER / 2;

                indexRecords[i].ContentLength = records[i].ContentLength;
                indexLength += SIZE_RECORDHEADER;
            }

            // write cursors
            Header headerOut = new Header
            {
                FileLength = fileLength / 2,
                Xmin = box[0],
                Ymin = box[1],
                Xmax = box[2],
                Ymax = box[3],
                Type = ShapeType.Point
            };
            var outputFile = Path.Combine(path, string.Format("{0}.shp", fileNameWithoutExtension));
            var bwFile = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            bwFile.Write(headerOut.Write());
            for (Int32 i = 0; i < this.Points.Count; i++)
            {
                bwFile.Write(records[i].Write());
            }
            bwFile.Close();

            outputFile = Path.Combine(path, string.Format("{0}.shx", fileNameWithoutExtension));
            var bwIndex = new BinaryWriter(File.Open(outputFile, FileMode.Create));

            // For two points the index length is (100+16)/2 = 58 words.
            headerOut.FileLength = indexLength / 2;
            bwIndex.Write(headerOut.Write());
            for (Int32 i = 0; i < this.Points.Count; i++)
            {
                bwIndex.Write(indexRecords[i].Write());
            }
            bwIndex.Close();
        }

        /// <summary>
        /// Behaves like SavePointFile, but also records the M range, treats a null PointMs as zero
        /// points, and creates the target directory when it is missing.
        /// </summary>
        public void SavePointMFile(string path, string fileNameWithoutExtension)
        {
            Int32 fileLength = SIZE_HEADER;
            Int32 indexLength = SIZE_HEADER;
            var numpoints = 0;
            if (this.PointMs != null) numpoints = this.PointMs.Count;

            BoundingBox box = new BoundingBox();
            Record[] records = new Record[numpoints];
            IndexFile.Record[] indexRecords = new IndexFile.Record[numpoints];
            // Init sets extreme starting values only when there are points, so the first point
            // replaces them. With no points every header bound stays at the struct's default 0.
            // The Z range in box is never copied into the header.
            if (numpoints > 0) box.Init();

            for (Int32 i = 0; i < numpoints; i++)
            {
                var data = this.PointMs[i];
                if (data.X < box.Xmin) box.Xmin = data.X;
                if (data.X > box.Xmax) box.Xmax = data.X;
                if (data.Y < box.Ymin) box.Ymin = data.Y;
                if (data.Y > box.Ymax) box.Ymax = data.Y;
                if (data.M < box.Mmin) box.Mmin = data.M;
                if (data.M > box.Mmax) box.Mmax = data.M;

                records[i].RecordNumber = i + 1;
                records[i].Content = data.Write();

                // Each PointM content is 28 bytes, so ContentLength is 14 and each record takes 36
                // bytes.
                records[i].ContentLength = records[i].Content.Length / 2;
                fileLength += SIZE_RECORDHEADER + records[i].ContentLength * 2;

                if (i == 0)
                    indexRecords[i].Offset = SIZE_HEADER / 2;
                else
                    indexRecords[i].Offset = indexRecords[i - 1].Offset + indexRecords[i - 1].ContentLength + SIZE_RECORDHEADER / 2;

                indexRecords[i].ContentLength = records[i].ContentLength;
                indexLength += SIZE_RECORDHEADER;
            }

            // write cursors
            var headerOut = new Header
            {
                FileLength = fileLength / 2,
                Xmin = box.Xmin,
                Xmax = box.Xmax,
                Ymin = box.Ymin,
                Ymax = box.Ymax,
                Mmin = box.Mmin,
                Mmax = box.Mmax,
                Type = ShapeType.PointM
            };
            // Among the Save methods, only this one creates a missing directory.
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            var outputFile = Path.Combine(path, string.Format("{0}.shp", fileNameWithoutExtension));
            var bwFile = new BinaryWriter(File.Open(outputFile, FileMode.Create));
            bwFile.Write(headerOut.Write());
            for (int i = 0; i < numpoints; i++)
            {
                bwFile.Write(records[i].Write());
            }
            bwFile.Close();


            outputFile = Path.Combine(path, string.Format("{0}.shx", fileNameWithoutExtension));
            var bwIndex = new BinaryWriter(File.Open(outputFile, FileMode.Create));

            headerOut.FileLength = indexLength / 2;
            bwIndex.Write(headerOut.Write());
            for (int i = 0; i < numpoints; i++)
            {
                bwIndex.Write(indexRecords[i].Write());
            }
            bwIndex.Close();
        }

        /// <summary>
        /// Reads a main file into the lists. Each record goes into the list named by its own type
        /// code, even when that code differs from the header's type.
        /// </summary>
        public void Load(string file)
        {
            Int32 offset = 0;
            // The using declaration disposes the reader even when the length check throws partway
            // through.
            using var brFile = new BinaryReader(File.OpenRead(file));
            var header = new Byte[SIZE_HEADER];
            Int32 nRead = brFile.Read(header, 0, SIZE_HEADER);

            this.FileHeader = new Header();
            this.FileHeader.Parse(header);
            // offset counts bytes consumed. The loop below compares it with FileLength*2 because
            // the header stores its length in words.
            offset += nRead;

            Record record;
            switch (this.FileHeader.Type)
            {
                case ShapeType.Point:
                    this.Points = new List<Point>();
                    break;
                case ShapeType.Polyline:
                    this.Polylines = new List<Polyline>();
                    break;
                case ShapeType.Polygon:
                    this.Polygons = new List<Polygon>();
                    break;
                case ShapeType.MultiPoint:
                    this.MultiPoints = new List<MultiPoint>();
                    break;
                case ShapeType.PointM:
                    this.PointMs = new List<PointM>();
                    break;
                case ShapeType.PointZ:
                    this.PointZs = new List<PointZ>();
                    break;
                case ShapeType.PolylineZ:
                    this.PolylineZs = new List<PolylineZ>();
                    break;
            }

            // for i=1 to number of records
            record = new Record();
            header = new Byte[SIZE_RECORDHEADER];
            // A header length of 78 words means 156 bytes, so the loop stops after two 28-byte
            // point records.
            while (offset < this.FileHeader.FileLength * 2)
            {
                nRead = brFile.Read(header, 0, SIZE_RECORDHEADER);
                offset += nRead;
                // Record.Read reverses the buffer's bytes in place; the next pass refills the
                // buffer, so no earlier values leak through.
                record.Read(header);

                // The Int64 cast keeps ContentLength*2 from overflowing Int32. A negative length,
                // or one larger than the bytes left in the stream, stops the load with an
                // exception.
                if (record.ContentLength < 0 ||
                    (Int64)record.ContentLength * 2 > brFile.BaseStream.Length - brFile.BaseStream.Position)
                {
                    brFile.Close();
                    throw new InvalidDataException("Record content length exceeds the remaining file size.");
                }

                record.Content = new Byte[record.ContentLength * 2];
                nRead = brFile.Read(record.Content, 0, record.ContentLength * 2);
                offset += nRead;

                // The first four content bytes hold the shape type code. Content shorter than 4
                // bytes, such as a zero length, makes ToInt32 throw.
                switch (BitConverter.ToInt32(record.Content, 0))
                {
                    // Null shapes and the other kinds that only print a name are not stored. That
                    // includes PolylineZ, whose records never reach PolylineZs. Codes not listed
                    // here are skipped silently.
                    case (int)ShapeType.NullShape:
                        Console.WriteLine("NullShape");
                        break;
                    case (int)ShapeType.Point:
                        {
                            var point = new Point();
                            // Point content is 20 bytes long, so Point.Read uses its branch that
                            // skips the type code.
                            point.Read(record.Content);
                            this.Points.Add(point);
                        }
                        break;
                    case (int)ShapeType.PointM:
                        {
                            var pointm = new PointM();
                            pointm.Read(record.Content);
                            this.PointMs.Add(pointm);
                        }
                        break;
                    case (int)ShapeType.Polyline:
                        {
                            var polyline = new Polyline();
                            polyline.Read(record.Content);
                            this.Polylines.Add(polyline);
                            break;
                        }
                    case (int)ShapeType.Polygon:
                        {
                            var polygon = new Polygon();
                            polygon.Read(record.Content);
                            this.Polygons.Add(polygon);
                        }
                        break;
                    case (int)ShapeType.MultiPoint:
                        {
                            var multipoint = new MultiPoint();
                            multipoint.Read(record.Content);
                            this.MultiPoints.Add(multipoint);
                        }
                        break;
                    case (int)ShapeType.PointZ:
                        {
                            // PointZ content is 36 bytes, so PointZ.Read uses its branch that
                            // skips the type code.
                            var pntz = new PointZ();
                            pntz.Read(record.Content);
                            this.PointZs.Add(pntz);
                        }
                        break;
                    case (int)ShapeType.PolylineZ:
                        Console.WriteLine("PolylineZ");
                        break;
                    case (int)ShapeType.PolygonZ:
                        Console.WriteLine("PolygonZ");
                        break;
                    case (int)ShapeType.MultiPointZ:
                        Console.WriteLine("MultiPointZ");
                        break;
                    case (int)ShapeType.PolylineM:
                        Console.WriteLine("PolylineM");
                        break;
                    case (int)ShapeType.PolygonM:
                        Console.WriteLine("PolygonM");
                        break;
                    case (int)ShapeType.MultiPointM:
                        Console.WriteLine("MultiPointM");
                        break;
                    case (int)ShapeType.MultiPatch:
                        Console.WriteLine("MultiPatch");
                        break;
                }
            }

            brFile.Close();
        }
    }
}
