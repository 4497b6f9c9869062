/*
 * Writes points, M points, polylines and polygons to shape files in a temporary folder and reloads
 * each one to compare. It checks a PolylineZ record's byte layout, the record offsets in the .shx
 * index and a dBase table whose columns come back typed. ColorLegend is checked for the colour it
 * gives each value.
 */
using Color = System.Drawing.Color;
using System.IO;
using System.Text;
using Mivatix.Shp;
using Xunit;

namespace PerceelManager.Tests
{
    public class ShapeFileTests
    {
        /// <summary>
        /// Loads name.shp from the folder into a fresh ShapeFile.
        /// </summary>
        static ShapeFile Reload(string folder, string name)
        {
            var loaded = new ShapeFile();
            loaded.Load(Path.Combine(folder, name + ".shp"));
            return loaded;
        }

        [Fact]
        public void ShapesAndDbaseRoundTrip()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var shapes = new ShapeFile();
            shapes.Points.Add(new Point(5.1, 52.2));
            shapes.Points.Add(new Point(5.3, 52.4));
            shapes.PointMs.Add(new PointM(5.1, 52.2, 7.5));
            // The box is set by hand as xmin, ymin, xmax, ymax; for points (0,0), (10,10) and
            // (20,0) that is 0, 0, 20, 10, and it is compared after reloading.
            var line = new Polyline(1, 3) { Box = new[] { 0d, 0d, 20d, 10d } };
            line.Points = new[] { new Point(0, 0), new Point(10, 10), new Point(20, 0) };
            shapes.Polylines.Add(line);
            var ring = new Polygon(1, 4) { Box = new[] { 0d, 0d, 10d, 10d } };
            // The ring is closed: its last point repeats the first.
            ring.Points = new[] { new Point(0, 0), new Point(10, 0), new Point(10, 10), new Point(0, 0) };
            shapes.Polygons.Add(ring);
            shapes.SavePointFile(folder, "points");
            shapes.SavePointMFile(folder, "pointms");
            shapes.SavePolylineFile(folder, "lines");
            shapes.SavePolygonFile(folder, "polygons");

            Assert.Equal(shapes.Points, Reload(folder, "points").Points);
            Assert.Equal(shapes.PointMs, Reload(folder, "pointms").PointMs);
            Polyline readLine = Reload(folder, "lines").Polylines[0];
            Assert.Equal(line.Points, readLine.Points);
            Assert.Equal(line.Box, readLine.Box);
            ShapeFile readPolygons = Reload(folder, "polygons");
            Assert.Equal(ShapeType.Polygon, readPolygons.FileHeader.Type);
            Assert.Equal(ring.Points, readPolygons.Polygons[0].Points);
            var lineZ = new PolylineZ(1, 2) { Points = new[] { new PointZ(0, 0, 7, 0), new PointZ(10, 10, 3, 0) } };
            byte[] recordZ = lineZ.Write();
            // Offsets: shape type 4 + box 32 + part and point counts 8 + one part index 4 + two
            // points 32 = 80, where Z min 3 and Z max 7 follow.
            Assert.Equal((3d, 7d), (System.BitConverter.ToDouble(recordZ, 80), System.BitConverter.ToDouble(recordZ, 88))); // the Z range after the points

            var index = new IndexFile();
            index.Load(Path.Combine(folder, "points.shx"));
            // Offsets count 16-bit words: the 100-byte header is 50, and one point record is an
            // 8-byte header plus 20 bytes = 14, so the second record starts at 64.
            Assert.Equal(new[] { 50, 64 }, System.Array.ConvertAll(index.FileRecords, r => r.Offset));
            // 10 words = 20 bytes: shape type 4 + x 8 + y 8.
            Assert.Equal(10, index.FileRecords[1].ContentLength);

            var dbase = new DbaseFile();
            dbase.Fields = new[] { new DbaseFile.FieldDescriptor("Id", "N", 9, 0), new DbaseFile.FieldDescriptor("Name", "C", 8, 0), new DbaseFile.FieldDescriptor("Area", "N", 9, 3) };
            foreach (string[] row in new[] { new[] { "20000001", "field1", "12.500" }, new[] { "2", "field2", "3.250" } })
                dbase.Records.Add(new DbaseFile.Record { RecordData = Encoding.ASCII.GetBytes(" " + row[0].PadRight(9) + row[1].PadRight(8) + row[2].PadRight(9)) });
            dbase.Save(folder, "table");
            var readBase = new DbaseFile();
            readBase.Load(Path.Combine(folder, "table.dbf"));
            Assert.Equal(2, readBase.RecordCount);
            Assert.Equal(3, readBase.FieldCount);
            // GetRecords takes a column index and returns that column across all records.
            Assert.Equal(new object[] { 20000001, 2 }, readBase.GetRecords(0)); // an int where the field has no decimals
            Assert.Equal(new object[] { "field1", "field2" }, readBase.GetRecords(1));
            // The Area field has 3 decimals, so it comes back as float.
            Assert.Equal(new object[] { 12.5f, 3.25f }, readBase.GetRecords(2));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ColorLegendGivesEachValueItsColour()
        {
            // The duplicate 3 leaves three distinct values: the highest gets red, the middle
            // orange and the lowest lime green. A value not in the list gets blue, and so does a
            // legend with a single distinct value.
            var three = new ColorLegend(new float[] { 1f, 3f, 2f, 3f });
            Assert.Equal(Color.Red, three.GetColor(3f));
            Assert.Equal(Color.Orange, three.GetColor(2f));
            Assert.Equal(Color.LimeGreen, three.GetColor(1f));
            Assert.Equal(Color.Blue, three.GetColor(9f));
            Assert.Equal(Color.Blue, new ColorLegend(new float[] { 4f, 4f }).GetColor(4f));

            // With nine values, the colours run from red at the top through yellow at the middle
            // value 5 to nearly pure green at the lowest.
            var nine = new ColorLegend(new float[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
            Assert.Equal(Color.FromArgb(255, 0, 0), nine.GetColor(9f));
            Assert.Equal(Color.FromArgb(255, 255, 0), nine.GetColor(5f));
            Assert.Equal(Color.FromArgb(3, 255, 0), nine.GetColor(1f));
        }
    }
}
